// Stand-in for MvvmGen.Events.IEventSubscriber<T> of the NuGet package MvvmGen (not served here),
// written from its callers in this project (Jalvorio.Net.Service StatusNetmans, StatusUtilisation).
namespace MvvmGen.Events;

public interface IEventSubscriber<TEvent>
{
    void OnEvent(TEvent eventData);
}
