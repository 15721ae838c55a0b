/*
 * Reads, writes and validates elements of one-dimensional IL2CPP arrays whose elements are object
 * references, exposed as Il2CppObjectBase wrappers. Read and Write obtain the element slot address
 * from InteropNativeReferenceScope.ReferenceArrayAddress. Write then stores the new object pointer
 * with il2cpp_gc_wbarrier_set_field so the collector sees the store. ValidateLocation holds the
 * shared checks on array shape, bounds and element class, and ElementClass<T> resolves each
 * wrapper's native class once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Provides native GC write-barrier identity for array element fields.
/// </summary>
public static class InteropNativeReferenceArray
{
    /// <summary>
    /// Establishes the rank, bounds and exact element contract before exposure.
    /// </summary>
    public static void Validate<T>(Il2CppArrayBase owner, long index, bool readOnly)
        where T : Il2CppObjectBase
    {
        // A null owner throws NullReferenceException, as indexing a null array would.
        if (owner == null)
        {
            throw new NullReferenceException();
        }

        try
        {
            // The index stays a long here, so values beyond int range reach ValidateLocation and
            // get its specific errors.
            ValidateLocation(owner.Pointer, index, ElementClass<T>.Pointer, readOnly);
        }
        finally
        {
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Materializes the current element while keeping its storage pinned.
    /// </summary>
    public static T Read<T>(Il2CppArrayBase owner, int index, bool readOnly)
        where T : Il2CppObjectBase
    {
        using var scope = new InteropNativeReferenceScope();
        try
        {
            IntPtr address = scope.ReferenceArrayAddress(owner, index, ElementClass<T>.Pointer, readOnly);
            // The slot holds a raw object pointer, which is wrapped as T without further checks
            // here.
            return InteropNativeReferenceIdentity.WrapReturned<T>(Marshal.ReadIntPtr(address));
        }
        finally
        {
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Assigns the exact element slot through the collector's write barrier.
    /// </summary>
    public static void Write<T>(Il2CppArrayBase owner, int index, T value)
        where T : Il2CppObjectBase
    {
        using var scope = new InteropNativeReferenceScope(2);
        try
        {
            IntPtr elementClass = ElementClass<T>.Pointer;
            IntPtr address = scope.ReferenceArrayAddress(owner, index, elementClass, false);
            // Null is stored as a zero pointer and skips the type check.
            IntPtr valueAddress = value == null ? IntPtr.Zero : scope.Pin(value);

            // The value may be of a class derived from T, so assignability to T's native class is
            // tested rather than identity.
            if (valueAddress != IntPtr.Zero &&
                !IL2CPP.il2cpp_class_is_assignable_from(
                    elementClass,
                    IL2CPP.il2cpp_object_get_class(valueAddress)))
            {
                throw new ArrayTypeMismatchException();
            }

            // Going through the write barrier instead of a plain pointer write lets the collector
            // track the new reference held by the array.
            IL2CPP.il2cpp_gc_wbarrier_set_field(owner.Pointer, address, valueAddress);
        }
        finally
        {
            GC.KeepAlive(owner);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Throws unless the pointer is an SZ array of pointer-sized reference elements, the index lies
    /// within its length and int range, and its stored element class fits the access: exact for
    /// writers, assignable to T for readers.
    /// </summary>
    internal static void ValidateLocation(
        IntPtr pointer,
        long index,
        IntPtr elementClass,
        bool readOnly)
    {
        if (elementClass == IntPtr.Zero || IL2CPP.il2cpp_class_is_valuetype(elementClass))
        {
            throw new NotSupportedException("The array reference requires a native reference element type.");
        }

        IntPtr arrayClass = IL2CPP.il2cpp_object_get_class(pointer);
        // Managed vectors expose an exact one-dimensional SZ descriptor.  A
        // MakeArrayType() rank-one array remains rank one but has a different
        // descriptor and must not borrow the reusable Il2CppSZArray ABI.
        if (IL2CPP.il2cpp_class_get_rank(arrayClass) != 1 ||
            IL2CPP.il2cpp_type_get_type(IL2CPP.il2cpp_class_get_type(arrayClass)) != (int)Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY ||
            IL2CPP.il2cpp_array_element_size(arrayClass) != IntPtr.Size)
        {
            throw new ArrayTypeMismatchException("The reference requires a native reference-element vector.");
        }

        // Negative indexes and indexes at or past the native length throw
        // IndexOutOfRangeException; the unsigned comparison runs only for non-negative values.
        if (index < 0 || (ulong)index >= IL2CPP.il2cpp_array_length(pointer))
        {
            throw new IndexOutOfRangeException();
        }

        // Reached only for arrays longer than int.MaxValue, since smaller arrays fail the length
        // test first.
        if (index > int.MaxValue)
        {
            throw new NotSupportedException("The array reference exceeds the supported wrapper index range.");
        }

        // Non-covariant arrays and writers require exact element identity.
        // Covariant readers may expose a derived class through its base slot.
        IntPtr storedClass = IL2CPP.il2cpp_class_get_element_class(arrayClass);
        // For example, with T a base class and an array whose stored class is a derived class, the
        // check passes when readOnly is true but throws when readOnly is false, because the
        // classes differ.
        if (storedClass == IntPtr.Zero ||
            IL2CPP.il2cpp_class_is_valuetype(storedClass) ||
            (readOnly
                ? !IL2CPP.il2cpp_class_is_assignable_from(elementClass, storedClass)
                : storedClass != elementClass))
        {
            throw new ArrayTypeMismatchException(
                "A writable array reference requires its exact native element type.");
        }
    }

    private static class ElementClass<T>
        where T : Il2CppObjectBase
    {
        /// <summary>
        /// Resolved once per T; value-type wrappers are rejected because their elements are not
        /// stored as object pointers.
        /// </summary>
        private static IntPtr Resolve()
        {
            InteropGenericValueSupport.RequireNativeType<T>();
            IntPtr result = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (result == IntPtr.Zero || IL2CPP.il2cpp_class_is_valuetype(result))
            {
                throw new NotSupportedException(
                    "An array reference requires native reference identity.");
            }

            return result;
        }

        internal static readonly IntPtr Pointer = Resolve();
    }
}
