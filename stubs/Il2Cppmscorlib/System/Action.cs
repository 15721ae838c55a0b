// Stand-in for Il2Cppmscorlib (Il2CppSystem.Action): a wrapped delegate over the managed one.
namespace Il2CppSystem;

public partial class Action : MulticastDelegate
{
    public Action(IntPtr pointer) : base(pointer)
    {
    }

    protected Action()
    {
    }

    public void Invoke() => InvokeManaged();

    public static implicit operator Action(System.Action? managed) => managed == null ? null! : Wrap<Action>(managed);

    public static Action? operator +(Action? a, Action? b) => (Action?)Combine(a, b);

    public static Action? operator -(Action? a, Action? b) => (Action?)Remove(a, b);
}
