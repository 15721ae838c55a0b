// Stand-in for Il2Cppmscorlib (Il2CppSystem.Action<T>): a wrapped delegate over the managed one.
namespace Il2CppSystem;

public partial class Action<T> : MulticastDelegate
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
    public void Invoke(T obj) => InvokeManaged(obj);

    public static implicit operator Action<T>(System.Action<T>? managed) => managed == null ? null! : Wrap<Action<T>>(managed);

    public static Action<T>? operator +(Action<T>? a, Action<T>? b) => (Action<T>?)Combine(a, b);

    public static Action<T>? operator -(Action<T>? a, Action<T>? b) => (Action<T>?)Remove(a, b);
}
