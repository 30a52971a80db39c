// Stand-in for MvvmGen.Events.IEventAggregator of the NuGet package MvvmGen (not served here),
// written from its callers in this project (Jalvorio.Net.Service UtilisationMonitor, StatusNetmans, StatusUtilisation).
namespace MvvmGen.Events;

/// <summary>
/// Hands published events to the registered subscribers of the event's type.
/// </summary>
public interface IEventAggregator
{
    void Publish<TEvent>(TEvent eventToPublish);

    /// <summary>
    /// Registers the subscriber for every event type of the IEventSubscriber&lt;T&gt; interfaces it implements.
    /// </summary>
    void RegisterSubscriber<TSubscriber>(TSubscriber subscriber);

    void UnregisterSubscriber<TSubscriber>(TSubscriber subscriber);
}
