// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeArrayMemory): only the members Dortelio calls.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Memory behind native arrays: tracked allocations per allocator label (labels above 1 own memory),
/// copies, element reads and writes, and array views, i.e. array wrappers whose m_Buffer, m_Length and
/// m_AllocatorLabel describe a range.
/// </summary>
public static unsafe partial class NativeArrayMemory
{
    private static readonly ConcurrentDictionary<nint, int> Allocations = new();

    /// <summary>(size, alignment) of one element; object proxies are stored as pointers.</summary>
    public static ValueTuple<int, int> GetElementLayout<T>()
    {
        var size = typeof(T).IsValueType ? Unsafe.SizeOf<T>() : sizeof(nint);
        var alignment = 1;
        while (alignment < 8 && size % (alignment * 2) == 0)
            alignment *= 2;
        return (size, alignment);
    }

    public static nint AllocateTracked(long bytes, int alignment, int allocator, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        if (bytes < 0)
            throw new ArgumentOutOfRangeException(nameof(bytes));
        if (allocator <= 1)
            throw new ArgumentOutOfRangeException(nameof(allocator));
        var buffer = (nint)NativeMemory.AlignedAlloc((nuint)Math.Max(bytes, 1), (nuint)Math.Max(alignment, 1));
        Allocations[buffer] = allocator;
        return buffer;
    }

    public static void FreeTracked(nint buffer, int allocator, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        if (buffer == 0)
            return;
        if (!Allocations.TryGetValue(buffer, out var owner) || owner != allocator)
            throw new InvalidOperationException("The buffer was not allocated with allocator " + allocator + ".");
        Allocations.TryRemove(buffer, out _);
        NativeMemory.AlignedFree((void*)buffer);
    }

    public static void Copy(nint destination, nint source, long bytes, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        if (bytes > 0)
            Buffer.MemoryCopy((void*)source, (void*)destination, bytes, bytes);
    }

    public static void Clear(nint buffer, long bytes, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        if (bytes > 0)
            NativeMemory.Clear((void*)buffer, (nuint)bytes);
    }

    /// <summary>The object whose pointer is stored at the address.</summary>
    public static U? ReadNativeValue<U>(nint address, long availableBytes) where U : Il2CppObjectBase
    {
        RequireRoom(availableBytes);
        return IL2CPP.PointerToValueGeneric<U>(*(nint*)address, false, false);
    }

    public static void WriteNativeValue<U>(nint address, long availableBytes, U? value) where U : Il2CppObjectBase
    {
        RequireRoom(availableBytes);
        *(nint*)address = value?.Pointer ?? 0;
    }

    public static TArray CreateArrayView<U, TArray>(nint buffer, int length, int allocator) where TArray : Il2CppObjectBase
    {
        var view = CreateReadOnlyArrayView<U, TArray>(buffer, length);
        Set(view, "m_AllocatorLabel", allocator);
        return view;
    }

    /// <summary>A view that owns nothing: it has no allocator label.</summary>
    public static TArray CreateReadOnlyArrayView<U, TArray>(nint buffer, int length) where TArray : Il2CppObjectBase
    {
        var view = (TArray)RuntimeHelpers.GetUninitializedObject(typeof(TArray));
        Set(view, "m_Buffer", buffer);
        Set(view, "m_Length", length);
        return view;
    }

    /// <summary>A view of U elements over a range of elements of another size; the byte extent must hold whole elements.</summary>
    public static TArray ReinterpretToArrayView<U, TArray>(nint buffer, int length, int sourceElementSize, int allocator,
        bool readOnly, bool sizeChecked) where TArray : Il2CppObjectBase
    {
        var size = GetElementLayout<U>().Item1;
        var bytes = checked((long)length * sourceElementSize);
        if (bytes % size != 0)
            throw new InvalidOperationException("The byte extent is not a whole number of target elements.");
        var count = checked((int)(bytes / size));
        return readOnly ? CreateReadOnlyArrayView<U, TArray>(buffer, count) : CreateArrayView<U, TArray>(buffer, count, allocator);
    }

    /// <summary>(buffer, length, allocator label, element size) of a view.</summary>
    public static ValueTuple<nint, int, int, int> ReadNativeArrayView<U, TArray>(TArray source, bool readOnly) where TArray : Il2CppObjectBase
    {
        var (buffer, length, allocator) = ReadArrayView<U, TArray>(source, readOnly);
        return (buffer, length, allocator, GetElementLayout<U>().Item1);
    }

    /// <summary>(buffer, length, allocator label) of a view; a read-only view owns nothing (label 1).</summary>
    public static ValueTuple<nint, int, int> ReadArrayView<U, TArray>(TArray source, bool readOnly) where TArray : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(source);
        var buffer = (nint)(Get(source, "m_Buffer") ?? (nint)0);
        var length = (int)(Get(source, "m_Length") ?? 0);
        var allocator = readOnly || Member(source.GetType(), "m_AllocatorLabel") == null ? 1 : (int)Get(source, "m_AllocatorLabel")!;
        if (length < 0 || (buffer == 0 && length != 0))
            throw new InvalidOperationException("The array view does not describe a valid range.");
        return (buffer, length, allocator);
    }

    private static void RequireRoom(long availableBytes)
    {
        if (availableBytes < sizeof(nint))
            throw new ArgumentOutOfRangeException(nameof(availableBytes), "The range ends before the element.");
    }

    private static MemberInfo? Member(Type type, string name) =>
        (MemberInfo?)type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        ?? type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static object? Get(object target, string name) => Member(target.GetType(), name) switch
    {
        FieldInfo field => field.GetValue(target),
        PropertyInfo property => property.GetValue(target),
        _ => throw new MissingMemberException(target.GetType().FullName, name)
    };

    private static void Set(object target, string name, object value)
    {
        switch (Member(target.GetType(), name))
        {
            case FieldInfo field:
                field.SetValue(target, value);
                break;
            case PropertyInfo property:
                property.SetValue(target, value);
                break;
            default:
                throw new MissingMemberException(target.GetType().FullName, name);
        }
    }
}
