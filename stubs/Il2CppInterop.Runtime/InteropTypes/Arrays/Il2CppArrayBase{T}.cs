// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>): only the members Dortelio calls.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>
/// An array of T. Where the runtime knows T's class (it is loaded) and T is a plain value, a string or a
/// wrapper, a new array is a runtime array and its length and items are read and written in the runtime's
/// memory after the array header: values of T's size, strings as native strings, wrappers as object
/// pointers. Otherwise the items live in a managed array, and the pointer identifies the array object so a
/// later wrap of the same pointer finds it again.
/// </summary>
public abstract unsafe partial class Il2CppArrayBase<T> : Il2CppArrayBase, IList<T>, IReadOnlyList<T>
{
    private readonly T[]? _items;

    /// <summary>A wrapper over the runtime array at the pointer.</summary>
    private protected Il2CppArrayBase(IntPtr pointer) : base(pointer)
    {
    }

    protected Il2CppArrayBase(long length) : base(NewRuntimeArray(length))
    {
        if (Pointer != IntPtr.Zero)
            return;
        _items = new T[checked((int)length)];
        AttachNewPointer();
    }

    protected Il2CppArrayBase(T[] items) : base(NewRuntimeArray(items.Length))
    {
        if (Pointer == IntPtr.Zero)
        {
            _items = (T[])items.Clone();
            AttachNewPointer();
            return;
        }
        for (int index = 0; index < items.Length; index++)
            this[index] = items[index];
    }

    public override int Length => _items?.Length ?? (int)IL2CPP.il2cpp_array_length(Pointer);

    public int Count => Length;

    public bool IsReadOnly => false;

    public virtual T this[int index]
    {
        get => _items != null ? _items[index] : IL2CPP.PointerToValueGeneric<T>(ItemAddress(index), true, false)!;
        set
        {
            if (_items != null)
                _items[index] = value;
            else if (typeof(T).IsValueType)
                Unsafe.Write((void*)ItemAddress(index), value);
            else
                *(IntPtr*)ItemAddress(index) = value is string text
                    ? IL2CPP.ManagedStringToIl2Cpp(text)
                    : IL2CPP.Il2CppObjectBaseToPtr((Il2CppObjectBase?)(object?)value);
        }
    }

    /// <summary>
    /// The array wrapper of a pointer: the array object known here, or a wrapper over the runtime array
    /// when the runtime knows T's class.
    /// </summary>
    public static Il2CppArrayBase<T>? WrapNativeGenericArrayPointer(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero)
            return null;
        if (FromPointer(pointer) is null && Il2CppClassPointerStore<T>.NativeClassPtr != IntPtr.Zero)
            return (Il2CppArrayBase<T>)Activator.CreateInstance(typeof(T) == typeof(string) ? typeof(Il2CppStringArray)
                : (typeof(T).IsValueType ? typeof(Il2CppStructArray<>) : typeof(Il2CppReferenceArray<>)).MakeGenericType(typeof(T)),
                BindingFlags.Instance | BindingFlags.NonPublic, null, [pointer], null)!;
        return FromPointer(pointer) as Il2CppArrayBase<T>
            ?? throw new InvalidCastException("The pointer is not an array of " + typeof(T).Name + ".");
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Contains(T item) => Array.IndexOf(Items, item) >= 0;

    public int IndexOf(T item) => Array.IndexOf(Items, item);

    public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);

    public void Add(T item) => throw new NotSupportedException("Arrays have a fixed size.");

    public void Insert(int index, T item) => throw new NotSupportedException("Arrays have a fixed size.");

    public bool Remove(T item) => throw new NotSupportedException("Arrays have a fixed size.");

    public void RemoveAt(int index) => throw new NotSupportedException("Arrays have a fixed size.");

    public void Clear()
    {
        for (int index = 0; index < Length; index++)
            this[index] = default!;
    }

    public static implicit operator T[]?(Il2CppArrayBase<T>? array) => array?.Items.ToArray();

    /// <summary>The items: the managed array, or a copy read from the runtime array.</summary>
    private T[] Items => _items ?? Enumerable.Range(0, Length).Select(index => this[index]).ToArray();

    /// <summary>Where the runtime array's items start, after its header.</summary>
    private IntPtr ItemStart => Pointer + IL2CPP.il2cpp_array_object_header_size();

    /// <summary>The address of an item in the runtime array, after a bounds check.</summary>
    private IntPtr ItemAddress(int index) => (uint)index < (uint)Length
        ? ItemStart + index * (typeof(T).IsValueType ? Unsafe.SizeOf<T>() : IntPtr.Size)
        : throw new IndexOutOfRangeException();

    /// <summary>A new runtime array of T's class, or zero where the runtime does not know T's class.</summary>
    private static IntPtr NewRuntimeArray(long length)
    {
        IntPtr klass = Il2CppClassPointerStore<T>.NativeClassPtr;
        bool held = typeof(T).IsValueType ? !RuntimeHelpers.IsReferenceOrContainsReferences<T>()
            : typeof(T) == typeof(string) || typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T));
        return klass == IntPtr.Zero || !held ? IntPtr.Zero : IL2CPP.il2cpp_array_new(klass, checked((ulong)length));
    }
}
