/*
 * Performs Interlocked.Exchange and Interlocked.CompareExchange on a native object-reference slot
 * by invoking the IL2CPP corlib Interlocked overloads for Object through il2cpp_runtime_invoke.
 * The native method handle comes from a generated static field named by the caller. ValidateMethod
 * checks its exact signature once per handle and records whether it is the compare-exchange form.
 * Invoke then checks the operands, passes the slot address as the by-ref first argument and wraps
 * the previous reference returned by the native call.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Exchanges an interior native reference slot as one atomic GC value.
/// </summary>
public static class InteropNativeReferenceAtomic
{
    /// <summary>
    /// Returns the slot's previous reference; the slot receives value only when that previous
    /// reference equals comparand.
    /// </summary>
    public static T CompareExchange<T>(
        InteropReferenceLocation location,
        T? value,
        T? comparand,
        Type methodOwner,
        string methodPointerName)
        where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase =>
        Invoke(location, value, comparand, methodOwner, methodPointerName, compareExchange: true);

    /// <summary>
    /// Stores value unconditionally and returns the slot's previous reference; the comparand is
    /// passed as default and never pinned.
    /// </summary>
    public static T Exchange<T>(
        InteropReferenceLocation location,
        T value,
        Type methodOwner,
        string methodPointerName)
        where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase =>
        Invoke<T>(location, value, default, methodOwner, methodPointerName, compareExchange: false);

    private static unsafe T? Invoke<T>(
        InteropReferenceLocation location,
        T? value,
        T? comparand,
        Type methodOwner,
        string methodPointerName,
        bool compareExchange)
        where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        IntPtr method = InteropNativeReferenceCall.ReadMetadataPointer(
            methodOwner,
            methodPointerName);
        // The cached flag records whether the handle is the CompareExchange overload, so passing
        // an Exchange handle to CompareExchange, or the reverse, throws.
        if (methods.GetOrAdd(method, ValidateMethod) != compareExchange)
        {
            throw new MissingMethodException("The native atomic method differs from the requested operation.");
        }

        InteropGenericValueSupport.RequireNativeType<T>();
        IntPtr slotClass = Il2CppClassPointerStore<T>.NativeClassPtr;
        using var scope = new InteropNativeReferenceScope(compareExchange ? 3 : 2);
        try
        {
            // The slot address fills the by-ref first parameter, so the native call updates the
            // slot in place.
            IntPtr slot = scope.ReferenceAddress(location, slotClass, writable: true);
            void** arguments = stackalloc void*[3];
            arguments[0] = (void*)slot;
            arguments[1] = (void*)PinValue(scope, value, slotClass);
            arguments[2] = compareExchange ? (void*)PinValue(scope, comparand, slotClass) : null;

            IntPtr exception = IntPtr.Zero;
            // The Interlocked overloads are static, so no instance is passed.
            IntPtr result = IL2CPP.il2cpp_runtime_invoke(method, IntPtr.Zero, arguments, ref exception);
            InteropExceptionSupport.RaiseExceptionIfNecessary(exception);

            // A zero result means the slot held null before the call.
            if (result == IntPtr.Zero)
            {
                return null;
            }

            // Preserve the caller's exact wrapper for reference-equal success,
            // while still publishing the preserved native identity on failure.
            return compareExchange && result == (IntPtr)arguments[2]
                ? comparand
                : InteropNativeReferenceIdentity.WrapReturned<T>(result);
        }
        finally
        {
            GC.KeepAlive(location);
            GC.KeepAlive(value);
            GC.KeepAlive(comparand);
            GC.KeepAlive(methodOwner);
        }
    }

    /// <summary>
    /// Null operands become zero pointers without a type check; others must be assignable to the
    /// slot's class, and their native address is returned.
    /// </summary>
    private static IntPtr PinValue(
        InteropNativeReferenceScope scope,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? value,
        IntPtr elementClass)
    {
        if (value == null)
        {
            return IntPtr.Zero;
        }

        IntPtr address = scope.Pin(value);
        if (!IL2CPP.il2cpp_class_is_assignable_from(elementClass, IL2CPP.il2cpp_object_get_class(address)))
        {
            throw new InvalidCastException("The atomic operand is not assignable to the native slot type.");
        }

        return address;
    }

    /// <summary>
    /// Accepts only a nongeneric public static method named Exchange or CompareExchange, declared
    /// on corlib's System.Threading.Interlocked and returning System.Object by value. Any other
    /// method throws, and GetOrAdd stores nothing when its factory throws, so a rejected handle is
    /// checked again on each call.
    /// </summary>
    private static bool ValidateMethod(IntPtr method)
    {
        if (method == IntPtr.Zero)
        {
            throw new MissingMethodException("The native atomic method metadata is missing.");
        }

        IntPtr ownerClass = IL2CPP.il2cpp_method_get_class(method);
        IntPtr returnType = IL2CPP.il2cpp_method_get_return_type(method);
        if (ownerClass == IntPtr.Zero || returnType == IntPtr.Zero)
        {
            throw new MissingMethodException("The native atomic method metadata is incomplete.");
        }

        string name = IL2CPP.il2cpp_method_get_name_(method);
        bool compareExchange = name == "CompareExchange";
        uint expectedCount = compareExchange ? 3u : 2u;
        uint flags = 0;
        IntPtr core = IL2CPP.il2cpp_get_corlib();
        if (core == IntPtr.Zero)
        {
            throw new MissingMethodException("The native core library is unavailable.");
        }

        IntPtr returnClass = IL2CPP.il2cpp_class_from_type(returnType);
        if ((!compareExchange && name != "Exchange") ||
            IL2CPP.il2cpp_method_is_generic(method) ||
            (IL2CPP.il2cpp_method_get_flags(method, ref flags) &
                (uint)(MethodAttributes.Static | MethodAttributes.MemberAccessMask)) !=
                (uint)(MethodAttributes.Static | MethodAttributes.Public) ||
            IL2CPP.il2cpp_method_get_param_count(method) != expectedCount ||
            ownerClass != IL2CPP.il2cpp_class_from_name(core, "System.Threading", "Interlocked") ||
            IL2CPP.il2cpp_type_is_byref(returnType) ||
            returnClass == IntPtr.Zero ||
            IL2CPP.il2cpp_class_is_valuetype(returnClass) ||
            returnClass != IL2CPP.il2cpp_class_from_name(core, "System", "Object"))
        {
            throw new MissingMethodException("An exact nongeneric native Interlocked object overload is required.");
        }

        // Every parameter must be of class Object, and only the first, the slot, is by-ref; for
        // CompareExchange that is ref Object, Object, Object.
        for (uint i = 0; i < expectedCount; i++)
        {
            IntPtr parameter = IL2CPP.il2cpp_method_get_param(method, i);
            if (parameter == IntPtr.Zero ||
                IL2CPP.il2cpp_type_is_byref(parameter) != (i == 0) ||
                IL2CPP.il2cpp_class_from_type(parameter) != returnClass)
            {
                throw new MissingMethodException("The native atomic reference signature differs from the generated contract.");
            }
        }

        return compareExchange;
    }

    /// <summary>
    /// Maps each validated method handle to its CompareExchange flag. Under concurrency GetOrAdd
    /// may run ValidateMethod more than once for a handle, which only repeats the same checks.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, bool> methods = new();
}
