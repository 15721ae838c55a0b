// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.IEnumerator): a wrapped enumerator (a class, as the interop makes it), disposable as the generic one the callers cast.
namespace Il2CppSystem.Collections;

public partial class IEnumerator : IDisposable
{
    private readonly System.Collections.IEnumerator? _managed;

    public IEnumerator(IntPtr pointer) : base(pointer)
    {
    }

    protected IEnumerator()
    {
    }

    public IEnumerator(System.Collections.IEnumerator managed) : base(managed as System.IDisposable)
    {
        _managed = managed;
    }

    public virtual Object? Current => _managed?.Current as Object;

    /// <summary>The current value as the managed side sees it (a yield instruction, a number, null).</summary>
    public virtual object? CurrentManaged => _managed?.Current;

    public virtual bool MoveNext() => _managed?.MoveNext() ?? false;

    public virtual void Reset() => _managed?.Reset();
}
