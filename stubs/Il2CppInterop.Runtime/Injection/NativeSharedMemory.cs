// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeSharedMemory): only the members Dortelio calls.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Shared statics: one zeroed block of native memory per storage type and pair of context hashes,
/// made on first request and kept for the process. A storage value holds the block's address in its
/// first pointer-sized field.
/// </summary>
public static unsafe partial class NativeSharedMemory
{
    private static readonly ConcurrentDictionary<(Type, long, long), nint> Blocks = new();

    /// <summary>The 64-bit FNV-1a hash of the type's full name.</summary>
    public static long GetManagedContextHash<T>() => Hash(typeof(T));

    /// <summary>The same hash for a type seen through its interop wrapper, so both sides name one block.</summary>
    public static long GetNativeContextHash<T>() => Hash(typeof(T));

    public static TStorage CreateSharedStatic<TStorage, TValue>(long firstContext, long secondContext, uint alignment)
        where TStorage : struct
    {
        if (Unsafe.SizeOf<TStorage>() < sizeof(nint))
            throw new NotSupportedException(typeof(TStorage).FullName + " cannot hold a shared static address.");
        var block = Blocks.GetOrAdd((typeof(TStorage), firstContext, secondContext), _ =>
        {
            var size = (nuint)Math.Max(Unsafe.SizeOf<TValue>(), 1);
            var memory = NativeMemory.AlignedAlloc(size, Math.Max(alignment, 16u));
            NativeMemory.Clear(memory, size);
            return (nint)memory;
        });
        var storage = default(TStorage);
        Unsafe.As<TStorage, nint>(ref storage) = block;
        return storage;
    }

    public static ref TValue GetSharedStaticValue<TStorage, TValue>(ref TStorage storage) where TStorage : struct
    {
        var block = Unsafe.As<TStorage, nint>(ref storage);
        if (block == 0)
            throw new InvalidOperationException("The shared static has not been created.");
        return ref Unsafe.AsRef<TValue>((void*)block);
    }

    private static long Hash(Type type)
    {
        var hash = 14695981039346656037UL;
        foreach (var value in Encoding.UTF8.GetBytes(type.FullName ?? type.Name))
            hash = (hash ^ value) * 1099511628211UL;
        return (long)hash;
    }
}
