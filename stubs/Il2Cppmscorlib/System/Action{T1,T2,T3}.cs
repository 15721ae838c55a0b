// Stand-in for Il2Cppmscorlib (Il2CppSystem.Action<T1, T2, T3>): a wrapped delegate over the managed one.
namespace Il2CppSystem;

public partial class Action<T1, T2, T3> : MulticastDelegate
{
    public Action(IntPtr pointer) : base(pointer)
    {
    }

    protected Action()
    {
    }

    /// <summary>
    /// Does nothing when built from a pointer; the interop wrapper calls the runtime delegate.
    /// </summary>
    public void Invoke(T1 arg1, T2 arg2, T3 arg3) => InvokeManaged(arg1, arg2, arg3);

    public static implicit operator Action<T1, T2, T3>(System.Action<T1, T2, T3>? managed) => managed == null ? null! : Wrap<Action<T1, T2, T3>>(managed);

    public static Action<T1, T2, T3>? operator +(Action<T1, T2, T3>? a, Action<T1, T2, T3>? b) => (Action<T1, T2, T3>?)Combine(a, b);

    public static Action<T1, T2, T3>? operator -(Action<T1, T2, T3>? a, Action<T1, T2, T3>? b) => (Action<T1, T2, T3>?)Remove(a, b);
}
