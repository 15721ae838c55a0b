namespace Dortelio.Preloader;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

/// <summary>
/// Owning fixed-length storage compatible with Unity IL2CPP NativeArray layout.
/// The descriptor requires the x64 layout.
/// Disposal is idempotent and not atomic.
/// </summary>
public struct InteropNativeArrayStorage<T> : IDisposable, IEquatable<InteropNativeArrayStorage<T>>, IEnumerable<T> where T : struct
{
    /// <summary>
    /// Exception.Data keys under which a failed constructor leaves its half-built storage and the
    /// cleanup exception.
    /// </summary>
    public const string RecoveryStorageKey = "Dortelio.NativeArrayStorage.Recovery";
    public const string CleanupFailureKey = "Dortelio.NativeArrayStorage.CleanupFailure";
    /// <summary>
    /// Allocator label rules used below: 0 marks an invalid or released owner, 1 marks a view that
    /// never frees, above 1 marks an owning allocation, and 64 or more cannot use scheduled
    /// disposal.
    /// </summary>
    internal nint m_Buffer;
    internal int m_Length;
    internal int m_AllocatorLabel;

    private static class Cache
    {
        /// <summary>Computes layout only after validation confirms support.</summary>
        private static ValueTuple<int, int> GetLayout()
        {
            // A throw inside this static initializer surfaces as TypeInitializationException on
            // every later use of Cache for this T.
            if (IntPtr.Size != 8) throw new PlatformNotSupportedException("Native array storage requires the x64 descriptor layout.");
            return NativeArrayMemory.GetElementLayout<T>();
        }

        /// <summary>Caches the element layout.</summary>
        internal static readonly ValueTuple<int, int> Layout = GetLayout();
        /// <summary>
        /// One delegate instance is shared by every native call, so each call passes the same
        /// conversion of native exceptions.
        /// </summary>
        internal static readonly Func<Il2CppObjectBase, Exception> ExceptionFactory = InteropExceptionSupport.WrapNativeException;
    }

    /// <summary>Copies the viewed range into a managed array.</summary>
    public readonly T[] ToArray()
    {
        // Validation comes before the managed allocation, so a disposed nonempty descriptor fails
        // without allocating; zero length yields an empty array.
        ValidateBuffer(m_Buffer, m_Length);
        T[] result = new T[m_Length];
        Copy(this, result);
        return result;
    }

    /// <summary>Copies a managed array into the viewed storage.</summary>
    public readonly void CopyFrom(T[] source) => Copy(source, this);

    /// <summary>Copies a mutable storage descriptor into the viewed range.</summary>
    public readonly void CopyFrom(InteropNativeArrayStorage<T> source) => Copy(source, this);

    /// <summary>Copies a read-only storage descriptor into the viewed range.</summary>
    public readonly void CopyFrom(ReadOnly source) => Copy(source, this);

    /// <summary>Copies the viewed range into a managed array.</summary>
    public readonly void CopyTo(T[] destination) => Copy(this, destination);

    /// <summary>Copies the viewed range into mutable storage.</summary>
    public readonly void CopyTo(InteropNativeArrayStorage<T> destination) => Copy(this, destination);

    /// <summary>Copies from a raw buffer into the viewed range.</summary>
    public readonly void CopyFrom(nint source, int sourceLength)
        => Copy(FromExistingData(source, sourceLength), this);

    /// <summary>Copies the viewed range to a raw buffer.</summary>
    public readonly void CopyTo(nint destination, int destinationLength)
        => Copy(this, FromExistingData(destination, destinationLength));

    /// <summary>Copies all source elements into the destination.</summary>
    public static void Copy(InteropNativeArrayStorage<T> source, InteropNativeArrayStorage<T> destination)
        => Copy(source, 0, destination, 0, source.m_Length);

    /// <summary>Copies a length prefix into the destination.</summary>
    public static void Copy(InteropNativeArrayStorage<T> source, InteropNativeArrayStorage<T> destination, int length)
        => Copy(source, 0, destination, 0, length);

    /// <summary>Copies all source elements into the destination.</summary>
    public static void Copy(ReadOnly source, InteropNativeArrayStorage<T> destination)
        => Copy(source, 0, destination, 0, source.Length);

    /// <summary>Copies a length prefix into the destination.</summary>
    public static void Copy(ReadOnly source, InteropNativeArrayStorage<T> destination, int length)
        => Copy(source, 0, destination, 0, length);

    /// <summary>Copies all source elements into the destination.</summary>
    public static void Copy(T[] source, InteropNativeArrayStorage<T> destination)
    {
        // The null check comes before reading source.Length, which the ranged overload would
        // otherwise get as a NullReferenceException.
        ArgumentNullException.ThrowIfNull(source);
        Copy(source, 0, destination, 0, source.Length);
    }

    /// <summary>Copies a length prefix into the destination.</summary>
    public static void Copy(T[] source, InteropNativeArrayStorage<T> destination, int length)
        => Copy(source, 0, destination, 0, length);

    /// <summary>Copies all source elements into the destination.</summary>
    public static void Copy(InteropNativeArrayStorage<T> source, T[] destination)
        => Copy(source, 0, destination, 0, source.m_Length);

    /// <summary>Copies a length prefix into the destination.</summary>
    public static void Copy(InteropNativeArrayStorage<T> source, T[] destination, int length)
        => Copy(source, 0, destination, 0, length);

    /// <summary>Copies all source elements into the destination.</summary>
    public static void Copy(ReadOnly source, T[] destination)
        => Copy(source, 0, destination, 0, source.Length);

    /// <summary>Copies a length prefix into the destination.</summary>
    public static void Copy(ReadOnly source, T[] destination, int length)
        => Copy(source, 0, destination, 0, length);

    /// <summary>Copies between the specified ranges.</summary>
    public static void Copy(InteropNativeArrayStorage<T> source, int sourceIndex, InteropNativeArrayStorage<T> destination, int destinationIndex, int length)
        => Copy(source.AsReadOnly(), sourceIndex, destination, destinationIndex, length);

    /// <summary>Copies between storage descriptors without temporary arrays.</summary>
    public static void Copy(ReadOnly source, int sourceIndex, InteropNativeArrayStorage<T> destination, int destinationIndex, int length)
    {
        // Both ranges are fully checked before any bytes move, so a bad destination leaves the
        // destination memory untouched.
        nint sourceAddress = RangeAddress(source.m_Buffer, source.m_Length, sourceIndex, length);
        NativeArrayMemory.Copy(RangeAddress(destination.m_Buffer, destination.m_Length, destinationIndex, length),
            sourceAddress, ByteCount(length), Cache.ExceptionFactory);
    }

    /// <summary>Copies from a managed array range into a storage range.</summary>
    public static unsafe void Copy(T[] source, int sourceIndex, InteropNativeArrayStorage<T> destination, int destinationIndex, int length)
    {
        ArgumentNullException.ThrowIfNull(source);
        CheckRange(source.Length, sourceIndex, length);
        nint destinationAddress = RangeAddress(destination.m_Buffer, destination.m_Length, destinationIndex, length);
        long bytes = ByteCount(length);
        // A zero-byte copy returns before taking source[sourceIndex], which would throw when
        // sourceIndex equals the array length.
        if (bytes == 0) return;
        // fixed pins the array so the collector cannot move it during the native copy; Unsafe.As
        // gives its first element as a byte reference.
        fixed (byte* sourcePointer = &Unsafe.As<T, byte>(ref source[sourceIndex]))
            NativeArrayMemory.Copy(destinationAddress, new nint(sourcePointer), bytes, Cache.ExceptionFactory);
    }

    /// <summary>Copies from a storage range into a managed array range.</summary>
    public static void Copy(InteropNativeArrayStorage<T> source, int sourceIndex, T[] destination, int destinationIndex, int length)
        => Copy(source.AsReadOnly(), sourceIndex, destination, destinationIndex, length);

    /// <summary>Copies from a read-only storage range into a managed array range.</summary>
    public static unsafe void Copy(ReadOnly source, int sourceIndex, T[] destination, int destinationIndex, int length)
    {
        ArgumentNullException.ThrowIfNull(destination);
        CheckRange(destination.Length, destinationIndex, length);
        nint sourceAddress = RangeAddress(source.m_Buffer, source.m_Length, sourceIndex, length);
        long bytes = ByteCount(length);
        // The same early return keeps an empty range at the end of the array from indexing one
        // past its last element.
        if (bytes == 0) return;
        fixed (byte* destinationPointer = &Unsafe.As<T, byte>(ref destination[destinationIndex]))
            NativeArrayMemory.Copy(new nint(destinationPointer), sourceAddress, bytes, Cache.ExceptionFactory);
    }

    /// <summary>Allocates and optionally clears owning fixed-length storage.</summary>
    public InteropNativeArrayStorage(int length, int allocator, int options = (int)InteropNativeArrayOptions.ClearMemory)
    {
        // Starts from all-zero fields, so a throw before allocation leaves nothing for
        // RollbackConstruction or Dispose to release.
        this = default;
        // Runs before the allocator checks: it rejects a negative length and triggers the Cache
        // layout, so an unsupported platform fails before any allocation.
        long bytes = ByteCount(length);
        // Labels 0 and 1 cannot own memory, so a constructor given either could never free what it
        // allocated.
        if (allocator <= 1) throw new ArgumentOutOfRangeException(nameof(allocator));
        if (options is not ((int)InteropNativeArrayOptions.UninitializedMemory or (int)InteropNativeArrayOptions.ClearMemory))
            throw new ArgumentOutOfRangeException(nameof(options));
        // Buffer, length and label are all set before clearing, so a failed clear can be rolled
        // back through Dispose.
        m_Buffer = NativeArrayMemory.AllocateTracked(bytes,
            InteropNativeArrayStorage<T>.Cache.Layout.Item2, allocator, InteropNativeArrayStorage<T>.Cache.ExceptionFactory);
        m_Length = length;
        m_AllocatorLabel = allocator;
        try
        {
            if (options == (int)InteropNativeArrayOptions.ClearMemory)
                NativeArrayMemory.Clear(m_Buffer, bytes, InteropNativeArrayStorage<T>.Cache.ExceptionFactory);
        }
        catch (Exception ex)
        {
            // Rollback frees the allocation first; the bare throw then rethrows the clearing error
            // with its original stack.
            RollbackConstruction(ex);
            throw;
        }
    }

    /// <summary>Allocates and initializes owning fixed-length storage from a managed array.</summary>
    public InteropNativeArrayStorage(T[] source, int allocator)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Uninitialized memory is enough because the copy overwrites every element, and the
        // chained constructor already rolls back its own failures.
        this = new(source.Length, allocator, (int)InteropNativeArrayOptions.UninitializedMemory);
        try { Copy(source, this); }
        catch (Exception ex) { RollbackConstruction(ex); throw; }
    }

    /// <summary>Allocates and initializes owning fixed-length storage from another storage range.</summary>
    public InteropNativeArrayStorage(InteropNativeArrayStorage<T> source, int allocator)
    {
        // Checks the source before allocating, so a disposed nonempty source fails without a
        // wasted allocation.
        ValidateBuffer(source.m_Buffer, source.m_Length);
        this = new(source.m_Length, allocator, (int)InteropNativeArrayOptions.UninitializedMemory);
        try { Copy(source, this); }
        catch (Exception ex) { RollbackConstruction(ex); throw; }
    }

    /// <summary>Gets the number of elements viewed by this descriptor.</summary>
    public readonly int Length => m_Length;
    /// <summary>Gets whether this descriptor references a buffer.</summary>
    public readonly bool IsCreated => m_Buffer != nint.Zero;

    /// <summary>Reads or writes one element by value.</summary>
    public unsafe T this[int index]
    {
        // Unaligned access because views made from raw addresses or byte offsets carry no
        // alignment guarantee.
        readonly get => Unsafe.ReadUnaligned<T>(ElementAddress(m_Buffer, m_Length, index).ToPointer());
        set => Unsafe.WriteUnaligned(ElementAddress(m_Buffer, m_Length, index).ToPointer(), value);
    }

    /// <summary>Frees owned storage immediately; another dispose is a successful no-op.</summary>
    public void Dispose()
    {
        // A zero buffer means already disposed or never created, so repeated disposal returns
        // quietly.
        if (m_Buffer == nint.Zero) return;
        // A live buffer with label 0 has no known owner, so it is rejected rather than freed.
        if (m_AllocatorLabel == 0) throw new InvalidOperationException("The storage allocator is invalid.");
        // Label 1 views fall through and only clear the buffer, leaving the memory to its real
        // owner.
        if (m_AllocatorLabel > 1)
        {
            NativeArrayMemory.FreeTracked(m_Buffer, m_AllocatorLabel, InteropNativeArrayStorage<T>.Cache.ExceptionFactory);
            // The label is cleared only after FreeTracked returns; if freeing throws, both fields
            // stay set and Dispose can be retried.
            m_AllocatorLabel = 0;
        }
        // Only this copy of the struct is cleared; other copies and views with an owning label
        // still hold the address.
        m_Buffer = nint.Zero;
    }

    /// <summary>Schedules disposal of owned storage after the given dependency.</summary>
    public THandle Dispose<THandle>(THandle dependency) where THandle : struct
    {
        if (m_Buffer == nint.Zero) return dependency;
        // Labels of 64 or more are refused before anything changes, so the descriptor stays usable
        // for immediate Dispose.
        if (m_AllocatorLabel >= 64)
            throw new InvalidOperationException("Scheduled disposal does not support custom allocators.");
        // Labels 0 and 1 are not released here: the descriptor is only cleared and the dependency
        // comes back unchanged, unlike Dispose, which throws for label 0.
        if (m_AllocatorLabel <= 1)
        {
            m_Buffer = nint.Zero;
            return dependency;
        }
        THandle result;
        // On a scheduling exception the descriptor is cleared, so a later Dispose is a no-op; any
        // other exception leaves it intact for another attempt.
        try { result = InteropNativeArrayDisposal.Schedule(m_Buffer, m_AllocatorLabel, dependency); }
        catch (NativeJobSchedulingException) { m_Buffer = nint.Zero; m_AllocatorLabel = 0; throw; }
        // Fields are cleared only after Schedule returns, so this descriptor no longer refers to
        // the buffer whose release was scheduled.
        m_Buffer = nint.Zero;
        m_AllocatorLabel = 0;
        return result;
    }

    /// <summary>Bounds-checked mutable enumerator.</summary>
    public struct Enumerator : IEnumerator<T>
    {
        /// <summary>
        /// Holds a copy of the descriptor that keeps the buffer address, so enumeration must finish
        /// before the storage is disposed.
        /// </summary>
        private InteropNativeArrayStorage<T> m_Array;
        private int m_Index;
        private T value;
        /// <summary>Creates an enumerator.</summary>
        public Enumerator(ref InteropNativeArrayStorage<T> array) { m_Array = array; m_Index = -1; value = default; }
        /// <summary>Gets the current value by value.</summary>
        public readonly T Current => value;
        readonly object IEnumerator.Current => Current;
        /// <summary>Advances to the next element.</summary>
        public bool MoveNext()
        {
            m_Index++;
            // Each step goes through the bounds-checked indexer, and Current is a snapshot that
            // later writes do not change.
            if (m_Index < m_Array.Length) { value = m_Array[m_Index]; return true; }
            // Past the end, Current reads as default instead of the last element.
            value = default; return false;
        }
        /// <summary>Resets the enumerator.</summary>
        public void Reset() => m_Index = -1;
        /// <summary>No resources are owned by this enumerator.</summary>
        public readonly void Dispose() { }
    }

    /// <summary>Returns the raw buffer pointer after validation.</summary>
    public readonly nint GetUnsafePtr()
    {
        ValidateBuffer(m_Buffer, m_Length);
        return m_Buffer;
    }

    /// <summary>Returns a view of equal-sized elements without copying.</summary>
    public readonly InteropNativeArrayStorage<U> Reinterpret<U>() where U : struct
    {
        // Same-size reinterpretation keeps the element count and the allocator label, so disposing
        // the new view releases the shared allocation.
        if (InteropNativeArrayStorage<T>.Cache.Layout.Item1 != InteropNativeArrayStorage<U>.Cache.Layout.Item1)
            throw new InvalidOperationException("Reinterpretation requires equal element sizes.");
        ValidateBuffer(m_Buffer, m_Length);
        return InteropNativeArrayStorage<U>.FromExistingData(m_Buffer, m_Length, m_AllocatorLabel);
    }

    /// <summary>Returns a byte-size-checked reinterpretation view.</summary>
    public readonly InteropNativeArrayStorage<U> Reinterpret<U>(int expectedTypeSize) where U : struct
    {
        // The expected size is checked against the source element size T, not against U.
        if (expectedTypeSize != InteropNativeArrayStorage<T>.Cache.Layout.Item1)
            throw new ArgumentException("The expected source element size does not match.", nameof(expectedTypeSize));
        ValidateBuffer(m_Buffer, m_Length);
        long sourceBytes = ByteCount(m_Length);
        int destinationSize = InteropNativeArrayStorage<U>.Cache.Layout.Item1;
        // Example: 10 elements of 4 bytes are 40 bytes, which give 5 elements of 8 bytes; a 6-byte
        // target fails because 40 % 6 is 4.
        if (sourceBytes % destinationSize != 0) throw new InvalidOperationException("The byte extent is not a whole number of target elements.");
        // The checked cast throws OverflowException when shrinking to smaller elements would push
        // the count past int.MaxValue.
        return InteropNativeArrayStorage<U>.FromExistingData(m_Buffer, checked((int)(sourceBytes / destinationSize)), m_AllocatorLabel);
    }

    /// <summary>Loads a value of another type beginning at a source element address.</summary>
    public readonly unsafe U ReinterpretLoad<U>(int sourceIndex) where U : struct
        => Unsafe.ReadUnaligned<U>(ReinterpretAddress<U>(sourceIndex).ToPointer());

    /// <summary>Stores a value of another type beginning at a destination element address.</summary>
    public readonly unsafe void ReinterpretStore<U>(int destinationIndex, U value) where U : struct
        => Unsafe.WriteUnaligned(ReinterpretAddress<U>(destinationIndex).ToPointer(), value);

    /// <summary>Calculates a bounds-checked address for a value of another type.</summary>
    private readonly nint ReinterpretAddress<U>(int index) where U : struct
    {
        int destinationSize = InteropNativeArrayStorage<U>.Cache.Layout.Item1;
        // The index must name an existing element before the byte extent of U is considered.
        nint address = ElementAddress(m_Buffer, m_Length, index);
        // Example: 4 elements of 4 bytes span 16 bytes; index 3 leaves 4 bytes, so an 8-byte U is
        // rejected.
        if (destinationSize > ByteCount(m_Length) - ByteCount(index))
            throw new ArgumentOutOfRangeException(nameof(index), "The target value exceeds the storage byte extent.");
        return address;
    }

    /// <summary>Returns true when two descriptors view the same buffer and length.</summary>
    public readonly bool Equals(InteropNativeArrayStorage<T> other) => m_Buffer == other.m_Buffer && m_Length == other.m_Length;
    /// <summary>Compares descriptors without taking ownership.</summary>
    public override readonly bool Equals(object? obj) => obj is InteropNativeArrayStorage<T> other && Equals(other);
    /// <summary>Hashes descriptor identity, not contents.</summary>
    public override readonly int GetHashCode() => (int)(m_Buffer.ToInt64() * 397) ^ m_Length;
    /// <summary>Compares descriptors without taking ownership.</summary>
    public static bool operator ==(InteropNativeArrayStorage<T> left, InteropNativeArrayStorage<T> right) => left.Equals(right);
    /// <summary>Compares descriptors without taking ownership.</summary>
    public static bool operator !=(InteropNativeArrayStorage<T> left, InteropNativeArrayStorage<T> right) => !left.Equals(right);

    /// <summary>
    /// Called only after a failed step in a constructor; the caller rethrows the original error.
    /// </summary>
    private void RollbackConstruction(Exception error)
    {
        // The label is above 1 here, so this frees the fresh allocation.
        try { Dispose(); }
        catch (Exception cleanup)
        {
            // Retains the failed owner so the caller can attempt cleanup later.
            error.Data[RecoveryStorageKey] = this;
            error.Data[CleanupFailureKey] = cleanup;
        }
    }

    /// <summary>Converts an element count to a checked byte count.</summary>
    private static long ByteCount(int count)
    {
        // Every count and index used in address arithmetic passes through here, so a negative
        // value always fails before pointer math.
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        // Example: 1000 elements of 12 bytes give 12000; the product is computed in long so large
        // counts keep their value.
        return checked((long)count * InteropNativeArrayStorage<T>.Cache.Layout.Item1);
    }

    /// <summary>Adds a byte offset with overflow checking.</summary>
    private static nint AddBytes(nint pointer, long bytes) => new(checked(pointer.ToInt64() + bytes));

    /// <summary>Rejects nonempty storage without a live buffer before address arithmetic.</summary>
    private static void ValidateBuffer(nint buffer, int length)
    {
        // A zero-length descriptor may have a null buffer; a nonempty one must not.
        long bytes = ByteCount(length);
        if (bytes != 0 && buffer == nint.Zero) throw new InvalidOperationException("Nonempty storage has no buffer, or this descriptor was disposed.");
        // Adding the offset of the last byte makes a range that would wrap past the end of the
        // address space throw OverflowException.
        if (bytes != 0) AddBytes(buffer, bytes - 1);
    }

    /// <summary>Validates an index and count against a total without overflow.</summary>
    private static void CheckRange(int total, int index, int count)
    {
        // An index equal to total is allowed for an empty range at the end.
        if (index < 0 || index > total) throw new ArgumentOutOfRangeException(nameof(index));
        // Compares against total - index rather than index + count so the check itself cannot
        // overflow int.
        if (count < 0 || count > total - index) throw new ArgumentOutOfRangeException(nameof(count));
    }

    /// <summary>Calculates one bounds-checked starting address.</summary>
    private static nint RangeAddress(nint buffer, int total, int index, int count)
    {
        // Range arguments are checked before the buffer, so bad indices on a disposed descriptor
        // still report ArgumentOutOfRangeException.
        CheckRange(total, index, count);
        // Validates against the full length, so even a zero-count copy fails on a disposed
        // nonempty descriptor.
        ValidateBuffer(buffer, total);
        return AddBytes(buffer, ByteCount(index));
    }

    /// <summary>Calculates one bounds-checked element address.</summary>
    private static nint ElementAddress(nint buffer, int length, int index)
    {
        // The unsigned compare rejects negative and too-large indices in one test and throws
        // IndexOutOfRangeException, as arrays do.
        if ((uint)index >= (uint)length) throw new IndexOutOfRangeException();
        return RangeAddress(buffer, length, index, 1);
    }

    /// <summary>Exposes the view as a span.</summary>
    public readonly unsafe Span<T> AsSpan()
    {
        // The span points into native memory and stays valid only until the storage is disposed;
        // the span constructor rejects element types that contain references.
        ValidateBuffer(m_Buffer, m_Length);
        return new((void*)m_Buffer, m_Length);
    }

    /// <summary>Exposes the view as a read-only span.</summary>
    public readonly ReadOnlySpan<T> AsReadOnlySpan() => AsSpan();

    /// <summary>Exposes a read-only view without allowing descriptor disposal through the immutable type.</summary>
    public readonly ReadOnly AsReadOnly()
    {
        // ReadOnly carries no allocator label, so nothing reached through it can release the
        // storage.
        ValidateBuffer(m_Buffer, m_Length);
        return new(m_Buffer, m_Length);
    }

    /// <summary>Returns an enumerator.</summary>
    public readonly Enumerator GetEnumerator()
    {
        // A readonly member cannot pass this by ref, so the enumerator is built from a local copy.
        InteropNativeArrayStorage<T> clone = this;
        return new(ref clone);
    }
    readonly IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
    readonly IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Loads a value from a proxy array range, including object proxies.</summary>
    public readonly U ReinterpretLoadProxy<U>(int sourceIndex) where U : Il2CppObjectBase
        => NativeArrayMemory.ReadNativeValue<U>(ElementAddress(m_Buffer, m_Length, sourceIndex),
            ByteCount(m_Length) - ByteCount(sourceIndex));

    /// <summary>Stores a value into a proxy array range, including object proxies.</summary>
    public readonly void ReinterpretStoreProxy<U>(int destinationIndex, U value) where U : Il2CppObjectBase
        => NativeArrayMemory.WriteNativeValue(ElementAddress(m_Buffer, m_Length, destinationIndex),
            ByteCount(m_Length) - ByteCount(destinationIndex), value);

    /// <summary>Creates a native proxy alias with NativeArray pointer reinterpretation without copying.</summary>
    public readonly TArray ReinterpretProxyToNative<U, TArray>()
        where U : Il2CppObjectBase where TArray : Il2CppObjectBase
    {
        ValidateBuffer(m_Buffer, m_Length);
        // Passes the owner's allocator label into the alias; the read-only variant passes 1
        // instead.
        return NativeArrayMemory.ReinterpretToArrayView<U, TArray>(m_Buffer, m_Length,
            InteropNativeArrayStorage<T>.Cache.Layout.Item1, m_AllocatorLabel, false, false);
    }

    /// <summary>Creates a native proxy alias only when the proxy element has the expected byte size.</summary>
    public readonly TArray ReinterpretProxyToNative<U, TArray>(int expectedTypeSize)
        where U : Il2CppObjectBase where TArray : Il2CppObjectBase
    {
        if (expectedTypeSize != InteropNativeArrayStorage<T>.Cache.Layout.Item1)
            throw new ArgumentException("The expected source element size does not match.", nameof(expectedTypeSize));
        ValidateBuffer(m_Buffer, m_Length);
        return NativeArrayMemory.ReinterpretToArrayView<U, TArray>(m_Buffer, m_Length,
            InteropNativeArrayStorage<T>.Cache.Layout.Item1, m_AllocatorLabel, false, true);
    }

    /// <summary>Adopts a NativeArray-compatible proxy view, including object proxies, without copying.</summary>
    public static InteropNativeArrayStorage<T> ReinterpretProxyFromNative<U, TArray>(TArray source)
        where U : Il2CppObjectBase where TArray : Il2CppObjectBase
    {
        // The view tuple gives buffer, element count, allocator label and source element size, in
        // that order.
        var view = NativeArrayMemory.ReadNativeArrayView<U, TArray>(source, false);
        int length = ReinterpretProxyLength(view.Item2, view.Item4, null);
        // Adopts the source allocator label, so disposing the result can release the proxy's
        // memory.
        return FromExistingData(view.Item1, length, view.Item3);
    }

    /// <summary>Adopts a proxy view after checking a caller-supplied source element size.</summary>
    public static InteropNativeArrayStorage<T> ReinterpretProxyFromNative<U, TArray>(TArray source, int expectedTypeSize)
        where U : Il2CppObjectBase where TArray : Il2CppObjectBase
    {
        var view = NativeArrayMemory.ReadNativeArrayView<U, TArray>(source, false);
        int length = ReinterpretProxyLength(view.Item2, view.Item4, expectedTypeSize);
        return FromExistingData(view.Item1, length, view.Item3);
    }

    /// <summary>Recomputes and checks a target length for a proxy-view transfer.</summary>
    private static int ReinterpretProxyLength(int sourceLength, int sourceElementSize, int? expectedTypeSize)
    {
        if (expectedTypeSize is null)
        {
            // Without an expected size the element sizes must match exactly and the count is kept.
            if (sourceElementSize != InteropNativeArrayStorage<T>.Cache.Layout.Item1)
                throw new InvalidOperationException("Reinterpretation requires equal element sizes.");
            return sourceLength;
        }

        // The caller's size must match the source element size.
        if (expectedTypeSize.Value != sourceElementSize)
            throw new ArgumentException("The expected source element size does not match.", nameof(expectedTypeSize));
        // Example: 6 source elements of 8 bytes give 48 bytes, which become 12 elements of a
        // 4-byte T.
        long bytes = checked((long)sourceLength * sourceElementSize);
        if (bytes % InteropNativeArrayStorage<T>.Cache.Layout.Item1 != 0)
            throw new InvalidOperationException("The byte extent is not a whole number of target elements.");
        return checked((int)(bytes / InteropNativeArrayStorage<T>.Cache.Layout.Item1));
    }

    /// <summary>Creates a native proxy alias after byte-size-compatible reinterpretation.</summary>
    public readonly TArray ReinterpretToNative<U, TArray>() where U : struct where TArray : Il2CppObjectBase
    {
        var view = Reinterpret<U>();
        return NativeArrayMemory.CreateArrayView<U, TArray>(view.m_Buffer, view.m_Length, view.m_AllocatorLabel);
    }

    /// <summary>Creates a native proxy alias with a byte-size check.</summary>
    public readonly TArray ReinterpretToNative<U, TArray>(int expectedTypeSize) where U : struct where TArray : Il2CppObjectBase
    {
        var view = Reinterpret<U>(expectedTypeSize);
        return NativeArrayMemory.CreateArrayView<U, TArray>(view.m_Buffer, view.m_Length, view.m_AllocatorLabel);
    }

    /// <summary>
    /// Wraps a native-compatible proxy buffer without copying.
    /// The returned view keeps the source allocator; disposing either view releases the allocation.
    /// </summary>
    public static InteropNativeArrayStorage<T> ReinterpretFromNative<U, TArray>(TArray source)
        where U : struct where TArray : Il2CppObjectBase
    {
        var view = NativeArrayMemory.ReadArrayView<U, TArray>(source, false);
        // Wraps as U first so the size check in Reinterpret applies; the source allocator label
        // carries through.
        return InteropNativeArrayStorage<U>.FromExistingData(view.Item1, view.Item2, view.Item3).Reinterpret<T>();
    }

    /// <summary>Wraps an existing proxy range with a byte-size check.</summary>
    public static InteropNativeArrayStorage<T> ReinterpretFromNative<U, TArray>(TArray source, int expectedTypeSize)
        where U : struct where TArray : Il2CppObjectBase
    {
        var view = NativeArrayMemory.ReadArrayView<U, TArray>(source, false);
        return InteropNativeArrayStorage<U>.FromExistingData(view.Item1, view.Item2, view.Item3).Reinterpret<T>(expectedTypeSize);
    }

    /// <summary>Wraps an existing buffer without copying.</summary>
    public static InteropNativeArrayStorage<T> FromExistingData(nint buffer, int length, int allocator = 1)
    {
        // A zero-length view may use a null buffer; a nonempty one must be a live address.
        ValidateBuffer(buffer, length);
        // Label 0 passes here, but Dispose on such a view with a buffer throws.
        if (allocator < 0) throw new ArgumentOutOfRangeException(nameof(allocator));
        // Defaults to label 1, so views made from raw addresses never free memory unless a label
        // is given.
        return new() { m_Buffer = buffer, m_Length = length, m_AllocatorLabel = allocator };
    }

    /// <summary>Returns a bounds-checked non-owning range view.</summary>
    public readonly InteropNativeArrayStorage<T> GetSubArray(int start, int count)
        => FromExistingData(RangeAddress(m_Buffer, m_Length, start, count), count);

    /// <summary>Immutable view without release authority.</summary>
    public readonly struct ReadOnly : IEnumerable<T>
    {
        internal readonly nint m_Buffer;
        internal readonly int m_Length;
        internal ReadOnly(nint buffer, int length) { m_Buffer = buffer; m_Length = length; }

        /// <summary>Gets the element count.</summary>
        public int Length => m_Length;
        /// <summary>Gets whether the referenced storage exists.</summary>
        public bool IsCreated => m_Buffer != nint.Zero;

        /// <summary>Reads one element by value.</summary>
        public unsafe T this[int index] => Unsafe.ReadUnaligned<T>(ElementAddress(m_Buffer, m_Length, index).ToPointer());
        /// <summary>Returns a read-only span.</summary>
        public unsafe ReadOnlySpan<T> AsReadOnlySpan()
        {
            ValidateBuffer(m_Buffer, m_Length);
            return new((void*)m_Buffer, m_Length);
        }

        /// <summary>Reinterprets storage among value-type views only; object proxies are not byte copies.</summary>
        public InteropNativeArrayStorage<U>.ReadOnly Reinterpret<U>() where U : struct
            => FromExistingData(m_Buffer, m_Length).Reinterpret<U>().AsReadOnly();

        /// <summary>Copies into a managed array.</summary>
        public T[] ToArray()
        {
            ValidateBuffer(m_Buffer, m_Length);
            T[] result = new T[m_Length];
            Copy(this, result);
            return result;
        }
        /// <summary>Copies into managed storage.</summary>
        public void CopyTo(T[] destination) => Copy(this, destination);
        /// <summary>Copies into mutable storage.</summary>
        public void CopyTo(InteropNativeArrayStorage<T> destination) => Copy(this, destination);

        /// <summary>Returns an enumerator.</summary>
        public Enumerator GetEnumerator() { ReadOnly clone = this; return new(ref clone); }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Creates a read-only native proxy alias without copying.</summary>
        public TArray ReinterpretProxyToNative<U, TArray>()
            where U : Il2CppObjectBase where TArray : Il2CppObjectBase
        {
            ValidateBuffer(m_Buffer, m_Length);
            return NativeArrayMemory.ReinterpretToArrayView<U, TArray>(m_Buffer, m_Length,
                InteropNativeArrayStorage<T>.Cache.Layout.Item1, 1, true, false);
        }

        /// <summary>Adopts a read-only NativeArray-compatible proxy view without copying.</summary>
        public static ReadOnly ReinterpretProxyFromNative<U, TArray>(TArray source)
            where U : Il2CppObjectBase where TArray : Il2CppObjectBase
        {
            var view = NativeArrayMemory.ReadNativeArrayView<U, TArray>(source, true);
            int length = ReinterpretProxyLength(view.Item2, view.Item4, null);
            // Forces label 1 and ignores the proxy's allocator, so the read-only result never owns
            // the memory.
            return FromExistingData(view.Item1, length, 1).AsReadOnly();
        }

        /// <summary>Creates a read-only native proxy alias after byte-size-compatible reinterpretation.</summary>
        public TArray ReinterpretToNative<U, TArray>() where U : struct where TArray : Il2CppObjectBase
        {
            var view = Reinterpret<U>();
            return NativeArrayMemory.CreateReadOnlyArrayView<U, TArray>(view.m_Buffer, view.m_Length);
        }

        /// <summary>Wraps a read-only native-compatible proxy buffer without copying.</summary>
        public static ReadOnly ReinterpretFromNative<U, TArray>(TArray source)
            where U : struct where TArray : Il2CppObjectBase
        {
            var view = NativeArrayMemory.ReadArrayView<U, TArray>(source, true);
            // Also forces label 1; the allocator in view.Item3 is dropped.
            return InteropNativeArrayStorage<U>.FromExistingData(view.Item1, view.Item2, 1).Reinterpret<T>().AsReadOnly();
        }

        /// <summary>Bounds-checked read-only enumerator.</summary>
        public struct Enumerator : IEnumerator<T>
        {
            private ReadOnly m_Array;
            private int m_Index;
            private T value;
            /// <summary>Creates an enumerator.</summary>
            public Enumerator(ref ReadOnly array) { m_Array = array; m_Index = -1; value = default; }
            /// <summary>Gets the current value by value.</summary>
            public readonly T Current => value;
            readonly object IEnumerator.Current => Current;
            /// <summary>Advances to the next element.</summary>
            public bool MoveNext()
            {
                m_Index++;
                if (m_Index < m_Array.Length) { value = m_Array[m_Index]; return true; }
                value = default; return false;
            }
            /// <summary>Resets the enumerator.</summary>
            public void Reset() => m_Index = -1;
            /// <summary>No resources are owned.</summary>
            public readonly void Dispose() { }
        }
    }
}
