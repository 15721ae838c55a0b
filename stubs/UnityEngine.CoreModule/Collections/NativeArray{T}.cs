// Stand-in for UnityEngine.CoreModule (Unity.Collections.NativeArray<T>): an array in native memory (buffer pointer and length, as the engine lays it out).
using System.Collections;
using System.Runtime.InteropServices;

namespace Unity.Collections;

public unsafe partial struct NativeArray<T> : IDisposable, IEnumerable<T> where T : unmanaged
{
    public void* m_Buffer;
    public int m_Length;
    public Allocator m_AllocatorLabel;

    public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        // The allocator is only recorded; memory always comes from AllocHGlobal.
        m_Buffer = (void*)Marshal.AllocHGlobal(Math.Max(1, length * sizeof(T)));
        m_Length = length;
        m_AllocatorLabel = allocator;
        if (options == NativeArrayOptions.ClearMemory) new Span<T>(m_Buffer, length).Clear();
    }

    public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
    {
        array.CopyTo(new Span<T>(m_Buffer, m_Length));
    }

    public int Length => m_Length;

    public bool IsCreated => m_Buffer != null;

    public T this[int index]
    {
        get => (uint)index < (uint)m_Length ? ((T*)m_Buffer)[index] : throw new IndexOutOfRangeException();
        set
        {
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
            ((T*)m_Buffer)[index] = value;
        }
    }

    public T[] ToArray() => m_Buffer == null ? System.Array.Empty<T>() : new Span<T>(m_Buffer, m_Length).ToArray();

    public void CopyFrom(T[] array) => array.CopyTo(new Span<T>(m_Buffer, m_Length));

    public void Dispose()
    {
        if (m_Buffer == null) return;
        Marshal.FreeHGlobal((IntPtr)m_Buffer);
        m_Buffer = null;
        m_Length = 0;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
