/*
 * Reads legacy BepInEx plugin assemblies as metadata only, using System.Reflection.Metadata to
 * find BepInPlugin attributes, base-type chains, constructors, module initializers and assembly
 * references without loading any of them. Refresh builds candidates from the mod inventory and
 * from two validation-probe directories. It grades each candidate through an ordered chain of
 * checks into READY, CHECK or INFO, then publishes the result under SyncRoot as a service and a
 * loader shim status. Load plans and load attempts only record diagnostics: they look a candidate
 * up in a snapshot, derive an invocation preflight and an activation policy, and append to capped
 * histories that the next snapshot copies. A menu provider renders the latest snapshot as rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Dortelio.Loader
{
    /// <summary>
    /// All state is static and guarded by SyncRoot. Readers go through State, which hands out
    /// whichever snapshot Publish stored last; counters and histories live in fields until
    /// CreateSnapshot copies them.
    /// </summary>
    public static class BepInExPluginCompatibility
    {
        /// <summary>
        /// Publish registers each snapshot with Modding.SetService under this key, and
        /// CreateSnapshot stamps the same key into the snapshot itself.
        /// </summary>
        public const string ServiceKey = "openacai.loader.bepInExPluginCompatibility";
        /// <summary>
        /// Caps the inventory candidates and then the combined list. Validation probes only get the
        /// slots the inventory leaves free, so 250 inventory candidates leave room for 6 probes.
        /// </summary>
        public const int MaxCandidateCount = 256;
        /// <summary>
        /// Once RecordLoadPlan has appended past this count it removes entries from index 0, so the
        /// history keeps the newest 128 plans.
        /// </summary>
        public const int MaxLoadPlanCount = 128;
        /// <summary>
        /// Same trimming rule as MaxLoadPlanCount, applied to recorded load attempts.
        /// </summary>
        public const int MaxLoadAttemptCount = 128;
        /// <summary>
        /// At most this many parser-harness DLLs are inspected, taken in case-insensitive path
        /// order.
        /// </summary>
        public const int MaxParserHarnessCount = 32;
        /// <summary>
        /// ReadAssemblyReferences stops after this many references. Later references are never
        /// resolved or counted, so they cannot raise the unresolved count that fails a candidate.
        /// </summary>
        public const int MaxAssemblyReferenceCount = 96;
        /// <summary>
        /// Limits how many entries CreateLifecycleMethodPlans adds for the Unity lifecycle names.
        /// </summary>
        public const int MaxLifecycleMethodCount = 24;
        /// <summary>
        /// Depth guard shared by the base-type chain walk and by the type-specification decoder,
        /// which uses its generic-context integer as a nesting counter.
        /// </summary>
        public const int MaxExternalBaseChainDepth = 12;
        /// <summary>
        /// Parser harnesses are read from this subdirectory of
        /// LoaderPaths.ValidationProbesDirectory; ResolveParserHarnessRoot combines the two.
        /// </summary>
        public const string ParserHarnessDirectoryName = "BepInExPluginMetadataHarness";
        /// <summary>
        /// Validation-probe candidates are read from this subdirectory of
        /// LoaderPaths.ValidationProbesDirectory.
        /// </summary>
        public const string CandidateHarnessDirectoryName = "BepInExPluginCandidateHarness";
        internal const string RetiredStageMessage = "BepInExPluginHost loads plugins with Assembly.LoadFrom; this stage model is no longer recorded.";
        private const string RetiredGateMessage = "Always true. BepInExPluginHost loads eligible plugins with Assembly.LoadFrom.";
        private const string RetiredRequestMessage = "Use AttemptLoad. Stage requests are no longer recorded.";
        /// <summary>
        /// CandidateSource values. Inventory candidates come from the mod inventory;
        /// validation-probe candidates come from the probe directory and are skipped by automatic
        /// planning.
        /// </summary>
        private const string CandidateSourceInventory = "inventory";
        private const string CandidateSourceValidationProbe = "validation-probe";
        /// <summary>
        /// PlanSource values: a plan is "candidate" when FindCandidate matched and "lookup" when
        /// only the raw id text is known. LoadPlanSourceUnknown also serves as the generic
        /// "unknown" placeholder in base kinds and display text.
        /// </summary>
        private const string LoadPlanSourceCandidate = "candidate";
        private const string LoadPlanSourceLookup = "lookup";
        private const string LoadPlanSourceUnknown = "unknown";
        /// <summary>
        /// Label passed as the isolation boundary to every preflight and pipeline stage this file
        /// builds.
        /// </summary>
        private const string InvocationBoundaryMetadataGate = "openacai.metadata-only-bepinex-gate";
        /// <summary>
        /// SideEffectRisk values chosen by CreateActivationPolicy. A module initializer outranks a
        /// static constructor when both are present, because it runs at assembly load, earlier than
        /// any constructor.
        /// </summary>
        private const string ActivationPolicyNoSideEffectRisk = "no-metadata-side-effect-risk";
        private const string ActivationPolicyModuleInitializerRisk = "module-initializer-before-assembly-load";
        private const string ActivationPolicyStaticConstructorRisk = "static-constructor-before-instance-creation";

        /// <summary>
        /// Single lock for every mutable static below and for _state.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keys of ready, non-probe candidates that already got an automatic plan. The comparison
        /// ignores case, so candidate ids differing only by case share one automatic plan.
        /// </summary>
        private static readonly HashSet<string> AutoPlannedLoadKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Candidate ids passed to MarkLoadedByOpenAcai. Matching is ordinal, against ids rebuilt
        /// by IsLoadedByOpenAcai.
        /// </summary>
        private static readonly HashSet<string> LoadedCandidateIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Rolling histories trimmed by RecordLoadPlan and RecordLoadAttempt. CreateSnapshot copies
        /// them to arrays so published snapshots never share these lists.
        /// </summary>
        private static readonly List<BepInExPluginCompatibilityPlanSnapshot> RecordedLoadPlans = new List<BepInExPluginCompatibilityPlanSnapshot>();
        private static readonly List<BepInExPluginCompatibilityLoadAttemptSnapshot> RecordedLoadAttempts = new List<BepInExPluginCompatibilityLoadAttemptSnapshot>();
        /// <summary>
        /// Replaced wholesale by Publish; readers take it under SyncRoot through State.
        /// </summary>
        private static BepInExPluginCompatibilitySnapshot _state = BepInExPluginCompatibilitySnapshot.CreateUnknown();
        /// <summary>
        /// Set by Initialize before its first publish so that repeated calls return at once.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Plan counters and last-plan fields are written only inside RecordLoadPlan and read only
        /// in CreateSnapshot's locked copy. The string defaults describe the state before any
        /// request.
        /// </summary>
        private static int _loadPlanRequestCount;
        private static int _acceptedLoadPlanCount;
        private static int _rejectedLoadPlanCount;
        private static string _lastLoadPlanPluginId = "";
        private static string _lastLoadPlanStatus = "INFO";
        private static string _lastLoadPlanDetail = "No BepInEx plugin compatibility load plan has been requested.";
        private static string _lastLoadPlanReason = "none";
        /// <summary>
        /// Attempt counters follow the same pattern through RecordLoadAttempt. The blocked count
        /// can rise alongside either the accepted or the rejected count.
        /// </summary>
        private static int _loadAttemptRequestCount;
        private static int _acceptedLoadAttemptCount;
        private static int _blockedLoadAttemptCount;
        private static int _rejectedLoadAttemptCount;
        private static string _lastLoadAttemptPluginId = "";
        private static string _lastLoadAttemptStatus = "INFO";
        private static string _lastLoadAttemptDetail = "No BepInEx plugin compatibility load attempt has been requested.";
        private static string _lastLoadAttemptReason = "none";
        /// <summary>
        /// Method names checked for BaseUnityPlugin types. The order of this array sets the order
        /// of lifecycle plans and so decides which method DetermineInvocationEntrypoint reports
        /// first.
        /// </summary>
        private static readonly string[] UnityLifecycleMethodNames = new[]
        {
            "Awake",
            "Start",
            "OnEnable",
            "OnDisable",
            "OnDestroy",
            "Update",
            "LateUpdate",
            "FixedUpdate",
            "OnGUI",
            "OnApplicationQuit"
        };
        private static readonly HashSet<string> UnityLifecycleMethodNameLookup = new HashSet<string>(UnityLifecycleMethodNames, StringComparer.Ordinal);

        /// <summary>
        /// Returns the published snapshot reference. The lock only orders this read against
        /// Publish; two reads can return different snapshots if a Refresh runs in between.
        /// </summary>
        public static BepInExPluginCompatibilitySnapshot State
        {
            get
            {
                lock (SyncRoot)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// Delegates to the current snapshot, so it can change after any Refresh.
        /// </summary>
        public static bool Ready => State.Ready;

        /// <summary>
        /// Constant; CreateSnapshot copies it into every snapshot.
        /// </summary>
        public static bool ScanningEnabled => true;

        /// <summary>
        /// Constant true. It is copied into snapshots, candidates, plans, preflights, policies and
        /// attempts.
        /// </summary>
        public static bool RuntimePluginLoadingEnabled => true;

        // The staged invocation model was replaced by direct Assembly.LoadFrom loading in the BepInEx host.
        [Obsolete(RetiredGateMessage)]
        public static bool InvocationStageExecutorEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationAssemblyLoadTransitionRequestEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationAssemblyLoadResolverPlanEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationAssemblyLoadOperationEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationAssemblyLoadContextPlanEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationAssemblyLoadContextAllocationEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationAssemblyLoadContextRegistrationEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationAssemblyLoadInvocationEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationPluginTypeResolutionEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationPluginInstanceCreationEnabled => true;

        [Obsolete(RetiredGateMessage)]
        public static bool InvocationPluginLoadInvocationEnabled => true;

        /// <summary>
        /// Each of these getters reads State anew. Calling Candidates and then LoadPlans can
        /// therefore yield lists from two different snapshots if a refresh lands between them.
        /// </summary>
        public static IReadOnlyList<BepInExPluginCompatibilityCandidateSnapshot> Candidates => State.Candidates;

        public static IReadOnlyList<BepInExPluginCompatibilityPlanSnapshot> LoadPlans => State.LoadPlans;

        public static IReadOnlyList<BepInExPluginCompatibilityLoadAttemptSnapshot> LoadAttempts => State.LoadAttempts;

        public static IReadOnlyList<BepInExPluginCompatibilityCandidateSnapshot> GetCandidates()
        {
            return Candidates;
        }

        public static IReadOnlyList<BepInExPluginCompatibilityPlanSnapshot> GetLoadPlans()
        {
            return LoadPlans;
        }

        public static IReadOnlyList<BepInExPluginCompatibilityLoadAttemptSnapshot> GetLoadAttempts()
        {
            return LoadAttempts;
        }

        // Runtime discovery for BepInExPluginHost: candidate metadata the host can graduate to Dortelio mods.
        internal static IReadOnlyList<BepInExPluginCompatibilityCandidateSnapshot> DiscoverRuntimeCandidates(
            IEnumerable<string> assemblyPaths)
        {
            // One ISO 8601 round-trip timestamp is shared by every candidate produced by this
            // discovery pass.
            var generatedUtc = DateTimeOffset.UtcNow.ToString("O");
            // Builds a synthetic inventory entry per path: the id and name are the file name
            // without extension, the entry is enabled, and HasAssembly is checked on disk now. A
            // path without a directory leaves PackagePath null.
            var entries = assemblyPaths.Select(assemblyPath =>
            {
                var name = Path.GetFileNameWithoutExtension(assemblyPath);
                return new ModInventoryEntry
                {
                    Id = name,
                    Name = name,
                    SourceFamily = "legacy-bepinex",
                    LoaderType = "bepinex-plugin",
                    ManifestType = "BepInExPlugin",
                    ExpectedLocation = "BepInEx/plugins",
                    Enabled = true,
                    PackagePath = Path.GetDirectoryName(assemblyPath),
                    AssemblyPath = assemblyPath,
                    HasAssembly = File.Exists(assemblyPath)
                };
            }).ToArray();
            // Wraps the synthetic entries in an inventory snapshot so discovery runs through the
            // same CreateInventoryCandidates grading as Refresh.
            var inventory = ModInventorySnapshot.FromInternal(new ModInventoryState
            {
                GeneratedUtc = generatedUtc,
                Entries = entries
            });
            // The result is neither capped by MaxCandidateCount nor published, and no load plan is
            // recorded for it.
            return CreateInventoryCandidates(inventory, generatedUtc).ToArray();
        }

        // A candidate whose plugin the BepInEx host has already loaded with Assembly.LoadFrom.
        internal static void MarkLoadedByOpenAcai(BepInExPluginCompatibilityCandidateSnapshot candidate)
        {
            // A null candidate is ignored rather than recorded.
            if (candidate == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                // Adding an id that is already present changes nothing, so marking the same
                // candidate twice is harmless.
                LoadedCandidateIds.Add(candidate.CandidateId);
            }
        }

        /// <summary>
        /// Rebuilds the candidate id from the same assembly path, type name, guid and version that
        /// the candidate snapshot is given. A mark therefore shows up only on candidates whose
        /// rebuilt id equals the marked CandidateId.
        /// </summary>
        private static bool IsLoadedByOpenAcai(
            BepInExPluginAssemblyMetadata metadata,
            string assemblyPath)
        {
            var candidateId = BepInExPluginCompatibilityCandidateSnapshot.CreateCandidateId(
                assemblyPath,
                metadata.PluginTypeName,
                metadata.PluginGuid,
                metadata.PluginVersion);
            lock (SyncRoot)
            {
                return LoadedCandidateIds.Contains(candidateId);
            }
        }

        /// <summary>
        /// Plans against the snapshot published before this call and records the plan. Refresh then
        /// publishes a snapshot whose LoadPlans includes it. The returned plan's candidate comes
        /// from the earlier snapshot, not the new one.
        /// </summary>
        public static BepInExPluginCompatibilityPlanSnapshot PlanLoad(string idOrAssemblyName)
        {
            var snapshot = CreateLoadPlan(State, idOrAssemblyName);
            RecordLoadPlan(snapshot);
            Refresh();
            return snapshot;
        }

        /// <summary>
        /// Records a plan and an attempt, so both the plan counters and the attempt counters rise
        /// by one. Nothing here loads the assembly; CreateLoadAttempt only describes what the host
        /// would do.
        /// </summary>
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptLoad(string idOrAssemblyName)
        {
            var plan = CreateLoadPlan(State, idOrAssemblyName);
            RecordLoadPlan(plan);
            var attempt = CreateLoadAttempt(plan);
            RecordLoadAttempt(attempt);
            Refresh();
            return attempt;
        }

        // Stage requests no longer exist; every one resolves to the same load attempt.
        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptAssemblyLoadTransitionRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptAssemblyLoadResolverPlanRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptAssemblyLoadOperationRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptAssemblyLoadContextPlanRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptAssemblyLoadContextAllocationRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptAssemblyLoadContextRegistrationRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptAssemblyLoadInvocationRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptPluginTypeResolutionRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptPluginInstanceCreationRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        [Obsolete(RetiredRequestMessage)]
        public static BepInExPluginCompatibilityLoadAttemptSnapshot AttemptPluginLoadInvocationRequest(string idOrAssemblyName)
        {
            return AttemptLoad(idOrAssemblyName);
        }

        /// <summary>
        /// Uses the shared Modding.ModInventory, so each call rescans directories and re-reads
        /// metadata from disk.
        /// </summary>
        public static BepInExPluginCompatibilitySnapshot Refresh()
        {
            return Refresh(Modding.ModInventory);
        }

        /// <summary>
        /// The unknown snapshot is published before the menu provider is registered, so the
        /// provider and the service see a value even if registration fails. Failure is only logged.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            Publish(BepInExPluginCompatibilitySnapshot.CreateUnknown());

            var provider = new Provider();
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(provider))
            {
                RuntimeEntryPoint.LogSource?.LogWarning("Dortelio BepInEx plugin compatibility provider could not be registered.");
            }
        }

        /// <summary>
        /// Converts the internal inventory state and takes the same path as the public overload.
        /// </summary>
        internal static BepInExPluginCompatibilitySnapshot Refresh(ModInventoryState inventory)
        {
            return Refresh(ModInventorySnapshot.FromInternal(inventory));
        }

        /// <summary>
        /// Builds a snapshot, then lets RecordAutomaticLoadPlans add plans for newly ready
        /// candidates. Because CreateSnapshot copies the plan history, a second build is needed for
        /// those plans to appear. The second build re-reads disk but does not run automatic
        /// planning again, so this cannot loop.
        /// </summary>
        internal static BepInExPluginCompatibilitySnapshot Refresh(ModInventorySnapshot inventory)
        {
            var snapshot = CreateSnapshot(inventory);
            if (RecordAutomaticLoadPlans(snapshot))
            {
                snapshot = CreateSnapshot(inventory);
            }

            Publish(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Stores the snapshot, registers it as a service and reports the shim status, all under
        /// one lock. Another thread cannot observe _state updated while the service still holds the
        /// previous value.
        /// </summary>
        private static void Publish(BepInExPluginCompatibilitySnapshot snapshot)
        {
            lock (SyncRoot)
            {
                _state = snapshot ?? BepInExPluginCompatibilitySnapshot.CreateUnknown();
                Modding.SetService(ServiceKey, _state);
                // The shim is reported as "ready" only when both candidate and parser-harness
                // issue counts are zero; otherwise it is "warning". The same condition is passed
                // again as a flag.
                LoaderRuntime.MarkShim(
                    "bepinex.plugins",
                    "BepInEx plugins",
                    "BepInEx",
                    _state.CompatibilityIssueCount == 0 && _state.ParserHarnessIssueCount == 0 ? "ready" : "warning",
                    "openacai-bepinex-plugin-host",
                    true,
                    _state.CompatibilityIssueCount == 0 && _state.ParserHarnessIssueCount == 0,
                    false,
                    _state.Detail);
            }
        }

        /// <summary>
        /// Gathers parser harnesses, inventory candidates and validation probes, copies the plan
        /// and attempt records under the lock, and totals everything into one immutable snapshot.
        /// It runs outside SyncRoot except for the copy, so disk and metadata reads do not hold the
        /// lock.
        /// </summary>
        private static BepInExPluginCompatibilitySnapshot CreateSnapshot(ModInventorySnapshot inventory)
        {
            // A null inventory is treated as empty, so only probes and parser harnesses can
            // produce rows.
            inventory = inventory ?? ModInventorySnapshot.Empty();
            var generatedUtc = DateTimeOffset.UtcNow.ToString("O");
            // Each root resolver returns an empty string on failure, which later reads as
            // "directory missing" and as "not under the plugin root".
            var pluginRoot = ResolvePluginRoot();
            var parserHarnessRoot = ResolveParserHarnessRoot();
            var candidateHarnessRoot = ResolveCandidateHarnessRoot();
            var parserHarnesses = CreateParserHarnesses(parserHarnessRoot, pluginRoot, generatedUtc);
            // Inventory candidates are taken first so they always win the MaxCandidateCount slots
            // over validation probes.
            var inventoryCandidates = CreateInventoryCandidates(inventory, generatedUtc)
                .Take(MaxCandidateCount)
                .ToArray();
            // Probe sequence numbers continue after the inventory. With 3 inventory candidates the
            // first probe is number 4 and at most 253 probes are read.
            var candidateHarnessCandidates = CreateCandidateHarnesses(
                    inventoryCandidates.Length + 1,
                    candidateHarnessRoot,
                    pluginRoot,
                    generatedUtc)
                .ToArray();
            var candidates = inventoryCandidates
                .Concat(candidateHarnessCandidates)
                .Take(MaxCandidateCount)
                .ToArray();
            int plannedCount;
            int acceptedPlanCount;
            int rejectedPlanCount;
            string lastPlanPluginId;
            string lastPlanStatus;
            string lastPlanDetail;
            string lastPlanReason;
            BepInExPluginCompatibilityPlanSnapshot[] loadPlans;
            int loadAttemptCount;
            int acceptedAttemptCount;
            int blockedAttemptCount;
            int rejectedAttemptCount;
            string lastAttemptPluginId;
            string lastAttemptStatus;
            string lastAttemptDetail;
            string lastAttemptReason;
            BepInExPluginCompatibilityLoadAttemptSnapshot[] loadAttempts;
            // Every counter and both histories are copied in one critical section, so a snapshot
            // never mixes a plan count with a history from a later request.
            lock (SyncRoot)
            {
                plannedCount = _loadPlanRequestCount;
                acceptedPlanCount = _acceptedLoadPlanCount;
                rejectedPlanCount = _rejectedLoadPlanCount;
                lastPlanPluginId = _lastLoadPlanPluginId ?? "";
                lastPlanStatus = _lastLoadPlanStatus ?? "";
                lastPlanDetail = _lastLoadPlanDetail ?? "";
                lastPlanReason = _lastLoadPlanReason ?? "";
                loadPlans = RecordedLoadPlans.ToArray();
                loadAttemptCount = _loadAttemptRequestCount;
                acceptedAttemptCount = _acceptedLoadAttemptCount;
                blockedAttemptCount = _blockedLoadAttemptCount;
                rejectedAttemptCount = _rejectedLoadAttemptCount;
                lastAttemptPluginId = _lastLoadAttemptPluginId ?? "";
                lastAttemptStatus = _lastLoadAttemptStatus ?? "";
                lastAttemptDetail = _lastLoadAttemptDetail ?? "";
                lastAttemptReason = _lastLoadAttemptReason ?? "";
                loadAttempts = RecordedLoadAttempts.ToArray();
            }

            // The same BepInEx assembly can back both an inventory entry and a scan
            // root. Keep the inventory candidate and reserve its sequence number.
            var publicCandidates = candidates
                .DistinctBy(candidate => candidate.AssemblyPath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The sums below run over the de-duplicated list, since references belong to an
            // assembly. Issue, ready, attribute, gate and loaded counts run over the full list, so
            // an assembly with two plugin types adds two candidates there.
            var candidateHarnessCount = publicCandidates.Count(candidate =>
                candidate.AssemblyExists && !candidate.AssemblyMetadataReadable);
            var candidateReferenceCount = publicCandidates.Sum(candidate => candidate.AssemblyReferenceCount);
            var candidateResolvedReferenceCount = publicCandidates.Sum(candidate => candidate.ResolvedAssemblyReferenceCount);
            var candidateUnresolvedReferenceCount = publicCandidates.Sum(candidate => candidate.UnresolvedAssemblyReferenceCount);
            var candidateIssueCount = candidates.Count(candidate => candidate.Issue);
            var compatibilityReadyCount = candidates.Count(candidate => candidate.CompatibilityReady);
            var parserReferenceCount = parserHarnesses.Sum(harness => harness.AssemblyReferenceCount);
            var parserResolvedReferenceCount = parserHarnesses.Sum(harness => harness.ResolvedAssemblyReferenceCount);
            var parserUnresolvedReferenceCount = parserHarnesses.Sum(harness => harness.UnresolvedAssemblyReferenceCount);
            var parserIssueCount = parserHarnesses.Count(harness => harness.Issue);
            var parserReadyCount = parserHarnesses.Count(harness => harness.PositiveMetadataParserVerified);
            var parserSafeLocationCount = parserHarnesses.Count(harness => !harness.LocatedOutsidePluginRoot);
            // Parser verification needs only one READY harness; other harnesses can still add
            // issues.
            var positiveParserVerified = parserReadyCount > 0;
            // Status is READY only when neither candidates nor parser harnesses report an issue.
            // Any single issue turns it to CHECK and is reported by count in the detail.
            var totalIssueCount = candidateIssueCount + parserIssueCount;
            var status = totalIssueCount == 0 ? "READY" : "CHECK";
            var detail = totalIssueCount == 0
                ? "The Dortelio BepInEx host loads metadata-valid IL2CPP BasePlugin candidates with Assembly.LoadFrom into the default load context."
                : totalIssueCount + " BepInEx plugin compatibility gate issue(s) were found.";

            // Positional arguments must follow the snapshot constructor's parameter order exactly.
            // Many adjacent parameters share a type, so a swap would compile and silently mislabel
            // counts.
            return new BepInExPluginCompatibilitySnapshot(
                ServiceKey,
                generatedUtc,
                true,
                status,
                detail,
                ScanningEnabled,
                RuntimePluginLoadingEnabled,
                pluginRoot,
                Directory.Exists(pluginRoot),
                parserHarnessRoot,
                Directory.Exists(parserHarnessRoot),
                parserHarnesses,
                parserReadyCount,
                parserIssueCount,
                parserHarnesses.Sum(harness => harness.BepInExPluginAttributeCount),
                parserSafeLocationCount,
                parserReferenceCount,
                parserResolvedReferenceCount,
                parserUnresolvedReferenceCount,
                positiveParserVerified,
                inventory.Entries.Count,
                inventory.LegacyBepInExPlugins.Count,
                inventory.Libraries.Count,
                inventory.OpenAcaiMods.Count,
                inventory.LegacyRedLoaderMods.Count,
                candidates,
                publicCandidates.Count(candidate => candidate.AssemblyMetadataReadable),
                candidateHarnessCount,
                candidates.Sum(candidate => candidate.BepInExPluginAttributeCount),
                candidateReferenceCount,
                candidateResolvedReferenceCount,
                candidateUnresolvedReferenceCount,
                compatibilityReadyCount,
                candidateIssueCount,
                candidates.Count(candidate => candidate.LoadEligible),
                candidates.Count(candidate => candidate.LoadGateOpen),
                candidates.Count(candidate => candidate.LoadGateBlocked),
                candidates.Count(candidate => candidate.LoadedByOpenAcai),
                loadPlans,
                loadAttempts,
                plannedCount,
                acceptedPlanCount,
                rejectedPlanCount,
                lastPlanPluginId,
                lastPlanStatus,
                lastPlanDetail,
                lastPlanReason,
                loadAttemptCount,
                acceptedAttemptCount,
                blockedAttemptCount,
                rejectedAttemptCount,
                lastAttemptPluginId,
                lastAttemptStatus,
                lastAttemptDetail,
                lastAttemptReason);
        }

        /// <summary>
        /// Yields candidates lazily. The metadata of each entry is read only when the caller
        /// enumerates that far, and CreateSnapshot's Take stops reading once 256 candidates exist.
        /// </summary>
        private static IEnumerable<BepInExPluginCompatibilityCandidateSnapshot> CreateInventoryCandidates(
            ModInventorySnapshot inventory,
            string generatedUtc)
        {
            // One counter runs across all entries and across several plugin types in the same
            // assembly, giving each yielded candidate a unique 1-based number.
            int sequenceNumber = 1;
            // Libraries, native mods and RedLoader mods are excluded even when listed as BepInEx
            // plugins. Ordering by display name and then path keeps sequence numbers stable while
            // the inventory is unchanged.
            var legacyBepInExPlugins = inventory.LegacyBepInExPlugins
                .Where(entry => entry != null && !entry.IsLibrary && !entry.IsOpenAcai && !entry.IsLegacyRedLoader)
                .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.AssemblyPath ?? "", StringComparer.OrdinalIgnoreCase);

            foreach (var entry in legacyBepInExPlugins)
            {
                // Inventory entries pass allowModuleInitialization as true, so a module
                // initializer alone does not fail a BasePlugin execution plan here. Parser and
                // probe harnesses pass false.
                var pluginMetadata = new List<BepInExPluginAssemblyMetadata>();
                var combinedMetadata = InspectAssemblyMetadata(entry.AssemblyPath, pluginMetadata, true);
                // With no plugin type found, the combined metadata stands in. It has zero
                // attributes, so the candidate fails as attribute-missing, or with the read error
                // if metadata was unreadable.
                if (pluginMetadata.Count == 0)
                {
                    // A named IL2CPP BasePlugin without a BepInPlugin attribute remains metadata-rejected.
                    pluginMetadata.Add(combinedMetadata);
                }

                // One candidate per attributed type. An assembly with two BepInPlugin types yields
                // two candidates that share an assembly path.
                foreach (var metadata in pluginMetadata)
                {
                    yield return CreateCandidate(sequenceNumber++, entry, metadata, generatedUtc);
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the issue. For example, a
        /// disabled entry whose file is missing reports disabled-plugin with INFO status, not
        /// missing-assembly.
        /// </summary>
        private static BepInExPluginCompatibilityCandidateSnapshot CreateCandidate(
            int sequenceNumber,
            ModInfo entry,
            BepInExPluginAssemblyMetadata metadata,
            string generatedUtc)
        {
            var assemblyPath = entry == null ? "" : entry.AssemblyPath;
            // File existence is checked again here even though the entry carries HasAssembly, so a
            // file deleted after the inventory scan is reported as missing.
            var assemblyExists = !string.IsNullOrWhiteSpace(assemblyPath) && File.Exists(assemblyPath);
            var compatibilityReady = false;
            var status = "CHECK";
            var issueCode = "not-validated";
            var detail = "BepInEx plugin compatibility metadata has not been validated.";

            if (entry == null)
            {
                issueCode = "missing-inventory-entry";
                detail = "BepInEx plugin compatibility candidate did not include an inventory entry.";
            }
            else if (!entry.Enabled)
            {
                status = "INFO";
                issueCode = "disabled-plugin";
                detail = "The BepInEx plugin candidate is disabled and will not be planned by Dortelio.";
            }
            else if (!entry.HasAssembly || !assemblyExists)
            {
                issueCode = "missing-assembly";
                detail = "The BepInEx plugin candidate does not have a loadable assembly file.";
            }
            else if (!metadata.Readable)
            {
                issueCode = metadata.IssueCode;
                detail = metadata.Detail;
            }
            else if (metadata.PluginAttributeCount == 0)
            {
                issueCode = "bepinex-plugin-attribute-missing";
                detail = "Assembly metadata does not contain a BepInEx.BepInPlugin attribute on a plugin type.";
            }
            else if (string.IsNullOrWhiteSpace(metadata.PluginGuid)
                || string.IsNullOrWhiteSpace(metadata.PluginName)
                || string.IsNullOrWhiteSpace(metadata.PluginVersion))
            {
                issueCode = "bepinex-plugin-metadata-incomplete";
                detail = "BepInEx plugin metadata was found, but guid, name, or version was missing.";
            }
            else if (!BepInExPluginMetadata.TryCreateIdentity(
                metadata.PluginGuid,
                metadata.PluginName,
                metadata.PluginVersion,
                out _))
            {
                issueCode = "bepinex-plugin-metadata-invalid";
                detail = "The BepInEx plugin GUID or version is invalid under the compatibility host's metadata rules.";
            }
            else if (metadata.UnresolvedAssemblyReferenceCount > 0)
            {
                issueCode = "unresolved-assembly-references";
                detail = metadata.UnresolvedAssemblyReferenceCount + " assembly reference(s) could not be resolved by the Dortelio BepInEx compatibility dependency pass.";
            }
            else if (metadata.ExecutionPlan == null || !metadata.ExecutionPlan.Ready)
            {
                issueCode = string.IsNullOrWhiteSpace(metadata.ExecutionPlan?.IssueCode)
                    ? "bepinex-plugin-execution-plan-not-ready"
                    : metadata.ExecutionPlan.IssueCode;
                detail = string.IsNullOrWhiteSpace(metadata.ExecutionPlan?.Detail)
                    ? "BepInEx plugin execution-plan metadata is not ready."
                    : metadata.ExecutionPlan.Detail;
            }
            else
            {
                compatibilityReady = true;
                status = "READY";
                issueCode = "";
                detail = "BepInEx plugin metadata is valid; the BepInEx host loads this plugin with Assembly.LoadFrom.";
            }

            // Positional arguments: compatibilityReady is passed in three places, and the flag
            // after CandidateSourceInventory is false here but true for validation probes. The
            // order must match the candidate constructor.
            return new BepInExPluginCompatibilityCandidateSnapshot(
                sequenceNumber,
                entry == null ? "" : NormalizeId(entry.Id),
                !string.IsNullOrWhiteSpace(metadata.PluginName)
                    ? metadata.PluginName
                    : entry?.DisplayName ?? "",
                string.IsNullOrWhiteSpace(metadata.AssemblyName)
                    ? Path.GetFileNameWithoutExtension(assemblyPath)
                    : metadata.AssemblyName,
                assemblyPath,
                entry == null ? "" : entry.PackagePath,
                CandidateSourceInventory,
                false,
                string.IsNullOrWhiteSpace(metadata.AssemblyVersion) && entry != null
                    ? entry.AssemblyVersion
                    : metadata.AssemblyVersion,
                entry == null ? 0L : entry.AssemblySize.GetValueOrDefault(),
                entry != null && entry.Enabled,
                entry == null ? "" : entry.Status,
                entry == null ? "" : entry.IssueCode,
                assemblyExists,
                metadata.Readable,
                metadata.AssemblyReferences,
                metadata.AssemblyReferenceCount,
                metadata.ResolvedAssemblyReferenceCount,
                metadata.UnresolvedAssemblyReferenceCount,
                metadata.PluginAttributeCount,
                metadata.PluginAttributeCount > 0,
                metadata.PluginGuid,
                metadata.PluginName,
                metadata.PluginVersion,
                metadata.PluginTypeName,
                metadata.ExecutionPlan,
                compatibilityReady,
                RuntimePluginLoadingEnabled,
                compatibilityReady,
                compatibilityReady,
                false,
                IsLoadedByOpenAcai(metadata, assemblyPath),
                status,
                issueCode,
                detail,
                generatedUtc);
        }

        /// <summary>
        /// Yields nothing when the probe root is blank or missing. Otherwise it yields candidates
        /// lazily, numbered from firstSequenceNumber.
        /// </summary>
        private static IEnumerable<BepInExPluginCompatibilityCandidateSnapshot> CreateCandidateHarnesses(
            int firstSequenceNumber,
            string candidateHarnessRoot,
            string pluginRoot,
            string generatedUtc)
        {
            if (!string.IsNullOrWhiteSpace(candidateHarnessRoot) && Directory.Exists(candidateHarnessRoot))
            {
                // Remaining slots are MaxCandidateCount minus the candidates already numbered. For
                // example, firstSequenceNumber 11 leaves 256 - 10 = 246 probes; a start of 300
                // leaves 0.
                var remainingCount = Math.Max(0, MaxCandidateCount - Math.Max(0, firstSequenceNumber - 1));
                var sequenceNumber = Math.Max(1, firstSequenceNumber);
                // Searches subdirectories too and sorts paths without regard to case, so probe
                // numbering does not depend on file-system enumeration order.
                var assemblyPaths = Directory
                    .EnumerateFiles(candidateHarnessRoot, "*.dll", SearchOption.AllDirectories)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .Take(remainingCount);
                foreach (var assemblyPath in assemblyPaths)
                {
                    yield return CreateCandidateHarness(sequenceNumber++, assemblyPath, pluginRoot, generatedUtc);
                }
            }
        }

        /// <summary>
        /// Grades a probe DLL with its own chain of checks. Unlike the inventory path, there is no
        /// enabled check and no identity check, a location check is added, and the execution plan
        /// fails only when it reports Issue rather than when it is not Ready.
        /// </summary>
        private static BepInExPluginCompatibilityCandidateSnapshot CreateCandidateHarness(
            int sequenceNumber,
            string assemblyPath,
            string pluginRoot,
            string generatedUtc)
        {
            // No per-type list and no module-initialization allowance are passed, so the combined
            // metadata describes the probe and any module initializer fails its BasePlugin
            // execution plan.
            var metadata = InspectAssemblyMetadata(assemblyPath);
            var assemblyExists = !string.IsNullOrWhiteSpace(assemblyPath) && File.Exists(assemblyPath);
            // IsPathUnderRoot returns false when the plugin root is blank, so probes count as
            // outside the plugin root whenever that root cannot be resolved.
            var locatedOutsidePluginRoot = !IsPathUnderRoot(assemblyPath, pluginRoot);
            var compatibilityReady = false;
            var status = "CHECK";
            var issueCode = "not-validated";
            var detail = "BepInEx candidate validation probe has not been validated.";

            if (!assemblyExists)
            {
                issueCode = "missing-assembly";
                detail = "Candidate validation probe assembly file was not found.";
            }
            else if (!locatedOutsidePluginRoot)
            {
                issueCode = "unsafe-candidate-harness-location";
                detail = "Candidate validation probe assembly is inside BepInEx/plugins and could be loaded by the BepInEx host.";
            }
            else if (!metadata.Readable)
            {
                issueCode = metadata.IssueCode;
                detail = metadata.Detail;
            }
            else if (metadata.PluginAttributeCount == 0)
            {
                issueCode = "bepinex-plugin-attribute-missing";
                detail = "Candidate validation probe metadata does not contain a BepInEx.BepInPlugin attribute on a plugin type.";
            }
            else if (string.IsNullOrWhiteSpace(metadata.PluginGuid)
                || string.IsNullOrWhiteSpace(metadata.PluginName)
                || string.IsNullOrWhiteSpace(metadata.PluginVersion))
            {
                issueCode = "bepinex-plugin-metadata-incomplete";
                detail = "Candidate validation probe BepInPlugin metadata was found, but guid, name, or version was missing.";
            }
            else if (metadata.UnresolvedAssemblyReferenceCount > 0)
            {
                issueCode = "unresolved-assembly-references";
                detail = metadata.UnresolvedAssemblyReferenceCount + " candidate validation probe assembly reference(s) could not be resolved by the Dortelio BepInEx compatibility dependency pass.";
            }
            else if (metadata.ExecutionPlan != null && metadata.ExecutionPlan.Issue)
            {
                issueCode = string.IsNullOrWhiteSpace(metadata.ExecutionPlan.IssueCode)
                    ? "candidate-harness-execution-plan-not-ready"
                    : metadata.ExecutionPlan.IssueCode;
                detail = "Candidate validation probe BepInEx execution plan is not ready: " + metadata.ExecutionPlan.Detail;
            }
            else
            {
                compatibilityReady = true;
                status = "READY";
                issueCode = "";
                detail = "Dortelio validated this probe's BepInEx metadata; the BepInEx host never loads validation probes.";
            }

            var assemblyName = string.IsNullOrWhiteSpace(metadata.AssemblyName)
                ? Path.GetFileNameWithoutExtension(assemblyPath)
                : metadata.AssemblyName;
            // The guid falls back to a fixed prefix plus the file name, so every probe has a
            // non-empty mod id for FindCandidate to match.
            var pluginGuid = string.IsNullOrWhiteSpace(metadata.PluginGuid)
                ? "openacai.validation.bepinex.candidate." + NormalizeId(Path.GetFileNameWithoutExtension(assemblyPath))
                : metadata.PluginGuid;
            var pluginName = string.IsNullOrWhiteSpace(metadata.PluginName)
                ? assemblyName
                : metadata.PluginName;

            // Probe candidates are always passed as enabled and carry the validation-probe source.
            // RecordAutomaticLoadPlans skips candidates whose ValidationProbe flag is set.
            return new BepInExPluginCompatibilityCandidateSnapshot(
                sequenceNumber,
                pluginGuid,
                pluginName,
                assemblyName,
                assemblyPath,
                Path.GetDirectoryName(assemblyPath) ?? "",
                CandidateSourceValidationProbe,
                true,
                metadata.AssemblyVersion,
                GetFileSize(assemblyPath),
                true,
                CandidateSourceValidationProbe,
                "",
                assemblyExists,
                metadata.Readable,
                metadata.AssemblyReferences,
                metadata.AssemblyReferenceCount,
                metadata.ResolvedAssemblyReferenceCount,
                metadata.UnresolvedAssemblyReferenceCount,
                metadata.PluginAttributeCount,
                metadata.PluginAttributeCount > 0,
                metadata.PluginGuid,
                metadata.PluginName,
                metadata.PluginVersion,
                metadata.PluginTypeName,
                metadata.ExecutionPlan,
                compatibilityReady,
                RuntimePluginLoadingEnabled,
                compatibilityReady,
                compatibilityReady,
                false,
                IsLoadedByOpenAcai(metadata, assemblyPath),
                status,
                issueCode,
                detail,
                generatedUtc);
        }

        /// <summary>
        /// Returns an empty array when the harness root is blank or missing. Otherwise the first 32
        /// DLLs in path order get numbers 1 to 32 from their position.
        /// </summary>
        private static IReadOnlyList<BepInExPluginMetadataHarnessSnapshot> CreateParserHarnesses(
            string parserHarnessRoot,
            string pluginRoot,
            string generatedUtc)
        {
            if (string.IsNullOrWhiteSpace(parserHarnessRoot) || !Directory.Exists(parserHarnessRoot))
            {
                return Array.Empty<BepInExPluginMetadataHarnessSnapshot>();
            }

            return Directory
                .EnumerateFiles(parserHarnessRoot, "*.dll", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(MaxParserHarnessCount)
                .Select((assemblyPath, index) =>
                    CreateParserHarness(index + 1, assemblyPath, pluginRoot, generatedUtc))
                .ToArray();
        }

        /// <summary>
        /// Grades a parser harness. Unlike candidates, references are checked before the
        /// BepInPlugin attribute, so a harness with both problems reports
        /// unresolved-assembly-references.
        /// </summary>
        private static BepInExPluginMetadataHarnessSnapshot CreateParserHarness(
            int sequenceNumber,
            string assemblyPath,
            string pluginRoot,
            string generatedUtc)
        {
            // As with probes, the combined metadata is used and module initializers are not
            // allowed, so any module initializer fails a BasePlugin harness plan.
            var metadata = InspectAssemblyMetadata(assemblyPath);
            var assemblyExists = !string.IsNullOrWhiteSpace(assemblyPath) && File.Exists(assemblyPath);
            var locatedOutsidePluginRoot = !IsPathUnderRoot(assemblyPath, pluginRoot);
            var status = "CHECK";
            var issueCode = "not-validated";
            var detail = "BepInEx plugin metadata parser harness has not been validated.";
            var positiveMetadataParserVerified = false;

            if (!assemblyExists)
            {
                issueCode = "missing-assembly";
                detail = "Parser harness assembly file was not found.";
            }
            else if (!locatedOutsidePluginRoot)
            {
                issueCode = "unsafe-harness-location";
                detail = "Parser harness assembly is inside BepInEx/plugins and could be loaded by the BepInEx host.";
            }
            else if (!metadata.Readable)
            {
                issueCode = metadata.IssueCode;
                detail = metadata.Detail;
            }
            else if (metadata.UnresolvedAssemblyReferenceCount > 0)
            {
                issueCode = "unresolved-assembly-references";
                detail = metadata.UnresolvedAssemblyReferenceCount + " parser harness assembly reference(s) could not be resolved by the Dortelio BepInEx compatibility dependency pass.";
            }
            else if (metadata.PluginAttributeCount == 0)
            {
                issueCode = "bepinex-plugin-attribute-missing";
                detail = "Parser harness assembly metadata does not contain a BepInEx.BepInPlugin attribute.";
            }
            else if (string.IsNullOrWhiteSpace(metadata.PluginGuid)
                || string.IsNullOrWhiteSpace(metadata.PluginName)
                || string.IsNullOrWhiteSpace(metadata.PluginVersion))
            {
                issueCode = "bepinex-plugin-metadata-incomplete";
                detail = "Parser harness BepInPlugin metadata was found, but guid, name, or version was missing.";
            }
            else if (metadata.ExecutionPlan != null && metadata.ExecutionPlan.Issue)
            {
                issueCode = string.IsNullOrWhiteSpace(metadata.ExecutionPlan.IssueCode)
                    ? "parser-harness-execution-plan-not-ready"
                    : metadata.ExecutionPlan.IssueCode;
                detail = "Parser harness BepInEx execution plan is not ready: " + metadata.ExecutionPlan.Detail;
            }
            else
            {
                status = "READY";
                issueCode = "";
                positiveMetadataParserVerified = true;
                detail = "Dortelio parsed valid BepInPlugin metadata from a harness assembly outside BepInEx/plugins without loading it.";
            }

            // The harness id is the file name without extension, while the assembly name prefers
            // the metadata name.
            return new BepInExPluginMetadataHarnessSnapshot(
                sequenceNumber,
                Path.GetFileNameWithoutExtension(assemblyPath),
                string.IsNullOrWhiteSpace(metadata.AssemblyName)
                    ? Path.GetFileNameWithoutExtension(assemblyPath)
                    : metadata.AssemblyName,
                assemblyPath,
                metadata.AssemblyVersion,
                GetFileSize(assemblyPath),
                assemblyExists,
                metadata.Readable,
                metadata.AssemblyReferences,
                metadata.AssemblyReferenceCount,
                metadata.ResolvedAssemblyReferenceCount,
                metadata.UnresolvedAssemblyReferenceCount,
                metadata.PluginAttributeCount,
                metadata.PluginAttributeCount > 0,
                metadata.PluginGuid,
                metadata.PluginName,
                metadata.PluginVersion,
                metadata.PluginTypeName,
                metadata.ExecutionPlan,
                locatedOutsidePluginRoot,
                positiveMetadataParserVerified,
                status,
                issueCode,
                detail,
                generatedUtc);
        }

        /// <summary>
        /// Reads the metadata of an assembly without loading it. It returns combined metadata for
        /// the preferred plugin type and appends one entry per attributed type to pluginTypes. All
        /// failures become Missing results with an issue code instead of exceptions.
        /// </summary>
        private static BepInExPluginAssemblyMetadata InspectAssemblyMetadata(
            string assemblyPath,
            ICollection<BepInExPluginAssemblyMetadata> pluginTypes = null,
            bool allowModuleInitialization = false)
        {
            // Blank paths and missing files are reported before any file is opened, both under
            // missing-assembly.
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                return BepInExPluginAssemblyMetadata.Missing("missing-assembly", "No assembly path is available for BepInEx plugin metadata validation.");
            }

            if (!File.Exists(assemblyPath))
            {
                return BepInExPluginAssemblyMetadata.Missing("missing-assembly", "Assembly file was not found for BepInEx plugin metadata validation.");
            }

            try
            {
                // Opened read-only while allowing other readers, writers and deletion, so a DLL
                // held open by the game or by another tool can still be inspected.
                using var stream = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var peReader = new PEReader(stream);
                // A PE file without managed metadata, such as a native DLL, is reported as
                // invalid-assembly-metadata.
                if (!peReader.HasMetadata)
                {
                    return BepInExPluginAssemblyMetadata.Missing("invalid-assembly-metadata", "Assembly file does not contain managed metadata.");
                }

                var reader = peReader.GetMetadataReader();
                var assemblyName = "";
                var assemblyVersion = "";
                // References are resolved against the inspected assembly's own directory, so
                // sibling DLLs in the same plugin folder count as resolved.
                var assemblyReferences = ReadAssemblyReferences(
                    reader,
                    Path.GetDirectoryName(assemblyPath));
                // A netmodule has no assembly definition, so the name and version stay empty and
                // callers fall back to the file name.
                if (reader.IsAssembly)
                {
                    var assemblyDefinition = reader.GetAssemblyDefinition();
                    assemblyName = reader.GetString(assemblyDefinition.Name);
                    assemblyVersion = assemblyDefinition.Version == null ? "" : assemblyDefinition.Version.ToString();
                }

                var pluginTypesForAssembly = new List<BepInExPluginAssemblyMetadata>();
                // Counted once per assembly and shared by every plugin type's execution plan,
                // since module initializers belong to the module rather than to a type.
                var moduleInitializerCount = CountModuleInitializerMethods(reader);
                // Every type definition is scanned, including nested types and the module type;
                // only types carrying at least one BepInPlugin attribute are kept.
                foreach (var typeHandle in reader.TypeDefinitions)
                {
                    var typeDefinition = reader.GetTypeDefinition(typeHandle);
                    var pluginTypeName = ReadTypeDefinitionFullName(reader, typeDefinition);
                    int pluginAttributeCount = 0;
                    var pluginGuid = "";
                    var pluginName = "";
                    var pluginVersion = "";
                    var foundValidPluginAttribute = false;
                    foreach (var attributeHandle in typeDefinition.GetCustomAttributes())
                    {
                        var attribute = reader.GetCustomAttribute(attributeHandle);
                        var attributeTypeName = ReadAttributeTypeName(reader, attribute.Constructor);
                        if (!IsBepInExPluginAttribute(attributeTypeName))
                        {
                            continue;
                        }

                        pluginAttributeCount++;
                        var parsed = TryReadBepInExPluginAttribute(
                            reader,
                            attribute,
                            out var parsedPluginGuid,
                            out var parsedPluginName,
                            out var parsedPluginVersion);
                        var parsedValid = parsed
                            && !string.IsNullOrWhiteSpace(parsedPluginGuid)
                            && !string.IsNullOrWhiteSpace(parsedPluginName)
                            && !string.IsNullOrWhiteSpace(parsedPluginVersion);
                        // The first BepInPlugin attribute always seeds guid, name and version. A
                        // later one replaces it only if no valid attribute was seen yet and the
                        // later one is valid. With [malformed, valid] the valid one wins; with
                        // [valid, valid] the first stays.
                        if (pluginAttributeCount == 1 || (!foundValidPluginAttribute && parsedValid))
                        {
                            pluginGuid = parsed ? parsedPluginGuid : "";
                            pluginName = parsed ? parsedPluginName : "";
                            pluginVersion = parsed ? parsedPluginVersion : "";
                            foundValidPluginAttribute = parsedValid;
                        }
                    }

                    if (pluginAttributeCount > 0)
                    {
                        BepInExPluginExecutionPlanSnapshot executionPlan;
                        // Errors while building the plan for one type are captured on that type's
                        // plan, so the rest of the assembly is still inspected.
                        try
                        {
                            executionPlan = CreateExecutionPlan(
                                reader,
                                typeHandle,
                                pluginTypeName,
                                Path.GetDirectoryName(assemblyPath),
                                moduleInitializerCount,
                                allowModuleInitialization);
                        }
                        catch (Exception ex)
                        {
                            executionPlan = BepInExPluginExecutionPlanSnapshot.CreateUnavailable(
                                pluginTypeName,
                                "bepinex-plugin-execution-plan-error",
                                "Plugin metadata could not be inspected: " + ex.Message);
                        }

                        // A second or malformed BepInPlugin attribute must
                        // not mask valid metadata or execution readiness on
                        // the same plugin type.
                        pluginTypesForAssembly.Add(new BepInExPluginAssemblyMetadata(
                            true,
                            "",
                            "Plugin metadata was read successfully.",
                            assemblyName,
                            assemblyVersion,
                            assemblyReferences,
                            pluginAttributeCount,
                            pluginGuid,
                            pluginName,
                            pluginVersion,
                            pluginTypeName,
                            executionPlan));
                    }
                }

                // Prefers the first type with a complete guid, name and version, then the first
                // attributed type. With none, the combined fields become empty strings through the
                // metadata constructor.
                var preferredPlugin = pluginTypesForAssembly.FirstOrDefault(plugin =>
                    !string.IsNullOrWhiteSpace(plugin.PluginGuid)
                    && !string.IsNullOrWhiteSpace(plugin.PluginName)
                    && !string.IsNullOrWhiteSpace(plugin.PluginVersion))
                    ?? pluginTypesForAssembly.FirstOrDefault();

                // The combined attribute count sums over all types. Two plugin types with one
                // attribute each give 2, while guid, name, version and plan come from the
                // preferred type only.
                var metadata = new BepInExPluginAssemblyMetadata(
                    true,
                    "",
                    "Assembly metadata was read successfully.",
                    assemblyName,
                    assemblyVersion,
                    assemblyReferences,
                    pluginTypesForAssembly.Sum(plugin => plugin.PluginAttributeCount),
                    preferredPlugin?.PluginGuid,
                    preferredPlugin?.PluginName,
                    preferredPlugin?.PluginVersion,
                    preferredPlugin?.PluginTypeName,
                    preferredPlugin?.ExecutionPlan);

                // Per-type entries are appended only on success. When an exception is caught
                // nothing is added, and CreateInventoryCandidates falls back to the combined
                // Missing result.
                if (pluginTypes != null)
                {
                    foreach (var plugin in pluginTypesForAssembly)
                    {
                        pluginTypes.Add(plugin);
                    }
                }

                return metadata;
            }
            catch (BadImageFormatException ex)
            {
                return BepInExPluginAssemblyMetadata.Missing("invalid-assembly-image", "Assembly metadata could not be read: " + ex.Message);
            }
            catch (IOException ex)
            {
                return BepInExPluginAssemblyMetadata.Missing("assembly-metadata-io", "Assembly metadata could not be read: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return BepInExPluginAssemblyMetadata.Missing("assembly-metadata-access", "Assembly metadata could not be read: " + ex.Message);
            }
            catch (Exception ex)
            {
                return BepInExPluginAssemblyMetadata.Missing("assembly-metadata-error", "Assembly metadata could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides from metadata alone whether a plugin type could be instantiated and entered. It
        /// gathers base kind, constructors, module initializers and lifecycle methods, then applies
        /// ordered checks where the first failure sets the issue code.
        /// </summary>
        private static BepInExPluginExecutionPlanSnapshot CreateExecutionPlan(
            MetadataReader reader,
            TypeDefinitionHandle pluginTypeHandle,
            string pluginTypeName,
            string requestingDirectory,
            int moduleInitializerCount,
            bool allowModuleInitialization)
        {
            // A nil handle or missing reader yields an unavailable plan instead of an exception.
            if (reader == null || pluginTypeHandle.IsNil)
            {
                return BepInExPluginExecutionPlanSnapshot.CreateUnavailable(
                    pluginTypeName,
                    "bepinex-plugin-type-unavailable",
                    "No BepInEx plugin type was available for execution-plan validation.");
            }

            var typeDefinition = reader.GetTypeDefinition(pluginTypeHandle);
            var detectedTypeName = string.IsNullOrWhiteSpace(pluginTypeName)
                ? ReadTypeDefinitionFullName(reader, typeDefinition)
                : pluginTypeName;
            // Both top-level public and nested public count as public; the flag is reported but no
            // check below depends on it.
            var isPublicType = IsPublicType(typeDefinition.Attributes);
            var isAbstract = (typeDefinition.Attributes & TypeAttributes.Abstract) == TypeAttributes.Abstract;
            // Any generic parameter counts as open. A nested type inside a generic class also
            // carries the outer parameters in metadata, so it is rejected too.
            var hasOpenGeneric = typeDefinition.GetGenericParameters().Count > 0;
            var baseTypeName = ReadTypeName(reader, typeDefinition.BaseType);
            // Two independent walks, each with its own visited set: one looks for BasePlugin and
            // one for BaseUnityPlugin.
            var inheritanceChain = FindBaseTypeInDefinitionChain(
                reader,
                typeDefinition,
                requestingDirectory,
                IsBepInExBasePluginTypeName);
            var unityInheritanceChain = FindBaseTypeInDefinitionChain(
                reader,
                typeDefinition,
                requestingDirectory,
                IsBepInExBaseUnityPluginTypeName);
            var pluginBaseFound = inheritanceChain.Found;
            var unityPluginBaseFound = unityInheritanceChain.Found;
            // BasePlugin is preferred; a type matching both walks is treated as base-plugin.
            var pluginBaseKind = pluginBaseFound
                ? "base-plugin"
                : unityPluginBaseFound
                    ? "base-unity-plugin"
                    : LoadPlanSourceUnknown;
            var matchedInheritance = pluginBaseFound
                ? inheritanceChain
                : unityPluginBaseFound
                    ? unityInheritanceChain
                    : BepInExBaseChainMetadata.Missing("");
            bool constructorFound = false;
            bool parameterlessConstructorFound = false;
            bool publicParameterlessConstructorFound = false;
            bool staticConstructorFound = false;
            // Comes from the assembly-wide count, so a module initializer anywhere in the assembly
            // affects every plugin type in it.
            bool moduleInitializerFound = moduleInitializerCount > 0;
            var methods = new List<BepInExPluginMethodMetadata>();

            // Only methods declared on this type are seen; inherited methods are absent from the
            // list.
            foreach (var methodHandle in typeDefinition.GetMethods())
            {
                var method = reader.GetMethodDefinition(methodHandle);
                var methodName = reader.GetString(method.Name);
                // The count comes from the decoded signature, so varargs tails and return types do
                // not add to it.
                var parameterCount = CountMethodParameters(reader, method);
                var isPublic = (method.Attributes & MethodAttributes.Public) == MethodAttributes.Public;
                var isStatic = (method.Attributes & MethodAttributes.Static) == MethodAttributes.Static;

                if (string.Equals(methodName, ".ctor", StringComparison.Ordinal))
                {
                    constructorFound = true;
                    if (parameterCount == 0)
                    {
                        parameterlessConstructorFound = true;
                        if (isPublic)
                        {
                            publicParameterlessConstructorFound = true;
                        }
                    }
                }
                else if (string.Equals(methodName, ".cctor", StringComparison.Ordinal))
                {
                    staticConstructorFound = true;
                }
                else if (!string.IsNullOrWhiteSpace(methodName) && !methodName.StartsWith(".", StringComparison.Ordinal))
                {
                    methods.Add(new BepInExPluginMethodMetadata(
                        methodName,
                        isStatic,
                        isPublic,
                        parameterCount));
                }
            }

            var lifecycleMethods = CreateLifecycleMethodPlans(methods, pluginBaseKind);
            // Only BasePlugin types require an entrypoint. For them the lifecycle list holds a
            // synthesized Load entry built without looking at declared methods, so an inherited
            // Load override satisfies this.
            var requiredEntrypointMethodName = pluginBaseKind == "base-plugin"
                ? "Load"
                : "";
            var requiredEntrypointReady = string.IsNullOrWhiteSpace(requiredEntrypointMethodName)
                || lifecycleMethods.Any(method =>
                    method != null
                    && string.Equals(method.MethodName, requiredEntrypointMethodName, StringComparison.Ordinal)
                    && method.MethodFound);
            var lifecycleMethodIssueCount = lifecycleMethods.Count(method => method != null && method.Issue);
            var ready = false;
            var status = "CHECK";
            var issueCode = "bepinex-plugin-execution-plan-not-ready";
            var detail = "BepInEx plugin execution-plan metadata is not ready.";

            // Check order matters for the reported code. For example, an abstract type that also
            // lacks a constructor reports bepinex-plugin-type-abstract.
            if (string.IsNullOrWhiteSpace(detectedTypeName))
            {
                issueCode = "bepinex-plugin-type-missing";
                detail = "BepInEx plugin execution plan could not identify the plugin type.";
            }
            else if (isAbstract)
            {
                issueCode = "bepinex-plugin-type-abstract";
                detail = "BepInEx plugin type '" + detectedTypeName + "' is abstract and cannot be instantiated by the compatibility load path.";
            }
            else if (hasOpenGeneric)
            {
                issueCode = "bepinex-plugin-type-open-generic";
                detail = "BepInEx plugin type '" + detectedTypeName + "' has unbound generic parameters and cannot be instantiated by the compatibility load path.";
            }
            else if (!pluginBaseFound && !unityPluginBaseFound)
            {
                issueCode = "bepinex-plugin-base-type-unrecognized";
                detail = "BepInEx plugin type '" + detectedTypeName + "' does not expose a metadata-visible BasePlugin or BaseUnityPlugin inheritance path.";
            }
            else if (!pluginBaseFound)
            {
                issueCode = "bepinex-plugin-base-type-unsupported";
                detail = "BepInEx plugin type '" + detectedTypeName + "' derives from BaseUnityPlugin; the IL2CPP compatibility host requires BasePlugin.";
            }
            else if (!parameterlessConstructorFound)
            {
                issueCode = "bepinex-plugin-parameterless-constructor-missing";
                detail = "BepInEx plugin type '" + detectedTypeName + "' does not expose a parameterless constructor in metadata.";
            }
            else if (pluginBaseFound && !publicParameterlessConstructorFound)
            {
                issueCode = "bepinex-plugin-parameterless-constructor-not-public";
                detail = "BepInEx plugin type '" + detectedTypeName + "' does not expose the public parameterless constructor used by the compatibility host.";
            }
            else if (moduleInitializerFound && (!allowModuleInitialization || !pluginBaseFound))
            {
                issueCode = "bepinex-plugin-module-initializer-present";
                detail = "BepInEx plugin assembly declares module initialization; this metadata/validation path does not permit its execution.";
            }
            else if (lifecycleMethodIssueCount > 0)
            {
                issueCode = "bepinex-plugin-lifecycle-method-issue";
                detail = lifecycleMethodIssueCount + " BepInEx plugin lifecycle/entrypoint method issue(s) were found on '" + detectedTypeName + "'.";
            }
            else
            {
                ready = true;
                status = "READY";
                issueCode = "";
                detail = "BepInEx plugin execution-plan metadata is ready for the BepInEx host.";
            }

            // Positional arguments must follow the plan constructor's order; ready is passed twice
            // and RuntimePluginLoadingEnabled once.
            return new BepInExPluginExecutionPlanSnapshot(
                detectedTypeName,
                true,
                isPublicType,
                isAbstract,
                baseTypeName,
                pluginBaseKind,
                pluginBaseFound,
                unityPluginBaseFound,
                matchedInheritance.MatchTypeName,
                matchedInheritance.MatchDepth,
                matchedInheritance.ExternalAssemblyResolved,
                matchedInheritance.ExternalAssemblyName,
                matchedInheritance.ExternalAssemblyPath,
                matchedInheritance.ExternalAssemblySource,
                matchedInheritance.Detail,
                constructorFound,
                parameterlessConstructorFound,
                publicParameterlessConstructorFound,
                staticConstructorFound,
                moduleInitializerFound,
                moduleInitializerCount,
                requiredEntrypointMethodName,
                requiredEntrypointReady,
                lifecycleMethods,
                ready,
                RuntimePluginLoadingEnabled,
                ready,
                false,
                status,
                issueCode,
                detail);
        }

        /// <summary>
        /// Counts methods in any type that carry a ModuleInitializer attribute, at most once per
        /// method. A static .cctor on the module type guarantees at least 1. Two attributed methods
        /// plus a module .cctor give 2; a module .cctor alone gives 1.
        /// </summary>
        private static int CountModuleInitializerMethods(MetadataReader reader)
        {
            if (reader == null)
            {
                return 0;
            }

            var moduleInitializerCount = 0;
            var hasModuleConstructorMethod = false;
            foreach (var typeHandle in reader.TypeDefinitions)
            {
                var typeDefinition = reader.GetTypeDefinition(typeHandle);
                var typeName = reader.GetString(typeDefinition.Name);
                var isModuleType = string.Equals(typeName, "<Module>", StringComparison.Ordinal);
                foreach (var methodHandle in typeDefinition.GetMethods())
                {
                    var method = reader.GetMethodDefinition(methodHandle);
                    var methodName = reader.GetString(method.Name);
                    // Tests the Static bit directly; the module .cctor only counts when it is
                    // marked static.
                    var methodIsStatic = (method.Attributes & MethodAttributes.Static) != 0;
                    if (isModuleType && string.Equals(methodName, ".cctor", StringComparison.Ordinal) && methodIsStatic)
                    {
                        hasModuleConstructorMethod = true;
                    }

                    foreach (var attributeHandle in method.GetCustomAttributes())
                    {
                        var attribute = reader.GetCustomAttribute(attributeHandle);
                        var attributeTypeName = ReadAttributeTypeName(reader, attribute.Constructor);
                        if (!IsModuleInitializerAttribute(attributeTypeName))
                        {
                            continue;
                        }

                        // Stopping at the first matching attribute keeps a method with duplicate
                        // attributes from counting twice.
                        moduleInitializerCount++;
                        break;
                    }
                }
            }

            return Math.Max(moduleInitializerCount, hasModuleConstructorMethod ? 1 : 0);
        }

        /// <summary>
        /// BasePlugin types get exactly one synthesized Load entry. Other kinds get one entry per
        /// Unity lifecycle name that the type declares, with missing names simply left out rather
        /// than reported.
        /// </summary>
        private static IReadOnlyList<BepInExPluginLifecycleMethodSnapshot> CreateLifecycleMethodPlans(
            IReadOnlyList<BepInExPluginMethodMetadata> methods,
            string pluginBaseKind)
        {
            var results = new List<BepInExPluginLifecycleMethodSnapshot>();
            // The declared method list is not consulted for BasePlugin; the detail text defers
            // validation of the concrete Load to the runtime.
            if (string.Equals(pluginBaseKind, "base-plugin", StringComparison.Ordinal))
            {
                results.Add(new BepInExPluginLifecycleMethodSnapshot(
                    "Load",
                    "entrypoint",
                    true,
                    false,
                    true,
                    0,
                    true,
                    "READY",
                    "",
                    "BasePlugin.Load() is the virtual entrypoint, including inherited overrides. The runtime validates the concrete implementation when loading the plugin type."));
                return results;
            }

            foreach (var methodName in UnityLifecycleMethodNames)
            {
                if (results.Count >= MaxLifecycleMethodCount)
                {
                    break;
                }

                // Picks one overload per name, so a type with several Update methods still yields
                // a single plan.
                var method = SelectBestMethod(methods, methodName);
                if (method != null)
                {
                    // Unity messages are not required to be public, matching how Unity calls
                    // private lifecycle methods.
                    results.Add(CreateLifecycleMethodPlan(method, methodName, "unity-lifecycle", false));
                }
            }

            return results;
        }

        /// <summary>
        /// Checks run in order: missing, static, has parameters, then public when required. For
        /// example, a static Update with one parameter reports the static issue.
        /// </summary>
        private static BepInExPluginLifecycleMethodSnapshot CreateLifecycleMethodPlan(
            BepInExPluginMethodMetadata method,
            string methodName,
            string methodKind,
            bool requirePublic)
        {
            var ready = false;
            var status = "CHECK";
            var issueCode = "bepinex-plugin-lifecycle-method-not-ready";
            var detail = "BepInEx plugin lifecycle/entrypoint method metadata is not ready.";

            if (method == null)
            {
                issueCode = "bepinex-plugin-required-entrypoint-missing";
                detail = "Required BepInEx plugin entrypoint method '" + methodName + "' was not found.";
                return new BepInExPluginLifecycleMethodSnapshot(
                    methodName,
                    methodKind,
                    false,
                    false,
                    false,
                    0,
                    false,
                    status,
                    issueCode,
                    detail);
            }
            else if (method.IsStatic)
            {
                issueCode = "bepinex-plugin-lifecycle-method-static";
                detail = "BepInEx plugin lifecycle/entrypoint method '" + methodName + "' must be an instance method.";
            }
            else if (method.ParameterCount > 0)
            {
                issueCode = "bepinex-plugin-lifecycle-method-parameters";
                detail = "BepInEx plugin lifecycle/entrypoint method '" + methodName + "' must not require parameters in the current metadata gate.";
            }
            else if (requirePublic && !method.IsPublic)
            {
                issueCode = "bepinex-plugin-entrypoint-method-not-public";
                detail = "BepInEx BasePlugin entrypoint method '" + methodName + "' must be public.";
            }
            else
            {
                ready = true;
                status = "READY";
                issueCode = "";
                detail = "BepInEx plugin lifecycle/entrypoint method '" + methodName + "' metadata is ready.";
            }

            // The stored name comes from the method, which SelectBestMethod matched ordinally to
            // methodName, so both are the same text.
            return new BepInExPluginLifecycleMethodSnapshot(
                method.MethodName,
                methodKind,
                true,
                method.IsStatic,
                method.IsPublic,
                method.ParameterCount,
                ready,
                status,
                issueCode,
                detail);
        }

        /// <summary>
        /// Orders instance parameterless overloads first, then by fewest parameters. Given a static
        /// Update() and an instance Update(int), the static one wins because neither is
        /// instance-and-parameterless and it has fewer parameters.
        /// </summary>
        private static BepInExPluginMethodMetadata SelectBestMethod(
            IReadOnlyList<BepInExPluginMethodMetadata> methods,
            string methodName)
        {
            if (methods == null || string.IsNullOrWhiteSpace(methodName))
            {
                return null;
            }

            return methods
                .Where(method => method != null && string.Equals(method.MethodName, methodName, StringComparison.Ordinal))
                .OrderByDescending(method => !method.IsStatic && method.ParameterCount == 0)
                .ThenBy(method => method.ParameterCount)
                .FirstOrDefault();
        }

        /// <summary>
        /// Starts a walk with a fresh visited set at depth 0.
        /// </summary>
        private static BepInExBaseChainMetadata FindBaseTypeInDefinitionChain(
            MetadataReader reader,
            TypeDefinition typeDefinition,
            string requestingDirectory,
            Func<string, bool> match)
        {
            return FindBaseTypeInDefinitionChain(
                reader,
                typeDefinition,
                requestingDirectory,
                match,
                new HashSet<string>(StringComparer.Ordinal),
                0);
        }

        /// <summary>
        /// Follows BaseType links. Local definitions recurse within the same reader, type
        /// references hop to the resolved external assembly, and every other handle kind stops the
        /// walk. Depth rises by one per link and stops at MaxExternalBaseChainDepth.
        /// </summary>
        private static BepInExBaseChainMetadata FindBaseTypeInDefinitionChain(
            MetadataReader reader,
            TypeDefinition typeDefinition,
            string requestingDirectory,
            Func<string, bool> match,
            ISet<string> visited,
            int depth)
        {
            if (reader == null || match == null)
            {
                return BepInExBaseChainMetadata.Missing("Base-chain metadata was unavailable.");
            }

            if (depth >= MaxExternalBaseChainDepth)
            {
                return BepInExBaseChainMetadata.Missing("Base-chain traversal reached the Dortelio depth guard.");
            }

            // A generic base such as Base<T> is a type specification; it is reduced to the generic
            // definition or reference handle so its name can be matched.
            var baseTypeHandle = ReadBaseTypeHandle(reader, typeDefinition.BaseType);
            if (baseTypeHandle.IsNil)
            {
                return BepInExBaseChainMetadata.Missing("Plugin type does not expose a metadata-visible base type.");
            }

            var baseTypeName = ReadTypeName(reader, baseTypeHandle);
            // A direct base match reports depth 1, and a match on the base's base reports 2.
            if (match(baseTypeName))
            {
                return BepInExBaseChainMetadata.CreateFound(
                    baseTypeName,
                    depth + 1,
                    "Matched metadata-visible BepInEx base type '" + baseTypeName + "'.");
            }

            if (baseTypeHandle.Kind == HandleKind.TypeDefinition)
            {
                var localBaseTypeHandle = (TypeDefinitionHandle)baseTypeHandle;
                var localBaseType = reader.GetTypeDefinition(localBaseTypeHandle);
                // The visited key combines the module MVID with the type name, so identically
                // named types in different modules stay distinct. A cycle in malformed metadata
                // ends with Missing instead of recursing forever.
                var localComponent = "local:" + reader.GetGuid(reader.GetModuleDefinition().Mvid).ToString() + ":" + baseTypeName;
                if (!visited.Add(localComponent))
                {
                    return BepInExBaseChainMetadata.Missing("Base-chain traversal encountered a repeated local base type '" + baseTypeName + "'.");
                }

                return FindBaseTypeInDefinitionChain(
                    reader,
                    localBaseType,
                    requestingDirectory,
                    match,
                    visited,
                    depth + 1);
            }

            if (baseTypeHandle.Kind != HandleKind.TypeReference)
            {
                return BepInExBaseChainMetadata.Missing("Base-chain metadata handle kind '" + baseTypeHandle.Kind + "' is not supported.");
            }

            // The hop to an external reference itself costs one level of depth.
            return FindExternalBaseTypeInDefinitionChain(
                reader,
                (TypeReferenceHandle)baseTypeHandle,
                requestingDirectory,
                match,
                visited,
                depth + 1);
        }

        /// <summary>
        /// Matches the reference name first, so a base written as a reference to BepInEx.BasePlugin
        /// is found without opening the BepInEx assembly. Otherwise it resolves the reference's
        /// assembly, finds the same full name there, and continues the walk in that assembly's
        /// reader.
        /// </summary>
        private static BepInExBaseChainMetadata FindExternalBaseTypeInDefinitionChain(
            MetadataReader reader,
            TypeReferenceHandle typeReferenceHandle,
            string requestingDirectory,
            Func<string, bool> match,
            ISet<string> visited,
            int depth)
        {
            if (reader == null || typeReferenceHandle.IsNil || match == null || depth >= MaxExternalBaseChainDepth)
            {
                return BepInExBaseChainMetadata.Missing("External base-chain metadata was unavailable or exceeded the depth guard.");
            }

            var typeReference = reader.GetTypeReference(typeReferenceHandle);
            var externalTypeName = ReadTypeName(reader, typeReferenceHandle);
            if (match(externalTypeName))
            {
                return BepInExBaseChainMetadata.CreateFound(
                    externalTypeName,
                    depth,
                    "Matched metadata-visible BepInEx external base type '" + externalTypeName + "'.");
            }

            // A reference resolved only as a framework reference has no path and fails here, so
            // walks through runtime-supplied bases stop with Missing.
            if (!TryResolveTypeReferenceAssembly(
                reader,
                typeReference,
                requestingDirectory,
                out var resolvedReference)
                || resolvedReference == null
                || string.IsNullOrWhiteSpace(resolvedReference.ResolvedPath)
                || !File.Exists(resolvedReference.ResolvedPath))
            {
                return BepInExBaseChainMetadata.Missing("External base type '" + externalTypeName + "' could not be resolved through Dortelio resolver roots.");
            }

            string resolvedPath;
            try
            {
                resolvedPath = Path.GetFullPath(resolvedReference.ResolvedPath);
            }
            catch
            {
                return BepInExBaseChainMetadata.Missing("External base type '" + externalTypeName + "' resolved to an invalid assembly path.");
            }

            // The key uses the upper-cased full path, so the same file reached through different
            // casing counts as one visit.
            var component = "external:" + resolvedPath.ToUpperInvariant() + ":" + externalTypeName;
            if (!visited.Add(component))
            {
                return BepInExBaseChainMetadata.Missing("Base-chain traversal encountered a repeated external base type '" + externalTypeName + "'.");
            }

            try
            {
                using var stream = new FileStream(resolvedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var peReader = new PEReader(stream);
                if (!peReader.HasMetadata)
                {
                    return BepInExBaseChainMetadata.Missing("External base assembly '" + resolvedPath + "' did not expose metadata.");
                }

                var externalReader = peReader.GetMetadataReader();
                var baseTypeHandle = FindTypeDefinition(externalReader, externalTypeName);
                if (baseTypeHandle.IsNil)
                {
                    return BepInExBaseChainMetadata.Missing("External base type '" + externalTypeName + "' was not found in resolved assembly metadata.");
                }

                // Depth is not increased again here, since the hop was already counted by the
                // caller, and the resolved assembly's directory becomes the new requesting
                // directory.
                var result = FindBaseTypeInDefinitionChain(
                    externalReader,
                    externalReader.GetTypeDefinition(baseTypeHandle),
                    Path.GetDirectoryName(resolvedPath),
                    match,
                    visited,
                    depth);
                // Each external hop that leads to a match stamps its own assembly onto the result.
                // The outermost hop stamps last, so the reported external assembly is the first
                // one reached from the plugin's assembly.
                return result.Found
                    ? result.WithExternalAssembly(
                        resolvedReference.AssemblyName,
                        resolvedPath,
                        resolvedReference.Source,
                        "Resolved external base type '" + externalTypeName + "' through " + resolvedReference.Source + ". " + result.Detail)
                    : result;
            }
            catch (Exception ex)
            {
                return BepInExBaseChainMetadata.Missing("External base assembly metadata could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks ResolutionScope upward through enclosing type references until it reaches an
        /// assembly reference. Module-scoped or nil scopes return false because no separate
        /// assembly file can be named.
        /// </summary>
        private static bool TryResolveTypeReferenceAssembly(
            MetadataReader reader,
            TypeReference typeReference,
            string requestingDirectory,
            out BepInExPluginAssemblyReferenceSnapshot resolvedReference)
        {
            resolvedReference = null;
            if (reader == null)
            {
                return false;
            }

            var scope = typeReference.ResolutionScope;
            while (!scope.IsNil)
            {
                if (scope.Kind == HandleKind.AssemblyReference)
                {
                    var reference = reader.GetAssemblyReference((AssemblyReferenceHandle)scope);
                    var name = reader.GetString(reference.Name);
                    var version = reference.Version == null ? "" : reference.Version.ToString();
                    // Uses the same resolution order as the reference list. A hit counts only when
                    // it names an existing file; an already-loaded assembly resolves to its
                    // Location.
                    var snapshot = ResolveAssemblyReference(name, version, requestingDirectory);
                    if (snapshot != null && snapshot.Resolved && !string.IsNullOrWhiteSpace(snapshot.ResolvedPath) && File.Exists(snapshot.ResolvedPath))
                    {
                        resolvedReference = snapshot;
                        return true;
                    }

                    return false;
                }

                if (scope.Kind == HandleKind.TypeReference)
                {
                    scope = reader.GetTypeReference((TypeReferenceHandle)scope).ResolutionScope;
                    continue;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Linear scan comparing full names in the same "Namespace.Outer+Inner" form that
        /// ReadTypeName builds for nested references. The default handle is nil when nothing
        /// matches.
        /// </summary>
        private static TypeDefinitionHandle FindTypeDefinition(MetadataReader reader, string fullName)
        {
            if (reader == null || string.IsNullOrWhiteSpace(fullName))
            {
                return default;
            }

            foreach (var typeHandle in reader.TypeDefinitions)
            {
                var typeDefinition = reader.GetTypeDefinition(typeHandle);
                if (string.Equals(ReadTypeDefinitionFullName(reader, typeDefinition), fullName, StringComparison.Ordinal))
                {
                    return typeHandle;
                }
            }

            return default;
        }

        /// <summary>
        /// The short-name comparison accepts a type named BasePlugin in any namespace, so a local
        /// class with that name also counts as a match.
        /// </summary>
        private static bool IsBepInExBasePluginTypeName(string fullName)
        {
            return string.Equals(fullName, "BepInEx.Unity.IL2CPP.BasePlugin", StringComparison.Ordinal)
                || string.Equals(fullName, "BepInEx.BasePlugin", StringComparison.Ordinal)
                || string.Equals(ShortTypeName(fullName), "BasePlugin", StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts BaseUnityPlugin in any namespace by short name, like the BasePlugin check.
        /// </summary>
        private static bool IsBepInExBaseUnityPluginTypeName(string fullName)
        {
            return string.Equals(fullName, "BepInEx.BaseUnityPlugin", StringComparison.Ordinal)
                || string.Equals(ShortTypeName(fullName), "BaseUnityPlugin", StringComparison.Ordinal);
        }

        private static bool IsPublicType(TypeAttributes attributes)
        {
            var visibility = attributes & TypeAttributes.VisibilityMask;
            return visibility == TypeAttributes.Public
                || visibility == TypeAttributes.NestedPublic;
        }

        /// <summary>
        /// Only the parameter count is used, so the provider can reduce every parameter type to a
        /// handle or nil without failing.
        /// </summary>
        private static int CountMethodParameters(MetadataReader reader, MethodDefinition methodDefinition)
        {
            var signature = methodDefinition.DecodeSignature(BepInExBaseTypeSignatureProvider.Instance, 0);
            return signature.ParameterTypes.Length;
        }

        /// <summary>
        /// References are resolved in table order. Once MaxAssemblyReferenceCount entries exist the
        /// rest are skipped.
        /// </summary>
        private static IReadOnlyList<BepInExPluginAssemblyReferenceSnapshot> ReadAssemblyReferences(
            MetadataReader reader,
            string requestingDirectory)
        {
            if (reader == null)
            {
                return Array.Empty<BepInExPluginAssemblyReferenceSnapshot>();
            }

            var results = new List<BepInExPluginAssemblyReferenceSnapshot>();
            foreach (var referenceHandle in reader.AssemblyReferences)
            {
                if (results.Count >= MaxAssemblyReferenceCount)
                {
                    break;
                }

                var reference = reader.GetAssemblyReference(referenceHandle);
                var name = reader.GetString(reference.Name);
                var version = reference.Version == null ? "" : reference.Version.ToString();
                results.Add(ResolveAssemblyReference(name, version, requestingDirectory));
            }

            return results;
        }

        /// <summary>
        /// Resolution order is: already loaded in the app domain, then AssemblyResolver roots, then
        /// the framework name list, otherwise unresolved. The required version is recorded but
        /// never compared, so any version of a same-named assembly counts.
        /// </summary>
        private static BepInExPluginAssemblyReferenceSnapshot ResolveAssemblyReference(
            string assemblyName,
            string requiredVersion,
            string requestingDirectory)
        {
            var normalizedName = string.IsNullOrWhiteSpace(assemblyName) ? "" : assemblyName.Trim();
            var normalizedVersion = string.IsNullOrWhiteSpace(requiredVersion) ? "" : requiredVersion.Trim();
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                return new BepInExPluginAssemblyReferenceSnapshot(
                    "",
                    normalizedVersion,
                    false,
                    "invalid",
                    "",
                    "",
                    "Assembly reference name was empty.");
            }

            // A loaded assembly matches by simple name without regard to case, regardless of
            // version or culture.
            var loadedAssembly = FindLoadedAssembly(normalizedName);
            if (loadedAssembly != null)
            {
                return new BepInExPluginAssemblyReferenceSnapshot(
                    normalizedName,
                    normalizedVersion,
                    true,
                    "loaded",
                    SafeAssemblyVersion(loadedAssembly),
                    SafeAssemblyLocation(loadedAssembly),
                    "Assembly reference is already loaded in the runtime domain.");
            }

            if (AssemblyResolver.TryFindAssemblyPath(
                normalizedName,
                requestingDirectory,
                out var resolvedPath,
                out var resolvedSource))
            {
                return new BepInExPluginAssemblyReferenceSnapshot(
                    normalizedName,
                    normalizedVersion,
                    true,
                    string.IsNullOrWhiteSpace(resolvedSource) ? "resolver" : resolvedSource,
                    SafeAssemblyVersion(resolvedPath),
                    resolvedPath,
                    "Assembly reference was found through Dortelio resolver roots.");
            }

            // Framework names are tried after the resolver, so a copy found in resolver roots is
            // reported with its path instead of as a framework reference.
            if (IsFrameworkReference(normalizedName))
            {
                return new BepInExPluginAssemblyReferenceSnapshot(
                    normalizedName,
                    normalizedVersion,
                    true,
                    "framework-reference",
                    "",
                    "",
                    "Assembly reference is supplied by the current .NET runtime.");
            }

            return new BepInExPluginAssemblyReferenceSnapshot(
                normalizedName,
                normalizedVersion,
                false,
                "unresolved",
                "",
                "",
                "No loaded assembly or Dortelio resolver path matched this assembly reference.");
        }

        /// <summary>
        /// An assembly whose GetName throws is skipped rather than ending the search; a failure of
        /// the enumeration itself yields null.
        /// </summary>
        private static Assembly FindLoadedAssembly(string assemblyName)
        {
            try
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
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

        /// <summary>
        /// For example "System.Text.Json" matches through the prefix rule, while other Microsoft.*
        /// names not listed here fall through to unresolved.
        /// </summary>
        private static bool IsFrameworkReference(string assemblyName)
        {
            return string.Equals(assemblyName, "mscorlib", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "netstandard", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "System", StringComparison.OrdinalIgnoreCase)
                || assemblyName.StartsWith("System.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "Microsoft.CSharp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "Microsoft.VisualBasic.Core", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "Microsoft.Win32.Registry", StringComparison.OrdinalIgnoreCase);
        }

        private static string SafeAssemblyVersion(Assembly assembly)
        {
            try
            {
                return assembly == null || assembly.GetName().Version == null
                    ? ""
                    : assembly.GetName().Version.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// AssemblyName.GetAssemblyName reads the file's assembly identity without loading it into
        /// the domain; any failure gives an empty version.
        /// </summary>
        private static string SafeAssemblyVersion(string assemblyPath)
        {
            try
            {
                var name = AssemblyName.GetAssemblyName(assemblyPath);
                return name.Version == null ? "" : name.Version.ToString();
            }
            catch
            {
                return "";
            }
        }

        private static string SafeAssemblyLocation(Assembly assembly)
        {
            try
            {
                return assembly == null ? "" : assembly.Location ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Custom attribute blobs begin with the prolog 0x0001, followed by the fixed constructor
        /// arguments. This reads three serialized strings as guid, name and version. A null string
        /// becomes empty, and the caller rejects empty values. A blob with another layout either
        /// throws and returns false or yields strings the caller rejects.
        /// </summary>
        private static bool TryReadBepInExPluginAttribute(
            MetadataReader reader,
            CustomAttribute attribute,
            out string guid,
            out string name,
            out string version)
        {
            guid = "";
            name = "";
            version = "";
            try
            {
                var blobReader = reader.GetBlobReader(attribute.Value);
                if (blobReader.Length < 2)
                {
                    return false;
                }

                var prolog = blobReader.ReadUInt16();
                if (prolog != 1)
                {
                    return false;
                }

                guid = blobReader.ReadSerializedString() ?? "";
                name = blobReader.ReadSerializedString() ?? "";
                version = blobReader.ReadSerializedString() ?? "";
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An attribute defined in the same assembly has a MethodDefinition constructor, and the
        /// declaring type names it. A referenced one has a MemberReference, and its parent names
        /// it.
        /// </summary>
        private static string ReadAttributeTypeName(MetadataReader reader, EntityHandle constructor)
        {
            if (reader == null || constructor.IsNil)
            {
                return "";
            }

            switch (constructor.Kind)
            {
                case HandleKind.MethodDefinition:
                    var methodDefinition = reader.GetMethodDefinition((MethodDefinitionHandle)constructor);
                    return ReadTypeName(reader, methodDefinition.GetDeclaringType());
                case HandleKind.MemberReference:
                    var memberReference = reader.GetMemberReference((MemberReferenceHandle)constructor);
                    return ReadTypeName(reader, memberReference.Parent);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Type specifications are decoded through the signature provider, which keeps generic
        /// instantiations as their generic type. Arrays, pointers and generic parameters become
        /// nil, which callers treat as no visible base type.
        /// </summary>
        private static EntityHandle ReadBaseTypeHandle(MetadataReader reader, EntityHandle handle)
        {
            if (handle.Kind != HandleKind.TypeSpecification)
            {
                return handle;
            }

            return BepInExBaseTypeSignatureProvider.Instance.GetTypeFromSpecification(
                reader,
                0,
                (TypeSpecificationHandle)handle,
                0);
        }

        /// <summary>
        /// Nested references are named "Outer+Inner" by recursing through the resolution scope;
        /// top-level ones are named "Namespace.Name".
        /// </summary>
        private static string ReadTypeName(MetadataReader reader, EntityHandle handle)
        {
            if (reader == null || handle.IsNil)
            {
                return "";
            }

            switch (handle.Kind)
            {
                case HandleKind.TypeDefinition:
                    var typeDefinition = reader.GetTypeDefinition((TypeDefinitionHandle)handle);
                    return ReadTypeDefinitionFullName(reader, typeDefinition);
                case HandleKind.TypeReference:
                    var typeReference = reader.GetTypeReference((TypeReferenceHandle)handle);
                    if (typeReference.ResolutionScope.Kind == HandleKind.TypeReference)
                    {
                        return ReadTypeName(reader, typeReference.ResolutionScope) + "+" + reader.GetString(typeReference.Name);
                    }

                    return CombineTypeName(
                        reader.GetString(typeReference.Namespace),
                        reader.GetString(typeReference.Name));
                case HandleKind.TypeSpecification:
                    var typeSpecificationHandle = (TypeSpecificationHandle)handle;
                    return ReadTypeName(reader, ReadBaseTypeHandle(reader, typeSpecificationHandle));
                default:
                    return "";
            }
        }

        /// <summary>
        /// Nested definitions are named by prefixing the declaring type and '+', matching the
        /// reference naming so definitions and references compare equal.
        /// </summary>
        private static string ReadTypeDefinitionFullName(MetadataReader reader, TypeDefinition typeDefinition)
        {
            var declaringType = typeDefinition.GetDeclaringType();
            if (!declaringType.IsNil)
            {
                return ReadTypeDefinitionFullName(reader, reader.GetTypeDefinition(declaringType)) + "+" + reader.GetString(typeDefinition.Name);
            }

            return CombineTypeName(
                reader.GetString(typeDefinition.Namespace),
                reader.GetString(typeDefinition.Name));
        }

        private static string CombineTypeName(string typeNamespace, string name)
        {
            return string.IsNullOrWhiteSpace(typeNamespace)
                ? name ?? ""
                : typeNamespace + "." + name;
        }

        /// <summary>
        /// Returns the text after the last dot. "A.B+C" gives "B+C", and a name ending in a dot is
        /// returned whole.
        /// </summary>
        private static string ShortTypeName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return "";
            }

            var separator = fullName.LastIndexOf('.');
            return separator >= 0 && separator < fullName.Length - 1
                ? fullName.Substring(separator + 1)
                : fullName;
        }

        /// <summary>
        /// Matches the BepInEx attribute by full name, with or without the Attribute suffix. The
        /// two Path.GetFileName comparisons also accept a type of that name declared without a
        /// namespace.
        /// </summary>
        private static bool IsBepInExPluginAttribute(string fullName)
        {
            return string.Equals(fullName, "BepInEx.BepInPlugin", StringComparison.Ordinal)
                || string.Equals(fullName, "BepInEx.BepInPluginAttribute", StringComparison.Ordinal)
                || string.Equals(Path.GetFileName(fullName), "BepInPlugin", StringComparison.Ordinal)
                || string.Equals(Path.GetFileName(fullName), "BepInPluginAttribute", StringComparison.Ordinal);
        }

        /// <summary>
        /// Any type whose short name is ModuleInitializer or ModuleInitializerAttribute counts,
        /// regardless of namespace.
        /// </summary>
        private static bool IsModuleInitializerAttribute(string fullName)
        {
            var shortName = ShortTypeName(fullName);
            return string.Equals(fullName, "System.Runtime.CompilerServices.ModuleInitializerAttribute", StringComparison.Ordinal)
                || string.Equals(shortName, "ModuleInitializerAttribute", StringComparison.Ordinal)
                || string.Equals(shortName, "ModuleInitializer", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reduces signatures to single handles. Definitions and references are returned as they
        /// are, generic instantiations become their generic type, custom modifiers are stripped,
        /// and every other shape becomes nil.
        /// </summary>
        private sealed class BepInExBaseTypeSignatureProvider :
            ISignatureTypeProvider<EntityHandle, int>,
            IConstructedTypeProvider<EntityHandle>,
            ISZArrayTypeProvider<EntityHandle>,
            ISimpleTypeProvider<EntityHandle>
        {
            internal static readonly BepInExBaseTypeSignatureProvider Instance = new BepInExBaseTypeSignatureProvider();

            public EntityHandle GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
            {
                return handle;
            }

            public EntityHandle GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
            {
                return handle;
            }

            public EntityHandle GetGenericInstantiation(EntityHandle genericType, ImmutableArray<EntityHandle> typeArguments)
            {
                return genericType;
            }

            public EntityHandle GetModifiedType(EntityHandle modifier, EntityHandle unmodifiedType, bool isRequired)
            {
                return unmodifiedType;
            }

            /// <summary>
            /// The generic-context integer is used as a nesting counter. Past
            /// MaxExternalBaseChainDepth it throws BadImageFormatException, which the try around
            /// CreateExecutionPlan turns into an unavailable plan.
            /// </summary>
            public EntityHandle GetTypeFromSpecification(MetadataReader reader, int genericContext, TypeSpecificationHandle handle, byte rawTypeKind)
            {
                if (genericContext >= MaxExternalBaseChainDepth)
                {
                    throw new BadImageFormatException("Base-type signature traversal exceeded the Dortelio depth guard.");
                }

                var typeSpecification = reader.GetTypeSpecification(handle);
                return typeSpecification.DecodeSignature(this, genericContext + 1);
            }

            /// <summary>
            /// Array, pointer, by-ref, function-pointer, generic-parameter and primitive shapes all
            /// map to nil, since none of them can name a base class to walk.
            /// </summary>
            public EntityHandle GetArrayType(EntityHandle elementType, ArrayShape shape)
            {
                return default;
            }

            public EntityHandle GetSZArrayType(EntityHandle elementType)
            {
                return default;
            }

            public EntityHandle GetByReferenceType(EntityHandle elementType)
            {
                return default;
            }

            public EntityHandle GetPointerType(EntityHandle elementType)
            {
                return default;
            }

            public EntityHandle GetPinnedType(EntityHandle elementType)
            {
                return default;
            }

            public EntityHandle GetFunctionPointerType(MethodSignature<EntityHandle> signature)
            {
                return default;
            }

            public EntityHandle GetGenericMethodParameter(int genericContext, int index)
            {
                return default;
            }

            public EntityHandle GetGenericTypeParameter(int genericContext, int index)
            {
                return default;
            }

            public EntityHandle GetPrimitiveType(PrimitiveTypeCode typeCode)
            {
                return default;
            }
        }

        /// <summary>
        /// A null candidate gives an empty id, which RecordAutomaticLoadPlans filters out.
        /// </summary>
        private static string CandidatePlanId(BepInExPluginCompatibilityCandidateSnapshot candidate)
        {
            return candidate?.CandidateId ?? "";
        }

        /// <summary>
        /// Automatic plan keys are candidate ids, so each plugin type in an assembly is planned
        /// separately.
        /// </summary>
        private static string PlanKey(BepInExPluginCompatibilityCandidateSnapshot candidate)
        {
            return CandidatePlanId(candidate);
        }

        /// <summary>
        /// Only trims whitespace; case is preserved, and matching decides case sensitivity.
        /// </summary>
        private static string NormalizeId(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// Any exception while reading BepInEx.Paths.PluginPath gives an empty root. That makes the
        /// plugin root count as missing and every harness count as outside it.
        /// </summary>
        private static string ResolvePluginRoot()
        {
            try
            {
                return string.IsNullOrWhiteSpace(BepInEx.Paths.PluginPath) ? "" : BepInEx.Paths.PluginPath;
            }
            catch
            {
                return "";
            }
        }

        private static string ResolveParserHarnessRoot()
        {
            try
            {
                return Path.Combine(LoaderPaths.ValidationProbesDirectory, ParserHarnessDirectoryName);
            }
            catch
            {
                return "";
            }
        }

        private static string ResolveCandidateHarnessRoot()
        {
            try
            {
                return Path.Combine(LoaderPaths.ValidationProbesDirectory, CandidateHarnessDirectoryName);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A separator is appended to the root, so "plugins2/a.dll" is not counted as under
        /// "plugins", and the root path itself is not counted as under itself. The comparison
        /// ignores case.
        /// </summary>
        private static bool IsPathUnderRoot(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            try
            {
                var fullPath = Path.GetFullPath(path);
                var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Missing files, blank paths and I/O errors all report size 0.
        /// </summary>
        private static long GetFileSize(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                    ? 0L
                    : new FileInfo(path).Length;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Records one automatic plan per ready, non-probe candidate the first time it becomes
        /// ready. It returns true when keys were added or removed, which tells Refresh to rebuild
        /// the snapshot.
        /// </summary>
        private static bool RecordAutomaticLoadPlans(BepInExPluginCompatibilitySnapshot snapshot)
        {
            // With no ready candidates every stored key is dropped; the result is true only if
            // some key existed.
            if (snapshot == null || snapshot.CompatibilityReadyCount == 0)
            {
                lock (SyncRoot)
                {
                    return AutoPlannedLoadKeys.RemoveWhere(key => !string.IsNullOrWhiteSpace(key)) > 0;
                }
            }

            var currentKeys = snapshot.Candidates
                .Where(candidate => candidate != null && candidate.CompatibilityReady && !candidate.ValidationProbe)
                .Select(PlanKey)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var currentKeySet = new HashSet<string>(currentKeys, StringComparer.OrdinalIgnoreCase);
            var newKeys = new List<string>();
            lock (SyncRoot)
            {
                // Forgetting keys that are no longer ready means a candidate that drops out and
                // later becomes ready again gets a fresh automatic plan.
                AutoPlannedLoadKeys.RemoveWhere(key => !currentKeySet.Contains(key));
                foreach (var key in currentKeys)
                {
                    if (AutoPlannedLoadKeys.Add(key))
                    {
                        newKeys.Add(key);
                    }
                }
            }

            // Plans are recorded outside the lock because RecordLoadPlan takes SyncRoot itself.
            // They are built from the unpublished snapshot because State still holds the previous
            // one.
            foreach (var key in newKeys)
            {
                RecordLoadPlan(CreateLoadPlan(snapshot, key));
            }

            return newKeys.Count > 0;
        }

        /// <summary>
        /// Lookup and checks run in order: blank id, no unique match, disabled, missing assembly,
        /// then not compatibility-ready. Only a candidate that passes all of them is accepted, and
        /// nothing is loaded.
        /// </summary>
        private static BepInExPluginCompatibilityPlanSnapshot CreateLoadPlan(
            BepInExPluginCompatibilitySnapshot snapshot,
            string idOrAssemblyName)
        {
            snapshot = snapshot ?? BepInExPluginCompatibilitySnapshot.CreateUnknown();
            var pluginId = NormalizeId(idOrAssemblyName);
            var status = "CHECK";
            var reasonCode = "invalid";
            var detail = "BepInEx plugin compatibility load plan is invalid.";
            var accepted = false;
            var canLoadNow = false;
            BepInExPluginCompatibilityCandidateSnapshot candidate = null;

            // Whitespace-only input is rejected before any lookup.
            if (string.IsNullOrWhiteSpace(pluginId))
            {
                reasonCode = "missing-plugin-id";
                detail = "A BepInEx plugin id, guid, name, or assembly name is required.";
            }
            else
            {
                candidate = FindCandidate(snapshot, pluginId, out var ambiguous);
                if (candidate == null)
                {
                    reasonCode = ambiguous ? "ambiguous-bepinex-plugin" : "unknown-bepinex-plugin";
                    detail = ambiguous
                        ? "Multiple BepInEx candidates matched '" + pluginId + "'. Use a CandidateId to select the exact file and type."
                        : "No BepInEx plugin compatibility candidate matched '" + pluginId + "'.";
                }
                else if (!candidate.Enabled)
                {
                    reasonCode = "plugin-disabled";
                    detail = "The BepInEx plugin compatibility candidate is disabled.";
                }
                else if (!candidate.AssemblyExists)
                {
                    reasonCode = "missing-assembly";
                    detail = "The BepInEx plugin compatibility candidate has no loadable assembly.";
                }
                else if (!candidate.CompatibilityReady)
                {
                    reasonCode = string.IsNullOrWhiteSpace(candidate.IssueCode) ? "compatibility-not-ready" : candidate.IssueCode;
                    detail = candidate.Detail;
                }
                else
                {
                    accepted = true;
                    canLoadNow = true;
                    status = "READY";
                    reasonCode = "ready";
                    detail = "The candidate is eligible for the BepInEx host, which loads it with Assembly.LoadFrom; planning does not load it.";
                }
            }

            // A matched plan uses the candidate id; an unmatched one keeps the trimmed input text
            // and sequence number 0.
            return new BepInExPluginCompatibilityPlanSnapshot(
                candidate == null ? pluginId : CandidatePlanId(candidate),
                candidate == null ? 0 : candidate.SequenceNumber,
                accepted,
                canLoadNow,
                RuntimePluginLoadingEnabled,
                candidate != null && candidate.LoadGateOpen,
                candidate != null && candidate.LoadGateBlocked,
                false,
                candidate == null ? LoadPlanSourceLookup : LoadPlanSourceCandidate,
                false,
                status,
                reasonCode,
                detail,
                CreateInvocationPreflight(candidate),
                candidate,
                DateTimeOffset.UtcNow.ToString("O"));
        }

        /// <summary>
        /// Derives from the candidate's execution plan what loading would require, and whether the
        /// metadata allows it: assembly load, instance creation and method invocation. It also
        /// builds the activation policy and three pipeline stages.
        /// </summary>
        private static BepInExPluginInvocationPreflightSnapshot CreateInvocationPreflight(
            BepInExPluginCompatibilityCandidateSnapshot candidate)
        {
            if (candidate == null)
            {
                return BepInExPluginInvocationPreflightSnapshot.CreateUnavailable(
                    "no-candidate",
                    "No BepInEx compatibility candidate was available for invocation preflight.");
            }

            var executionPlan = candidate.ExecutionPlan;
            var candidateId = CandidatePlanId(candidate);
            var pluginTypeName = executionPlan == null || string.IsNullOrWhiteSpace(executionPlan.PluginTypeName)
                ? candidate.PluginTypeName
                : executionPlan.PluginTypeName;
            var pluginBaseKind = executionPlan == null || string.IsNullOrWhiteSpace(executionPlan.PluginBaseKind)
                ? LoadPlanSourceUnknown
                : executionPlan.PluginBaseKind;
            var invocationKind = DetermineInvocationKind(executionPlan);
            var entrypointMethodName = DetermineInvocationEntrypoint(executionPlan);
            // Required whenever the file exists and has a path; the later checks use this flag as
            // the presence test.
            var assemblyLoadRequired = candidate.AssemblyExists && !string.IsNullOrWhiteSpace(candidate.AssemblyPath);
            var instanceCreationRequired = executionPlan != null && executionPlan.ParameterlessConstructorFound;
            // BasePlugin always needs a method call for Load. Other kinds need one only when at
            // least one lifecycle method is ready.
            var methodInvocationRequired = executionPlan != null
                && (string.Equals(pluginBaseKind, "base-plugin", StringComparison.Ordinal) || executionPlan.LifecycleMethodReadyCount > 0);
            var preflightReady = false;
            var status = "CHECK";
            var issueCode = "invocation-preflight-not-ready";
            var detail = "BepInEx plugin invocation preflight is not ready.";

            if (!candidate.CompatibilityReady)
            {
                issueCode = string.IsNullOrWhiteSpace(candidate.IssueCode) ? "compatibility-not-ready" : candidate.IssueCode;
                detail = "BepInEx plugin invocation preflight is blocked by candidate compatibility state: " + candidate.Detail;
            }
            else if (executionPlan == null)
            {
                issueCode = "execution-plan-unavailable";
                detail = "BepInEx plugin invocation preflight requires execution-plan metadata.";
            }
            else if (!executionPlan.Ready)
            {
                issueCode = string.IsNullOrWhiteSpace(executionPlan.IssueCode) ? "execution-plan-not-ready" : executionPlan.IssueCode;
                detail = "BepInEx plugin invocation preflight is blocked by execution-plan metadata: " + executionPlan.Detail;
            }
            else if (!assemblyLoadRequired)
            {
                issueCode = "assembly-load-target-missing";
                detail = "BepInEx plugin invocation preflight requires a candidate assembly path.";
            }
            else
            {
                preflightReady = true;
                status = "READY";
                issueCode = "";
                detail = "The BepInEx host loads the assembly with Assembly.LoadFrom into the default load context, creates " + pluginTypeName
                    + " and invokes " + (string.IsNullOrWhiteSpace(entrypointMethodName) ? invocationKind : entrypointMethodName) + ".";
            }

            // The policy is built even when preflight is not ready, so its block reasons still
            // show which boundary would stop first.
            var activationPolicy = CreateActivationPolicy(
                candidate,
                executionPlan,
                assemblyLoadRequired,
                instanceCreationRequired,
                methodInvocationRequired);
            var pipelineStages = CreateInvocationPipelineStages(
                pluginTypeName,
                invocationKind,
                entrypointMethodName,
                preflightReady,
                assemblyLoadRequired,
                instanceCreationRequired,
                methodInvocationRequired,
                InvocationBoundaryMetadataGate);

            return new BepInExPluginInvocationPreflightSnapshot(
                true,
                preflightReady,
                candidateId,
                candidate.AssemblyPath,
                pluginTypeName,
                pluginBaseKind,
                invocationKind,
                entrypointMethodName,
                assemblyLoadRequired,
                instanceCreationRequired,
                methodInvocationRequired,
                pipelineStages,
                RuntimePluginLoadingEnabled,
                preflightReady,
                false,
                InvocationBoundaryMetadataGate,
                activationPolicy,
                status,
                issueCode,
                detail);
        }

        /// <summary>
        /// Walks the boundaries in the order they would run: assembly load, constructor, then
        /// Load(). Each boundary is allowed only if the one before it is. For example, a ready
        /// BasePlugin with a module initializer blocks all three with
        /// bepinex-plugin-module-initializer-present, even though the inventory path let its
        /// execution plan pass.
        /// </summary>
        private static BepInExPluginActivationPolicySnapshot CreateActivationPolicy(
            BepInExPluginCompatibilityCandidateSnapshot candidate,
            BepInExPluginExecutionPlanSnapshot executionPlan,
            bool assemblyLoadRequired,
            bool constructorInvocationRequired,
            bool loadInvocationRequired)
        {
            if (candidate == null)
            {
                return BepInExPluginActivationPolicySnapshot.CreateUnavailable(
                    "no-candidate",
                    "No BepInEx compatibility candidate was available for activation policy evaluation.");
            }

            var compatibilityReady = candidate.CompatibilityReady;
            var executionPlanReady = executionPlan != null && executionPlan.Ready;
            var staticConstructorFound = executionPlan != null && executionPlan.StaticConstructorFound;
            var moduleInitializerFound = executionPlan != null && executionPlan.ModuleInitializerFound;
            var moduleInitializerCount = executionPlan == null ? 0 : executionPlan.ModuleInitializerCount;
            var policyReady = compatibilityReady && executionPlan != null;
            var assemblyLoadBlockReasonCode = "";
            var constructorInvocationBlockReasonCode = "";
            var loadInvocationBlockReasonCode = "";
            var status = "CHECK";
            var issueCode = "activation-policy-not-ready";
            var detail = "Dortelio BepInEx activation policy is not ready.";

            // Only the first failing precondition sets the issue, and its code doubles as the
            // assembly-load block reason.
            if (!compatibilityReady)
            {
                issueCode = string.IsNullOrWhiteSpace(candidate.IssueCode) ? "compatibility-not-ready" : candidate.IssueCode;
                detail = "Dortelio BepInEx activation policy is blocked by candidate compatibility state: " + candidate.Detail;
                assemblyLoadBlockReasonCode = issueCode;
            }
            else if (executionPlan == null)
            {
                issueCode = "execution-plan-unavailable";
                detail = "Dortelio BepInEx activation policy requires execution-plan metadata before any runtime activation boundary can open.";
                assemblyLoadBlockReasonCode = issueCode;
            }
            else if (!executionPlanReady)
            {
                issueCode = string.IsNullOrWhiteSpace(executionPlan.IssueCode) ? "execution-plan-not-ready" : executionPlan.IssueCode;
                detail = "Dortelio BepInEx activation policy is blocked by execution-plan metadata: " + executionPlan.Detail;
                assemblyLoadBlockReasonCode = issueCode;
            }
            else if (!assemblyLoadRequired)
            {
                issueCode = "assembly-load-target-missing";
                detail = "Dortelio BepInEx activation policy requires a candidate assembly path before any activation boundary can open.";
                assemblyLoadBlockReasonCode = issueCode;
            }
            else if (moduleInitializerFound)
            {
                issueCode = "bepinex-plugin-module-initializer-present";
                detail = "Dortelio BepInEx activation policy flags this assembly because module initializers can run when it loads, before the constructor or Load().";
                assemblyLoadBlockReasonCode = issueCode;
            }

            // Module initializers block assembly load because they run as soon as the assembly is
            // loaded.
            var assemblyLoadAllowed = policyReady
                && executionPlanReady
                && assemblyLoadRequired
                && !moduleInitializerFound
                && string.IsNullOrWhiteSpace(assemblyLoadBlockReasonCode);
            var assemblyLoadBlocked = assemblyLoadRequired && !assemblyLoadAllowed;

            // A static constructor blocks only constructor invocation. If the assembly load is
            // already blocked, that earlier reason is passed along instead, and a boundary that is
            // not required is marked not-required.
            if (constructorInvocationRequired)
            {
                if (staticConstructorFound)
                {
                    constructorInvocationBlockReasonCode = "bepinex-plugin-static-constructor-present";
                }
                else if (!assemblyLoadAllowed)
                {
                    constructorInvocationBlockReasonCode = string.IsNullOrWhiteSpace(assemblyLoadBlockReasonCode)
                        ? "assembly-load-not-allowed"
                        : assemblyLoadBlockReasonCode;
                }
            }
            else
            {
                constructorInvocationBlockReasonCode = "not-required";
            }

            var constructorInvocationAllowed = constructorInvocationRequired && assemblyLoadAllowed && !staticConstructorFound;
            var constructorInvocationBlocked = constructorInvocationRequired && !constructorInvocationAllowed;

            // Load() inherits the constructor's block reason, so a single root cause shows on
            // every later boundary.
            if (loadInvocationRequired)
            {
                if (!constructorInvocationAllowed)
                {
                    loadInvocationBlockReasonCode = string.IsNullOrWhiteSpace(constructorInvocationBlockReasonCode)
                        ? "plugin-instance-creation-not-allowed"
                        : constructorInvocationBlockReasonCode;
                }
            }
            else
            {
                loadInvocationBlockReasonCode = "not-required";
            }

            var loadInvocationAllowed = loadInvocationRequired && constructorInvocationAllowed;
            var loadInvocationBlocked = loadInvocationRequired && !loadInvocationAllowed;
            // Boundaries that are not required do not count against activation.
            var activationAllowed = (!assemblyLoadRequired || assemblyLoadAllowed)
                && (!constructorInvocationRequired || constructorInvocationAllowed)
                && (!loadInvocationRequired || loadInvocationAllowed);

            if (activationAllowed)
            {
                status = "READY";
                issueCode = "";
                detail = "Dortelio BepInEx activation policy allows the required real-plugin runtime boundaries for this candidate.";
            }
            else if (string.Equals(status, "CHECK", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(assemblyLoadBlockReasonCode)
                && (constructorInvocationBlocked || loadInvocationBlocked))
            {
                issueCode = constructorInvocationBlocked ? constructorInvocationBlockReasonCode : loadInvocationBlockReasonCode;
                detail = "Dortelio BepInEx activation policy blocks before "
                    + (constructorInvocationBlocked ? "plugin constructor invocation" : "BasePlugin.Load()")
                    + " for this candidate.";
            }

            // A module initializer takes precedence over a static constructor when both are
            // present.
            var sideEffectRisk = ActivationPolicyNoSideEffectRisk;
            if (moduleInitializerFound)
            {
                sideEffectRisk = ActivationPolicyModuleInitializerRisk;
            }
            else if (staticConstructorFound)
            {
                sideEffectRisk = ActivationPolicyStaticConstructorRisk;
            }

            // Fills blank reasons for boundaries that are blocked, so no blocked boundary reports
            // an empty code.
            if (string.IsNullOrWhiteSpace(constructorInvocationBlockReasonCode) && constructorInvocationBlocked)
            {
                constructorInvocationBlockReasonCode = "plugin-instance-creation-not-allowed";
            }

            if (string.IsNullOrWhiteSpace(loadInvocationBlockReasonCode) && loadInvocationBlocked)
            {
                loadInvocationBlockReasonCode = "plugin-load-invocation-not-allowed";
            }

            return new BepInExPluginActivationPolicySnapshot(
                true,
                policyReady,
                compatibilityReady,
                executionPlanReady,
                RuntimePluginLoadingEnabled,
                assemblyLoadRequired,
                constructorInvocationRequired,
                loadInvocationRequired,
                assemblyLoadAllowed,
                constructorInvocationAllowed,
                loadInvocationAllowed,
                activationAllowed,
                assemblyLoadBlocked,
                constructorInvocationBlocked,
                loadInvocationBlocked,
                staticConstructorFound,
                moduleInitializerFound,
                moduleInitializerCount,
                assemblyLoadBlockReasonCode,
                constructorInvocationBlockReasonCode,
                loadInvocationBlockReasonCode,
                sideEffectRisk,
                status,
                issueCode,
                detail);
        }

        /// <summary>
        /// Maps the base kind to an invocation kind; anything unrecognized reports "unknown".
        /// </summary>
        private static string DetermineInvocationKind(BepInExPluginExecutionPlanSnapshot executionPlan)
        {
            if (executionPlan == null)
            {
                return "unavailable";
            }

            if (string.Equals(executionPlan.PluginBaseKind, "base-plugin", StringComparison.Ordinal))
            {
                return "base-plugin-load";
            }

            if (string.Equals(executionPlan.PluginBaseKind, "base-unity-plugin", StringComparison.Ordinal))
            {
                return "base-unity-plugin-lifecycle";
            }

            return LoadPlanSourceUnknown;
        }

        /// <summary>
        /// Reports the required entrypoint first, then the first ready lifecycle method in
        /// UnityLifecycleMethodNames order, and otherwise the generic "Unity lifecycle" text.
        /// </summary>
        private static string DetermineInvocationEntrypoint(BepInExPluginExecutionPlanSnapshot executionPlan)
        {
            if (executionPlan == null)
            {
                return "";
            }

            if (!string.IsNullOrWhiteSpace(executionPlan.RequiredEntrypointMethodName))
            {
                return executionPlan.RequiredEntrypointMethodName;
            }

            var readyMethod = executionPlan.LifecycleMethods.FirstOrDefault(method => method != null && method.Ready);
            return readyMethod != null ? readyMethod.MethodName : "Unity lifecycle";
        }

        /// <summary>
        /// Always returns three stages in run order (load, create, invoke), each opened only by its
        /// required flag and the shared preflight result.
        /// </summary>
        private static IReadOnlyList<BepInExPluginInvocationPipelineStageSnapshot> CreateInvocationPipelineStages(
            string pluginTypeName,
            string invocationKind,
            string entrypointMethodName,
            bool preflightReady,
            bool assemblyLoadRequired,
            bool instanceCreationRequired,
            bool methodInvocationRequired,
            string isolationBoundary)
        {
            return new[]
            {
                CreateInvocationPipelineStage(
                    1,
                    "Assembly Load",
                    "assembly-load",
                    assemblyLoadRequired,
                    preflightReady,
                    isolationBoundary,
                    "Load the candidate plugin assembly with Assembly.LoadFrom into the default load context."),
                CreateInvocationPipelineStage(
                    2,
                    "Instance Create",
                    "instance-create",
                    instanceCreationRequired,
                    preflightReady,
                    isolationBoundary,
                    "Create the BepInEx plugin instance for " + (string.IsNullOrWhiteSpace(pluginTypeName) ? "the resolved plugin type" : pluginTypeName) + "."),
                CreateInvocationPipelineStage(
                    3,
                    "Entrypoint Invoke",
                    string.IsNullOrWhiteSpace(invocationKind) ? "entrypoint-invoke" : invocationKind,
                    methodInvocationRequired,
                    preflightReady,
                    isolationBoundary,
                    "Invoke " + (string.IsNullOrWhiteSpace(entrypointMethodName) ? "the resolved plugin entrypoint" : entrypointMethodName) + " from the Dortelio BepInEx host.")
            };
        }

        /// <summary>
        /// A stage is open only when it is required and preflight is ready. Stages that are not
        /// required report INFO, and waiting stages prefix their action detail.
        /// </summary>
        private static BepInExPluginInvocationPipelineStageSnapshot CreateInvocationPipelineStage(
            int sequenceNumber,
            string stageName,
            string stageKind,
            bool required,
            bool preflightReady,
            string isolationBoundary,
            string actionDetail)
        {
            var gateOpen = required && preflightReady;
            var status = "CHECK";
            var issueCode = "invocation-stage-preflight-not-ready";
            var detail = (actionDetail ?? "").Trim();

            if (!required)
            {
                status = "INFO";
                issueCode = "not-required";
                detail = stageName + " is not required for this BepInEx compatibility candidate.";
            }
            else if (gateOpen)
            {
                status = "READY";
                issueCode = "";
                detail = stageName + " runs in the Dortelio BepInEx host. " + detail;
            }
            else if (string.IsNullOrWhiteSpace(detail))
            {
                detail = stageName + " is waiting on invocation preflight readiness.";
            }
            else
            {
                detail = stageName + " is waiting on invocation preflight readiness. " + detail;
            }

            return new BepInExPluginInvocationPipelineStageSnapshot(
                sequenceNumber,
                stageName,
                stageKind,
                required,
                gateOpen,
                false,
                false,
                isolationBoundary,
                status,
                issueCode,
                detail);
        }

        /// <summary>
        /// A null plan counts as rejected and sets placeholder last-plan fields, but it is not
        /// added to the history.
        /// </summary>
        private static void RecordLoadPlan(BepInExPluginCompatibilityPlanSnapshot plan)
        {
            lock (SyncRoot)
            {
                _loadPlanRequestCount++;
                if (plan != null && plan.Accepted)
                {
                    _acceptedLoadPlanCount++;
                }
                else
                {
                    _rejectedLoadPlanCount++;
                }

                _lastLoadPlanPluginId = plan == null ? "" : plan.PluginId;
                _lastLoadPlanStatus = plan == null ? "CHECK" : plan.Status;
                _lastLoadPlanDetail = plan == null ? "BepInEx plugin compatibility load plan was null." : plan.Detail;
                _lastLoadPlanReason = plan == null ? "null-plan" : plan.ReasonCode;
                if (plan != null)
                {
                    RecordedLoadPlans.Add(plan);
                    while (RecordedLoadPlans.Count > MaxLoadPlanCount)
                    {
                        RecordedLoadPlans.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a plan into a diagnostic attempt record without loading anything. The id is the
        /// creation timestamp with colons and dots removed and '+' replaced by '-'.
        /// </summary>
        private static BepInExPluginCompatibilityLoadAttemptSnapshot CreateLoadAttempt(BepInExPluginCompatibilityPlanSnapshot plan)
        {
            var createdUtc = DateTimeOffset.UtcNow.ToString("O");
            var attemptId = "bepinex-attempt-" + createdUtc.Replace(":", "").Replace(".", "").Replace("+", "-");
            var status = "CHECK";
            var reasonCode = "invalid-plan";
            var detail = "BepInEx plugin compatibility load attempt could not be planned.";
            var attemptAccepted = false;
            var loadGateOpen = false;
            var loadGateBlocked = true;

            // Rejected and null plans keep the blocked gate. Only an accepted plan becomes
            // DEFERRED.
            if (plan == null)
            {
                detail = "BepInEx plugin compatibility load attempt was rejected because the load plan was null.";
            }
            else if (!plan.Accepted)
            {
                reasonCode = string.IsNullOrWhiteSpace(plan.ReasonCode) ? "plan-rejected" : plan.ReasonCode;
                detail = "BepInEx plugin compatibility load attempt was rejected before execution: " + plan.Detail;
            }
            else
            {
                attemptAccepted = true;
                loadGateOpen = plan.LoadGateOpen;
                loadGateBlocked = !loadGateOpen;
                status = "DEFERRED";
                // Both branches leave loadGateBlocked true, so RecordLoadAttempt adds every
                // attempt to the blocked count.
                if (!plan.CanLoadNow || !plan.LoadGateOpen)
                {
                    reasonCode = "load-gate-blocked";
                    detail = "Dortelio recorded a BepInEx load attempt, but the candidate is not eligible for the BepInEx host and no plugin code was invoked.";
                }
                else
                {
                    reasonCode = "host-owned-load";
                    detail = "Dortelio recorded a diagnostic BepInEx load attempt without loading the plugin. BepInExPluginHost loads eligible plugins with Assembly.LoadFrom into the default load context, at startup or through IL2CPPChainloader.LoadPlugins.";
                    loadGateBlocked = true;
                }
            }

            // Stage attempts mirror the plan's preflight stages, and none of them executes
            // anything.
            var stageAttempts = CreateInvocationStageAttempts(plan);
            return new BepInExPluginCompatibilityLoadAttemptSnapshot(
                attemptId,
                plan == null ? "" : plan.PluginId,
                plan == null ? 0 : plan.SequenceNumber,
                plan == null ? LoadPlanSourceUnknown : plan.PlanSource,
                plan != null && plan.ValidationOnly,
                plan != null && plan.Accepted,
                attemptAccepted,
                RuntimePluginLoadingEnabled,
                loadGateOpen,
                loadGateBlocked,
                false,
                false,
                true,
                status,
                reasonCode,
                detail,
                plan?.InvocationPreflight,
                stageAttempts,
                plan,
                plan?.Candidate,
                createdUtc);
        }

        /// <summary>
        /// Returns an empty list when there is no plan, no preflight or no stages; null stages are
        /// skipped.
        /// </summary>
        private static IReadOnlyList<BepInExPluginInvocationStageAttemptSnapshot> CreateInvocationStageAttempts(
            BepInExPluginCompatibilityPlanSnapshot plan)
        {
            if (plan == null || plan.InvocationPreflight == null || plan.InvocationPreflight.InvocationPipelineStageCount == 0)
            {
                return Array.Empty<BepInExPluginInvocationStageAttemptSnapshot>();
            }

            var results = new List<BepInExPluginInvocationStageAttemptSnapshot>();
            foreach (var stage in plan.InvocationPreflight.InvocationPipelineStages)
            {
                if (stage != null)
                {
                    results.Add(CreateInvocationStageAttempt(plan, stage));
                }
            }

            return results;
        }

        /// <summary>
        /// A stage is recorded only when the plan was accepted and the stage is required. It shows
        /// READY only when the preflight also opened it.
        /// </summary>
        private static BepInExPluginInvocationStageAttemptSnapshot CreateInvocationStageAttempt(
            BepInExPluginCompatibilityPlanSnapshot plan,
            BepInExPluginInvocationPipelineStageSnapshot stage)
        {
            var recorded = plan != null && plan.Accepted && stage.Required;
            var gateOpen = recorded && stage.GateOpen;
            var status = "CHECK";
            var issueCode = "invocation-stage-attempt-not-ready";
            var detail = stage.StageName + " stage attempt is not ready.";

            if (!stage.Required)
            {
                status = "INFO";
                issueCode = "not-required";
                detail = stage.StageName + " stage attempt was not recorded because the stage is not required.";
            }
            else if (!recorded)
            {
                status = "CHECK";
                issueCode = "plan-not-accepted";
                detail = stage.StageName + " stage attempt was not recorded because the compatibility plan was not accepted.";
            }
            else if (gateOpen)
            {
                status = "READY";
                issueCode = "";
                detail = stage.StageName + " stage is run by the BepInEx host, not by this diagnostic attempt.";
            }

            return new BepInExPluginInvocationStageAttemptSnapshot(
                stage.SequenceNumber,
                stage.StageName,
                stage.StageKind,
                stage.Required,
                recorded,
                false,
                false,
                gateOpen,
                false,
                true,
                stage.IsolationBoundary,
                status,
                issueCode,
                detail);
        }

        /// <summary>
        /// A null attempt counts as rejected and is not added to the history. Blocked is counted
        /// independently of accepted and rejected.
        /// </summary>
        private static void RecordLoadAttempt(BepInExPluginCompatibilityLoadAttemptSnapshot attempt)
        {
            lock (SyncRoot)
            {
                _loadAttemptRequestCount++;
                if (attempt != null && attempt.AttemptAccepted)
                {
                    _acceptedLoadAttemptCount++;
                }
                else
                {
                    _rejectedLoadAttemptCount++;
                }

                if (attempt != null && attempt.LoadGateBlocked)
                {
                    _blockedLoadAttemptCount++;
                }

                _lastLoadAttemptPluginId = attempt == null ? "" : attempt.PluginId;
                _lastLoadAttemptStatus = attempt == null ? "CHECK" : attempt.Status;
                _lastLoadAttemptDetail = attempt == null ? "BepInEx plugin compatibility load attempt was null." : attempt.Detail;
                _lastLoadAttemptReason = attempt == null ? "null-attempt" : attempt.ReasonCode;
                if (attempt != null)
                {
                    RecordedLoadAttempts.Add(attempt);
                    while (RecordedLoadAttempts.Count > MaxLoadAttemptCount)
                    {
                        RecordedLoadAttempts.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// An exact ordinal CandidateId match wins first. Otherwise a case-insensitive match on any
        /// identifying field is accepted only when exactly one candidate matches. Two plugin types
        /// in one assembly share an assembly name, so naming that assembly is ambiguous and only a
        /// CandidateId selects one.
        /// </summary>
        private static BepInExPluginCompatibilityCandidateSnapshot FindCandidate(
            BepInExPluginCompatibilitySnapshot snapshot,
            string id,
            out bool ambiguous)
        {
            ambiguous = false;
            if (snapshot == null || string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            var normalized = NormalizeId(id);
            var exactMatch = snapshot.Candidates.FirstOrDefault(candidate =>
                candidate != null && string.Equals(candidate.CandidateId, normalized, StringComparison.Ordinal));
            if (exactMatch != null)
            {
                return exactMatch;
            }

            // Take(2) is enough to tell a unique match from an ambiguous one. A candidate matching
            // on several fields still counts once, and one fixed display name is also mapped to
            // one fixed plugin guid.
            var matches = snapshot.Candidates
                .Where(candidate => candidate != null
                    && (string.Equals(candidate.ModId, normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.DisplayName, normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.AssemblyName, normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileNameWithoutExtension(candidate.AssemblyPath), normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.PluginGuid, normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.PluginName, normalized, StringComparison.OrdinalIgnoreCase)
                        || (string.Equals(normalized, "Dortelio Endnight Loader Core", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(candidate.PluginGuid, "com.openacai.sotf.endnightloader", StringComparison.OrdinalIgnoreCase))
                        || string.Equals(candidate.AssemblyPath, normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.PluginTypeName, normalized, StringComparison.Ordinal)))
                .Take(2)
                .ToArray();
            ambiguous = matches.Length > 1;
            return matches.Length == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Per-method facts read from metadata; negative parameter counts are clamped to 0.
        /// </summary>
        private sealed class BepInExPluginMethodMetadata
        {
            internal BepInExPluginMethodMetadata(
                string methodName,
                bool isStatic,
                bool isPublic,
                int parameterCount)
            {
                MethodName = methodName ?? "";
                IsStatic = isStatic;
                IsPublic = isPublic;
                ParameterCount = Math.Max(0, parameterCount);
            }

            internal string MethodName { get; }

            internal bool IsStatic { get; }

            internal bool IsPublic { get; }

            internal int ParameterCount { get; }
        }

        /// <summary>
        /// Immutable result of a base-chain walk. Missing leaves Found false and depth 0, and nulls
        /// become empty strings.
        /// </summary>
        private sealed class BepInExBaseChainMetadata
        {
            private BepInExBaseChainMetadata(
                bool found,
                string matchTypeName,
                int matchDepth,
                bool externalAssemblyResolved,
                string externalAssemblyName,
                string externalAssemblyPath,
                string externalAssemblySource,
                string detail)
            {
                Found = found;
                MatchTypeName = matchTypeName ?? "";
                MatchDepth = Math.Max(0, matchDepth);
                ExternalAssemblyResolved = externalAssemblyResolved;
                ExternalAssemblyName = externalAssemblyName ?? "";
                ExternalAssemblyPath = externalAssemblyPath ?? "";
                ExternalAssemblySource = externalAssemblySource ?? "";
                Detail = detail ?? "";
            }

            internal bool Found { get; }

            internal string MatchTypeName { get; }

            internal int MatchDepth { get; }

            internal bool ExternalAssemblyResolved { get; }

            internal string ExternalAssemblyName { get; }

            internal string ExternalAssemblyPath { get; }

            internal string ExternalAssemblySource { get; }

            internal string Detail { get; }

            /// <summary>
            /// Keeps the match and depth but replaces all external-assembly fields and the detail.
            /// Callers therefore overwrite any stamp from a deeper hop.
            /// </summary>
            internal BepInExBaseChainMetadata WithExternalAssembly(
                string assemblyName,
                string assemblyPath,
                string assemblySource,
                string detail)
            {
                return new BepInExBaseChainMetadata(
                    Found,
                    MatchTypeName,
                    MatchDepth,
                    true,
                    assemblyName,
                    assemblyPath,
                    assemblySource,
                    detail);
            }

            internal static BepInExBaseChainMetadata CreateFound(
                string matchTypeName,
                int matchDepth,
                string detail)
            {
                return new BepInExBaseChainMetadata(
                    true,
                    matchTypeName,
                    matchDepth,
                    false,
                    "",
                    "",
                    "",
                    detail);
            }

            internal static BepInExBaseChainMetadata Missing(string detail)
            {
                return new BepInExBaseChainMetadata(false, "", 0, false, "", "", "", detail);
            }
        }

        /// <summary>
        /// Results of one metadata read. Reference counts are computed from the stored list, so
        /// references past MaxAssemblyReferenceCount never count, and ExecutionPlan is never null.
        /// </summary>
        private sealed class BepInExPluginAssemblyMetadata
        {
            internal BepInExPluginAssemblyMetadata(
                bool readable,
                string issueCode,
                string detail,
                string assemblyName,
                string assemblyVersion,
                IReadOnlyList<BepInExPluginAssemblyReferenceSnapshot> assemblyReferences,
                int pluginAttributeCount,
                string pluginGuid,
                string pluginName,
                string pluginVersion,
                string pluginTypeName,
                BepInExPluginExecutionPlanSnapshot executionPlan)
            {
                Readable = readable;
                IssueCode = issueCode ?? "";
                Detail = detail ?? "";
                AssemblyName = assemblyName ?? "";
                AssemblyVersion = assemblyVersion ?? "";
                AssemblyReferences = assemblyReferences ?? Array.Empty<BepInExPluginAssemblyReferenceSnapshot>();
                AssemblyReferenceCount = AssemblyReferences.Count;
                ResolvedAssemblyReferenceCount = AssemblyReferences.Count(reference => reference.Resolved);
                UnresolvedAssemblyReferenceCount = AssemblyReferences.Count(reference => !reference.Resolved);
                PluginAttributeCount = Math.Max(0, pluginAttributeCount);
                PluginGuid = pluginGuid ?? "";
                PluginName = pluginName ?? "";
                PluginVersion = pluginVersion ?? "";
                PluginTypeName = pluginTypeName ?? "";
                // A null plan is replaced by an unavailable one, so callers can read ExecutionPlan
                // fields without null checks.
                ExecutionPlan = executionPlan ?? BepInExPluginExecutionPlanSnapshot.CreateUnavailable(
                    pluginTypeName,
                    "execution-plan-unavailable",
                    "BepInEx plugin execution plan metadata was not available.");
            }

            internal bool Readable { get; }

            internal string IssueCode { get; }

            internal string Detail { get; }

            internal string AssemblyName { get; }

            internal string AssemblyVersion { get; }

            internal IReadOnlyList<BepInExPluginAssemblyReferenceSnapshot> AssemblyReferences { get; }

            internal int AssemblyReferenceCount { get; }

            internal int ResolvedAssemblyReferenceCount { get; }

            internal int UnresolvedAssemblyReferenceCount { get; }

            internal int PluginAttributeCount { get; }

            internal string PluginGuid { get; }

            internal string PluginName { get; }

            internal string PluginVersion { get; }

            internal string PluginTypeName { get; }

            internal BepInExPluginExecutionPlanSnapshot ExecutionPlan { get; }

            /// <summary>
            /// Unreadable metadata has zero counts and an unavailable plan that carries the same
            /// issue code and detail.
            /// </summary>
            internal static BepInExPluginAssemblyMetadata Missing(string issueCode, string detail)
            {
                return new BepInExPluginAssemblyMetadata(false, issueCode, detail, "", "", Array.Empty<BepInExPluginAssemblyReferenceSnapshot>(), 0, "", "", "", "", BepInExPluginExecutionPlanSnapshot.CreateUnavailable("", issueCode, detail));
            }
        }

        /// <summary>
        /// Thin adapter registered by Initialize. Every call forwards to the static methods, so its
        /// content reflects the shared state.
        /// </summary>
        private sealed class Provider : IMenuContentProvider, IMenuProvider, ICommandProvider
        {
            public string Id => "openacai.menu.runtime.bepInExPluginCompatibility";

            public string DisplayName => "Dortelio BepInEx Gate";

            public string Kind => "status";

            public int Priority => 705;

            public string Source => "Dortelio Loader";

            public string Description => "Show Dortelio-owned BepInEx plugin compatibility metadata gate state.";

            public bool RequiresAuthorization => false;

            public bool Enabled => true;

            public MenuContentSnapshot CreateContent()
            {
                return BepInExPluginCompatibility.CreateContent();
            }

            public IReadOnlyList<CommandSnapshot> GetCommands()
            {
                return BepInExPluginCompatibility.CreateCommands();
            }

            public bool TryInvokeCommand(string commandId, out CommandResultSnapshot result)
            {
                return BepInExPluginCompatibility.TryInvokeCommand(commandId, out result);
            }
        }

        /// <summary>
        /// Offers one informational command that shows the last attempt's detail and status.
        /// </summary>
        private static IReadOnlyList<CommandSnapshot> CreateCommands()
        {
            var snapshot = State;
            return new[]
            {
                new CommandSnapshot("lastLoadAttempt", "Last Load Attempt", snapshot.LastLoadAttemptDetail, snapshot.LastLoadAttemptStatus, false, false)
            };
        }

        /// <summary>
        /// No command runs here: blank ids and every other id, including lastLoadAttempt, return a
        /// failure result and false.
        /// </summary>
        private static bool TryInvokeCommand(string commandId, out CommandResultSnapshot result)
        {
            result = string.IsNullOrWhiteSpace(commandId)
                ? CommandResultSnapshot.Failure("Command id is required.")
                : CommandResultSnapshot.Failure("Unknown BepInEx compatibility command: " + commandId + ".");
            return false;
        }

        /// <summary>
        /// Each render calls Refresh, so opening the menu rescans directories, re-reads metadata
        /// and can record automatic plans.
        /// </summary>
        private static MenuContentSnapshot CreateContent()
        {
            var snapshot = Refresh();
            return new MenuContentSnapshot(
                "Dortelio BepInEx Gate",
                "Dortelio-owned metadata gate for legacy BepInEx plugin compatibility.",
                new[]
                {
                    CreateGateSection(snapshot),
                    CreateParserHarnessSection(snapshot),
                    CreateCandidateSection(snapshot),
                    CreatePlanSection(snapshot)
                });
        }

        /// <summary>
        /// Builds the summary rows from the snapshot. Activation policies are collected from both
        /// plans and attempts, and an attempt carries its plan's preflight, so one AttemptLoad can
        /// contribute the same policy twice while both records remain.
        /// </summary>
        private static MenuSectionSnapshot CreateGateSection(BepInExPluginCompatibilitySnapshot snapshot)
        {
            var validationProbeCount = snapshot.Candidates.Count(candidate => candidate != null && candidate.ValidationProbe);
            var invocationReadyPlanCount = snapshot.LoadPlans.Count(plan => plan != null && plan.InvocationPreflight != null && plan.InvocationPreflight.PreflightReady);
            var activationPolicyHeldPlanCount = snapshot.LoadPlans.Sum(plan => plan == null || plan.InvocationPreflight == null ? 0 : plan.InvocationPreflight.RequiredInvocationPipelineStageCount);
            var activationPolicyOpenPlanCount = snapshot.LoadPlans.Sum(plan => plan == null || plan.InvocationPreflight == null ? 0 : plan.InvocationPreflight.OpenInvocationPipelineStageCount);
            var activationPolicies = snapshot.LoadPlans
                .Select((BepInExPluginCompatibilityPlanSnapshot plan) => plan == null || plan.InvocationPreflight == null ? null : plan.InvocationPreflight.ActivationPolicy)
                .Concat(snapshot.LoadAttempts.Select(attempt => attempt == null || attempt.InvocationPreflight == null ? null : attempt.InvocationPreflight.ActivationPolicy))
                .Where(policy => policy != null && policy.Available)
                .ToArray();
            var activationPolicyCount = activationPolicies.Length;
            var assemblyBlockedPolicyCount = activationPolicies.Count(policy => policy != null && policy.AssemblyLoadBlocked);
            var constructorBlockedPolicyCount = activationPolicies.Count(policy => policy != null && policy.ConstructorInvocationBlocked);
            var loadInvocationBlockedPolicyCount = activationPolicies.Count(policy => policy != null && policy.LoadInvocationBlocked);
            var activationPolicyBlockedCount = activationPolicies.Count(policy => policy != null && (policy.AssemblyLoadBlocked || policy.ConstructorInvocationBlocked || policy.LoadInvocationBlocked));
            var activationPolicyIssueCount = activationPolicies.Count(policy => policy != null && policy.Issue);
            var firstActivationPolicy = activationPolicies.FirstOrDefault(policy => policy != null && (policy.AssemblyLoadBlocked || policy.ConstructorInvocationBlocked || policy.LoadInvocationBlocked));
            // The reported reason is taken from the first blocked policy, checking assembly load,
            // then constructor, then Load() reasons in that order.
            var activationPolicyReasonCode = firstActivationPolicy == null
                ? "none"
                : firstActivationPolicy.AssemblyLoadBlocked && !string.IsNullOrWhiteSpace(firstActivationPolicy.AssemblyLoadBlockReasonCode)
                    ? firstActivationPolicy.AssemblyLoadBlockReasonCode
                    : firstActivationPolicy.ConstructorInvocationBlocked && !string.IsNullOrWhiteSpace(firstActivationPolicy.ConstructorInvocationBlockReasonCode)
                        ? firstActivationPolicy.ConstructorInvocationBlockReasonCode
                        : firstActivationPolicy.LoadInvocationBlocked && !string.IsNullOrWhiteSpace(firstActivationPolicy.LoadInvocationBlockReasonCode)
                            ? firstActivationPolicy.LoadInvocationBlockReasonCode
                            : "activation-policy-blocked";
            // INFO with no policies, CHECK if any policy has an issue, READY if none is blocked,
            // otherwise DEFERRED.
            var activationPolicyStatus = activationPolicyCount == 0
                ? "INFO"
                : activationPolicyIssueCount > 0
                    ? "CHECK"
                    : activationPolicyBlockedCount == 0
                        ? "READY"
                        : "DEFERRED";
            var invocationStageAttemptCount = snapshot.LoadAttempts.Sum(attempt => attempt == null ? 0 : attempt.InvocationStageAttemptCount);
            var recordedInvocationStageAttemptCount = snapshot.LoadAttempts.Sum(attempt => attempt == null ? 0 : attempt.RecordedInvocationStageAttemptCount);
            // Static constructors are counted per candidate, so two plugin types with static
            // constructors count as two.
            var staticConstructorPlanCount = snapshot.Candidates.Count(candidate =>
                candidate != null
                && candidate.ExecutionPlan != null
                && candidate.ExecutionPlan.StaticConstructorFound);
            // Module initializers are grouped by assembly path and the group maximum is taken, so
            // an assembly with two plugin types counts its initializers once.
            var moduleInitializerPlanCount = snapshot.Candidates
                .Where(candidate => candidate != null)
                .GroupBy(candidate => candidate.AssemblyPath, StringComparer.OrdinalIgnoreCase)
                .Sum(group => group.Max(candidate => candidate.ExecutionPlan?.ModuleInitializerCount ?? 0));
            var parserModuleInitializerCount = snapshot.ParserHarnesses.Sum(harness => harness == null || harness.ExecutionPlan == null ? 0 : harness.ExecutionPlan.ModuleInitializerCount);
            return new MenuSectionSnapshot(
                "BepInEx Compatibility Gate",
                new[]
                {
                    Row("Service", snapshot.ServiceKey, snapshot.Status, "Dortelio-owned BepInEx plugin compatibility snapshot."),
                    Row("Plugin Root", ShortPath(snapshot.PluginRoot), snapshot.PluginRootExists ? "READY" : "INFO", snapshot.PluginRoot),
                    Row("Scanning", snapshot.ScanningEnabled ? "Enabled" : "Disabled", snapshot.ScanningEnabled ? "READY" : "CHECK", "Dortelio scans BepInEx plugin assemblies as metadata only."),
                    Row("Runtime Plugin Loading", snapshot.RuntimePluginLoadingEnabled ? "Enabled" : "Disabled", snapshot.RuntimePluginLoadingEnabled ? "READY" : "INFO", "BepInExPluginHost loads eligible IL2CPP BasePlugin candidates with Assembly.LoadFrom into the default load context."),
                    Row("Candidates", snapshot.CandidateCount.ToString(), snapshot.CompatibilityIssueCount == 0 ? "READY" : "CHECK", snapshot.CompatibilityReadyCount + " metadata-ready; " + snapshot.CompatibilityIssueCount + " compatibility issue(s)."),
                    Row("BepInPlugin Metadata", snapshot.PluginAttributeCount.ToString(), snapshot.CompatibilityIssueCount == 0 ? "READY" : "CHECK", snapshot.MetadataReadCount + " assembly metadata read, " + snapshot.MetadataIssueCount + " metadata issue(s)."),
                    Row("Candidate References", snapshot.ResolvedAssemblyReferenceCount + "/" + snapshot.AssemblyReferenceCount, snapshot.UnresolvedAssemblyReferenceCount == 0 ? "READY" : "CHECK", snapshot.UnresolvedAssemblyReferenceCount + " unresolved BepInEx plugin candidate assembly reference(s)." + FirstUnresolvedDetail(snapshot.FirstUnresolvedCandidateAssemblyReference)),
                    Row("Candidate Execution Plans", snapshot.ExecutionPlanReadyCount + "/" + snapshot.ExecutionPlanCount, snapshot.ExecutionPlanIssueCount == 0 && snapshot.LifecycleMethodIssueCount == 0 ? "READY" : "CHECK", snapshot.ExecutionPlanIssueCount + " execution plan issue(s); lifecycle/entrypoint methods " + snapshot.LifecycleMethodReadyCount + "/" + snapshot.LifecycleMethodCount + "." + FirstExecutionPlanIssueDetail(snapshot.FirstExecutionPlanIssue, snapshot.FirstLifecycleMethodIssue)),
                    Row("Activation Side Effects", staticConstructorPlanCount + " cctor / " + moduleInitializerPlanCount + " init", moduleInitializerPlanCount == 0 && parserModuleInitializerCount == 0 ? "READY" : "CHECK", "Metadata-only side-effect preflight found " + staticConstructorPlanCount + " candidate static constructor(s), " + moduleInitializerPlanCount + " candidate module initializer(s), and " + parserModuleInitializerCount + " parser-harness module initializer(s)."),
                    Row("Parser Harness", snapshot.ParserHarnessCount.ToString(), snapshot.ParserHarnessIssueCount == 0 ? snapshot.PositiveMetadataParserVerified ? "READY" : "INFO" : "CHECK", snapshot.ParserHarnessReadyCount + " positive parser proof(s), " + snapshot.ParserHarnessIssueCount + " issue(s), " + snapshot.ParserHarnessUnsafeLocationCount + " unsafe location(s)."),
                    Row("Harness References", snapshot.ParserHarnessResolvedAssemblyReferenceCount + "/" + snapshot.ParserHarnessAssemblyReferenceCount, snapshot.ParserHarnessUnresolvedAssemblyReferenceCount == 0 ? "READY" : "CHECK", snapshot.ParserHarnessUnresolvedAssemblyReferenceCount + " unresolved parser harness assembly reference(s)." + FirstUnresolvedDetail(snapshot.FirstUnresolvedParserHarnessAssemblyReference)),
                    Row("Harness Execution Plans", snapshot.ParserHarnessExecutionPlanReadyCount + "/" + snapshot.ParserHarnessExecutionPlanCount, snapshot.ParserHarnessExecutionPlanIssueCount == 0 && snapshot.ParserHarnessLifecycleMethodIssueCount == 0 ? "READY" : "CHECK", snapshot.ParserHarnessExecutionPlanIssueCount + " parser harness execution plan issue(s); lifecycle/entrypoint methods " + snapshot.ParserHarnessLifecycleMethodReadyCount + "/" + snapshot.ParserHarnessLifecycleMethodCount + "." + FirstExecutionPlanIssueDetail(snapshot.FirstParserHarnessExecutionPlanIssue, snapshot.FirstParserHarnessLifecycleMethodIssue)),
                    Row("Validation Candidates", validationProbeCount.ToString(), "INFO", "Dortelio candidate probes are read only from Dortelio validation roots and are not mod inventory entries."),
                    Row("Invocation Preflight", invocationReadyPlanCount + "/" + snapshot.LoadPlanCount, "INFO", invocationReadyPlanCount + " load plan(s) describe a candidate the BepInEx host can load, create and invoke."),
                    Row("Activation Policy", activationPolicyBlockedCount + "/" + activationPolicyCount, activationPolicyStatus, "Dortelio activation policy flags assembly load " + assemblyBlockedPolicyCount + ", constructors " + constructorBlockedPolicyCount + ", and Load() calls " + loadInvocationBlockedPolicyCount + "; first reason " + activationPolicyReasonCode + ". The BepInEx host does not consult this policy."),
                    Row("Invocation Pipeline", activationPolicyOpenPlanCount + "/" + activationPolicyHeldPlanCount, "INFO", activationPolicyOpenPlanCount + " required stage(s) are open: Assembly.LoadFrom, instance creation and entrypoint invocation all run in the BepInEx host."),
                    Row("Stage Attempts", recordedInvocationStageAttemptCount + "/" + invocationStageAttemptCount, "INFO", recordedInvocationStageAttemptCount + " stage(s) recorded by diagnostic load attempts; attempts never run them."),
                    Row("Load Gate", snapshot.LoadGateOpenCount + " open", "READY", snapshot.LoadGateOpenCount + " candidate(s) passed the load gate; the host skips validation probes."),
                    Row("Load Attempts", snapshot.LoadAttemptRequestCount + " requested", snapshot.BlockedLoadAttemptCount == 0 ? "READY" : "INFO", snapshot.AcceptedLoadAttemptCount + " accepted, " + snapshot.RejectedLoadAttemptCount + " rejected. Load attempts are diagnostic and never load plugin code."),
                    Row("Dortelio Loads", snapshot.PluginLoadedByOpenAcaiCount.ToString(), "READY", "Candidates loaded by BepInExPluginHost in this session."),
                    Row("Libraries Excluded", snapshot.LibraryExcludedCount.ToString(), "READY", "Libraries stay in their own section and never appear as BepInEx plugin compatibility candidates."),
                    Row("Dortelio Native Excluded", snapshot.OpenAcaiNativeExcludedCount.ToString(), "READY", "Dortelio-native mods remain in the native mod host path."),
                    Row("RedLoader Excluded", snapshot.RedLoaderCompatibilityExcludedCount.ToString(), "READY", "Legacy RedLoader mods remain in the RedLoader compatibility path.")
                });
        }

        /// <summary>
        /// Lists at most the first 10 harnesses in path order after the summary rows; an empty set
        /// adds a placeholder row.
        /// </summary>
        private static MenuSectionSnapshot CreateParserHarnessSection(BepInExPluginCompatibilitySnapshot snapshot)
        {
            var rows = new List<MenuRowSnapshot>
            {
                Row("Harness Root", ShortPath(snapshot.ParserHarnessRoot), snapshot.ParserHarnessRootExists ? "READY" : "INFO", snapshot.ParserHarnessRoot),
                Row("Positive Parser Proof", snapshot.PositiveMetadataParserVerified ? "Verified" : "Not present", snapshot.ParserHarnessIssueCount == 0 ? snapshot.PositiveMetadataParserVerified ? "READY" : "INFO" : "CHECK", "Valid BepInPlugin metadata can be proven from harness DLLs outside BepInEx/plugins."),
                Row("Harness Assemblies", snapshot.ParserHarnessCount.ToString(), snapshot.ParserHarnessIssueCount == 0 ? "READY" : "CHECK", snapshot.ParserHarnessReadyCount + " ready, " + snapshot.ParserHarnessIssueCount + " issue(s), " + snapshot.ParserHarnessAttributeCount + " BepInPlugin attribute(s)."),
                Row("Harness References", snapshot.ParserHarnessResolvedAssemblyReferenceCount + "/" + snapshot.ParserHarnessAssemblyReferenceCount, snapshot.ParserHarnessUnresolvedAssemblyReferenceCount == 0 ? "READY" : "CHECK", snapshot.ParserHarnessUnresolvedAssemblyReferenceCount + " unresolved parser harness assembly reference(s)." + FirstUnresolvedDetail(snapshot.FirstUnresolvedParserHarnessAssemblyReference)),
                Row("Harness Execution Plans", snapshot.ParserHarnessExecutionPlanReadyCount + "/" + snapshot.ParserHarnessExecutionPlanCount, snapshot.ParserHarnessExecutionPlanIssueCount == 0 && snapshot.ParserHarnessLifecycleMethodIssueCount == 0 ? "READY" : "CHECK", snapshot.ParserHarnessLifecycleMethodReadyCount + "/" + snapshot.ParserHarnessLifecycleMethodCount + " lifecycle/entrypoint method(s) ready." + FirstExecutionPlanIssueDetail(snapshot.FirstParserHarnessExecutionPlanIssue, snapshot.FirstParserHarnessLifecycleMethodIssue))
            };

            foreach (var harness in snapshot.ParserHarnesses.Take(10))
            {
                rows.Add(Row(
                    string.IsNullOrWhiteSpace(harness.PluginName) ? harness.HarnessId : harness.PluginName,
                    string.IsNullOrWhiteSpace(harness.PluginGuid) ? harness.AssemblyName : harness.PluginGuid,
                    harness.Status,
                    harness.Detail + " Type " + (string.IsNullOrWhiteSpace(harness.PluginTypeName) ? LoadPlanSourceUnknown : harness.PluginTypeName) + "; outside plugin root " + harness.LocatedOutsidePluginRoot + "; references " + harness.ResolvedAssemblyReferenceCount + "/" + harness.AssemblyReferenceCount + ";" + ExecutionPlanDetail(harness.ExecutionPlan) + FirstUnresolvedDetail(harness.FirstUnresolvedAssemblyReference)));
            }

            if (snapshot.ParserHarnessCount == 0)
            {
                rows.Add(Row("No Parser Harness", "0", "INFO", "No BepInPlugin parser harness DLLs were discovered under Dortelio/ValidationProbes/BepInExPluginMetadataHarness."));
            }

            return new MenuSectionSnapshot("Parser Harness", rows);
        }

        /// <summary>
        /// Lists at most the first 10 candidates in sequence order. The load-gate label shows open,
        /// then blocked, then closed.
        /// </summary>
        private static MenuSectionSnapshot CreateCandidateSection(BepInExPluginCompatibilitySnapshot snapshot)
        {
            var validationProbeCount = snapshot.Candidates.Count(candidate => candidate != null && candidate.ValidationProbe);
            var rows = new List<MenuRowSnapshot>
            {
                Row("Candidates", snapshot.CandidateCount.ToString(), snapshot.CompatibilityIssueCount == 0 ? "READY" : "CHECK", snapshot.CompatibilityIssueCount + " compatibility issue(s)."),
                Row("Validation Probes", validationProbeCount.ToString(), "INFO", "Validation-probe candidates stay under Dortelio/ValidationProbes/BepInExPluginCandidateHarness and do not appear in the public mod inventory."),
                Row("Candidate References", snapshot.ResolvedAssemblyReferenceCount + "/" + snapshot.AssemblyReferenceCount, snapshot.UnresolvedAssemblyReferenceCount == 0 ? "READY" : "CHECK", snapshot.UnresolvedAssemblyReferenceCount + " unresolved BepInEx plugin candidate assembly reference(s)." + FirstUnresolvedDetail(snapshot.FirstUnresolvedCandidateAssemblyReference)),
                Row("Candidate Execution Plans", snapshot.ExecutionPlanReadyCount + "/" + snapshot.ExecutionPlanCount, snapshot.ExecutionPlanIssueCount == 0 && snapshot.LifecycleMethodIssueCount == 0 ? "READY" : "CHECK", snapshot.LifecycleMethodReadyCount + "/" + snapshot.LifecycleMethodCount + " lifecycle/entrypoint method(s) ready." + FirstExecutionPlanIssueDetail(snapshot.FirstExecutionPlanIssue, snapshot.FirstLifecycleMethodIssue))
            };

            foreach (var candidate in snapshot.Candidates.Take(10))
            {
                rows.Add(Row(
                    string.IsNullOrWhiteSpace(candidate.PluginName) ? candidate.DisplayName : candidate.PluginName,
                    string.IsNullOrWhiteSpace(candidate.PluginGuid) ? candidate.AssemblyName : candidate.PluginGuid,
                    candidate.Status,
                    candidate.Detail + " Candidate " + candidate.CandidateId + "; type " + candidate.PluginTypeName + "; assembly " + candidate.AssemblyPath +
                        "; loaded by Dortelio " + candidate.LoadedByOpenAcai + "; source " + candidate.CandidateSource + "; validation probe " + candidate.ValidationProbe +
                        "; BepInPlugin attributes " + candidate.BepInExPluginAttributeCount + "; assembly metadata " + (candidate.AssemblyMetadataReadable ? "read" : "not read") +
                        "; references " + candidate.ResolvedAssemblyReferenceCount + "/" + candidate.AssemblyReferenceCount + ";" + ExecutionPlanDetail(candidate.ExecutionPlan) + " load gate " + (candidate.LoadGateOpen ? "open" : candidate.LoadGateBlocked ? "blocked" : "closed") + "." + FirstUnresolvedDetail(candidate.FirstUnresolvedAssemblyReference)));
            }

            if (snapshot.CandidateCount == 0)
            {
                rows.Add(Row("No BepInEx Plugins", "0", "INFO", "No legacy BepInEx plugin candidates were discovered outside Dortelio support folders."));
            }

            return new MenuSectionSnapshot("BepInEx Candidates", rows);
        }

        /// <summary>
        /// The first 10 plans and attempts are the oldest still kept, because the histories append
        /// at the end and trim from the front.
        /// </summary>
        private static MenuSectionSnapshot CreatePlanSection(BepInExPluginCompatibilitySnapshot snapshot)
        {
            var rows = new List<MenuRowSnapshot>
            {
                Row("Load Plans", snapshot.LoadPlanRequestCount + " requested", "INFO", snapshot.AcceptedLoadPlanCount + " accepted, " + snapshot.RejectedLoadPlanCount + " rejected."),
                Row("Last Plugin", string.IsNullOrWhiteSpace(snapshot.LastLoadPlanPluginId) ? "none" : snapshot.LastLoadPlanPluginId, "INFO", "Last BepInEx plugin compatibility plan target."),
                Row("Last Plan", snapshot.LastLoadPlanStatus, snapshot.LastLoadPlanStatus, snapshot.LastLoadPlanDetail),
                Row("Last Reason", snapshot.LastLoadPlanReason, snapshot.LastLoadPlanStatus, "Last BepInEx plugin compatibility plan reason code."),
                Row("Load Attempts", snapshot.LoadAttemptRequestCount + " requested", snapshot.BlockedLoadAttemptCount == 0 ? "INFO" : "DEFERRED", snapshot.AcceptedLoadAttemptCount + " accepted, " + snapshot.RejectedLoadAttemptCount + " rejected, " + snapshot.BlockedLoadAttemptCount + " blocked."),
                Row("Last Attempt", snapshot.LastLoadAttemptStatus, snapshot.LastLoadAttemptStatus, snapshot.LastLoadAttemptDetail),
                Row("Last Attempt Reason", snapshot.LastLoadAttemptReason, snapshot.LastLoadAttemptStatus, "Last BepInEx plugin compatibility load-attempt reason code.")
            };

            foreach (var plan in snapshot.LoadPlans.Take(10))
            {
                rows.Add(Row(
                    plan.Candidate?.DisplayName ?? (string.IsNullOrWhiteSpace(plan.PluginId) ? "BepInEx Plugin" : plan.PluginId),
                    plan.ValidationOnly ? "validation-only" : plan.CanLoadNow ? "load-now" : "metadata-only",
                    plan.Status,
                    plan.Detail + " Target " + plan.PluginId + "; type " + plan.Candidate?.PluginTypeName + "; assembly " + plan.Candidate?.AssemblyPath + "; source " + (string.IsNullOrWhiteSpace(plan.PlanSource) ? LoadPlanSourceUnknown : plan.PlanSource) + "; candidate source " + (plan.Candidate == null ? "none" : plan.Candidate.CandidateSource) + "; validation only " + plan.ValidationOnly + "." + InvocationPreflightDetail(plan.InvocationPreflight)));
            }

            foreach (var attempt in snapshot.LoadAttempts.Take(10))
            {
                rows.Add(Row(
                    attempt.Candidate?.DisplayName ?? (string.IsNullOrWhiteSpace(attempt.PluginId) ? "BepInEx Attempt" : attempt.PluginId),
                    attempt.ValidationOnly ? "validation-only" : attempt.PluginInvoked ? "plugin-invoked" : "no-invocation",
                    attempt.Status,
                    attempt.Detail + " Source " + (string.IsNullOrWhiteSpace(attempt.PlanSource) ? LoadPlanSourceUnknown : attempt.PlanSource) + "; candidate source " + (attempt.Candidate == null ? "none" : attempt.Candidate.CandidateSource) + "; validation only " + attempt.ValidationOnly + "; failure isolated " + attempt.FailureIsolated + "; execution started " + attempt.ExecutionStarted + "; stages recorded " + attempt.RecordedInvocationStageAttemptCount + "/" + attempt.InvocationStageAttemptCount + "." + InvocationPreflightDetail(attempt.InvocationPreflight)));
            }

            return new MenuSectionSnapshot("Load Plans", rows);
        }

        /// <summary>
        /// Shows only the last path segment after trimming trailing separators; a blank path shows
        /// "Unavailable".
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

        /// <summary>
        /// Adds text only for a reference that exists and is unresolved; the version and detail
        /// parts are omitted when blank.
        /// </summary>
        private static string FirstUnresolvedDetail(BepInExPluginAssemblyReferenceSnapshot reference)
        {
            if (reference == null || reference.Resolved)
            {
                return "";
            }

            var name = string.IsNullOrWhiteSpace(reference.AssemblyName) ? LoadPlanSourceUnknown : reference.AssemblyName;
            var version = string.IsNullOrWhiteSpace(reference.RequiredVersion) ? "" : " " + reference.RequiredVersion;
            var detail = string.IsNullOrWhiteSpace(reference.Detail) ? "" : ": " + reference.Detail;
            return " First unresolved: " + name + version + detail;
        }

        /// <summary>
        /// Adds text only when the plan has an issue. The method part is appended only when that
        /// method also has an issue.
        /// </summary>
        private static string FirstExecutionPlanIssueDetail(
            BepInExPluginExecutionPlanSnapshot plan,
            BepInExPluginLifecycleMethodSnapshot method)
        {
            if (plan == null || !plan.Issue)
            {
                return "";
            }

            var typeName = string.IsNullOrWhiteSpace(plan.PluginTypeName) ? "unknown type" : plan.PluginTypeName;
            var issueCode = string.IsNullOrWhiteSpace(plan.IssueCode) ? "execution-plan-issue" : plan.IssueCode;
            var issueDetail = string.IsNullOrWhiteSpace(plan.Detail) ? "" : ": " + plan.Detail;
            var methodDetail = method == null || !method.Issue
                ? ""
                : " First method issue: " + (string.IsNullOrWhiteSpace(method.MethodName) ? LoadPlanSourceUnknown : method.MethodName) + " "
                    + (string.IsNullOrWhiteSpace(method.IssueCode) ? "method-issue" : method.IssueCode)
                    + (string.IsNullOrWhiteSpace(method.Detail) ? "" : ": " + method.Detail);
            return " First execution issue: " + typeName + " " + issueCode + issueDetail + methodDetail;
        }

        /// <summary>
        /// Summarizes a plan in one line: base kind, constructor form, lifecycle counts, external
        /// base assembly and side-effect markers. A missing plan type gives the unavailable text.
        /// </summary>
        private static string ExecutionPlanDetail(BepInExPluginExecutionPlanSnapshot plan)
        {
            if (plan == null || !plan.PluginTypeFound)
            {
                return " execution plan unavailable.";
            }

            var baseKind = string.IsNullOrWhiteSpace(plan.PluginBaseKind) ? LoadPlanSourceUnknown : plan.PluginBaseKind;
            var constructor = plan.ParameterlessConstructorFound
                ? plan.PublicParameterlessConstructorFound ? "public parameterless" : "parameterless"
                : "missing parameterless";
            var externalBase = plan.BaseChainExternalAssemblyResolved
                ? "; external base " + (string.IsNullOrWhiteSpace(plan.BaseChainExternalAssemblyName) ? "resolved" : plan.BaseChainExternalAssemblyName)
                    + (string.IsNullOrWhiteSpace(plan.BaseChainExternalAssemblySource) ? "" : " via " + plan.BaseChainExternalAssemblySource)
                : "";
            var moduleInitializers = "; static ctor " + plan.StaticConstructorFound
                + "; module initializers " + plan.ModuleInitializerCount;
            var lifecycle = plan.LifecycleMethodCount == 0
                ? "no lifecycle/entrypoint methods declared"
                : "lifecycle/entrypoint methods " + plan.LifecycleMethodReadyCount + "/" + plan.LifecycleMethodCount;
            return " execution " + plan.Status + " " + baseKind + "; constructor " + constructor + "; "
                + lifecycle + externalBase + moduleInitializers + ".";
        }

        /// <summary>
        /// Uses the entrypoint name when present, otherwise the invocation kind. The gate is
        /// labelled open, then blocked, then closed.
        /// </summary>
        private static string InvocationPreflightDetail(BepInExPluginInvocationPreflightSnapshot preflight)
        {
            if (preflight == null || !preflight.Available)
            {
                return " Invocation preflight unavailable.";
            }

            var entrypoint = string.IsNullOrWhiteSpace(preflight.EntrypointMethodName)
                ? preflight.InvocationKind
                : preflight.EntrypointMethodName;
            return " Invocation preflight " + preflight.Status + " " + preflight.InvocationKind
                + "; entrypoint " + (string.IsNullOrWhiteSpace(entrypoint) ? LoadPlanSourceUnknown : entrypoint)
                + "; assembly load required " + preflight.AssemblyLoadRequired
                + "; instance required " + preflight.InstanceCreationRequired
                + "; method invoke required " + preflight.MethodInvocationRequired
                + "; pipeline blocked " + preflight.BlockedInvocationPipelineStageCount + "/" + preflight.RequiredInvocationPipelineStageCount
                + "; gate " + (preflight.InvocationGateOpen ? "open" : preflight.InvocationGateBlocked ? "blocked" : "closed")
                + "; boundary " + (string.IsNullOrWhiteSpace(preflight.IsolationBoundary) ? LoadPlanSourceUnknown : preflight.IsolationBoundary)
                + ActivationPolicyDetail(preflight.ActivationPolicy) + ".";
        }

        /// <summary>
        /// Each boundary is labelled allowed, blocked or closed, followed by its reason code or
        /// "none", and then the side-effect markers.
        /// </summary>
        private static string ActivationPolicyDetail(BepInExPluginActivationPolicySnapshot policy)
        {
            if (policy == null || !policy.Available)
            {
                return "; activation policy unavailable";
            }

            return "; activation policy " + policy.Status
                + "; assembly " + (policy.AssemblyLoadAllowed ? "allowed" : policy.AssemblyLoadBlocked ? "blocked" : "closed")
                + " " + (string.IsNullOrWhiteSpace(policy.AssemblyLoadBlockReasonCode) ? "none" : policy.AssemblyLoadBlockReasonCode)
                + "; constructor " + (policy.ConstructorInvocationAllowed ? "allowed" : policy.ConstructorInvocationBlocked ? "blocked" : "closed")
                + " " + (string.IsNullOrWhiteSpace(policy.ConstructorInvocationBlockReasonCode) ? "none" : policy.ConstructorInvocationBlockReasonCode)
                + "; Load " + (policy.LoadInvocationAllowed ? "allowed" : policy.LoadInvocationBlocked ? "blocked" : "closed")
                + " " + (string.IsNullOrWhiteSpace(policy.LoadInvocationBlockReasonCode) ? "none" : policy.LoadInvocationBlockReasonCode)
                + "; side effects " + policy.SideEffectRisk
                + " cctor " + policy.StaticConstructorFound
                + " module initializers " + policy.ModuleInitializerCount;
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }
    }
}
