// Stand-in for Il2Cppmscorlib (Il2CppSystem.Func<T, TResult>): a wrapped delegate over the managed one.
namespace Il2CppSystem;

public partial class Func<T, TResult> : MulticastDelegate
{
    public Func(IntPtr pointer) : base(pointer)
    {
    }

    protected Func()
    {
    }

    /// <summary>
    /// Built from a pointer this returns null, or throws for a value-type result.
    /// </summary>
    public TResult Invoke(T obj) => (TResult)InvokeManaged(obj)!;

    public static implicit operator Func<T, TResult>(System.Func<T, TResult>? managed) => managed == null ? null! : Wrap<Func<T, TResult>>(managed);

    public static Func<T, TResult>? operator +(Func<T, TResult>? a, Func<T, TResult>? b) => (Func<T, TResult>?)Combine(a, b);

    public static Func<T, TResult>? operator -(Func<T, TResult>? a, Func<T, TResult>? b) => (Func<T, TResult>?)Remove(a, b);
}
