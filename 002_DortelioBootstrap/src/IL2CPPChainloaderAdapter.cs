/*
 * Starts mod loading for an IL2CPP Unity game by one of two routes and records each step in a JSON
 * state file. Initialize runs named phases in order under _directCoreSync: it checks the native
 * il2cpp_runtime_invoke export, BepInEx types and the Dortelio.Loader entrypoint, then detours
 * that export. If arming succeeds, Initialize returns ARMED and OnDirectCoreRuntimeInvoke later
 * runs the core entrypoint once, on Unity's first Internal_ActiveSceneChanged call. Otherwise the
 * BepInEx IL2CPPChainloader is created, bound and initialized by reflection, unless a live or
 * uncertain hook blocks that fallback. The lock, Volatile reads and an Interlocked claim guard
 * state shared with the native callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Threading;

namespace Dortelio.Bootstrap
{
    internal sealed class IL2CPPChainloaderAdapter
    {
        /// <summary>
        /// WriteState rewrites this file under _runtimeDirectory each time any flag or phase
        /// changes, so its contents show how far startup got.
        /// </summary>
        internal const string StateFileName = "openacai-il2cpp-chainloader-state.json";
        private const string RuntimeEntryPointType = "Dortelio.Loader.RuntimeEntryPoint";
        private const string RuntimeEntryPointMethod = "Load";
        /// <summary>
        /// Used here only as the label for a missing entrypoint in BuildMissingPortPlanDetail.
        /// </summary>
        private const string RuntimeEntryPointName = RuntimeEntryPointType + "." + RuntimeEntryPointMethod;
        /// <summary>
        /// Compared ordinally with the name of each IL2CPP method passing through the detour; the
        /// first call with this name triggers the direct core run.
        /// </summary>
        private const string DirectCoreTriggerMethod = "Internal_ActiveSceneChanged";

        /// <summary>
        /// Phases are created in this order and looked up by name, case-insensitively, in RunPhase
        /// and MarkPhase; a name not in this list makes First throw InvalidOperationException.
        /// </summary>
        private static readonly string[] PlannedPhaseNames =
        {
            "openacai.create-chainloader-adapter",
            "openacai.plan-chainloader-port",
            "openacai.plan-direct-core-invocation",
            "openacai.arm-direct-core-invocation-trigger",
            "openacai.execute-direct-core-runtime",
            "compatibility.create-bepinex-il2cpp-chainloader-instance",
            "compatibility.bind-preloader-chainloader-property",
            "compatibility.initialize-bepinex-il2cpp-chainloader-instance"
        };

        private readonly string _gameRoot;
        private readonly string _runtimeDirectory;
        private readonly string _compatibilityDirectory;
        private readonly string _bepInExCoreDirectory;
        private readonly string _bridgePath;
        private readonly string _enteredUtc;
        private readonly string _mode;
        /// <summary>
        /// Called with an assembly name first and a type full name second, for example
        /// ("BepInEx.Core", "BepInEx.Logging.ManualLogSource").
        /// </summary>
        private readonly Func<string, string, Type> _loadRequiredType;
        /// <summary>
        /// Invoked once, from ExecuteDirectCoreRuntime, before the core log source is created.
        /// </summary>
        private readonly Action _preloadInteropAssemblies;
        /// <summary>
        /// Supplies the game assembly path, the runtime-invoke hook factory, the logging setup and
        /// the check for whether the compatibility path may use the export.
        /// </summary>
        private readonly PreloaderBoundary _preloaderServices;
        private readonly Action<string> _trace;
        private readonly List<PhaseRecord> _phases;

        /// <summary>
        /// Held for all of Initialize and for the claim and retirement steps in the native
        /// callback, so a runtime invoke that arrives while Initialize is still arming waits until
        /// Initialize finishes.
        /// </summary>
        private readonly object _directCoreSync = new object();
        /// <summary>
        /// Progress flags; WriteState serializes each of them, so the state file shows which step
        /// was reached when something stops.
        /// </summary>
        private bool _adapterCreated;
        private bool _chainloaderPortPlanCreated;
        private bool _chainloaderPortPlanReady;
        private bool _directCoreInvocationPlanCreated;
        private bool _directCoreInvocationPlanReady;
        private bool _directCoreInvocationArmed;
        private bool _directCoreInvocationTriggerOwned;
        private bool _directCoreInvocationTriggered;
        private bool _directCoreInvocationExecuting;
        private bool _directCoreInvocationExecuted;
        private bool _directCoreInvocationFailed;
        private bool _directCoreEntrypointSignatureResolvable;
        private bool _directCoreLogSourceFactoryResolvable;
        private bool _directCoreLogSourceCreated;
        private bool _interopPreloadResolvable;
        private bool _interopPreloadInvoked;
        private bool _interopPreloadReturned;
        private bool _directCoreLoadInvoked;
        private bool _directCoreLoadReturned;
        private bool _runtimeInvokeDetourDisposed;
        private bool _runtimeInvokeDetourCleanupFailed;
        private bool _runtimeInvokeActivationAttempted;
        private bool _runtimeInvokeDetourRetained;
        private bool _runtimeInvokeTriggerRetired;
        private bool _compatibilityFallbackBlocked;
        /// <summary>
        /// Kept as an int so Interlocked.CompareExchange can claim it: 0 means unclaimed, 1 means
        /// the direct core run was claimed; it is never set back to 0.
        /// </summary>
        private int _directCoreExecutionClaimed;
        /// <summary>
        /// Set to 1 with Volatile.Write when arming fails; the callback reads it without the lock
        /// so calls go straight to the original function.
        /// </summary>
        private int _runtimeInvokeActivationFailed;
        private bool _gameAssemblyResolvable;
        private bool _runtimeInvokeExportResolvable;
        private bool _nativeDetourFactoryResolvable;
        private bool _basePluginResolvable;
        private bool _openAcaiCoreAssemblyResolvable;
        private bool _openAcaiCoreEntrypointResolvable;
        private bool _manualLogSourceResolvable;
        private bool _openAcaiIl2CppChainloaderPortComplete;
        private bool _compatibilityExecutionFallbackUsed;
        private bool _bepInExIl2CppChainloaderInstanceUsed;
        private bool _compatibilityInstanceCreated;
        private bool _preloaderChainloaderPropertyBound;
        private bool _initializeInvoked;
        private bool _initializeReturned;

        /// <summary>
        /// Holds PLANNED, RUNNING, ARMED, READY or FAILED as set in this class.
        /// </summary>
        private string _status = "PLANNED";
        private string _detail = "Dortelio IL2CPP chainloader adapter is planned.";
        private string _currentPhase = "";
        private string _exceptionType = "";
        private string _compatibilityChainloaderTypeName = "";
        private string _chainloaderPortPlanDetail = "Dortelio IL2CPP chainloader port readiness has not been checked yet.";
        private string _directCoreInvocationPlanDetail = "Dortelio direct core invocation readiness has not been checked yet.";
        private string _directCoreInvocationFallbackReason = "";
        private string _directCoreInvocationExceptionType = "";
        private string _openAcaiCoreAssemblyPath = "";
        private string _runtimeInvokePointerText = "";
        /// <summary>
        /// Starts true; only a successful arm clears it, and every fallback path sets it back to
        /// true.
        /// </summary>
        private bool _compatibilityExecutionFallbackRequired = true;

        /// <summary>
        /// Kept loaded while the export is resolvable so _runtimeInvokePointer stays valid; freed
        /// only when the export lookup fails.
        /// </summary>
        private IntPtr _gameAssemblyHandle;
        private IntPtr _runtimeInvokePointer;
        /// <summary>
        /// Keeping the delegate in a field keeps it reachable while native code calls it through
        /// the detour.
        /// </summary>
        private RuntimeInvokeDetourDelegate _directCoreInvokeDelegate;
        /// <summary>
        /// Trampoline to the original il2cpp_runtime_invoke; every path of the callback ends by
        /// calling it, and it is published with Volatile.Write before the detour is activated.
        /// </summary>
        private RuntimeInvokeDetourDelegate _directCoreOriginalInvoke;
        private IDisposable _directCoreRuntimeInvokeDetour;
        /// <summary>
        /// Cached after the first successful lookup; a null result is looked up again on the next
        /// call.
        /// </summary>
        private MethodInfo _il2CppMethodGetNameMethod;
        /// <summary>
        /// The BepInEx IL2CPPChainloader instance, set only on the compatibility path.
        /// </summary>
        private Object _compatibilityChainloader;
        private Type _compatibilityChainloaderType;

        internal IL2CPPChainloaderAdapter(
            string gameRoot,
            string runtimeDirectory,
            string compatibilityDirectory,
            string bepInExCoreDirectory,
            string bridgePath,
            string enteredUtc,
            string mode,
            Func<string, string, Type> loadRequiredType,
            Action preloadInteropAssemblies,
            PreloaderBoundary preloaderServices,
            Action<string> trace)
        {
            // A null, empty or whitespace game root falls back to the current directory, and each
            // null directory or path below is derived from it.
            _gameRoot = string.IsNullOrWhiteSpace(gameRoot) ? Environment.CurrentDirectory : gameRoot;
            _runtimeDirectory = runtimeDirectory ?? RootLayout.RuntimeDirectory(_gameRoot);
            _compatibilityDirectory = compatibilityDirectory ?? Path.Combine(_runtimeDirectory, "Compatibility");
            _bepInExCoreDirectory = bepInExCoreDirectory ?? Path.Combine(_gameRoot, "BepInEx", "core");
            _bridgePath = bridgePath ?? Path.Combine(_bepInExCoreDirectory, "BepInEx.Unity.IL2CPP.dll");
            _enteredUtc = enteredUtc ?? DateTimeOffset.UtcNow.ToString("O");
            _mode = mode ?? "openacai-native";
            // The three service arguments are required and throw ArgumentNullException when null;
            // trace falls back to a no-op.
            _loadRequiredType = loadRequiredType ?? throw new ArgumentNullException("loadRequiredType");
            _preloadInteropAssemblies = preloadInteropAssemblies ?? throw new ArgumentNullException("preloadInteropAssemblies");
            _preloaderServices = preloaderServices ?? throw new ArgumentNullException("preloaderServices");
            _trace = trace ?? (_ => { });
            // Each adapter gets its own PhaseRecord per planned name, in the declared order and
            // with no status yet.
            _phases = PlannedPhaseNames.Select(name => new PhaseRecord(name)).ToList();
        }

        internal void Initialize()
        {
            // The whole startup runs under the lock, including activation of the detour, so the
            // callback cannot claim execution before the flags and state set here are complete.
            lock (_directCoreSync)
            {
                InitializeCore();
            }
        }

        private void InitializeCore()
        {
            // RUNNING is written before any phase starts so the state file shows the adapter was
            // entered even if a phase never returns.
            _status = "RUNNING";
            _detail = "Dortelio IL2CPP chainloader adapter entered.";
            WriteState();

            try
            {
                RunPhase(
                    "openacai.create-chainloader-adapter",
                    "Creating the Dortelio IL2CPP chainloader adapter.",
                    CreateAdapterBoundary);

                // In compatibility-bridge mode the three planning phases are marked READY without
                // running, so _directCoreInvocationArmed stays false and control reaches the
                // compatibility phases below.
                if (string.Equals(_mode, "compatibility-bridge", StringComparison.OrdinalIgnoreCase))
                {
                    MarkPhaseReady(
                        "openacai.plan-chainloader-port",
                        "Explicit compatibility startup uses the legacy plugin registry and execution contract.");
                    MarkPhaseReady(
                        "openacai.plan-direct-core-invocation",
                        "Explicit compatibility startup uses the legacy plugin registry and execution contract.");
                    MarkPhaseReady(
                        "openacai.arm-direct-core-invocation-trigger",
                        "Explicit compatibility startup uses the legacy plugin registry and execution contract.");
                }
                else
                {
                    // These three must run in this order: each readiness flag read by a later
                    // phase is set by the one before it.
                    RunPhase(
                        "openacai.plan-chainloader-port",
                        "Checking Dortelio IL2CPP chainloader replacement readiness.",
                        PlanOpenAcaiChainloaderPort);
                    RunPhase(
                        "openacai.plan-direct-core-invocation",
                        "Checking Dortelio direct core invocation readiness.",
                        PlanOpenAcaiDirectCoreInvocation);
                    RunPhase(
                        "openacai.arm-direct-core-invocation-trigger",
                        "Arming the Dortelio IL2CPP direct core invocation trigger.",
                        ArmOpenAcaiDirectCoreInvocationTrigger);
                }

                // Set only by a successful ArmOpenAcaiDirectCoreInvocationTrigger; after a
                // fallback it is false.
                if (_directCoreInvocationArmed)
                {
                    // Runtime logging starts only on the armed route; the compatibility route
                    // calls PrepareCompatibilityLogging instead.
                    _preloaderServices.StartRuntimeLogging();
                    // The execute phase stays PENDING until OnDirectCoreRuntimeInvoke marks it
                    // RUNNING, READY or FAILED.
                    MarkPhasePending(
                        "openacai.execute-direct-core-runtime",
                        "Dortelio direct core trigger is armed and waiting for Internal_ActiveSceneChanged.");
                    // Marking the unused compatibility phases READY leaves 7 of 8 phases READY in
                    // the state file, with only the execute phase pending.
                    SkipCompatibilityExecutionPhases(
                        "Dortelio direct core invocation trigger is armed; compatibility chainloader setup was not used.");

                    _status = "ARMED";
                    _currentPhase = "";
                    _detail = "Dortelio direct core invocation trigger is armed and waiting for Unity scene activation.";
                    WriteState();
                    WriteChainloaderState("ARMED", _detail);
                    return;
                }

                // Here READY means the direct route is finished with, not that it ran; the
                // compatibility route takes over.
                MarkPhaseReady(
                    "openacai.execute-direct-core-runtime",
                    "Dortelio direct core trigger was not armed; compatibility chainloader execution will run.");
                // Throws if a retained or uncertain hook blocks the fallback, which lands in the
                // catch below and marks the adapter FAILED.
                RunCompatibilityChainloaderPhases();

                _status = "READY";
                _currentPhase = "";
                _detail = "Dortelio IL2CPP chainloader adapter completed successfully.";
                WriteState();
                WriteChainloaderState(
                    "READY",
                    "The compatibility IL2CPP chainloader is initialized. Individual plugin startup completes on Unity scene activation.");
            }
            catch (Exception ex)
            {
                // Reflection calls wrap failures in TargetInvocationException, so the inner
                // exception is what gets recorded.
                Exception inner = Unwrap(ex);
                _status = "FAILED";
                _exceptionType = inner.GetType().FullName ?? inner.GetType().Name;
                _detail = inner.Message ?? "";
                WriteState();
                _trace("Dortelio IL2CPP chainloader adapter failed: " + inner);
                // Rethrowing the unwrapped exception through ExceptionDispatchInfo keeps its
                // original stack trace; otherwise the plain throw keeps the caught one.
                if (!ReferenceEquals(ex, inner))
                {
                    ExceptionDispatchInfo.Capture(inner).Throw();
                }

                throw;
            }
        }

        /// <summary>
        /// True once the compatibility route has been chosen, even if one of its phases then fails.
        /// </summary>
        internal bool BepInExIl2CppChainloaderInstanceUsed
        {
            get { return _bepInExIl2CppChainloaderInstanceUsed; }
        }

        /// <summary>
        /// Set only after Dortelio.Loader.RuntimeEntryPoint.Load returns from the direct route.
        /// </summary>
        internal bool OpenAcaiIl2CppChainloaderPortComplete
        {
            get { return _openAcaiIl2CppChainloaderPortComplete; }
        }

        /// <summary>
        /// Runs one named phase: marks it RUNNING, writes state, runs the action and records READY
        /// or FAILED with timestamps before rethrowing any failure.
        /// </summary>
        private void RunPhase(string name, string detail, Action action)
        {
            // First throws InvalidOperationException for a name missing from PlannedPhaseNames.
            PhaseRecord phase = _phases.First(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            // Only RunPhase sets _currentPhase; the MarkPhase helpers leave it as is.
            _currentPhase = name;
            _detail = detail;
            phase.Status = "RUNNING";
            phase.StartedUtc = DateTimeOffset.UtcNow.ToString("O");
            phase.Detail = detail;
            WriteState();
            _trace("Dortelio IL2CPP chainloader adapter phase started: " + name);

            try
            {
                action();
                phase.Status = "READY";
                phase.CompletedUtc = DateTimeOffset.UtcNow.ToString("O");
                // The action may replace _detail, as the arm step does with the pointer text, and
                // that text then becomes the phase detail.
                phase.Detail = string.IsNullOrWhiteSpace(_detail) ? detail : _detail;
                _trace("Dortelio IL2CPP chainloader adapter phase completed: " + name);
                WriteState();
            }
            catch (Exception ex)
            {
                // The phase records the inner exception of a reflection wrapper, and the same
                // exception is rethrown with its stack preserved.
                Exception inner = Unwrap(ex);
                phase.Status = "FAILED";
                phase.CompletedUtc = DateTimeOffset.UtcNow.ToString("O");
                phase.ExceptionType = inner.GetType().FullName ?? inner.GetType().Name;
                phase.Detail = inner.Message ?? "";
                WriteState();
                if (!ReferenceEquals(ex, inner))
                {
                    ExceptionDispatchInfo.Capture(inner).Throw();
                }

                throw;
            }
        }

        private void CreateAdapterBoundary()
        {
            // Only records that the first phase ran.
            _adapterCreated = true;
        }

        /// <summary>
        /// Checks, without loading Dortelio.Loader into the runtime, everything the direct route
        /// needs; every check becomes a flag and the plan is ready only when all seven hold.
        /// </summary>
        private void PlanOpenAcaiChainloaderPort()
        {
            _chainloaderPortPlanCreated = true;
            _openAcaiCoreAssemblyPath = Path.Combine(_runtimeDirectory, "Dortelio.Loader.dll");
            // TryResolveRuntimeInvokeExport returns the export result, so this flag equals
            // _runtimeInvokeExportResolvable and a loaded library without the export counts as
            // both missing.
            _gameAssemblyResolvable = TryResolveRuntimeInvokeExport();
            // Only checks that the hook factory delegate is present; it is not called until the
            // arm phase.
            _nativeDetourFactoryResolvable = _preloaderServices.PrepareRuntimeInvokeHook != null;
            _basePluginResolvable = _loadRequiredType("BepInEx.Unity.IL2CPP", "BepInEx.Unity.IL2CPP.BasePlugin") != null;
            _manualLogSourceResolvable = _loadRequiredType("BepInEx.Core", "BepInEx.Logging.ManualLogSource") != null;
            // GetAssemblyName throws for a file that is not a managed assembly, which fails this
            // phase instead of returning false.
            _openAcaiCoreAssemblyResolvable = File.Exists(_openAcaiCoreAssemblyPath)
                                              && AssemblyName.GetAssemblyName(_openAcaiCoreAssemblyPath) != null;
            // The entrypoint check reads metadata only and matches the method by name, not by
            // signature.
            _openAcaiCoreEntrypointResolvable =
                _openAcaiCoreAssemblyResolvable && AssemblyHasMethod(_openAcaiCoreAssemblyPath, RuntimeEntryPointType, RuntimeEntryPointMethod);

            _chainloaderPortPlanReady = _gameAssemblyResolvable
                                        && _runtimeInvokeExportResolvable
                                        && _nativeDetourFactoryResolvable
                                        && _basePluginResolvable
                                        && _manualLogSourceResolvable
                                        && _openAcaiCoreAssemblyResolvable
                                        && _openAcaiCoreEntrypointResolvable;
            // Planning never clears the fallback requirement; only a successful arm does.
            _compatibilityExecutionFallbackRequired = true;
            // Example: export found but Dortelio.Loader.dll absent gives the detail "...
            // incomplete: Dortelio core assembly, Dortelio.Loader.RuntimeEntryPoint.Load", because
            // the entrypoint flag needs the assembly flag.
            _chainloaderPortPlanDetail = _chainloaderPortPlanReady
                ? "Dortelio resolved its native hook bridge, runtime invoke export, compatibility types, and direct core entrypoint. The next phase arms the owned trigger."
                : "Dortelio chainloader port readiness is incomplete: " + BuildMissingPortPlanDetail();
        }

        /// <summary>
        /// Adds the log source factory and entrypoint checks to the port plan; the invocation plan
        /// is ready only if the port plan already is.
        /// </summary>
        private void PlanOpenAcaiDirectCoreInvocation()
        {
            _directCoreInvocationPlanCreated = true;
            // Cleared here so a fresh plan starts unarmed; only the arm phase sets them.
            _directCoreInvocationArmed = false;
            _directCoreInvocationTriggerOwned = false;

            Type loggerType = _loadRequiredType("BepInEx.Core", "BepInEx.Logging.Logger");
            Type manualLogSourceType = _loadRequiredType("BepInEx.Core", "BepInEx.Logging.ManualLogSource");
            // Needs Logger.CreateLogSource(string) with a return type assignable to
            // ManualLogSource; a null type from either lookup gives false.
            _directCoreLogSourceFactoryResolvable = TryResolveCreateLogSource(loggerType, manualLogSourceType);
            // The interop preload callback was required non-null by the constructor, so it is
            // treated as resolvable.
            _interopPreloadResolvable = true;
            // Only combines two earlier flags; the Load parameter type is checked when the core
            // runs.
            _directCoreEntrypointSignatureResolvable = _openAcaiCoreEntrypointResolvable && _manualLogSourceResolvable;

            _directCoreInvocationPlanReady = _chainloaderPortPlanReady
                                             && _directCoreEntrypointSignatureResolvable
                                             && _directCoreLogSourceFactoryResolvable
                                             && _interopPreloadResolvable;
            _directCoreInvocationPlanDetail = _directCoreInvocationPlanReady
                ? "Dortelio direct core invocation can be armed: the trigger name, interop preload method, log source factory, and Dortelio.Loader.RuntimeEntryPoint.Load entrypoint are resolvable."
                : "Dortelio direct core invocation readiness is incomplete: " + BuildMissingDirectCoreInvocationDetail();
        }

        /// <summary>
        /// Installs the detour on il2cpp_runtime_invoke. Setup failures fall back to the
        /// compatibility route when CanUseCompatibilityFallback allows it and throw when it does
        /// not.
        /// </summary>
        private void ArmOpenAcaiDirectCoreInvocationTrigger()
        {
            // Returning after a fallback lets RunPhase mark this phase READY, while
            // _directCoreInvocationArmed stays false.
            if (!_directCoreInvocationPlanReady)
            {
                MarkDirectCoreFallback("Dortelio direct core invocation plan is not ready.");
                return;
            }

            try
            {
                // HookStatus calls are best-effort; InvokeHookStatus ignores a missing type, a
                // missing method or a failing call.
                InvokeHookStatus("MarkInitializing");
                if (!_runtimeInvokeExportResolvable)
                {
                    MarkDirectCoreFallback("Dortelio direct core invocation could not resolve il2cpp_runtime_invoke.");
                    return;
                }

                InvokeHookStatus("MarkGameAssemblyLoaded");
                InvokeHookStatus("MarkRuntimeInvokeExportFound", new[] { typeof(IntPtr) }, _runtimeInvokePointer);
                // The delegate goes into a field before it is handed to the hook factory so it
                // stays reachable.
                _directCoreInvokeDelegate = OnDirectCoreRuntimeInvoke;
                Delegate original;
                Action activate;
                // The factory returns a disposable for the prepared detour, the trampoline through
                // original, and an activate action; the catch only tries Dispose while activate
                // has not been attempted.
                _directCoreRuntimeInvokeDetour = _preloaderServices.PrepareRuntimeInvokeHook(
                    _runtimeInvokePointer,
                    _directCoreInvokeDelegate,
                    out original,
                    out activate);
                // An as-cast gives null for a trampoline of another delegate type, which is turned
                // into an exception here.
                RuntimeInvokeDetourDelegate originalInvoke = original as RuntimeInvokeDetourDelegate
                    ?? throw new InvalidOperationException("Dortelio runtime-invoke preparation returned an incompatible trampoline.");
                if (_directCoreRuntimeInvokeDetour == null || activate == null)
                {
                    throw new InvalidOperationException("Dortelio runtime-invoke preparation did not return a complete hook.");
                }

                // Releases the delegate-field write to the managed invocation callback.
                Volatile.Write(ref _directCoreOriginalInvoke, originalInvoke);
                // These flags are set before activate runs, so a callback that fires once the
                // detour is live sees an armed, owned trigger.
                _directCoreInvocationArmed = true;
                _directCoreInvocationTriggerOwned = true;
                _bepInExIl2CppChainloaderInstanceUsed = false;
                _compatibilityExecutionFallbackRequired = false;
                _compatibilityExecutionFallbackUsed = false;
                _directCoreInvocationFallbackReason = "";
                // Set before activate so that if activate throws, the catch treats the hook as
                // possibly live and does not dispose it or allow the fallback.
                _runtimeInvokeActivationAttempted = true;
                _runtimeInvokeDetourRetained = true;
                activate();
                // RunPhase copies this text into the arm phase's detail.
                _detail = "Dortelio direct core invocation trigger armed at " + _runtimeInvokePointerText + ".";
                InvokeHookStatus("MarkRuntimeInvokePatched", new[] { typeof(IntPtr) }, _runtimeInvokePointer);
            }
            catch (Exception ex)
            {
                Exception inner = Unwrap(ex);
                // From here on the callback forwards every call to the original function without
                // looking at method names.
                Volatile.Write(ref _runtimeInvokeActivationFailed, 1);
                _directCoreInvocationArmed = false;
                InvokeHookStatus("MarkRuntimeInvokePatchFailed", new[] { typeof(Exception) }, inner);
                // Cancelling is only tried before activation; if PrepareRuntimeInvokeHook itself
                // threw, the detour field is still null and TryCancelPreparedDirectCoreDetour
                // returns at once.
                if (!_runtimeInvokeActivationAttempted)
                {
                    TryCancelPreparedDirectCoreDetour();
                }
                // A detour counts as retained when the pointer is known and the compatibility
                // route cannot use the export alongside it.
                _runtimeInvokeDetourRetained = _runtimeInvokePointer != IntPtr.Zero
                    && !_preloaderServices.CanUseCompatibilityRuntimeInvoke(_runtimeInvokePointer);
                // Example: activate throws, so _runtimeInvokeActivationAttempted is true,
                // CanUseCompatibilityFallback returns false, and this throws; RunPhase marks the
                // arm phase FAILED and Initialize fails.
                if (!CanUseCompatibilityFallback())
                {
                    _compatibilityFallbackBlocked = true;
                    _compatibilityExecutionFallbackRequired = true;
                    _compatibilityExecutionFallbackUsed = false;
                    _directCoreInvocationFallbackReason =
                        "Startup hook state is uncertain or retained; compatibility fallback is blocked. Restart the game.";
                    throw new InvalidOperationException(_directCoreInvocationFallbackReason, inner);
                }

                // The exception is swallowed on this path, so the arm phase ends READY and
                // Initialize continues with the compatibility phases.
                MarkDirectCoreFallback("Dortelio direct core invocation trigger setup failed: " + inner.Message);
                _trace("Dortelio direct core invocation trigger setup failed; falling back to compatibility chainloader: " + inner);
            }
        }

        /// <summary>
        /// Creates, binds and initializes the BepInEx IL2CPPChainloader in three recorded phases,
        /// in that order, since each later phase needs the instance from the first.
        /// </summary>
        private void RunCompatibilityChainloaderPhases()
        {
            // Example: in compatibility-bridge mode no export lookup ran, the pointer is zero and
            // activation was never attempted, so the fallback is allowed without asking the
            // preloader services.
            if (!CanUseCompatibilityFallback())
            {
                _compatibilityFallbackBlocked = true;
                throw new InvalidOperationException(
                    "Compatibility chainloader cannot replace a live or uncertain owned runtime-invoke hook.");
            }

            // These flags are set before the phases run, so the state file reports the
            // compatibility route even if one of them fails.
            _bepInExIl2CppChainloaderInstanceUsed = true;
            _preloaderServices.PrepareCompatibilityLogging();
            _compatibilityExecutionFallbackRequired = true;
            _compatibilityExecutionFallbackUsed = true;
            RunPhase(
                "compatibility.create-bepinex-il2cpp-chainloader-instance",
                "Creating the compatibility IL2CPPChainloader instance.",
                CreateCompatibilityInstance);
            RunPhase(
                "compatibility.bind-preloader-chainloader-property",
                "Binding the compatibility chainloader instance to the legacy preloader property.",
                BindPreloaderChainloaderProperty);
            RunPhase(
                "compatibility.initialize-bepinex-il2cpp-chainloader-instance",
                "Initializing the compatibility IL2CPPChainloader instance through the Dortelio adapter.",
                InitializeCompatibilityInstance);
        }

        /// <summary>
        /// Marks the three compatibility phases READY with the given reason, without running them.
        /// </summary>
        private void SkipCompatibilityExecutionPhases(string detail)
        {
            MarkPhaseReady("compatibility.create-bepinex-il2cpp-chainloader-instance", detail);
            MarkPhaseReady("compatibility.bind-preloader-chainloader-property", detail);
            MarkPhaseReady("compatibility.initialize-bepinex-il2cpp-chainloader-instance", detail);
        }

        private void CreateCompatibilityInstance()
        {
            // The resolved type is used directly, and Activator.CreateInstance needs a public
            // parameterless constructor.
            _compatibilityChainloaderType = _loadRequiredType(
                "BepInEx.Unity.IL2CPP",
                "BepInEx.Unity.IL2CPP.IL2CPPChainloader");
            _compatibilityChainloaderTypeName = _compatibilityChainloaderType.FullName ?? _compatibilityChainloaderType.Name;
            _compatibilityChainloader = Activator.CreateInstance(_compatibilityChainloaderType);
            _compatibilityInstanceCreated = _compatibilityChainloader != null;
        }

        /// <summary>
        /// Stores the new instance in the non-public static Chainloader property of the BepInEx
        /// Preloader, so it must run after CreateCompatibilityInstance.
        /// </summary>
        private void BindPreloaderChainloaderProperty()
        {
            if (_compatibilityChainloader == null)
            {
                throw new InvalidOperationException("Compatibility IL2CPPChainloader instance has not been created.");
            }

            Type preloaderType = _loadRequiredType("BepInEx.Unity.IL2CPP", "BepInEx.Unity.IL2CPP.Preloader");
            PropertyInfo property = preloaderType.GetProperty(
                "Chainloader",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (property == null)
            {
                throw new MissingMemberException("BepInEx.Unity.IL2CPP.Preloader", "Chainloader");
            }

            // A null target is passed because the property is static.
            property.SetValue(null, _compatibilityChainloader);
            _preloaderChainloaderPropertyBound = true;
        }

        /// <summary>
        /// Calls the public instance Initialize(string) on the compatibility chainloader with a
        /// null argument.
        /// </summary>
        private void InitializeCompatibilityInstance()
        {
            if (_compatibilityChainloader == null || _compatibilityChainloaderType == null)
            {
                throw new InvalidOperationException("Compatibility IL2CPPChainloader instance has not been created.");
            }

            MethodInfo initializeMethod = _compatibilityChainloaderType.GetMethod(
                "Initialize",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(string) },
                null);
            if (initializeMethod == null)
            {
                throw new MissingMethodException(_compatibilityChainloaderTypeName, "Initialize");
            }

            // Writing state before the call leaves initializeInvoked true and initializeReturned
            // false in the file if Initialize throws or never returns.
            _initializeInvoked = true;
            WriteState();
            initializeMethod.Invoke(_compatibilityChainloader, new Object[] { null });
            _initializeReturned = true;
        }

        /// <summary>
        /// Rebuilds the whole JSON document from the current fields and phases on each call and
        /// hands it to ChainloaderBoundary.WriteStateFile; any exception is swallowed so a failed
        /// write does not stop startup.
        /// </summary>
        private void WriteState()
        {
            try
            {
                string statePath = Path.Combine(_runtimeDirectory, StateFileName);
                // Counts are taken case-insensitively; PENDING, RUNNING and unmarked phases count
                // as neither completed nor failed.
                int completedCount = _phases.Count(phase => string.Equals(phase.Status, "READY", StringComparison.OrdinalIgnoreCase));
                int failedCount = _phases.Count(phase => string.Equals(phase.Status, "FAILED", StringComparison.OrdinalIgnoreCase));
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("{");
                // The last argument is true for text values and false for numbers, booleans and
                // the nested logging JSON below.
                StateJson.AppendProperty(builder, "schema", "1", false);
                StateJson.AppendProperty(builder, "serviceKey", "openacai.loader.il2CppChainloaderAdapter", true);
                StateJson.AppendProperty(builder, "enteredUtc", _enteredUtc, true);
                StateJson.AppendProperty(builder, "updatedUtc", DateTimeOffset.UtcNow.ToString("O"), true);
                StateJson.AppendProperty(builder, "status", _status, true);
                StateJson.AppendProperty(builder, "detail", _detail, true);
                StateJson.AppendProperty(builder, "exceptionType", _exceptionType, true);
                StateJson.AppendProperty(builder, "mode", _mode, true);
                StateJson.AppendProperty(builder, "adapter", "Dortelio IL2CPP chainloader adapter", true);
                StateJson.AppendProperty(builder, "currentPhase", _currentPhase, true);
                StateJson.AppendProperty(builder, "phaseCount", _phases.Count.ToString(), false);
                StateJson.AppendProperty(builder, "completedPhaseCount", completedCount.ToString(), false);
                StateJson.AppendProperty(builder, "failedPhaseCount", failedCount.ToString(), false);
                StateJson.AppendProperty(builder, "openAcaiIl2CppChainloaderAdapterOwned", "true", false);
                StateJson.AppendProperty(builder, "bepInExIl2CppChainloaderInstanceUsed", StateJson.JsonBool(_bepInExIl2CppChainloaderInstanceUsed), false);
                StateJson.AppendProperty(builder, "openAcaiIl2CppChainloaderPortComplete", StateJson.JsonBool(_openAcaiIl2CppChainloaderPortComplete), false);
                StateJson.AppendProperty(builder, "adapterCreated", StateJson.JsonBool(_adapterCreated), false);
                StateJson.AppendProperty(builder, "openAcaiIl2CppChainloaderPortPlanCreated", StateJson.JsonBool(_chainloaderPortPlanCreated), false);
                StateJson.AppendProperty(builder, "openAcaiIl2CppChainloaderPortPlanReady", StateJson.JsonBool(_chainloaderPortPlanReady), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationPlanCreated", StateJson.JsonBool(_directCoreInvocationPlanCreated), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationPlanReady", StateJson.JsonBool(_directCoreInvocationPlanReady), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationArmed", StateJson.JsonBool(_directCoreInvocationArmed), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationTriggerOwned", StateJson.JsonBool(_directCoreInvocationTriggerOwned), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationTriggered", StateJson.JsonBool(_directCoreInvocationTriggered), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationExecuting", StateJson.JsonBool(_directCoreInvocationExecuting), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationExecuted", StateJson.JsonBool(_directCoreInvocationExecuted), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationFailed", StateJson.JsonBool(_directCoreInvocationFailed), false);
                StateJson.AppendProperty(builder, "openAcaiDirectCoreInvocationExceptionType", _directCoreInvocationExceptionType, true);
                StateJson.AppendProperty(builder, "directCoreInvocationFallbackReason", _directCoreInvocationFallbackReason, true);
                StateJson.AppendProperty(builder, "directCoreEntrypointSignatureResolvable", StateJson.JsonBool(_directCoreEntrypointSignatureResolvable), false);
                StateJson.AppendProperty(builder, "directCoreLogSourceFactoryResolvable", StateJson.JsonBool(_directCoreLogSourceFactoryResolvable), false);
                StateJson.AppendProperty(builder, "directCoreLogSourceCreated", StateJson.JsonBool(_directCoreLogSourceCreated), false);
                StateJson.AppendProperty(builder, "runtimeLogging", _preloaderServices.CreateLoggingStateJson(), false);
                StateJson.AppendProperty(builder, "interopPreloadResolvable", StateJson.JsonBool(_interopPreloadResolvable), false);
                StateJson.AppendProperty(builder, "interopPreloadInvoked", StateJson.JsonBool(_interopPreloadInvoked), false);
                StateJson.AppendProperty(builder, "interopPreloadReturned", StateJson.JsonBool(_interopPreloadReturned), false);
                // Mirrors interopPreloadInvoked under a second key.
                StateJson.AppendProperty(builder, "openAcaiInteropPreloadUsed", StateJson.JsonBool(_interopPreloadInvoked), false);
                StateJson.AppendProperty(builder, "directCoreLoadInvoked", StateJson.JsonBool(_directCoreLoadInvoked), false);
                StateJson.AppendProperty(builder, "directCoreLoadReturned", StateJson.JsonBool(_directCoreLoadReturned), false);
                StateJson.AppendProperty(builder, "runtimeInvokeDetourDisposed", StateJson.JsonBool(_runtimeInvokeDetourDisposed), false);
                StateJson.AppendProperty(builder, "runtimeInvokeDetourCleanupFailed", StateJson.JsonBool(_runtimeInvokeDetourCleanupFailed), false);
                StateJson.AppendProperty(builder, "runtimeInvokeActivationAttempted", StateJson.JsonBool(_runtimeInvokeActivationAttempted), false);
                StateJson.AppendProperty(builder, "runtimeInvokeDetourRetained", StateJson.JsonBool(_runtimeInvokeDetourRetained), false);
                StateJson.AppendProperty(builder, "runtimeInvokeTriggerRetired", StateJson.JsonBool(_runtimeInvokeTriggerRetired), false);
                // Example: a successful arm sets _runtimeInvokeDetourRetained, giving "process"; a
                // prepared detour disposed before activation gives "cancelled-before-activation";
                // otherwise "not-activated".
                StateJson.AppendProperty(
                    builder,
                    "runtimeInvokeHookLifetime",
                    _runtimeInvokeDetourRetained ? "process" : (_runtimeInvokeDetourDisposed ? "cancelled-before-activation" : "not-activated"),
                    true);
                StateJson.AppendProperty(builder, "compatibilityFallbackBlocked", StateJson.JsonBool(_compatibilityFallbackBlocked), false);
                StateJson.AppendProperty(builder, "runtimeInvokePointer", _runtimeInvokePointerText, true);
                StateJson.AppendProperty(builder, "directCoreTriggerMethod", DirectCoreTriggerMethod, true);
                StateJson.AppendProperty(builder, "directCoreInvocationPlanDetail", _directCoreInvocationPlanDetail, true);
                StateJson.AppendProperty(builder, "gameAssemblyResolvable", StateJson.JsonBool(_gameAssemblyResolvable), false);
                StateJson.AppendProperty(builder, "runtimeInvokeExportResolvable", StateJson.JsonBool(_runtimeInvokeExportResolvable), false);
                StateJson.AppendProperty(builder, "nativeDetourFactoryResolvable", StateJson.JsonBool(_nativeDetourFactoryResolvable), false);
                StateJson.AppendProperty(builder, "basePluginResolvable", StateJson.JsonBool(_basePluginResolvable), false);
                StateJson.AppendProperty(builder, "manualLogSourceResolvable", StateJson.JsonBool(_manualLogSourceResolvable), false);
                StateJson.AppendProperty(builder, "openAcaiCoreAssemblyResolvable", StateJson.JsonBool(_openAcaiCoreAssemblyResolvable), false);
                StateJson.AppendProperty(builder, "openAcaiCoreEntrypointResolvable", StateJson.JsonBool(_openAcaiCoreEntrypointResolvable), false);
                StateJson.AppendProperty(builder, "compatibilityExecutionFallbackRequired", StateJson.JsonBool(_compatibilityExecutionFallbackRequired), false);
                StateJson.AppendProperty(builder, "compatibilityExecutionFallbackUsed", StateJson.JsonBool(_compatibilityExecutionFallbackUsed), false);
                StateJson.AppendProperty(builder, "chainloaderPortPlanDetail", _chainloaderPortPlanDetail, true);
                StateJson.AppendProperty(builder, "openAcaiCoreAssembly", _openAcaiCoreAssemblyPath, true);
                StateJson.AppendProperty(builder, "compatibilityInstanceCreated", StateJson.JsonBool(_compatibilityInstanceCreated), false);
                StateJson.AppendProperty(builder, "preloaderChainloaderPropertyBound", StateJson.JsonBool(_preloaderChainloaderPropertyBound), false);
                StateJson.AppendProperty(builder, "initializeInvoked", StateJson.JsonBool(_initializeInvoked), false);
                StateJson.AppendProperty(builder, "initializeReturned", StateJson.JsonBool(_initializeReturned), false);
                StateJson.AppendProperty(builder, "compatibilityChainloaderType", _compatibilityChainloaderTypeName, true);
                StateJson.AppendProperty(builder, "compatibilityBridgeAssembly", _bridgePath, true);
                // Only reported here; this class neither reads nor writes that file.
                StateJson.AppendProperty(
                    builder,
                    "runtimeInvokeHookStateFile",
                    Path.Combine(_gameRoot, "BepInEx", "plugins", "OpenACAILoader", "openacai-il2cpp-hook-state.json"),
                    true);
                StateJson.AppendProperty(builder, "runtimeDirectory", _runtimeDirectory, true);
                StateJson.AppendProperty(builder, "compatibilityDirectory", _compatibilityDirectory, true);
                StateJson.AppendProperty(builder, "bepInExCoreDirectory", _bepInExCoreDirectory, true);
                StateJson.AppendPhases(builder, _phases);
                ChainloaderBoundary.WriteStateFile(statePath, builder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The MarkPhase helpers set a phase's status without running anything and leave
        /// _currentPhase unchanged.
        /// </summary>
        private void MarkPhasePending(string name, string detail)
        {
            MarkPhase(name, "PENDING", "", detail);
        }

        private void MarkPhaseRunning(string name, string detail)
        {
            MarkPhase(name, "RUNNING", "", detail);
        }

        private void MarkPhaseReady(string name, string detail)
        {
            MarkPhase(name, "READY", "", detail);
        }

        /// <summary>
        /// The exception type of a reflection wrapper's inner exception is recorded, not the
        /// wrapper's.
        /// </summary>
        private void MarkPhaseFailed(string name, Exception exception, string detail)
        {
            Exception inner = Unwrap(exception);
            MarkPhase(name, "FAILED", inner.GetType().FullName ?? inner.GetType().Name, detail);
        }

        private void MarkPhase(string name, string status, string exceptionType, string detail)
        {
            // Unknown names make First throw, as in RunPhase.
            PhaseRecord phase = _phases.First(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            phase.Status = status;
            // An existing start time is kept, so a phase marked PENDING and later RUNNING keeps
            // its first timestamp.
            if (string.IsNullOrWhiteSpace(phase.StartedUtc))
            {
                phase.StartedUtc = DateTimeOffset.UtcNow.ToString("O");
            }

            // Only READY and FAILED set a completion time; PENDING and RUNNING leave any earlier
            // one in place.
            if (string.Equals(status, "READY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "FAILED", StringComparison.OrdinalIgnoreCase))
            {
                phase.CompletedUtc = DateTimeOffset.UtcNow.ToString("O");
            }

            phase.ExceptionType = exceptionType ?? "";
            phase.Detail = detail ?? "";
            WriteState();
        }

        /// <summary>
        /// Records why the direct route was abandoned and clears the armed and owned flags, so
        /// InitializeCore takes the compatibility route; it does not throw.
        /// </summary>
        private void MarkDirectCoreFallback(string reason)
        {
            _directCoreInvocationArmed = false;
            _directCoreInvocationTriggerOwned = false;
            _compatibilityExecutionFallbackRequired = true;
            _compatibilityExecutionFallbackUsed = false;
            // A null reason is replaced with a general message so the state file never holds null
            // here.
            _directCoreInvocationFallbackReason = reason ?? "Dortelio direct core invocation fell back to compatibility execution.";
            _detail = _directCoreInvocationFallbackReason;
        }

        /// <summary>
        /// Loads the game's native library through NativeLibrary and looks up
        /// il2cpp_runtime_invoke, storing the handle, the pointer and its text for the arm step and
        /// the state file.
        /// </summary>
        private bool TryResolveRuntimeInvokeExport()
        {
            // On a load failure the pointer and its text are cleared, so the fallback check later
            // sees no pointer.
            if (!NativeLibrary.TryLoad(_preloaderServices.GetGameAssemblyPath(), out _gameAssemblyHandle))
            {
                _runtimeInvokeExportResolvable = false;
                _runtimeInvokePointer = IntPtr.Zero;
                _runtimeInvokePointerText = "";
                return false;
            }

            // A failed lookup leaves the out pointer zero, and a zero pointer also counts as not
            // found.
            _runtimeInvokeExportResolvable = NativeLibrary.TryGetExport(
                       _gameAssemblyHandle,
                       "il2cpp_runtime_invoke",
                       out _runtimeInvokePointer)
                                     && _runtimeInvokePointer != IntPtr.Zero;
            _runtimeInvokePointerText = FormatPointer(_runtimeInvokePointer);
            if (!_runtimeInvokeExportResolvable)
            {
                // The library handle is released only when the export is missing; on success it
                // stays loaded for the life of the adapter.
                NativeLibrary.Free(_gameAssemblyHandle);
                _gameAssemblyHandle = IntPtr.Zero;
            }

            return _runtimeInvokeExportResolvable;
        }

        /// <summary>
        /// Runs on whichever thread calls il2cpp_runtime_invoke once the detour is active. Every
        /// call is forwarded to the original function, and the first Internal_ActiveSceneChanged
        /// call also runs the core before it is forwarded.
        /// </summary>
        private IntPtr OnDirectCoreRuntimeInvoke(IntPtr method, IntPtr obj, IntPtr parameters, IntPtr exc)
        {
            RuntimeInvokeDetourDelegate originalInvoke = Volatile.Read(ref _directCoreOriginalInvoke);
            // After the claim or an arming failure, calls skip the name lookup and lock; this
            // includes invokes made while the core itself is running.
            if (Volatile.Read(ref _directCoreExecutionClaimed) != 0
                || Volatile.Read(ref _runtimeInvokeActivationFailed) != 0)
            {
                return originalInvoke(method, obj, parameters, exc);
            }

            // An empty name from a failed lookup never matches, so such calls are forwarded.
            string methodName = TryGetIl2CppMethodName(method);
            if (!string.Equals(methodName, DirectCoreTriggerMethod, StringComparison.Ordinal))
            {
                return originalInvoke(method, obj, parameters, exc);
            }

            bool shouldExecute = false;
            lock (_directCoreSync)
            {
                // The claim is checked under the lock and made with CompareExchange. Example: two
                // threads both hit Internal_ActiveSceneChanged; the first swaps 0 to 1 and
                // executes, the second gets 1 back and only forwards.
                if (_runtimeInvokeActivationFailed == 0
                    && _directCoreInvocationArmed
                    && Interlocked.CompareExchange(ref _directCoreExecutionClaimed, 1, 0) == 0)
                {
                    _directCoreInvocationTriggered = true;
                    _directCoreInvocationExecuting = true;
                    shouldExecute = true;
                    _status = "RUNNING";
                    _currentPhase = "openacai.execute-direct-core-runtime";
                    _detail = "Unity method " + methodName + " triggered Dortelio direct core runtime execution.";
                    MarkPhaseRunning("openacai.execute-direct-core-runtime", _detail);
                    InvokeHookStatus("MarkChainloaderExecuting", new[] { typeof(string) }, methodName);
                    WriteChainloaderState("RUNNING", _detail);
                }
            }

            // The core runs outside the lock, so other callers are not held behind it; they take
            // the fast path above.
            if (shouldExecute)
            {
                try
                {
                    ExecuteDirectCoreRuntime();
                    InvokeHookStatus("MarkChainloaderExecuted");
                }
                catch (Exception ex)
                {
                    Exception inner = Unwrap(ex);
                    _directCoreInvocationFailed = true;
                    _directCoreInvocationExceptionType = inner.GetType().FullName ?? inner.GetType().Name;
                    _status = "FAILED";
                    _detail = "Dortelio direct core runtime execution failed: " + inner.Message;
                    MarkPhaseFailed("openacai.execute-direct-core-runtime", inner, _detail);
                    InvokeHookStatus("MarkChainloaderFailed", new[] { typeof(Exception) }, inner);
                    WriteChainloaderState("FAILED", _detail, _directCoreInvocationExceptionType);
                    _trace("Dortelio direct core runtime execution failed: " + inner);
                }
                finally
                {
                    // Whether the run succeeded or failed, the trigger is retired under the lock;
                    // the detour stays installed and keeps forwarding calls.
                    lock (_directCoreSync)
                    {
                        _directCoreInvocationExecuting = false;
                        _directCoreInvocationArmed = false;
                        _runtimeInvokeTriggerRetired = true;
                        WriteState();
                    }
                }
            }

            // The triggering Unity method itself runs here, after the core has finished.
            return originalInvoke(method, obj, parameters, exc);
        }

        /// <summary>
        /// Runs the direct core route in a fixed order: native logging, interop preload, a BepInEx
        /// log source, then the static Dortelio.Loader.RuntimeEntryPoint.Load with that source. Any
        /// failure propagates to OnDirectCoreRuntimeInvoke.
        /// </summary>
        private void ExecuteDirectCoreRuntime()
        {
            _preloaderServices.AttachNativeRuntimeLogging();
            // Each step records a flag and writes state before and after it, so a stall shows
            // which call did not return.
            _interopPreloadInvoked = true;
            WriteState();
            _preloadInteropAssemblies();
            _interopPreloadReturned = true;
            WriteState();

            Type manualLogSourceType = _loadRequiredType("BepInEx.Core", "BepInEx.Logging.ManualLogSource");
            Type loggerType = _loadRequiredType("BepInEx.Core", "BepInEx.Logging.Logger");
            // Looked up again here rather than reusing the planning check, which kept only a bool.
            MethodInfo createLogSourceMethod = loggerType.GetMethod(
                "CreateLogSource",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { typeof(string) },
                null);
            if (createLogSourceMethod == null)
            {
                throw new MissingMethodException(loggerType.FullName, "CreateLogSource");
            }

            object logSource = createLogSourceMethod.Invoke(null, new Object[] { "Dortelio Loader Core" });
            // The created source must be a ManualLogSource because Load is looked up with exactly
            // that parameter type.
            if (logSource == null || !manualLogSourceType.IsInstanceOfType(logSource))
            {
                throw new InvalidOperationException("Dortelio direct core invocation could not create a ManualLogSource.");
            }

            _directCoreLogSourceCreated = true;
            WriteState();

            // Reusing an already loaded Dortelio.Loader avoids a second copy in the default
            // context, whose types would not match those of the first.
            Assembly coreAssembly = BootstrapAssemblies.FindLoaded("Dortelio.Loader")
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(_openAcaiCoreAssemblyPath);
            // GetType with throwOnError true throws TypeLoadException when the type is missing
            // instead of returning null.
            Type entryPointType = coreAssembly.GetType(RuntimeEntryPointType, true, false);
            // Load must be static and non-public with a single ManualLogSource parameter; the
            // planning check matched only the name.
            MethodInfo entryPointMethod = entryPointType.GetMethod(
                RuntimeEntryPointMethod,
                BindingFlags.Static | BindingFlags.NonPublic,
                null,
                new[] { manualLogSourceType },
                null);
            if (entryPointMethod == null)
            {
                throw new MissingMethodException(RuntimeEntryPointType, RuntimeEntryPointMethod);
            }

            _directCoreLoadInvoked = true;
            WriteState();
            WriteChainloaderState("RUNNING", "Dortelio direct core runtime is invoking Dortelio.Loader.RuntimeEntryPoint.Load.");
            // An exception from Load arrives wrapped in TargetInvocationException and is unwrapped
            // by the caller.
            entryPointMethod.Invoke(null, new[] { logSource });
            _directCoreLoadReturned = true;
            _directCoreInvocationExecuted = true;
            _directCoreInvocationFailed = false;
            _directCoreInvocationExceptionType = "";
            // The port counts as complete only after Load has returned.
            _openAcaiIl2CppChainloaderPortComplete = true;
            _status = "READY";
            _currentPhase = "";
            _detail = "Dortelio direct core runtime executed successfully.";
            MarkPhaseReady("openacai.execute-direct-core-runtime", _detail);
            // The last argument marks the port complete in the chainloader state.
            WriteChainloaderState(
                "READY",
                "Dortelio direct core runtime executed successfully without upstream BepInEx IL2CPP chainloader execution or hooks.",
                "",
                true);
        }

        /// <summary>
        /// Sends the adapter's directories, entry time, mode and bridge path with the given status
        /// to ChainloaderBoundary.WriteState; the exception type defaults to empty and the port to
        /// incomplete.
        /// </summary>
        private void WriteChainloaderState(string status, string detail, string exceptionType = "", bool portComplete = false)
        {
            ChainloaderBoundary.WriteState(
                _gameRoot,
                _runtimeDirectory,
                _compatibilityDirectory,
                _bepInExCoreDirectory,
                _enteredUtc,
                _mode,
                status,
                _bridgePath,
                false,
                false,
                exceptionType,
                detail,
                portComplete);
        }

        /// <summary>
        /// The fallback is allowed only before activation was attempted, and then only with no
        /// resolved pointer or with the preloader services confirming the export can still be used.
        /// Example: pointer found, activation never attempted, services return false gives false.
        /// </summary>
        private bool CanUseCompatibilityFallback()
        {
            return !_runtimeInvokeActivationAttempted
                   && (_runtimeInvokePointer == IntPtr.Zero
                       || _preloaderServices.CanUseCompatibilityRuntimeInvoke(_runtimeInvokePointer));
        }

        /// <summary>
        /// Disposes a detour that was prepared but not activated. On success the trampoline is
        /// cleared; on failure the error is reported and not rethrown, and state is written either
        /// way.
        /// </summary>
        private void TryCancelPreparedDirectCoreDetour()
        {
            IDisposable detour = _directCoreRuntimeInvokeDetour;
            if (detour == null)
            {
                return;
            }

            try
            {
                detour.Dispose();
                // The fields are cleared only after Dispose succeeds, so a failed Dispose leaves
                // them as they were.
                _directCoreRuntimeInvokeDetour = null;
                _directCoreOriginalInvoke = null;
                _runtimeInvokeDetourDisposed = true;
            }
            catch (Exception ex)
            {
                _runtimeInvokeDetourCleanupFailed = true;
                InvokeHookStatus("MarkRuntimeInvokeCleanupFailed", new[] { typeof(Exception) }, Unwrap(ex));
                _trace("Dortelio prepared runtime-invoke hook cleanup failed: " + ex);
            }
            finally
            {
                WriteState();
            }
        }

        /// <summary>
        /// Reads an IL2CPP method's name through Il2CppInterop's
        /// IL2CPP.il2cpp_method_get_name(IntPtr), which yields a pointer to an ANSI string. Any
        /// failure returns an empty string.
        /// </summary>
        private string TryGetIl2CppMethodName(IntPtr method)
        {
            try
            {
                // This runs for each runtime invoke until the trigger is claimed, so the
                // MethodInfo is cached after the first successful lookup.
                if (_il2CppMethodGetNameMethod == null)
                {
                    Type il2cppType = _loadRequiredType("Il2CppInterop.Runtime", "Il2CppInterop.Runtime.IL2CPP");
                    _il2CppMethodGetNameMethod = il2cppType.GetMethod(
                        "il2cpp_method_get_name",
                        BindingFlags.Static | BindingFlags.Public,
                        null,
                        new[] { typeof(IntPtr) },
                        null);
                }

                if (_il2CppMethodGetNameMethod == null)
                {
                    return "";
                }

                object value = _il2CppMethodGetNameMethod.Invoke(null, new Object[] { method });
                // A result that is not an IntPtr becomes IntPtr.Zero, for which PtrToStringAnsi
                // returns null and the method returns an empty string.
                IntPtr namePtr = value is IntPtr ? (IntPtr)value : IntPtr.Zero;
                return Marshal.PtrToStringAnsi(namePtr) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Calls a parameterless HookStatus method by name.
        /// </summary>
        private void InvokeHookStatus(string methodName)
        {
            InvokeHookStatus(methodName, Type.EmptyTypes, Array.Empty<object>());
        }

        /// <summary>
        /// Looks up a public static HookStatus method by name and exact parameter types and calls
        /// it with args. A missing type or method, or a call that throws, is ignored.
        /// </summary>
        private void InvokeHookStatus(string methodName, Type[] parameterTypes, params object[] args)
        {
            try
            {
                Type hookStatusType = _loadRequiredType("BepInEx.Unity.IL2CPP", "BepInEx.Unity.IL2CPP.HookStatus");
                // The types must match exactly; for example "MarkRuntimeInvokeExportFound" is
                // found only as an overload taking one IntPtr.
                MethodInfo method = hookStatusType.GetMethod(
                    methodName,
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    parameterTypes ?? Type.EmptyTypes,
                    null);
                if (method != null)
                {
                    method.Invoke(null, args ?? Array.Empty<object>());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats a pointer as uppercase hex without padding: 4096 gives "0x1000", and zero gives
        /// "0x0".
        /// </summary>
        private static string FormatPointer(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
            {
                return "0x0";
            }

            return "0x" + pointer.ToInt64().ToString("X");
        }

        /// <summary>
        /// True only when Logger has a public static CreateLogSource(string) whose return type is
        /// ManualLogSource or a subtype of it.
        /// </summary>
        private static bool TryResolveCreateLogSource(Type loggerType, Type manualLogSourceType)
        {
            if (loggerType == null || manualLogSourceType == null)
            {
                return false;
            }

            MethodInfo method = loggerType.GetMethod(
                "CreateLogSource",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { typeof(string) },
                null);
            return method != null && manualLogSourceType.IsAssignableFrom(method.ReturnType);
        }

        /// <summary>
        /// Searches the assembly file's metadata with PEReader, without loading it into the
        /// runtime, for a type with the exact full name that declares a method with the given name.
        /// Only the first matching type is searched, and any read or format error gives false.
        /// </summary>
        private static bool AssemblyHasMethod(string assemblyPath, string typeFullName, string methodName)
        {
            try
            {
                using (FileStream stream = File.OpenRead(assemblyPath))
                using (PEReader peReader = new PEReader(stream))
                {
                    // A PE file without metadata, such as a native DLL, cannot hold the type.
                    if (!peReader.HasMetadata)
                    {
                        return false;
                    }

                    MetadataReader reader = peReader.GetMetadataReader();
                    foreach (TypeDefinitionHandle handle in reader.TypeDefinitions)
                    {
                        TypeDefinition type = reader.GetTypeDefinition(handle);
                        string fullName = ReadTypeFullName(reader, type);
                        if (!string.Equals(fullName, typeFullName, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        foreach (MethodDefinitionHandle methodHandle in type.GetMethods())
                        {
                            MethodDefinition method = reader.GetMethodDefinition(methodHandle);
                            string name = reader.GetString(method.Name);
                            if (string.Equals(name, methodName, StringComparison.Ordinal))
                            {
                                return true;
                            }
                        }

                        // A matching type without the method ends the search; later types with the
                        // same name are not searched.
                        return false;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Example: namespace Dortelio.Loader and name RuntimeEntryPoint give
        /// "Dortelio.Loader.RuntimeEntryPoint". An empty namespace gives the bare name.
        /// </summary>
        private static string ReadTypeFullName(MetadataReader reader, TypeDefinition typeDefinition)
        {
            string name = reader.GetString(typeDefinition.Name);
            string ns = reader.GetString(typeDefinition.Namespace);
            return string.IsNullOrEmpty(ns) ? name : ns + "." + name;
        }

        /// <summary>
        /// Lists the failed port checks by label. Example: export missing and the core DLL absent
        /// give "GameAssembly, il2cpp_runtime_invoke, Dortelio core assembly,
        /// Dortelio.Loader.RuntimeEntryPoint.Load", since each listed flag depends on another
        /// listed one.
        /// </summary>
        private string BuildMissingPortPlanDetail()
        {
            List<string> missing = new List<string>();
            AddMissing(missing, _gameAssemblyResolvable, "GameAssembly");
            AddMissing(missing, _runtimeInvokeExportResolvable, "il2cpp_runtime_invoke");
            AddMissing(missing, _nativeDetourFactoryResolvable, "native detour factory");
            AddMissing(missing, _basePluginResolvable, "BasePlugin compatibility type");
            AddMissing(missing, _manualLogSourceResolvable, "ManualLogSource");
            AddMissing(missing, _openAcaiCoreAssemblyResolvable, "Dortelio core assembly");
            AddMissing(missing, _openAcaiCoreEntrypointResolvable, RuntimeEntryPointName);
            // The fallback text appears only if this is called when every flag is true.
            return missing.Count == 0 ? "unknown readiness issue" : string.Join(", ", missing);
        }

        /// <summary>
        /// Lists the failed direct-invocation checks; an unready port plan is listed first because
        /// it blocks this plan too.
        /// </summary>
        private string BuildMissingDirectCoreInvocationDetail()
        {
            List<string> missing = new List<string>();
            AddMissing(missing, _chainloaderPortPlanReady, "chainloader port readiness");
            AddMissing(missing, _directCoreEntrypointSignatureResolvable, "direct core entrypoint signature");
            AddMissing(missing, _directCoreLogSourceFactoryResolvable, "Logger.CreateLogSource");
            AddMissing(missing, _interopPreloadResolvable, "Dortelio interop preload callback");
            return missing.Count == 0 ? "unknown direct invocation readiness issue" : string.Join(", ", missing);
        }

        /// <summary>
        /// Adds the label only when its check failed, keeping the order of the calls.
        /// </summary>
        private static void AddMissing(List<string> missing, bool ready, string name)
        {
            if (!ready)
            {
                missing.Add(name);
            }
        }

        /// <summary>
        /// Unwraps exactly one level. Example: a TargetInvocationException wrapping another
        /// TargetInvocationException that wraps X returns the middle wrapper, not X.
        /// </summary>
        private static Exception Unwrap(Exception ex)
        {
            TargetInvocationException targetInvocation = ex as TargetInvocationException;
            return targetInvocation != null && targetInvocation.InnerException != null
                ? targetInvocation.InnerException
                : ex;
        }

        /// <summary>
        /// Cdecl delegate with the four pointer arguments of il2cpp_runtime_invoke: method, target
        /// object, argument array and exception out-pointer; used for both the detour and the
        /// trampoline.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr RuntimeInvokeDetourDelegate(IntPtr method, IntPtr obj, IntPtr parameters, IntPtr exc);
    }
}
