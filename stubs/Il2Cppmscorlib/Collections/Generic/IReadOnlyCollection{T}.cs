// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.IReadOnlyCollection<T>): a wrapped read-only collection.
namespace Il2CppSystem.Collections.Generic;

public partial class IReadOnlyCollection<T> : IEnumerable<T>
{
    public IReadOnlyCollection(IntPtr pointer) : base(pointer)
    {
    }

    public IReadOnlyCollection(System.Collections.Generic.IReadOnlyCollection<T> managed) : base(managed)
    {
    }

    public int Count => AsManaged().Count();
}
