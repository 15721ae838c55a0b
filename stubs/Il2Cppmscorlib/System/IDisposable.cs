// Stand-in for Il2Cppmscorlib (Il2CppSystem.IDisposable): a wrapped disposable (a class, as the interop makes interfaces).
namespace Il2CppSystem;

public partial class IDisposable : Object
{
    private readonly System.IDisposable? _managed;

    public IDisposable(IntPtr pointer) : base(pointer)
    {
    }

    protected IDisposable()
    {
    }

    public IDisposable(System.IDisposable? managed)
    {
        _managed = managed;
    }

    public virtual void Dispose() => _managed?.Dispose();
}
