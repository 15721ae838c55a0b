/*
 * Turns native IL2CPP System.Exception objects into managed exceptions for generated wrappers, and
 * matches catch clauses against native exception types. Raise sites and out parameters wrap a
 * native object in NativeException, which keeps the exact wrapper it was built from. Catch clauses
 * call TryMatchNativeException first, then hand its rejection to GetNativeException or
 * GetNativeFilterException, which rethrow it before resolving anything. A plain Il2CppException
 * only has a native identity if the runtime offers a matching accessor, which is found by
 * reflection once and cached. Failures while cleaning up native arguments are collected, then
 * either thrown or attached to the exception already in flight.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

/// <summary>Carries exact native System.Exception identity through generated wrappers.</summary>
public static class InteropExceptionSupport
{
    /// <summary>Throws a non-null return slot produced by an injected raise site as a managed wrapper of the native System.Exception object.</summary>
    public static void RaiseExceptionIfNecessary(IntPtr returnedException)
    {
        // A non-zero slot is the native exception object itself, so it is wrapped directly and its
        // identity is kept.
        if (returnedException != IntPtr.Zero) throw new NativeException(new Il2CppObjectBase(returnedException));
    }

    /// <summary>Wraps a native Exception result returned through an out parameter.</summary>
    public static Exception? WrapNativeException(Il2CppObjectBase? exception) => exception == null ? null : new NativeException(exception);

    /// <summary>Collects a failure from deterministic native-argument cleanup without losing the primary failure.</summary>
    public static void CollectNativeCleanupFailure(Exception error, ref Exception? failure) =>
        failure = failure == null ? error : new AggregateException("Native argument cleanup failed.", failure, error);

    /// <summary>Completes unwinding without replacing an in-flight exception or losing cleanup evidence.</summary>
    public static void FinishNativeCleanup(Exception? primary, Exception? failure, string method)
    {
        // With no cleanup failure there is nothing to add, and any primary exception keeps
        // unwinding unchanged.
        if (failure == null) return;
        // With nothing in flight, the cleanup failure is rethrown with its stack trace kept; this
        // call does not return, so primary is non-null below.
        if (primary == null) ExceptionDispatchInfo.Throw(failure);
        // Anything thrown while writing to Data is swallowed so it cannot replace the primary
        // exception; the failure is still logged below.
        try
        {
            // A second cleanup failure on the same primary is merged with the first, so Data ends
            // up holding AggregateException(first, second).
            var existing = primary.Data["Dortelio.NativeArgumentCleanupFailure"] as Exception;
            primary.Data["Dortelio.NativeArgumentCleanupFailure"] = existing == null ? failure : new AggregateException("Native argument cleanup failed.", existing, failure);
        }
        catch { }
        // Logged whether or not the failure could be attached to Data.
        InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Error, "Native argument cleanup failed while unwinding " + method + ".", failure);
    }

    /// <summary>Wraps a native Exception thrown by a call through a nullable object reference.</summary>
    public static Exception? WrapNativeExceptionObject<TException>(Il2CppObjectBase? exception) where TException : Il2CppObjectBase
    {
        if (exception == null) return null;
        // The finally block keeps the wrapper reachable until the native class checks that use its
        // pointer have finished.
        try
        {
            var nativeType = Il2CppClassPointerStore<TException>.NativeClassPtr;
            if (nativeType == IntPtr.Zero)
                throw new NotSupportedException("The native System.Exception class is unavailable.");
            // Passes when the object's runtime class is TException's class or derives from it.
            if (!IL2CPP.il2cpp_class_is_assignable_from(nativeType, exception.ObjectClass))
                throw new NotSupportedException("The thrown native object is not a System.Exception.");
            return new NativeException(exception);
        }
        finally { GC.KeepAlive(exception); }
    }

    /// <summary>Classifies a managed Il2CppException clause against the native exception type without peeling its cause chain.</summary>
    public static bool TryMatchNativeException<T>(object? exception, out Exception? rejection) where T : Il2CppObjectBase
    {
        rejection = null;
        // A non-Il2CppException simply does not match and sets no rejection.
        if (exception is not Il2CppException native) return false;
        try
        {
            var actual = GetRetainedNativeException(native);
            // Returning true with a rejection enters the clause, so GetNativeException rethrows
            // the reason instead of skipping the catch without a word.
            if (actual == null)
            {
                rejection = new NotSupportedException("The Il2CppException has no supported retained native identity. Native catch matching requires a runtime with the native identity contract or wrappers generated with InteropExceptionSupport.RaiseExceptionIfNecessary.", native);
                return true;
            }
            var expected = Il2CppClassPointerStore<T>.NativeClassPtr;
            if (expected == IntPtr.Zero)
                throw new NotSupportedException("The native catch type has no IL2CPP class: " + typeof(T).FullName);
            // True when the caught object's class is T's native class or a subclass of it.
            return IL2CPP.il2cpp_class_is_assignable_from(expected, actual.ObjectClass);
        }
        catch (Exception error)
        {
            // Any failure while matching is reported through the clause together with the original
            // exception, in the same way as a missing identity.
            rejection = new InvalidOperationException("Cannot match the native exception against " + typeof(T).FullName + ".", new AggregateException(native, error));
            return true;
        }
        finally { GC.KeepAlive(native); }
    }

    /// <summary>Resolves a matched catch value without requiring runtime-internal cause-chain helpers.</summary>
    public static T GetNativeException<T>(object? exception, Exception? rejection) where T : Il2CppObjectBase
    {
        if (rejection != null) ExceptionDispatchInfo.Throw(rejection);
        try
        {
            var native = GetRetainedNativeException(exception) ?? throw new NotSupportedException("The caught exception has no retained native identity.", exception as Exception);
            // Reuses the retained wrapper if it already is a T; otherwise Cast gives a T view of
            // the same native object.
            return native as T ?? native.Cast<T>();
        }
        finally { GC.KeepAlive(exception); }
    }

    /// <summary>Resolves an IL2CPP filter value while retaining the original catchable exception.</summary>
    public static T GetNativeFilterException<T>(object? exception, Exception? rejection, T? filterValue) where T : Il2CppObjectBase
    {
        if (rejection != null) ExceptionDispatchInfo.Throw(rejection);
        try
        {
            var native = GetRetainedNativeException(exception) ?? throw new NotSupportedException("The caught exception has no retained native identity.", exception as Exception);
            // The filter value counts only if it is the same native object, compared by pointer;
            // null or any other object is rejected.
            if (filterValue == null || filterValue.Pointer != native.Pointer)
                throw new InvalidOperationException("The filter value does not retain the original native exception.");
            return filterValue;
        }
        finally { GC.KeepAlive(exception); GC.KeepAlive(filterValue); }
    }

    private static Il2CppObjectBase? GetRetainedNativeException(object? exception)
    {
        if (exception is NativeException retained) return retained.NativeObject;
        // Plain Il2CppException instances depend on the runtime accessor; when it could not be
        // bound, they have no identity.
        return exception is Il2CppException native ? RuntimeNativeException.Value?.Invoke(native) : null;
    }

    private static Func<Il2CppException, Il2CppObjectBase>? BindRuntimeNativeException()
    {
        var type = typeof(Il2CppException);
        var version = type.GetField("NativeIdentityVersion", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        // Binds only when Il2CppException declares a public const int NativeIdentityVersion equal
        // to 1; if it is absent, has another type or holds another value, no accessor is bound.
        if (version == null || !version.IsLiteral || version.FieldType != typeof(int) || version.GetRawConstantValue() is not int identityVersion || identityVersion != 1) return null;
        var method = type.GetMethod(
            "GetNativeExceptionObject",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly,
            null,
            Type.EmptyTypes,
            null);
        // The method must take no parameters, be declared on Il2CppException itself, be
        // non-virtual and non-generic, and return Il2CppObjectBase.
        if (method == null || method.DeclaringType != type || method.IsVirtual || method.IsGenericMethod || method.ReturnType != typeof(Il2CppObjectBase)) return null;
        // Creates an open instance delegate: the exception is passed as its only argument.
        return method.CreateDelegate<Func<Il2CppException, Il2CppObjectBase>>();
    }

    /// <summary>
    /// Binding runs on first use, and its result is cached, including a null one.
    /// </summary>
    private static readonly Lazy<Func<Il2CppException, Il2CppObjectBase>?> RuntimeNativeException = new(BindRuntimeNativeException);

    /// <summary>Managed Il2CppException that retains its native System.Exception object.</summary>
    public sealed class NativeException : Il2CppException
    {
        /// <summary>
        /// The base class gets the same pointer, so Il2CppException and NativeObject refer to one
        /// native object.
        /// </summary>
        internal NativeException(Il2CppObjectBase exception) : base(exception.Pointer) { NativeObject = exception; }
        public Il2CppObjectBase NativeObject { get; }
    }
}
