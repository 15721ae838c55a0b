// Stand-in for Il2Cppmscorlib (Il2CppSystem.Func<T1, T2, T3, TResult>): a wrapped delegate over the managed one.
namespace Il2CppSystem;

public partial class Func<T1, T2, T3, TResult> : MulticastDelegate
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
    public TResult Invoke(T1 arg1, T2 arg2, T3 arg3) => (TResult)InvokeManaged(arg1, arg2, arg3)!;

    public static implicit operator Func<T1, T2, T3, TResult>(System.Func<T1, T2, T3, TResult>? managed) => managed == null ? null! : Wrap<Func<T1, T2, T3, TResult>>(managed);

    public static Func<T1, T2, T3, TResult>? operator +(Func<T1, T2, T3, TResult>? a, Func<T1, T2, T3, TResult>? b) => (Func<T1, T2, T3, TResult>?)Combine(a, b);

    public static Func<T1, T2, T3, TResult>? operator -(Func<T1, T2, T3, TResult>? a, Func<T1, T2, T3, TResult>? b) => (Func<T1, T2, T3, TResult>?)Remove(a, b);
}
