// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.IList<T>): a wrapped list.
namespace Il2CppSystem.Collections.Generic;

public partial class IList<T> : IEnumerable<T>
{
    private readonly System.Collections.Generic.IList<T>? _list;

    public IList(IntPtr pointer) : base(pointer)
    {
    }

    public IList(System.Collections.Generic.IList<T> managed) : base(managed)
    {
        _list = managed;
    }

    public int Count => _list?.Count ?? 0;

    public T this[int index]
    {
        get => _list![index];
        set => _list![index] = value;
    }

    public void Add(T item) => _list?.Add(item);

    public bool Remove(T item) => _list?.Remove(item) ?? false;

    public void Clear() => _list?.Clear();

    public bool Contains(T item) => _list?.Contains(item) ?? false;
}
