// Stand-in for Prism (Prism.Events): not Prism's code. One event object per type, synchronous publish,
// and a subscription token whose Dispose unsubscribes.
namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out var existing))
            {
                existing = new TEvent();
                _events[typeof(TEvent)] = existing;
            }
            return (TEvent)existing;
        }
    }
}

public abstract class EventBase
{
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _handlers = new();

    public SubscriptionToken Subscribe(Action<TPayload> handler)
    {
        // This stub holds handlers by strong reference, whereas Prism's default Subscribe keeps
        // only a weak reference to them.
        lock (_handlers) _handlers.Add(handler);
        return new SubscriptionToken(() => { lock (_handlers) _handlers.Remove(handler); });
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] handlers;
        lock (_handlers) handlers = _handlers.ToArray();
        foreach (var handler in handlers) handler(payload);
    }
}

public sealed class SubscriptionToken(Action unsubscribe) : IDisposable
{
    public void Dispose() => unsubscribe();
}
