// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.Queue<T>): a wrapped queue over a managed queue.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem.Collections.Generic;

public partial class Queue<T> : Object, System.Collections.Generic.IEnumerable<T>
{
    private readonly System.Collections.Generic.Queue<T> _items = new();

    public Queue(IntPtr pointer) : base(pointer)
    {
    }

    public Queue()
    {
    }

    public int Count => _items.Count;

    /// <summary>The ring buffer as the runtime's private fields read (here always packed from the head).</summary>
    public Il2CppArrayBase<T> _array => new ManagedArray<T>(_items.ToArray());

    public int _head => 0;

    public int _tail => _items.Count;

    public int _size => _items.Count;

    /// <summary>Bumped on every change, as the runtime's private field is.</summary>
    public int _version { get; private set; }

    public void Enqueue(T item)
    {
        _items.Enqueue(item);
        _version++;
    }

    public T Dequeue()
    {
        _version++;
        return _items.Dequeue();
    }

    public T Peek() => _items.Peek();

    public bool Contains(T item) => _items.Contains(item);

    public void Clear()
    {
        _items.Clear();
        _version++;
    }

    public T[] ToArray() => _items.ToArray();

    public System.Collections.Generic.Queue<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

    System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
