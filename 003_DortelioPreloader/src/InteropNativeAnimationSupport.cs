/*
 * Offers two helpers. InteropNativeAnimationSupport forwards generic job-data reads and writes to
 * NativeAnimationCalls with a shared exception factory. InteropNativeArrayBuffer pins an IL2CPP
 * single-dimension array of value types with a GC handle and checks that the native array class
 * matches T in element class and size. It computes element addresses as the object address plus
 * the runtime's array header size plus index times element size. ElementAddress recomputes
 * everything from the handle on each call, so it relies only on the handle that Pin returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Reads and writes native animation job data through the native bridge.
/// </summary>
public static class InteropNativeAnimationSupport
{
    private static readonly Func<
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, Exception>
        ExceptionFactory = InteropExceptionSupport.WrapNativeException;

    public static T Read<T>(IntPtr handle) where T : struct =>
        NativeAnimationCalls.ReadJobData<T>(handle, ExceptionFactory);

    public static void Write<T>(IntPtr handle, in T value) where T : struct =>
        NativeAnimationCalls.WriteJobData(
            handle, value, ExceptionFactory);
}

/// <summary>
/// Pins IL2CPP arrays of blittable elements and exposes the addresses of
/// their native element storage.
/// </summary>
public static class InteropNativeArrayBuffer
{
    /// <summary>
    /// The header size comes from the runtime rather than a constant; element storage begins
    /// immediately after that header.
    /// </summary>
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint il2cpp_array_object_header_size();

    /// <summary>
    /// Restricts the element type to unmanaged structs; PinGeneric accepts any element type but
    /// ValidateLayout rejects types that contain references.
    /// </summary>
    public static IntPtr Pin<T>(Il2CppStructArray<T> array, out IntPtr data)
        where T : unmanaged =>
        PinGeneric<T>(array, out data);

    public static IntPtr PinGeneric<T>(
        Il2CppArrayBase<T> array,
        out IntPtr data)
    {
        ArgumentNullException.ThrowIfNull(array);
        // data is cleared before anything can throw, and it stays zero for an empty array even
        // when pinning succeeds.
        data = IntPtr.Zero;
        if (IntPtr.Size != 8)
        {
            throw new PlatformNotSupportedException(
                "Native array buffers require the verified x64 layout.");
        }

        IntPtr handle = IntPtr.Zero;
        try
        {
            // The true argument requests a pinned handle, so the target address stays fixed while
            // the handle lives.
            handle = IL2CPP.il2cpp_gchandle_new(array.Pointer, true);
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "The native array could not be pinned.");
            }

            IntPtr target = IL2CPP.il2cpp_gchandle_get_target(handle);
            if (target == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "The pinned native array is unavailable.");
            }

            ValidateLayout<T>(target);
            // An empty array still returns a valid handle, but data remains zero because there is
            // no element storage to point at.
            if (IL2CPP.il2cpp_array_length(target) != 0)
            {
                // For example, an array object at 0x1000 with a 32-byte header gives data 0x1020;
                // checked turns an overflowing sum into an exception instead of a wrapped address.
                data = new IntPtr(checked(
                    target.ToInt64() + (long)il2cpp_array_object_header_size()));
            }

            return handle;
        }
        catch
        {
            // Any failure after pinning frees the handle before rethrowing, so the caller never
            // receives a leaked pin; the handle is zero if the call to il2cpp_gchandle_new itself
            // failed.
            InteropNativeValueStorage.ReleaseArgument(handle);
            throw;
        }
        finally
        {
            // Keeps the managed wrapper reachable until the native pointer has been pinned and
            // read.
            GC.KeepAlive(array);
        }
    }

    /// <summary>
    /// A zero handle stands for an empty range: only index 0 with count 0 is accepted, and it
    /// yields a zero address.
    /// </summary>
    public static IntPtr ElementAddress<T>(
        IntPtr handle,
        int index,
        uint count)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (handle == IntPtr.Zero)
        {
            if (index != 0 || count != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return IntPtr.Zero;
        }

        IntPtr target = IL2CPP.il2cpp_gchandle_get_target(handle);
        if (target == IntPtr.Zero)
        {
            throw new InvalidOperationException(
                "The pinned native array is unavailable.");
        }

        ValidateLayout<T>(target);
        uint length = IL2CPP.il2cpp_array_length(target);
        // The index may equal the length as long as count is 0, and because index never exceeds
        // length, length minus index cannot underflow. For example, with length 10, index 8 allows
        // count up to 2 and count 3 throws.
        if ((ulong)(uint)index > length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (count > (uint)(length - (uint)index))
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // For a non-empty array the address is computed even when index equals the length, which
        // points just past the last element.
        return length == 0
            ? IntPtr.Zero
            : new IntPtr(checked(
                target.ToInt64() +
                (long)il2cpp_array_object_header_size() +
                ((long)index * (long)Unsafe.SizeOf<T>())));
    }

    /// <summary>
    /// Repeats the pointer-size check and requires T to be free of references. The native class
    /// must be a reference-free value type, the array must be a rank-1 SZARRAY of exactly that
    /// element class, and its element size must equal T's managed size; any mismatch throws
    /// NotSupportedException.
    /// </summary>
    private static void ValidateLayout<T>(IntPtr pointer)
    {
        if (IntPtr.Size != 8)
        {
            throw new PlatformNotSupportedException(
                "Native array buffers require the verified x64 layout.");
        }

        if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
        {
            throw new NotSupportedException(
                "The CLR array element must have unmanaged storage.");
        }

        IntPtr klass = IL2CPP.il2cpp_object_get_class(pointer);
        // A zero class pointer means no native class is registered for T, which is rejected in the
        // check that follows.
        IntPtr element = Il2CppClassPointerStore<T>.NativeClassPtr;
        if (element == IntPtr.Zero ||
            !IL2CPP.il2cpp_class_is_valuetype(element) ||
            IL2CPP.il2cpp_class_has_references(element) ||
            IL2CPP.il2cpp_class_get_rank(klass) != 1 ||
            IL2CPP.il2cpp_type_get_type(
                IL2CPP.il2cpp_class_get_type(klass)) !=
                (uint)Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY ||
            IL2CPP.il2cpp_class_get_element_class(klass) != element ||
            IL2CPP.il2cpp_array_element_size(klass) !=
                Unsafe.SizeOf<T>())
        {
            throw new NotSupportedException(
                "The native array does not match the unmanaged element layout.");
        }
    }
}
