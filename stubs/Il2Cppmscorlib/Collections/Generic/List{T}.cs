// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.List<T>): a wrapped list over a managed list.
using System.Collections;

namespace Il2CppSystem.Collections.Generic;

public partial class List<T> : Object, System.Collections.Generic.IEnumerable<T>
{
    private readonly System.Collections.Generic.List<T> _items = new();

    public List(IntPtr pointer) : base(pointer)
    {
    }

    public List()
    {
    }

    public List(int capacity)
    {
        _items.Capacity = capacity;
    }

    public int Count => _items.Count;

    public int Capacity
    {
        get => _items.Capacity;
        set => _items.Capacity = value;
    }

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);

    public void AddRange(System.Collections.Generic.IEnumerable<T> items) => _items.AddRange(items);

    public void Insert(int index, T item) => _items.Insert(index, item);

    public bool Remove(T item) => _items.Remove(item);

    public void RemoveAt(int index) => _items.RemoveAt(index);

    public void RemoveRange(int index, int count) => _items.RemoveRange(index, count);

    public bool Contains(T item) => _items.Contains(item);

    public int IndexOf(T item) => _items.IndexOf(item);

    public void Clear() => _items.Clear();

    public T[] ToArray() => _items.ToArray();

    public void Reverse() => _items.Reverse();

    public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

    System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
