// Stand-in for Il2Cppmscorlib (Il2CppSystem.Func<TResult>): a wrapped delegate over the managed one.
namespace Il2CppSystem;

public partial class Func<TResult> : MulticastDelegate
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
    public TResult Invoke() => (TResult)InvokeManaged()!;

    public static implicit operator Func<TResult>(System.Func<TResult>? managed) => managed == null ? null! : Wrap<Func<TResult>>(managed);

    public static Func<TResult>? operator +(Func<TResult>? a, Func<TResult>? b) => (Func<TResult>?)Combine(a, b);

    public static Func<TResult>? operator -(Func<TResult>? a, Func<TResult>? b) => (Func<TResult>?)Remove(a, b);
}
