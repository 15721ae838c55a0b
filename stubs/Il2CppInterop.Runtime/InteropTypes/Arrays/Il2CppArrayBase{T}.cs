// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>): only the members Dortelio calls.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>
/// An array of T. Arrays made in managed code keep their elements in a managed array; the pointer
/// identifies the array object so a later wrap of the same pointer finds it again.
/// </summary>
public abstract partial class Il2CppArrayBase<T> : Il2CppArrayBase, IList<T>, IReadOnlyList<T>
{
    private readonly T[] _items;

    protected Il2CppArrayBase(long length)
    {
        _items = new T[checked((int)length)];
    }

    protected Il2CppArrayBase(T[] items)
    {
        _items = (T[])items.Clone();
    }

    public override int Length => _items.Length;

    public int Count => _items.Length;

    public bool IsReadOnly => false;

    public virtual T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    /// <summary>The array wrapper of a pointer, when the pointer is an array object known here.</summary>
    public static Il2CppArrayBase<T>? WrapNativeGenericArrayPointer(IntPtr pointer) =>
        pointer == IntPtr.Zero ? null : FromPointer(pointer) as Il2CppArrayBase<T>
            ?? throw new InvalidCastException("The pointer is not an array of " + typeof(T).Name + ".");

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Contains(T item) => Array.IndexOf(_items, item) >= 0;

    public int IndexOf(T item) => Array.IndexOf(_items, item);

    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    public void Add(T item) => throw new NotSupportedException("Arrays have a fixed size.");

    public void Insert(int index, T item) => throw new NotSupportedException("Arrays have a fixed size.");

    public bool Remove(T item) => throw new NotSupportedException("Arrays have a fixed size.");

    public void RemoveAt(int index) => throw new NotSupportedException("Arrays have a fixed size.");

    public void Clear() => Array.Clear(_items);

    public static implicit operator T[]?(Il2CppArrayBase<T>? array) => array?._items.ToArray();
}
