// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityEvent<T0, T1>): an engine event with arguments.
namespace UnityEngine.Events;

public partial class UnityEvent<T0, T1> : UnityEventBase
{
    public UnityEvent(IntPtr pointer) : base(pointer)
    {
    }

    public UnityEvent()
    {
    }

    public void AddListener(UnityAction<T0, T1> call) => AddCall(call);

    public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);

    /// <summary>A managed listener (a lambda); it is wrapped as the engine callback.</summary>
    public void AddListener(System.Action<T0, T1> call) => AddCall((UnityAction<T0, T1>)call);

    public void RemoveListener(System.Action<T0, T1> call) => RemoveCall((UnityAction<T0, T1>)call);

    public void Invoke(T0 arg0, T1 arg1) => InvokeCalls(arg0, arg1);
}
