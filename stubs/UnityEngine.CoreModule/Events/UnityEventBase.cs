// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityEventBase): an engine event's listener list.
namespace UnityEngine.Events;

public abstract partial class UnityEventBase : Il2CppSystem.Object
{
    private readonly List<Il2CppSystem.Delegate> _listeners = new();

    protected UnityEventBase(IntPtr pointer) : base(pointer)
    {
    }

    protected UnityEventBase()
    {
    }

    /// <summary>Listeners added in the editor (the game's serialized calls); the host may add some.</summary>
    public List<PersistentCall> PersistentCalls { get; } = new();

    public int GetPersistentEventCount() => PersistentCalls.Count;

    public string GetPersistentMethodName(int index) => PersistentCalls[index].methodName;

    public Object? GetPersistentTarget(int index) => PersistentCalls[index].target;

    public void SetPersistentListenerState(int index, UnityEventCallState state) => PersistentCalls[index].callState = state;

    public UnityEventCallState GetPersistentListenerState(int index) => PersistentCalls[index].callState;

    /// <summary>The runtime listeners, in the order they were added.</summary>
    public int ListenerCount => _listeners.Count;

    public void RemoveAllListeners() => _listeners.Clear();

    protected void AddCall(Il2CppSystem.Delegate? call)
    {
        if (call != null) _listeners.Add(call);
    }

    protected void RemoveCall(Il2CppSystem.Delegate? call)
    {
        if (call == null) return;
        var index = _listeners.FindIndex(l => ReferenceEquals(l, call) || Equals(l.ManagedDelegate, call.ManagedDelegate));
        if (index >= 0) _listeners.RemoveAt(index);
    }

    protected void InvokeCalls(params object?[] args)
    {
        foreach (var call in PersistentCalls.Where(c => c.callState != UnityEventCallState.Off).ToList()) call.Invoke(args);
        foreach (var listener in _listeners.ToList()) listener.DynamicInvoke(args);
    }
}
