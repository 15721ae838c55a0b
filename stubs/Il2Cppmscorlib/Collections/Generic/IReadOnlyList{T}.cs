// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.IReadOnlyList<T>): a wrapped read-only list.
namespace Il2CppSystem.Collections.Generic;

public partial class IReadOnlyList<T> : IReadOnlyCollection<T>
{
    public IReadOnlyList(IntPtr pointer) : base(pointer)
    {
    }

    public IReadOnlyList(System.Collections.Generic.IReadOnlyList<T> managed) : base(managed)
    {
    }

    public T this[int index] => AsManaged().ElementAt(index);
}
