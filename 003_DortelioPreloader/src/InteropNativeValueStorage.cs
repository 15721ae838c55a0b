/*
 * Creates, validates, copies and pins boxed Il2Cpp value-type objects held by managed wrappers,
 * and checks native method pointers before caching them in caller-owned slots. Each wrapper type T
 * is resolved once, through ValueType<T>, to one exact native value class, and Assignment<T>
 * builds from that class a copy layout of raw byte ranges and reference-bearing fields. Store and
 * CopyFromAddress use that layout in CopyPayload to overwrite the payload of an existing box. Copy
 * instead creates a new box, through MemberwiseClone for Nullable and value boxing for other
 * types. The method checkers compare owner, name, flags, return type and parameters, then record
 * the pointer so a later call with the same pointer returns at once.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

/// <summary>
/// Provides scoped access to Il2Cpp native value wrappers which will not be copied out of the host routine.
/// </summary>
public static class InteropNativeValueStorage
{
    /// <summary>
    /// Reports the runtime's object header size, which CreateAssignmentLayout subtracts from field
    /// offsets (counted from the start of the object) to get offsets within the payload.
    /// </summary>
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint il2cpp_object_header_size();

    /// <summary>
    /// Makes sure location holds a box of the exact class, creating a default box when it is null,
    /// and returns a pinned GC handle to it. The caller must free the handle with ReleaseArgument
    /// and can get the payload address from PinnedArgumentAddress.
    /// </summary>
    public static nint PinArgument<T>(ref T location) where T : Il2CppObjectBase
    {
        var value = Receiver(ref location);
        try
        {
            nint handle = IL2CPP.il2cpp_gchandle_new(value.Pointer, true);
            if (handle == 0)
            {
                throw new InvalidOperationException(
                    "The native value argument could not be pinned.");
            }

            return handle;
        }
        finally
        {
            // Keeps the wrapper reachable until the handle has been created from its pointer.
            GC.KeepAlive(value);
        }
    }

    public static nint PinnedArgumentAddress(nint handle)
    {
        // A zero handle is treated like a handle whose target cannot be resolved, and both cases
        // throw below.
        nint value = handle == 0
            ? 0
            : IL2CPP.il2cpp_gchandle_get_target(handle);
        if (value == 0)
        {
            throw new InvalidOperationException(
                "The pinned native value argument is unavailable.");
        }

        // Returns the address of the unboxed payload, not the address of the box object.
        return IL2CPP.il2cpp_object_unbox(value);
    }

    public static void ReleaseArgument(nint handle)
    {
        // A zero handle is ignored, so releasing without a handle does nothing.
        if (handle != 0)
            IL2CPP.il2cpp_gchandle_free(handle);
    }

    /// <summary>
    /// Passes a null source to Store. A null destination therefore receives a new default box
    /// through Copy(null), and an existing box has its payload overwritten with a freshly created
    /// default value.
    /// </summary>
    public static void Initialize<T>(ref T destination)
        where T : Il2CppObjectBase =>
        Store(ref destination, null!);

    /// <summary>
    /// Copies the boxed payload of <typeparamref name="T" /> between two existing native values.
    /// </summary>
    public static void Store<T>(ref T? destination, T? source)
        where T : Il2CppObjectBase
    {
        // A null destination receives a new box from Copy, so it never shares the source's native
        // object, and this path builds no layout.
        if (destination is null)
        {
            destination = Copy(source);
            return;
        }

        // Reading these statics resolves the native class and builds the layout once per T. Any
        // resolution or layout failure appears here as an exception.
        nint nativeClass = ValueType<T>.Class;
        var layout = Assignment<T>.Layout;

        destination = Receiver(ref destination);
        Validate(destination, nativeClass);
        // A null source is replaced by a new default box, which resets the destination's payload
        // to the native default.
        source ??= CreateDefault<T>(nativeClass);
        Validate(source, nativeClass);

        nint destinationHandle = 0;
        nint sourceHandle = 0;
        try
        {
            // Pins both boxes so their payloads cannot move while raw bytes are copied between
            // them.
            destinationHandle = IL2CPP.il2cpp_gchandle_new(destination.Pointer, true);
            if (destinationHandle == 0)
            {
                throw new InvalidOperationException(
                    "The native destination could not be pinned.");
            }

            sourceHandle = IL2CPP.il2cpp_gchandle_new(source.Pointer, true);
            if (sourceHandle == 0)
            {
                throw new InvalidOperationException(
                    "The native source could not be pinned.");
            }

            // Box addresses are read back through the handles, and the copy uses these addresses
            // rather than the wrappers' pointers.
            nint destinationBox = IL2CPP.il2cpp_gchandle_get_target(destinationHandle);
            nint sourceBox = IL2CPP.il2cpp_gchandle_get_target(sourceHandle);
            if (destinationBox == 0 || sourceBox == 0)
            {
                throw new InvalidOperationException(
                    "Pinned native value storage is unavailable.");
            }

            // When both wrappers refer to the same box there is nothing to copy. The return still
            // runs the finally block, so both handles are freed.
            if (destinationBox == sourceBox)
            {
                return;
            }

            // The source is passed as a payload address. The destination is passed as the box
            // object because CopyPayload needs the object for il2cpp_field_set_value and unboxes
            // it itself.
            CopyPayload(
                IL2CPP.il2cpp_object_unbox(sourceBox),
                destinationBox,
                layout);
        }
        finally
        {
            // Each handle is freed only if it was created, because a throw after the first pin
            // leaves the second handle at zero.
            if (sourceHandle != 0)
                IL2CPP.il2cpp_gchandle_free(sourceHandle);
            if (destinationHandle != 0)
                IL2CPP.il2cpp_gchandle_free(destinationHandle);

            GC.KeepAlive(source);
            GC.KeepAlive(destination);
        }
    }

    /// <summary>
    /// Reads a value of T from a raw payload address, not a box, into a newly created default box.
    /// The box is pinned through a reference scope of capacity one, and the pinned pointer is
    /// passed as the target box. A zero address throws ArgumentNullException.
    /// </summary>
    internal static T CopyFromAddress<T>(nint source)
        where T : Il2CppObjectBase
    {
        if (source == 0)
            throw new ArgumentNullException(nameof(source));

        var layout = Assignment<T>.Layout;
        var destination = CreateDefault<T>(ValueType<T>.Class);
        using var references = new InteropNativeReferenceScope(1);
        try
        {
            CopyPayload(source, references.Pin(destination), layout);
            return destination;
        }
        finally
        {
            GC.KeepAlive(destination);
        }
    }

    /// <summary>
    /// Layout offsets are relative to the payload, so the same offset applies to the source and to
    /// the unboxed target. Raw ranges are copied byte for byte. Reference-bearing fields are stored
    /// through il2cpp_field_set_value on the target object instead.
    /// </summary>
    private static unsafe void CopyPayload(
        nint source,
        nint target,
        AssignmentLayout layout)
    {
        byte* sourceBytes = (byte*)source;
        byte* targetBytes = (byte*)IL2CPP.il2cpp_object_unbox(target);
        foreach (var range in layout.RawRanges)
        {
            Buffer.MemoryCopy(
                sourceBytes + range.Offset,
                targetBytes + range.Offset,
                range.Size,
                range.Size);
        }

        foreach (var field in layout.ReferenceFields)
        {
            byte* sourceField = sourceBytes + field.Offset;
            IL2CPP.il2cpp_field_set_value(
                target,
                field.Metadata,
                (void*)(field.IsReference
                    ? (byte*)*(nint*)sourceField
                    : sourceField));
        }
    }

    private static AssignmentLayout CreateAssignmentLayout(nint nativeClass)
    {
        // Only 64-bit pointers are accepted. Reference fields of reference type are sized by
        // nint.Size below.
        if (IntPtr.Size != 8)
        {
            throw new PlatformNotSupportedException(
                "Native value assignment requires the verified x64 runtime contract.");
        }

        uint alignment = 0;
        int rawSize = IL2CPP.il2cpp_class_value_size(nativeClass, ref alignment);
        uint headerSize = il2cpp_object_header_size();
        // The payload must lie wholly inside the boxed instance. For example, with a header of 16
        // and a value size of 12, the instance size must be at least 28.
        if (rawSize <= 0 || headerSize == 0 ||
            headerSize + (long)rawSize >
            IL2CPP.il2cpp_class_instance_size(nativeClass))
        {
            throw new NotSupportedException(
                "The native value has no bounded boxed payload layout.");
        }

        // A class that reports no references is copied as one raw range covering the whole
        // payload, with no field stores.
        if (!IL2CPP.il2cpp_class_has_references(nativeClass))
        {
            return new AssignmentLayout(
            [
                new ValueRange(0, rawSize)
            ], []);
        }

        var references = new List<ReferenceField>();
        nint iterator = 0;
        // Walks the declared fields with the runtime's iterator cookie. The walk stops when the
        // runtime returns zero.
        for (nint field =
                 IL2CPP.il2cpp_class_get_fields(nativeClass, ref iterator);
             field != 0;
             field = IL2CPP.il2cpp_class_get_fields(nativeClass, ref iterator))
        {
            const uint static_or_constant = 0x0010 | 0x0040;
            if ((IL2CPP.il2cpp_field_get_flags(field) & static_or_constant) != 0)
                continue;
            // Only fields declared directly on this exact class are accepted. Any other parent
            // throws.
            if (IL2CPP.il2cpp_field_get_parent(field) != nativeClass)
            {
                throw new NotSupportedException(
                    "The native value field does not belong to its exact boxed type.");
            }

            nint fieldType = IL2CPP.il2cpp_field_get_type(field);
            if (fieldType == 0 || IL2CPP.il2cpp_type_is_byref(fieldType))
            {
                throw new NotSupportedException(
                    "A native value field has an unresolved or byref layout.");
            }

            int typeKind = IL2CPP.il2cpp_type_get_type(fieldType);
            // Fields of the kinds listed here are left to the raw byte ranges. Any kind not in
            // this list or in the next one is rejected.
            bool directValueKind =
                typeKind is (>= 2 and <= 13) or 15 or 24 or 25 or 27;
            if (directValueKind)
                continue;

            bool referenceBearingKind =
                typeKind is 14 or 17 or 18 or 20 or 21 or 28 or 29;
            if (!referenceBearingKind)
            {
                throw new NotSupportedException(
                    "The native value field has no closed copy contract.");
            }

            nint fieldClass = IL2CPP.il2cpp_class_from_type(fieldType);
            // Field types that are generic but not inflated are rejected because they have no
            // concrete layout.
            if (fieldClass == 0 ||
                (IL2CPP.il2cpp_class_is_generic(fieldClass) &&
                 !IL2CPP.il2cpp_class_is_inflated(fieldClass)))
            {
                throw new NotSupportedException(
                    "The native value field type is not fully constructed.");
            }

            // A reference-type field occupies one pointer slot. An embedded value occupies its
            // value size and is skipped when it holds no references, since the raw ranges already
            // copy it.
            int storageSize = nint.Size;
            bool isReferenceType = !IL2CPP.il2cpp_class_is_valuetype(fieldClass);
            if (!isReferenceType)
            {
                storageSize = IL2CPP.il2cpp_class_value_size(fieldClass, ref alignment);
                if (storageSize <= 0)
                {
                    throw new NotSupportedException(
                        "The embedded native value has no payload size.");
                }

                if (!IL2CPP.il2cpp_class_has_references(fieldClass))
                    continue;
            }

            uint rawOffset = IL2CPP.il2cpp_field_get_offset(field);
            // The field must start at or after the header and end within the payload. With header
            // 16 and raw size 24, a pointer field at offset 32 gives 32-16+8=24 and passes, while
            // one at offset 40 throws.
            if (rawOffset < headerSize || rawOffset > int.MaxValue ||
                rawOffset - (long)headerSize + storageSize > rawSize)
            {
                throw new NotSupportedException(
                    "The reference-bearing field lies outside the native value payload.");
            }

            references.Add(new ReferenceField(
                field,
                checked((int)(rawOffset - headerSize)),
                storageSize,
                isReferenceType));
        }

        // The class reports references, but none of its fields carries one, so no copy plan can be
        // built.
        if (references.Count == 0)
        {
            throw new NotSupportedException(
                "The native value reports references but exposes no reference-bearing fields.");
        }

        // Sorts the fields by offset and collects the gaps between them as raw ranges. With raw
        // size 32 and pointer fields at offsets 8 and 24, the ranges are (0,8) and (16,8), and the
        // cursor ends at 32, so no tail range is added.
        references.Sort((left, right) => left.Offset.CompareTo(right.Offset));
        var rawRanges = new List<ValueRange>();
        int cursor = 0;
        foreach (var reference in references)
        {
            if (reference.Offset > cursor)
                rawRanges.Add(new ValueRange(cursor, reference.Offset - cursor));

            // Math.Max keeps the cursor from moving backwards if an entry overlaps one that was
            // already covered.
            cursor = Math.Max(
                cursor,
                checked(reference.Offset + reference.Size));
        }
        if (cursor < rawSize)
            rawRanges.Add(new ValueRange(cursor, rawSize - cursor));

        return new AssignmentLayout(rawRanges.ToArray(), references.ToArray());
    }

    /// <summary>
    /// A copy plan: payload byte ranges copied raw, plus fields stored through the runtime, all
    /// with payload-relative offsets.
    /// </summary>
    private sealed record AssignmentLayout(
        ValueRange[] RawRanges,
        ReferenceField[] ReferenceFields);

    private readonly record struct ValueRange(int Offset, int Size);

    private readonly record struct ReferenceField(
        nint Metadata,
        int Offset,
        int Size,
        bool IsReference);

    /// <summary>
    /// Builds the layout for T from its field initializer on first access. The result is then
    /// reused for every copy of T.
    /// </summary>
    private static class Assignment<T>
        where T : Il2CppObjectBase
    {
        internal static readonly AssignmentLayout Layout =
            CreateAssignmentLayout(ValueType<T>.Class);
    }

    private static class ValueType<T>
        where T : Il2CppObjectBase
    {
        /// <summary>
        /// Accepts T only if its native class exists, is a value type, and is inflated whenever T
        /// or the native class is generic.
        /// </summary>
        private static nint Resolve()
        {
            InteropGenericValueSupport.RequireNativeType<T>();

            var native = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (native == 0 || typeof(T).ContainsGenericParameters ||
                !IL2CPP.il2cpp_class_is_valuetype(native) ||
                ((typeof(T).IsConstructedGenericType ||
                  IL2CPP.il2cpp_class_is_generic(native)) &&
                 !IL2CPP.il2cpp_class_is_inflated(native)))
            {
                throw new NotSupportedException(
                    "Value storage requires an exact constructed native value wrapper.");
            }

            return native;
        }

        internal static readonly nint Class = Resolve();
        /// <summary>
        /// True only when the class comes from corlib and is named Nullable`1 in the System
        /// namespace. Copy then clones instead of reboxing.
        /// </summary>
        internal static readonly bool IsNullable =
            IL2CPP.il2cpp_class_get_image(Class) == IL2CPP.il2cpp_get_corlib() &&
            IL2CPP.il2cpp_class_get_name_(Class) == "Nullable`1" &&
            IL2CPP.il2cpp_class_get_namespace_(Class) == "System";
    }

    private static class NullableClone
    {
        /// <summary>
        /// Looks up Object.MemberwiseClone in corlib. The method must belong to Object, be
        /// non-generic, take no parameters, have flag bit 0x0010 clear, and return exactly Object
        /// by value.
        /// </summary>
        private static nint Resolve()
        {
            nint objectClass = IL2CPP.il2cpp_class_from_name(
                IL2CPP.il2cpp_get_corlib(),
                "System",
                nameof(Object));
            if (objectClass == 0)
                throw new MissingMethodException("The native Object type is unavailable.");

            nint method = IL2CPP.il2cpp_class_get_method_from_name(
                objectClass,
                nameof(MemberwiseClone),
                0);
            uint flags = 0;
            if (method == 0 || IL2CPP.il2cpp_method_get_class(method) != objectClass ||
                IL2CPP.il2cpp_method_is_generic(method) ||
                IL2CPP.il2cpp_method_get_param_count(method) != 0 ||
                (IL2CPP.il2cpp_method_get_flags(method, ref flags) & 0x0010) != 0)
            {
                throw new MissingMethodException(
                    "Native MemberwiseClone is not the expected instance contract.");
            }

            nint returnType = IL2CPP.il2cpp_method_get_return_type(method);
            if (IL2CPP.il2cpp_type_is_byref(returnType) ||
                IL2CPP.il2cpp_class_from_type(returnType) != objectClass)
            {
                throw new MissingMethodException(
                    "Native MemberwiseClone does not return Object.");
            }

            return method;
        }

        /// <summary>
        /// Lazy runs the lookup on first use and reuses the result after that.
        /// </summary>
        internal static readonly Lazy<nint> Method = new(Resolve);
    }

    /// <summary>Validates a native value constructor and caches the validated method.</summary>
    public static nint Constructor<T>(
        nint method,
        int parameterCount,
        ref nint validated)
        where T : Il2CppObjectBase
    {
        // Validates a constructor for value type T. If the cache slot already holds this same
        // pointer, the checks are skipped. The parameterCount < 0 test comes before
        // Convert.ToUInt32 and, through short-circuit evaluation, keeps a negative count from
        // reaching the conversion.
        if (method == 0)
            throw new MissingMethodException("The native value constructor is unavailable.");
        if (System.Threading.Volatile.Read(in validated) == method)
            return method;

        nint nativeClass = ValueType<T>.Class;
        nint returnType = IL2CPP.il2cpp_method_get_return_type(method);

        uint flags = 0;
        if (nativeClass == 0 || returnType == 0 ||
            IL2CPP.il2cpp_method_get_class(method) != nativeClass ||
            (IL2CPP.il2cpp_method_get_flags(method, ref flags) & 0x0010) != 0 ||
            IL2CPP.il2cpp_method_is_generic(method) ||
            IL2CPP.il2cpp_method_get_name_(method) != ".ctor" ||
            IL2CPP.il2cpp_type_is_byref(returnType) ||
            IL2CPP.il2cpp_type_get_type(returnType) != 1 /* IL2CPP_TYPE_VOID */ ||
            parameterCount < 0 ||
            IL2CPP.il2cpp_method_get_param_count(method) != Convert.ToUInt32(parameterCount))
        {
            throw new MissingMethodException(
                "The mapped method is not the expected native value constructor.");
        }

        // Every parameter type must resolve to a class.
        for (uint index = 0; index < parameterCount; index++)
        {
            nint parameterType = IL2CPP.il2cpp_method_get_param(method, index);
            if (parameterType == 0 || IL2CPP.il2cpp_class_from_type(parameterType) == 0)
            {
                throw new MissingMethodException(
                    "The native value constructor has unresolved parameter metadata.");
            }
        }

        // The pointer is written to the slot only after every check has passed. A caller that
        // reads the slot therefore sees either the old value or a fully validated method.
        System.Threading.Volatile.Write(ref validated, method);
        return method;
    }

    /// <summary>Initializes or validates a writable native value receiver.</summary>
    public static T Receiver<T>(ref T location)
        where T : Il2CppObjectBase
    {
        // A null location receives a new default box, written back through the ref. A non-null
        // location must hold the exact class or InvalidCastException is thrown.
        var nativeClass = ValueType<T>.Class;
        if (location is null)
            location = CreateDefault<T>(nativeClass);
        else
            Validate(location, nativeClass);
        return location;
    }

    /// <summary>
    /// Returns a new box holding the same value, or a default box when value is null. The source
    /// stays pinned while it is read, and the handle is freed in finally.
    /// </summary>
    public static unsafe T Copy<T>(T value)
        where T : Il2CppObjectBase
    {
        var nativeClass = ValueType<T>.Class;
        if (value is null)
            return CreateDefault<T>(nativeClass);

        Validate(value, nativeClass);

        nint handle = IL2CPP.il2cpp_gchandle_new(value.Pointer, true);
        if (handle == 0)
            throw new InvalidOperationException("The native value could not be pinned.");

        try
        {
            nint source = IL2CPP.il2cpp_gchandle_get_target(handle);
            if (source == 0)
                throw new InvalidOperationException("The pinned native value is unavailable.");

            nint copiedBox;
            if (ValueType<T>.IsNullable)
            {
                nint exception = 0;
                // Nullable boxes are duplicated by invoking MemberwiseClone on the box. A native
                // exception reported by the invoke is raised by RaiseExceptionIfNecessary.
                copiedBox = IL2CPP.il2cpp_runtime_invoke(
                    NullableClone.Method.Value,
                    source,
                    null,
                    ref exception);
                InteropExceptionSupport.RaiseExceptionIfNecessary(exception);
            }
            else
            {
                // Other value types are reboxed from the source payload, which gives a separate
                // native object.
                copiedBox = IL2CPP.il2cpp_value_box(
                    nativeClass,
                    IL2CPP.il2cpp_object_unbox(source));
            }

            return Wrap<T>(copiedBox, nativeClass);
        }
        finally
        {
            IL2CPP.il2cpp_gchandle_free(handle);

            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Source is passed by ref but only read. Store copies its payload into destination.
    /// </summary>
    public static void CopyLocation<T>(ref T destination, ref T source)
        where T : Il2CppObjectBase =>
        Store(ref destination, source);

    private static T CreateDefault<T>(nint nativeClass)
        where T : Il2CppObjectBase =>
        Wrap<T>(IL2CPP.il2cpp_object_new(nativeClass), nativeClass);

    /// <summary>
    /// Checks the class through a plain Il2CppObjectBase first, so a pointer of the wrong class
    /// never reaches the T wrapper.
    /// </summary>
    private static T Wrap<T>(nint pointer, nint nativeClass)
        where T : Il2CppObjectBase
    {
        if (pointer == 0)
            throw new OutOfMemoryException();

        var identity = new Il2CppObjectBase(pointer);
        try
        {
            Validate(identity, nativeClass);
            return IL2CPP.PointerToValueGeneric<T>(pointer, false, true);
        }
        finally
        {
            GC.KeepAlive(identity);
        }
    }

    private static void Validate(Il2CppObjectBase value, nint nativeClass)
    {
        // The classes must be identical, so any other native class fails even if its layout is the
        // same.
        if (value.ObjectClass != nativeClass)
            throw new InvalidCastException("The boxed value does not have the exact native storage type.");
    }

    /// <summary>
    /// Validates an instance method whose owner is the native value class of T.
    /// </summary>
    public static nint Method<T>(
        nint method,
        string name,
        int parameterCount,
        ref nint validated)
        where T : Il2CppObjectBase
    {
        if (method == 0)
            throw new MissingMethodException("The native value method is unavailable.");
        if (System.Threading.Volatile.Read(in validated) == method)
            return method;

        return ValidateMethod(
            method,
            ValueType<T>.Class,
            name,
            parameterCount,
            isStatic: false,
            ref validated);
    }

    /// <summary>
    /// Validates an instance method whose owner is the native class of T, which must be a
    /// non-generic reference type that is not inflated.
    /// </summary>
    public static nint ReferenceMethod<T>(
        nint method,
        string name,
        int parameterCount,
        ref nint validated)
        where T : Il2CppObjectBase
    {
        if (method == 0)
            throw new MissingMethodException("The native reference-object method is unavailable.");
        if (System.Threading.Volatile.Read(in validated) == method)
            return method;

        InteropGenericValueSupport.RequireNativeType<T>();
        nint owner = Il2CppClassPointerStore<T>.NativeClassPtr;
        if (owner == 0 || typeof(T).ContainsGenericParameters ||
            typeof(T).IsGenericType ||
            IL2CPP.il2cpp_class_is_valuetype(owner) ||
            IL2CPP.il2cpp_class_is_generic(owner) ||
            IL2CPP.il2cpp_class_is_inflated(owner))
        {
            throw new NotSupportedException(
                "The scoped method requires an exact nongeneric native reference owner.");
        }

        return ValidateMethod(
            method,
            owner,
            name,
            parameterCount,
            isStatic: false,
            ref validated);
    }

    /// <summary>
    /// Validates a static method on a non-generic native owner that is not inflated. Unlike
    /// ReferenceMethod, the owner may be either a value type or a reference type.
    /// </summary>
    public static nint StaticMethod<T>(
        nint method,
        string name,
        int parameterCount,
        ref nint validated)
    {
        if (method == 0)
            throw new MissingMethodException("The native static method is unavailable.");
        if (System.Threading.Volatile.Read(in validated) == method)
            return method;

        nint owner = Il2CppClassPointerStore<T>.NativeClassPtr;
        if (owner == 0 || typeof(T).IsGenericType ||
            typeof(T).ContainsGenericParameters ||
            IL2CPP.il2cpp_class_is_generic(owner) ||
            IL2CPP.il2cpp_class_is_inflated(owner))
        {
            throw new NotSupportedException(
                "The scoped static method requires an exact nongeneric native owner.");
        }

        return ValidateMethod(
            method,
            owner,
            name,
            parameterCount,
            isStatic: true,
            ref validated);
    }

    public static nint ClosedGenericStaticMethod<T>(
        nint method,
        nint definition,
        string name,
        int parameterCount,
        ref nint validated)
    {
        if (method == 0 || definition == 0)
            throw new MissingMethodException("The closed native generic method is unavailable.");
        if (System.Threading.Volatile.Read(in validated) == method)
            return method;

        // The closed method must be an inflated, non-generic instance of an uninflated generic
        // definition, with the same class and the same nonzero token. The final checks are then
        // done by StaticMethod.
        if (!IL2CPP.il2cpp_method_is_generic(definition) ||
            IL2CPP.il2cpp_method_is_inflated(definition) ||
            IL2CPP.il2cpp_method_is_generic(method) ||
            !IL2CPP.il2cpp_method_is_inflated(method) ||
            IL2CPP.il2cpp_method_get_class(method) !=
                IL2CPP.il2cpp_method_get_class(definition) ||
            IL2CPP.il2cpp_method_get_token(definition) == 0 ||
            IL2CPP.il2cpp_method_get_token(method) !=
                IL2CPP.il2cpp_method_get_token(definition))
        {
            throw new MissingMethodException(
                "The closed native method does not match its mapped generic definition.");
        }

        return StaticMethod<T>(method, name, parameterCount, ref validated);
    }

    private static nint ValidateMethod(
        nint method,
        nint expectedOwner,
        string name,
        int parameterCount,
        bool isStatic,
        ref nint validated)
    {
        nint owner = IL2CPP.il2cpp_method_get_class(method);
        nint returnType = IL2CPP.il2cpp_method_get_return_type(method);
        uint implementationFlags = 0;
        // Only three flag bits are compared. For a static method exactly 0x0010 must be set, and
        // for an instance method none of the three may be set.
        ulong flags =
            IL2CPP.il2cpp_method_get_flags(method, ref implementationFlags) &
                (0x0010u | 0x0040u | 0x0400u);
        if (owner == 0 || owner != expectedOwner || returnType == 0 ||
            flags != (isStatic ? 0x0010u : 0u) ||
            IL2CPP.il2cpp_method_is_generic(method) ||
            string.IsNullOrEmpty(name) || name == ".ctor" || name == ".cctor" ||
            IL2CPP.il2cpp_method_get_name_(method) != name ||
            parameterCount < 0 ||
            IL2CPP.il2cpp_method_get_param_count(method) != Convert.ToUInt32(parameterCount))
        {
            throw new MissingMethodException(
                "The mapped method is not the expected native method.");
        }

        int returnKind = IL2CPP.il2cpp_type_get_type(returnType);
        // By-ref returns and the three listed kinds are rejected. Any other return that is not
        // kind 1 must resolve to a class.
        if (IL2CPP.il2cpp_type_is_byref(returnType) ||
            returnKind == 15 || returnKind == 22 || returnKind == 27 ||
            (returnKind != 1 &&
                IL2CPP.il2cpp_class_from_type(returnType) == 0))
        {
            throw new NotSupportedException(
                "The native return value has no supported scoped storage contract.");
        }

        for (uint index = 0; index < parameterCount; index++)
        {
            nint parameterType = IL2CPP.il2cpp_method_get_param(method, index);
            if (parameterType == 0 || IL2CPP.il2cpp_class_from_type(parameterType) == 0)
            {
                throw new MissingMethodException(
                    "The native method has unresolved parameter metadata.");
            }
        }

        // Publishes the validated pointer for the early-return fast path at the top of each
        // caller.
        System.Threading.Volatile.Write(ref validated, method);
        return method;
    }
}
