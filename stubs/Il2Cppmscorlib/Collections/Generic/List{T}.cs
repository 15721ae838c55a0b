// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.List<T>): a wrapped list over a managed list.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem.Collections.Generic;

public partial class List<T> : IList<T>, System.Collections.Generic.IEnumerable<T>
{
    private readonly System.Collections.Generic.List<T> _list;

    /// <summary>
    /// Ignores the pointer and starts empty, unlike the interop wrapper, which reads the runtime
    /// list it points to.
    /// </summary>
    public List(IntPtr pointer) : this(new System.Collections.Generic.List<T>())
    {
    }

    public List() : this(new System.Collections.Generic.List<T>())
    {
    }

    public List(int capacity) : this(new System.Collections.Generic.List<T>(capacity))
    {
    }

    private List(System.Collections.Generic.List<T> list) : base(list)
    {
        _list = list;
    }

    /// <summary>The backing store as the runtime's private field reads (a copy of the elements).</summary>
    public Il2CppArrayBase<T> _items => new ManagedArray<T>(_list.ToArray());

    public int _size => _list.Count;

    /// <summary>Bumped on every change, as the runtime's private field is.</summary>
    public int _version { get; private set; }

    public new int Count => _list.Count;

    public int Capacity
    {
        get => _list.Capacity;
        set => _list.Capacity = value;
    }

    public new T this[int index]
    {
        get => _list[index];
        set
        {
            _list[index] = value;
            _version++;
        }
    }

    public new void Add(T item)
    {
        _list.Add(item);
        _version++;
    }

    public void AddRange(System.Collections.Generic.IEnumerable<T> items)
    {
        _list.AddRange(items);
        _version++;
    }

    public void Insert(int index, T item)
    {
        _list.Insert(index, item);
        _version++;
    }

    public new bool Remove(T item)
    {
        // Bumps _version even when the item is absent; the runtime list changes it only when
        // something is removed.
        _version++;
        return _list.Remove(item);
    }

    public void RemoveAt(int index)
    {
        _list.RemoveAt(index);
        _version++;
    }

    public void RemoveRange(int index, int count)
    {
        _list.RemoveRange(index, count);
        _version++;
    }

    public new bool Contains(T item) => _list.Contains(item);

    public int IndexOf(T item) => _list.IndexOf(item);

    public new void Clear()
    {
        _list.Clear();
        _version++;
    }

    public T[] ToArray() => _list.ToArray();

    public void Reverse()
    {
        _list.Reverse();
        _version++;
    }

    public new Enumerator GetEnumerator() => new(_list.GetEnumerator());

    System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => _list.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();
}
