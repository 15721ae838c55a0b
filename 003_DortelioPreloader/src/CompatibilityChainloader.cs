/*
 * Hooks the game assembly's native il2cpp_runtime_invoke export so that BepInEx plugin loading
 * runs from inside the game's own first invocation of a method named Internal_ActiveSceneChanged.
 * Arm loads the library, finds the export, installs the detour and publishes the original
 * function, and OnInvokeMethod forwards every call to that original after possibly running the
 * chainloader. The instance shares _gate and the flags _armed, _executionClaimed and
 * _activationFailed between the arming thread and whatever game threads enter the detour, so the
 * chainloader runs at most once and never after a failed activation. The static lifecycle class
 * drives logger setup, directory creation and a guarded discover, load, finish sequence through
 * delegates.
 */
namespace Dortelio.Preloader;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Logging;
using Il2CppInterop.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

internal sealed class CompatibilityChainloader : ICompatibilityChainloader
{
    /// <summary>
    /// Cdecl signature matching il2cpp_runtime_invoke's four pointer arguments and pointer result;
    /// the detour and the stored original both use it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint RuntimeInvokeDetourDelegate(
        nint method,
        nint obj,
        nint parameters,
        nint exc);

    private static readonly ConfigEntry<bool> ConfigUnityLogging =
        ConfigFile.CoreConfig.Bind(
            "Logging",
            "UnityLogListening",
            true,
            "Enables showing unity log messages in the BepInEx logging system.");

    private static readonly ConfigEntry<bool> ConfigDiskWriteUnityLog =
        ConfigFile.CoreConfig.Bind(
            "Logging.Disk",
            "WriteUnityLog",
            false,
            "Include unity log messages in log file output.");

    private readonly IL2CPPChainloader _owner;
    private readonly PreloaderServices _services;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable by the garbage
    /// collector for as long as this object lives; a temporary delegate could be collected while
    /// the hook still calls it.
    /// </summary>
    private readonly RuntimeInvokeDetourDelegate _callback;
    /// <summary>
    /// Serialises arming against the claim in OnInvokeMethod; because Arm holds it throughout, a
    /// detoured call that needs it waits until arming has settled.
    /// </summary>
    private readonly object _gate = new();

    private IDisposable? _runtimeInvokeDetour;
    private RuntimeInvokeDetourDelegate? _originalInvoke;
    private IntPtr _gameAssemblyHandle;
    /// <summary>
    /// Set on the first Arm call whatever the outcome, so a failed attempt is never retried.
    /// </summary>
    private bool _armAttempted;
    private bool _armed;
    /// <summary>
    /// Stored as 0 or 1 in an int so Interlocked.CompareExchange and Volatile can operate on it.
    /// </summary>
    private int _executionClaimed;
    private int _activationFailed;

    private CompatibilityChainloader(IL2CPPChainloader owner)
    {
        _owner = owner;
        // Throws InvalidCastException here if the shared instance is not a PreloaderServices.
        _services = (PreloaderServices)PreloaderServices.GetSharedInstance();
        _callback = OnInvokeMethod;
    }

    internal static ICompatibilityChainloader Create(
        IL2CPPChainloader owner)
        => new CompatibilityChainloader(owner);

    public void InitializeLoggers()
    {
        // Unity messages reach the disk log only when WriteUnityLog is enabled; otherwise the
        // "Unity" source is blacklisted for disk listeners.
        if (!ConfigDiskWriteUnityLog.Value)
            BepInEx.Logging.DiskLogListener.BlacklistedSources.Add("Unity");

        ChainloaderLogHelper.RewritePreloaderLogs();
    }

    public void Arm()
    {
        lock (_gate)
        {
            if (_armAttempted)
                return;

            _armAttempted = true;
            HookStatus.MarkInitializing();

            try
            {
                // TryLoad returns false for an ordinary load failure; the catch below handles it
                // throwing instead, such as for a null path.
                if (!NativeLibrary.TryLoad(
                    _services.GameAssemblyPath,
                    out _gameAssemblyHandle))
                {
                    HookStatus.MarkGameAssemblyMissing(
                        "Could not load the configured Il2Cpp game assembly. " +
                        "IL2CPP plugin loading is disabled for this run.");
                    Log(
                        LogLevel.Fatal,
                        "Could not load the configured Il2Cpp game assembly. " +
                        "IL2CPP plugin loading is disabled for this run.");
                    return;
                }
            }
            catch (Exception error)
            {
                HookStatus.MarkGameAssemblyMissing(
                    "Could not load the configured Il2Cpp game assembly.");
                Log(LogLevel.Error, error);
                return;
            }

            HookStatus.MarkGameAssemblyLoaded();

            if (!NativeLibrary.TryGetExport(
                _gameAssemblyHandle,
                "il2cpp_runtime_invoke",
                out var nativePointer))
            {
                HookStatus.MarkRuntimeInvokeMissing(
                    "Could not locate il2cpp_runtime_invoke in the Il2Cpp game " +
                    "assembly. IL2CPP plugin loading is disabled for this run.");
                Log(
                    LogLevel.Fatal,
                    "Could not locate il2cpp_runtime_invoke in the Il2Cpp game " +
                    "assembly. IL2CPP plugin loading is disabled for this run.");
                return;
            }

            HookStatus.MarkRuntimeInvokeExportFound(nativePointer);

            var activationCompleted = false;

            try
            {
                // Returns the detour handle, the delegate for the original function and a separate
                // activation action; the original is published before activation so the very first
                // detoured call already has something to forward to.
                _runtimeInvokeDetour = _services.PrepareRuntimeInvokeHook(
                    nativePointer,
                    _callback,
                    out var original,
                    out var activateHook);

                Volatile.Write(ref _originalInvoke, (RuntimeInvokeDetourDelegate)original);
                // Marks the point after which the catch no longer disposes the detour; if
                // activateHook itself throws, the detour stays in place and _activationFailed
                // makes the callback pass every call straight through.
                activationCompleted = true;

                activateHook();

                HookStatus.MarkRuntimeInvokePatched(nativePointer);
                _armed = true;
            }
            catch (Exception error)
            {
                // Volatile write so the lock-free pre-check in OnInvokeMethod sees the failure on
                // other threads.
                Volatile.Write(ref _activationFailed, 1);

                if (!activationCompleted && _runtimeInvokeDetour is not null)
                {
                    try
                    {
                        _runtimeInvokeDetour.Dispose();
                    }
                    catch (Exception disposalError)
                    {
                        Log(LogLevel.Warning, disposalError);
                    }
                }

                HookStatus.MarkRuntimeInvokePatchFailed(error);
                Log(
                    LogLevel.Fatal,
                    "Unable to patch il2cpp_runtime_invoke. IL2CPP plugin " +
                    "loading is disabled for this run.");
                Log(LogLevel.Error, error);
            }
        }
    }

    private IntPtr OnInvokeMethod(
        IntPtr method,
        IntPtr obj,
        IntPtr parameters,
        IntPtr exc)
    {
        // Non-null for any detoured call, because Arm writes it before activating the hook.
        var original = Volatile.Read(ref _originalInvoke)!;

        try
        {
            // Lock-free pre-check: once execution is claimed or activation has failed, later calls
            // skip the name lookup and go straight to the original.
            if (Volatile.Read(ref _executionClaimed) == 0
                && Volatile.Read(ref _activationFailed) == 0
                && method != IntPtr.Zero)
            {
                var methodName = Marshal.PtrToStringAnsi(
                    IL2CPP.il2cpp_method_get_name(method));

                var shouldExecute = false;
                // The compare-exchange under the lock makes the claim atomic: if two threads
                // arrive together, the first swaps 0 to 1 and gets 0 back, so it executes, while
                // the second gets 1 back and only forwards.
                if (methodName == "Internal_ActiveSceneChanged")
                {
                    lock (_gate)
                    {
                        shouldExecute = _armed
                            && _activationFailed == 0
                            && Interlocked.CompareExchange(
                                ref _executionClaimed,
                                1,
                                0) == 0;
                    }
                }

                if (shouldExecute)
                {
                    HookStatus.MarkChainloaderExecuting(methodName!);

                    // Order matters here: interop assemblies are preloaded and the IL2CPP and
                    // optional Unity log sources attached before the owner runs plugin loading.
                    _services.PreloadInteropAssemblies();

                    IL2CPPLogSource.Instance.Attach();

                    if (ConfigUnityLogging.Value)
                        Logger.Sources.Add(new IL2CPPUnityLogSource());

                    _owner.Execute();

                    HookStatus.MarkChainloaderExecuted();
                }
            }
        }
        catch (Exception error)
        {
            // Chainloader failures are reported but never stop the original call below; the claim
            // stays set, so there is no retry.
            ReportCallbackFailure(error);
        }

        try
        {
            // Runs in every case, including when the chainloader threw, so the game's own
            // invocation always goes through.
            return original(method, obj, parameters, exc);
        }
        catch (Exception error)
        {
            // The original return value unwound with the managed exception, so
            // null is the only value left we can report.
            ReportCallbackFailure(error);
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Status marking is tried first and its failure swallowed so that the BepInEx log entry is
    /// still written.
    /// </summary>
    private static void ReportCallbackFailure(Exception error)
    {
        try
        {
            HookStatus.MarkChainloaderFailed(error);
        }
        catch
        {
            // BepInEx logging is still the primary diagnostics sink.
        }

        Log(LogLevel.Error, error);
    }

    private static void Log(LogLevel level, object message)
    {
        try
        {
            Logger.Log(level, message);
        }
        catch
        {
            // Logging may not be ready early in startup.
        }
    }
}

/// <summary>
/// Owns a BepInEx console and file log setup and the plugin loading run.
/// </summary>
internal static class CompatibilityChainloaderLifecycle
{
    /// <summary>
    /// Applies the executable path first when one is given, then sets up loggers, creates the
    /// plugin and patcher directories if absent, and only then reports initialization.
    /// </summary>
    internal static void Initialize(
        string? gameExePath,
        Action initializeLoggers,
        Action markInitialized)
    {
        if (gameExePath is not null)
            Paths.SetExecutablePath(gameExePath);

        initializeLoggers();

        if (!Directory.Exists(Paths.PluginPath))
            Directory.CreateDirectory(Paths.PluginPath);

        if (!Directory.Exists(Paths.PatcherPluginPath))
            Directory.CreateDirectory(Paths.PatcherPluginPath);

        markInitialized();
        Logger.Log(LogLevel.Message, "Chainloader initialized");
    }

    internal static void InitializeLoggers(
        Func<string> consoleTitle,
        ConfigEntry<bool> diskLogging,
        ConfigEntry<LogLevel> diskLevels,
        ConfigEntry<bool> diskAppend,
        ConfigEntry<bool> diskFlush,
        ConfigEntry<int> diskFileLimit)
    {
        // A console is created only when enabled but not yet active; the type check keeps repeated
        // calls from adding a second console listener.
        if (ConsoleManager.ConsoleEnabled && !ConsoleManager.ConsoleActive)
            ConsoleManager.CreateConsole();

        if (ConsoleManager.ConsoleActive)
        {
            if (!Logger.Listeners.Any(static x => x is ConsoleLogListener))
                Logger.Listeners.Add(new ConsoleLogListener());

            ConsoleManager.SetConsoleTitle(consoleTitle());
        }

        if (diskLogging.Value)
        {
            Logger.Listeners.Add(new BepInEx.Logging.DiskLogListener(
                "LogOutput.log",
                diskLevels.Value,
                diskAppend.Value,
                diskFlush.Value,
                diskFileLimit.Value));
        }

        // The trace source is added only when it is not already listening, and the Harmony source
        // only when no source of that type is registered.
        if (!TraceLogSource.IsListening)
            Logger.Sources.Add(TraceLogSource.CreateSource());

        if (!Logger.Sources.Any(static x => x is HarmonyLogSource))
            Logger.Sources.Add(new HarmonyLogSource());
    }

    /// <summary>
    /// Runs discover, load and finished in order; any exception skips the later steps, opens the
    /// console if enabled so the error is visible, and "Chainloader startup complete" is logged
    /// either way.
    /// </summary>
    internal static void Execute(
        Func<IList<PluginInfo>> discover,
        Action<IList<PluginInfo>> load,
        Action finished)
    {
        try
        {
            var plugins = discover();
            // Pluralises the count: 1 gives "1 plugin to load", 3 gives "3 plugins to load".
            Logger.Log(LogLevel.Info, $"{plugins.Count} plugin{(plugins.Count == 1 ? "" : "s")} to load");
            load(plugins);
            finished();
        }
        catch (Exception error)
        {
            try
            {
                // Console creation is tried on its own so that a failure there cannot hide the
                // plugin-loading error logged next.
                if (ConsoleManager.ConsoleEnabled)
                    ConsoleManager.CreateConsole();
            }
            catch
            {
                // The exception below is more useful than a console-init failure.
            }

            Logger.Log(LogLevel.Error, $"Error occurred loading plugins: {error}");
        }

        Logger.Log(LogLevel.Message, "Chainloader startup complete");
    }
}
