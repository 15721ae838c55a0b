/*
 * Reads, writes, resets and copies IL2CPP value-type instances stored in a static field, an
 * instance field or an array element, exchanging them as boxed wrappers of the exact native class.
 * Each public method classifies the location with IsStaticField. Static fields go through the
 * IL2CPP static-field get and set calls after StaticField checks their type and runs class
 * initialization. Other locations get an address from InteropNativeReferenceScope.StorageAddress
 * and are written through il2cpp_field_set_value or the runtime's System.Array.SetValueImpl.
 * ValueClass<T> resolves and caches the native class, size and Nullable test per wrapper type, and
 * ArrayStore resolves the array store method once for all types.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Preserves native return and SetValue identity for by-value IL2CPP aggregates.
/// </summary>
public static class InteropNativeReferenceAggregate
{
    /// <summary>
    /// Runs the same resolution a read or write would and discards the resolved field or address,
    /// so an unsupported location throws here; the location is returned unchanged. Write access is
    /// requested only when the location is not read-only.
    /// </summary>
    public static InteropReferenceLocation Validate<T>(InteropReferenceLocation location)
        where T : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(location);

        using var scope = new InteropNativeReferenceScope();
        try
        {
            if (IsStaticField(location))
            {
                StaticField<T>(location, writable: !location.IsReadOnly);
            }
            else
            {
                scope.StorageAddress(location, ValueClass<T>.Pointer, writable: !location.IsReadOnly);
            }

            return location;
        }
        finally
        {
            GC.KeepAlive(location);
        }
    }

    /// <summary>
    /// For static fields and non-Nullable types the result is a fresh box filled by copying, so
    /// later changes to the returned wrapper do not reach the location.
    /// </summary>
    public static unsafe T Read<T>(InteropReferenceLocation location)
        where T : Il2CppObjectBase
    {
        using var scope = new InteropNativeReferenceScope();
        try
        {
            if (IsStaticField(location))
            {
                IntPtr staticField = StaticField<T>(location, writable: false);
                // A static field's value has no address to box from, so a fresh box is allocated
                // and il2cpp_field_static_get_value copies the field into its unboxed data.
                T result = ZeroBox<T>();
                IntPtr resultValue = scope.Pin(result);
                IL2CPP.il2cpp_field_static_get_value(staticField, (void*)IL2CPP.il2cpp_object_unbox(resultValue));
                return result;
            }

            // Non-static locations are boxed straight from their native storage address; Box
            // handles the Nullable case separately.
            IntPtr address = scope.StorageAddress(location, ValueClass<T>.Pointer, false);
            return Box<T>(address);
        }
        finally
        {
            GC.KeepAlive(location);
        }
    }

    /// <summary>
    /// Copies the boxed value into the location. Only top-level locations are accepted: a location
    /// with a Parent throws before anything else is resolved.
    /// </summary>
    public static unsafe void Write<T>(InteropReferenceLocation location, T value)
        where T : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(location);
        if (location.Parent != null)
        {
            throw new NotSupportedException("A boxed aggregate cannot be assigned to an arbitrary nested native address.");
        }

        using var scope = new InteropNativeReferenceScope(pins: 2);
        try
        {
            // For non-static locations the storage address is requested only so its access and
            // type checks run; the write itself goes through the field or array API below.
            IntPtr staticField = IsStaticField(location) ? StaticField<T>(location, writable: true) : IntPtr.Zero;
            if (staticField == IntPtr.Zero)
            {
                scope.StorageAddress(location, ValueClass<T>.Pointer, writable: true);
            }

            // A null value stands for an empty Nullable, so it is replaced by a newly allocated
            // box of the Nullable class and then written like any other value.
            if (value == null && ValueClass<T>.IsNullable)
            {
                value = ZeroBox<T>();
            }

            IntPtr valueAddress = scope.Pin(value);
            // The class must match exactly, not merely be assignable, because the unboxed data is
            // copied into storage of exactly that value type.
            if (IL2CPP.il2cpp_object_get_class(valueAddress) != ValueClass<T>.Pointer)
            {
                throw new InvalidCastException("The boxed value must have the exact native storage type.");
            }

            if (staticField != IntPtr.Zero)
            {
                IL2CPP.il2cpp_field_static_set_value(staticField, (void*)IL2CPP.il2cpp_object_unbox(valueAddress));
                return;
            }

            // The location is neither static nor nested here, so it is expected to have an owner
            // object; a field name selects the instance-field path, otherwise the location is an
            // array element.
            var owner = (Il2CppObjectBase)location.Owner!;
            if (location.FieldPointerName != null)
            {
                IL2CPP.il2cpp_field_set_value(owner.Pointer, Field(location), (void*)IL2CPP.il2cpp_object_unbox(valueAddress));
                return;
            }

            // SetValueImpl takes its value as an object, so the boxed value's address is passed
            // rather than its unboxed data.
            WriteArray<T>(owner.Pointer, location, valueAddress);
        }
        finally
        {
            GC.KeepAlive(location);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Resets the location. Static and instance fields are set with a null value pointer, while
    /// array elements receive a newly allocated box through WriteArray.
    /// </summary>
    public static unsafe void Initialize<T>(InteropReferenceLocation location)
        where T : Il2CppObjectBase
    {
        ArgumentNullException.ThrowIfNull(location);
        if (location.Parent != null)
        {
            throw new NotSupportedException("An arbitrary nested aggregate has no native initialization contract.");
        }

        using var scope = new InteropNativeReferenceScope(pins: 2);
        try
        {
            if (IsStaticField(location))
            {
                IL2CPP.il2cpp_field_static_set_value(StaticField<T>(location, writable: true), null);
                return;
            }

            // Called only for its access and type checks; the address is not used.
            scope.StorageAddress(location, ValueClass<T>.Pointer, writable: true);
            var owner = (Il2CppObjectBase)location.Owner!;
            if (location.FieldPointerName != null)
            {
                IL2CPP.il2cpp_field_set_value(owner.Pointer, Field(location), null);
                return;
            }

            // The box is kept alive until WriteArray returns, since only its native address is
            // passed on.
            T zero = ZeroBox<T>();
            try
            {
                WriteArray<T>(owner.Pointer, location, scope.Pin(zero));
            }
            finally
            {
                GC.KeepAlive(zero);
            }
        }
        finally
        {
            GC.KeepAlive(location);
        }
    }

    /// <summary>
    /// Copies the value at source into destination, picking a route for each pair of static and
    /// non-static locations and returning early when both name the same storage. When both are
    /// static or the storage ranges overlap, the value is first copied into a box and then written,
    /// so a partly overwritten source is never read.
    /// </summary>
    public static unsafe void Copy<T>(
        InteropReferenceLocation destination,
        InteropReferenceLocation source)
        where T : Il2CppObjectBase
    {
        using var scope = new InteropNativeReferenceScope(pins: 2);
        try
        {
            IntPtr valueClass = ValueClass<T>.Pointer;

            if (IsStaticField(destination))
            {
                IntPtr destinationStatic = StaticField<T>(destination, writable: true);
                if (IsStaticField(source))
                {
                    // Copying a static field onto itself is a no-op; comparing the resolved field
                    // handles detects this.
                    if (StaticField<T>(source, writable: false) == destinationStatic)
                    {
                        return;
                    }

                    // Two distinct static fields are copied by round-tripping through a boxed copy
                    // and the public Write path.
                    T value = Read<T>(source);
                    try
                    {
                        Write(destination, value);
                        return;
                    }
                    finally
                    {
                        GC.KeepAlive(value);
                    }
                }

                // A non-static source's storage address is passed directly as the value pointer
                // for the static field.
                IntPtr sourceData = scope.StorageAddress(source, valueClass, writable: false);
                IL2CPP.il2cpp_field_static_set_value(destinationStatic, (void*)sourceData);
                return;
            }

            // The destination address is resolved with write access before the source is examined,
            // so a read-only destination throws even when the source is static.
            IntPtr destinationData = scope.StorageAddress(destination, valueClass, writable: true);
            if (IsStaticField(source))
            {
                // A static source is read straight into the destination's storage.
                IL2CPP.il2cpp_field_static_get_value(StaticField<T>(source, writable: false), (void*)destinationData);
                return;
            }

            IntPtr sourceAddress = scope.StorageAddress(source, valueClass, writable: false);
            if (destinationData == sourceAddress)
            {
                return;
            }

            // Absolute byte distance between the two addresses; the values overlap when it is
            // smaller than the native value size. For example, with a 16-byte value at destination
            // 0x1000 and source 0x1008 the distance is 8, so the direct field routes are skipped
            // and the snapshot path below is used.
            long distance = destinationData.ToInt64() > sourceAddress.ToInt64()
                ? destinationData.ToInt64() - sourceAddress.ToInt64()
                : sourceAddress.ToInt64() - destinationData.ToInt64();
            if ((ulong)distance >= (ulong)ValueClass<T>.Size)
            {
                // With disjoint ranges and a top-level source field, il2cpp_field_get_value copies
                // it into the destination storage; otherwise a top-level destination field is set
                // from the source address.
                if (source.Parent == null && source.FieldPointerName != null)
                {
                    var owner = (Il2CppObjectBase)source.Owner!;
                    IL2CPP.il2cpp_field_get_value(owner.Pointer, Field(source), (void*)destinationData);
                    return;
                }

                if (destination.Parent == null && destination.FieldPointerName != null)
                {
                    var owner = (Il2CppObjectBase)destination.Owner!;
                    IL2CPP.il2cpp_field_set_value(owner.Pointer, Field(destination), (void*)sourceAddress);
                    return;
                }
            }

            // Reaching this point means overlapping storage or no top-level field on either side.
            // Write would reject a nested destination anyway; this throws first with a
            // copy-specific message.
            if (destination.Parent != null)
            {
                throw new NotSupportedException("A nested aggregate copy requires a nonoverlapping real source field.");
            }

            // Boxing copies the whole source value before any byte of the destination is written,
            // which keeps overlapping copies correct.
            T snapshot = Box<T>(sourceAddress);
            try
            {
                Write(destination, snapshot);
            }
            finally
            {
                GC.KeepAlive(snapshot);
            }
        }
        finally
        {
            GC.KeepAlive(destination);
            GC.KeepAlive(source);
        }
    }

    /// <summary>
    /// Non-Nullable values are boxed by il2cpp_value_box, which copies the data at the address.
    /// Nullable values go through InteropNativeValueStorage instead, because boxing a Nullable
    /// yields either null or a box of the underlying type rather than a Nullable box.
    /// </summary>
    private static T Box<T>(IntPtr address)
        where T : Il2CppObjectBase
    {
        if (ValueClass<T>.IsNullable)
        {
            return InteropNativeValueStorage.CopyFromAddress<T>(address);
        }

        IntPtr boxed = IL2CPP.il2cpp_value_box(ValueClass<T>.Pointer, address);
        if (boxed == IntPtr.Zero)
        {
            throw new OutOfMemoryException();
        }

        return InteropNativeReferenceIdentity.WrapReturned<T>(boxed);
    }

    /// <summary>
    /// Allocates a new boxed instance of the exact value class with il2cpp_object_new; a zero
    /// pointer is reported as an out-of-memory condition.
    /// </summary>
    private static T ZeroBox<T>()
        where T : Il2CppObjectBase
    {
        IntPtr boxed = IL2CPP.il2cpp_object_new(ValueClass<T>.Pointer);
        if (boxed == IntPtr.Zero)
        {
            throw new OutOfMemoryException();
        }

        return InteropNativeReferenceIdentity.WrapReturned<T>(boxed);
    }

    /// <summary>
    /// A location is a static field only when it has no owner object, no parent, no element index
    /// or rank, and names both a field owner type and a field pointer; a null location counts as
    /// not static.
    /// </summary>
    private static bool IsStaticField(InteropReferenceLocation location) =>
        location != null &&
        location.Owner == null &&
        location.Parent == null &&
        location.Index == 0 &&
        location.RectangularRank == 0 &&
        location.FieldOwner != null &&
        location.FieldPointerName != null;

    /// <summary>
    /// Resolves the native static field for a location and returns its field handle. Only 64-bit
    /// processes are accepted, and write access is refused on read-only locations. The field's flag
    /// bits must pass the 0x50 mask test and, for writes, the 0x20 test, and its type must be
    /// exactly ValueClass&lt;T&gt;.
    /// </summary>
    private static IntPtr StaticField<T>(InteropReferenceLocation location, bool writable)
        where T : Il2CppObjectBase
    {
        if (IntPtr.Size != sizeof(long) || writable && location.IsReadOnly)
        {
            throw new NotSupportedException("The static native field requires x64 storage and the requested access.");
        }

        IntPtr field = Field(location);
        int flags = IL2CPP.il2cpp_field_get_flags(field);
        if ((flags & 0x50) != 0x10 ||
            writable && (flags & 0x20) != 0 ||
            IL2CPP.il2cpp_class_from_type(IL2CPP.il2cpp_field_get_type(field)) != ValueClass<T>.Pointer)
        {
            throw new NotSupportedException("The static field must have the exact native value type and requested access.");
        }

        // Runs the declaring class's static initialization before the handle is returned, so
        // callers read or write an initialized static field.
        IL2CPP.il2cpp_runtime_class_init(IL2CPP.il2cpp_field_get_parent(field));
        return field;
    }

    /// <summary>
    /// The field handle comes from a static IntPtr field named by the location, resolved and cached
    /// by InteropNativeReferenceCall.
    /// </summary>
    private static IntPtr Field(InteropReferenceLocation location) =>
        InteropNativeReferenceCall.ReadMetadataPointer(
            location.FieldOwner!,
            location.FieldPointerName!);

    /// <summary>
    /// Stores a boxed value into an array element through SetValueImpl. Rectangular locations use
    /// LinearIndex, others Index; the checked cast throws OverflowException when the index does not
    /// fit an int.
    /// </summary>
    private static void WriteArray<T>(IntPtr owner, InteropReferenceLocation location, IntPtr value)
        where T : Il2CppObjectBase
    {
        int index = checked((int)(location.RectangularRank == 0 ? location.Index : location.LinearIndex));
        if (ValueClass<T>.IsNullable)
        {
            // Nullable<T> is a plain struct. Copy the moved managed wrapper into
            // native Nullable storage before ownership is exposed to IL2CPP.
            IntPtr boxed = IL2CPP.il2cpp_value_box(
                ValueClass<T>.Pointer,
                IL2CPP.il2cpp_object_unbox(value));
            // A zero box means the Nullable had no value, and the element is then stored as a null
            // object.
            var snapshot = boxed == IntPtr.Zero ? null : new Il2CppObjectBase(boxed);
            using var scope = new InteropNativeReferenceScope(1);
            StoreArrayValue(owner, index, snapshot == null ? IntPtr.Zero : scope.Pin(snapshot));
            GC.KeepAlive(snapshot);
            return;
        }

        // For other value types the caller's box already has the object form SetValueImpl expects.
        StoreArrayValue(owner, index, value);
    }

    /// <summary>
    /// Calls SetValueImpl on the array object using IL2CPP's argument convention: the object
    /// parameter is passed as its object pointer and the Int32 index as a pointer to the local
    /// copy. A managed exception raised natively is rethrown through InteropExceptionSupport.
    /// </summary>
    private static unsafe void StoreArrayValue(IntPtr owner, int index, IntPtr value)
    {
        void** arguments = stackalloc void*[2];
        arguments[0] = (void*)value;
        arguments[1] = &index;
        IntPtr exception = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(ArrayStore.Method.Value, owner, arguments, ref exception);
        InteropExceptionSupport.RaiseExceptionIfNecessary(exception);
    }

    private static class ArrayStore
    {
        /// <summary>
        /// Finds System.Array.SetValueImpl in corlib and accepts it only if it is nongeneric,
        /// declared on Array itself, has flag bit 0x0010 clear, takes two parameters and returns
        /// void. The parameters must then be a non-by-ref Object and a non-by-ref Int32, matching
        /// how StoreArrayValue builds its arguments.
        /// </summary>
        private static IntPtr Resolve()
        {
            IntPtr corlib = IL2CPP.il2cpp_get_corlib();
            IntPtr arrayClass = IL2CPP.il2cpp_class_from_name(corlib, "System", "Array");
            IntPtr objectClass = IL2CPP.il2cpp_class_from_name(corlib, "System", "Object");
            if (arrayClass == IntPtr.Zero || objectClass == IntPtr.Zero)
            {
                throw new MissingMethodException("The native core array contract is unavailable.");
            }

            IntPtr method = IL2CPP.il2cpp_class_get_method_from_name(arrayClass, "SetValueImpl", 2);
            uint flags = 0;
            if (method == IntPtr.Zero ||
                IL2CPP.il2cpp_method_is_generic(method) ||
                IL2CPP.il2cpp_method_get_class(method) != arrayClass ||
                (IL2CPP.il2cpp_method_get_flags(method, ref flags) & 0x0010) != 0 ||
                IL2CPP.il2cpp_method_get_param_count(method) != 2 ||
                IL2CPP.il2cpp_type_get_type(IL2CPP.il2cpp_method_get_return_type(method)) != (int)Il2CppTypeEnum.IL2CPP_TYPE_VOID)
            {
                throw new MissingMethodException("The native array value-store method is not an exact instance contract.");
            }

            IntPtr objectParameter = IL2CPP.il2cpp_method_get_param(method, 0);
            IntPtr indexParameter = IL2CPP.il2cpp_method_get_param(method, 1);
            if (IL2CPP.il2cpp_type_is_byref(objectParameter) ||
                IL2CPP.il2cpp_type_is_byref(indexParameter) ||
                IL2CPP.il2cpp_class_from_type(objectParameter) != objectClass ||
                IL2CPP.il2cpp_type_get_type(indexParameter) != (int)Il2CppTypeEnum.IL2CPP_TYPE_I4)
            {
                throw new MissingMethodException("The native array value-store signature differs from Object, Int32.");
            }

            return method;
        }

        /// <summary>
        /// Lazy uses its default thread-safe mode, so resolution runs once, and a resolution
        /// failure is cached and rethrown on every later store.
        /// </summary>
        internal static readonly Lazy<IntPtr> Method = new(Resolve);
    }

    /// <summary>
    /// Per-wrapper-type cache of the native value class, its value size and whether it is a closed
    /// System.Nullable. The static fields initialize in declaration order, so Pointer must stay
    /// first. A failure in any of them makes every later use of this T throw
    /// TypeInitializationException.
    /// </summary>
    private static class ValueClass<T>
        where T : Il2CppObjectBase
    {
        /// <summary>
        /// Accepts only a closed wrapper whose native class is a value type, and for generic types
        /// only an inflated instantiation.
        /// </summary>
        private static IntPtr Resolve()
        {
            InteropGenericValueSupport.RequireNativeType<T>();
            IntPtr result = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (typeof(T).ContainsGenericParameters ||
                result == IntPtr.Zero ||
                !IL2CPP.il2cpp_class_is_valuetype(result))
            {
                throw new NotSupportedException(
                    "Aggregate storage requires an exact closed native value wrapper.");
            }

            bool genericInstantiation = typeof(T).IsConstructedGenericType ||
                IL2CPP.il2cpp_class_is_generic(result);
            if (genericInstantiation && !IL2CPP.il2cpp_class_is_inflated(result))
            {
                throw new NotSupportedException("The native generic aggregate has not been constructed.");
            }

            return result;
        }

        /// <summary>
        /// Reads the unboxed value size used by Copy's overlap test and rejects a non-positive
        /// size; the alignment output is ignored.
        /// </summary>
        private static int GetSize()
        {
            uint align = 0;
            int size = IL2CPP.il2cpp_class_value_size(Pointer, ref align);
            if (size <= 0)
            {
                throw new NotSupportedException("The native aggregate has no verified storage size.");
            }

            return size;
        }

        internal static readonly IntPtr Pointer = Resolve();
        internal static readonly int Size = GetSize();

        // Nullable<T> has the exact corlib image/type in all of its closed forms.
        internal static readonly bool IsNullable =
            IL2CPP.il2cpp_class_get_image(Pointer) == IL2CPP.il2cpp_get_corlib() &&
            IL2CPP.il2cpp_class_get_name_(Pointer) == "Nullable`1" &&
            IL2CPP.il2cpp_class_get_namespace_(Pointer) == "System";
    }
}
