// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityAction<T0, T1>): an engine callback over a managed delegate.
namespace UnityEngine.Events;

public partial class UnityAction<T0, T1> : Il2CppSystem.MulticastDelegate
{
    public UnityAction(IntPtr pointer) : base(pointer)
    {
    }

    protected UnityAction()
    {
    }

    public void Invoke(T0 arg0, T1 arg1) => InvokeManaged(arg0, arg1);

    public static implicit operator UnityAction<T0, T1>(System.Action<T0, T1>? managed) => managed == null ? null! : Wrap<UnityAction<T0, T1>>(managed);

    public static UnityAction<T0, T1>? operator +(UnityAction<T0, T1>? a, UnityAction<T0, T1>? b) => (UnityAction<T0, T1>?)Combine(a, b);

    public static UnityAction<T0, T1>? operator -(UnityAction<T0, T1>? a, UnityAction<T0, T1>? b) => (UnityAction<T0, T1>?)Remove(a, b);
}
