// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityEventBase): an engine event's serialized and runtime listeners.
namespace UnityEngine.Events;

public abstract partial class UnityEventBase : Il2CppSystem.Object
{
    protected UnityEventBase(IntPtr pointer) : base(pointer)
    {
    }

    protected UnityEventBase()
    {
    }

    public InvokableCallList m_Calls = new();

    public PersistentCallGroup m_PersistentCalls = new();

    public int GetPersistentEventCount() => m_PersistentCalls.Count;

    public string GetPersistentMethodName(int index) => m_PersistentCalls.GetListener(index).methodName;

    public Object? GetPersistentTarget(int index) => m_PersistentCalls.GetListener(index).m_Target;

    public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls.GetListener(index).m_CallState = state;

    public UnityEventCallState GetPersistentListenerState(int index) => m_PersistentCalls.GetListener(index).m_CallState;

    public void RemoveAllListeners() => m_Calls.m_RuntimeCalls.Clear();

    protected void AddCall(Il2CppSystem.Delegate? call)
    {
        if (call != null) m_Calls.m_RuntimeCalls.Add(call);
    }

    /// <summary>
    /// Removes the first match only; Unity removes every matching listener.
    /// </summary>
    protected void RemoveCall(Il2CppSystem.Delegate? call)
    {
        if (call == null) return;
        var calls = m_Calls.m_RuntimeCalls;
        for (var i = 0; i < calls.Count; i++)
        {
            if (ReferenceEquals(calls[i], call) || Equals(calls[i].ManagedDelegate, call.ManagedDelegate))
            {
                calls.RemoveAt(i);
                return;
            }
        }
    }

    protected void InvokeCalls(params object?[] args)
    {
        foreach (var call in m_PersistentCalls.m_Calls.ToArray()) call.Invoke(args);
        foreach (var listener in m_Calls.m_RuntimeCalls.ToArray()) listener.DynamicInvoke(args);
    }
}
