namespace Dortelio.Preloader;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;

/// <summary>
/// Non-owning strided view compatible with the Unity IL2CPP NativeSlice layout (byte* m_Buffer,
/// int m_Stride, int m_Length; 16 bytes on x64). It never frees the memory it views.
/// </summary>
public struct InteropNativeSliceStorage<T> : IEquatable<InteropNativeSliceStorage<T>>, IEnumerable<T> where T : struct
{
    internal nint m_Buffer;
    internal int m_Stride;
    internal int m_Length;

    /// <summary>Views the whole array with the element size as stride.</summary>
    public InteropNativeSliceStorage(InteropNativeArrayStorage<T> array) : this(array, 0, array.Length) { }

    public InteropNativeSliceStorage(InteropNativeArrayStorage<T> array, int start) : this(array, start, array.Length - start) { }

    public InteropNativeSliceStorage(InteropNativeArrayStorage<T> array, int start, int length)
    {
        CheckRange(array.Length, start, length);
        m_Stride = ElementSize;
        m_Buffer = Offset(array.m_Buffer, start, m_Stride);
        m_Length = length;
    }

    public InteropNativeSliceStorage(InteropNativeSliceStorage<T> slice, int start) : this(slice, start, slice.m_Length - start) { }

    /// <summary>Keeps the source slice's stride.</summary>
    public InteropNativeSliceStorage(InteropNativeSliceStorage<T> slice, int start, int length)
    {
        CheckRange(slice.m_Length, start, length);
        m_Stride = slice.m_Stride;
        m_Buffer = Offset(slice.m_Buffer, start, m_Stride);
        m_Length = length;
    }

    /// <summary>Wraps an existing strided buffer without copying.</summary>
    public static InteropNativeSliceStorage<T> FromExistingData(nint dataPointer, int stride, int length)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        if (stride < 0) throw new ArgumentOutOfRangeException(nameof(stride));
        // A nonempty view needs a live address; an empty one may be null.
        if (length != 0 && dataPointer == nint.Zero) throw new ArgumentNullException(nameof(dataPointer));
        return new() { m_Buffer = dataPointer, m_Stride = stride, m_Length = length };
    }

    public readonly int Length => m_Length;

    public readonly int Stride => m_Stride;

    /// <summary>Reads or writes one element by value at index * Stride.</summary>
    public unsafe T this[int index]
    {
        readonly get => Unsafe.ReadUnaligned<T>(ElementAddress(index).ToPointer());
        set => Unsafe.WriteUnaligned(ElementAddress(index).ToPointer(), value);
    }

    public readonly nint GetUnsafePtr() => m_Buffer;

    public readonly nint GetUnsafeReadOnlyPtr() => m_Buffer;

    /// <summary>Copies the viewed elements into a managed array.</summary>
    public readonly T[] ToArray()
    {
        var result = new T[m_Length];
        for (var index = 0; index < m_Length; index++) result[index] = this[index];
        return result;
    }

    public readonly bool Equals(InteropNativeSliceStorage<T> other) =>
        m_Buffer == other.m_Buffer && m_Stride == other.m_Stride && m_Length == other.m_Length;

    public override readonly bool Equals(object? obj) => obj is InteropNativeSliceStorage<T> other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(m_Buffer, m_Stride, m_Length);

    public static bool operator ==(InteropNativeSliceStorage<T> left, InteropNativeSliceStorage<T> right) => left.Equals(right);

    public static bool operator !=(InteropNativeSliceStorage<T> left, InteropNativeSliceStorage<T> right) => !left.Equals(right);

    public readonly Enumerator GetEnumerator() => new(ref Unsafe.AsRef(in this));

    readonly IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

    readonly IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Bounds-checked enumerator over a copy of the descriptor.</summary>
    public struct Enumerator : IEnumerator<T>
    {
        private InteropNativeSliceStorage<T> m_Slice;
        private int m_Index;
        private T value;

        public Enumerator(ref InteropNativeSliceStorage<T> slice) { m_Slice = slice; m_Index = -1; value = default; }

        public readonly T Current => value;

        readonly object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            m_Index++;
            if (m_Index < m_Slice.m_Length) { value = m_Slice[m_Index]; return true; }
            value = default; return false;
        }

        public void Reset() => m_Index = -1;

        public readonly void Dispose() { }
    }

    private static int ElementSize => NativeArrayMemory.GetElementLayout<T>().Item1;

    private readonly nint ElementAddress(int index)
    {
        if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
        if (m_Buffer == nint.Zero) throw new InvalidOperationException("The slice has no buffer.");
        return Offset(m_Buffer, index, m_Stride);
    }

    private static nint Offset(nint buffer, int index, int stride) => new(checked(buffer.ToInt64() + (long)index * stride));

    /// <summary>Compares against total - start so the check itself cannot overflow.</summary>
    private static void CheckRange(int total, int start, int length)
    {
        if (start < 0 || start > total) throw new ArgumentOutOfRangeException(nameof(start));
        if (length < 0 || length > total - start) throw new ArgumentOutOfRangeException(nameof(length));
    }
}
