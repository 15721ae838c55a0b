/*
 * Drives IL2CPP preloader startup as a fixed sequence of twelve named phases, each run through
 * RunPhase, which marks its PhaseRecord RUNNING, READY or FAILED and rewrites a JSON state file in
 * the runtime directory at every change. Phase methods hand their work to helper initializers or
 * to a lazily created PreloaderBoundary, and keep the state objects those return so WriteState can
 * flatten them into the file. Types from compatibility assemblies are resolved by name through
 * LoadRequiredType, which searches a fixed list of directories. The first failure stops the
 * sequence, records FAILED, aborts preloader logging and rethrows the underlying exception.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace Dortelio.Bootstrap;

/// <summary>
/// Holds the state of one preloader run. Run is the entry point; every other member is a phase
/// step, a reflection helper or part of the state-file writer.
/// </summary>
internal sealed class IL2CPPPreloaderRunner
{
    /// <summary>
    /// File name only; WriteState joins it to the runtime directory, so each runner writing to the
    /// same runtime directory replaces the same file.
    /// </summary>
    private const string StateFileName = "openacai-il2cpp-preloader-state.json";
    /// <summary>
    /// Seeds _phases in this order, so the state file lists every phase from the start, including
    /// ones that never run. Each name must match a RunPhase call in Run, because RunPhase looks its
    /// record up by name.
    /// </summary>
    private static readonly string[] PlannedPhaseNames =
    {
        "openacai.harmony-backend",
        "openacai.console-output-redirect",
        "openacai.unity-info",
        "openacai.console-manager",
        "openacai.preloader-log-listener",
        "openacai.stderr-redirect",
        "openacai.environment-banner",
        "openacai.runtime-log-lines",
        "openacai.game-assembly-dllimport-resolver",
        "openacai.il2cpp-interop-initialize",
        "openacai.assembly-patcher-orchestration",
        "compatibility.il2cpp-chainloader-initialize"
    };

    private readonly string _gameRoot;
    private readonly string _runtimeDirectory;
    private readonly string _compatibilityDirectory;
    private readonly string _bepInExCoreDirectory;
    private readonly string _bridgePath;
    private readonly string _enteredUtc;
    private readonly string _mode;
    private readonly Action<string> _trace;
    /// <summary>
    /// One PhaseRecord per planned name, created in the constructor. RunPhase changes records in
    /// place and never adds or removes them, so the phase count stays at the planned twelve.
    /// </summary>
    private readonly List<PhaseRecord> _phases;
    /// <summary>
    /// Log source returned by the preloader-log-listener phase and used only through reflection. It
    /// stays null if that phase has not run, and InvokeLogSource then skips writing.
    /// </summary>
    private object? _preloaderLog;
    /// <summary>
    /// Created on first use by GetPreloaderServices and reused afterwards. AbortPreloaderLogging
    /// and the interopServices state entry check it for null, so neither creates it.
    /// </summary>
    private PreloaderBoundary? _preloaderServices;
    /// <summary>
    /// Both chainloader flags are copied from the adapter only after its Initialize returns, so
    /// they stay false if chainloader setup throws.
    /// </summary>
    private bool _bepInExIl2CppChainloaderInstanceUsed;
    private bool _openAcaiIl2CppChainloaderPortComplete;
    /// <summary>
    /// Each phase state object stays null until its phase returns a result. While null, WriteState
    /// writes false or an empty string for every entry taken from it.
    /// </summary>
    private HarmonyBackendInitializationState? _harmonyBackendState;
    private ConsoleOutputRedirectState? _consoleOutputState;
    private ConsoleManagerInitializationState? _consoleManagerState;
    private StdErrRedirectState? _stdErrState;
    private EnvironmentBannerState? _environmentBannerState;
    private UnityInfoInitializationState? _unityInfoState;
    /// <summary>
    /// Run-level status written to the state file. It goes from PLANNED to RUNNING, then ends as
    /// READY or FAILED.
    /// </summary>
    private string _status = "PLANNED";
    private string _detail = "Dortelio IL2CPP preloader phase runner is planned.";
    /// <summary>
    /// Name of the phase in progress. Run clears it on success, but a failure leaves it set, so the
    /// state file shows which phase failed.
    /// </summary>
    private string _currentPhase = "";
    /// <summary>
    /// Set only in Run's failure path; it stays empty on success.
    /// </summary>
    private string _exceptionType = "";

    /// <summary>
    /// Fills every missing path from the game root. For a game root of /game with no other paths
    /// given, the core directory becomes /game/BepInEx/core and the bridge path becomes
    /// /game/BepInEx/core/BepInEx.Unity.IL2CPP.dll. A blank or whitespace game root falls back to
    /// the process's current directory.
    /// </summary>
    internal IL2CPPPreloaderRunner(string gameRoot, string? runtimeDirectory, string? compatibilityDirectory, string? bepInExCoreDirectory, string? bridgePath, string? enteredUtc, string mode, Action<string>? trace)
    {
        _gameRoot = string.IsNullOrWhiteSpace(gameRoot) ? Environment.CurrentDirectory : gameRoot;
        _runtimeDirectory = runtimeDirectory ?? RootLayout.RuntimeDirectory(_gameRoot);
        _compatibilityDirectory = compatibilityDirectory ?? Path.Combine(_runtimeDirectory, "Compatibility");
        _bepInExCoreDirectory = bepInExCoreDirectory ?? Path.Combine(_gameRoot, "BepInEx", "core");
        _bridgePath = bridgePath ?? Path.Combine(_bepInExCoreDirectory, "BepInEx.Unity.IL2CPP.dll");
        // Round-trip ("O") UTC timestamp, used when the caller gives no entry time. It is written
        // unchanged into every state file.
        _enteredUtc = enteredUtc ?? DateTimeOffset.UtcNow.ToString("O");
        _mode = mode ?? "openacai-native";
        // A no-op delegate when no trace is given, so the rest of the class can call _trace
        // without null checks.
        _trace = trace ?? delegate { };
        _phases = PlannedPhaseNames.Select(name => new PhaseRecord(name)).ToList();
    }

    /// <summary>
    /// Runs all phases in order and must be called once after construction. The state file is
    /// written before the first phase so that a crash inside phase one still leaves a RUNNING
    /// record behind.
    /// </summary>
    internal void Run()
    {
        _status = "RUNNING";
        _detail = "Dortelio IL2CPP preloader phase runner entered.";
        WriteState();

        try
        {
            // Order matters: the environment banner and runtime log lines both use _preloaderLog,
            // which the log-listener phase sets earlier. The chainloader phase comes last because
            // it takes the preloader services the earlier phases set up.
            RunPhase("openacai.harmony-backend", "Initializing Dortelio Harmony/MonoMod backend selection.", InitializeOpenAcaiHarmonyBackend);
            RunPhase("openacai.console-output-redirect", "Redirecting console output through the Dortelio console logging writer.", ApplyOpenAcaiConsoleOutputRedirect);
            RunPhase("openacai.unity-info", "Initializing Dortelio Unity player metadata.", InitializeOpenAcaiUnityInfo);
            RunPhase("openacai.console-manager", "Initializing Dortelio console manager compatibility state.", InitializeOpenAcaiConsoleManager);
            RunPhase("openacai.preloader-log-listener", "Attaching Dortelio preloader logging.", AttachPreloaderLogListeners);
            RunPhase("openacai.stderr-redirect", "Applying Dortelio native stderr redirect to the compatibility error log.", ApplyOpenAcaiStdErrRedirect);
            RunPhase("openacai.environment-banner", "Publishing Dortelio runtime banner and platform facts.", WriteOpenAcaiEnvironmentBanner);
            RunPhase("openacai.runtime-log-lines", "Publishing Dortelio runtime log lines.", WriteRuntimeLogLines);
            RunPhase("openacai.game-assembly-dllimport-resolver", "Installing GameAssembly DllImport resolver.", InstallGameAssemblyDllImportResolver);
            RunPhase("openacai.il2cpp-interop-initialize", "Starting IL2CPP interop using Dortelio generation services.", InitializeIl2CppInterop);
            RunPhase("openacai.assembly-patcher-orchestration", "Loading and executing patchers with the Dortelio engine and compatible plugin contracts.", RunAssemblyPatcher);
            RunPhase("compatibility.il2cpp-chainloader-initialize", "Creating and initializing the IL2CPP chainloader through the Dortelio adapter.", InitializeIl2CppChainloader);
            _status = "READY";
            _currentPhase = "";
            _detail = "Dortelio IL2CPP preloader phase runner completed successfully.";
            WriteState();
        }
        catch (Exception ex)
        {
            // RunPhase has already unwrapped and rethrown the inner exception, so this Unwrap
            // mostly handles a reflection wrapper raised outside any phase or nested one level
            // deeper.
            Exception error = Unwrap(ex);
            _status = "FAILED";
            _exceptionType = error.GetType().FullName ?? error.GetType().Name;
            _detail = FailureDetail(error);
            TraceFailure("Dortelio IL2CPP preloader phase runner failed: ", error);
            // Logging is aborted before the final WriteState. The saved state therefore reflects
            // the services after cleanup, and the file records FAILED before the exception leaves
            // Run.
            AbortPreloaderLogging(error);
            WriteState();
            // When the exception was unwrapped, rethrowing the inner one through
            // ExceptionDispatchInfo keeps that exception's own stack trace. Otherwise the bare
            // throw rethrows the original unchanged.
            if (!ReferenceEquals(ex, error))
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }

            throw;
        }
    }

    /// <summary>
    /// Wraps one phase so that its record and the state file show start, success or failure with
    /// timestamps. A name missing from _phases makes First throw before the try, so no record is
    /// marked and only Run's failure path reports it.
    /// </summary>
    private void RunPhase(string name, string detail, Action action)
    {
        PhaseRecord phase = _phases.First(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        _currentPhase = name;
        _detail = detail;
        phase.Status = "RUNNING";
        phase.StartedUtc = DateTimeOffset.UtcNow.ToString("O");
        phase.Detail = detail;
        // State is saved before the action runs, so a process that dies inside the phase leaves
        // that phase recorded as RUNNING.
        WriteState();
        _trace("Dortelio IL2CPP preloader phase started: " + name);

        try
        {
            action();
            // Detail is set again to the phase description because a reused record may still hold
            // an earlier failure message.
            phase.Status = "READY";
            phase.CompletedUtc = DateTimeOffset.UtcNow.ToString("O");
            phase.Detail = detail;
            _trace("Dortelio IL2CPP preloader phase completed: " + name);
            WriteState();
        }
        catch (Exception ex)
        {
            // Reflection calls such as InvokeLogSource wrap thrown exceptions in
            // TargetInvocationException. Unwrapping records the real exception type and message in
            // the phase record.
            Exception error = Unwrap(ex);
            phase.Status = "FAILED";
            phase.CompletedUtc = DateTimeOffset.UtcNow.ToString("O");
            phase.ExceptionType = error.GetType().FullName ?? error.GetType().Name;
            phase.Detail = FailureDetail(error);
            WriteState();
            if (!ReferenceEquals(ex, error))
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }

            throw;
        }
    }

    private void InitializeOpenAcaiHarmonyBackend()
    {
        // The result is kept only for the harmony entries in the state file. Later phases in this
        // class do not read it.
        _harmonyBackendState = HarmonyBackendInitializer.Initialize(_gameRoot, _runtimeDirectory, _compatibilityDirectory, _bepInExCoreDirectory, _trace);
    }

    private void ApplyOpenAcaiConsoleOutputRedirect()
    {
        // The four helper initializers receive LoadRequiredType, so they resolve compatibility
        // types through the same directory search as the rest of the runner.
        _consoleOutputState = ConsoleOutputRedirector.Apply(LoadRequiredType, _trace);
    }

    private void InitializeOpenAcaiUnityInfo()
    {
        _unityInfoState = UnityInfoInitializer.Initialize(_gameRoot, LoadRequiredType, _trace);
    }

    private void InitializeOpenAcaiConsoleManager()
    {
        _consoleManagerState = ConsoleManagerInitializer.Initialize(LoadRequiredType, _trace);
    }

    private void AttachPreloaderLogListeners()
    {
        // This is the first phase that calls GetPreloaderServices, so the shared PreloaderBoundary
        // is normally created here.
        _preloaderLog = GetPreloaderServices().AttachPreloaderLogging();
    }

    private void ApplyOpenAcaiStdErrRedirect()
    {
        _stdErrState = StdErrRedirector.Apply(LoadRequiredType, _trace);
    }

    private void WriteOpenAcaiEnvironmentBanner()
    {
        // Receives _preloaderLog as set by the log-listener phase, which may be null if that phase
        // returned nothing.
        _environmentBannerState = EnvironmentBannerWriter.Write(_gameRoot, _runtimeDirectory, _preloaderLog, _trace);
    }

    /// <summary>
    /// Writes six lines through the preloader log source. The Unity version is read from a static
    /// Version property and the paths from static properties on the Paths type. If _preloaderLog is
    /// null, every call is skipped, but the two types are still resolved, so a missing assembly
    /// fails this phase either way.
    /// </summary>
    private void WriteRuntimeLogLines()
    {
        Type unityInfo = LoadRequiredType("BepInEx.Unity.Common", "BepInEx.Unity.Common.UnityInfo");
        Type paths = LoadRequiredType("BepInEx.Core", "BepInEx.Paths");
        object? version = GetStaticProperty(unityInfo, "Version");

        InvokeLogSource(_preloaderLog, "LogInfo", "Running under Unity " + version);
        InvokeLogSource(_preloaderLog, "LogInfo", "Runtime version: " + Environment.Version);
        InvokeLogSource(_preloaderLog, "LogInfo", "Runtime information: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        InvokeLogSource(_preloaderLog, "LogDebug", "Game executable path: " + GetStaticString(paths, "ExecutablePath"));
        InvokeLogSource(_preloaderLog, "LogDebug", "Interop assembly directory: " + GetPreloaderServices().GetInteropAssemblyPath());
        InvokeLogSource(_preloaderLog, "LogDebug", "BepInEx root path: " + GetStaticString(paths, "BepInExRootPath"));
    }

    private void InstallGameAssemblyDllImportResolver()
    {
        GetPreloaderServices().InstallGameAssemblyResolver();
    }

    private void InitializeIl2CppInterop()
    {
        GetPreloaderServices().InitializeInterop();
    }

    /// <summary>
    /// Only the mode "compatibility-bridge", compared case-insensitively, picks the compatibility
    /// patcher path. The default "openacai-native" and any other value run RunAssemblyPatchers.
    /// </summary>
    private void RunAssemblyPatcher()
    {
        PreloaderBoundary services = GetPreloaderServices();
        if (string.Equals(_mode, "compatibility-bridge", StringComparison.OrdinalIgnoreCase))
        {
            services.RunCompatibilityAssemblyPatchers();
            return;
        }

        services.RunAssemblyPatchers();
    }

    /// <summary>
    /// The adapter receives PreloadInteropAssemblies as a callback rather than the raw service, so
    /// every interop preload it triggers also refreshes the state file.
    /// </summary>
    private void InitializeIl2CppChainloader()
    {
        IL2CPPChainloaderAdapter adapter = new(_gameRoot, _runtimeDirectory, _compatibilityDirectory, _bepInExCoreDirectory, _bridgePath, _enteredUtc, _mode, LoadRequiredType, PreloadInteropAssemblies, GetPreloaderServices(), _trace);
        adapter.Initialize();
        _bepInExIl2CppChainloaderInstanceUsed = adapter.BepInExIl2CppChainloaderInstanceUsed;
        _openAcaiIl2CppChainloaderPortComplete = adapter.OpenAcaiIl2CppChainloaderPortComplete;
    }

    /// <summary>
    /// Saves state in finally so the file reflects interop preloading whether it succeeds or
    /// throws. The exception itself still propagates to the adapter.
    /// </summary>
    private void PreloadInteropAssemblies()
    {
        try
        {
            GetPreloaderServices().PreloadInteropAssemblies();
        }
        finally
        {
            WriteState();
        }
    }

    private PreloaderBoundary GetPreloaderServices()
    {
        // Lazy creation means phases can call this in any order and always share one
        // PreloaderBoundary instance.
        return _preloaderServices ??= new PreloaderBoundary(LoadRequiredType);
    }

    /// <summary>
    /// Runs only on the failure path. Any exception raised during cleanup is traced and swallowed,
    /// so the original startup exception is the one rethrown.
    /// </summary>
    private void AbortPreloaderLogging(Exception ex)
    {
        try
        {
            _preloaderServices?.AbortPreloaderLogging(ex);
        }
        catch (Exception cleanupException)
        {
            TraceFailure("Dortelio preloader log cleanup failed: ", cleanupException);
        }
    }

    /// <summary>
    /// Swallows exceptions from the trace delegate, so a broken trace sink cannot replace the
    /// failure being reported. The exception is joined into the message through its ToString text.
    /// </summary>
    private void TraceFailure(string message, Exception? error)
    {
        try
        {
            _trace(message + error);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reading Message can itself throw for some exception types, so that case falls back to a
    /// fixed text and the failure record is never left without a detail.
    /// </summary>
    private static string FailureDetail(Exception error)
    {
        try
        {
            return error.Message ?? "";
        }
        catch
        {
            return "Startup failed; exception message unavailable.";
        }
    }

    /// <summary>
    /// Looks the method up by name with exactly one object parameter, so LogInfo(object) and
    /// LogDebug(object) match and other overloads do not. A missing method is skipped silently. An
    /// exception thrown by the log method arrives wrapped in TargetInvocationException, which
    /// RunPhase unwraps.
    /// </summary>
    private static void InvokeLogSource(object? logSource, string methodName, object? data)
    {
        if (logSource == null)
        {
            return;
        }

        MethodInfo? method = logSource.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, Type.DefaultBinder, new[] { typeof(object) }, null);
        method?.Invoke(logSource, new[] { data });
    }

    /// <summary>
    /// Turns a failed lookup into FileNotFoundException. For assemblyName "BepInEx.Core" the
    /// reported file name is "BepInEx.Core.dll".
    /// </summary>
    private Assembly LoadRequiredAssembly(string assemblyName)
    {
        Assembly? assembly = BootstrapAssemblies.FindOrLoad(assemblyName, SearchDirectories());
        return assembly ?? throw new FileNotFoundException("Dortelio IL2CPP preloader could not resolve compatibility assembly: " + assemblyName + ".", assemblyName + ".dll");
    }

    private Type LoadRequiredType(string assemblyName, string typeName)
    {
        // With throwOnError true, a missing type raises an exception instead of returning null,
        // which the null-forgiving operator relies on. Type names are matched case-sensitively.
        return LoadRequiredAssembly(assemblyName).GetType(typeName, throwOnError: true, ignoreCase: false)!;
    }

    /// <summary>
    /// Search order for compatibility assemblies: runtime, compatibility, BepInEx core, then the
    /// patchers and plugins folders and the OpenACAILoader plugin folder. As an iterator it builds
    /// each path only when FindOrLoad asks for it.
    /// </summary>
    private IEnumerable<string> SearchDirectories()
    {
        yield return _runtimeDirectory;
        yield return _compatibilityDirectory;
        yield return _bepInExCoreDirectory;
        yield return Path.Combine(_gameRoot, "BepInEx", "patchers");
        yield return Path.Combine(_gameRoot, "BepInEx", "plugins");
        yield return Path.Combine(_gameRoot, "BepInEx", "plugins", "OpenACAILoader");
    }

    private static object? GetStaticProperty(Type type, string propertyName)
    {
        // Accepts public and non-public static properties. A missing property throws
        // MissingMemberException, which fails the calling phase instead of logging an empty value.
        PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (property == null)
        {
            throw new MissingMemberException(type.FullName, propertyName);
        }

        return property.GetValue(null);
    }

    private static string GetStaticString(Type type, string propertyName)
    {
        // A null property value becomes an empty string, so log lines never show the word null for
        // these paths.
        return Convert.ToString(GetStaticProperty(type, propertyName)) ?? "";
    }

    /// <summary>
    /// Unwraps only one level, and only when an inner exception exists. A TargetInvocationException
    /// with no inner exception is returned as is.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        if (ex is TargetInvocationException && ex.InnerException != null)
        {
            return ex.InnerException;
        }

        return ex;
    }

    /// <summary>
    /// Rebuilds the whole JSON document on each call and hands it to ChainloaderBoundary for
    /// writing. Every exception is swallowed, so a failure to write state never stops or changes
    /// the outcome of startup.
    /// </summary>
    private void WriteState()
    {
        try
        {
            string statePath = Path.Combine(_runtimeDirectory, StateFileName);
            // Counts use case-insensitive status matches. With twelve phases, three done and one
            // failed, the file shows phaseCount 12, completedPhaseCount 3 and failedPhaseCount 1.
            int completed = _phases.Count(phase => string.Equals(phase.Status, "READY", StringComparison.OrdinalIgnoreCase));
            int failed = _phases.Count(phase => string.Equals(phase.Status, "FAILED", StringComparison.OrdinalIgnoreCase));
            StringBuilder builder = new();
            builder.AppendLine("{");
            // String values pass true as the fourth argument. Counts, booleans, literal flags and
            // the embedded interopServices value pass false. Every entry uses the same indent
            // value of 2.
            StateJson.AppendProperty(builder, "schema", "1", false, 2, true);
            StateJson.AppendProperty(builder, "serviceKey", "openacai.loader.il2cppPreloader", true, 2, true);
            StateJson.AppendProperty(builder, "enteredUtc", _enteredUtc, true, 2, true);
            StateJson.AppendProperty(builder, "updatedUtc", DateTimeOffset.UtcNow.ToString("O"), true, 2, true);
            StateJson.AppendProperty(builder, "status", _status, true, 2, true);
            StateJson.AppendProperty(builder, "detail", _detail, true, 2, true);
            StateJson.AppendProperty(builder, "exceptionType", _exceptionType, true, 2, true);
            StateJson.AppendProperty(builder, "mode", _mode, true, 2, true);
            StateJson.AppendProperty(builder, "runner", "Dortelio IL2CPP preloader phase runner", true, 2, true);
            StateJson.AppendProperty(builder, "currentPhase", _currentPhase, true, 2, true);
            StateJson.AppendProperty(builder, "phaseCount", _phases.Count.ToString(), false, 2, true);
            StateJson.AppendProperty(builder, "completedPhaseCount", completed.ToString(), false, 2, true);
            StateJson.AppendProperty(builder, "failedPhaseCount", failed.ToString(), false, 2, true);
            // These entries are fixed literals and do not depend on the run's progress.
            StateJson.AppendProperty(builder, "openAcaiPreloaderPhaseRunnerOwned", "true", false, 2, true);
            StateJson.AppendProperty(builder, "bepInExPreloaderRunApiDependencyUsed", "false", false, 2, true);
            StateJson.AppendProperty(builder, "bepInExIl2CppCompatibilityComponentsUsed", "true", false, 2, true);
            StateJson.AppendProperty(builder, "bepInExIl2CppChainloaderInstanceUsed", StateJson.JsonBool(_bepInExIl2CppChainloaderInstanceUsed), false, 2, true);
            StateJson.AppendProperty(builder, "openAcaiPreloaderPortComplete", "false", false, 2, true);
            // Embeds the services' own state text, or the literal null before the services exist,
            // such as during the first four phases.
            StateJson.AppendProperty(builder, "interopServices", _preloaderServices?.CreateStateJson() ?? "null", false, 2, true);
            StateJson.AppendProperty(builder, "openAcaiIl2CppChainloaderPortComplete", StateJson.JsonBool(_openAcaiIl2CppChainloaderPortComplete), false, 2, true);
            StateJson.AppendProperty(builder, "openAcaiHarmonyBackendOwned", StateJson.JsonBool(_harmonyBackendState?.SolmeRelOwned ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "bepInExHarmonyBackendFixUsed", StateJson.JsonBool(_harmonyBackendState?.BepInExHarmonyBackendFixUsed ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "harmonyBackendSource", _harmonyBackendState?.BackendSource ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "harmonyBackend", _harmonyBackendState?.NormalizedBackend ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "harmonyBackendEnvironmentApplied", StateJson.JsonBool(_harmonyBackendState?.EnvironmentApplied ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "monoModCoreAssemblyVersion", _harmonyBackendState?.MonoModCoreAssemblyVersion ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "monoModCore110RuntimeRequired", StateJson.JsonBool(_harmonyBackendState?.MonoModCore110RuntimeRequired ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "monoModCore110RuntimeResolvable", StateJson.JsonBool(_harmonyBackendState?.MonoModCore110RuntimeResolvable ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "monoModRuntimeBridgeStatus", _harmonyBackendState?.MonoModRuntimeBridgeStatus ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "monoModRuntimeBridgeDetail", _harmonyBackendState?.MonoModRuntimeBridgeDetail ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "openAcaiConsoleOutputRedirectOwned", StateJson.JsonBool(_consoleOutputState?.SolmeRelOwned ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "bepInExConsoleSetOutFixUsed", StateJson.JsonBool(_consoleOutputState?.BepInExConsoleSetOutFixUsed ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleLogSourceCreated", StateJson.JsonBool(_consoleOutputState?.ConsoleLogSourceCreated ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleLogSourceType", _consoleOutputState?.ConsoleLogSourceType ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "consoleWriterInstallAttempted", StateJson.JsonBool(_consoleOutputState?.WriterInstallAttempted ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleWriterInstalled", StateJson.JsonBool(_consoleOutputState?.WriterInstalled ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleWriterWrappedByRuntime", StateJson.JsonBool(_consoleOutputState?.WriterWrappedByRuntime ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleWriterReused", StateJson.JsonBool(_consoleOutputState?.WriterReused ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleOutTypeBefore", _consoleOutputState?.ConsoleOutTypeBefore ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "consoleOutTypeAfter", _consoleOutputState?.ConsoleOutTypeAfter ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "consoleSetOutPatchSkipped", StateJson.JsonBool(_consoleOutputState?.SetOutPatchSkipped ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleSetOutPatchSkipReason", _consoleOutputState?.SetOutPatchSkipReason ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "openAcaiConsoleManagerOwned", StateJson.JsonBool(_consoleManagerState?.SolmeRelOwned ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "bepInExConsoleManagerInitializeUsed", StateJson.JsonBool(_consoleManagerState?.BepInExConsoleManagerInitializeUsed ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerAlreadyActiveRequested", StateJson.JsonBool(_consoleManagerState?.AlreadyActiveRequested ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerUseManagedEncoder", StateJson.JsonBool(_consoleManagerState?.UseManagedEncoder ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerConsoleEnabled", StateJson.JsonBool(_consoleManagerState?.ConsoleEnabled ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerConsoleActive", StateJson.JsonBool(_consoleManagerState?.ConsoleActive ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerDriverInitialized", StateJson.JsonBool(_consoleManagerState?.DriverInitialized ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerDriverBound", StateJson.JsonBool(_consoleManagerState?.DriverBound ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerDriverReused", StateJson.JsonBool(_consoleManagerState?.DriverReused ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerDriverOpenAcaiOwned", StateJson.JsonBool(_consoleManagerState?.DriverSolmeRelOwned ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerStandardOutAvailable", StateJson.JsonBool(_consoleManagerState?.StandardOutAvailable ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerConsoleOutAvailable", StateJson.JsonBool(_consoleManagerState?.ConsoleOutAvailable ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerPlatform", _consoleManagerState?.Platform ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerCompatibilityType", _consoleManagerState?.ConsoleManagerType ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerExistingDriverType", _consoleManagerState?.ExistingDriverType ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerDriverType", _consoleManagerState?.DriverType ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "consoleManagerDetail", _consoleManagerState?.Detail ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "openAcaiStdErrRedirectOwned", StateJson.JsonBool(_stdErrState?.OpenAcaiOwned ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "bepInExRedirectStdErrFixUsed", StateJson.JsonBool(_stdErrState?.BepInExRedirectStdErrFixUsed ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "stdErrRedirectWindows", StateJson.JsonBool(_stdErrState?.Windows ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "stdErrRedirectAttempted", StateJson.JsonBool(_stdErrState?.RedirectAttempted ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "stdErrErrorFileOpened", StateJson.JsonBool(_stdErrState?.ErrorFileOpened ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "stdErrRedirected", StateJson.JsonBool(_stdErrState?.Redirected ?? false), false, 2, true);
            // Uses 0 when the stderr phase has produced no state.
            StateJson.AppendProperty(builder, "stdErrWin32Error", (_stdErrState?.Win32Error ?? 0).ToString(), false, 2, true);
            StateJson.AppendProperty(builder, "stdErrErrorLogPath", _stdErrState?.ErrorLogPath ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "stdErrRedirectDetail", _stdErrState?.Detail ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "openAcaiUnityInfoOwned", StateJson.JsonBool(_unityInfoState?.OpenAcaiOwned ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "bepInExUnityInfoInitializeUsed", StateJson.JsonBool(_unityInfoState?.BepInExUnityInfoInitializeUsed ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "unityInfoAlreadyInitialized", StateJson.JsonBool(_unityInfoState?.UnityInfoAlreadyInitialized ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "unityInfoPropertiesSet", StateJson.JsonBool(_unityInfoState?.UnityInfoPropertiesSet ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "unityInfoInitializedFieldSet", StateJson.JsonBool(_unityInfoState?.UnityInfoInitializedFieldSet ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "unityInfoExecutableExists", StateJson.JsonBool(_unityInfoState?.ExecutableExists ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "unityInfoGameDataPathExists", StateJson.JsonBool(_unityInfoState?.GameDataPathExists ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "unityInfoExecutablePath", _unityInfoState?.ExecutablePath ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoGameRootPath", _unityInfoState?.GameRootPath ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoGameDataPath", _unityInfoState?.GameDataPath ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoManagedPath", _unityInfoState?.ManagedPath ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoType", _unityInfoState?.UnityInfoType ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoVersion", _unityInfoState?.UnityVersion ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoVersionRaw", _unityInfoState?.UnityVersionRaw ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoVersionSource", _unityInfoState?.UnityVersionSource ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "unityInfoDetail", _unityInfoState?.Detail ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "openAcaiEnvironmentBannerOwned", StateJson.JsonBool(_environmentBannerState?.SolmeRelOwned ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "bepInExChainloaderLogHelperUsed", StateJson.JsonBool(_environmentBannerState?.BepInExChainloaderLogHelperUsed ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerWritten", StateJson.JsonBool(_environmentBannerState?.BannerWritten ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerConsoleTitleSet", StateJson.JsonBool(_environmentBannerState?.ConsoleTitleSet ?? false), false, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerLoaderName", _environmentBannerState?.LoaderName ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerLoaderVersion", _environmentBannerState?.LoaderVersion ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerCompatibilityRuntimeVersion", _environmentBannerState?.BepInExCompatibilityRuntimeVersion ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerTitle", _environmentBannerState?.ConsoleTitle ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerPlatform", _environmentBannerState?.Platform ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerProcessBitness", _environmentBannerState?.ProcessBitness ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerBuiltFromCommit", _environmentBannerState?.BuiltFromCommit ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerComponents", _environmentBannerState?.Components ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerExpectedDotnetRuntime", _environmentBannerState?.ExpectedDotnetRuntime ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerDotnetRuntime", _environmentBannerState?.DotnetRuntime ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerExecutablePath", _environmentBannerState?.ExecutablePath ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerExecutableLastWriteTime", _environmentBannerState?.ExecutableLastWriteTime ?? "", true, 2, true);
            StateJson.AppendProperty(builder, "environmentBannerDetail", _environmentBannerState?.Detail ?? "", true, 2, true);
            // The configured paths are written last before the phase list, so the file shows which
            // directories were searched when a type failed to load.
            StateJson.AppendProperty(builder, "compatibilityBridgeAssembly", _bridgePath, true, 2, true);
            StateJson.AppendProperty(builder, "runtimeDirectory", _runtimeDirectory, true, 2, true);
            StateJson.AppendProperty(builder, "compatibilityDirectory", _compatibilityDirectory, true, 2, true);
            StateJson.AppendProperty(builder, "bepInExCoreDirectory", _bepInExCoreDirectory, true, 2, true);
            // Appends the per-phase records after the flat entries.
            StateJson.AppendPhases(builder, _phases);
            ChainloaderBoundary.WriteStateFile(statePath, builder.ToString());
        }
        catch
        { }
    }
}
