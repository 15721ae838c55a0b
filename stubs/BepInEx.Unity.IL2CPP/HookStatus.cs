// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.HookStatus, a seam of the fork): only the members Dortelio calls.
namespace BepInEx.Unity.IL2CPP;

/// <summary>
/// Progress of the il2cpp_runtime_invoke hook and the chainloader run. Every mark updates one state and
/// hands a copy of it to the registered writers (the preloader writes it to a JSON file).
/// </summary>
public static partial class HookStatus
{
    private static readonly object Sync = new();
    private static readonly List<Action<object>> Writers = new();
    private static readonly Dictionary<string, bool> ProviderAvailability = new(StringComparer.OrdinalIgnoreCase);
    private static string _status = "startup";
    private static string _detail = "";
    private static bool _failed;
    private static bool _gameAssemblyLoaded;
    private static bool _runtimeInvokeExportFound;
    private static bool _runtimeInvokePatched;
    private static string _runtimeInvokePointer = "";
    private static bool _chainloaderExecutionStarted;
    private static bool _chainloaderExecuted;
    private static bool _hookDisposed;
    private static string _selectedProvider = "";
    private static string _detourProviderMode = "";
    private static string _lastError = "";

    /// <summary>Adds a writer and hands it the current state at once.</summary>
    public static void RegisterStateWriter(Action<object> writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        lock (Sync)
            Writers.Add(writer);
        Publish();
    }

    public static void MarkInitializing() => Update("initializing", "The IL2CPP chainloader is arming its runtime invoke hook.");

    public static void MarkGameAssemblyLoaded()
    {
        lock (Sync)
            _gameAssemblyLoaded = true;
        Update("game-assembly-loaded", "The IL2CPP game assembly is loaded.");
    }

    public static void MarkGameAssemblyMissing(string detail) => Fail("game-assembly-missing", detail, detail);

    public static void MarkRuntimeInvokeExportFound(IntPtr pointer)
    {
        lock (Sync)
        {
            _runtimeInvokeExportFound = true;
            _runtimeInvokePointer = "0x" + pointer.ToInt64().ToString("X");
        }
        Update("runtime-invoke-export-found", "il2cpp_runtime_invoke was found.");
    }

    public static void MarkRuntimeInvokeMissing(string detail) => Fail("runtime-invoke-missing", detail, detail);

    public static void MarkRuntimeInvokePatched(IntPtr pointer)
    {
        lock (Sync)
        {
            _runtimeInvokePatched = true;
            _runtimeInvokePointer = "0x" + pointer.ToInt64().ToString("X");
        }
        Update("ready", "il2cpp_runtime_invoke is patched; the chainloader runs on the first scene change.");
    }

    public static void MarkRuntimeInvokePatchFailed(Exception error) =>
        Fail("runtime-invoke-patch-failed", "il2cpp_runtime_invoke could not be patched.", error.Message);

    public static void MarkRuntimeInvokeCleanupFailed(Exception error)
    {
        lock (Sync)
        {
            _hookDisposed = true;
            _lastError = error.Message;
        }
        Update("warning", "The runtime invoke hook could not be cleaned up.");
    }

    public static void MarkChainloaderExecuting(string trigger)
    {
        lock (Sync)
            _chainloaderExecutionStarted = true;
        Update("executing", "The chainloader is running, triggered by " + trigger + ".");
    }

    public static void MarkChainloaderExecuted()
    {
        lock (Sync)
            _chainloaderExecuted = true;
        Update("loaded", "The chainloader has run.");
    }

    public static void MarkChainloaderFailed(Exception error) =>
        Fail("chainloader-failed", "The chainloader run failed.", error.Message);

    public static void RecordProviderSelected(string provider, string selectionMode)
    {
        lock (Sync)
        {
            _selectedProvider = provider;
            _detourProviderMode = selectionMode;
        }
        Publish();
    }

    public static void RecordProviderProbe(string provider, bool available)
    {
        lock (Sync)
            ProviderAvailability[provider] = available;
        Publish();
    }

    private static void Fail(string status, string detail, string error)
    {
        lock (Sync)
        {
            _failed = true;
            _lastError = error;
        }
        Update(status, detail);
    }

    private static void Update(string status, string detail)
    {
        lock (Sync)
        {
            _status = status;
            _detail = detail;
        }
        Publish();
    }

    private static void Publish()
    {
        object state;
        Action<object>[] writers;
        lock (Sync)
        {
            writers = Writers.ToArray();
            state = new
            {
                schema = 1,
                generatedUtc = DateTimeOffset.UtcNow.ToString("O"),
                status = _status,
                detail = _detail,
                failed = _failed,
                gameAssemblyLoaded = _gameAssemblyLoaded,
                runtimeInvokeExportFound = _runtimeInvokeExportFound,
                runtimeInvokePatched = _runtimeInvokePatched,
                runtimeInvokePointer = _runtimeInvokePointer,
                chainloaderExecutionStarted = _chainloaderExecutionStarted,
                chainloaderExecuted = _chainloaderExecuted,
                hookDisposed = _hookDisposed,
                selectedProvider = _selectedProvider,
                detourProviderMode = _detourProviderMode,
                providerAvailability = new Dictionary<string, bool>(ProviderAvailability),
                dotnetRuntimeVersion = Environment.Version.ToString(),
                dotnetFrameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                gameRoot = Paths.GameRootPath,
                processName = Paths.ProcessName,
                lastError = _lastError
            };
        }
        foreach (var writer in writers)
            writer(state);
    }
}
