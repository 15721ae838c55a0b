/*
 * Reads, writes and hands out addresses for reference-free value types stored in IL2CPP memory,
 * using InteropReferenceLocation descriptions and short-lived InteropNativeReferenceScope objects.
 * ValueClass<T> accepts T only when its CLR and native layouts match, so a raw unaligned copy of T
 * matches the native value's size.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;

namespace Dortelio.Preloader;

public static class InteropNativeReferenceValue
{
    /// <summary>
    /// Uses the caller's scope instead of creating one, so the address comes from a scope the
    /// caller keeps, unlike every other method here.
    /// </summary>
    public static nint ArgumentAddress<T>(
        InteropNativeReferenceScope scope,
        InteropReferenceLocation location)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return scope.WritableAddress(
            location,
            ValueClass<T>.Pointer);
    }

    public static InteropReferenceLocation Rectangular<TArray, T>(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase owner,
        long index,
        int rank)
    {
        using var scope = new InteropNativeReferenceScope(1);
        try
        {
            if (owner is null) throw new NullReferenceException();
            // An out-of-range rank throws NotSupportedException here, where the storage variant
            // throws ArrayTypeMismatchException.
            if (rank is < 1 or > 32)
                throw new NotSupportedException(
                    "A rectangular reference requires a rank from 1 through 32.");

            nint arrayClass = Il2CppClassPointerStore<TArray>.NativeClassPtr;
            // A missing native class pointer and a mismatched object class are rejected the same
            // way.
            if (arrayClass == IntPtr.Zero || owner.ObjectClass != arrayClass)
                throw new ArrayTypeMismatchException(
                    "The rectangular reference requires the exact native array class.");

            var location = new InteropReferenceLocation(owner, index, rank);
            scope.WritableAddress(location, ValueClass<T>.Pointer);
            return location;
        }
        finally { GC.KeepAlive(owner); }
    }

    public static InteropReferenceLocation Field<TParent, T>(
        InteropReferenceLocation parent,
        string fieldPointerName) =>
        Field<TParent, T>(parent, fieldPointerName, false);

    public static InteropReferenceLocation Field<TParent, T>(
        InteropReferenceLocation parent,
        string fieldPointerName,
        bool isReadOnly)
    {
        ArgumentNullException.ThrowIfNull(parent);
        nint field = InteropNativeReferenceCall.ReadMetadataPointer(
            typeof(TParent),
            fieldPointerName);
        // Comparing with ValueClass<TParent>.Pointer also makes TParent pass the full layout
        // check. The field must be declared directly on that class.
        if (IL2CPP.il2cpp_field_get_parent(field) !=
            ValueClass<TParent>.Pointer)
            throw new NotSupportedException(
                "The nested field does not belong to the exact native containing value.");

        var location = new InteropReferenceLocation(
            parent,
            typeof(TParent),
            fieldPointerName,
            isReadOnly || (IL2CPP.il2cpp_field_get_flags(field) &
                           (uint)System.Reflection.FieldAttributes.InitOnly) != 0);
        using var scope = new InteropNativeReferenceScope(1);
        try
        {
            // A read-only location is checked through ReadAddress, so creating it never requests
            // write access.
            if (location.IsReadOnly)
                scope.ReadAddress(location, ValueClass<T>.Pointer);
            else scope.WritableAddress(location, ValueClass<T>.Pointer);
            return location;
        }
        finally { GC.KeepAlive(parent); }
    }

    public static unsafe T Read<T>(InteropReferenceLocation location)
    {
        using var scope = new InteropNativeReferenceScope(1);
        // Unaligned access avoids assuming that the native address meets T's CLR alignment.
        // GC.KeepAlive holds the location until the copy finishes.
        try { return Unsafe.ReadUnaligned<T>((void*)scope.ReadAddress(location, ValueClass<T>.Pointer)); }
        finally { GC.KeepAlive(location); }
    }

    public static unsafe void Write<T>(InteropReferenceLocation location, T value)
    {
        using var scope = new InteropNativeReferenceScope(1);
        try
        {
            Unsafe.WriteUnaligned(
                (void*)scope.WritableAddress(
                    location,
                    ValueClass<T>.Pointer),
                value);
        }
        finally { GC.KeepAlive(location); }
    }

    private static class ValueClass<T>
    {
        private static nint Resolve()
        {
            System.Type type = typeof(T);
            nint pointerR = Il2CppClassPointerStore<T>.NativeClassPtr;
            uint size = 0;
            // Rejects reference types, generic and Nullable types, types containing references on
            // either side, auto-layout structs, and any type whose native value size differs from
            // Unsafe.SizeOf<T>(). For example, an 8-byte CLR struct passes only if
            // il2cpp_class_value_size also returns 8.
            if (!type.IsValueType || type.IsGenericType || Nullable.GetUnderlyingType(type) is not null ||
                RuntimeHelpers.IsReferenceOrContainsReferences<T>() ||
                pointerR == IntPtr.Zero || !IL2CPP.il2cpp_class_is_valuetype(pointerR) ||
                IL2CPP.il2cpp_class_has_references(pointerR) ||
                (!(type.IsPrimitive || type.IsEnum || type.IsLayoutSequential || type.IsExplicitLayout) ||
                 IL2CPP.il2cpp_class_value_size(pointerR, ref size) != Unsafe.SizeOf<T>()))
                throw new NotSupportedException(
                    "The scoped reference requires matching reference-free CLR/native value layouts: " +
                    type.FullName);
            return pointerR;
        }

        internal static readonly nint Pointer = Resolve();
    }
}
