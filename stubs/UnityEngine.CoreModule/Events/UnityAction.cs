// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.UnityAction): an engine callback over a managed delegate.
namespace UnityEngine.Events;

public partial class UnityAction : Il2CppSystem.MulticastDelegate
{
    public UnityAction(IntPtr pointer) : base(pointer)
    {
    }

    protected UnityAction()
    {
    }

    public void Invoke() => InvokeManaged();

    public static implicit operator UnityAction(System.Action? managed) => managed == null ? null! : Wrap<UnityAction>(managed);

    public static UnityAction? operator +(UnityAction? a, UnityAction? b) => (UnityAction?)Combine(a, b);

    public static UnityAction? operator -(UnityAction? a, UnityAction? b) => (UnityAction?)Remove(a, b);
}
