/*
 * Builds, caches and publishes one readiness record for the loader. It combines file-integrity,
 * dependency, plugin-compatibility, mod-host, mod-runtime, inventory, shim and Harmony state.
 * CreateSnapshot reads each subsystem's current snapshot, turns them into pass/fail flags, a
 * status word and a reason text, and hashes a fixed text listing of the evidence into a digest.
 * EnsureSnapshot builds the record lazily on first read. Refresh always rebuilds it. Both store
 * the record in a field guarded by one lock and register it as a service under ServiceKey, so
 * readers and the service registry see the same instance.
 */
namespace Dortelio.Loader;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class RuntimeAttestation
{
    /// <summary>
    /// Key under which each new snapshot is registered through Modding.SetService; both Refresh and
    /// the lazy path in EnsureSnapshot use it, so consumers looking up this key always get the
    /// latest instance built here.
    /// </summary>
    public const string ServiceKey = "openacai.loader.runtimeAttestation";
    /// <summary>
    /// Written first into the digest input and also stored in the snapshot, so changing this text
    /// changes every evidence digest even when nothing else differs.
    /// </summary>
    public const string EvidenceVersion = "openacai-runtime-attestation-v1";

    /// <summary>
    /// Single lock for every read and write of _snapshot, which keeps a lazy build and a Refresh
    /// from racing each other.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Stays null until the first read of Snapshot or a call to Refresh; after that it is only
    /// replaced, never cleared.
    /// </summary>
    private static RuntimeAttestationSnapshot? _snapshot;

    /// <summary>
    /// Reading this never rebuilds an existing snapshot, so it keeps returning the cached record
    /// until Refresh is called, even if the subsystems it was built from have changed.
    /// </summary>
    public static RuntimeAttestationSnapshot Snapshot => EnsureSnapshot();

    /// <summary>
    /// Goes through Snapshot, so the first access builds and publishes a snapshot as a side effect.
    /// </summary>
    public static bool Ready => Snapshot.Ready;

    /// <summary>
    /// Unconditionally rebuilds from the subsystems' current state and republishes, replacing the
    /// cached instance; callers holding an older snapshot keep the old object.
    /// </summary>
    public static RuntimeAttestationSnapshot Refresh()
    {
        lock (SyncRoot)
        {
            // Build and registration happen inside the same lock so no reader can observe a new
            // _snapshot that has not yet been registered as the service.
            _snapshot = CreateSnapshot();
            Modding.SetService(ServiceKey, _snapshot);
            return _snapshot;
        }
    }

    internal static void InitializeDefaults()
    {
        // Forces a fresh build at initialization rather than relying on the lazy path, so any
        // snapshot built earlier is replaced.
        Refresh();
    }

    internal static object CreateState()
    {
        // Hands out the cached snapshot, building it if needed; it does not refresh.
        return Snapshot;
    }

    private static RuntimeAttestationSnapshot EnsureSnapshot()
    {
        lock (SyncRoot)
        {
            // Double work is avoided because the null check and the build both run under SyncRoot;
            // only the first caller builds.
            if (_snapshot == null)
            {
                _snapshot = CreateSnapshot();
                Modding.SetService(ServiceKey, _snapshot);
            }

            return _snapshot;
        }
    }

    private static RuntimeAttestationSnapshot CreateSnapshot()
    {
        // Each source snapshot is read once into a local, so every flag, count and the digest
        // below are computed from the same set of references.
        FileIntegritySnapshot fileIntegrity = FileIntegrity.Snapshot;
        CompatibilityDependencySnapshot compatibilityDependencies = CompatibilityDependencies.Snapshot;
        BepInExPluginCompatibilitySnapshot bepinExPluginCompatibility = BepInExPluginCompatibility.State;
        RuntimeSnapshot runtime = Modding.Runtime;
        ModInventorySnapshot inventory = Modding.ModInventory;
        ModInventoryCatalogSnapshot catalog = Modding.ModInventoryCatalog;
        ModHostSnapshot nativeModHost = ModHost.State;
        ModRuntimeSnapshot nativeModRuntime = ModRuntime.State;
        // Null shims are dropped and the rest are sorted by Id without regard to case. This gives
        // the shim list, and therefore the digest, a fixed order regardless of how the source
        // dictionary enumerates.
        RuntimeAttestationShimSnapshot[] shims = LoaderRuntime.CompatibilityShimsSnapshot()
            .Values
            .Where(shim => shim != null)
            .OrderBy(shim => shim.Id, StringComparer.OrdinalIgnoreCase)
            .Select(RuntimeAttestationShimSnapshot.FromShim)
            .ToArray();
        // A null dependency snapshot is treated as an empty list. Entries are sorted by assembly
        // name without regard to case, for the same stable digest order as the shims.
        RuntimeAttestationDependencySnapshot[] dependencies = (compatibilityDependencies?.Dependencies ?? Array.Empty<CompatibilityDependencyEntry>())
            .Where(dependency => dependency != null)
            .OrderBy(dependency => dependency.AssemblyName, StringComparer.OrdinalIgnoreCase)
            .Select(RuntimeAttestationDependencySnapshot.FromDependency)
            .ToArray();

        // Both the capability flag and the runtime snapshot must report ready; a missing runtime
        // snapshot counts as not ready.
        bool loaderReady = LoaderCapabilities.IsReady && (runtime?.IsReady ?? false);
        // Failure from either source is enough; a missing runtime snapshot does not by itself
        // count as a failure.
        bool startupFailed = LoaderCapabilities.StartupFailed || (runtime?.StartupFailed ?? false);
        // True only when every one of these seven source snapshots exists; their contents are not
        // checked here. The mod runtime snapshot is not part of this test.
        bool publicServicesReady = runtime != null && inventory != null && catalog != null && bepinExPluginCompatibility != null && nativeModHost != null && fileIntegrity != null && compatibilityDependencies != null;
        // Requires the catalog's mod count to equal the inventory's mod list length and every
        // listed mod to be non-null and not a library. For example, with 3 mods of which one is a
        // library this is false, and with 0 mods and a ModCount of 0 it is true.
        bool librarySeparationReady = inventory != null && catalog != null && catalog.ModCount == inventory.Mods.Count && inventory.Mods.All(entry => entry != null && !entry.IsLibrary);
        bool fileIntegrityReady = fileIntegrity != null && fileIntegrity.Ready;
        bool compatibilityDependenciesReady = compatibilityDependencies != null && compatibilityDependencies.AllReady;
        // A missing file-integrity snapshot gives 0 here, but fileIntegrityReady is then false, so
        // ready still fails.
        int criticalIssueCount = fileIntegrity?.CriticalIssueCount ?? 0;
        // Only enabled shims count as failed; a disabled shim with its failed flag set does not
        // affect ready or status.
        int failedShimCount = shims.Count(shim => shim.Enabled && shim.Failed);
        int readyShimCount = shims.Count(shim => shim.Ready);
        int readyDependencyCount = dependencies.Count(dependency => dependency.Ready);
        int packagedDependencyCount = dependencies.Count(dependency => dependency.Packaged);
        // The warning count comes from the source snapshot's warning list, not from the projected
        // dependency entries.
        int dependencyWarningCount = compatibilityDependencies?.Warnings.Count ?? 0;
        int dependencyBindingConflictCount = dependencies.Count(dependency => dependency.BindingConflict);
        // A null Harmony state is treated as not safe for patching, which keeps ready false.
        bool harmonyPatchesReady = HarmonySupport.CreateState()?.SafeForHarmonyPatches ?? false;
        // Every flag must pass and both counts must be zero for ready to be true.
        bool ready = loaderReady && !startupFailed && publicServicesReady && librarySeparationReady && fileIntegrityReady && compatibilityDependenciesReady && harmonyPatchesReady && criticalIssueCount == 0 && failedShimCount == 0;
        // FAILED takes priority over the other two outcomes. For example, with no failed shims and
        // no critical issues but loaderReady false, the status is CHECK. With one failed enabled
        // shim, the status is FAILED whatever the other flags say.
        string status = startupFailed || failedShimCount > 0 || criticalIssueCount > 0
            ? "FAILED"
            : ready
                ? "READY"
                : "CHECK";
        // The human-readable reason text is built from the same flags used for ready.
        string detail = BuildDetail(ready, loaderReady, publicServicesReady, librarySeparationReady, fileIntegrityReady, compatibilityDependenciesReady, harmonyPatchesReady, failedShimCount);
        // The digest receives the same locals as the snapshot, so the hashed evidence matches the
        // values stored alongside it.
        string evidenceDigest = BuildEvidenceDigest(runtime, fileIntegrity, compatibilityDependencies, bepinExPluginCompatibility, nativeModHost, nativeModRuntime, inventory, catalog, shims, dependencies, loaderReady, startupFailed, publicServicesReady, librarySeparationReady, compatibilityDependenciesReady, ready, status);

        // Arguments are positional and must stay in the constructor's parameter order. The digest
        // is passed twice, once raw and once with a fixed prefix. The UTC timestamp in round-trip
        // "O" format is not part of the digest, so two snapshots of identical state differ only in
        // their timestamp.
        return new RuntimeAttestationSnapshot(
            EvidenceVersion,
            "Dortelio Loader",
            "0.4.2-net11-preview",
            "openacai-endnight-runtime",
            Environment.Version.ToString(),
            ready,
            status,
            detail,
            publicServicesReady,
            librarySeparationReady,
            loaderReady,
            startupFailed,
            fileIntegrityReady,
            compatibilityDependenciesReady,
            fileIntegrity?.ManifestVersion,
            fileIntegrity?.ManifestSha256,
            fileIntegrity?.CompatibilityManifestSha256,
            fileIntegrity?.ManifestsMatch ?? false,
            fileIntegrity?.TotalFileCount ?? 0,
            fileIntegrity?.VerifiedFileCount ?? 0,
            fileIntegrity?.IssueFileCount ?? 0,
            criticalIssueCount,
            catalog?.ModCount ?? 0,
            catalog?.LibraryCount ?? 0,
            catalog?.CompatibilityEntryCount ?? 0,
            catalog?.LegacyRedLoaderModCount ?? 0,
            catalog?.LegacyBepInExPluginCount ?? 0,
            catalog?.HostedCount ?? 0,
            shims.Length,
            readyShimCount,
            failedShimCount,
            shims,
            dependencies.Length,
            readyDependencyCount,
            packagedDependencyCount,
            dependencyWarningCount,
            dependencyBindingConflictCount,
            dependencies,
            evidenceDigest,
            "openacai-attestation-v1:" + evidenceDigest,
            DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Turns the readiness flags into one sentence. Startup failure and critical issue counts are
    /// not inputs here; they show only through status.
    /// </summary>
    private static string BuildDetail(bool ready, bool loaderReady, bool publicServicesReady, bool librarySeparationReady, bool fileIntegrityReady, bool compatibilityDependenciesReady, bool harmonyPatchesReady, int failedShimCount)
    {
        // A ready snapshot always gets the same fixed sentence; no per-check detail is given.
        if (ready)
        {
            return "Dortelio runtime attestation is ready: loader files, public services, compatibility dependencies, BepInEx metadata compatibility, inventory separation, and compatibility shims are disclosed.";
        }

        // Reasons are added in a fixed order and joined with ", ". For example, loaderReady false
        // and failedShimCount 2 give "...waiting: loader is not ready, 2 enabled compatibility
        // shim(s) failed."
        List<string> reasons = new List<string>();
        if (!loaderReady)
        {
            reasons.Add("loader is not ready");
        }
        if (!publicServicesReady)
        {
            reasons.Add("public SDK services are incomplete");
        }
        if (!librarySeparationReady)
        {
            reasons.Add("library inventory is mixed with user-facing mods");
        }
        if (!fileIntegrityReady)
        {
            reasons.Add("file integrity is not ready");
        }
        if (!compatibilityDependenciesReady)
        {
            reasons.Add("compatibility dependencies are not ready");
        }
        if (!harmonyPatchesReady)
        {
            reasons.Add("Harmony patch support did not pass the safety probe");
        }
        if (failedShimCount > 0)
        {
            reasons.Add(failedShimCount + " enabled compatibility shim(s) failed");
        }

        return "Dortelio runtime attestation is waiting: " + string.Join(", ", reasons) + ".";
    }

    /// <summary>
    /// Produces the evidence digest by writing every input as key=value lines in a fixed order,
    /// then hashing the text with SHA-256. Any change to a key name, the order of lines or a
    /// formatted value changes the digest.
    /// </summary>
    private static string BuildEvidenceDigest(
        RuntimeSnapshot? runtime,
        FileIntegritySnapshot? fileIntegrity,
        CompatibilityDependencySnapshot? compatibilityDependencies,
        BepInExPluginCompatibilitySnapshot? bepinExPluginCompatibility,
        ModHostSnapshot? nativeModHost,
        ModRuntimeSnapshot nativeModRuntime,
        ModInventorySnapshot? inventory,
        ModInventoryCatalogSnapshot? catalog,
        IReadOnlyList<RuntimeAttestationShimSnapshot> shims,
        IReadOnlyList<RuntimeAttestationDependencySnapshot> dependencies,
        bool loaderReady,
        bool startupFailed,
        bool publicServicesReady,
        bool librarySeparationReady,
        bool compatibilityDependenciesReady,
        bool ready,
        string status)
    {
        // The builder accumulates one line per item; this text is never returned, only its hash.
        StringBuilder builder = new StringBuilder();
        // The identity fields come first and use the same literal values that CreateSnapshot
        // stores in the snapshot.
        Append(builder, "evidenceVersion", EvidenceVersion);
        Append(builder, "loaderName", "Dortelio Loader");
        Append(builder, "loaderVersion", "0.4.2-net11-preview");
        Append(builder, "compatibilityMode", "openacai-endnight-runtime");
        Append(builder, "dotnetRuntimeVersion", Environment.Version.ToString());
        // Booleans go through the object overload, so they are written with their default text
        // form.
        Append(builder, "ready", ready);
        Append(builder, "status", status);
        Append(builder, "loaderReady", loaderReady);
        Append(builder, "startupFailed", startupFailed);
        // Runtime readiness is recorded separately from loaderReady, so the digest distinguishes
        // which of the two sources was not ready.
        Append(builder, "runtimeReady", runtime?.IsReady ?? false);
        Append(builder, "publicServicesReady", publicServicesReady);
        Append(builder, "librarySeparationReady", librarySeparationReady);
        Append(builder, "compatibilityDependenciesReady", compatibilityDependenciesReady);
        // Every plugin-compatibility field falls back to false, 0 or empty text when that snapshot
        // is missing, so a missing source still yields a complete, fixed set of keys.
        Append(builder, "bepInExPluginCompatibilityReady", bepinExPluginCompatibility?.Ready ?? false);
        Append(builder, "bepInExPluginCompatibilityCandidateCount", bepinExPluginCompatibility?.CandidateCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityReadyCount", bepinExPluginCompatibility?.CompatibilityReadyCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityIssueCount", bepinExPluginCompatibility?.CompatibilityIssueCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityMetadataReadCount", bepinExPluginCompatibility?.MetadataReadCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityMetadataIssueCount", bepinExPluginCompatibility?.MetadataIssueCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityAttributeCount", bepinExPluginCompatibility?.PluginAttributeCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityAssemblyReferenceCount", bepinExPluginCompatibility?.AssemblyReferenceCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityResolvedAssemblyReferenceCount", bepinExPluginCompatibility?.ResolvedAssemblyReferenceCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityUnresolvedAssemblyReferenceCount", bepinExPluginCompatibility?.UnresolvedAssemblyReferenceCount ?? 0);
        // Only the first unresolved reference is recorded by name and version; an empty value
        // means none was reported or the snapshot is missing.
        Append(builder, "bepInExPluginCompatibilityFirstUnresolvedAssemblyReference", bepinExPluginCompatibility?.FirstUnresolvedCandidateAssemblyReference?.AssemblyName ?? "");
        Append(builder, "bepInExPluginCompatibilityFirstUnresolvedAssemblyReferenceVersion", bepinExPluginCompatibility?.FirstUnresolvedCandidateAssemblyReference?.RequiredVersion ?? "");
        Append(builder, "bepInExPluginCompatibilityExecutionPlanCount", bepinExPluginCompatibility?.ExecutionPlanCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityExecutionPlanReadyCount", bepinExPluginCompatibility?.ExecutionPlanReadyCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityExecutionPlanIssueCount", bepinExPluginCompatibility?.ExecutionPlanIssueCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityFirstExecutionPlanIssueType", bepinExPluginCompatibility?.FirstExecutionPlanIssue?.PluginTypeName ?? "");
        Append(builder, "bepInExPluginCompatibilityFirstExecutionPlanIssueCode", bepinExPluginCompatibility?.FirstExecutionPlanIssue?.IssueCode ?? "");
        Append(builder, "bepInExPluginCompatibilityLifecycleMethodCount", bepinExPluginCompatibility?.LifecycleMethodCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityLifecycleMethodReadyCount", bepinExPluginCompatibility?.LifecycleMethodReadyCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityLifecycleMethodIssueCount", bepinExPluginCompatibility?.LifecycleMethodIssueCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityFirstLifecycleMethodIssue", bepinExPluginCompatibility?.FirstLifecycleMethodIssue?.MethodName ?? "");
        Append(builder, "bepInExPluginCompatibilityFirstLifecycleMethodIssueCode", bepinExPluginCompatibility?.FirstLifecycleMethodIssue?.IssueCode ?? "");
        Append(builder, "bepInExPluginCompatibilityParserHarnessCount", bepinExPluginCompatibility?.ParserHarnessCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessReadyCount", bepinExPluginCompatibility?.ParserHarnessReadyCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessIssueCount", bepinExPluginCompatibility?.ParserHarnessIssueCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessAttributeCount", bepinExPluginCompatibility?.ParserHarnessAttributeCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessUnsafeLocationCount", bepinExPluginCompatibility?.ParserHarnessUnsafeLocationCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessAssemblyReferenceCount", bepinExPluginCompatibility?.ParserHarnessAssemblyReferenceCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessResolvedAssemblyReferenceCount", bepinExPluginCompatibility?.ParserHarnessResolvedAssemblyReferenceCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessUnresolvedAssemblyReferenceCount", bepinExPluginCompatibility?.ParserHarnessUnresolvedAssemblyReferenceCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessFirstUnresolvedAssemblyReference", bepinExPluginCompatibility?.FirstUnresolvedParserHarnessAssemblyReference?.AssemblyName ?? "");
        Append(builder, "bepInExPluginCompatibilityParserHarnessFirstUnresolvedAssemblyReferenceVersion", bepinExPluginCompatibility?.FirstUnresolvedParserHarnessAssemblyReference?.RequiredVersion ?? "");
        Append(builder, "bepInExPluginCompatibilityParserHarnessExecutionPlanCount", bepinExPluginCompatibility?.ParserHarnessExecutionPlanCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessExecutionPlanReadyCount", bepinExPluginCompatibility?.ParserHarnessExecutionPlanReadyCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessExecutionPlanIssueCount", bepinExPluginCompatibility?.ParserHarnessExecutionPlanIssueCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessFirstExecutionPlanIssueType", bepinExPluginCompatibility?.FirstParserHarnessExecutionPlanIssue?.PluginTypeName ?? "");
        Append(builder, "bepInExPluginCompatibilityParserHarnessFirstExecutionPlanIssueCode", bepinExPluginCompatibility?.FirstParserHarnessExecutionPlanIssue?.IssueCode ?? "");
        Append(builder, "bepInExPluginCompatibilityParserHarnessLifecycleMethodCount", bepinExPluginCompatibility?.ParserHarnessLifecycleMethodCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessLifecycleMethodReadyCount", bepinExPluginCompatibility?.ParserHarnessLifecycleMethodReadyCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessLifecycleMethodIssueCount", bepinExPluginCompatibility?.ParserHarnessLifecycleMethodIssueCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityParserHarnessFirstLifecycleMethodIssue", bepinExPluginCompatibility?.FirstParserHarnessLifecycleMethodIssue?.MethodName ?? "");
        Append(builder, "bepInExPluginCompatibilityParserHarnessFirstLifecycleMethodIssueCode", bepinExPluginCompatibility?.FirstParserHarnessLifecycleMethodIssue?.IssueCode ?? "");
        // The parser harness fields above mirror the candidate fields with their own counts, so
        // both sets are hashed side by side.
        Append(builder, "bepInExPluginCompatibilityPositiveMetadataParserVerified", bepinExPluginCompatibility?.PositiveMetadataParserVerified ?? false);
        Append(builder, "bepInExPluginCompatibilityLoadEligibleCount", bepinExPluginCompatibility?.LoadEligibleCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityLoadGateOpenCount", bepinExPluginCompatibility?.LoadGateOpenCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityLoadGateBlockedCount", bepinExPluginCompatibility?.LoadGateBlockedCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityLoadAttemptRequestCount", bepinExPluginCompatibility?.LoadAttemptRequestCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityAcceptedLoadAttemptCount", bepinExPluginCompatibility?.AcceptedLoadAttemptCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityBlockedLoadAttemptCount", bepinExPluginCompatibility?.BlockedLoadAttemptCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityRejectedLoadAttemptCount", bepinExPluginCompatibility?.RejectedLoadAttemptCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityLastLoadAttemptReason", bepinExPluginCompatibility?.LastLoadAttemptReason ?? "");
        Append(builder, "bepInExPluginCompatibilityLoadedByOpenAcaiCount", bepinExPluginCompatibility?.PluginLoadedByOpenAcaiCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityRuntimePluginLoadingEnabled", bepinExPluginCompatibility?.RuntimePluginLoadingEnabled ?? false);
        Append(builder, "bepInExPluginCompatibilityLibraryExcludedCount", bepinExPluginCompatibility?.LibraryExcludedCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityOpenAcaiNativeExcludedCount", bepinExPluginCompatibility?.OpenAcaiNativeExcludedCount ?? 0);
        Append(builder, "bepInExPluginCompatibilityRedLoaderExcludedCount", bepinExPluginCompatibility?.RedLoaderCompatibilityExcludedCount ?? 0);
        // Native mod host fields follow the same missing-source fallbacks as the
        // plugin-compatibility block.
        Append(builder, "nativeModHostReady", nativeModHost?.Ready ?? false);
        Append(builder, "nativeModHostCandidateCount", nativeModHost?.CandidateCount ?? 0);
        Append(builder, "nativeModHostHostableCandidateCount", nativeModHost?.HostableCandidateCount ?? 0);
        Append(builder, "nativeModHostLibraryExcludedCount", nativeModHost?.LibraryExcludedCount ?? 0);
        Append(builder, "nativeModHostAssemblyMetadataReadCount", nativeModHost?.AssemblyMetadataReadCount ?? 0);
        Append(builder, "nativeModHostAssemblyMetadataIssueCount", nativeModHost?.AssemblyMetadataIssueCount ?? 0);
        Append(builder, "nativeModHostAssemblyReferenceCount", nativeModHost?.AssemblyReferenceCount ?? 0);
        Append(builder, "nativeModHostResolvedAssemblyReferenceCount", nativeModHost?.ResolvedAssemblyReferenceCount ?? 0);
        Append(builder, "nativeModHostUnresolvedAssemblyReferenceCount", nativeModHost?.UnresolvedAssemblyReferenceCount ?? 0);
        Append(builder, "nativeModHostExecutionPlanReadyCount", nativeModHost?.ExecutionPlanReadyCount ?? 0);
        Append(builder, "nativeModHostExecutionPlanIssueCount", nativeModHost?.ExecutionPlanIssueCount ?? 0);
        Append(builder, "nativeModHostLifecycleHookDeclarationCount", nativeModHost?.LifecycleHookDeclarationCount ?? 0);
        Append(builder, "nativeModHostLifecycleHookMethodReadyCount", nativeModHost?.LifecycleHookMethodReadyCount ?? 0);
        Append(builder, "nativeModHostLifecycleHookMethodIssueCount", nativeModHost?.LifecycleHookMethodIssueCount ?? 0);
        Append(builder, "nativeModHostEntrypointTypeMatchCount", nativeModHost?.EntrypointTypeMatchCount ?? 0);
        Append(builder, "nativeModHostEntrypointMethodMatchCount", nativeModHost?.EntrypointMethodMatchCount ?? 0);
        Append(builder, "nativeModHostValidationIssueCount", nativeModHost?.ValidationIssueCount ?? 0);
        Append(builder, "nativeModHostRuntimeExecutionEnabled", nativeModHost?.RuntimeExecutionEnabled ?? false);
        // The mod runtime snapshot is read without null checks, so it must be non-null when this
        // method runs.
        Append(builder, "nativeModRuntimeLoadCompleted", nativeModRuntime.LoadCompleted);
        Append(builder, "nativeModRuntimeExecutionEnabled", nativeModRuntime.ExecutionEnabled);
        Append(builder, "nativeModRuntimeModCount", nativeModRuntime.Mods.Count);
        Append(builder, "nativeModRuntimeLoadedCount", nativeModRuntime.LoadedCount);
        Append(builder, "nativeModRuntimeFailedCount", nativeModRuntime.FailedCount);
        Append(builder, "nativeModRuntimeDeferredCount", nativeModRuntime.DeferredCount);
        Append(builder, "nativeModRuntimeHookCount", nativeModRuntime.HookCount);
        // These dependency counts are recomputed from the same sorted list that CreateSnapshot
        // counted, so they match the snapshot's stored counts.
        Append(builder, "dependencyCount", dependencies?.Count ?? 0);
        Append(builder, "readyDependencyCount", dependencies?.Count(dependency => dependency.Ready) ?? 0);
        Append(builder, "packagedDependencyCount", dependencies?.Count(dependency => dependency.Packaged) ?? 0);
        Append(builder, "dependencyWarningCount", compatibilityDependencies?.Warnings.Count ?? 0);
        Append(builder, "dependencyBindingConflictCount", dependencies?.Count(dependency => dependency.BindingConflict) ?? 0);
        // Manifest values are appended without a fallback; a null becomes empty text through
        // Append.
        Append(builder, "manifestVersion", fileIntegrity?.ManifestVersion);
        Append(builder, "manifestSha256", fileIntegrity?.ManifestSha256);
        Append(builder, "compatibilityManifestSha256", fileIntegrity?.CompatibilityManifestSha256);
        Append(builder, "manifestsMatch", fileIntegrity?.ManifestsMatch ?? false);
        Append(builder, "totalFileCount", fileIntegrity?.TotalFileCount ?? 0);
        Append(builder, "verifiedFileCount", fileIntegrity?.VerifiedFileCount ?? 0);
        Append(builder, "issueFileCount", fileIntegrity?.IssueFileCount ?? 0);
        Append(builder, "criticalIssueCount", fileIntegrity?.CriticalIssueCount ?? 0);
        // The inventory entry count is recorded alongside the catalog counts, unlike in the
        // snapshot itself.
        Append(builder, "inventoryEntryCount", inventory?.Entries.Count ?? 0);
        Append(builder, "modCount", catalog?.ModCount ?? 0);
        Append(builder, "libraryCount", catalog?.LibraryCount ?? 0);
        Append(builder, "compatibilityEntryCount", catalog?.CompatibilityEntryCount ?? 0);
        Append(builder, "legacyRedLoaderModCount", catalog?.LegacyRedLoaderModCount ?? 0);
        Append(builder, "legacyBepInExPluginCount", catalog?.LegacyBepInExPluginCount ?? 0);
        Append(builder, "hostedCount", catalog?.HostedCount ?? 0);

        // One block of six lines per dependency, in the sorted order produced by CreateSnapshot;
        // the keys repeat for each entry, so position in the text is what separates them.
        foreach (RuntimeAttestationDependencySnapshot dependency in dependencies ?? Array.Empty<RuntimeAttestationDependencySnapshot>())
        {
            Append(builder, "dependency.assemblyName", dependency.AssemblyName);
            Append(builder, "dependency.requiredVersion", dependency.RequiredVersion);
            Append(builder, "dependency.bestVersion", dependency.BestVersion);
            Append(builder, "dependency.packaged", dependency.Packaged);
            Append(builder, "dependency.ready", dependency.Ready);
            Append(builder, "dependency.bindingConflict", dependency.BindingConflict);
        }

        // Shims follow the dependencies, each as a six-line block in Id order; an empty list adds
        // no lines.
        foreach (RuntimeAttestationShimSnapshot shim in shims ?? Array.Empty<RuntimeAttestationShimSnapshot>())
        {
            Append(builder, "shim.id", shim.Id);
            Append(builder, "shim.status", shim.Status);
            Append(builder, "shim.mode", shim.Mode);
            Append(builder, "shim.enabled", shim.Enabled);
            Append(builder, "shim.ready", shim.Ready);
            Append(builder, "shim.failed", shim.Failed);
        }

        using SHA256 sha256 = SHA256.Create();
        // The whole text is encoded as UTF-8 before hashing, giving a 32-byte hash.
        byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
        // Convert.ToHexString yields 64 uppercase hexadecimal characters for the 32-byte hash.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Writes one "key=value" line ended by a newline character. A null value is written as empty
    /// text, for example "manifestVersion=" when no manifest version is present.
    /// </summary>
    private static void Append(StringBuilder builder, string key, object? value)
    {
        builder.Append(key).Append('=').Append(value ?? "").Append('\n');
    }
}
