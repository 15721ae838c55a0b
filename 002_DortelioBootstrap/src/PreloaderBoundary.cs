using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Dortelio.Bootstrap;

/// <summary>
/// The bootstrap's reflection boundary over Dortelio.Preloader's PreloaderServices. The bootstrap
/// keeps no compile-time reference to the preloader, so every call is bound by name on the shared
/// instance, the same one the compatibility chainloader takes.
/// </summary>
internal sealed class PreloaderBoundary
{
    /// <summary>
    /// Shape of PreloaderServices.PrepareRuntimeInvokeHook: the detour is returned, the trampoline
    /// and the activation come back through the out parameters.
    /// </summary>
    internal delegate IDisposable RuntimeInvokeHookPreparation(IntPtr original, Delegate callback, out Delegate trampoline, out Action apply);

    private readonly object _services;
    private readonly Type _servicesType;

    /// <summary>
    /// A missing assembly, type or GetSharedInstance throws here, so the phase that first needs
    /// the services fails with that reason.
    /// </summary>
    internal PreloaderBoundary(Func<string, string, Type> loadRequiredType)
    {
        if (loadRequiredType is null) throw new ArgumentNullException(nameof(loadRequiredType));
        _servicesType = loadRequiredType("Dortelio.Preloader", "Dortelio.Preloader.PreloaderServices");
        MethodInfo getSharedInstance = _servicesType.GetMethod("GetSharedInstance", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)
            ?? throw new MissingMethodException(_servicesType.FullName, "GetSharedInstance");
        _services = Invoke(getSharedInstance, null, null)
            ?? throw new InvalidOperationException("Dortelio preloader services returned no shared instance.");
        // Null when the services offer no hook preparation; the chainloader adapter checks this.
        MethodInfo? prepare = _servicesType.GetMethod("PrepareRuntimeInvokeHook", BindingFlags.Public | BindingFlags.Instance);
        PrepareRuntimeInvokeHook = prepare is null
            ? null
            : (RuntimeInvokeHookPreparation?)Delegate.CreateDelegate(typeof(RuntimeInvokeHookPreparation), _services, prepare, throwOnBindFailure: false);
    }

    internal RuntimeInvokeHookPreparation? PrepareRuntimeInvokeHook { get; }

    internal object AttachPreloaderLogging() => Call("AttachPreloaderLogging")!;

    internal string GetInteropAssemblyPath() => Convert.ToString(GetProperty("InteropAssemblyPath")) ?? "";

    internal string GetGameAssemblyPath() => Convert.ToString(GetProperty("GameAssemblyPath")) ?? "";

    internal void InstallGameAssemblyResolver() => Call("InstallGameAssemblyResolver");

    internal void InitializeInterop() => Call("InitializeInterop");

    internal void RunAssemblyPatchers() => Call("RunAssemblyPatchers");

    internal void RunCompatibilityAssemblyPatchers() => Call("RunCompatibilityAssemblyPatchers");

    internal void PreloadInteropAssemblies() => Call("PreloadInteropAssemblies");

    internal void AbortPreloaderLogging(Exception error) => Call("AbortPreloaderLogging", error);

    internal void StartRuntimeLogging() => Call("StartRuntimeLogging");

    internal void PrepareCompatibilityLogging() => Call("PrepareCompatibilityLogging");

    internal void AttachNativeRuntimeLogging() => Call("AttachNativeRuntimeLogging");

    internal bool CanUseCompatibilityRuntimeInvoke(IntPtr original) => (bool)Call("CanUseCompatibilityRuntimeInvoke", original)!;

    /// <summary>
    /// Raw JSON, embedded unquoted by the state writers; "null" when the services give none.
    /// </summary>
    internal string CreateStateJson() => Convert.ToString(Call("CreateStateJson")) ?? "null";

    internal string CreateLoggingStateJson() => Convert.ToString(Call("CreateLoggingStateJson")) ?? "null";

    private object? GetProperty(string name)
    {
        PropertyInfo property = _servicesType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new MissingMemberException(_servicesType.FullName, name);
        return property.GetValue(_services);
    }

    /// <summary>
    /// Binds the public instance method whose parameters take the given arguments. A missing
    /// method throws MissingMethodException; an exception from the method comes out as itself.
    /// </summary>
    private object? Call(string name, params object[] arguments)
    {
        Type[] parameterTypes = arguments.Select(argument => argument.GetType()).ToArray();
        MethodInfo method = _servicesType.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, parameterTypes, null)
            ?? throw new MissingMethodException(_servicesType.FullName, name);
        return Invoke(method, _services, arguments);
    }

    private static object? Invoke(MethodInfo method, object? target, object[]? arguments)
    {
        try
        {
            return method.Invoke(target, arguments);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }
}
