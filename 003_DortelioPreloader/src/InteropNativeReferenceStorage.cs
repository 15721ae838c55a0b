/*
 * Builds InteropReferenceLocation descriptions of IL2CPP storage (a whole value, a field inside a
 * native value type, or a rectangular array element) and checks each one at once by asking a
 * short-lived InteropNativeReferenceScope for its address. NativeClass<T> caches each type's
 * native class pointer, and that pointer decides whether the scope is asked for a storage address
 * or a reference address.
 */
using System;
using Il2CppInterop.Runtime;

namespace Dortelio.Preloader;

public static class InteropNativeReferenceStorage
{
    /// <summary>
    /// Returns the location unchanged, so the address check is its only effect. Write access is
    /// requested only when the location is not read-only.
    /// </summary>
    public static InteropReferenceLocation Validate<T>(InteropReferenceLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        using var scope = new InteropNativeReferenceScope(1);
        try
        {
            nint pointerR = NativeClass<T>.Pointer;
            if (IL2CPP.il2cpp_class_is_valuetype(pointerR))
                scope.StorageAddress(location, pointerR, !location.IsReadOnly);
            else
                scope.ReferenceAddress(location, pointerR, !location.IsReadOnly);
            return location;
        }
        finally { GC.KeepAlive(location); }
    }

    public static InteropReferenceLocation Field<TParent, T>(
        InteropReferenceLocation parent,
        string fieldPointerName,
        bool isReadOnly)
    {
        ArgumentNullException.ThrowIfNull(parent);
        nint parentClass = NativeClass<TParent>.Pointer;
        nint fieldClass = NativeClass<T>.Pointer;
        nint field = InteropNativeReferenceCall.ReadMetadataPointer(
            typeof(TParent),
            fieldPointerName);
        // The parent must be a native value type that declares the field itself. A field whose
        // parent pointer is any other class is rejected.
        if (!IL2CPP.il2cpp_class_is_valuetype(parentClass) ||
            IL2CPP.il2cpp_field_get_parent(field) != parentClass)
            throw new NotSupportedException(
                "The nested field requires its exact containing native value type.");

        // The location is read-only when the caller asks for it or when the native field has
        // InitOnly. The constructor also ORs in the parent's state, so a field under a read-only
        // parent stays read-only.
        var location = new InteropReferenceLocation(
            parent,
            typeof(TParent),
            fieldPointerName,
            isReadOnly || (IL2CPP.il2cpp_field_get_flags(field) &
                (uint)System.Reflection.FieldAttributes.InitOnly) != 0);
        using var scope = new InteropNativeReferenceScope(1);
        try
        {
            if (IL2CPP.il2cpp_class_is_valuetype(fieldClass))
                scope.StorageAddress(location, fieldClass, !location.IsReadOnly);
            else scope.ReferenceAddress(location, fieldClass, !location.IsReadOnly);
            return location;
        }
        finally { GC.KeepAlive(parent); }
    }

    public static InteropReferenceLocation Rectangular<TArray, T>(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase owner,
        long index,
        int rank)
    {
        if (owner is null) throw new NullReferenceException();
        using var scope = new InteropNativeReferenceScope(1);
        try
        {
            // Rank must lie from 1 through 32, and the object's class must equal TArray's native
            // class exactly. A rank of 0 or 33 throws before any location exists.
            if (rank is < 1 or > 32 || owner.ObjectClass != NativeClass<TArray>.Pointer)
                throw new ArrayTypeMismatchException(
                    "The reference requires its exact rectangular native array class.");
            var location = new InteropReferenceLocation(owner, index, rank);
            // Write access is always requested here, since this constructor leaves IsReadOnly
            // false.
            scope.StorageAddress(location, NativeClass<T>.Pointer, true);
            return location;
        }
        finally { GC.KeepAlive(owner); }
    }

    /// <summary>
    /// Pointer is computed once per T. If Resolve throws, the runtime wraps the exception in
    /// TypeInitializationException, and every later use of that T fails the same way.
    /// </summary>
    private static class NativeClass<T>
    {
        private static nint Resolve()
        {
            InteropGenericValueSupport.RequireNativeType<T>();
            nint pointerR = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (pointerR == IntPtr.Zero)
                throw new NotSupportedException(
                    "The storage type has no native identity.");
            return pointerR;
        }

        internal static readonly nint Pointer = Resolve();
    }
}

/// <summary>
/// Records where a value lives, not its address: an owner plus an index, a field name with its
/// owning type, a parent location, or a rectangular rank and linear index.
/// </summary>
public sealed class InteropReferenceLocation
{
    public InteropReferenceLocation(object owner, int index)
        : this(owner, index, null, null)
    {
    }

    public InteropReferenceLocation(
        object owner,
        int index,
        System.Type fieldOwner,
        string fieldPointerName)
        : this(owner, index, fieldOwner, fieldPointerName, false)
    {
    }

    public InteropReferenceLocation(
        object owner,
        int index,
        System.Type fieldOwner,
        string fieldPointerName,
        bool isReadOnly)
    {
        Owner = owner;
        Index = index;
        FieldOwner = fieldOwner;
        FieldPointerName = fieldPointerName;
        IsReadOnly = isReadOnly;
    }

    public object Owner { get; }
    public int Index { get; }
    public bool IsReadOnly { get; }
    internal System.Type FieldOwner { get; }
    internal string FieldPointerName { get; }
    internal InteropReferenceLocation Parent { get; }
    internal int RectangularRank { get; }
    internal long LinearIndex { get; }

    internal InteropReferenceLocation(
        object owner,
        long index,
        int rank)
    {
        Owner = owner;
        LinearIndex = index;
        RectangularRank = rank;
    }

    internal InteropReferenceLocation(
        InteropReferenceLocation parent,
        System.Type fieldOwner,
        string fieldPointerName)
        : this(parent, fieldOwner, fieldPointerName, false)
    {
    }

    /// <summary>
    /// Owner is copied from the parent, so a chain of fields shares the root owner. Read-only state
    /// can be added down the chain but never cleared.
    /// </summary>
    internal InteropReferenceLocation(
        InteropReferenceLocation parent,
        System.Type fieldOwner,
        string fieldPointerName,
        bool isReadOnly)
    {
        ArgumentNullException.ThrowIfNull(parent);
        Parent = parent;
        Owner = parent.Owner;
        FieldOwner = fieldOwner;
        FieldPointerName = fieldPointerName;
        IsReadOnly = parent.IsReadOnly | isReadOnly;
    }
}
