/*
 * Runs staged activation checks of a generated BepInEx IL2CPP validation plugin inside a
 * collectible AssemblyLoadContext and keeps a bounded history of the results. Each public Validate
 * method sets how far to go: load the assembly, resolve the plugin type, construct it, or call
 * Load(). CreateAttempt rejects unusable candidates and passes the rest to ExecuteActivation,
 * which runs the stages, unloads the context and checks through a WeakReference whether it was
 * collected. RecordAttempt appends each result under SyncRoot, trims the history and rebuilds an
 * immutable state snapshot, which the State property returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Dortelio.Loader;

/// <summary>
/// All mutable state here is the Attempts list and _state, and both are guarded by SyncRoot.
/// </summary>
public static class BepInExPluginActivationProbe
{
    /// <summary>
    /// Copied into every state snapshot; the snapshot constructor also falls back to it when given
    /// a null key.
    /// </summary>
    public const string ServiceKey = "solmerel.loader.bepinexPluginActivationProbe";
    /// <summary>
    /// Upper bound on retained attempts: RecordAttempt drops the oldest entries once the list grows
    /// past it, so State never lists more than 32.
    /// </summary>
    public const int MaxAttemptCount = 32;

    /// <summary>
    /// Activation-kind labels stored on each attempt. The state snapshot counts attempts per kind
    /// by comparing against these values ignoring case, so changing one changes which counter an
    /// attempt lands in.
    /// </summary>
    public const string ActivationKindAssemblyLoad = "validation-assembly-load";
    public const string ActivationKindTypeActivation = "validation-type-activation";
    public const string ActivationKindInstanceCreation = "validation-instance-creation";
    public const string ActivationKindLoadInvocation = "validation-load-invocation";

    /// <summary>
    /// Each probe context's name is this prefix, a colon, and the candidate's normalized mod id or
    /// "missing"; ProbeAssemblyLoadContext uses the bare prefix when given a blank name.
    /// </summary>
    private const string ContextNamePrefix = "solmerel.bepinex.validation-probe";

    /// <summary>
    /// Guards Attempts and _state together, so a reader of State never gets a snapshot built from a
    /// half-updated list.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Oldest-first history; new attempts are appended at the end, which is why a snapshot's
    /// LatestAttempt is its last element.
    /// </summary>
    private static readonly List<BepInExPluginActivationProbeAttemptSnapshot> Attempts = new();
    /// <summary>
    /// Replaced as a whole rather than mutated, so a reference already returned by State stays
    /// consistent after later attempts.
    /// </summary>
    private static BepInExPluginActivationProbeStateSnapshot _state = BepInExPluginActivationProbeStateSnapshot.CreateInitial();

    /// <summary>
    /// Returns the current snapshot reference under the lock; the snapshot holds its own array of
    /// attempts, so later recording does not change it.
    /// </summary>
    public static BepInExPluginActivationProbeStateSnapshot State
    {
        get
        {
            lock (SyncRoot)
            {
                return _state;
            }
        }
    }

    public static BepInExPluginActivationProbeStateSnapshot CreateState()
    {
        return State;
    }

    /// <summary>
    /// Loads the candidate's assembly only and stops before type resolution, construction or
    /// Load(); the attempt is recorded and also returned.
    /// </summary>
    public static BepInExPluginActivationProbeAttemptSnapshot ValidateAssemblyLoad(BepInExPluginCompatibilityCandidateSnapshot? candidate)
    {
        var attempt = CreateAttempt(candidate, resolvePluginType: false, createPluginInstance: false, invokeLoadMethod: false);
        RecordAttempt(attempt);
        return attempt;
    }

    /// <summary>
    /// Loads the assembly and resolves the plugin type, checking that it is assignable to
    /// BasePlugin, without constructing it.
    /// </summary>
    public static BepInExPluginActivationProbeAttemptSnapshot ValidateTypeResolution(BepInExPluginCompatibilityCandidateSnapshot? candidate)
    {
        var attempt = CreateAttempt(candidate, resolvePluginType: true, createPluginInstance: false, invokeLoadMethod: false);
        RecordAttempt(attempt);
        return attempt;
    }

    /// <summary>
    /// Also constructs the plugin through its parameterless constructor, which runs the plugin's
    /// constructor code; Load() is still not called.
    /// </summary>
    public static BepInExPluginActivationProbeAttemptSnapshot ValidateInstanceCreation(BepInExPluginCompatibilityCandidateSnapshot? candidate)
    {
        var attempt = CreateAttempt(candidate, resolvePluginType: true, createPluginInstance: true, invokeLoadMethod: false);
        RecordAttempt(attempt);
        return attempt;
    }

    /// <summary>
    /// Runs all four stages, including the plugin's Load() method, before the context is unloaded.
    /// </summary>
    public static BepInExPluginActivationProbeAttemptSnapshot ValidateLoadInvocation(BepInExPluginCompatibilityCandidateSnapshot? candidate)
    {
        var attempt = CreateAttempt(candidate, resolvePluginType: true, createPluginInstance: true, invokeLoadMethod: true);
        RecordAttempt(attempt);
        return attempt;
    }

    /// <summary>
    /// Appends, trims to MaxAttemptCount and republishes in one locked section, so the list and the
    /// published snapshot always agree.
    /// </summary>
    private static void RecordAttempt(BepInExPluginActivationProbeAttemptSnapshot attempt)
    {
        lock (SyncRoot)
        {
            Attempts.Add(attempt);
            // With 32 entries already held, a 33rd add removes only the first, oldest entry.
            while (Attempts.Count > MaxAttemptCount)
            {
                Attempts.RemoveAt(0);
            }

            // Create copies the list into an array, so the published snapshot does not share
            // Attempts and later trims cannot alter it.
            _state = BepInExPluginActivationProbeStateSnapshot.Create(Attempts);
        }
    }

    /// <summary>
    /// Derives the id, kind and context name from the stage flags and candidate, then either
    /// returns a rejection snapshot or hands off to ExecuteActivation. The flags are cumulative:
    /// each public caller sets a later stage only together with all earlier ones.
    /// </summary>
    private static BepInExPluginActivationProbeAttemptSnapshot CreateAttempt(BepInExPluginCompatibilityCandidateSnapshot? candidate, bool resolvePluginType, bool createPluginInstance, bool invokeLoadMethod)
    {
        var generatedUtc = DateTimeOffset.UtcNow.ToString("O");
        // The prefix follows the deepest requested stage. The round-trip timestamp loses its
        // colons and dots and has '+' turned into '-', so the "+00:00" offset of a UTC time ends
        // the id as "-0000".
        var attemptId = invokeLoadMethod
            ? "bepinex-load-probe-" + generatedUtc.Replace(":", "").Replace(".", "").Replace("+", "-")
            : createPluginInstance
            ? "bepinex-instance-probe-" + generatedUtc.Replace(":", "").Replace(".", "").Replace("+", "-")
            : resolvePluginType
            ? "bepinex-activation-probe-" + generatedUtc.Replace(":", "").Replace(".", "").Replace("+", "-")
            : "bepinex-assembly-probe-" + generatedUtc.Replace(":", "").Replace(".", "").Replace("+", "-");

        // Chosen in the same deepest-stage order as the id, so an id prefix and its kind always
        // correspond.
        var activationKind = invokeLoadMethod
            ? ActivationKindLoadInvocation
            : createPluginInstance
            ? ActivationKindInstanceCreation
            : resolvePluginType
            ? ActivationKindTypeActivation
            : ActivationKindAssemblyLoad;

        // Example: a mod id " My.Mod_1 " normalizes to "my-mod-1", giving the context name
        // "solmerel.bepinex.validation-probe:my-mod-1"; a null candidate or blank id gives the
        // suffix "missing".
        var contextName = ContextNamePrefix + ":" + (candidate == null || string.IsNullOrWhiteSpace(candidate.ModId)
            ? "missing"
            : Normalize(candidate.ModId));

        var pluginId = candidate == null ? "" : candidate.ModId;
        var assemblyName = candidate == null ? "" : candidate.AssemblyName;
        var assemblyPath = candidate == null ? "" : candidate.AssemblyPath;
        var pluginTypeName = candidate == null ? "" : candidate.PluginTypeName;
        var assemblyDirectory = "";
        var assemblyExists = false;

        // The gate uses the candidate's own AssemblyExists flag and reference counts; the local
        // assemblyExists from the File.Exists check below is reported but not used here.
        var probeReady = candidate != null
            && candidate.ValidationProbe
            && candidate.CompatibilityReady
            && candidate.AssemblyExists
            && candidate.UnresolvedAssemblyReferenceCount == 0
            && !string.IsNullOrWhiteSpace(candidate.AssemblyPath)
            && !string.IsNullOrWhiteSpace(candidate.PluginTypeName);

        // Path.GetFullPath throws on malformed paths; the catch clears the directory and existence
        // flag, and assemblyPath keeps its raw value because it is reassigned only on success.
        try
        {
            if (!string.IsNullOrWhiteSpace(assemblyPath))
            {
                assemblyPath = Path.GetFullPath(assemblyPath);
                assemblyDirectory = Path.GetDirectoryName(assemblyPath) ?? "";
                assemblyExists = File.Exists(assemblyPath);
            }
        }
        catch
        {
            assemblyDirectory = "";
            assemblyExists = false;
        }

        // Uses the shorter rejection overload, since without a candidate there are no fields to
        // report.
        if (candidate == null)
        {
            return BepInExPluginActivationProbeAttemptSnapshot.CreateRejected(
                attemptId,
                generatedUtc,
                activationKind,
                resolvePluginType,
                createPluginInstance,
                invokeLoadMethod,
                "validation-probe-candidate-missing",
                "No Dortelio BepInEx validation probe candidate was available.");
        }

        // Checked before readiness, so a candidate that is not a validation probe gets its own
        // issue code even if it is otherwise ready.
        if (!candidate.ValidationProbe)
        {
            return BepInExPluginActivationProbeAttemptSnapshot.CreateRejected(
                attemptId,
                generatedUtc,
                activationKind,
                resolvePluginType,
                createPluginInstance,
                invokeLoadMethod,
                pluginId,
                assemblyName,
                assemblyPath,
                assemblyDirectory,
                pluginTypeName,
                candidate.CandidateSource,
                candidate.ValidationProbe,
                candidate.CompatibilityReady,
                assemblyExists,
                candidate.AssemblyReferenceCount,
                candidate.ResolvedAssemblyReferenceCount,
                candidate.UnresolvedAssemblyReferenceCount,
                contextName,
                "candidate-not-validation-probe",
                "Dortelio activation probes only run against generated validation probe candidates.");
        }

        // ValidationProbe is known true here, so the failure lies in compatibility, existence,
        // unresolved references, the path or the type name.
        if (!probeReady)
        {
            return BepInExPluginActivationProbeAttemptSnapshot.CreateRejected(
                attemptId,
                generatedUtc,
                activationKind,
                resolvePluginType,
                createPluginInstance,
                invokeLoadMethod,
                pluginId,
                assemblyName,
                assemblyPath,
                assemblyDirectory,
                pluginTypeName,
                candidate.CandidateSource,
                candidate.ValidationProbe,
                candidate.CompatibilityReady,
                assemblyExists,
                candidate.AssemblyReferenceCount,
                candidate.ResolvedAssemblyReferenceCount,
                candidate.UnresolvedAssemblyReferenceCount,
                contextName,
                "validation-probe-not-ready",
                "The validation probe candidate was not ready for Dortelio-owned assembly/type activation.");
        }

        // Most parameters share a type, so this argument order must match ExecuteActivation's
        // parameter list exactly.
        return ExecuteActivation(
            attemptId,
            generatedUtc,
            activationKind,
            resolvePluginType,
            createPluginInstance,
            invokeLoadMethod,
            pluginId,
            assemblyName,
            assemblyPath,
            assemblyDirectory,
            pluginTypeName,
            candidate.CandidateSource,
            candidate.ValidationProbe,
            candidate.CompatibilityReady,
            assemblyExists,
            candidate.AssemblyReferenceCount,
            candidate.ResolvedAssemblyReferenceCount,
            candidate.UnresolvedAssemblyReferenceCount,
            contextName);
    }

    /// <summary>
    /// For each stage a requested flag is set before the work and a completed flag after it, so
    /// when an exception reaches the outer catch the flags show where it stopped. Success needs
    /// every requested stage to succeed; otherwise the earliest failing stage picks the issue code.
    /// The finally block unloads the context and checks collection after successes and failures
    /// alike.
    /// </summary>
    private static BepInExPluginActivationProbeAttemptSnapshot ExecuteActivation(
        string attemptId,
        string generatedUtc,
        string activationKind,
        bool resolvePluginType,
        bool createPluginInstance,
        bool invokeLoadMethod,
        string pluginId,
        string assemblyName,
        string assemblyPath,
        string assemblyDirectory,
        string pluginTypeName,
        string candidateSource,
        bool validationProbe,
        bool compatibilityReady,
        bool assemblyExists,
        int assemblyReferenceCount,
        int resolvedAssemblyReferenceCount,
        int unresolvedAssemblyReferenceCount,
        string contextName)
    {
        // Every outcome flag starts false and is set only as stages progress, so a skipped or
        // interrupted stage leaves its later flags false.
        var contextCreated = false;
        var contextCollectible = false;
        var weakReferenceCreated = false;
        var loadRequested = false;
        var loadCompleted = false;
        var assemblyLoaded = false;
        var actualAssemblyName = "";
        var actualAssemblyLocation = "";
        var typeResolutionRequested = false;
        var typeResolutionCompleted = false;
        var typeResolved = false;
        var resolvedPluginTypeName = "";
        var resolvedBaseTypeName = "";
        var basePluginCompatible = false;
        var instanceCreationRequested = false;
        var constructorInvoked = false;
        var instanceCreationCompleted = false;
        var instanceCreated = false;
        var instanceTypeName = "";
        var instanceBaseTypeName = "";
        var instanceIsBasePlugin = false;
        var loadInvocationRequested = false;
        var loadInvocationCompleted = false;
        var loadMethodReturned = false;
        var loadInvocationIsolated = false;
        var loadInvocationFailed = false;
        var loadInvocationExceptionTypeName = "";
        var loadInvocationExceptionMessage = "";
        var unloadRequested = false;
        // Always overwritten in finally; if the context was never created there is no weak
        // reference and the value ends false.
        var contextAliveAfterUnload = true;
        var phase = "CHECK";
        var issueCode = "activation-probe-not-run";
        var detail = "Dortelio validation probe activation was not run.";
        WeakReference? contextReference = null;
        ProbeAssemblyLoadContext? context = null;
        Assembly? loadedAssembly = null;
        Type? pluginType = null;
        object? pluginInstance = null;
        BepInEx.Unity.IL2CPP.BasePlugin? basePluginInstance = null;

        try
        {
            // The probe assembly's directory becomes a lookup location for its dependencies;
            // ProbeAssemblyLoadContext.Load sets the order.
            context = new ProbeAssemblyLoadContext(contextName, assemblyDirectory);
            contextCreated = true;
            contextCollectible = true;
            // Once the locals are cleared, only this weak reference points at the context, and its
            // IsAlive shows whether the context could be freed.
            contextReference = new WeakReference(context);
            weakReferenceCreated = true;

            loadRequested = true;
            // A missing file or bad image throws here and reaches the outer catch with
            // loadRequested true and loadCompleted false.
            loadedAssembly = context.LoadFromAssemblyPath(assemblyPath);
            loadCompleted = true;
            assemblyLoaded = loadedAssembly != null;
            if (loadedAssembly != null)
            {
                actualAssemblyName = loadedAssembly.GetName().Name ?? "";
                actualAssemblyLocation = SafeAssemblyLocation(loadedAssembly);
            }

            typeResolutionRequested = assemblyLoaded && resolvePluginType;
            if (loadedAssembly != null && resolvePluginType)
            {
                // throwOnError false makes a missing type return null instead of throwing, so it
                // lands in the plugin-type-not-resolved case; the match is case-sensitive.
                pluginType = loadedAssembly.GetType(pluginTypeName, throwOnError: false, ignoreCase: false);
                typeResolutionCompleted = true;
                typeResolved = pluginType != null;
                if (pluginType != null)
                {
                    resolvedPluginTypeName = pluginType.FullName ?? pluginType.Name;
                    resolvedBaseTypeName = pluginType.BaseType?.FullName ?? pluginType.BaseType?.Name ?? "";
                    // Type identity matters: this is true only if the probe assembly binds to the
                    // same BepInEx assembly this code uses, which Load arranges by returning
                    // assemblies already loaded in the process.
                    basePluginCompatible = typeof(BepInEx.Unity.IL2CPP.BasePlugin).IsAssignableFrom(pluginType);
                }
            }

            // Only a resolved type that passed the BasePlugin check is ever instantiated.
            if (createPluginInstance && assemblyLoaded && typeResolved && basePluginCompatible && pluginType != null)
            {
                instanceCreationRequested = true;
                // A missing public parameterless constructor, or one that throws, reaches the
                // outer catch with instanceCreationRequested true and the completed flags still
                // false.
                pluginInstance = Activator.CreateInstance(pluginType);
                instanceCreationCompleted = true;
                constructorInvoked = true;
                instanceCreated = pluginInstance != null;
                if (pluginInstance != null)
                {
                    var instanceType = pluginInstance.GetType();
                    instanceTypeName = instanceType.FullName ?? instanceType.Name;
                    instanceBaseTypeName = instanceType.BaseType?.FullName ?? instanceType.BaseType?.Name ?? "";
                    // Kept separately because Load() can only be called through a BasePlugin
                    // reference.
                    basePluginInstance = pluginInstance as BepInEx.Unity.IL2CPP.BasePlugin;
                    instanceIsBasePlugin = basePluginInstance != null;
                }
            }

            // Without a BasePlugin instance nothing is invoked, and the success check then reports
            // the load as not invoked.
            if (invokeLoadMethod && basePluginInstance != null)
            {
                loadInvocationRequested = true;
                try
                {
                    basePluginInstance.Load();
                    loadMethodReturned = true;
                    loadInvocationIsolated = true;
                    loadInvocationCompleted = true;
                }
                catch (Exception ex)
                {
                    loadInvocationExceptionTypeName = ex.GetType().FullName ?? ex.GetType().Name;
                    loadInvocationExceptionMessage = ex.Message ?? "";
                    loadInvocationFailed = true;
                    // The exception's type and message stay in their own fields; the rethrow sends
                    // control to the outer catch, which sets activation-probe-exception and
                    // replaces detail with the exception text.
                    throw;
                }
            }

            // A clause passes trivially when its stage was not requested. For an instance-creation
            // probe this needs assemblyLoaded, typeResolved, basePluginCompatible, instanceCreated
            // and instanceIsBasePlugin, while the Load() clause is skipped.
            if (assemblyLoaded
                && (!resolvePluginType || (typeResolved && basePluginCompatible))
                && (!createPluginInstance || (instanceCreated && instanceIsBasePlugin))
                && (!invokeLoadMethod || (loadInvocationCompleted && loadMethodReturned && loadInvocationIsolated)))
            {
                phase = "READY";
                issueCode = "";
                detail = invokeLoadMethod
                    ? "Dortelio loaded the generated validation probe assembly, resolved its BasePlugin type, created the generated empty validation plugin instance, invoked its empty Load() method, and isolated the validation-only call."
                    : createPluginInstance
                    ? "Dortelio loaded the generated validation probe assembly, resolved its BasePlugin type, created the generated empty validation plugin instance, and stopped before Load() invocation."
                    : resolvePluginType
                    ? "Dortelio loaded the generated validation probe assembly, resolved its BasePlugin type, and stopped before constructor or Load() invocation."
                    : "Dortelio loaded the generated validation probe assembly in a collectible Dortelio context and stopped before type resolution, constructor, or Load() invocation.";
            }
            else if (!assemblyLoaded)
            {
                // The else-if chain tests stages in the order they run, so the earliest failure is
                // the one reported.
                phase = "CHECK";
                issueCode = "validation-probe-assembly-not-loaded";
                detail = "Dortelio created the validation probe context but did not load the probe assembly.";
            }
            else if (!resolvePluginType)
            {
                phase = "CHECK";
                issueCode = "validation-probe-assembly-load-state-mismatch";
                detail = "Dortelio loaded the validation probe assembly but the assembly-load-only state did not satisfy the validation gate.";
            }
            else if (!typeResolved)
            {
                phase = "CHECK";
                issueCode = "validation-probe-plugin-type-not-resolved";
                detail = "Dortelio loaded the validation probe assembly but did not resolve the plugin type.";
            }
            else if (!basePluginCompatible)
            {
                phase = "CHECK";
                issueCode = "validation-probe-base-plugin-mismatch";
                detail = "Dortelio resolved the validation probe type but it was not assignable to BepInEx.Unity.IL2CPP.BasePlugin.";
            }
            else
            {
                // Load, resolution and the base check all passed here; the issue code follows the
                // deepest requested stage, so a load probe whose construction failed is still
                // reported as load-not-invoked.
                phase = "CHECK";
                issueCode = invokeLoadMethod ? "validation-probe-load-not-invoked" : "validation-probe-instance-not-created";
                detail = invokeLoadMethod
                    ? "Dortelio created the validation probe instance but did not complete the validation-only Load() invocation."
                    : "Dortelio resolved the validation probe type but did not create a BasePlugin-compatible validation instance.";
            }
        }
        catch (Exception ex)
        {
            // The stage flags already set are kept and go into the returned snapshot.
            phase = "CHECK";
            issueCode = "activation-probe-exception";
            detail = ex.GetType().FullName + ": " + ex.Message;
        }
        finally
        {
            // Clearing these locals before unloading keeps them from holding the collectible
            // context reachable during the collections below.
            basePluginInstance = null;
            pluginInstance = null;
            pluginType = null;
            loadedAssembly = null;

            if (context != null)
            {
                try
                {
                    // Unload only starts unloading; the context is freed once nothing references
                    // it or its assemblies and a collection runs. On failure the message is
                    // appended to detail and unloadRequested stays false.
                    context.Unload();
                    unloadRequested = true;
                }
                catch (Exception ex)
                {
                    detail += " Context unload request failed: " + ex.GetType().Name + ": " + ex.Message;
                }
            }

            context = null;

            // Three collect-and-finalize rounds give the unload a chance to finish before the weak
            // reference is checked; a context still alive after them is reported as alive, not
            // waited on.
            for (var index = 0; index < 3; index++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // The state snapshot counts an unload as successful only when this ends false after a
            // requested unload.
            contextAliveAfterUnload = contextReference != null && contextReference.IsAlive;
        }

        // Arguments are positional, including literal true values, negated stage flags and a fixed
        // scope string, so their meaning comes from the snapshot constructor's parameter order and
        // this list must follow it.
        return new BepInExPluginActivationProbeAttemptSnapshot(
            attemptId,
            generatedUtc,
            activationKind,
            pluginId,
            assemblyName,
            assemblyPath,
            assemblyDirectory,
            pluginTypeName,
            candidateSource,
            validationProbe,
            compatibilityReady,
            assemblyExists,
            assemblyReferenceCount,
            resolvedAssemblyReferenceCount,
            unresolvedAssemblyReferenceCount,
            true,
            contextName,
            true,
            contextCreated,
            contextCollectible,
            loadRequested,
            loadCompleted,
            assemblyLoaded,
            actualAssemblyName,
            actualAssemblyLocation,
            typeResolutionRequested,
            typeResolutionCompleted,
            typeResolved,
            resolvedPluginTypeName,
            resolvedBaseTypeName,
            basePluginCompatible,
            !createPluginInstance,
            !invokeLoadMethod,
            createPluginInstance,
            instanceCreationRequested,
            constructorInvoked,
            instanceCreationCompleted,
            instanceCreated,
            instanceTypeName,
            instanceBaseTypeName,
            instanceIsBasePlugin,
            invokeLoadMethod,
            loadInvocationRequested,
            loadInvocationCompleted,
            true,
            loadInvocationFailed,
            loadInvocationExceptionTypeName,
            loadInvocationExceptionMessage,
            loadMethodReturned,
            loadInvocationIsolated,
            weakReferenceCreated,
            unloadRequested,
            contextAliveAfterUnload,
            "solmerel.validation-probe-only",
            phase,
            issueCode,
            detail);
    }

    /// <summary>
    /// Blank input gives "unknown". Otherwise the text is trimmed, lowercased, each
    /// non-letter-or-digit replaced by '-', and outer dashes stripped, so "a  b" becomes "a--b" and
    /// "..." becomes an empty string.
    /// </summary>
    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : new string(value.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
    }

    /// <summary>
    /// Any exception from reading Location yields an empty string instead of failing the probe.
    /// </summary>
    private static string SafeAssemblyLocation(Assembly? assembly)
    {
        try
        {
            return assembly?.Location ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// One is created per activation attempt and unloaded at its end; its Load override decides
    /// where the probe assembly's dependencies come from.
    /// </summary>
    private sealed class ProbeAssemblyLoadContext : AssemblyLoadContext
    {
        private readonly string _assemblyDirectory;

        /// <summary>
        /// A null directory is stored as empty, which turns off the directory lookup in Load.
        /// </summary>
        internal ProbeAssemblyLoadContext(string name, string assemblyDirectory)
            : base(string.IsNullOrWhiteSpace(name) ? ContextNamePrefix : name, isCollectible: true)
        {
            _assemblyDirectory = assemblyDirectory ?? "";
        }

        /// <summary>
        /// Tries assemblies already loaded in the process, then the probe assembly's own directory,
        /// then each directory from AssemblyResolver.SearchDirectoriesSnapshot. Returning null
        /// leaves the request to the default context.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (assemblyName == null || string.IsNullOrWhiteSpace(assemblyName.Name))
            {
                return null;
            }

            // Reusing loaded assemblies keeps one copy of shared libraries such as BepInEx, so
            // BasePlugin is the same type on both sides. The name fallback ignores version and
            // case, and the first match in GetAssemblies order wins.
            foreach (var loadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var loadedName = loadedAssembly.GetName();
                if (AssemblyName.ReferenceMatchesDefinition(loadedName, assemblyName)
                    || string.Equals(loadedName.Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return loadedAssembly;
                }
            }

            // Looks for "<Name>.dll" next to the probe assembly; assemblies loaded from here live
            // in this collectible context and unload with it.
            var directCandidate = string.IsNullOrWhiteSpace(_assemblyDirectory)
                ? ""
                : Path.Combine(_assemblyDirectory, assemblyName.Name + ".dll");

            if (!string.IsNullOrWhiteSpace(directCandidate) && File.Exists(directCandidate))
            {
                return LoadFromAssemblyPath(directCandidate);
            }

            // Blank entries are skipped and the first directory holding the file wins.
            foreach (var searchDirectory in AssemblyResolver.SearchDirectoriesSnapshot())
            {
                if (string.IsNullOrWhiteSpace(searchDirectory))
                {
                    continue;
                }

                var candidate = Path.Combine(searchDirectory, assemblyName.Name + ".dll");
                if (File.Exists(candidate))
                {
                    return LoadFromAssemblyPath(candidate);
                }
            }

            return null;
        }
    }
}

/// <summary>
/// All counts are computed once in the constructor, so they cannot drift from Attempts.
/// </summary>
public sealed class BepInExPluginActivationProbeStateSnapshot
{
    /// <summary>
    /// Null strings become empty, a null service key falls back to the probe's key, and a null list
    /// becomes an empty array; null entries inside the list are skipped by every count.
    /// </summary>
    internal BepInExPluginActivationProbeStateSnapshot(
        string serviceKey,
        string generatedUtc,
        bool ready,
        string status,
        string detail,
        bool validationProbeOnly,
        bool runtimePluginLoadingEnabled,
        bool pluginInstanceCreationEnabled,
        bool pluginLoadInvocationEnabled,
        IReadOnlyList<BepInExPluginActivationProbeAttemptSnapshot> attempts)
    {
        ServiceKey = serviceKey ?? BepInExPluginActivationProbe.ServiceKey;
        GeneratedUtc = generatedUtc ?? "";
        Ready = ready;
        Status = status ?? "";
        Detail = detail ?? "";
        ValidationProbeOnly = validationProbeOnly;
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        PluginInstanceCreationEnabled = pluginInstanceCreationEnabled;
        PluginLoadInvocationEnabled = pluginLoadInvocationEnabled;
        Attempts = attempts ?? Array.Empty<BepInExPluginActivationProbeAttemptSnapshot>();
        AttemptCount = Attempts.Count;
        // These read each attempt's own Success and Issue flags rather than parsing its phase
        // text.
        SuccessfulAttemptCount = Attempts.Count(attempt => attempt != null && attempt.Success);
        FailedAttemptCount = Attempts.Count(attempt => attempt != null && attempt.Issue);
        // Kinds are compared case-insensitively with the probe's constants; an attempt with any
        // other kind counts only toward AttemptCount.
        AssemblyLoadAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindAssemblyLoad, StringComparison.OrdinalIgnoreCase));
        SuccessfulAssemblyLoadAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindAssemblyLoad, StringComparison.OrdinalIgnoreCase) && attempt.Success);
        TypeActivationAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindTypeActivation, StringComparison.OrdinalIgnoreCase));
        SuccessfulTypeActivationAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindTypeActivation, StringComparison.OrdinalIgnoreCase) && attempt.Success);
        InstanceCreationAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindInstanceCreation, StringComparison.OrdinalIgnoreCase));
        SuccessfulInstanceCreationAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindInstanceCreation, StringComparison.OrdinalIgnoreCase) && attempt.Success);
        LoadInvocationAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindLoadInvocation, StringComparison.OrdinalIgnoreCase));
        SuccessfulLoadInvocationAttemptCount = Attempts.Count(attempt => attempt != null && string.Equals(attempt.ActivationKind, BepInExPluginActivationProbe.ActivationKindLoadInvocation, StringComparison.OrdinalIgnoreCase) && attempt.Success);
        // Counts attempts that made a weak reference and requested unload; the successful variant
        // also requires the context to be gone after collection.
        ContextUnloadAttemptCount = Attempts.Count(attempt => attempt != null && attempt.WeakReferenceCreated && attempt.UnloadRequested);
        SuccessfulContextUnloadAttemptCount = Attempts.Count(attempt => attempt != null && attempt.WeakReferenceCreated && attempt.UnloadRequested && !attempt.ContextAliveAfterUnload);
        // Null when there are no attempts; otherwise the newest, since RecordAttempt appends at
        // the end.
        LatestAttempt = Attempts.LastOrDefault();
    }

    public int Schema => 1;
    public string ServiceKey { get; }
    public string GeneratedUtc { get; }
    public bool Ready { get; }
    public string Status { get; }
    public string Detail { get; }
    public bool ValidationProbeOnly { get; }
    public bool RuntimePluginLoadingEnabled { get; }
    public bool PluginInstanceCreationEnabled { get; }
    /// <summary>
    /// Constant true, while both factories pass false for the general loading, instance-creation
    /// and Load() flags.
    /// </summary>
    public bool ValidationProbeInstanceCreationEnabled => true;
    public bool PluginLoadInvocationEnabled { get; }
    public bool ValidationProbeLoadInvocationEnabled => true;
    public IReadOnlyList<BepInExPluginActivationProbeAttemptSnapshot> Attempts { get; }
    public int AttemptCount { get; }
    public int SuccessfulAttemptCount { get; }
    public int FailedAttemptCount { get; }
    public int AssemblyLoadAttemptCount { get; }
    public int SuccessfulAssemblyLoadAttemptCount { get; }
    public int TypeActivationAttemptCount { get; }
    public int SuccessfulTypeActivationAttemptCount { get; }
    public int InstanceCreationAttemptCount { get; }
    public int SuccessfulInstanceCreationAttemptCount { get; }
    public int LoadInvocationAttemptCount { get; }
    public int SuccessfulLoadInvocationAttemptCount { get; }
    public int ContextUnloadAttemptCount { get; }
    public int SuccessfulContextUnloadAttemptCount { get; }
    public BepInExPluginActivationProbeAttemptSnapshot? LatestAttempt { get; }
    /// <summary>
    /// True only for status "CHECK", ignoring case; the "INFO" status of an empty history is not an
    /// issue.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ready with status "INFO" and no attempts; Create given an empty list yields the same values
    /// apart from the timestamp.
    /// </summary>
    internal static BepInExPluginActivationProbeStateSnapshot CreateInitial()
    {
        return new BepInExPluginActivationProbeStateSnapshot(
            BepInExPluginActivationProbe.ServiceKey,
            DateTimeOffset.UtcNow.ToString("O"),
            ready: true,
            "INFO",
            "No Dortelio BepInEx validation-probe activation attempts have been recorded.",
            validationProbeOnly: true,
            runtimePluginLoadingEnabled: false,
            pluginInstanceCreationEnabled: false,
            pluginLoadInvocationEnabled: false,
            Array.Empty<BepInExPluginActivationProbeAttemptSnapshot>());
    }

    /// <summary>
    /// Ready, Status and Detail follow only the newest attempt, so an older failure no longer
    /// affects Ready once a later attempt succeeds. A null list is treated as empty.
    /// </summary>
    internal static BepInExPluginActivationProbeStateSnapshot Create(IReadOnlyList<BepInExPluginActivationProbeAttemptSnapshot> attempts)
    {
        var latestAttempt = attempts?.LastOrDefault();

        return new BepInExPluginActivationProbeStateSnapshot(
            BepInExPluginActivationProbe.ServiceKey,
            DateTimeOffset.UtcNow.ToString("O"),
            latestAttempt == null || latestAttempt.Success,
            latestAttempt == null ? "INFO" : latestAttempt.Status,
            latestAttempt == null ? "No Dortelio BepInEx validation-probe activation attempts have been recorded." : latestAttempt.Detail,
            validationProbeOnly: true,
            runtimePluginLoadingEnabled: false,
            pluginInstanceCreationEnabled: false,
            pluginLoadInvocationEnabled: false,
            attempts == null ? Array.Empty<BepInExPluginActivationProbeAttemptSnapshot>() : attempts.ToArray());
    }
}
