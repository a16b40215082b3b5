// Stand-in for Prism.Events (Prism is not served on NuGet): an event hub with the members TorveRia's parts call.
// Subscribers are held strongly; a BackgroundThread subscriber runs on the thread pool, any other on the
// publishing thread (there is no UI thread here).
namespace Prism.Events;

public enum ThreadOption
{
    PublisherThread,
    BackgroundThread,
}

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

/// <summary>Hands out one instance of each event type.</summary>
public class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out EventBase? e))
                _events[typeof(TEvent)] = e = new TEvent();
            return (TEvent)e;
        }
    }
}

/// <summary>Disposing it ends the subscription.</summary>
public sealed class SubscriptionToken : IDisposable
{
    private readonly Action<SubscriptionToken> _unsubscribe;

    internal SubscriptionToken(Action<SubscriptionToken> unsubscribe) => _unsubscribe = unsubscribe;

    public void Dispose() => _unsubscribe(this);
}

public abstract class EventBase
{
    private readonly List<(SubscriptionToken Token, Action<object?> Handler, ThreadOption Thread)> _subscriptions = new();

    protected SubscriptionToken InternalSubscribe(Action<object?> handler, ThreadOption threadOption)
    {
        var token = new SubscriptionToken(t =>
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => s.Token == t);
        });
        lock (_subscriptions) _subscriptions.Add((token, handler, threadOption));
        return token;
    }

    protected void InternalPublish(object? payload)
    {
        (SubscriptionToken Token, Action<object?> Handler, ThreadOption Thread)[] snapshot;
        lock (_subscriptions) snapshot = _subscriptions.ToArray();
        foreach (var s in snapshot)
        {
            if (s.Thread == ThreadOption.BackgroundThread)
                Task.Run(() => s.Handler(payload));
            else
                s.Handler(payload);
        }
    }
}

public class PubSubEvent : EventBase
{
    public SubscriptionToken Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread)
        => InternalSubscribe(_ => action(), threadOption);

    public void Publish() => InternalPublish(null);
}

public class PubSubEvent<TPayload> : EventBase
{
    public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread)
        => InternalSubscribe(p => action((TPayload)p!), threadOption);

    public void Publish(TPayload payload) => InternalPublish(payload);
}
