// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityAction<T0>): an engine callback over a managed delegate.
namespace UnityEngine.Events;

public partial class UnityAction<T0> : Il2CppSystem.MulticastDelegate
{
    public UnityAction(IntPtr pointer) : base(pointer)
    {
    }

    protected UnityAction()
    {
    }

    public void Invoke(T0 arg0) => InvokeManaged(arg0);

    public static implicit operator UnityAction<T0>(System.Action<T0>? managed) => managed == null ? null! : Wrap<UnityAction<T0>>(managed);

    public static UnityAction<T0>? operator +(UnityAction<T0>? a, UnityAction<T0>? b) => (UnityAction<T0>?)Combine(a, b);

    public static UnityAction<T0>? operator -(UnityAction<T0>? a, UnityAction<T0>? b) => (UnityAction<T0>?)Remove(a, b);
}
