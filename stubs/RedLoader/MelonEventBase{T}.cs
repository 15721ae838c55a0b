// Stand-in for RedLoader (RedLoader.MelonEventBase<T>): only the members Dortelio calls.
namespace RedLoader;

/// <summary>
/// An event whose subscribers run in priority order (lower first, then in subscription order). A
/// subscriber may ask to be removed after its first call.
/// </summary>
public abstract partial class MelonEventBase<T> where T : Delegate
{
    private readonly List<MelonEventSubscriber> _subscribers = new();

    public bool Disposed { get; private set; }

    public void Subscribe(T action, int priority = 0, bool unsubscribeOnFirstInvocation = false)
    {
        if (Disposed || action is null)
            return;
        lock (_subscribers)
        {
            int index = _subscribers.FindIndex(subscriber => subscriber.priority > priority);
            var entry = new MelonEventSubscriber(action, priority, unsubscribeOnFirstInvocation);
            if (index < 0) _subscribers.Add(entry);
            else _subscribers.Insert(index, entry);
        }
    }

    public void Unsubscribe(T action)
    {
        lock (_subscribers)
            _subscribers.RemoveAll(subscriber => subscriber.del == action);
    }

    public MelonEventSubscriber[] GetSubscribers()
    {
        lock (_subscribers)
            return _subscribers.ToArray();
    }

    public void Dispose()
    {
        lock (_subscribers)
            _subscribers.Clear();
        Disposed = true;
    }

    /// <summary>The subscribers of one invocation, each to be run with InvokeSubscriber.</summary>
    public MelonEventSubscriber[] BeginInvocation() => GetSubscribers();

    /// <summary>Runs one subscriber of an invocation with the caller's call; a one-shot subscriber is removed first.</summary>
    public void InvokeSubscriber(MelonEventSubscriber subscriber, Action<T> call)
    {
        if (subscriber.unsubscribeOnFirstInvocation)
            Unsubscribe(subscriber.del);
        call(subscriber.del);
    }

    /// <summary>Runs every subscriber with the caller's call; one-shot subscribers are removed first.</summary>
    protected void Run(Action<T> call)
    {
        foreach (var subscriber in BeginInvocation())
            InvokeSubscriber(subscriber, call);
    }

    public sealed partial class MelonEventSubscriber(T del, int priority, bool unsubscribeOnFirstInvocation)
    {
        public readonly T del = del;
        public readonly int priority = priority;
        public readonly bool unsubscribeOnFirstInvocation = unsubscribeOnFirstInvocation;
    }
}
