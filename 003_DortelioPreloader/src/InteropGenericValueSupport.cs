/*
 * Bridges generic CLR code and IL2CPP native objects by sorting each type argument into one of
 * three kinds: a CLR value type (kind 0), an Il2CppObjectBase wrapper around a boxed native value
 * (kind 1), or a native reference (kind 2). That kind then decides how values are boxed, unboxed,
 * cast, sized, pinned, read from or written to native fields, and passed to il2cpp_runtime_invoke.
 * Per-type facts such as the native class pointer, the kind, sizes and nullable layout are
 * computed once in nested static generic classes. Method lookups are cached per slot name in
 * concurrent dictionaries. Native arguments and receivers are pinned with IL2CPP GC handles before
 * their addresses reach native code, and each handle is released in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using static Il2CppInterop.Runtime.IL2CPP;

namespace Dortelio.Preloader;

public static class InteropGenericValueSupport
{
    /// <summary>
    /// Flag masks compared against il2cpp flag queries: the field masks against
    /// il2cpp_field_get_flags, the interface mask against il2cpp_class_get_flags, and the method
    /// masks against il2cpp_method_get_flags.
    /// </summary>
    private const int FIELD_ATTRIBUTE_STATIC = 0x10;
    private const int FIELD_ATTRIBUTE_LITERAL = 0x40;
    private const int TYPE_ATTRIBUTE_INTERFACE = 0x20;
    private const uint METHOD_ATTRIBUTE_STATIC = 0x10;
    private const uint METHOD_ATTRIBUTE_VIRTUAL = 0x40;
    private const uint METHOD_ATTRIBUTE_ABSTRACT = 0x400;
    /// <summary>
    /// Type codes compared with il2cpp_type_get_type. A stored return kind of 1 (void) is how the
    /// void and result helpers tell void methods apart, and the pointer, var, typedbyref, fnptr and
    /// mvar codes mark types that are refused.
    /// </summary>
    private const int IL2CPP_TYPE_VOID = 1;
    private const int IL2CPP_TYPE_STRING = 14;
    private const int IL2CPP_TYPE_PTR = 15;
    private const int IL2CPP_TYPE_VAR = 19;
    private const int IL2CPP_TYPE_TYPEDBYREF = 22;
    private const int IL2CPP_TYPE_FNPTR = 27;
    private const int IL2CPP_TYPE_MVAR = 30;

    /// <summary>
    /// Caches the argument kind of T: 0 for a CLR value type passed by its own bytes, 1 for a
    /// wrapper whose native class is a value type, and 2 for a native reference such as a class
    /// wrapper or string. Because Kind is a static readonly field, a failed resolution makes every
    /// later use throw TypeInitializationException.
    /// </summary>
    private static class ArgumentType<T>
    {
        private static int Resolve()
        {
            var nativeClass = NativeType<T>.Class;
            // Open CLR generics and uninflated native generic classes have no concrete layout, so
            // they are rejected before any kind is chosen. NativeType<T>.Class has already thrown
            // for types with no native mapping, such as plain CLR classes or a CLR Nullable<T>.
            if (typeof(T).ContainsGenericParameters
                || il2cpp_class_is_generic(nativeClass) && !il2cpp_class_is_inflated(nativeClass))
                throw new NotSupportedException("A native argument requires a fully constructed type.");
            // Example: int gives 0; a wrapper for a native struct gives 1 because IsNativeValue is
            // true; a wrapper for a native class, or string, gives 2.
            if (typeof(T).IsValueType) return 0;
            return NativeType<T>.IsNativeValue ? 1 : 2;
        }

        internal static readonly int Kind = Resolve();
    }

    public static int ArgumentKind<T>() => ArgumentType<T>.Kind;

    /// <summary>
    /// Returns a pinned GC handle to the boxed native object held by a kind-1 wrapper, so its
    /// storage cannot move while native code uses it. A null location is first filled with a fresh
    /// zeroed native instance, and that new wrapper stays in the caller's variable. The object's
    /// class must equal T's native class exactly; a wrapper of any other native class throws
    /// InvalidCastException.
    /// </summary>
    public static unsafe nint PinValueArgument<T>(ref T location)
    {
        if (ArgumentType<T>.Kind != 1)
            throw new NotSupportedException("This argument is not a boxed native value.");
        if (location is null)
            InitializeDefault(ref location);
        if (location is not Il2CppObjectBase value
            || value.ObjectClass != NativeType<T>.Class)
            throw new InvalidCastException("The argument does not have its exact native value storage type.");
        return PinArgumentObject(value);
    }

    /// <summary>
    /// Pins a kind-2 argument and returns the GC handle, or zero for null so callers can pass a
    /// null object pointer. Strings go through PinStringArgument because a CLR string must first be
    /// copied into a new native string. Other wrappers must be assignable to T's native class
    /// before they are pinned.
    /// </summary>
    public static nint PinReferenceArgument<T>(T value)
    {
        if (ArgumentType<T>.Kind != 2)
            throw new NotSupportedException("This argument is not a native object reference.");
        if (value is null)
            return IntPtr.Zero;
        if (typeof(T) == typeof(string))
            return PinStringArgument((string)(object)value);

        var native = GetNativeObject(value);
        try
        {
            if (!il2cpp_class_is_assignable_from(NativeType<T>.Class, native.ObjectClass))
                throw new InvalidCastException("The argument does not match its declared native reference type.");
            return PinArgumentObject(native);
        }
        finally
        {
            // Keeps both the wrapper and the original argument reachable until the handle exists,
            // so the native object cannot be collected between the class check and the pin.
            GC.KeepAlive(native);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Each call allocates a separate native copy of the string, so two calls with the same text
    /// yield different native objects. The handle is created pinned, and it is what keeps the fresh
    /// object alive, since nothing else refers to it.
    /// </summary>
    public static nint PinStringArgument(string? value)
    {
        if (value is null)
            return IntPtr.Zero;
        nint native = ManagedStringToIl2Cpp(value);
        if (native == IntPtr.Zero)
            throw new InvalidOperationException("The native string argument could not be allocated.");
        nint handle = il2cpp_gchandle_new(native, true);
        if (handle == IntPtr.Zero)
            throw new InvalidOperationException("The native string argument could not be pinned.");
        return handle;
    }

    /// <summary>
    /// Turns a handle from one of the Pin methods back into the raw native object pointer. A zero
    /// handle maps to zero so a null reference argument flows through. A non-zero handle whose
    /// target is gone is treated as an error rather than a silent null.
    /// </summary>
    public static nint PinnedReferenceArgumentAddress(nint handle)
    {
        if (handle == IntPtr.Zero)
            return IntPtr.Zero;
        nint object_ = il2cpp_gchandle_get_target(handle);
        if (object_ == IntPtr.Zero)
            throw new InvalidOperationException("The pinned native reference argument is unavailable.");
        return object_;
    }

    /// <summary>
    /// Stores a native object pointer produced by native code back into a kind-2 variable, such as
    /// a ref slot after a call. A zero pointer writes null. Otherwise the object's actual class
    /// must be assignable to T's native class before it is converted.
    /// </summary>
    public static void WriteReferenceArgument<T>(ref T location, nint pointer)
    {
        if (ArgumentType<T>.Kind != 2)
            throw new NotSupportedException("Only native reference arguments require object-slot writeback.");
        if (pointer == IntPtr.Zero)
        {
            location = default!;
            return;
        }

        // The temporary wrapper exists only to read ObjectClass and to keep the object referenced
        // during the check and the conversion.
        var native = new Il2CppObjectBase(pointer);
        try
        {
            if (!il2cpp_class_is_assignable_from(NativeType<T>.Class, native.ObjectClass))
                throw new InvalidCastException("The returned reference does not match its declared native type.");
            location = PointerToValueGeneric<T>(pointer, false, true)!;
        }
        finally
        {
            GC.KeepAlive(native);
        }
    }

    /// <summary>
    /// Shared pinning step for any wrapper: creates a pinned GC handle to its native pointer. The
    /// caller owns the returned handle and must release it, which every caller here does in a
    /// finally block.
    /// </summary>
    private static unsafe nint PinArgumentObject(Il2CppObjectBase value)
    {
        try
        {
            nint handle = il2cpp_gchandle_new(value.Pointer, true);
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("The native argument could not be pinned.");
            return handle;
        }
        finally
        {
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Buffer helpers expose the kind and size rules of ValueBufferType and
    /// UnmanagedValueBufferType; both fail with TypeInitializationException for unsupported T.
    /// </summary>
    public static int ValueBufferKind<T>() => ValueBufferType<T>.Kind;

    public static int ValueBufferSize<T>() => ValueBufferType<T>.Size;

    public static int UnmanagedValueBufferKind<T>() => UnmanagedValueBufferType<T>.Kind;

    /// <summary>
    /// Gives value semantics to kind-1 wrappers, which would otherwise share one boxed native
    /// object between copies. Only those wrappers are routed through
    /// InteropNativeValueStorage.Copy; CLR values, references and all other types are returned
    /// unchanged.
    /// </summary>
    public static T CopyValue<T>(T value)
    {
        if (!GenericValueCopy<T>.Required)
            return value;
        return NativeValueCopy<T>.Copy(value);
    }

    /// <summary>
    /// Calls a parameterless interface method on a native value receiver the way a constrained call
    /// does, without boxing a copy, so mutations made by the method stay in location. The cached
    /// return must not be void (kind 1), and its class must equal TResult's native class exactly.
    /// The returned object is then converted by ReadOwnedNativeResult.
    /// </summary>
    public static TResult ConstrainedValueResult<T, TInterface, TResult>(
        ref T location, string slotField)
        where TInterface : Il2CppObjectBase
    {
        var method = ConstrainedValueTarget<T, TInterface>.Get(slotField);
        if (method.ReturnKind == 1 || method.ReturnClass != NativeType<TResult>.Class)
            throw new NotSupportedException("The constrained result does not match its native return type.");
        return ReadOwnedNativeResult<TResult>(InvokeConstrainedValue(ref location, method.Method));
    }

    /// <summary>
    /// Void counterpart: uses the same cached lookup but accepts only methods whose return kind is
    /// void, and discards any result pointer.
    /// </summary>
    public static void ConstrainedValueVoid<T, TInterface>(ref T location, string slotField)
        where TInterface : Il2CppObjectBase
    {
        var method = ConstrainedValueTarget<T, TInterface>.Get(slotField);
        if (method.ReturnKind != 1)
            throw new NotSupportedException("The constrained method does not return void.");
        InvokeConstrainedValue(ref location, method.Method);
    }

    /// <summary>
    /// Invokes a method declared on the value type with this pointing at the receiver's own data.
    /// For a CLR value (kind 0) the fixed address of location is passed, so native writes change
    /// the caller's variable. For a kind-1 wrapper the boxed object is pinned and its unboxed data
    /// address is passed, so writes change the object the wrapper refers to; a null wrapper is
    /// first replaced by a fresh default instance.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeConstrainedValue<T>(ref T location, nint method)
    {
        nint exception = IntPtr.Zero;
        if (ArgumentType<T>.Kind == 0)
        {
            nint result;
            fixed (byte* pointer = &Unsafe.As<T, byte>(ref location))
                result = il2cpp_runtime_invoke(method, (nint)pointer, null, ref exception);
            // A managed exception thrown by the native method comes back through the exception
            // out-parameter and is raised here, before the result is used.
            InteropExceptionSupport.RaiseExceptionIfNecessary(exception);
            // A zero result, as from a void method, becomes null. Any other result is wrapped
            // without a type check, leaving that check to the caller.
            return result == IntPtr.Zero ? null : new Il2CppObjectBase(result);
        }

        nint receiver = PinValueArgument(ref location);
        try
        {
            nint managed = il2cpp_gchandle_get_target(receiver);
            if (managed == IntPtr.Zero)
                throw new InvalidOperationException("The constrained receiver is unavailable.");
            nint result = il2cpp_runtime_invoke(method, il2cpp_object_unbox(managed), null, ref exception);
            InteropExceptionSupport.RaiseExceptionIfNecessary(exception);
            return result == IntPtr.Zero ? null : new Il2CppObjectBase(result);
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(receiver);
            GC.KeepAlive(location);
        }
    }

    /// <summary>
    /// Touching NativeType&lt;T&gt;.Class runs its validation, so an unmapped or
    /// layout-incompatible T fails here rather than at a later native call.
    /// </summary>
    public static void RequireNativeType<T>()
    {
        _ = NativeType<T>.Class;
    }

    /// <summary>
    /// Guards a looked-up native pointer: zero becomes a MissingMethodException carrying detail,
    /// and any other value is returned unchanged so the call can be chained.
    /// </summary>
    public static nint RequireNativePointer(nint pointer, string detail)
    {
        if (pointer == IntPtr.Zero)
            throw new MissingMethodException(detail);
        return pointer;
    }

    /// <summary>
    /// Allocates a native array whose element class is T's native class. A negative length raises
    /// OverflowException, as newarr does in the CLR, and a length of 0 yields an empty array. Once
    /// the sign has been tested the checked conversion cannot fail. The temporary wrapper keeps the
    /// new array referenced until Il2CppArrayBase has wrapped it.
    /// </summary>
    public static Il2CppArrayBase<T> AllocateArray<T>(long length)
    {
        if (length < 0)
            throw new OverflowException("An array length cannot be negative.");
        nint array = il2cpp_array_new(NativeType<T>.Class, checked((ulong)length));
        if (array == IntPtr.Zero)
            throw new OutOfMemoryException();
        var rooted = new Il2CppObjectBase(array);
        try
        {
            return Il2CppArrayBase<T>.WrapNativeGenericArrayPointer(array);
        }
        finally
        {
            GC.KeepAlive(rooted);
        }
    }

    /// <summary>
    /// Produces the default of T with native semantics. CLR values, strings and reference wrappers
    /// get default (zero or null). A kind-1 wrapper instead gets a newly allocated native instance
    /// with all fields zero, so a defaulted native struct is never represented by null.
    /// </summary>
    public static void InitializeDefault<T>(ref T location)
    {
        if (!typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T)))
        {
            location = default!;
            return;
        }

        nint nativeClass = NativeType<T>.Class;
        if (!NativeType<T>.IsNativeValue)
        {
            location = default!;
            return;
        }
        nint instance = il2cpp_object_new(nativeClass);
        if (instance == IntPtr.Zero)
            throw new OutOfMemoryException();
        var rooted = new Il2CppObjectBase(instance);
        try
        {
            location = PointerToValueGeneric<T>(instance, false, true)!;
        }
        finally
        {
            GC.KeepAlive(rooted);
        }
    }

    /// <summary>
    /// Implements box to a native object typed as TObject. Kind-1 wrappers are copied into a new
    /// box, so later changes to the source do not show through. Null references stay null, and
    /// other references are recast rather than copied, so they keep their identity. CLR value types
    /// are boxed from their raw bytes; NativeType&lt;T&gt; has already checked that they match the
    /// native class's size and hold no references.
    /// </summary>
    public static unsafe TObject? Box<T, TObject>(T? value)
        where TObject : Il2CppObjectBase
    {
        var nativeClass = NativeType<T>.Class;
        if (!typeof(T).IsValueType)
        {
            if (NativeType<T>.IsNativeValue)
                return BoxNativeValue<T, TObject>(value!);
            if (value is null)
                return null;
            var native = GetNativeObject(value);
            try
            {
                return native.Cast<TObject>();
            }
            finally
            {
                GC.KeepAlive(native);
                GC.KeepAlive(value);
            }
        }

        // The copy lives in a local so that a stable address can be taken with Unsafe.AsPointer;
        // il2cpp_value_box copies those bytes into the new object.
        T boxedValue = value!;
        nint boxed = il2cpp_value_box(nativeClass, (nint)Unsafe.AsPointer(in boxedValue));
        if (boxed == IntPtr.Zero)
            throw new OutOfMemoryException();
        var rooted = new Il2CppObjectBase(boxed);
        try
        {
            return rooted.Cast<TObject>();
        }
        finally
        {
            GC.KeepAlive(rooted);
        }
    }

    /// <summary>
    /// Implements unbox.any by calling Read with copying on. A native value comes back as an
    /// independent copy, a null for a value type throws NullReferenceException, and nullable
    /// targets take the nullable unboxing path.
    /// </summary>
    public static T? UnboxAny<T>(object? value)
    {
        return Read<T>(value, true);
    }

    /// <summary>
    /// Builds a boxed receiver for a call on location. The ArgumentKind call forces kind
    /// validation, so an unsupported T fails before boxing. Value receivers are copied by Box, so
    /// the call cannot change location.
    /// </summary>
    public static TObject TypeQueryReceiver<T, TObject>(ref T location)
        where TObject : Il2CppObjectBase
    {
        _ = ArgumentKind<T>();
        return Box<T, TObject>(location)!;
    }

    /// <summary>
    /// Reboxes the data of a kind-1 wrapper: the wrapper's object is pinned, its unboxed data
    /// address is passed to il2cpp_value_box, and the result is a separate object. Because value is
    /// a by-value parameter, a null wrapper is default-initialized only in this local copy.
    /// </summary>
    private static TObject? BoxNativeValue<T, TObject>(T value)
        where TObject : Il2CppObjectBase
    {
        nint argument = PinValueArgument(ref value);
        try
        {
            nint pointer = il2cpp_object_unbox(PinnedReferenceArgumentAddress(argument));
            nint boxed = il2cpp_value_box(NativeType<T>.Class, pointer);
            // A zero result for a nullable class is taken to be an empty nullable and returned as
            // null; for any other class it is treated as an allocation failure.
            if (boxed == IntPtr.Zero)
            {
                if (NativeType<T>.IsNullable)
                    return null;
                throw new OutOfMemoryException();
            }

            var rooted = new Il2CppObjectBase(boxed);
            try
            {
                return rooted.Cast<TObject>();
            }
            finally
            {
                GC.KeepAlive(rooted);
            }
        }
        finally
        {
            il2cpp_gchandle_free(argument);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Gets a native reference receiver for a virtual call without copying it. Value receivers are
    /// refused because they would need their storage passed by address. A null reference throws
    /// NullReferenceException, as a call on null would.
    /// </summary>
    public static TTarget ReferenceReceiver<T, TTarget>(ref T location)
        where TTarget : Il2CppObjectBase
    {
        if (NativeType<T>.IsNativeValue || typeof(T).IsValueType)
            throw new NotSupportedException("A native value receiver needs an exact mutable reference contract.");
        T value = location;
        if (value is null)
            throw new NullReferenceException();
        var native = GetNativeObject(value);
        try
        {
            return native.Cast<TTarget>();
        }
        finally
        {
            GC.KeepAlive(native);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Shared conversion from a CLR-side object to T. copyValue selects unbox.any rules: nullable
    /// handling, a copy of native values, and no nulls for values. Without copyValue the result may
    /// alias the source object. The object's native class must be assignable to T's native class,
    /// otherwise the InvalidCastException names T.
    /// </summary>
    private static T? Read<T>(object? value, bool copyValue)
    {
        var nativeClass = NativeType<T>.Class;
        if (copyValue && NativeType<T>.IsNullable)
            return UnboxNativeNullable<T>(value);

        if (value is null)
        {
            // Null is valid only for reference targets. CLR value types always throw, and native
            // value wrappers throw when copying because there is no value to copy; on the non-copy
            // path they return null.
            if (typeof(T).IsValueType || (copyValue && NativeType<T>.IsNativeValue))
                throw new NullReferenceException();
            return default;
        }

        // For T = string a managed string already is the result, which avoids allocating a native
        // copy in GetNativeObject.
        if (typeof(T) == typeof(string) && value is string managed)
            return (T)(object)managed;

        var native = GetNativeObject(value);
        try
        {
            if (!il2cpp_class_is_assignable_from(nativeClass, native.ObjectClass))
                throw new InvalidCastException(
                    "The native object does not match " + typeof(T).FullName + ".");
            // Copying applies only to kind-1 wrappers: CopyBox makes a fresh box, so the returned
            // wrapper does not share storage with value. A CLR value type T is returned by value,
            // so it is a separate copy by the language's own rules.
            if (copyValue && NativeType<T>.IsNativeValue && !typeof(T).IsValueType)
            {
                var copy = CopyBox(native, nativeClass);
                try
                {
                    return PointerToValueGeneric<T>(copy.Pointer, false, true);
                }
                finally
                {
                    GC.KeepAlive(copy);
                }
            }
            return PointerToValueGeneric<T>(native.Pointer, false, true);
        }
        finally
        {
            GC.KeepAlive(native);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// castclass semantics for a reference-shaped T: nothing is copied, null passes through as
    /// null, and a mismatch throws InvalidCastException through Read.
    /// </summary>
    public static T? CastReference<T>(object value)
    {
        if (typeof(T).IsValueType)
            throw new NotSupportedException("A castclass reference cannot be returned as a CLR value.");
        return Read<T>(value, false);
    }

    /// <summary>
    /// isinst semantics: null, or an object whose native class does not match, yields default
    /// instead of throwing. A CLR-only object still throws NotSupportedException from
    /// GetNativeObject, because it cannot be tested against a native class.
    /// </summary>
    public static T? TryCastReference<T>(object? value)
    {
        if (typeof(T).IsValueType)
            throw new NotSupportedException("An isinst reference cannot be returned as a CLR value.");
        var nativeClass = NativeType<T>.Class;
        if (value is null)
            return default;
        if (typeof(T) == typeof(string) && value is string managed)
            return (T)(object)managed;

        var native = GetNativeObject(value);
        try
        {
            return il2cpp_class_is_assignable_from(nativeClass, native.ObjectClass)
                ? PointerToValueGeneric<T>(native.Pointer, false, true)
                : default;
        }
        finally
        {
            GC.KeepAlive(native);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// isinst against T's native class, but a matching object is returned as a TObject wrapper
    /// rather than converted to T, so native values stay boxed and are not copied.
    /// </summary>
    public static TObject? IsInstanceBoxed<T, TObject>(object? value)
        where TObject : Il2CppObjectBase
    {
        var nativeClass = NativeType<T>.Class;
        if (value is null)
            return null;

        var native = GetNativeObject(value);
        try
        {
            return il2cpp_class_is_assignable_from(nativeClass, native.ObjectClass)
                ? native.Cast<TObject>()
                : null;
        }
        finally
        {
            GC.KeepAlive(native);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// castclass counterpart of IsInstanceBoxed: null passes through, a mismatch throws, and a
    /// match is recast to TObject over the same native object.
    /// </summary>
    public static TObject? CastBoxed<T, TObject>(object value)
        where TObject : Il2CppObjectBase
    {
        var nativeClass = NativeType<T>.Class;
        if (value is null)
            return null;

        var native = GetNativeObject(value);
        try
        {
            if (!il2cpp_class_is_assignable_from(nativeClass, native.ObjectClass))
                throw new InvalidCastException(
                    "The native object does not match " + typeof(T).FullName + ".");
            return native.Cast<TObject>();
        }
        finally
        {
            GC.KeepAlive(native);
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Maps a CLR-side object to a native object wrapper. Wrappers are used as they are. Each
    /// managed string becomes a newly allocated native string, so its native identity differs on
    /// every call. Any other object has no native counterpart and is refused.
    /// </summary>
    private static Il2CppObjectBase GetNativeObject(object value)
    {
        return value switch
        {
            Il2CppObjectBase native => native,
            string managed => new Il2CppObjectBase(ManagedStringToIl2Cpp(managed)),
            _ => throw new NotSupportedException("A CLR-only object has no native object identity.")
        };
    }

    /// <summary>
    /// Creates a new box of nativeClass from the unboxed data of value. Callers pass the value's
    /// own class, so the copy has the same class and contents but separate storage.
    /// </summary>
    private static Il2CppObjectBase CopyBox(Il2CppObjectBase value, nint nativeClass)
    {
        try
        {
            return new Il2CppObjectBase(il2cpp_value_box(
                nativeClass, il2cpp_object_unbox(value.Pointer)));
        }
        finally
        {
            GC.KeepAlive(value);
        }
    }

    /// <summary>
    /// Cached facts about a native field: its declaring class, used for the owner check and for
    /// static class initialization, and its raw attribute flags, of which the static and literal
    /// bits are read.
    /// </summary>
    private readonly record struct NativeFieldContract(nint Parent, int Attributes)
    {
        internal bool Static => (Attributes & FIELD_ATTRIBUTE_STATIC) != 0;
    }

    /// <summary>
    /// Per-T cache of validated field contracts, keyed by field pointer. The same field pointer
    /// used with two different T is validated separately for each.
    /// </summary>
    private static class NativeField<T>
    {
        internal static readonly ConcurrentDictionary<nint, NativeFieldContract> Contracts = new();

        /// <summary>
        /// Accepts a field only when its type maps exactly to T's native class and is not byref,
        /// and its declaring class is constructed. Reading ArgumentType&lt;T&gt;.Kind first makes
        /// an unsupported T fail with the argument-kind error. ConcurrentDictionary.GetOrAdd stores
        /// nothing when the factory throws, so a rejected field is validated again on every access.
        /// </summary>
        internal static NativeFieldContract Resolve(nint field)
        {
            if (field == IntPtr.Zero)
                throw new MissingFieldException("The native field is unavailable.");
            _ = ArgumentType<T>.Kind;
            nint type = il2cpp_field_get_type(field);
            if (type == IntPtr.Zero || il2cpp_type_is_byref(type)
                || il2cpp_class_from_type(type) != NativeType<T>.Class)
                throw new NotSupportedException("The native field does not have its exact mapped type.");
            nint parent = il2cpp_field_get_parent(field);
            if (parent == IntPtr.Zero
                || il2cpp_class_is_generic(parent) && !il2cpp_class_is_inflated(parent))
                throw new NotSupportedException("The native field needs a constructed declaring class.");
            return new NativeFieldContract(parent, (int)il2cpp_field_get_flags(field));
        }
    }

    /// <summary>
    /// Reads an instance or static field into T while the owner stays pinned. CLR values are copied
    /// byte for byte into a local, and references are read as one object pointer and then wrapped.
    /// Native values are fetched as a box through il2cpp_field_get_value_object and converted by
    /// ReadNativeResult. For a static field the owner must be null and the address is zero.
    /// </summary>
    public static T? ReadNativeField<T>(nint field, Il2CppObjectBase? owner)
    {
        // The contract is resolved once per field pointer and T, then reused on every later read
        // or write.
        var contract = NativeField<T>.Contracts.GetOrAdd(field, NativeField<T>.Resolve);
        nint ownerHandle = IntPtr.Zero;
        try
        {
            ownerHandle = PinNativeFieldOwner(contract, owner);
            nint address = PinnedReferenceArgumentAddress(ownerHandle);
            if (ArgumentType<T>.Kind == 0)
            {
                T value = default!;
                unsafe
                {
                    fixed (byte* pointer = &Unsafe.As<T, byte>(ref value))
                    {
                        if (contract.Static)
                            il2cpp_field_static_get_value(field, pointer);
                        else
                            il2cpp_field_get_value(address, field, pointer);
                    }
                }
                return value;
            }

            if (ArgumentType<T>.Kind == 2)
            {
                nint reference = IntPtr.Zero;
                unsafe
                {
                    if (contract.Static)
                        il2cpp_field_static_get_value(field, &reference);
                    else
                        il2cpp_field_get_value(address, field, &reference);
                }
                return PointerToValueGeneric<T>(reference, false, true);
            }

            // For a value-typed field il2cpp_field_get_value_object returns a boxed copy, so the
            // resulting wrapper does not alias the owner's storage.
            return ReadNativeResult<T>(il2cpp_field_get_value_object(field, address));
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(ownerHandle);
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Validates and pins the owner for a field access. A static field first runs the declaring
    /// class's initialization, so its static constructor has executed before any read or write, and
    /// then returns a zero handle. An instance field needs a non-null owner whose native class
    /// equals or derives from the declaring class.
    /// </summary>
    private static nint PinNativeFieldOwner(NativeFieldContract contract, Il2CppObjectBase? owner)
    {
        if (contract.Static)
        {
            if (owner is not null)
                throw new ArgumentException("A static native field has no instance owner.", nameof(owner));
            il2cpp_runtime_class_init(contract.Parent);
            return IntPtr.Zero;
        }

        if (owner is null)
            throw new NullReferenceException();
        if (!il2cpp_class_is_assignable_from(contract.Parent, owner.ObjectClass))
            throw new InvalidCastException("The instance does not own the requested native field.");
        return PinArgumentObject(owner);
    }

    /// <summary>
    /// Writes T into an instance or static field, and refuses literal fields because they have no
    /// storage. Every source goes to il2cpp as an address: the CLR value's own bytes for kind 0,
    /// the pinned box data for kind 1, and the pinned object for references. Both handles start at
    /// zero and are passed to ReleaseArgument in the finally, argument first, whichever steps were
    /// reached.
    /// </summary>
    public static unsafe void WriteNativeField<T>(nint field, Il2CppObjectBase? owner, T? value)
    {
        var contract = NativeField<T>.Contracts.GetOrAdd(field, NativeField<T>.Resolve);
        if ((contract.Attributes & FIELD_ATTRIBUTE_LITERAL) != 0)
            throw new FieldAccessException("A literal native field has no writable storage.");

        nint ownerHandle = IntPtr.Zero;
        nint argument = IntPtr.Zero;
        try
        {
            ownerHandle = PinNativeFieldOwner(contract, owner);
            nint address = PinnedReferenceArgumentAddress(ownerHandle);
            switch (ArgumentType<T>.Kind)
            {
                case 0:
                    fixed (byte* pointer = &Unsafe.As<T, byte>(ref value!))
                        SetNativeField(field, contract, address, pointer);
                    break;
                case 1:
                    if (value is null)
                    {
                        SetNativeField(field, contract, address, null);
                    }
                    else
                    {
                        argument = PinValueArgument(ref value);
                        SetNativeField(field, contract, address,
                            (void*)InteropNativeValueStorage.PinnedArgumentAddress(argument));
                    }
                    break;
                default:
                    // PinReferenceArgument rechecks the kind and the object's class against T, and
                    // maps a null value to a zero handle and therefore a zero source address.
                    argument = PinReferenceArgument(value);
                    SetNativeField(field, contract, address,
                        (void*)PinnedReferenceArgumentAddress(argument));
                    break;
            }
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(argument);
            InteropNativeValueStorage.ReleaseArgument(ownerHandle);
            GC.KeepAlive(value);
            GC.KeepAlive(owner);
        }
    }

    /// <summary>
    /// Routes a write to the static or the instance setter according to the cached contract; owner
    /// is not used for static fields.
    /// </summary>
    private static unsafe void SetNativeField(
        nint field, NativeFieldContract contract, nint owner, void* value)
    {
        if (contract.Static)
            il2cpp_field_static_set_value(field, value);
        else
            il2cpp_field_set_value(owner, field, value);
    }

    /// <summary>
    /// Resolved ToString target: the method pointer, plus whether it is declared on the value class
    /// itself, in which case it runs directly on the receiver's data rather than on a boxed copy.
    /// </summary>
    private readonly record struct FormattingMethod(nint Method, bool ValueOverride);

    /// <summary>
    /// Caches, per T, TObject and slot name, which ToString implementation a constrained
    /// Object.ToString call on T should use.
    /// </summary>
    private static class FormattingTarget<T, TObject>
        where TObject : Il2CppObjectBase
    {
        private static readonly ConcurrentDictionary<string, FormattingMethod> methods =
            new(StringComparer.Ordinal);

        internal static FormattingMethod Get(string field)
        {
            ArgumentException.ThrowIfNullOrEmpty(field);
            return methods.GetOrAdd(field, Resolve);
        }

        /// <summary>
        /// Reads the method pointer stored in the named metadata field of TObject, which must be
        /// native System.Object, and checks that it is Object's virtual ToString. Reference targets
        /// keep the slot and dispatch on each call, because the real class is known only then.
        /// Value targets are resolved once: an override on T's own class runs in place, and one
        /// inherited from a base class runs on a boxed copy.
        /// </summary>
        private static FormattingMethod Resolve(string field)
        {
            int argumentKind = ArgumentType<T>.Kind;
            var nativeClass = NativeType<T>.Class;
            var corlib = il2cpp_get_corlib();
            nint objectClass = il2cpp_class_from_name(corlib, "System", "Object");
            if (objectClass == IntPtr.Zero || NativeType<TObject>.Class != objectClass)
                throw new NotSupportedException("Constrained formatting requires the native Object contract.");

            nint slot = InteropNativeReferenceCall.ReadMetadataPointer(typeof(TObject), field);
            Validate(slot);
            uint flags = 0;
            if (il2cpp_method_get_class(slot) != objectClass
                || (il2cpp_method_get_flags(slot, ref flags) & METHOD_ATTRIBUTE_VIRTUAL) == 0)
                throw new MissingMethodException("The formatting slot is not native Object.ToString.");

            if (argumentKind == 2)
                return new FormattingMethod(slot, false);

            // il2cpp_object_new gives a zeroed box of T's class. It serves only as a dispatch
            // receiver for finding the override, and it stays pinned while
            // il2cpp_object_get_virtual_method runs.
            nint instance = il2cpp_object_new(nativeClass);
            if (instance == IntPtr.Zero)
                throw new OutOfMemoryException();
            var receiver = new Il2CppObjectBase(instance);
            nint receiverHandle = IntPtr.Zero;
            try
            {
                receiverHandle = PinArgumentObject(receiver);
                nint concrete = il2cpp_object_get_virtual_method(
                    PinnedReferenceArgumentAddress(receiverHandle), slot);
                Validate(concrete);
                nint declaring = il2cpp_method_get_class(concrete);
                if (declaring == nativeClass)
                    return new FormattingMethod(concrete, true);
                // An inherited implementation must come from a reference class that T's native
                // class derives from; any other declaring class means the slot resolved to an
                // unrelated method.
                if (il2cpp_class_is_valuetype(declaring)
                    || !il2cpp_class_is_assignable_from(declaring, nativeClass))
                    throw new MissingMethodException("The value formatting implementation has an unrelated declaring type.");
                return new FormattingMethod(concrete, false);
            }
            finally
            {
                InteropNativeValueStorage.ReleaseArgument(receiverHandle);
                GC.KeepAlive(receiver);
            }
        }

        /// <summary>
        /// Requires a non-generic, parameterless, non-static, non-abstract method named ToString
        /// whose return is a non-byref native String, so that its result can be read as a string.
        /// </summary>
        private static void Validate(nint method)
        {
            uint flags = 0;
            if (method == IntPtr.Zero
                || il2cpp_method_get_name_(method) != "ToString"
                || il2cpp_method_is_generic(method)
                || il2cpp_method_get_param_count(method) != 0
                || (il2cpp_method_get_flags(method, ref flags) & (METHOD_ATTRIBUTE_STATIC | METHOD_ATTRIBUTE_ABSTRACT)) != 0)
                throw new MissingMethodException("The native formatting method is not a concrete parameterless instance ToString.");
            nint result = il2cpp_method_get_return_type(method);
            if (result == IntPtr.Zero
                || il2cpp_type_is_byref(result) || il2cpp_type_get_type(result) != IL2CPP_TYPE_STRING
                || il2cpp_class_from_type(result) != NativeType<string>.Class)
                throw new MissingMethodException("The native formatting method does not return String.");
        }
    }

    /// <summary>
    /// Performs constrained callvirt Object.ToString for any T. In-place value overrides run on
    /// location itself, and everything else goes through InvokeBoxedFormatting. The native result
    /// is converted with UnboxAny&lt;string&gt;, which gives null for a null result.
    /// </summary>
    public static string? ConstrainedObjectToString<T, TObject>(ref T location, string slotField)
        where TObject : Il2CppObjectBase
    {
        var method = FormattingTarget<T, TObject>.Get(slotField);
        Il2CppObjectBase? result = method.ValueOverride
            ? InvokeConstrainedValue(ref location, method.Method)
            : InvokeBoxedFormatting<T, TObject>(ref location, method.Method);
        try
        {
            return UnboxAny<string>(result)!;
        }
        finally
        {
            GC.KeepAlive(result);
        }
    }

    /// <summary>
    /// Runs ToString on an object receiver: the existing object for references, or a boxed copy for
    /// values, so an inherited implementation sees the value but cannot change location. References
    /// are dispatched virtually on their actual class. A method whose declaring class is a value
    /// type receives the unboxed data address; any other method receives the object pointer.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeBoxedFormatting<T, TObject>(
        ref T location, nint method)
        where TObject : Il2CppObjectBase
    {
        bool reference = ArgumentType<T>.Kind == 2;
        var receiver = reference
            ? ReferenceReceiver<T, TObject>(ref location)
            : Box<T, TObject>(location);
        // A null receiver, such as a null reference in location, throws NullReferenceException
        // before anything is pinned.
        if (receiver is null)
            throw new NullReferenceException();
        nint receiverHandle = PinArgumentObject(receiver);
        try
        {
            nint address = PinnedReferenceArgumentAddress(receiverHandle);
            if (reference)
                method = il2cpp_object_get_virtual_method(address, method);
            if (method == IntPtr.Zero)
                throw new MissingMethodException("The native ToString implementation is unavailable.");
            nint invocationReceiver = il2cpp_class_is_valuetype(
                il2cpp_method_get_class(method))
                    ? il2cpp_object_unbox(address)
                    : address;
            nint exception = IntPtr.Zero;
            nint result = il2cpp_runtime_invoke(method, invocationReceiver, null, ref exception);
            InteropExceptionSupport.RaiseExceptionIfNecessary(exception);
            return result == IntPtr.Zero ? null : new Il2CppObjectBase(result);
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(receiverHandle);
            GC.KeepAlive(receiver);
            GC.KeepAlive(location);
        }
    }

    /// <summary>
    /// Shape of one interface parameter: its resolved native class, whether that class is a value
    /// type, and whether the parameter is byref. Unused positions keep the default of zero, false
    /// and false, so two signatures can be compared field by field.
    /// </summary>
    private readonly record struct InterfaceParameter(
        nint Class, bool Value, bool ByReference);

    /// <summary>
    /// Resolved interface call: the method to invoke, the interface class, whether the method runs
    /// in place on a value receiver, the return class and type code (1 for void), the parameter
    /// count, and up to four parameter shapes.
    /// </summary>
    private readonly record struct InterfaceMethod(
        nint Method,
        nint InterfaceClass,
        bool ValueOverride,
        nint ReturnClass,
        int ReturnKind,
        int Count,
        InterfaceParameter First,
        InterfaceParameter Second,
        InterfaceParameter Third,
        InterfaceParameter Fourth);

    /// <summary>
    /// Caches, per T, TInterface and slot name, the interface method a constrained call on T should
    /// invoke, together with its checked signature.
    /// </summary>
    private static class InterfaceTarget<T, TInterface>
        where TInterface : Il2CppObjectBase
    {
        private static readonly ConcurrentDictionary<string, InterfaceMethod> methods =
            new(StringComparer.Ordinal);

        /// <summary>
        /// The arity of the generated call is checked against the cached contract on every call, so
        /// a mismatch throws MissingMethodException each time while the contract itself stays
        /// cached.
        /// </summary>
        internal static InterfaceMethod Get(string field, int count)
        {
            ArgumentException.ThrowIfNullOrEmpty(field);
            var method = methods.GetOrAdd(field, Resolve);
            if (method.Count != count)
                throw new MissingMethodException("The native interface arity differs from the generated call.");
            return method;
        }

        /// <summary>
        /// Reads the interface slot from TInterface's metadata field and records its declared
        /// signature. Value targets must implement the interface: the slot is dispatched on a
        /// default instance, and the concrete method must match the declaration in return class,
        /// return kind, count and every parameter shape.
        /// </summary>
        private static InterfaceMethod Resolve(string field)
        {
            int targetKind = ArgumentType<T>.Kind;
            // Reading the interface's kind runs its type validation up front, before any metadata
            // is read.
            _ = ArgumentType<TInterface>.Kind;
            var nativeClass = NativeType<T>.Class;
            var interfaceClass = NativeType<TInterface>.Class;
            if ((il2cpp_class_get_flags(interfaceClass) & TYPE_ATTRIBUTE_INTERFACE) == 0)
                throw new NotSupportedException("The constrained target must be an exact native interface.");

            nint slot = InteropNativeReferenceCall.ReadMetadataPointer(typeof(TInterface), field);
            uint flags = 0;
            if (il2cpp_method_get_class(slot) != interfaceClass
                || (il2cpp_method_get_flags(slot, ref flags) & METHOD_ATTRIBUTE_VIRTUAL) == 0)
                throw new MissingMethodException("The mapped slot is not declared on the native interface.");
            var declaration = ReadContract(slot, interfaceClass, false, true);
            // Reference targets return the declaration itself, with ValueOverride false;
            // InvokeInterfaceReceiver dispatches it on each receiver's actual class.
            if (targetKind == 2)
                return declaration;
            if (!il2cpp_class_is_assignable_from(interfaceClass, nativeClass))
                throw new InvalidCastException("The native value does not implement the requested interface.");

            nint instance = il2cpp_object_new(nativeClass);
            if (instance == IntPtr.Zero)
                throw new OutOfMemoryException();
            var receiver = new Il2CppObjectBase(instance);
            nint receiverHandle = IntPtr.Zero;
            try
            {
                receiverHandle = PinArgumentObject(receiver);
                nint concrete = il2cpp_object_get_virtual_method(
                    PinnedReferenceArgumentAddress(receiverHandle), slot);
                if (concrete == IntPtr.Zero)
                    throw new MissingMethodException("The native value interface implementation is unavailable.");
                nint declaring = il2cpp_method_get_class(concrete);
                // valueOverride is true only when the implementation is declared on T's own class.
                // An implementation inherited from a reference base class is called on a boxed
                // copy instead.
                bool valueOverride = declaring == nativeClass;
                if (declaring != nativeClass
                    && (il2cpp_class_is_valuetype(declaring)
                        || !il2cpp_class_is_assignable_from(declaring, nativeClass)))
                    throw new MissingMethodException("The interface implementation has an unrelated declaring type.");
                var invocation = ReadContract(concrete, interfaceClass, valueOverride, false);
                if (invocation.ReturnClass != declaration.ReturnClass
                    || invocation.ReturnKind != declaration.ReturnKind
                    || invocation.Count != declaration.Count
                    || invocation.First != declaration.First
                    || invocation.Second != declaration.Second
                    || invocation.Third != declaration.Third
                    || invocation.Fourth != declaration.Fourth)
                    throw new MissingMethodException("The native interface implementation has a different signature.");
                return invocation;
            }
            finally
            {
                InteropNativeValueStorage.ReleaseArgument(receiverHandle);
                GC.KeepAlive(receiver);
            }
        }

        /// <summary>
        /// Reads a method's return type and up to four parameters. The slot declaration may be
        /// abstract but the concrete method may not, and neither may be static or generic. More
        /// than four parameters exceed what the invoke helpers can pass.
        /// </summary>
        private static InterfaceMethod ReadContract(
            nint method, nint interfaceClass, bool valueOverride, bool slot)
        {
            uint flags = 0;
            // checked turns a parameter count that does not fit in int into an OverflowException
            // instead of a negative count.
            int parameterCount = checked((int)il2cpp_method_get_param_count(method));
            if (parameterCount > 4 || il2cpp_method_is_generic(method)
                || (il2cpp_method_get_flags(method, ref flags)
                    & (slot
                        ? METHOD_ATTRIBUTE_STATIC
                        : METHOD_ATTRIBUTE_STATIC | METHOD_ATTRIBUTE_ABSTRACT)) != 0)
                throw new NotSupportedException("The native interface method requires a different invocation contract.");
            var result = ReadType(il2cpp_method_get_return_type(method), true, out int resultKind);
            var first = parameterCount <= 0
                ? default
                : ReadType(il2cpp_method_get_param(method, 0), false, out _);
            var second = parameterCount <= 1
                ? default
                : ReadType(il2cpp_method_get_param(method, 1), false, out _);
            var third = parameterCount <= 2
                ? default
                : ReadType(il2cpp_method_get_param(method, 2), false, out _);
            var fourth = parameterCount <= 3
                ? default
                : ReadType(il2cpp_method_get_param(method, 3), false, out _);
            return new InterfaceMethod(method, interfaceClass, valueOverride,
                result.Class, resultKind, parameterCount, first, second, third, fourth);
        }

        /// <summary>
        /// Converts one type into an InterfaceParameter and outputs its type code. Pointers, typed
        /// references, function pointers, unresolved generic parameters and byref returns are
        /// rejected. Void is accepted only as a return type, where it yields the default shape.
        /// Example: a void return gives kind 1 and Class zero, which is what InterfaceVoidContract
        /// later checks for.
        /// </summary>
        private static InterfaceParameter ReadType(nint type, bool allowVoid, out int kind)
        {
            if (type == IntPtr.Zero)
                throw new MissingMethodException("The native interface type metadata is unavailable.");
            kind = il2cpp_type_get_type(type);
            bool byReference = il2cpp_type_is_byref(type);
            if (allowVoid && byReference
                || kind is IL2CPP_TYPE_PTR or IL2CPP_TYPE_VAR or IL2CPP_TYPE_TYPEDBYREF
                    or IL2CPP_TYPE_FNPTR or IL2CPP_TYPE_MVAR)
                throw new NotSupportedException("Unresolved native generics, pointers and references require an explicit interface lifetime contract.");
            if (kind == IL2CPP_TYPE_VOID)
            {
                if (!allowVoid)
                    throw new NotSupportedException("An interface parameter cannot be void.");
                return default;
            }

            nint nativeClass = il2cpp_class_from_type(type);
            if (nativeClass == IntPtr.Zero)
                throw new MissingMethodException("The native interface type has no resolved class.");
            return new InterfaceParameter(nativeClass, il2cpp_class_is_valuetype(nativeClass), byReference);
        }
    }

    /// <summary>
    /// Constrained interface calls returning TResult, one per arity from zero to four; each fetches
    /// the contract with its own arity and hands the arguments to the matching invoke helper. In
    /// the two-argument helper, byte placeholders fill the unused positions; they are never read,
    /// because only positions below method.Count are filled.
    /// </summary>
    public static TResult ConstrainedInterfaceResult0<T, TInterface, TResult>(
        ref T location, string field)
        where TInterface : Il2CppObjectBase
    {
        var method = InterfaceResultContract<T, TInterface, TResult>(field, 0);
        return ReadOwnedNativeResult<TResult>(
            InvokeInterfaceArguments<T, TInterface, byte, byte>(ref location, 0, 0, method));
    }

    public static TResult ConstrainedInterfaceResult1<T, TInterface, T1, TResult>(
        ref T location, T1 first, string field)
        where TInterface : Il2CppObjectBase
    {
        var method = InterfaceResultContract<T, TInterface, TResult>(field, 1);
        return ReadOwnedNativeResult<TResult>(
            InvokeInterfaceArguments<T, TInterface, T1, byte>(ref location, first, 0, method));
    }

    public static TResult ConstrainedInterfaceResult2<T, TInterface, T1, T2, TResult>(
        ref T location, T1 first, T2 second, string field)
        where TInterface : Il2CppObjectBase
    {
        var method = InterfaceResultContract<T, TInterface, TResult>(field, 2);
        return ReadOwnedNativeResult<TResult>(
            InvokeInterfaceArguments<T, TInterface, T1, T2>(ref location, first, second, method));
    }

    public static TResult ConstrainedInterfaceResult3<T, TInterface, T1, T2, T3, TResult>(
        ref T location, T1 first, T2 second, T3 third, string field)
        where TInterface : Il2CppObjectBase
    {
        var method = InterfaceResultContract<T, TInterface, TResult>(field, 3);
        return ReadOwnedNativeResult<TResult>(
            InvokeInterfaceThreeArguments<T, TInterface, T1, T2, T3>(
                ref location, first, second, third, method));
    }

    public static TResult ConstrainedInterfaceResult4<T, TInterface, T1, T2, T3, T4, TResult>(
        ref T location, T1 first, T2 second, T3 third, T4 fourth, string field)
        where TInterface : Il2CppObjectBase
    {
        var method = InterfaceResultContract<T, TInterface, TResult>(field, 4);
        return ReadOwnedNativeResult<TResult>(
            InvokeInterfaceFourArguments<T, TInterface, T1, T2, T3, T4>(
                ref location, first, second, third, fourth, method));
    }

    /// <summary>
    /// Rejects void methods and any return whose native class differs from TResult's, so
    /// ReadOwnedNativeResult receives an object of the expected class.
    /// </summary>
    private static InterfaceMethod InterfaceResultContract<T, TInterface, TResult>(
        string field, int count)
        where TInterface : Il2CppObjectBase
    {
        var method = InterfaceTarget<T, TInterface>.Get(field, count);
        if (method.ReturnKind == 1 || method.ReturnClass != NativeType<TResult>.Class)
            throw new NotSupportedException("The interface result does not match its native contract.");
        return method;
    }

    /// <summary>
    /// Void entry points; they use the same arity dispatch as the result versions but convert no
    /// result.
    /// </summary>
    public static void ConstrainedInterfaceVoid0<T, TInterface>(ref T location, string field)
        where TInterface : Il2CppObjectBase
    {
        InvokeInterfaceArguments<T, TInterface, byte, byte>(
            ref location, 0, 0, InterfaceVoidContract<T, TInterface>(field, 0));
    }

    public static void ConstrainedInterfaceVoid1<T, TInterface, T1>(
        ref T location, T1 first, string field)
        where TInterface : Il2CppObjectBase
    {
        InvokeInterfaceArguments<T, TInterface, T1, byte>(
            ref location, first, 0, InterfaceVoidContract<T, TInterface>(field, 1));
    }

    public static void ConstrainedInterfaceVoid2<T, TInterface, T1, T2>(
        ref T location, T1 first, T2 second, string field)
        where TInterface : Il2CppObjectBase
    {
        InvokeInterfaceArguments<T, TInterface, T1, T2>(
            ref location, first, second, InterfaceVoidContract<T, TInterface>(field, 2));
    }

    public static void ConstrainedInterfaceVoid3<T, TInterface, T1, T2, T3>(
        ref T location, T1 first, T2 second, T3 third, string field)
        where TInterface : Il2CppObjectBase
    {
        InvokeInterfaceThreeArguments<T, TInterface, T1, T2, T3>(
            ref location, first, second, third, InterfaceVoidContract<T, TInterface>(field, 3));
    }

    public static void ConstrainedInterfaceVoid4<T, TInterface, T1, T2, T3, T4>(
        ref T location, T1 first, T2 second, T3 third, T4 fourth, string field)
        where TInterface : Il2CppObjectBase
    {
        InvokeInterfaceFourArguments<T, TInterface, T1, T2, T3, T4>(
            ref location, first, second, third, fourth,
            InterfaceVoidContract<T, TInterface>(field, 4));
    }

    /// <summary>
    /// Accepts only contracts whose return type code is void.
    /// </summary>
    private static InterfaceMethod InterfaceVoidContract<T, TInterface>(
        string field, int count)
        where TInterface : Il2CppObjectBase
    {
        var method = InterfaceTarget<T, TInterface>.Get(field, count);
        if (method.ReturnKind != 1)
            throw new NotSupportedException("The interface method does not return void.");
        return method;
    }

    /// <summary>
    /// Builds the native argument array for up to two arguments. Each argument is fixed so a CLR
    /// value can be passed by its own address, and the invoke happens inside the fixed block so
    /// those addresses stay valid. Handles taken for native arguments are released in reverse order
    /// afterwards. With no arguments a null array is passed.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeInterfaceArguments<T, TInterface, T1, T2>(
        ref T location, T1 first, T2 second, InterfaceMethod method)
        where TInterface : Il2CppObjectBase
    {
        nint firstHandle = IntPtr.Zero;
        nint secondHandle = IntPtr.Zero;
        try
        {
            fixed (byte* firstPointer = &Unsafe.As<T1, byte>(ref first))
            fixed (byte* secondPointer = &Unsafe.As<T2, byte>(ref second))
            {
                nint* arguments = stackalloc nint[2];
                if (method.Count > 0)
                    arguments[0] = InterfaceArgumentAddress(ref first, (nint)firstPointer, method.First, out firstHandle);
                if (method.Count > 1)
                    arguments[1] = InterfaceArgumentAddress(ref second, (nint)secondPointer, method.Second, out secondHandle);
                return InvokeInterfaceReceiver<T, TInterface>(
                    ref location, method, method.Count == 0 ? null : arguments);
            }
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(secondHandle);
            InteropNativeValueStorage.ReleaseArgument(firstHandle);
            GC.KeepAlive(first);
            GC.KeepAlive(second);
        }
    }

    /// <summary>
    /// Three-argument form, used only for methods with exactly three parameters, so every position
    /// in the array is filled.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeInterfaceThreeArguments<T, TInterface, T1, T2, T3>(
        ref T location, T1 first, T2 second, T3 third, InterfaceMethod method)
        where TInterface : Il2CppObjectBase
    {
        nint firstHandle = IntPtr.Zero;
        nint secondHandle = IntPtr.Zero;
        nint thirdHandle = IntPtr.Zero;
        try
        {
            fixed (byte* firstPointer = &Unsafe.As<T1, byte>(ref first))
            fixed (byte* secondPointer = &Unsafe.As<T2, byte>(ref second))
            fixed (byte* thirdPointer = &Unsafe.As<T3, byte>(ref third))
            {
                nint* arguments = stackalloc nint[3];
                arguments[0] = InterfaceArgumentAddress(ref first, (nint)firstPointer, method.First, out firstHandle);
                arguments[1] = InterfaceArgumentAddress(ref second, (nint)secondPointer, method.Second, out secondHandle);
                arguments[2] = InterfaceArgumentAddress(ref third, (nint)thirdPointer, method.Third, out thirdHandle);
                return InvokeInterfaceReceiver<T, TInterface>(ref location, method, arguments);
            }
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(thirdHandle);
            InteropNativeValueStorage.ReleaseArgument(secondHandle);
            InteropNativeValueStorage.ReleaseArgument(firstHandle);
            GC.KeepAlive(first);
            GC.KeepAlive(second);
            GC.KeepAlive(third);
        }
    }

    /// <summary>
    /// Four-argument form; like the three-argument form, it fills every position and releases the
    /// handles in reverse order.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeInterfaceFourArguments<T, TInterface, T1, T2, T3, T4>(
        ref T location, T1 first, T2 second, T3 third, T4 fourth, InterfaceMethod method)
        where TInterface : Il2CppObjectBase
    {
        nint firstHandle = IntPtr.Zero;
        nint secondHandle = IntPtr.Zero;
        nint thirdHandle = IntPtr.Zero;
        nint fourthHandle = IntPtr.Zero;
        try
        {
            fixed (byte* firstPointer = &Unsafe.As<T1, byte>(ref first))
            fixed (byte* secondPointer = &Unsafe.As<T2, byte>(ref second))
            fixed (byte* thirdPointer = &Unsafe.As<T3, byte>(ref third))
            fixed (byte* fourthPointer = &Unsafe.As<T4, byte>(ref fourth))
            {
                nint* arguments = stackalloc nint[4];
                arguments[0] = InterfaceArgumentAddress(ref first, (nint)firstPointer, method.First, out firstHandle);
                arguments[1] = InterfaceArgumentAddress(ref second, (nint)secondPointer, method.Second, out secondHandle);
                arguments[2] = InterfaceArgumentAddress(ref third, (nint)thirdPointer, method.Third, out thirdHandle);
                arguments[3] = InterfaceArgumentAddress(ref fourth, (nint)fourthPointer, method.Fourth, out fourthHandle);
                return InvokeInterfaceReceiver<T, TInterface>(ref location, method, arguments);
            }
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(fourthHandle);
            InteropNativeValueStorage.ReleaseArgument(thirdHandle);
            InteropNativeValueStorage.ReleaseArgument(secondHandle);
            InteropNativeValueStorage.ReleaseArgument(firstHandle);
            GC.KeepAlive(first);
            GC.KeepAlive(second);
            GC.KeepAlive(third);
            GC.KeepAlive(fourth);
        }
    }

    /// <summary>
    /// Produces the address that il2cpp_runtime_invoke expects for one argument, and outputs any
    /// handle the caller must release. A value parameter needs the argument's native class to equal
    /// the parameter class: a CLR value passes its fixed address, while a kind-1 wrapper is pinned
    /// and its stored value address is passed. A reference parameter needs a kind-2 argument; null
    /// passes as zero, and otherwise the object's actual class must be assignable to the parameter
    /// class.
    /// </summary>
    private static nint InterfaceArgumentAddress<T>(
        ref T value, nint clrAddress, InterfaceParameter parameter, out nint handle)
    {
        handle = IntPtr.Zero;
        // Byref parameters are refused here because value is a by-value copy, not the caller's
        // storage; ConstrainedInterfaceReference handles the single byref form that is supported.
        if (parameter.ByReference)
            throw new NotSupportedException("A native byref interface parameter requires its original storage location.");
        int argumentKind = ArgumentType<T>.Kind;
        if (parameter.Value)
        {
            if (argumentKind == 2 || NativeType<T>.Class != parameter.Class)
                throw new InvalidCastException("The interface argument does not match its native value parameter.");
            if (argumentKind == 0)
                return clrAddress;
            handle = PinValueArgument(ref value);
            return InteropNativeValueStorage.PinnedArgumentAddress(handle);
        }

        if (argumentKind != 2)
            throw new InvalidCastException("A native reference parameter requires an explicitly boxed or reference argument.");
        handle = PinReferenceArgument(value);
        nint address = PinnedReferenceArgumentAddress(handle);
        if (address != IntPtr.Zero
            && !il2cpp_class_is_assignable_from(parameter.Class,
                il2cpp_object_get_class(address)))
            throw new InvalidCastException("The interface argument does not implement its native reference parameter.");
        return address;
    }

    /// <summary>
    /// Chooses how the receiver is passed. An in-place override on a CLR value uses location's own
    /// address, and on a kind-1 wrapper uses the pinned box data, so mutations persist. Inherited
    /// implementations on values run on a boxed copy. References are pinned, checked against the
    /// interface, and dispatched to the implementation on their actual class.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeInterfaceReceiver<T, TInterface>(
        ref T location, InterfaceMethod target, nint* arguments)
        where TInterface : Il2CppObjectBase
    {
        int receiverKind = ArgumentType<T>.Kind;
        if (target.ValueOverride && receiverKind == 0)
        {
            fixed (byte* pointer = &Unsafe.As<T, byte>(ref location))
                return InvokeInterfaceMethod(target.Method, (nint)pointer, arguments);
        }

        nint receiverHandle = IntPtr.Zero;
        Il2CppObjectBase? boxedHandle = null;
        try
        {
            if (target.ValueOverride)
            {
                receiverHandle = PinValueArgument(ref location);
            }
            else if (receiverKind == 2)
            {
                receiverHandle = PinReferenceArgument(location);
            }
            else
            {
                boxedHandle = Box<T, TInterface>(location);
                if (boxedHandle is not null)
                    receiverHandle = PinArgumentObject(boxedHandle);
            }
            // A zero address here means a null reference receiver, or boxing that produced no
            // object, and it is reported as NullReferenceException.
            nint address = PinnedReferenceArgumentAddress(receiverHandle);
            if (address == IntPtr.Zero)
                throw new NullReferenceException();
            nint method = target.Method;
            if (receiverKind == 2)
            {
                if (!il2cpp_class_is_assignable_from(
                    target.InterfaceClass, il2cpp_object_get_class(address)))
                    throw new InvalidCastException("The receiver does not implement the native interface.");
                method = il2cpp_object_get_virtual_method(address, method);
                if (method == IntPtr.Zero)
                    throw new MissingMethodException("The native interface implementation is unavailable.");
            }
            // A method of a value class takes the unboxed data address as this; a method of a
            // reference class takes the object pointer.
            nint receiver = il2cpp_class_is_valuetype(
                il2cpp_method_get_class(method))
                    ? il2cpp_object_unbox(address)
                    : address;
            return InvokeInterfaceMethod(method, receiver, arguments);
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(receiverHandle);
            GC.KeepAlive(boxedHandle);
            GC.KeepAlive(location);
        }
    }

    /// <summary>
    /// Single invoke point for interface calls: it runs the method, rethrows any native exception,
    /// and wraps a non-zero result without a type check.
    /// </summary>
    private static unsafe Il2CppObjectBase? InvokeInterfaceMethod(
        nint method, nint receiver, nint* arguments)
    {
        nint exception = IntPtr.Zero;
        nint result = il2cpp_runtime_invoke(method, receiver, (void**)arguments, ref exception);
        InteropExceptionSupport.RaiseExceptionIfNecessary(exception);
        return result == IntPtr.Zero ? null : new Il2CppObjectBase(result);
    }

    /// <summary>
    /// Field handles of a native Nullable instantiation plus the class of its underlying value,
    /// used to build a nullable from a boxed underlying value.
    /// </summary>
    private readonly record struct NullableLayout(
        nint HasValueField, nint ValueField, nint ValueClass);

    /// <summary>
    /// Resolves the layout once per T; only exact constructed native nullables that are kind-1
    /// wrappers qualify.
    /// </summary>
    private static class NullableStorage<T>
    {
        internal static readonly NullableLayout Layout = Resolve();

        private static NullableLayout Resolve()
        {
            if (!NativeType<T>.IsNullable || ArgumentType<T>.Kind != 1)
                throw new NotSupportedException("Nullable unboxing requires exact constructed native nullable storage.");
            nint nativeClass = NativeType<T>.Class;
            nint hasValue = IntPtr.Zero;
            nint value = IntPtr.Zero;
            nint valueClass = IntPtr.Zero;
            nint iterator = IntPtr.Zero;
            // Walks every field of the class. Static and literal fields are skipped, and each
            // instance field must be declared on the nullable class itself and not be byref. It
            // must be either the bool hasValue or a constructed value-typed value; a duplicate or
            // any other instance field rejects the layout.
            for (nint field = il2cpp_class_get_fields(nativeClass, ref iterator);
                field != IntPtr.Zero;
                field = il2cpp_class_get_fields(nativeClass, ref iterator))
            {
                if ((il2cpp_field_get_flags(field) & (FIELD_ATTRIBUTE_STATIC | FIELD_ATTRIBUTE_LITERAL)) != 0)
                    continue;
                nint fieldType = il2cpp_field_get_type(field);
                if (il2cpp_field_get_parent(field) != nativeClass
                    || fieldType == IntPtr.Zero || il2cpp_type_is_byref(fieldType))
                    throw new NotSupportedException("The native nullable field has no exact storage contract.");
                nint fieldClass = il2cpp_class_from_type(fieldType);
                string name = il2cpp_field_get_name_(field);
                if (name == "hasValue" && hasValue == IntPtr.Zero
                    && fieldClass == NativeType<bool>.Class)
                    hasValue = field;
                else if (name == "value" && value == IntPtr.Zero
                    && fieldClass != IntPtr.Zero
                    && il2cpp_class_is_valuetype(fieldClass)
                    && (!il2cpp_class_is_generic(fieldClass)
                        || il2cpp_class_is_inflated(fieldClass)))
                {
                    value = field;
                    valueClass = fieldClass;
                }
                else
                    throw new NotSupportedException("The native nullable layout differs from its mapped fields.");
            }
            // Both fields are required; a layout missing either one throws MissingFieldException.
            if (hasValue == IntPtr.Zero || value == IntPtr.Zero)
                throw new MissingFieldException("The native nullable value/hasValue fields are unavailable.");
            return new NullableLayout(hasValue, value, valueClass);
        }
    }

    /// <summary>
    /// Performs unbox.any to a native nullable. Null becomes a fresh zeroed nullable, whose
    /// hasValue is false. An object already of the exact nullable class is copied. An object of the
    /// underlying value class is copied into a new nullable's value field and then hasValue is set
    /// to 1; any other class throws InvalidCastException.
    /// </summary>
    private static unsafe T UnboxNativeNullable<T>(object? value)
    {
        var layout = NullableStorage<T>.Layout;
        if (value is null)
        {
            T empty = default!;
            InitializeDefault(ref empty);
            return empty;
        }

        var instance = GetNativeObject(value);
        nint source = IntPtr.Zero;
        nint storageHandle = IntPtr.Zero;
        T? storage = default;
        try
        {
            // An existing nullable box is copied, so the result does not share storage with value.
            if (instance.ObjectClass == NativeType<T>.Class)
                return NativeValueCopy<T>.Copy(PointerToValueGeneric<T>(instance.Pointer, false, true)!);
            if (instance.ObjectClass != layout.ValueClass)
                throw new InvalidCastException("The boxed object does not match the nullable underlying value type.");
            source = PinArgumentObject(instance);
            // storage starts null, so PinValueArgument fills it with a new zeroed native nullable
            // and pins it; the writes below go into that object, which is then returned.
            storageHandle = PinValueArgument(ref storage);
            nint nullable = PinnedReferenceArgumentAddress(storageHandle);
            nint valueAddress = il2cpp_object_unbox(PinnedReferenceArgumentAddress(source));
            il2cpp_field_set_value(nullable, layout.ValueField, valueAddress.ToPointer());
            // The flag is written from a one-byte local because hasValue is checked to map to the
            // native bool class.
            byte hasValue = 1;
            il2cpp_field_set_value(nullable, layout.HasValueField, &hasValue);
            return storage!;
        }
        finally
        {
            InteropNativeValueStorage.ReleaseArgument(storageHandle);
            InteropNativeValueStorage.ReleaseArgument(source);
            GC.KeepAlive(instance);
            GC.KeepAlive(storage);
        }
    }

    /// <summary>
    /// Constrained interface call with one byref argument and no result, on a native value receiver
    /// whose implementation is declared by T itself. A scope sized for two locations resolves
    /// native addresses for the receiver and the argument. It uses StorageAddress for a value-typed
    /// parameter and ReferenceAddress for a reference one, and is disposed when the method returns.
    /// </summary>
    public static unsafe void ConstrainedInterfaceReference<T, TInterface, TArgument>(
        InteropReferenceLocation receiver, InteropReferenceLocation argument, string field)
        where TInterface : Il2CppObjectBase
    {
        var contract = InterfaceTarget<T, TInterface>.Get(field, 1);
        if (!NativeType<T>.IsNativeValue || !contract.ValueOverride || contract.ReturnKind != 1
            || !contract.First.ByReference || contract.First.Class != NativeType<TArgument>.Class)
            throw new NotSupportedException("The interface call requires an exact native value receiver and byref argument.");

        using var arena = new InteropNativeReferenceScope(2);
        try
        {
            nint objectAddress = arena.StorageAddress(receiver, NativeType<T>.Class, true);
            nint requestAddress = contract.First.Value
                ? arena.StorageAddress(argument, contract.First.Class, true)
                : arena.ReferenceAddress(argument, contract.First.Class, true);
            nint* arguments = stackalloc nint[1];
            arguments[0] = requestAddress;
            nint exception = IntPtr.Zero;
            il2cpp_runtime_invoke(contract.Method, objectAddress, (void**)arguments, ref exception);
            InteropExceptionSupport.RaiseExceptionIfNecessary(exception);
        }
        finally
        {
            GC.KeepAlive(receiver);
            GC.KeepAlive(argument);
        }
    }

    /// <summary>
    /// Resolved constrained value call: the concrete method, the return class (zero for void) and
    /// the return type code.
    /// </summary>
    private readonly record struct ConstrainedValueMethod(
        nint Method, nint ReturnClass, int ReturnKind);

    /// <summary>
    /// Caches, per T, TInterface and slot name, the parameterless implementation that a value type
    /// provides for an interface method.
    /// </summary>
    private static class ConstrainedValueTarget<T, TInterface>
        where TInterface : Il2CppObjectBase
    {
        private static readonly ConcurrentDictionary<string, ConstrainedValueMethod> methods =
            new(StringComparer.Ordinal);

        internal static ConstrainedValueMethod Get(string field)
        {
            ArgumentException.ThrowIfNullOrEmpty(field);
            return methods.GetOrAdd(field, Resolve);
        }

        /// <summary>
        /// Requires T to be a native value (kind 0 or 1) implementing the exact interface
        /// TInterface. The slot must be a virtual, non-static, non-generic, parameterless method
        /// declared on that interface. The concrete method is found by dispatching the slot on a
        /// default instance; it must be declared on T's own class, be concrete, and have the same
        /// return class and code as the slot.
        /// </summary>
        private static ConstrainedValueMethod Resolve(string field)
        {
            var nativeClass = NativeType<T>.Class;
            var interfaceClass = NativeType<TInterface>.Class;
            if (!NativeType<T>.IsNativeValue
                || ArgumentType<T>.Kind is not (0 or 1)
                || (il2cpp_class_get_flags(interfaceClass) & TYPE_ATTRIBUTE_INTERFACE) == 0
                || !il2cpp_class_is_assignable_from(interfaceClass, nativeClass))
                throw new NotSupportedException("The constrained receiver must implement the exact native interface as a value type.");
            nint result = InteropNativeReferenceCall.ReadMetadataPointer(typeof(TInterface), field);
            uint flags = 0;
            // The mask test checks both bits at once. Example: flags 0x40 pass, 0x50 fail because
            // the static bit is set, and 0 fails because the method is not virtual.
            if (il2cpp_method_get_class(result) != interfaceClass
                || il2cpp_method_get_param_count(result) != 0
                || il2cpp_method_is_generic(result)
                || (il2cpp_method_get_flags(result, ref flags)
                    & (METHOD_ATTRIBUTE_STATIC | METHOD_ATTRIBUTE_VIRTUAL))
                    != METHOD_ATTRIBUTE_VIRTUAL)
                throw new MissingMethodException("The mapped constrained slot is not a parameterless native interface method.");
            nint returnClass = ValidateResult(il2cpp_method_get_return_type(result), out int returnKind);
            var instance = il2cpp_object_new(nativeClass);
            if (instance == IntPtr.Zero)
                throw new OutOfMemoryException();
            var receiver = new Il2CppObjectBase(instance);
            nint handle = IntPtr.Zero;
            try
            {
                handle = PinArgumentObject(receiver);
                nint address = il2cpp_gchandle_get_target(handle);
                if (address == IntPtr.Zero)
                    throw new InvalidOperationException("The dispatch receiver is unavailable.");
                nint method = il2cpp_object_get_virtual_method(address, result);
                if (method == IntPtr.Zero
                    || il2cpp_method_get_class(method) != nativeClass
                    || il2cpp_method_is_generic(method)
                    || il2cpp_method_get_param_count(method) != 0
                    || (il2cpp_method_get_flags(method, ref flags)
                        & (METHOD_ATTRIBUTE_STATIC | METHOD_ATTRIBUTE_ABSTRACT)) != 0)
                    throw new MissingMethodException("The interface slot has no concrete implementation on the native value type.");
                nint concreteReturn = ValidateResult(
                    il2cpp_method_get_return_type(method), out int concreteKind);
                if (concreteReturn != returnClass || concreteKind != returnKind)
                    throw new MissingMethodException("The native interface implementation has a different return contract.");
                return new ConstrainedValueMethod(method, returnClass, returnKind);
            }
            finally
            {
                InteropNativeValueStorage.ReleaseArgument(handle);
                GC.KeepAlive(receiver);
            }
        }

        /// <summary>
        /// Returns the return class and outputs the type code. Byref, pointer, typed-reference and
        /// function-pointer returns are refused. Void gives class zero and code 1, and any other
        /// type must resolve to a class.
        /// </summary>
        private static nint ValidateResult(nint type, out int kind)
        {
            if (type == IntPtr.Zero)
                throw new MissingMethodException("The constrained return metadata is unavailable.");
            kind = il2cpp_type_get_type(type);
            if (il2cpp_type_is_byref(type)
                || kind is IL2CPP_TYPE_PTR or IL2CPP_TYPE_TYPEDBYREF or IL2CPP_TYPE_FNPTR)
                throw new NotSupportedException("A constrained pointer or reference result cannot escape its receiver.");
            nint returnClass = kind == IL2CPP_TYPE_VOID
                ? IntPtr.Zero
                : il2cpp_class_from_type(type);
            if (kind != IL2CPP_TYPE_VOID && returnClass == IntPtr.Zero)
                throw new MissingMethodException("The constrained return class is unavailable.");
            return returnClass;
        }
    }

    /// <summary>
    /// Builds, once per T, a delegate to InteropNativeValueStorage.Copy closed over T, so the
    /// reflection work happens only in the static initializer.
    /// </summary>
    private static class NativeValueCopy<T>
    {
        internal static readonly Func<T, T> Copy = (Func<T, T>)typeof(InteropNativeValueStorage)
            .GetMethod(nameof(InteropNativeValueStorage.Copy))!
            .MakeGenericMethod(typeof(T))
            .CreateDelegate(typeof(Func<T, T>));
    }

    /// <summary>
    /// True only for kind-1 wrappers, the one case where copies of a value would otherwise share a
    /// single boxed native object.
    /// </summary>
    private static class GenericValueCopy<T>
    {
        internal static readonly bool Required = !typeof(T).IsValueType
            && typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T))
            && ArgumentType<T>.Kind == 1;
    }

    /// <summary>
    /// Converts a raw native result pointer to T. Non-null reference objects are wrapped directly.
    /// Null and boxed values go through ReadOwnedNativeResult, where the nullable, null and class
    /// checks apply.
    /// </summary>
    public static T ReadNativeResult<T>(nint pointer)
    {
        if (pointer != IntPtr.Zero && !il2cpp_class_is_valuetype(il2cpp_object_get_class(pointer)))
            return PointerToValueGeneric<T>(pointer, false, true)!;
        var owner = pointer == IntPtr.Zero ? null : new Il2CppObjectBase(pointer);
        return ReadOwnedNativeResult<T>(owner);
    }

    /// <summary>
    /// Converts an object returned by native code to T without an extra copy. Nullable targets
    /// accept either a boxed underlying value or null, other native value targets throw
    /// NullReferenceException on null, and everything else goes through Read and its class check.
    /// </summary>
    internal static T ReadOwnedNativeResult<T>(Il2CppObjectBase? result)
    {
        try
        {
            _ = ArgumentType<T>.Kind;
            if (NativeType<T>.IsNullable)
                return UnboxNativeNullable<T>(result);
            if (result is null && NativeType<T>.IsNativeValue)
                throw new NullReferenceException();
            return Read<T>(result, false)!;
        }
        finally
        {
            GC.KeepAlive(result);
        }
    }

    /// <summary>
    /// Same kind as ValueBufferType, except that a kind-1 native value whose class holds references
    /// is refused.
    /// </summary>
    private static class UnmanagedValueBufferType<T>
    {
        private static int Resolve()
        {
            int kind = ValueBufferType<T>.Kind;
            if (kind != 0
                && il2cpp_class_has_references(NativeType<T>.Class))
                throw new NotSupportedException("An unmanaged value buffer cannot contain native references.");
            return kind;
        }

        internal static readonly int Kind = Resolve();
    }

    /// <summary>
    /// Kind and byte size of a value buffer for T. A CLR value type without managed references gets
    /// kind 0 and its CLR size. Anything else is treated as a native value of kind 1 and sized by
    /// NativeValueSize, which throws for references. Example: int gives kind 0 and size 4.
    /// </summary>
    private static class ValueBufferType<T>
    {
        internal static readonly int Kind;
        internal static readonly int Size;

        static ValueBufferType()
        {
            if (typeof(T).IsValueType)
            {
                if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                    throw new NotSupportedException(
                        "A CLR value buffer cannot contain managed references.");
                Kind = 0;
                Size = Unsafe.SizeOf<T>();
                return;
            }

            Size = NativeValueSize<T>();
            Kind = 1;
        }
    }

    /// <summary>
    /// Number of bytes T occupies in native memory. Types that are not wrappers use their CLR size,
    /// which for string is the pointer size. Native value wrappers use the native payload size, and
    /// other wrappers take one object pointer. Example: in a 64-bit process a native reference
    /// wrapper gives 8.
    /// </summary>
    private static class TypeSize<T>
    {
        private static int Resolve()
        {
            if (!typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T)))
                return Unsafe.SizeOf<T>();
            return ArgumentKind<T>() == 1
                ? NativeValueSize<T>()
                : IntPtr.Size;
        }

        internal static readonly int Value = Resolve();
    }

    public static int SizeOf<T>()
    {
        return TypeSize<T>.Value;
    }

    public static int NativeValueSize<T>()
    {
        return NativeValueTypeSize<T>.Value;
    }

    /// <summary>
    /// Unboxed size reported by il2cpp_class_value_size, with the alignment output ignored.
    /// Reference kinds are refused, and a size of zero or less is treated as having no valid
    /// payload.
    /// </summary>
    private static class NativeValueTypeSize<T>
    {
        private static int Resolve()
        {
            if (ArgumentKind<T>() == 2)
                throw new NotSupportedException(
                    "A native payload size requires a value type: " + typeof(T).FullName + ".");
            uint alignment = 0;
            int size = il2cpp_class_value_size(NativeType<T>.Class, ref alignment);
            if (size <= 0)
                throw new NotSupportedException(
                    "The native value has no valid payload size: " + typeof(T).FullName + ".");
            return size;
        }

        internal static readonly int Value = Resolve();
    }

    /// <summary>
    /// Per-T native class pointer, plus whether that class is a value type and whether it is
    /// System.Nullable`1 from corlib. Resolve accepts only CLR value types, string and
    /// Il2CppObjectBase wrappers, and never a CLR Nullable&lt;T&gt;.
    /// </summary>
    private static class NativeType<T>
    {
        private static nint Resolve()
        {
            var type = typeof(T);
            if (Nullable.GetUnderlyingType(type) is not null
                || !type.IsValueType
                    && type != typeof(string)
                    && !typeof(Il2CppObjectBase).IsAssignableFrom(type))
                throw new NotSupportedException(
                    "No native representation is defined for " + type.FullName + ".");
            nint nativeClass = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (nativeClass == IntPtr.Zero)
                throw new NotSupportedException("No native class is available for " + type.FullName + ".");
            // A CLR value type is passed to native code as its raw bytes, so it must match the
            // native class: both sides value types, no references on either side, a primitive,
            // enum, sequential or explicit layout, and equal sizes. Example: a 12-byte CLR struct
            // mapped to a native class with value size 16 is refused.
            if (type.IsValueType)
            {
                uint alignment = 0;
                if (RuntimeHelpers.IsReferenceOrContainsReferences<T>()
                    || !il2cpp_class_is_valuetype(nativeClass)
                    || il2cpp_class_has_references(nativeClass)
                    || (!type.IsPrimitive && !type.IsEnum
                        && !type.IsLayoutSequential && !type.IsExplicitLayout)
                    || il2cpp_class_value_size(nativeClass, ref alignment) != Unsafe.SizeOf<T>())
                    throw new NotSupportedException(
                        "The CLR and native value layouts do not match for " + type.FullName + ".");
            }
            return nativeClass;
        }

        internal static readonly nint Class = Resolve();
        internal static readonly bool IsNativeValue = il2cpp_class_is_valuetype(Class);
        /// <summary>
        /// A nullable is recognized by image, namespace and name, so every constructed
        /// System.Nullable`1 from corlib matches.
        /// </summary>
        internal static readonly bool IsNullable = IsNativeValue
            && il2cpp_class_get_image(Class) == il2cpp_get_corlib()
            && il2cpp_class_get_name_(Class) == "Nullable`1"
            && il2cpp_class_get_namespace_(Class) == "System";
    }
}
