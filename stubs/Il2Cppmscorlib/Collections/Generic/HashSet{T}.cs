// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.HashSet<T>): a wrapped set over a managed set.
namespace Il2CppSystem.Collections.Generic;

public partial class HashSet<T> : Object, System.Collections.Generic.IEnumerable<T>
{
    /// <summary>
    /// Wrapped from a pointer, starts empty; native items unread.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<T> _items = new();

    public HashSet(IntPtr pointer) : base(pointer)
    {
    }

    public HashSet()
    {
    }

    public int Count => _items.Count;

    public bool Add(T item) => _items.Add(item);

    public bool Remove(T item) => _items.Remove(item);

    public bool Contains(T item) => _items.Contains(item);

    public void Clear() => _items.Clear();

    public System.Collections.Generic.HashSet<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

    System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
