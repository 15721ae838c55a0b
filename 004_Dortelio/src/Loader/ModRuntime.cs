/*
 * Loads native mods once, in dependency order, and drives their lifecycle. Load wraps each planned
 * candidate in a LoadedMod record and links it to the records it requires. Each enabled, hostable
 * candidate is then validated, bound by reflection, and run: its constructor or entry method
 * first, then the startup hooks. A failure marks the mod failed and cleans it up at once. Start
 * may be called before Load finishes; the request is remembered and honoured when loading ends.
 * Dispatch sends a hook to live mods between Start and Shutdown. Every change is published as a
 * fresh snapshot read through State.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Threading;

namespace Dortelio.Loader;

/// <summary>Owns the native mod load, ordering, lifecycle, and cleanup boundary.</summary>
public static class ModRuntime
{
    public const string ServiceKey = "openacai.loader.nativeModRuntime";
    internal const string RetiredLifecycleMessage = "Use ModRuntime.State. Lifecycle planning is retired; this view is derived from the native mod runtime.";
    /// <summary>
    /// Holds the records in planned order. Startup and Dispatch walk this order, and Shutdown walks
    /// it in reverse.
    /// </summary>
    private static readonly List<LoadedMod> Mods = [];
    /// <summary>
    /// Run in this order after the entrypoint. Start is left out because it is sent later by
    /// Start().
    /// </summary>
    private static readonly Hook[] StartupHooks = [Hook.Initialize, Hook.Awake, Hook.Load, Hook.Enable];
    private static readonly Hook[] CleanupHooks = [Hook.Disable, Hook.Shutdown, Hook.Dispose];
    /// <summary>
    /// Readers see this all-false, empty snapshot until the first Publish.
    /// </summary>
    private static ModRuntimeSnapshot _state = new(false, false, false, false, Array.Empty<ModRuntimeEntry>());
    private static volatile bool _executionEnabled;
    /// <summary>
    /// These flags keep the call order: Load runs once, Start only after loading has completed, and
    /// nothing starts or dispatches once stopped.
    /// </summary>
    private static bool _loadAttempted, _loadCompleted, _startRequested, _started, _stopped;
    /// <summary>
    /// Pairs with the Volatile.Write in Publish, so a reader gets a completely built snapshot.
    /// </summary>
    public static ModRuntimeSnapshot State => Volatile.Read(ref _state);
    public static bool ExecutionEnabled => _executionEnabled;

    internal static void Load(ModInventoryState inventory, bool ownedDriverActive)
    {
        if (_loadAttempted) return;
        // The flag is set before any work. If an exception escapes Load, later calls still return
        // at once and _loadCompleted stays false.
        _loadAttempted = true;
        _executionEnabled = ownedDriverActive;
        var plan = ModDependencies.Plan(ModHost.GetStartupCandidates(inventory));
        // Built in two passes because Required points at other records, which must all exist
        // before they can be linked.
        var planned = plan.Ordered.ToDictionary(candidate => candidate, candidate => new LoadedMod(candidate));
        foreach (var candidate in plan.Ordered)
        {
            var mod = planned[candidate];
            mod.Required = plan.Required[candidate].Select(required => planned[required]).ToArray();
            Mods.Add(mod);
        }

        foreach (var mod in Mods)
        {
            var candidate = mod.Candidate;
            // Disabled and metadata-only candidates are recorded as skipped with zero load time
            // and never bound.
            if (!candidate.Enabled || candidate.MetadataOnly)
            {
                mod.Status = "Skipped";
                mod.Detail = candidate.Detail;
                RecordLoad(mod, "skipped", 0, mod.Detail);
                continue;
            }
            // Without the owned driver every remaining mod is deferred, and no mod code runs.
            if (!ownedDriverActive)
            {
                mod.Status = "Deferred";
                mod.Detail = "Native mods require the Dortelio Unity driver; legacy native Unity support is active.";
                RecordLoad(mod, "deferred", 0, mod.Detail);
                continue;
            }
            var stopwatch = Stopwatch.StartNew();
            string? structuredError = null;
            var phase = "startup validation";
            try
            {
                // Every check throws, so all failures take the same catch path. The phase variable
                // records the stage that failed.
                if (plan.Issues.TryGetValue(candidate, out var issue)) throw new InvalidOperationException(issue);
                if (!candidate.Hostable) throw new InvalidOperationException(candidate.Detail);
                RequireDependencies(mod);
                // The manifest is checked both before and after binding, so a change made while
                // the assembly loads is caught before any mod code runs.
                ModHost.RequireUnchangedManifest(candidate);
                phase = "startup binding";
                Bind(mod);
                ModHost.RequireUnchangedManifest(candidate);
                phase = mod.Constructor != null ? "startup constructor" : "startup entrypoint";
                // Set before the call so that Cleanup runs the disable, shutdown and dispose hooks
                // even when the constructor or entry method throws.
                mod.EntrypointInvoked = true;
                if (mod.Constructor != null) mod.Instance = mod.Constructor.Invoke(null);
                else mod.Entrypoint!();
                mod.EntrypointCompleted = true;
                foreach (var hook in StartupHooks)
                {
                    phase = "startup " + hook;
                    // Required mods are checked again before each hook, so a dependency marked
                    // failed stops this mod mid-startup.
                    RequireDependencies(mod);
                    // Delegate equality compares method and target, so an Initialize hook bound to
                    // the same static method as the entrypoint is not run a second time.
                    if (hook == Hook.Initialize && mod.Callbacks.TryGetValue(hook, out var initialize) && initialize == mod.Entrypoint) continue;
                    Invoke(mod, hook);
                }
                mod.Loaded = true; mod.Status = "Loaded"; mod.Detail = "Entrypoint and startup callbacks completed.";
            }
            catch (Exception error)
            {
                // The load record gets only the message, while Fail logs the full exception text.
                structuredError = phase + ": " + FailureMessage(error);
                Fail(mod, phase, error);
                Cleanup(mod);
            }
            finally { stopwatch.Stop(); }
            RecordLoad(mod, structuredError == null ? "loaded" : "failed", stopwatch.Elapsed.TotalMilliseconds, structuredError);
        }
        _loadCompleted = true;
        Publish();
        // Honours a Start call that arrived before loading completed.
        if (_startRequested) Start();
    }

    internal static void Start()
    {
        // Set before the guard so that an early call is remembered for Load to act on.
        _startRequested = true;
        if (!_loadCompleted || _started || _stopped) return;
        _started = true;
        // Start goes through Dispatch, so it reaches the same filtered set of mods as later hooks.
        Dispatch(Hook.Start);
        Publish();
    }

    internal static void Dispatch(Hook hook)
    {
        if (!_loadCompleted || !_started || _stopped) return;
        foreach (var mod in Mods)
        {
            // Skipped, deferred and failed mods never receive hooks. A mod that fails here keeps
            // Loaded but is skipped from then on.
            if (!mod.Loaded || mod.Failed) continue;
            // A failing mod is marked and published at once. Mods that require it will then fail
            // their dependency check on their next dispatch.
            try { RequireDependencies(mod); Invoke(mod, hook); }
            catch (Exception error) { Fail(mod, hook.ToString(), error); Publish(); }
        }
    }

    internal static void Shutdown()
    {
        if (_stopped) return;
        _stopped = true;
        // Reverse order cleans up dependants before the mods they require.
        for (var index = Mods.Count - 1; index >= 0; index--) Cleanup(Mods[index]);
        Publish();
    }

    private static void Cleanup(LoadedMod mod)
    {
        // Only mods whose entrypoint was at least attempted are cleaned, and each is cleaned once,
        // whether after a failure or at Shutdown.
        if (!mod.EntrypointInvoked || mod.CleanupAttempted) return;
        mod.CleanupAttempted = true;
        foreach (var hook in CleanupHooks)
        {
            // Each hook runs in its own try, so a throwing Disable does not skip Shutdown or
            // Dispose.
            try { Invoke(mod, hook); }
            catch (Exception error) { Fail(mod, hook.ToString(), error); }
        }
        // A failed mod keeps the "Failed" status instead of being marked "Stopped".
        if (!mod.Failed) mod.Status = "Stopped";
    }

    /// <summary>
    /// Reads the last published snapshot rather than the live records. Both paths are compared
    /// case-insensitively.
    /// </summary>
    internal static bool IsLoaded(string manifestPath, string assemblyPath) => State.Mods.Any(mod => mod.Loaded &&
        string.Equals(mod.ManifestPath, manifestPath, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(mod.AssemblyPath, assemblyPath, StringComparison.OrdinalIgnoreCase));

    private static void Bind(LoadedMod mod)
    {
        var candidate = mod.Candidate;
        // Hook names are validated before the assembly is opened, so an unsupported name fails
        // without loading anything.
        foreach (var plan in candidate.ExecutionPlan.LifecycleHookPlans)
            if (!TryParseHook(plan.HookName, out _)) throw new InvalidOperationException("Unsupported native lifecycle hook: " + plan.HookName);

        var expectedPath = Path.GetFullPath(candidate.AssemblyPath);
        Guid expectedModuleVersion;
        // The module version id is read straight from the file. The check below then detects when
        // LoadFrom returns an assembly from another location or a different build.
        using (var stream = File.OpenRead(expectedPath))
        using (var reader = new System.Reflection.PortableExecutable.PEReader(stream))
        {
            var metadata = reader.GetMetadataReader();
            expectedModuleVersion = metadata.GetGuid(metadata.GetModuleDefinition().Mvid);
        }
        var assembly = Assembly.LoadFrom(expectedPath);
        if (!string.Equals(Path.GetFullPath(assembly.Location), expectedPath, StringComparison.OrdinalIgnoreCase) ||
            assembly.ManifestModule.ModuleVersionId != expectedModuleVersion)
            throw new InvalidOperationException("The runtime resolved a different native assembly than the selected package.");
        // Throws if the type is missing, and matches its name case-sensitively.
        var type = assembly.GetType(candidate.MatchedEntrypointTypeName, true, false)!;
        if (!type.IsVisible || type.ContainsGenericParameters) throw new InvalidOperationException("The native entrypoint type must be public and closed (non-generic).");
        // Constructor mode needs a public parameterless constructor. Otherwise the entrypoint must
        // be a static method that passes BindCallback.
        if (candidate.ExecutionPlan.RequiresInstance)
        {
            if (!type.IsClass || type.IsAbstract) throw new InvalidOperationException("A constructor entrypoint must be a concrete class.");
            mod.Constructor = type.GetConstructor(Type.EmptyTypes) ?? throw new MissingMethodException(type.FullName, ".ctor()");
        }
        else mod.Entrypoint = BindCallback(type, candidate.EntrypointMethodName);
        foreach (var plan in candidate.ExecutionPlan.LifecycleHookPlans)
        {
            if (!TryParseHook(plan.HookName, out var hook)) throw new InvalidOperationException("Unsupported native lifecycle hook: " + plan.HookName);
            var callback = BindCallback(type, plan.MethodName);
            // Aliases such as "init" and "initialize" may both be listed only if they name the
            // same method.
            if (mod.Callbacks.TryGetValue(hook, out var existing) && existing != callback)
                throw new InvalidOperationException("Conflicting native lifecycle aliases for " + hook + ".");
            mod.Callbacks[hook] = callback;
        }
    }

    private static Action BindCallback(Type type, string name)
    {
        // Only public static methods declared on the type itself, with no parameters and no
        // generic arguments, are considered. Overloads that take parameters do not cause
        // ambiguity.
        var methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static).Where(method => method.Name == name && !method.IsGenericMethod && method.GetParameters().Length == 0).ToArray();
        // Methods marked as async state machines are rejected even though they return void.
        if (methods.Length != 1 || methods[0].ReturnType != typeof(void) || methods[0].IsDefined(typeof(System.Runtime.CompilerServices.AsyncStateMachineAttribute), false))
            throw new InvalidOperationException(type.FullName + "." + name + " must be an unambiguous public static, non-generic, synchronous void method with no parameters.");
        return (Action)methods[0].CreateDelegate(typeof(Action));
    }

    internal static bool TryParseHook(string name, out Hook hook)
    {
        // Matching is case-insensitive because the name is lowercased. A null name throws here.
        switch (name.ToLowerInvariant())
        {
            case "initialize" or "init": hook = Hook.Initialize; return true;
            case "awake": hook = Hook.Awake; return true;
            case "load": hook = Hook.Load; return true;
            case "enable" or "onenable": hook = Hook.Enable; return true;
            case "start": hook = Hook.Start; return true;
            case "fixedupdate": hook = Hook.FixedUpdate; return true;
            case "update": hook = Hook.Update; return true;
            case "lateupdate": hook = Hook.LateUpdate; return true;
            case "ongui" or "gui": hook = Hook.Gui; return true;
            case "disable" or "ondisable": hook = Hook.Disable; return true;
            case "shutdown": hook = Hook.Shutdown; return true;
            case "dispose": hook = Hook.Dispose; return true;
            default: hook = default; return false;
        }
    }

    private static void Invoke(LoadedMod mod, Hook hook)
    {
        // A hook the mod did not bind does nothing.
        if (mod.Callbacks.TryGetValue(hook, out var callback))
            using (PerformanceCapture.MeasureCallback(callback, "native"))
                callback();
    }
    private static void RequireDependencies(LoadedMod mod)
    {
        // Any required mod that is not loaded, or has failed, blocks this mod.
        foreach (var required in mod.Required) if (!required.Loaded || required.Failed)
                throw new InvalidOperationException("Required native mod '" + required.Candidate.ModId + "' did not start or has failed. This mod's callbacks will not continue.");
    }

    private static void Fail(LoadedMod mod, string phase, Exception error)
    {
        // Reflection wraps exceptions thrown by a constructor, so the inner exception is reported
        // instead.
        if (error is TargetInvocationException { InnerException: { } inner }) error = inner;
        var first = !mod.Failed; mod.Failed = true; mod.Status = "Failed";
        var detail = phase + ": " + DescribeFailure(error);
        // Only the first failure becomes the visible Detail. Later failures are logged only.
        if (first) mod.Detail = detail;
        // Errors from the logger are swallowed so that failure handling cannot itself throw.
        try { RuntimeEntryPoint.LogSource?.LogError("Native mod '" + mod.Candidate.ModId + "' failed during " + detail); } catch { }
    }

    private static string DescribeFailure(Exception error)
    {
        // A mod's exception type may throw from ToString, so the type name is the fallback.
        try { return error.ToString() ?? error.GetType().FullName!; }
        catch { return error.GetType().FullName!; }
    }

    private static string FailureMessage(Exception error)
    {
        if (error is TargetInvocationException { InnerException: { } inner }) error = inner;
        try { return error.Message ?? error.GetType().FullName!; }
        catch { return error.GetType().FullName!; }
    }

    private static void RecordLoad(LoadedMod mod, string status, double loadMs, string? error)
    {
        var candidate = mod.Candidate;
        HostMods.RecordLoad(candidate.ModId, candidate.DisplayName, candidate.Version, "dortelio", candidate.AssemblyPath, status, loadMs, error);
    }

    private static void Publish()
    {
        // Copies each record into new read-only arrays, so a published snapshot never shares the
        // mutable list. A mod counts as Active only if it is loaded, not failed, execution is
        // enabled and the runtime is not stopped. Hooks are listed in enum order.
        var mods = Array.AsReadOnly(Mods.Select(mod => new ModRuntimeEntry(
            mod.Candidate.ModId, mod.Candidate.DisplayName, mod.Candidate.Version, mod.Candidate.ManifestPath, mod.Candidate.AssemblyPath,
            mod.Status, mod.Detail, mod.EntrypointInvoked, mod.EntrypointCompleted, mod.Loaded, mod.Failed,
            mod.Loaded && !mod.Failed && _executionEnabled && !_stopped,
            Array.AsReadOnly(mod.Callbacks.OrderBy(pair => pair.Key).Select(pair => new ModRuntimeHook(pair.Key.ToString().ToLowerInvariant(), pair.Value.Method.Name)).ToArray()))).ToArray());
        var snapshot = new ModRuntimeSnapshot(_loadAttempted, _loadCompleted, _executionEnabled, _stopped, mods);
        Volatile.Write(ref _state, snapshot);
        // Failures in service registration or the state refresh are ignored, so the mod lifecycle
        // continues.
        try { Modding.SetService(ServiceKey, snapshot); RuntimeEntryPoint.RequestLoaderStateRefresh("native-mod-runtime", false); } catch { }
    }

    /// <summary>
    /// The declaration order also sets the order in which hooks are listed in each snapshot.
    /// </summary>
    internal enum Hook { Initialize, Awake, Load, Enable, Start, FixedUpdate, Update, LateUpdate, Gui, Disable, Shutdown, Dispose }
    /// <summary>
    /// Mutable per-mod record. Status moves from Pending to Skipped, Deferred, Loaded, Failed or
    /// Stopped.
    /// </summary>
    private sealed class LoadedMod(ModCandidateSnapshot candidate)
    {
        internal readonly ModCandidateSnapshot Candidate = candidate;
        internal ConstructorInfo? Constructor;
        internal object? Instance;
        internal Action? Entrypoint;
        internal bool EntrypointInvoked;
        internal bool EntrypointCompleted;
        internal bool CleanupAttempted;
        internal bool Loaded, Failed;
        internal readonly System.Collections.Generic.Dictionary<Hook, Action> Callbacks = [];
        /// <summary>
        /// Holds the records this mod depends on, resolved from the plan.
        /// </summary>
        internal IReadOnlyList<LoadedMod> Required = Array.Empty<LoadedMod>();
        internal string Status = "Pending";
        internal string Detail = string.Empty;
    }
}
