// Stand-in for Il2Cppmscorlib (Il2CppSystem.Action<T1, T2, T3, T4>): a wrapped delegate over the managed one.
namespace Il2CppSystem;

public partial class Action<T1, T2, T3, T4> : MulticastDelegate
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
    public void Invoke(T1 arg1, T2 arg2, T3 arg3, T4 arg4) => InvokeManaged(arg1, arg2, arg3, arg4);

    public static implicit operator Action<T1, T2, T3, T4>(System.Action<T1, T2, T3, T4>? managed) => managed == null ? null! : Wrap<Action<T1, T2, T3, T4>>(managed);

    public static Action<T1, T2, T3, T4>? operator +(Action<T1, T2, T3, T4>? a, Action<T1, T2, T3, T4>? b) => (Action<T1, T2, T3, T4>?)Combine(a, b);

    public static Action<T1, T2, T3, T4>? operator -(Action<T1, T2, T3, T4>? a, Action<T1, T2, T3, T4>? b) => (Action<T1, T2, T3, T4>?)Remove(a, b);
}
