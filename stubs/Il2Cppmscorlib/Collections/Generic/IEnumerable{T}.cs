// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.IEnumerable<T>): a wrapped sequence (a class, as the interop makes interfaces).
namespace Il2CppSystem.Collections.Generic;

public partial class IEnumerable<T> : Object
{
    private readonly System.Collections.Generic.IEnumerable<T>? _managed;

    public IEnumerable(IntPtr pointer) : base(pointer)
    {
    }

    public IEnumerable(System.Collections.Generic.IEnumerable<T> managed)
    {
        _managed = managed;
    }

    /// <summary>The managed sequence behind this one (empty when none).</summary>
    public virtual System.Collections.Generic.IEnumerable<T> AsManaged() => _managed ?? System.Array.Empty<T>();

    public IEnumerator<T> GetEnumerator() => new(AsManaged().GetEnumerator());
}
