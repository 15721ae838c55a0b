// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.PersistentCallGroup): an event's serialized listeners.
namespace UnityEngine.Events;

public partial class PersistentCallGroup : Il2CppSystem.Object
{
    public PersistentCallGroup(IntPtr pointer) : base(pointer)
    {
    }

    public PersistentCallGroup()
    {
    }

    public Il2CppSystem.Collections.Generic.List<PersistentCall> m_Calls = new();

    public int Count => m_Calls.Count;

    public PersistentCall GetListener(int index) => m_Calls[index];

    public void AddListener(PersistentCall call) => m_Calls.Add(call);
}
