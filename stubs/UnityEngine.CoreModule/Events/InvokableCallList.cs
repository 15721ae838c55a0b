// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.InvokableCallList): an event's runtime listeners.
namespace UnityEngine.Events;

public partial class InvokableCallList : Il2CppSystem.Object
{
    public InvokableCallList(IntPtr pointer) : base(pointer)
    {
    }

    public InvokableCallList()
    {
    }

    public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Delegate> m_RuntimeCalls = new();

    /// <summary>
    /// Counts only runtime calls; Unity adds persistent ones.
    /// </summary>
    public int Count => m_RuntimeCalls.Count;
}
