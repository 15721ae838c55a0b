// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityAction<T0, T1, T2>): an engine callback over a managed delegate.
namespace UnityEngine.Events;

public partial class UnityAction<T0, T1, T2> : Il2CppSystem.MulticastDelegate
{
    public UnityAction(IntPtr pointer) : base(pointer)
    {
    }

    protected UnityAction()
    {
    }

    public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeManaged(arg0, arg1, arg2);

    public static implicit operator UnityAction<T0, T1, T2>(System.Action<T0, T1, T2>? managed) => managed == null ? null! : Wrap<UnityAction<T0, T1, T2>>(managed);

    public static UnityAction<T0, T1, T2>? operator +(UnityAction<T0, T1, T2>? a, UnityAction<T0, T1, T2>? b) => (UnityAction<T0, T1, T2>?)Combine(a, b);

    public static UnityAction<T0, T1, T2>? operator -(UnityAction<T0, T1, T2>? a, UnityAction<T0, T1, T2>? b) => (UnityAction<T0, T1, T2>?)Remove(a, b);
}
