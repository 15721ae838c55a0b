// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityEvent): an engine event without arguments.
namespace UnityEngine.Events;

public partial class UnityEvent : UnityEventBase
{
    public UnityEvent(IntPtr pointer) : base(pointer)
    {
    }

    public UnityEvent()
    {
    }

    public void AddListener(UnityAction call) => AddCall(call);

    public void RemoveListener(UnityAction call) => RemoveCall(call);

    public void Invoke() => InvokeCalls();
}
