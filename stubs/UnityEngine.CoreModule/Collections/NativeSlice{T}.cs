// Stand-in for UnityEngine.CoreModule (Unity.Collections.NativeSlice<T>): a strided view over native memory.
namespace Unity.Collections;

public unsafe partial struct NativeSlice<T> where T : unmanaged
{
    public byte* m_Buffer;
    public int m_Stride;
    public int m_Length;

    public NativeSlice(NativeArray<T> array) : this(array, 0, array.Length)
    {
    }

    public NativeSlice(NativeArray<T> array, int start, int length)
    {
        if (start < 0 || length < 0 || start + length > array.Length) throw new ArgumentOutOfRangeException(nameof(start));
        m_Buffer = (byte*)array.m_Buffer + start * sizeof(T);
        m_Stride = sizeof(T);
        m_Length = length;
    }

    public int Length => m_Length;

    public int Stride => m_Stride;

    public T this[int index]
    {
        get => (uint)index < (uint)m_Length ? *(T*)(m_Buffer + index * m_Stride) : throw new IndexOutOfRangeException();
        set
        {
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
            *(T*)(m_Buffer + index * m_Stride) = value;
        }
    }
}
