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

    /// <summary>A managed listener (a lambda); it is wrapped as the engine callback.</summary>
    public void AddListener(System.Action call) => AddCall((UnityAction)call);

    public void RemoveListener(System.Action call) => RemoveCall((UnityAction)call);

    public void Invoke() => InvokeCalls();
}
