/*
 * Validates native mod packages from the mod inventory without running their code. Each
 * non-library entry's JSON manifest is parsed, its assembly is inspected through
 * System.Reflection.Metadata, its references are resolved, and the results become candidate
 * snapshots that carry an execution plan and per-hook plans. Refresh builds a ModHostSnapshot from
 * the inventory outside the lock, then publishes it under SyncRoot to both _state and the Modding
 * service registry, where State and Candidates read it. PlanHost checks one candidate of the
 * current snapshot, records the outcome in shared counters and refreshes so the next snapshot
 * shows them. Initialize publishes a placeholder snapshot and registers the menu provider, whose
 * content rebuilds a snapshot on every request, and RequireUnchangedManifest lets later callers
 * confirm by SHA-256 that a manifest still matches its candidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dortelio.Loader
{
    public static class ModHost
    {
        /// <summary>
        /// Used as the service key in Modding and copied into every snapshot built by
        /// CreateSnapshot, so consumers can find the latest ModHostSnapshot under this name.
        /// </summary>
        public const string ServiceKey = "solmerel.loader.nativeModHost";
        /// <summary>
        /// Cap applied in CreateSnapshot after sorting. With 300 non-library entries, only the
        /// first 256 by display name, then by path, become candidates, and the rest are left out of
        /// counts and lookups. GetStartupCandidates does not apply this cap.
        /// </summary>
        public const int MaxCandidateCount = 256;
        /// <summary>
        /// NormalizeId trims ids and then cuts them to this length. Both candidate ids and PlanHost
        /// lookups pass through it, so a 100-character id is stored and matched by its first 96
        /// characters.
        /// </summary>
        public const int MaxModIdLength = 96;
        /// <summary>
        /// InspectAssemblyMetadata rejects a trimmed type or method name longer than this with
        /// entrypoint-name-too-long before touching the file. NormalizeEntrypoint cuts names to the
        /// same length for display and matching.
        /// </summary>
        public const int MaxEntrypointLength = 192;
        /// <summary>
        /// ReadAssemblyReferences stops after this many references. Any beyond it are neither
        /// listed nor counted as unresolved, so they cannot block hosting.
        /// </summary>
        public const int MaxAssemblyReferenceCount = 96;
        /// <summary>
        /// ParseLifecycleHooks keeps at most this many distinct hooks, and CreateLifecycleHookPlans
        /// takes the same number again, so extra hooks declared in a manifest are dropped without a
        /// message.
        /// </summary>
        public const int MaxLifecycleHookCount = 24;
        /// <summary>
        /// Hook names are trimmed and cut to this length by NormalizeLifecycleHook before being
        /// compared, looked up or stored.
        /// </summary>
        public const int MaxLifecycleHookLength = 64;
        /// <summary>
        /// A hook method name longer than this makes its hook plan fail with
        /// lifecycle-hook-method-too-long. The check uses the raw length, before
        /// NormalizeLifecycleHookMethod would cut the name.
        /// </summary>
        public const int MaxLifecycleHookMethodLength = 192;
        /// <summary>
        /// 512 * 1024 = 524288 bytes. ReadManifestBytes compares the stream length against it
        /// before allocating, which also keeps the later int cast in range.
        /// </summary>
        private const int MaxManifestBytes = 512 * 1024;
        /// <summary>
        /// Passed as JsonDocumentOptions.MaxDepth, so a manifest nested deeper makes
        /// JsonDocument.Parse throw and ReadManifest reports the whole manifest as unreadable.
        /// </summary>
        internal const int MaxManifestDepth = 16;

        /// <summary>
        /// Guards _state and the plan counters below. Snapshots are built outside the lock, and
        /// only the reference swap and the counter copies happen inside it, so the file and
        /// metadata reads never hold it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set by the first Initialize call so later calls return at once; it is read and written
        /// without taking SyncRoot.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Starts as an unknown placeholder so State returns a snapshot even before Initialize or
        /// any Refresh. Publish replaces a null snapshot with the same placeholder.
        /// </summary>
        private static ModHostSnapshot _state = ModHostSnapshot.CreateUnknown();
        /// <summary>
        /// Plan counters change only in RecordPlan, which adds one to the request count and one to
        /// exactly one of accepted or rejected, so requests equal accepted plus rejected.
        /// </summary>
        private static int _planRequestCount;
        private static int _acceptedPlanCount;
        private static int _rejectedPlanCount;
        /// <summary>
        /// Details of the most recent plan request. CreateSnapshot copies them into each new
        /// snapshot so the Plan Activity section can show them.
        /// </summary>
        private static string _lastPlanModId = string.Empty;
        private static string _lastPlanStatus = "INFO";
        private static string _lastPlanDetail = "No native Dortelio mod host plan has been validated.";
        private static string _lastPlanReason = "none";

        public static ModHostSnapshot State
        {
            get
            {
                // The lock pairs this read with the write in Publish. The returned snapshot is
                // shared, not copied, so callers see later refreshes only by reading State again.
                lock (SyncRoot)
                {
                    return _state;
                }
            }
        }

        public static bool Ready
        {
            // Each read goes through State separately, so Ready and a following Candidates read
            // can come from different snapshots if a Refresh runs in between.
            get { return State.Ready; }
        }

        public static bool PlanningEnabled
        {
            // Always true; copied into every snapshot and shown on the Planning row of the menu.
            get { return true; }
        }

        public static bool RuntimeExecutionEnabled
        {
            // Read live from ModRuntime at every use, so the READY or DEFERRED labels chosen while
            // building a snapshot or plan reflect the value at that moment.
            get { return ModRuntime.ExecutionEnabled; }
        }

        public static IReadOnlyList<ModCandidateSnapshot> Candidates
        {
            get { return State.Candidates; }
        }

        public static IReadOnlyList<ModCandidateSnapshot> GetCandidates()
        {
            return Candidates;
        }

        /// <summary>
        /// Checks one mod against the current snapshot without refreshing first and without loading
        /// anything. The first failing check sets reasonCode and detail, in this order: blank id,
        /// no matching candidate, disabled, no assembly, then the candidate's own hostability
        /// verdict. For example, an enabled candidate with an assembly that is not hostable because
        /// of an unresolved reference yields accepted false, status CHECK and reason
        /// unresolved-assembly-references, copied from the candidate.
        /// </summary>
        public static ModHostPlan PlanHost(string modId)
        {
            // Taken once, so the lookup and every field copied below come from the same snapshot,
            // even though Refresh at the end replaces it.
            ModHostSnapshot snapshot = State;
            string normalizedModId = NormalizeId(modId);
            bool accepted = false;
            bool requiresApproval = false;
            string status = "CHECK";
            string reasonCode = "invalid";
            string detail = "Native mod host plan is invalid.";
            ModCandidateSnapshot candidate = null;
            ModExecutionPlanSnapshot executionPlan = null;

            // NormalizeId turns null or whitespace into an empty string, so both a missing id and
            // a blank id end here with candidate still null.
            if (string.IsNullOrWhiteSpace(normalizedModId))
            {
                reasonCode = "missing-mod-id";
                detail = "A native Dortelio mod id is required.";
            }
            else
            {
                // FindCandidate matches either the mod id or the display name, ignoring case, and
                // returns the first hit in the snapshot's sorted order.
                candidate = FindCandidate(snapshot, normalizedModId);
                executionPlan = candidate == null ? null : candidate.ExecutionPlan;
                if (candidate == null)
                {
                    reasonCode = "unknown-solmerel-mod";
                    detail = "No Dortelio-native mod candidate matched '" + normalizedModId + "'.";
                }
                else if (!candidate.Enabled)
                {
                    reasonCode = "mod-disabled";
                    detail = "The Dortelio-native mod package is disabled.";
                }
                else if (!candidate.HasAssembly)
                {
                    reasonCode = "missing-assembly";
                    detail = "The Dortelio-native mod package has no loadable assembly.";
                }
                else if (!candidate.Hostable)
                {
                    // A candidate that fails hostability carries its own first failing reason, so
                    // the plan reports the same code and text the snapshot already shows, such as
                    // native-dependencies-invalid.
                    reasonCode = candidate.IssueCode;
                    detail = candidate.Detail;
                }
                else
                {
                    // Both outcomes in this branch count as accepted. Only the status and reason
                    // differ, depending on whether ModRuntime currently allows execution.
                    accepted = true;
                    if (!RuntimeExecutionEnabled)
                    {
                        status = "DEFERRED";
                        reasonCode = "runtime-execution-disabled";
                        detail = "Dortelio accepted the native mod host plan; the owned startup execution path is not active.";
                    }
                    else
                    {
                        status = "READY";
                        reasonCode = "startup-owned";
                        detail = "The package is eligible for startup hosting. Planning does not load or reload mods.";
                    }
                }
            }

            // With no candidate, the plan echoes the normalized id that was asked for, so rejected
            // plans still name their target. The other fields fall back to empty strings, zero and
            // false.
            string resolvedModId = candidate == null ? normalizedModId : candidate.ModId;
            string displayName = candidate == null ? string.Empty : candidate.DisplayName;
            string assemblyPath = candidate == null ? string.Empty : candidate.AssemblyPath;
            string entrypointTypeName = candidate == null ? string.Empty : candidate.EntrypointTypeName;
            string entrypointMethodName = candidate == null ? string.Empty : candidate.EntrypointMethodName;
            string invocationKind = executionPlan == null ? string.Empty : executionPlan.InvocationKind;
            IReadOnlyList<string> lifecycleHooks = executionPlan != null
                ? executionPlan.LifecycleHooks
                : new string[0];
            bool executionPlanReady = executionPlan != null && executionPlan.Ready;
            int methodParameterCount = executionPlan == null ? 0 : executionPlan.MethodParameterCount;
            bool requiresInstance = executionPlan != null && executionPlan.RequiresInstance;
            bool constructorRequired = executionPlan != null && executionPlan.ConstructorRequired;
            bool constructorReady = executionPlan != null && executionPlan.ConstructorReady;
            // The timestamp is the current UTC time in the round-trip 'O' format, taken when the
            // plan is built.
            ModHostPlan plan = new ModHostPlan(
                resolvedModId,
                displayName,
                assemblyPath,
                entrypointTypeName,
                entrypointMethodName,
                invocationKind,
                lifecycleHooks,
                executionPlanReady,
                methodParameterCount,
                requiresInstance,
                constructorRequired,
                constructorReady,
                accepted,
                requiresApproval,
                RuntimeExecutionEnabled,
                status,
                reasonCode,
                detail,
                DateTimeOffset.UtcNow.ToString("O"));
            // RecordPlan runs before Refresh so the snapshot published next already includes this
            // plan in its counters and last-plan fields. Refresh rereads Modding.ModInventory, so
            // the new snapshot may differ from the one this plan was built from.
            RecordPlan(plan);
            Refresh();
            return plan;
        }

        /// <summary>
        /// Rebuilds from the inventory Modding currently holds, rereading every candidate's
        /// manifest and assembly, then publishes and returns the result.
        /// </summary>
        public static ModHostSnapshot Refresh()
        {
            return Refresh(Modding.ModInventory);
        }

        /// <summary>
        /// Publishes a placeholder snapshot and registers the menu provider once. A failed
        /// registration only logs a warning, and the host keeps working without its menu.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            Publish(ModHostSnapshot.CreateUnknown());
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
            {
                RuntimeEntryPoint.LogSource?.LogWarning("Dortelio native mod host provider could not be registered.");
            }
        }

        /// <summary>
        /// Converts the internal inventory state with ModInventorySnapshot.FromInternal, so the
        /// internal and public entry points share one build path.
        /// </summary>
        internal static ModHostSnapshot Refresh(ModInventoryState inventory)
        {
            return Refresh(ModInventorySnapshot.FromInternal(inventory));
        }

        /// <summary>
        /// Builds candidates with the same filter and ordering as CreateSnapshot but without the
        /// MaxCandidateCount cap. It neither publishes a snapshot nor touches the plan counters.
        /// </summary>
        internal static ModCandidateSnapshot[] GetStartupCandidates(ModInventoryState inventory)
        {
            ModInventorySnapshot safeInventory = ModInventorySnapshot.FromInternal(inventory);
            return safeInventory.SolmeRelMods
                .Where(entry => entry != null && !entry.IsLibrary)
                .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.AssemblyPath ?? entry.ManifestPath, StringComparer.OrdinalIgnoreCase)
                .Select(CreateCandidate)
                .ToArray();
        }

        /// <summary>
        /// The snapshot is fully built before Publish takes the lock, so readers switch from the
        /// old snapshot to the complete new one in one step.
        /// </summary>
        internal static ModHostSnapshot Refresh(ModInventorySnapshot inventory)
        {
            ModHostSnapshot snapshot = CreateSnapshot(inventory);
            Publish(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Updating _state and the Modding service under the same lock keeps both views on the same
        /// snapshot. A null argument publishes the unknown placeholder instead.
        /// </summary>
        private static void Publish(ModHostSnapshot snapshot)
        {
            lock (SyncRoot)
            {
                _state = snapshot ?? ModHostSnapshot.CreateUnknown();
                Modding.SetService(ServiceKey, _state);
            }
        }

        /// <summary>
        /// A null plan counts as rejected and stores placeholder values, so the counters stay
        /// balanced even then.
        /// </summary>
        private static void RecordPlan(ModHostPlan plan)
        {
            lock (SyncRoot)
            {
                _planRequestCount++;
                if (plan != null && plan.Accepted)
                {
                    _acceptedPlanCount++;
                }
                else
                {
                    _rejectedPlanCount++;
                }

                _lastPlanModId = plan == null ? string.Empty : plan.ModId;
                _lastPlanStatus = plan == null ? "CHECK" : plan.Status;
                _lastPlanDetail = plan == null ? "Native mod host plan was null." : plan.Detail;
                _lastPlanReason = plan == null ? "null-plan" : plan.ReasonCode;
            }
        }

        /// <summary>
        /// A null inventory becomes an empty one and yields a snapshot with zero candidates.
        /// Library entries and null entries are skipped; the rest are sorted, capped and turned
        /// into candidates. Each candidate reads its manifest and assembly from disk, so the cost
        /// grows with the number of packages.
        /// </summary>
        private static ModHostSnapshot CreateSnapshot(ModInventorySnapshot inventory)
        {
            inventory = inventory ?? ModInventorySnapshot.Empty();
            // Sorting by display name, ignoring case, then by assembly path or manifest path gives
            // a stable order for the cap, for the menu's first ten rows and for FindCandidate's
            // first match.
            ModCandidateSnapshot[] candidates = inventory.SolmeRelMods
                .Where(entry => entry != null && !entry.IsLibrary)
                .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.AssemblyPath ?? entry.ManifestPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(MaxCandidateCount)
                .Select(CreateCandidate)
                .ToArray();
            // Libraries are only counted, for the Libraries Excluded row; they never become
            // candidates.
            int libraryCount = inventory.Libraries.Count(entry => entry != null);
            int requestCount;
            int acceptedCount;
            int rejectedCount;
            string lastModId;
            string lastStatus;
            string lastDetail;
            string lastReason;
            // The seven plan values are copied together under the lock, so a concurrent RecordPlan
            // cannot leave the counts and the last-plan fields out of step with each other.
            lock (SyncRoot)
            {
                requestCount = _planRequestCount;
                acceptedCount = _acceptedPlanCount;
                rejectedCount = _rejectedPlanCount;
                lastModId = _lastPlanModId ?? string.Empty;
                lastStatus = _lastPlanStatus ?? string.Empty;
                lastDetail = _lastPlanDetail ?? string.Empty;
                lastReason = _lastPlanReason ?? string.Empty;
            }

            // These counts tally candidates that have a flag set. The reference and hook totals
            // below sum per-candidate numbers, and candidates without an execution plan add zero
            // to the hook sums.
            int validationIssueCount = candidates.Count(candidate => candidate.ValidationIssue);
            int hostableCount = candidates.Count(candidate => candidate.Hostable);
            int metadataOnlyCandidateCount = candidates.Count(candidate => candidate.MetadataOnly);
            int assemblyMetadataReadCount = candidates.Count(candidate => candidate.AssemblyMetadataReadable);
            // Counts only candidates that have an assembly whose metadata could not be read, so
            // packages without any assembly do not add to this number.
            int assemblyMetadataIssueCount = candidates.Count(candidate => candidate.HasAssembly && !candidate.AssemblyMetadataReadable);
            int assemblyReferenceCount = candidates.Sum(candidate => candidate.AssemblyReferenceCount);
            int resolvedAssemblyReferenceCount = candidates.Sum(candidate => candidate.ResolvedAssemblyReferenceCount);
            int unresolvedAssemblyReferenceCount = candidates.Sum(candidate => candidate.UnresolvedAssemblyReferenceCount);
            int executionPlanReadyCount = candidates.Count(candidate => candidate.ExecutionPlanReady);
            int executionPlanIssueCount = candidates.Count(candidate => candidate.ExecutionPlanIssue);
            int lifecycleHookDeclarationCount = candidates.Sum(candidate => candidate.ExecutionPlan == null ? 0 : candidate.ExecutionPlan.LifecycleHookCount);
            int lifecycleHookMethodReadyCount = candidates.Sum(candidate => candidate.ExecutionPlan == null ? 0 : candidate.ExecutionPlan.LifecycleHookMethodReadyCount);
            int lifecycleHookMethodIssueCount = candidates.Sum(candidate => candidate.ExecutionPlan == null ? 0 : candidate.ExecutionPlan.LifecycleHookMethodIssueCount);
            int entrypointTypeMatchCount = candidates.Count(candidate => candidate.EntrypointTypeFound);
            int entrypointMethodMatchCount = candidates.Count(candidate => candidate.EntrypointMethodFound);
            // The overall status is READY only when no candidate reports a validation issue. With
            // three issues, the detail reads '3 Dortelio-native package validation issue(s) were
            // found.'
            string plansStatus = validationIssueCount == 0 ? "READY" : "CHECK";
            string plansDetail = validationIssueCount == 0
                ? "Dortelio-native package validation is available. Actual startup results are published by the native mod runtime."
                : validationIssueCount + " Dortelio-native package validation issue(s) were found.";
            // Directory.Exists is checked here, at build time, so the package-root row reflects
            // the folder's state when the snapshot was made.
            return new ModHostSnapshot(
                ServiceKey,
                DateTimeOffset.UtcNow.ToString("O"),
                true,
                plansStatus,
                plansDetail,
                LoaderPaths.ModsDirectory,
                Directory.Exists(LoaderPaths.ModsDirectory),
                PlanningEnabled,
                RuntimeExecutionEnabled,
                candidates,
                libraryCount,
                assemblyMetadataReadCount,
                assemblyMetadataIssueCount,
                assemblyReferenceCount,
                resolvedAssemblyReferenceCount,
                unresolvedAssemblyReferenceCount,
                executionPlanReadyCount,
                executionPlanIssueCount,
                lifecycleHookDeclarationCount,
                lifecycleHookMethodReadyCount,
                lifecycleHookMethodIssueCount,
                entrypointTypeMatchCount,
                entrypointMethodMatchCount,
                hostableCount,
                metadataOnlyCandidateCount,
                validationIssueCount,
                requestCount,
                acceptedCount,
                rejectedCount,
                lastModId,
                lastStatus,
                lastDetail,
                lastReason);
        }

        /// <summary>
        /// Turns one inventory entry into a candidate. It reads the manifest, picks the entry type,
        /// method and hooks through alias keys, and checks the minimum loader version. It then
        /// inspects the assembly, builds the execution plan, and decides hostability and the first
        /// failing reason. Every result records values at this moment; nothing is loaded or
        /// invoked.
        /// </summary>
        private static ModCandidateSnapshot CreateCandidate(ModInfo entry)
        {
            ModDependencyDeclaration dependencies;
            string manifestHash;
            // On a missing or unreadable manifest the dictionary is empty and dependencies carries
            // an issue, so the candidate falls through to native-dependencies-invalid rather than
            // quietly using defaults.
            Dictionary<string, string> manifest = ReadManifest(entry.ManifestPath, entry.Id, out dependencies, out manifestHash);
            string manifestId;
            bool hasManifestId = manifest.TryGetValue("id", out manifestId) && !string.IsNullOrWhiteSpace(manifestId);
            // Without a non-blank manifest id, the last segment of the package path is used as the
            // id for the identity check below.
            string id = hasManifestId ? manifestId : Path.GetFileName(entry.PackagePath);
            string manifestVersion;
            bool hasManifestVersion = manifest.TryGetValue("version", out manifestVersion) && !string.IsNullOrWhiteSpace(manifestVersion);
            string version = hasManifestVersion ? manifestVersion : string.Empty;
            // Compares the manifest's current id and version with what discovery recorded,
            // ordinally, and only when no dependency issue exists yet. A mismatch keeps the
            // requirements and declared flag but adds an issue. So a package discovered at version
            // 1.0 whose manifest now says 1.1 fails hostability with native-dependencies-invalid.
            if (string.IsNullOrEmpty(dependencies.Issue) &&
                (!string.Equals(id, entry.Id, StringComparison.Ordinal) ||
                 !string.Equals(version, entry.Version ?? "", StringComparison.Ordinal)))
            {
                dependencies = new ModDependencyDeclaration(
                    dependencies.Requirements,
                    "The native manifest identity or version changed after discovery. Restart after finishing package changes.",
                    dependencies.Declared);
            }
            // The first alias with a non-blank value wins, so the key order here decides
            // precedence. Lookups ignore case because the manifest dictionary does, and
            // ReadManifest rejects property names that differ only in case.
            string entrypoint = ReadManifestValue(manifest, "entrypoint")
                ?? ReadManifestValue(manifest, "entryPoint")
                ?? ReadManifestValue(manifest, "main")
                ?? ReadManifestValue(manifest, "plugin");
            // The entry type falls back to the plain entrypoint value, but nothing splits that
            // value into a type and a method.
            string entryType = ReadManifestValue(manifest, "entryType")
                ?? ReadManifestValue(manifest, "entry_type")
                ?? ReadManifestValue(manifest, "mainType")
                ?? ReadManifestValue(manifest, "pluginType")
                ?? ReadManifestValue(manifest, "typeName")
                ?? ReadManifestValue(manifest, "class")
                ?? entrypoint;
            // There is no fallback here: an absent method makes the plan use type-constructor
            // invocation instead of a static method.
            string entryMethod = ReadManifestValue(manifest, "entryMethod")
                ?? ReadManifestValue(manifest, "entry_method")
                ?? ReadManifestValue(manifest, "method")
                ?? ReadManifestValue(manifest, "initializeMethod")
                ?? ReadManifestValue(manifest, "initMethod");
            // Array values were already flattened into comma-separated text by
            // FlattenManifestValue, and ParseLifecycleHooks splits that text again.
            IReadOnlyList<string> lifecycleHooks = ParseLifecycleHooks(
                ReadManifestValue(manifest, "lifecycle")
                ?? ReadManifestValue(manifest, "lifecycleHooks")
                ?? ReadManifestValue(manifest, "lifecycle_hooks")
                ?? ReadManifestValue(manifest, "hooks"));
            // Receives the parsed hook list so per-hook keys such as onInit can be read for each
            // declared hook.
            IReadOnlyDictionary<string, string> lifecycleHookMethods = ParseLifecycleHookMethods(
                manifest,
                lifecycleHooks);

            bool minLoaderVersionSupported;
            string minLoaderVersionStatus;
            string minLoaderVersionDetail;
            // The manifest's minLoaderVersion is compared with the loader's own version text. On
            // failure, the returned status and detail become the candidate's reason code and
            // detail.
            minLoaderVersionSupported = LoaderVersionRequirement.TryCheck(
                ReadManifestValue(manifest, "minLoaderVersion"),
                "0.4.2-net11-preview",
                out minLoaderVersionStatus,
                out minLoaderVersionDetail);

            // Decided from names alone, without opening the assembly. Type and method give
            // static-method, a type alone gives type, an assembly path alone gives metadata-only,
            // and otherwise the result is none. It is shown as the candidate row's value in the
            // menu.
            string entrypointKind = DetermineEntrypointKind(entryType, entryMethod, entry.AssemblyPath);
            // A package with no entry type is metadata-only even if it declares a method.
            bool metadataOnly = string.IsNullOrWhiteSpace(entryType);
            ModAssemblyMetadata assemblyMetadata = InspectAssemblyMetadata(entry.AssemblyPath, entryType, entryMethod);
            ModExecutionPlanSnapshot executionPlan = CreateExecutionPlan(
                entry,
                assemblyMetadata,
                entryType,
                entryMethod,
                lifecycleHooks,
                lifecycleHookMethods,
                metadataOnly);
            // Every listed condition must hold. A candidate that fails any one of them stops at a
            // matching branch below, before reaching the execution-disabled or success branches.
            bool hostable = entry.Enabled &&
                entry.HasAssembly &&
                assemblyMetadata.Readable &&
                assemblyMetadata.UnresolvedAssemblyReferenceCount == 0 &&
                !metadataOnly &&
                assemblyMetadata.EntrypointTypeFound &&
                executionPlan.Ready &&
                string.IsNullOrEmpty(dependencies.Issue) &&
                minLoaderVersionSupported;
            // The initial status is READY or DEFERRED when hostable, INFO for an enabled, readable
            // metadata-only package, and CHECK otherwise. Failing branches below overwrite it with
            // CHECK, while the metadata-only and execution-disabled branches keep it.
            string status = hostable
                ? (RuntimeExecutionEnabled ? "READY" : "DEFERRED")
                : (metadataOnly && entry.HasAssembly && entry.Enabled && assemblyMetadata.Readable ? "INFO" : "CHECK");
            string reasonCode = string.Empty;
            string detail = string.Empty;
            // The first failing check names the reason, in a fixed order: disabled, dependency
            // issue, loader version, missing assembly, unreadable metadata, unresolved references,
            // metadata-only, then the execution plan's own verdict. Reordering these changes which
            // reason a package with several problems reports.
            if (!entry.Enabled)
            {
                status = "CHECK";
                reasonCode = "disabled";
                detail = "The package or assembly is disabled.";
            }
            else if (!string.IsNullOrEmpty(dependencies.Issue))
            {
                status = "CHECK";
                reasonCode = "native-dependencies-invalid";
                detail = dependencies.Issue;
            }
            else if (!minLoaderVersionSupported)
            {
                status = "CHECK";
                reasonCode = minLoaderVersionStatus;
                detail = minLoaderVersionDetail;
            }
            else if (!entry.HasAssembly)
            {
                status = "CHECK";
                reasonCode = "missing-assembly";
                detail = "The Dortelio-native manifest was found, but no matching assembly was detected.";
            }
            else if (!assemblyMetadata.Readable)
            {
                status = "CHECK";
                reasonCode = assemblyMetadata.IssueCode;
                detail = assemblyMetadata.Detail;
            }
            else if (assemblyMetadata.UnresolvedAssemblyReferenceCount > 0)
            {
                status = "CHECK";
                reasonCode = "unresolved-assembly-references";
                detail = assemblyMetadata.UnresolvedAssemblyReferenceCount + " assembly reference(s) could not be resolved by the Dortelio metadata dependency pass.";
            }
            else if (metadataOnly)
            {
                reasonCode = "metadata-only";
                detail = "No Dortelio entrypoint type was declared; package remains inventory/config metadata only.";
            }
            else if (!executionPlan.Ready)
            {
                // Passes through the plan's status, which is CHECK on every failing path that
                // reaches here, and its issue code unchanged, for example
                // entrypoint-method-not-static.
                status = executionPlan.Status;
                reasonCode = executionPlan.IssueCode;
                detail = executionPlan.Detail;
            }
            else if (!RuntimeExecutionEnabled)
            {
                reasonCode = "execution-disabled";
                detail = "Entrypoint metadata is valid; the owned startup execution path is not active.";
            }
            else
            {
                // A fully valid candidate with execution enabled keeps an empty reason code.
                detail = "Entrypoint intent, assembly metadata, references, and execution plan are valid for Dortelio native hosting.";
            }

            // The stored id is normalized. The last argument records whether the raw discovered id
            // already was normalized: non-blank, no surrounding spaces, at most 96 characters and
            // free of control characters. For example, '  core' gives false here.
            return new ModCandidateSnapshot(
                NormalizeId(entry.Id),
                entry.DisplayName,
                entry.Version,
                entry.Author,
                entry.ManifestType,
                entry.PackagePath,
                entry.ManifestPath,
                entry.AssemblyPath,
                entry.Enabled,
                entry.HasAssembly,
                entry.AssemblyVersion,
                entry.AssemblySize ?? 0L,
                assemblyMetadata.Readable,
                assemblyMetadata.AssemblyName,
                assemblyMetadata.AssemblyIdentity,
                assemblyMetadata.DefinedTypeCount,
                assemblyMetadata.MatchedTypeName,
                assemblyMetadata.AssemblyReferences,
                assemblyMetadata.AssemblyReferenceCount,
                assemblyMetadata.ResolvedAssemblyReferenceCount,
                assemblyMetadata.UnresolvedAssemblyReferenceCount,
                executionPlan,
                assemblyMetadata.EntrypointTypeFound,
                assemblyMetadata.EntrypointMethodFound,
                assemblyMetadata.EntrypointMethodStatic,
                assemblyMetadata.EntrypointMethodPublic,
                NormalizeEntrypoint(entryType),
                NormalizeEntrypoint(entryMethod),
                entrypointKind,
                hostable,
                metadataOnly,
                status,
                reasonCode,
                detail,
                dependencies,
                manifestHash,
                !string.IsNullOrWhiteSpace(entry.Id) && entry.Id == NormalizeId(entry.Id) && !entry.Id.Any(char.IsControl));
        }

        /// <summary>
        /// Returns null for a missing snapshot or a blank id. Otherwise it returns the first
        /// candidate whose id or display name equals the id, ignoring case, so a display name
        /// shared by two packages resolves to the earlier one in sorted order.
        /// </summary>
        private static ModCandidateSnapshot FindCandidate(ModHostSnapshot snapshot, string id)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            return snapshot.Candidates.FirstOrDefault(candidate =>
                string.Equals(candidate.ModId, id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.DisplayName, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the whole manifest into memory with size and stability checks. The length is
        /// checked against MaxManifestBytes before allocation, ReadExactly fills the buffer, and
        /// one extra byte after it means the file grew during the read. A file that shrank makes
        /// ReadExactly throw instead. Exceptions are left to the caller.
        /// </summary>
        internal static byte[] ReadManifestBytes(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                long length = stream.Length;
                if (length > MaxManifestBytes)
                {
                    throw new InvalidDataException("Native manifests must not exceed 512 KiB.");
                }

                byte[] bytes = new byte[(int)length];
                stream.ReadExactly(bytes);
                if (stream.ReadByte() != -1)
                {
                    throw new InvalidDataException("The native manifest changed while it was being read.");
                }

                return bytes;
            }
        }

        /// <summary>
        /// Throws unless the manifest on disk still hashes to the SHA-256 recorded for the
        /// candidate. An empty recorded hash means the manifest could not be read when the
        /// candidate was built, and it is treated as changed. Read errors from ReadManifestBytes
        /// propagate unchanged.
        /// </summary>
        internal static void RequireUnchangedManifest(ModCandidateSnapshot candidate)
        {
            if (string.IsNullOrEmpty(candidate.ManifestSha256))
            {
                throw new InvalidOperationException("The native manifest changed after preflight. Restart after finishing package changes.");
            }

            // Convert.ToHexString produces upper-case hex, the same form ReadManifest stores, so a
            // plain ordinal string comparison is enough.
            string current = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ReadManifestBytes(candidate.ManifestPath)));
            if (current != candidate.ManifestSha256)
            {
                throw new InvalidOperationException("The native manifest changed after preflight. Restart after finishing package changes.");
            }
        }

        /// <summary>
        /// Parses the manifest into a case-insensitive map of flattened top-level values, and
        /// extracts the dependency declarations and the file's SHA-256. The defaults carry a 'could
        /// not be read' issue, so the early returns for a missing file or a non-object root leave
        /// the candidate unhostable. Any exception clears all three outputs and logs a warning
        /// instead of propagating.
        /// </summary>
        private static Dictionary<string, string> ReadManifest(string manifestPath, string modId, out ModDependencyDeclaration dependencies, out string manifestHash)
        {
            dependencies = new ModDependencyDeclaration(new ModDependency[0], "The native manifest could not be read.", false);
            manifestHash = string.Empty;
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            {
                return values;
            }

            try
            {
                byte[] bytes = ReadManifestBytes(manifestPath);
                // The hash is taken from the exact bytes that are parsed, so
                // RequireUnchangedManifest can later detect any change, including whitespace.
                manifestHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                string text;
                // UTF-8 is assumed unless a byte order mark says otherwise.
                using (StreamReader reader = new StreamReader(
                    new MemoryStream(bytes),
                    System.Text.Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true))
                {
                    text = reader.ReadToEnd();
                }
                using (JsonDocument document = JsonDocument.Parse(text, new JsonDocumentOptions
                {
                    MaxDepth = MaxManifestDepth
                }))
                {
                    // A root that is not an object, such as an array, returns no values while the
                    // default dependency issue stays in place; the hash is kept.
                    if (document.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        return values;
                    }

                    // Replaces the default declaration. ModDependencies reads its own part of the
                    // root, which is why dortelioDependencies is skipped in the loop.
                    dependencies = ModDependencies.Read(document.RootElement, modId);
                    HashSet<string> propertyNames = new HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        // Names are compared ignoring case, so 'id' and 'ID' in one manifest count
                        // as duplicates. The exception lands in the catch below, and the whole
                        // manifest is discarded.
                        if (!propertyNames.Add(property.Name))
                        {
                            throw new InvalidDataException(
                                "Native manifest property names must be unique.");
                        }

                        if (property.Name.Equals(
                            "dortelioDependencies",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Only string ids and versions are accepted. A number such as 2 for
                        // version is skipped, so CreateCandidate sees no version and uses an empty
                        // one.
                        if ((property.Name.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                             property.Name.Equals("version", StringComparison.OrdinalIgnoreCase)) &&
                            property.Value.ValueKind != JsonValueKind.String)
                        {
                            continue;
                        }

                        string valueText = FlattenManifestValue(property.Value);
                        // Blank flattened values are not stored, so alias chains move on to the
                        // next key instead of stopping on an empty one.
                        if (!string.IsNullOrWhiteSpace(valueText))
                        {
                            values[property.Name] = valueText;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything thrown while reading, parsing or reading dependencies resets all
                // outputs together, so a failed manifest never leaves partial values alongside a
                // hash.
                values.Clear();
                dependencies = new ModDependencyDeclaration(
                    new ModDependency[0],
                    "The native manifest is unreadable, oversized or contains ambiguous properties.",
                    false);
                manifestHash = string.Empty;
                RuntimeEntryPoint.LogSource?.LogWarning("Dortelio native host could not read manifest '" + manifestPath + "': " + ex.Message);
            }

            return values;
        }

        /// <summary>
        /// Turns a JSON value into text. Strings stay as they are, numbers and booleans become raw
        /// JSON, arrays become comma-joined items and objects become comma-joined name=value pairs,
        /// with blank parts dropped. For example, {"a":1,"b":["x","y"]} becomes a=1,b=x,y. Null and
        /// other kinds give null.
        /// </summary>
        private static string FlattenManifestValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetRawText();
                case JsonValueKind.Array:
                    return string.Join(",", element.EnumerateArray()
                        .Select(FlattenManifestValue)
                        .Where(value => !string.IsNullOrWhiteSpace(value)));
                case JsonValueKind.Object:
                    return string.Join(",", element.EnumerateObject()
                        .Select(property =>
                        {
                            string value = FlattenManifestValue(property.Value);
                            return string.IsNullOrWhiteSpace(value) ? string.Empty : property.Name + "=" + value;
                        })
                        .Where(value => !string.IsNullOrWhiteSpace(value)));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the trimmed value, or null when the key is missing or blank, which lets the ??
        /// chains fall through to the next alias.
        /// </summary>
        private static string ReadManifestValue(IReadOnlyDictionary<string, string> manifest, string key)
        {
            string value;
            return manifest != null && manifest.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : null;
        }

        private static string DetermineEntrypointKind(string typeName, string methodName, string assemblyPath)
        {
            if (!string.IsNullOrWhiteSpace(typeName) && !string.IsNullOrWhiteSpace(methodName))
            {
                return "static-method";
            }

            if (!string.IsNullOrWhiteSpace(typeName))
            {
                return "type";
            }

            return string.IsNullOrWhiteSpace(assemblyPath)
                ? "none"
                : "metadata-only";
        }

        /// <summary>
        /// Builds the invocation plan for a candidate's entry point. With a method it plans a
        /// static call; without one it plans constructing the type; without a type it plans
        /// nothing. Readiness follows a fixed chain of checks over package state and assembly
        /// metadata, ending with the first failing lifecycle hook plan. A null metadata argument is
        /// replaced by a Missing record.
        /// </summary>
        private static ModExecutionPlanSnapshot CreateExecutionPlan(ModInfo entry, ModAssemblyMetadata assemblyMetadata, string typeName, string methodName, IReadOnlyList<string> lifecycleHooks, IReadOnlyDictionary<string, string> lifecycleHookMethods, bool metadataOnly)
        {
            assemblyMetadata = assemblyMetadata ?? ModAssemblyMetadata.Missing("assembly-metadata-missing", "Assembly metadata was not available.");
            bool enabled = entry != null && entry.Enabled;
            bool hasAssembly = entry != null && entry.HasAssembly;
            string modId = entry == null ? string.Empty : entry.Id;
            string normalizedTypeName = NormalizeEntrypoint(typeName);
            string normalizedMethodName = NormalizeEntrypoint(methodName);
            bool entryMethodDeclared = !string.IsNullOrWhiteSpace(normalizedMethodName);
            // The invocation kind is metadata-only without a type, static-method when a method is
            // named, and type-constructor otherwise.
            string invocationKind = metadataOnly
                ? "metadata-only"
                : (entryMethodDeclared ? "static-method" : "type-constructor");
            // Only type-constructor invocation needs an instance and so a constructor.
            // constructorReady requires a public parameterless constructor, and it is true
            // whenever no constructor is required.
            bool requiresInstance = !metadataOnly && !entryMethodDeclared;
            bool constructorRequired = requiresInstance;
            bool constructorReady = !constructorRequired ||
                (assemblyMetadata.EntrypointConstructorPublic && assemblyMetadata.EntrypointConstructorParameterless);
            IReadOnlyList<LifecycleHookPlanSnapshot> lifecycleHookPlans = CreateLifecycleHookPlans(
                NormalizeId(modId),
                assemblyMetadata,
                normalizedTypeName,
                normalizedMethodName,
                entryMethodDeclared,
                lifecycleHooks,
                lifecycleHookMethods,
                metadataOnly);
            // Only the first hook plan with an issue is reported, and only after every entry-point
            // check has passed.
            LifecycleHookPlanSnapshot issueHook = lifecycleHookPlans.FirstOrDefault(hookPlan => hookPlan.Issue);

            bool ready = false;
            string status = "CHECK";
            string issueCode = "not-validated";
            string detail = "Dortelio native execution plan has not been validated.";
            // Order matters: entry-point checks run before hook checks. The method checks apply
            // only when a method is declared, and the type-visibility and constructor checks only
            // when it is not. A package with a missing type and a broken hook therefore reports
            // entrypoint-type-missing.
            if (!enabled)
            {
                issueCode = "disabled";
                detail = "The package or assembly is disabled.";
            }
            else if (!hasAssembly)
            {
                issueCode = "missing-assembly";
                detail = "The Dortelio-native mod package has no loadable assembly.";
            }
            else if (!assemblyMetadata.Readable)
            {
                issueCode = assemblyMetadata.IssueCode;
                detail = assemblyMetadata.Detail;
            }
            else if (assemblyMetadata.UnresolvedAssemblyReferenceCount > 0)
            {
                issueCode = "unresolved-assembly-references";
                detail = assemblyMetadata.UnresolvedAssemblyReferenceCount + " assembly reference(s) could not be resolved by the Dortelio metadata dependency pass.";
            }
            else if (metadataOnly)
            {
                // Metadata-only plans report INFO but stay not ready. CreateCandidate reaches its
                // metadata-only branch before it looks at plan readiness.
                status = "INFO";
                issueCode = "metadata-only";
                detail = "No Dortelio entrypoint type was declared; no execution plan is required.";
            }
            else if (!assemblyMetadata.EntrypointTypeFound)
            {
                issueCode = "entrypoint-type-missing";
                detail = "Declared Dortelio entrypoint type '" + normalizedTypeName + "' was not found in assembly metadata.";
            }
            else if (entryMethodDeclared && !assemblyMetadata.EntrypointMethodFound)
            {
                issueCode = "entrypoint-method-missing";
                detail = "Declared Dortelio entrypoint method '" + normalizedMethodName + "' was not found on '" + normalizedTypeName + "'.";
            }
            else if (entryMethodDeclared && !assemblyMetadata.EntrypointMethodStatic)
            {
                issueCode = "entrypoint-method-not-static";
                detail = "Declared Dortelio entrypoint method '" + normalizedMethodName + "' must be public static.";
            }
            else if (entryMethodDeclared && !assemblyMetadata.EntrypointMethodPublic)
            {
                issueCode = "entrypoint-method-not-public";
                detail = "Declared Dortelio entrypoint method '" + normalizedMethodName + "' must be public static.";
            }
            else if (entryMethodDeclared && assemblyMetadata.EntrypointMethodParameterCount > 0)
            {
                issueCode = "entrypoint-method-has-parameters";
                detail = "Declared Dortelio entrypoint method '" + normalizedMethodName + "' must not require parameters for the current execution gate.";
            }
            else if (!entryMethodDeclared && !assemblyMetadata.EntrypointTypePublic)
            {
                issueCode = "entrypoint-type-not-public";
                detail = "Declared Dortelio entrypoint type '" + normalizedTypeName + "' must be public for type-constructor execution.";
            }
            else if (!entryMethodDeclared && !assemblyMetadata.EntrypointConstructorFound)
            {
                issueCode = "entrypoint-constructor-missing";
                detail = "Declared Dortelio entrypoint type '" + normalizedTypeName + "' does not expose a constructor for type-constructor execution.";
            }
            else if (!entryMethodDeclared && !assemblyMetadata.EntrypointConstructorPublic)
            {
                issueCode = "entrypoint-constructor-not-public";
                detail = "Declared Dortelio entrypoint type '" + normalizedTypeName + "' must expose a public parameterless constructor.";
            }
            else if (!entryMethodDeclared && !assemblyMetadata.EntrypointConstructorParameterless)
            {
                issueCode = "entrypoint-constructor-has-parameters";
                detail = "Declared Dortelio entrypoint type '" + normalizedTypeName + "' must expose a public parameterless constructor.";
            }
            else if (issueHook != null)
            {
                issueCode = issueHook.IssueCode;
                detail = issueHook.Detail;
            }
            else
            {
                // Readiness does not depend on runtime execution being enabled. The switch only
                // changes the status to DEFERRED and sets execution-disabled as the code.
                ready = true;
                status = RuntimeExecutionEnabled ? "READY" : "DEFERRED";
                issueCode = RuntimeExecutionEnabled ? string.Empty : "execution-disabled";
                detail = RuntimeExecutionEnabled
                    ? "Dortelio native execution plan is ready."
                    : "Dortelio native execution plan is valid; runtime execution remains disabled.";
            }

            return new ModExecutionPlanSnapshot(
                NormalizeId(modId),
                ready,
                status,
                issueCode,
                detail,
                invocationKind,
                normalizedTypeName,
                normalizedMethodName,
                lifecycleHooks ?? new string[0],
                lifecycleHookPlans,
                requiresInstance,
                constructorRequired,
                constructorReady,
                assemblyMetadata.EntrypointTypePublic,
                assemblyMetadata.EntrypointConstructorFound,
                assemblyMetadata.EntrypointConstructorPublic,
                assemblyMetadata.EntrypointConstructorParameterless,
                assemblyMetadata.EntrypointMethodParameterCount,
                RuntimeExecutionEnabled);
        }

        /// <summary>
        /// Splits on commas, semicolons, bars and whitespace, then trims and cuts each name, drops
        /// blanks and case-insensitive duplicates, and keeps the first 24. For example, 'init;
        /// update|Init' gives init and update, with the first spelling winning.
        /// </summary>
        private static IReadOnlyList<string> ParseLifecycleHooks(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new string[0];
            }

            return value
                .Split(new[] { ',', ';', '|', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeLifecycleHook)
                .Where(hook => !string.IsNullOrWhiteSpace(hook))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxLifecycleHookCount)
                .ToArray();
        }

        /// <summary>
        /// Collects hook-to-method names from eight pair-list keys, read in order so a later key
        /// overrides an earlier one for the same hook. Per-hook keys such as onInit then override
        /// those for each declared hook. Pairs for hooks that are not declared stay in the map but
        /// are never looked up.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ParseLifecycleHookMethods(IReadOnlyDictionary<string, string> manifest, IReadOnlyList<string> lifecycleHooks)
        {
            Dictionary<string, string> methods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (manifest == null)
            {
                return methods;
            }

            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "lifecycleMethods"));
            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "lifecycle_methods"));
            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "lifecycleHookMethods"));
            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "lifecycle_hook_methods"));
            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "hookMethods"));
            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "hook_methods"));
            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "hooksMethods"));
            AddLifecycleHookMethodPairs(methods, ReadManifestValue(manifest, "hooks_methods"));

            if (lifecycleHooks == null)
            {
                return methods;
            }

            foreach (string hook in lifecycleHooks)
            {
                string normalizedHook = NormalizeLifecycleHook(hook);
                if (string.IsNullOrWhiteSpace(normalizedHook))
                {
                    continue;
                }

                string hookMethodName = ReadLifecycleHookMethodValue(manifest, normalizedHook);
                if (string.IsNullOrWhiteSpace(hookMethodName))
                {
                    continue;
                }

                methods[normalizedHook] = hookMethodName.Trim();
            }

            return methods;
        }

        /// <summary>
        /// Parses text like 'init=&gt;Start, update:Tick' into init mapped to Start and update
        /// mapped to Tick. Entries split on commas, semicolons, bars and line breaks, but not on
        /// spaces. Each entry splits once, at its first separator among =&gt;, -&gt;, = and :.
        /// Entries missing either side are skipped.
        /// </summary>
        private static void AddLifecycleHookMethodPairs(IDictionary<string, string> methods, string value)
        {
            if (methods == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            foreach (string pair in value.Split(new[] { ',', ';', '|', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Trim().Split(new[] { "=>", "->", "=", ":" }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    continue;
                }

                string hook = NormalizeLifecycleHook(parts[0]);
                string methodName = parts[1].Trim();
                if (string.IsNullOrWhiteSpace(hook) || string.IsNullOrWhiteSpace(methodName))
                {
                    continue;
                }

                methods[hook] = methodName;
            }
        }

        /// <summary>
        /// Tries per-hook keys in a fixed order. For hook before-save the alias is BeforeSave, so
        /// it reads onBeforeSave, then before-saveMethod, before-save_method, before-saveHook,
        /// before-save_hook, hook.before-save and lifecycle.before-save, all ignoring case.
        /// </summary>
        private static string ReadLifecycleHookMethodValue(IReadOnlyDictionary<string, string> manifest, string hook)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(hook))
            {
                return null;
            }

            string alias = ToManifestAlias(hook);
            return ReadManifestValue(manifest, "on" + alias)
                ?? ReadManifestValue(manifest, hook + "Method")
                ?? ReadManifestValue(manifest, hook + "_method")
                ?? ReadManifestValue(manifest, hook + "Hook")
                ?? ReadManifestValue(manifest, hook + "_hook")
                ?? ReadManifestValue(manifest, "hook." + hook)
                ?? ReadManifestValue(manifest, "lifecycle." + hook);
        }

        /// <summary>
        /// Drops every character that is not a letter or digit. It upper-cases the first kept
        /// character and each one that follows a dropped character, and leaves the rest unchanged,
        /// so before_save becomes BeforeSave and init becomes Init. Input with no letters or digits
        /// gives an empty string.
        /// </summary>
        private static string ToManifestAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            System.Collections.Generic.List<char> alias = new System.Collections.Generic.List<char>();
            bool upper = true;
            foreach (char character in value.Trim())
            {
                if (!char.IsLetterOrDigit(character))
                {
                    upper = true;
                    continue;
                }

                alias.Add(upper ? char.ToUpperInvariant(character) : character);
                upper = false;
            }

            return new string(alias.ToArray());
        }

        /// <summary>
        /// Builds one plan per declared hook, up to MaxLifecycleHookCount, skipping blank names. A
        /// hook uses its manifest method if one is given, otherwise the entry method when one is
        /// declared, otherwise none. Each plan records its first failing check, and an empty hook
        /// list gives an empty array.
        /// </summary>
        private static IReadOnlyList<LifecycleHookPlanSnapshot> CreateLifecycleHookPlans(string modId, ModAssemblyMetadata assemblyMetadata, string normalizedTypeName, string normalizedMethodName, bool entryMethodDeclared, IReadOnlyList<string> lifecycleHooks, IReadOnlyDictionary<string, string> lifecycleHookMethods, bool metadataOnly)
        {
            if (lifecycleHooks == null || lifecycleHooks.Count == 0)
            {
                return new LifecycleHookPlanSnapshot[0];
            }

            assemblyMetadata = assemblyMetadata ?? ModAssemblyMetadata.Missing("assembly-metadata-missing", "Assembly metadata was not available.");
            System.Collections.Generic.List<LifecycleHookPlanSnapshot> plans = new System.Collections.Generic.List<LifecycleHookPlanSnapshot>();
            // Maps each runtime hook to the method of its first ready declaration. Two manifest
            // names that TryParseHook maps to the same runtime hook must target the same method,
            // or the later one fails with lifecycle-hook-alias-conflict.
            Dictionary<ModRuntime.Hook, string> hookContractOwners =
                new Dictionary<ModRuntime.Hook, string>();
            foreach (string hook in lifecycleHooks.Take(MaxLifecycleHookCount))
            {
                string normalizedHook = NormalizeLifecycleHook(hook);
                if (string.IsNullOrWhiteSpace(normalizedHook))
                {
                    continue;
                }

                string hookMethodName = string.Empty;
                // When the map has no method for this hook, entrypointMethodName takes the
                // declared entry method or an empty string, not the null TryGetValue leaves
                // behind, so the Length check below always has a string.
                bool hasCustomMethod = lifecycleHookMethods != null && lifecycleHookMethods.TryGetValue(normalizedHook, out hookMethodName) && !string.IsNullOrWhiteSpace(hookMethodName);
                string entrypointMethodName = hasCustomMethod
                    ? hookMethodName
                    : entryMethodDeclared
                        ? normalizedMethodName
                        : string.Empty;
                string normalizedMethod = NormalizeLifecycleHookMethod(entrypointMethodName);
                // The raw, untrimmed length is checked. A name over the limit is rejected rather
                // than truncated, and it skips the method lookup so no cut-down name can match.
                bool methodNameTooLong = entrypointMethodName.Length > MaxLifecycleHookMethodLength;
                string source = hasCustomMethod ? "manifest" : entryMethodDeclared ? "entrypoint-default" : "none";
                ModMethodMetadata method = methodNameTooLong ? null : assemblyMetadata.FindMethod(normalizedMethod);
                ModRuntime.Hook runtimeHook;
                // runtimeHook is only meaningful when supported is true, and it is used only on
                // the success path, which requires support.
                bool supported = ModRuntime.TryParseHook(normalizedHook, out runtimeHook);
                bool found = method != null;
                bool staticMethod = found && method.IsStatic;
                bool publicMethod = found && method.IsPublic;
                int parameterCount = found ? method.ParameterCount : 0;
                bool ready = false;
                string status = "CHECK";
                string issueCode = "not-validated";
                string detail = "Dortelio lifecycle hook method metadata has not been validated.";

                // Checks run in order: metadata-only, unreadable assembly, missing entry type,
                // unsupported hook, overlong or empty method name, method not found, not static,
                // not public, has parameters, then alias conflict. Each plan keeps only the first
                // failure.
                if (metadataOnly)
                {
                    status = "INFO";
                    issueCode = "metadata-only";
                    detail = "No Dortelio entrypoint type was declared; lifecycle hook method metadata is not required.";
                }
                else if (!assemblyMetadata.Readable)
                {
                    issueCode = assemblyMetadata.IssueCode;
                    detail = assemblyMetadata.Detail;
                }
                else if (!assemblyMetadata.EntrypointTypeFound)
                {
                    issueCode = "entrypoint-type-missing";
                    detail = "Declared Dortelio entrypoint type '" + normalizedTypeName + "' was not found in assembly metadata.";
                }
                else if (!supported)
                {
                    issueCode = "lifecycle-hook-unsupported";
                    detail = "Lifecycle hook '" + normalizedHook + "' is not supported by the native runtime.";
                }
                else if (methodNameTooLong)
                {
                    issueCode = "lifecycle-hook-method-too-long";
                    detail = "Lifecycle hook '" + normalizedHook + "' method names must not exceed " + MaxLifecycleHookMethodLength + " characters.";
                }
                else if (string.IsNullOrWhiteSpace(normalizedMethod))
                {
                    issueCode = "lifecycle-hook-method-missing";
                    detail = "Lifecycle hook '" + normalizedHook + "' does not declare a method and no static entry method default is available.";
                }
                else if (!found)
                {
                    issueCode = "lifecycle-hook-method-missing";
                    detail = "Lifecycle hook '" + normalizedHook + "' targets method '" + normalizedMethod + "', but that method was not found on '" + normalizedTypeName + "'.";
                }
                else if (!staticMethod)
                {
                    issueCode = "lifecycle-hook-method-not-static";
                    detail = "Lifecycle hook '" + normalizedHook + "' targets method '" + normalizedMethod + "', which must be public static for the current metadata gate.";
                }
                else if (!publicMethod)
                {
                    issueCode = "lifecycle-hook-method-not-public";
                    detail = "Lifecycle hook '" + normalizedHook + "' targets method '" + normalizedMethod + "', which must be public static for the current metadata gate.";
                }
                else if (parameterCount > 0)
                {
                    issueCode = "lifecycle-hook-method-has-parameters";
                    detail = "Lifecycle hook '" + normalizedHook + "' targets method '" + normalizedMethod + "', which must not require parameters for the current metadata gate.";
                }
                else
                {
                    // The first ready hook claims its runtime hook. A later alias pointing at the
                    // same method is accepted, one pointing elsewhere is not, and a failed hook
                    // claims nothing.
                    string ownedMethod;
                    if (hookContractOwners.TryGetValue(runtimeHook, out ownedMethod) &&
                        !string.Equals(ownedMethod, normalizedMethod, StringComparison.Ordinal))
                    {
                        issueCode = "lifecycle-hook-alias-conflict";
                        detail = "Lifecycle aliases for '" + runtimeHook + "' must target the same method.";
                    }
                    else
                    {
                    hookContractOwners[runtimeHook] = normalizedMethod;
                    ready = true;
                    status = RuntimeExecutionEnabled ? "READY" : "DEFERRED";
                    issueCode = RuntimeExecutionEnabled ? string.Empty : "execution-disabled";
                    detail = RuntimeExecutionEnabled
                        ? "Lifecycle hook '" + normalizedHook + "' method metadata is ready for invocation."
                        : "Lifecycle hook '" + normalizedHook + "' method metadata is valid; runtime execution remains disabled.";
                    }
                }

                plans.Add(new LifecycleHookPlanSnapshot(
                    modId,
                    normalizedHook,
                    normalizedMethod,
                    hasCustomMethod,
                    source,
                    found,
                    staticMethod,
                    publicMethod,
                    parameterCount,
                    ready,
                    status,
                    issueCode,
                    detail));
            }

            return plans;
        }

        /// <summary>
        /// Reads the assembly's PE metadata without loading it. It collects the identity, resolved
        /// references, the matching entry type, that type's constructors and methods, and the entry
        /// method's shape. Every failure becomes a Missing record with an issue code instead of an
        /// exception.
        /// </summary>
        private static ModAssemblyMetadata InspectAssemblyMetadata(string assemblyPath, string typeName, string methodName)
        {
            // The name-length limit is checked before any file access, so an overlong name is
            // reported even when the assembly is absent.
            if ((typeName == null ? 0 : typeName.Trim().Length) > MaxEntrypointLength ||
                (methodName == null ? 0 : methodName.Trim().Length) > MaxEntrypointLength)
            {
                return ModAssemblyMetadata.Missing("entrypoint-name-too-long", "Native entrypoint type and method names must not exceed " + MaxEntrypointLength + " characters.");
            }
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                return ModAssemblyMetadata.Missing("missing-assembly", "No assembly path is available for metadata validation.");
            }
            if (!File.Exists(assemblyPath))
            {
                return ModAssemblyMetadata.Missing("missing-assembly", "Assembly file was not found for metadata validation.");
            }

            try
            {
                using (FileStream stream = File.OpenRead(assemblyPath))
                using (PEReader peReader = new PEReader(stream))
                {
                    // A native PE file without managed metadata is rejected here instead of
                    // failing later in GetMetadataReader.
                    if (!peReader.HasMetadata)
                    {
                        return ModAssemblyMetadata.Missing("invalid-assembly-metadata", "Assembly file does not contain managed metadata.");
                    }

                    MetadataReader reader = peReader.GetMetadataReader();
                    string assemblyName = string.Empty;
                    string assemblyIdentity = string.Empty;
                    // References are resolved relative to the assembly's own folder, and they are
                    // read for every managed image whether or not an entry type is declared.
                    IReadOnlyList<ModAssemblyReferenceSnapshot> references = ReadAssemblyReferences(reader, Path.GetDirectoryName(assemblyPath));
                    if (reader.IsAssembly)
                    {
                        AssemblyDefinition definition = reader.GetAssemblyDefinition();
                        assemblyName = reader.GetString(definition.Name);
                        assemblyIdentity = string.IsNullOrWhiteSpace(assemblyName)
                            ? string.Empty
                            : assemblyName + ", Version=" + definition.Version?.ToString();
                    }

                    string normalizedTypeName = NormalizeEntrypoint(typeName);
                    string normalizedMethodName = NormalizeEntrypoint(methodName);
                    int definedTypeCount = 0;
                    bool typeMatch = false;
                    string matchedTypeName = string.Empty;
                    bool typePublic = false;
                    bool constructorFound = false;
                    bool constructorPublic = false;
                    bool constructorParameterless = false;
                    bool methodMatch = false;
                    bool methodStatic = false;
                    bool methodPublic = false;
                    int methodParameterCount = 0;
                    List<ModMethodMetadata> methods = new List<ModMethodMetadata>();
                    TypeDefinitionHandle exactTypeMatch = default(TypeDefinitionHandle);
                    TypeDefinitionHandle shortTypeMatch = default(TypeDefinitionHandle);
                    int shortTypeMatches = 0;

                    // Every type definition is counted, but matching runs only when a type name
                    // was declared. A type matches exactly on its full metadata name, such as
                    // Ns.Outer+Inner, or by its short name. When several match, the last one seen
                    // is kept, and short-name matches are also counted.
                    foreach (TypeDefinitionHandle typeHandle in reader.TypeDefinitions)
                    {
                        definedTypeCount++;
                        if (string.IsNullOrWhiteSpace(normalizedTypeName))
                        {
                            continue;
                        }

                        TypeDefinition typeDefinition = reader.GetTypeDefinition(typeHandle);
                        string shortTypeName = reader.GetString(typeDefinition.Name);
                        if (string.Equals(GetMetadataTypeFullName(reader, typeHandle), normalizedTypeName, StringComparison.Ordinal))
                        {
                            exactTypeMatch = typeHandle;
                        }
                        if (string.Equals(shortTypeName, normalizedTypeName, StringComparison.Ordinal))
                        {
                            shortTypeMatch = typeHandle;
                            shortTypeMatches++;
                        }
                    }

                    // With no exact match, a short name shared by two or more types is refused.
                    // Entry type Plugin with Ns1.Plugin and Ns2.Plugin present gives
                    // ambiguous-entrypoint-type, while Ns1.Plugin resolves.
                    if (exactTypeMatch.IsNil && shortTypeMatches > 1)
                    {
                        return ModAssemblyMetadata.Missing(
                            "ambiguous-entrypoint-type",
                            "Multiple types match the entrypoint short name; specify the full CLR type name.");
                    }

                    // An exact full-name match takes priority over a unique short-name match.
                    TypeDefinitionHandle selectedTypeMatch = exactTypeMatch.IsNil
                        ? shortTypeMatch
                        : exactTypeMatch;

                    if (!selectedTypeMatch.IsNil)
                    {
                        TypeDefinition typeDefinition = reader.GetTypeDefinition(selectedTypeMatch);
                        typeMatch = true;
                        matchedTypeName = GetMetadataTypeFullName(reader, selectedTypeMatch);
                        typePublic = IsPublicType(typeDefinition.Attributes);
                        TypeDefinitionHandle declaringType = typeDefinition.GetDeclaringType();
                        // A nested type counts as public only if it and every enclosing type are
                        // public. One non-public parent makes it non-public and ends the walk.
                        while (typePublic && !declaringType.IsNil)
                        {
                            TypeDefinition parentType = reader.GetTypeDefinition(declaringType);
                            typePublic = IsPublicType(parentType.Attributes);
                            declaringType = parentType.GetDeclaringType();
                        }

                        foreach (MethodDefinitionHandle methodHandle in typeDefinition.GetMethods())
                        {
                            MethodDefinition methodDefinition = reader.GetMethodDefinition(methodHandle);
                            string methodMetadataName = reader.GetString(methodDefinition.Name);
                            int definitionParameterCount = CountMethodParameters(reader, methodDefinition);
                            bool definitionPublic = (methodDefinition.Attributes & MethodAttributes.Public) == MethodAttributes.Public;
                            bool definitionStatic = (methodDefinition.Attributes & MethodAttributes.Static) == MethodAttributes.Static;
                            // Constructors set flags instead of joining the method list. Any
                            // public constructor sets constructorPublic, but
                            // constructorParameterless needs a public one with no parameters. So a
                            // public Plugin(int) alongside a private Plugin() fails as
                            // entrypoint-constructor-has-parameters.
                            if (string.Equals(methodMetadataName, ".ctor", StringComparison.Ordinal))
                            {
                                constructorFound = true;
                                if (definitionPublic)
                                {
                                    constructorPublic = true;
                                }
                                if (definitionPublic && definitionParameterCount == 0)
                                {
                                    constructorParameterless = true;
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(methodMetadataName) &&
                                !methodMetadataName.StartsWith(".", StringComparison.Ordinal))
                            {
                                // Other methods whose names do not start with a dot are kept,
                                // which leaves out the static constructor. This list is stored on
                                // the metadata record, and the entry method is chosen from it.
                                methods.Add(new ModMethodMetadata(
                                    methodMetadataName,
                                    definitionStatic,
                                    definitionPublic,
                                    definitionParameterCount));
                            }
                        }

                        // Overloads are resolved by SelectBestMethod. With no declared method
                        // nothing matches, and the method flags stay false.
                        ModMethodMetadata selectedMethodMatch = SelectBestMethod(methods, normalizedMethodName);
                        if (selectedMethodMatch != null)
                        {
                            methodMatch = true;
                            methodStatic = selectedMethodMatch.IsStatic;
                            methodPublic = selectedMethodMatch.IsPublic;
                            methodParameterCount = selectedMethodMatch.ParameterCount;
                        }
                    }

                    // Reaching this point marks the metadata readable even when no entry type
                    // matched; that case is reported later through the type-found flag.
                    return new ModAssemblyMetadata(
                        true,
                        string.Empty,
                        "Assembly metadata was read successfully.",
                        assemblyName,
                        assemblyIdentity,
                        definedTypeCount,
                        matchedTypeName,
                        references,
                        methods,
                        typePublic,
                        constructorFound,
                        constructorPublic,
                        constructorParameterless,
                        typeMatch,
                        methodMatch,
                        methodStatic,
                        methodPublic,
                        methodParameterCount);
                }
            }
            catch (BadImageFormatException ex)
            {
                // Each exception kind maps to its own issue code, with the message in the detail.
                // The general catch keeps any other failure from escaping into the snapshot build.
                return ModAssemblyMetadata.Missing("invalid-assembly-image", "Assembly metadata could not be read: " + ex.Message);
            }
            catch (IOException ex)
            {
                return ModAssemblyMetadata.Missing("assembly-metadata-io", "Assembly metadata could not be read: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ModAssemblyMetadata.Missing("assembly-metadata-access", "Assembly metadata could not be read: " + ex.Message);
            }
            catch (Exception ex)
            {
                return ModAssemblyMetadata.Missing("assembly-metadata-error", "Assembly metadata could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the name the manifest is compared against. A top-level type gives namespace and
        /// name joined by a dot; a nested type gives the enclosing type's full name, then '+' and
        /// its own name, recursively, as in Ns.Outer+Inner. A type without a namespace is just its
        /// name.
        /// </summary>
        private static string GetMetadataTypeFullName(MetadataReader reader, TypeDefinitionHandle typeHandle)
        {
            TypeDefinition definition = reader.GetTypeDefinition(typeHandle);
            string name = reader.GetString(definition.Name);
            TypeDefinitionHandle declaringType = definition.GetDeclaringType();
            if (!declaringType.IsNil)
            {
                return GetMetadataTypeFullName(reader, declaringType) + "+" + name;
            }

            string namespaceName = reader.GetString(definition.Namespace);
            return string.IsNullOrWhiteSpace(namespaceName) ? name : namespaceName + "." + name;
        }

        private static bool IsPublicType(TypeAttributes attributes)
        {
            // Only Public and NestedPublic count; nested family, assembly and private types are
            // treated as not public.
            TypeAttributes visibility = attributes & TypeAttributes.VisibilityMask;
            return visibility == TypeAttributes.Public || visibility == TypeAttributes.NestedPublic;
        }

        /// <summary>
        /// Reads the parameter count from the method's signature blob. After the header, a generic
        /// method first stores its generic parameter count, which is skipped, and the parameter
        /// count follows. The return type and parameter types are not read.
        /// </summary>
        private static int CountMethodParameters(MetadataReader reader, MethodDefinition methodDefinition)
        {
            BlobReader signature = reader.GetBlobReader(methodDefinition.Signature);
            SignatureHeader header = signature.ReadSignatureHeader();
            if (header.IsGeneric)
            {
                signature.ReadCompressedInteger();
            }

            return signature.ReadCompressedInteger();
        }

        /// <summary>
        /// Among methods with exactly this name, public static parameterless ones come first, then
        /// those with fewer parameters. With public static Init(int) and private static Init(),
        /// neither meets the first key, so Init() wins on parameter count and the plan reports it
        /// as not public.
        /// </summary>
        private static ModMethodMetadata SelectBestMethod(IReadOnlyList<ModMethodMetadata> methods, string methodName)
        {
            if (methods == null || string.IsNullOrWhiteSpace(methodName))
            {
                return null;
            }

            return methods
                .Where(method => method != null && string.Equals(method.MethodName, methodName, StringComparison.Ordinal))
                .OrderByDescending(method => method.IsPublic && method.IsStatic && method.ParameterCount == 0)
                .ThenBy(method => method.ParameterCount)
                .FirstOrDefault();
        }

        /// <summary>
        /// Reads references in table order up to MaxAssemblyReferenceCount, resolving each one as
        /// it goes. A null reader gives an empty list.
        /// </summary>
        private static IReadOnlyList<ModAssemblyReferenceSnapshot> ReadAssemblyReferences(MetadataReader reader, string requestingDirectory)
        {
            if (reader == null)
            {
                return new ModAssemblyReferenceSnapshot[0];
            }

            System.Collections.Generic.List<ModAssemblyReferenceSnapshot> references = new System.Collections.Generic.List<ModAssemblyReferenceSnapshot>();
            foreach (AssemblyReferenceHandle handle in reader.AssemblyReferences)
            {
                if (references.Count >= MaxAssemblyReferenceCount)
                {
                    break;
                }

                AssemblyReference reference = reader.GetAssemblyReference(handle);
                string name = reader.GetString(reference.Name);
                // The required version is recorded for display only; ResolveAssemblyReference
                // matches by name.
                string requiredVersion = reference.Version == null ? string.Empty : reference.Version.ToString();
                references.Add(ResolveAssemblyReference(name, requiredVersion, requestingDirectory));
            }

            return references;
        }

        /// <summary>
        /// Resolution order: an assembly already loaded in this domain, then the resolver roots,
        /// then the built-in framework name list. Anything else is unresolved and makes the
        /// candidate unhostable. A blank name is unresolved, with invalid as its source.
        /// </summary>
        private static ModAssemblyReferenceSnapshot ResolveAssemblyReference(string assemblyName, string requiredVersion, string requestingDirectory)
        {
            string name = string.IsNullOrWhiteSpace(assemblyName) ? string.Empty : assemblyName.Trim();
            string requested = string.IsNullOrWhiteSpace(requiredVersion) ? string.Empty : requiredVersion.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                return new ModAssemblyReferenceSnapshot(string.Empty, requested, false, "invalid", string.Empty, string.Empty, "Assembly reference name was empty.");
            }

            Assembly loaded = FindLoadedAssembly(name);
            if (loaded != null)
            {
                return new ModAssemblyReferenceSnapshot(name, requested, true, "loaded", SafeAssemblyVersion(loaded), SafeAssemblyLocation(loaded), "Assembly reference is already loaded in the runtime domain.");
            }

            string resolvedPath;
            string resolvedBy;
            if (AssemblyResolver.TryFindAssemblyPath(name, requestingDirectory, out resolvedPath, out resolvedBy))
            {
                return new ModAssemblyReferenceSnapshot(name, requested, true, string.IsNullOrWhiteSpace(resolvedBy) ? "resolver" : resolvedBy, SafeAssemblyVersion(resolvedPath), resolvedPath, "Assembly reference was found through Dortelio resolver roots.");
            }

            if (IsFrameworkReference(name))
            {
                return new ModAssemblyReferenceSnapshot(name, requested, true, "framework-reference", string.Empty, string.Empty, "Assembly reference is supplied by the current .NET runtime.");
            }

            return new ModAssemblyReferenceSnapshot(name, requested, false, "unresolved", string.Empty, string.Empty, "No loaded assembly or Dortelio resolver path matched this assembly reference.");
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name matches, ignoring case and version.
        /// Assemblies whose names cannot be read are skipped, and a failure while enumerating the
        /// domain yields null.
        /// </summary>
        private static Assembly FindLoadedAssembly(string assemblyName)
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AssemblyName name;
                    try
                    {
                        name = assembly.GetName();
                    }
                    catch
                    {
                        continue;
                    }

                    if (string.Equals(name.Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return assembly;
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        private static bool IsFrameworkReference(string assemblyName)
        {
            // Names treated as supplied by the runtime: mscorlib, netstandard, System, any name
            // starting with 'System.', and three Microsoft names. So System.Text.Json counts as
            // resolved even when no file for it is found.
            return string.Equals(assemblyName, "mscorlib", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(assemblyName, "netstandard", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(assemblyName, "System", StringComparison.OrdinalIgnoreCase) ||
                   assemblyName.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(assemblyName, "Microsoft.CSharp", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(assemblyName, "Microsoft.VisualBasic.Core", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(assemblyName, "Microsoft.Win32.Registry", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each of these helpers returns an empty string instead of throwing, so one unreadable
        /// assembly cannot break the reference listing.
        /// </summary>
        private static string SafeAssemblyVersion(Assembly assembly)
        {
            try
            {
                return assembly == null || assembly.GetName().Version == null ? string.Empty : assembly.GetName().Version.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string SafeAssemblyVersion(string assemblyPath)
        {
            try
            {
                // Reads the name from the file without loading the assembly into the current
                // domain.
                AssemblyName name = AssemblyName.GetAssemblyName(assemblyPath);
                return name.Version == null ? string.Empty : name.Version.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string SafeAssemblyLocation(Assembly assembly)
        {
            try
            {
                return assembly == null ? string.Empty : assembly.Location ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Blank input becomes an empty string; otherwise the value is trimmed and cut to
        /// MaxModIdLength. The three helpers below do the same with their own limits.
        /// </summary>
        private static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            return trimmed.Length <= MaxModIdLength ? trimmed : trimmed.Substring(0, MaxModIdLength);
        }

        private static string NormalizeEntrypoint(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            return trimmed.Length <= MaxEntrypointLength ? trimmed : trimmed.Substring(0, MaxEntrypointLength);
        }

        private static string NormalizeLifecycleHookMethod(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            return trimmed.Length <= MaxLifecycleHookMethodLength ? trimmed : trimmed.Substring(0, MaxLifecycleHookMethodLength);
        }

        private static string NormalizeLifecycleHook(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            return trimmed.Length <= MaxLifecycleHookLength ? trimmed : trimmed.Substring(0, MaxLifecycleHookLength);
        }

        /// <summary>
        /// Called for every menu render. It refreshes first, so each view rereads manifests and
        /// assemblies and republishes the snapshot.
        /// </summary>
        private static MenuContentSnapshot CreateContent()
        {
            ModHostSnapshot snapshot = Refresh();
            return new MenuContentSnapshot(
                "Dortelio Native Host",
                "Native package host gate and entrypoint validation.",
                new[]
                {
                    CreateGateSection(snapshot),
                    CreateCandidateSection(snapshot),
                    CreateRuntimeSection(ModRuntime.State),
                    CreateActivitySection(snapshot)
                });
        }

        /// <summary>
        /// A row's status turns CHECK when its issue count is non-zero. The runtime rows read
        /// ModRuntime.State directly rather than the snapshot.
        /// </summary>
        private static MenuSectionSnapshot CreateGateSection(ModHostSnapshot snapshot)
        {
            return new MenuSectionSnapshot(
                "Native Host Gate",
                new MenuRowSnapshot[]
                {
                    Row("Service", snapshot.ServiceKey, snapshot.Status, "Native mod host snapshot."),
                    Row("Package Root", ShortPath(snapshot.NativeModRoot), snapshot.NativeModRootExists ? "READY" : "CHECK", snapshot.NativeModRoot),
                    Row("Planning", snapshot.PlanningEnabled ? "Enabled" : "Disabled", snapshot.PlanningEnabled ? "READY" : "CHECK", "Dortelio validates native mod host intent without RedLoader/BepInEx hosting paths."),
                    Row("Runtime Execution", snapshot.RuntimeExecutionEnabled ? "Enabled" : "Disabled", snapshot.RuntimeExecutionEnabled ? "READY" : "INFO", "Startup-owned execution; diagnostic plans never invoke mod code."),
                    Row("Runtime Results", ModRuntime.State.LoadedCount + " loaded", ModRuntime.State.FailedCount == 0 ? "INFO" : "CHECK", ModRuntime.State.FailedCount + " failed, " + ModRuntime.State.DeferredCount + " deferred."),
                    Row("Native Mods", snapshot.CandidateCount.ToString(), snapshot.ValidationIssueCount == 0 ? "READY" : "CHECK", snapshot.HostableCandidateCount + " hostable, " + snapshot.MetadataOnlyCandidateCount + " metadata-only."),
                    Row("Assembly Metadata", snapshot.AssemblyMetadataReadCount + " read", snapshot.AssemblyMetadataIssueCount == 0 ? "READY" : "CHECK", snapshot.AssemblyMetadataIssueCount + " metadata issue(s); " + snapshot.EntrypointTypeMatchCount + " entrypoint type match(es), " + snapshot.EntrypointMethodMatchCount + " method match(es)."),
                    Row("Assembly References", snapshot.ResolvedAssemblyReferenceCount + "/" + snapshot.AssemblyReferenceCount, snapshot.UnresolvedAssemblyReferenceCount == 0 ? "READY" : "CHECK", snapshot.UnresolvedAssemblyReferenceCount + " unresolved assembly reference(s)."),
                    Row("Execution Plans", snapshot.ExecutionPlanReadyCount + "/" + snapshot.CandidateCount, snapshot.ExecutionPlanIssueCount == 0 ? "READY" : "CHECK", snapshot.ExecutionPlanIssueCount + " execution plan issue(s); " + snapshot.LifecycleHookDeclarationCount + " lifecycle hook declaration(s)."),
                    Row("Hook Methods", snapshot.LifecycleHookMethodReadyCount + "/" + snapshot.LifecycleHookDeclarationCount, snapshot.LifecycleHookMethodIssueCount == 0 ? "READY" : "CHECK", snapshot.LifecycleHookMethodIssueCount + " lifecycle hook method issue(s)."),
                    Row("Libraries Excluded", snapshot.LibraryExcludedCount.ToString(), "READY", "Inventory libraries are surfaced through Libraries and excluded from native mod host candidates.")
                });
        }

        private static MenuSectionSnapshot CreateCandidateSection(ModHostSnapshot snapshot)
        {
            // Lists at most the first ten candidates in sorted order, although the count row
            // reports all of them.
            var rows = new List<MenuRowSnapshot>
            {
                Row("Candidates", snapshot.CandidateCount.ToString(), snapshot.ValidationIssueCount == 0 ? "READY" : "CHECK", snapshot.ValidationIssueCount + " validation issue(s).")
            };

            foreach (ModCandidateSnapshot candidate in snapshot.Candidates.Take(10))
            {
                rows.Add(Row(
                    string.IsNullOrWhiteSpace(candidate.DisplayName) ? candidate.ModId : candidate.DisplayName,
                    string.IsNullOrWhiteSpace(candidate.EntrypointKind) ? "none" : candidate.EntrypointKind,
                    candidate.Status,
                    candidate.Detail + " Assembly metadata: " + (candidate.AssemblyMetadataReadable ? "read" : "not read") + "; references " + candidate.ResolvedAssemblyReferenceCount + "/" + candidate.AssemblyReferenceCount + "; execution " + (candidate.ExecutionPlan == null ? "none" : candidate.ExecutionPlan.InvocationKind) + "; hook methods " + (candidate.ExecutionPlan == null ? 0 : candidate.ExecutionPlan.LifecycleHookMethodReadyCount) + "/" + (candidate.ExecutionPlan == null ? 0 : candidate.ExecutionPlan.LifecycleHookCount) + "."));
            }

            // The empty-state row is added only when there are no candidates.
            if (snapshot.CandidateCount == 0)
            {
                rows.Add(Row("No Native Mods", "0", "INFO", "No Dortelio-native mod packages were discovered under Dortelio/Mods."));
            }

            return new MenuSectionSnapshot("Candidates", rows);
        }

        private static MenuSectionSnapshot CreateRuntimeSection(ModRuntimeSnapshot runtime)
        {
            // Lists at most ten runtime entries. Each row is CHECK when failed, READY when active
            // and INFO otherwise.
            var rows = new List<MenuRowSnapshot>
            {
                Row("Bound Hooks", runtime.HookCount.ToString(), runtime.FailedCount == 0 ? "INFO" : "CHECK", runtime.ActiveCount + " active mod(s), " + runtime.FailedCount + " failed.")
            };
            foreach (ModRuntimeEntry entry in runtime.Mods.Take(10))
            {
                rows.Add(Row(
                    string.IsNullOrWhiteSpace(entry.Name) ? entry.ModId : entry.Name,
                    entry.Status,
                    entry.Failed ? "CHECK" : entry.Active ? "READY" : "INFO",
                    "Hooks: " + (entry.Hooks.Count == 0 ? "none" : string.Join(", ", entry.Hooks.Select(hook => hook.Name))) + ". " + entry.Detail));
            }
            return new MenuSectionSnapshot("Runtime", rows);
        }

        private static MenuSectionSnapshot CreateActivitySection(ModHostSnapshot snapshot)
        {
            // The Last Plan and Last Reason rows use the last plan's status text as their row
            // status.
            return new MenuSectionSnapshot(
                "Plan Activity",
                new MenuRowSnapshot[]
                {
                    Row("Plans", snapshot.PlanRequestCount + " requested", "INFO", snapshot.AcceptedPlanCount + " accepted, " + snapshot.RejectedPlanCount + " rejected."),
                    Row("Last Mod", string.IsNullOrWhiteSpace(snapshot.LastPlanModId) ? "none" : snapshot.LastPlanModId, "INFO", "Last native mod host plan target."),
                    Row("Last Plan", snapshot.LastPlanStatus, snapshot.LastPlanStatus, snapshot.LastPlanDetail),
                    Row("Last Reason", snapshot.LastPlanReason, snapshot.LastPlanStatus, "Last native mod host plan reason code.")
                });
        }

        /// <summary>
        /// Shows only the last path segment. Trailing separators are removed first, so a folder
        /// path ending in a separator still gives the folder's name. Blank input gives Unavailable,
        /// and a failure falls back to the full path.
        /// </summary>
        private static string ShortPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "Unavailable";
            }

            try
            {
                return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            catch
            {
                return path;
            }
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }

        /// <summary>
        /// Menu provider registered once by Initialize. All its values are fixed, and its content
        /// comes from ModHost.CreateContent on each request.
        /// </summary>
        private sealed class Provider : IMenuContentProvider, IMenuProvider
        {
            public string Id
            {
                get { return "solmerel.menu.runtime.nativeModHost"; }
            }

            public string DisplayName
            {
                get { return "Dortelio Native Host"; }
            }

            public string Kind
            {
                get { return "status"; }
            }

            public int Priority
            {
                get { return 706; }
            }

            public string Source
            {
                get { return "Dortelio Loader"; }
            }

            public string Description
            {
                get { return "Show the native mod host and entrypoint gate state."; }
            }

            public bool RequiresAuthorization
            {
                get { return false; }
            }

            public bool Enabled
            {
                get { return true; }
            }

            public MenuContentSnapshot CreateContent()
            {
                return ModHost.CreateContent();
            }
        }
    }
}
