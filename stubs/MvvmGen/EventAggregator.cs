// Stand-in for MvvmGen.Events.EventAggregator of the NuGet package MvvmGen (not served here),
// written from its callers in this project (Jalvorio.Net.Service). Delivers synchronously on the publisher's thread.
namespace MvvmGen.Events;

public class EventAggregator : IEventAggregator
{
    public void Publish<TEvent>(TEvent eventToPublish)
    {
        object[] subscribers;
        lock (m_Guard)
        {
            if (!m_Subscribers.TryGetValue(typeof(TEvent), out var list))
            {
                return;
            }

            subscribers = list.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            ((IEventSubscriber<TEvent>)subscriber).OnEvent(eventToPublish);
        }
    }

    public void RegisterSubscriber<TSubscriber>(TSubscriber subscriber)
    {
        lock (m_Guard)
        {
            foreach (var eventType in EventTypesOf(subscriber!))
            {
                if (!m_Subscribers.TryGetValue(eventType, out var list))
                {
                    list = new List<object>();
                    m_Subscribers.Add(eventType, list);
                }

                if (!list.Contains(subscriber!))
                {
                    list.Add(subscriber!);
                }
            }
        }
    }

    public void UnregisterSubscriber<TSubscriber>(TSubscriber subscriber)
    {
        lock (m_Guard)
        {
            foreach (var eventType in EventTypesOf(subscriber!))
            {
                if (m_Subscribers.TryGetValue(eventType, out var list))
                {
                    list.Remove(subscriber!);
                }
            }
        }
    }

    private static IEnumerable<Type> EventTypesOf(object subscriber)
    {
        return subscriber.GetType().GetInterfaces()
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEventSubscriber<>))
            .Select(i => i.GetGenericArguments()[0]);
    }

    private readonly Lock m_Guard = new();

    private readonly Dictionary<Type, List<object>> m_Subscribers = new();
}
