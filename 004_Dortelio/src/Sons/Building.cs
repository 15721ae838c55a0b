using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using global::Sons.Ai.Vail;
using global::Sons.Crafting.Progression;
using global::Sons.Crafting.Structures;
using global::Sons.Environment;
using global::Sons.Gameplay.GameSetup;
using global::Sons.Gui;
using global::Sons.Weapon;
using global::Sons.Items.Core;
using global::Sons.Save;
using global::Sons.TerrainDetail;
using global::Sons.Ids;
using global::Sons.Input;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using RedLoader;
using global::SonsSdk;
using TheForest.Player.Actions;
using TheForest.Utils;
using UnityEngine;
using global::Construction;
using global::UnityGLTF;
using global::Construction.Templates;
using global::SonsSdk.Networking;
using Endnight.Types;
using System.Text.Json;

namespace Dortelio.Sons
{
    public static class Building
    {
        /// <summary>
        /// Passed to Modding.SetService on every Publish, so code reading that service gets the
        /// latest BuildingSnapshot; it is also copied into the snapshot's own ServiceKey field.
        /// </summary>
        public const string ServiceKey = "solmerel.sons.building";
        /// <summary>
        /// Cap of 512, applied separately to RegisteredBlueprints, NativeBlueprints and
        /// NativeBookPages. For RegisteredBlueprints, replacing an existing key still works once
        /// the cap is reached; only new keys are refused.
        /// </summary>
        public const int MaxBlueprintDefinitionCount = 512;
        /// <summary>
        /// Checked against the normalized id, not the raw input, so characters that NormalizeId
        /// drops or collapses do not count; for example "My Tower!" becomes "my-tower", eight
        /// characters.
        /// </summary>
        public const int MaxBlueprintIdLength = 96;
        /// <summary>
        /// Upper bound for any single file listing: caller-supplied limits are clamped to it, and
        /// the combined mod-plus-legacy list is cut to it after sorting.
        /// </summary>
        public const int MaxListedBlueprintFiles = 256;
        /// <summary>
        /// Folder under the loader's user-data directory that holds blueprint content; Refresh
        /// creates it on each file scan.
        /// </summary>
        internal const string SolmeRelBlueprintsDirectoryName = "Blueprints";
        /// <summary>
        /// Subfolder of the blueprints folder, holding one directory per normalized mod id. The
        /// legacy fallback path reuses both names in the opposite order: game root, then Mods, then
        /// Blueprints.
        /// </summary>
        internal const string SolmeRelModBlueprintDirectoryName = "Mods";

        /// <summary>
        /// Guards RegisteredBlueprints, the published _state, the plan counters and the last-plan
        /// fields. The native-side dictionaries below are not covered by it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keyed by BlueprintKey, "normalizedmod:normalizedid". The comparer is case-insensitive on
        /// top of the lowercasing that BlueprintKey already does.
        /// </summary>
        private static readonly Dictionary<string, BlueprintDefinitionSnapshot> RegisteredBlueprints =
            new Dictionary<string, BlueprintDefinitionSnapshot>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same strings PlanKindName returns for the three supported kinds; exposed through
        /// SupportedPlanKinds and copied into every snapshot.
        /// </summary>
        private static readonly IReadOnlyList<string> SupportedPlanKindNames =
            Array.AsReadOnly(new[]
            {
                "blueprint-item",
                "custom-blueprint",
                "blueprint-file"
            });
        /// <summary>
        /// Matched case-insensitively by HasSupportedBlueprintExtension, so "Tower.GLB" qualifies;
        /// only the last extension of a name is considered.
        /// </summary>
        private static readonly IReadOnlyList<string> BlueprintFileExtensions =
            Array.AsReadOnly(new[] { ".gltf", ".glb", ".json", ".blueprint" });
#pragma warning disable CS0067
        /// <summary>
        /// Subscribers receive a completion observation together with the network entities and
        /// structures gathered for it; RetainCompletionIdentities is the only place in this class
        /// that raises it.
        /// </summary>
        internal static event Action<BlueprintCompletionObservation, IReadOnlyList<BoltEntity>, IReadOnlyList<Structure>> CompletionIdentities;
        /// <summary>
        /// Lets the code that produces completion observations skip collecting entity and structure
        /// lists when nobody is subscribed.
        /// </summary>
        internal static bool NeedsCompletionIdentities => CompletionIdentities != null;
#pragma warning restore CS0067

        /// <summary>
        /// Raises CompletionIdentities only on the recorded native thread; off that thread, or with
        /// no subscriber, it returns without calling anything. Each handler is invoked on its own,
        /// so an exception from one is swallowed and the rest still run.
        /// </summary>
        internal static void RetainCompletionIdentities(
            BlueprintCompletionObservation source,
            IReadOnlyList<BoltEntity> entities,
            IReadOnlyList<Structure> structures)
        {
            // Read once into a local so the null check and the invocation list refer to the same
            // delegate, even if a handler is added or removed in between.
            var handlers = CompletionIdentities;
            if (handlers == null || !OnNativeThread) return;
            foreach (var handler in handlers.GetInvocationList())
            {
                try { ((Action<BlueprintCompletionObservation, IReadOnlyList<BoltEntity>, IReadOnlyList<Structure>>)handler)(source, entities, structures); }
                catch { }
            }
        }
        /// <summary>
        /// Managed thread id recorded by InitializeNativeBuilding. While it is 0, OnNativeThread is
        /// false for every caller, so every native action reports Unavailable before Initialize.
        /// </summary>
        private static int _nativeThread;
        /// <summary>
        /// Re-entrancy flag set by TryEnterNative and cleared in each action's finally block. A
        /// native callback that calls another building action on the same thread gets Rejected
        /// instead of nesting.
        /// </summary>
        private static bool _nativeBusy;
        /// <summary>
        /// Starts as the unknown snapshot; Initialize republishes it, and each Refresh replaces it
        /// under SyncRoot.
        /// </summary>
        private static BuildingSnapshot _state = BuildingSnapshot.CreateUnknown();
        /// <summary>
        /// These last-plan values are what the activity menu shows before any plan has been
        /// recorded; RecordPlan overwrites all of them together under SyncRoot.
        /// </summary>
        private static string _lastPlanKind = "none";
        private static string _lastPlanStatus = "INFO";
        private static string _lastPlanDetail = "No building plan has been validated.";
        private static string _lastPlanReason = "none";
        private static string _lastPlanModId = string.Empty;
        private static string _lastPlanBlueprintId = string.Empty;
        private static string _lastPlanRelativePath = string.Empty;
        /// <summary>
        /// Runtime registrations keyed by BlueprintKey. An entry is never replaced: registration
        /// rejects a key that is already present. Entries are removed only when a registration
        /// fails before its handle is handed back.
        /// </summary>
        private static readonly Dictionary<string, RuntimeBlueprint> NativeBlueprints =
            new Dictionary<string, RuntimeBlueprint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Page reservations keyed by BlueprintKey of mod id and page id. RegisterBookPage adds
        /// them, and RemoveBookPage removes them once the page data is gone from the book.
        /// </summary>
        private static readonly Dictionary<string, BuildingBookPage> NativeBookPages =
            new Dictionary<string, BuildingBookPage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Upper bound on glTF imports that have been started but not yet completed or discarded.
        /// </summary>
        private const int MaxPendingBlueprintImports = 16;
        /// <summary>
        /// Pending import handles. Membership is how Complete and Discard recognise a current
        /// handle, and ReleaseBlueprintFileImport removes it.
        /// </summary>
        private static readonly HashSet<BlueprintFileImport> BlueprintImports = new HashSet<BlueprintFileImport>();
        /// <summary>
        /// Lazily created inactive root that parents every imported glTF scene. Because it stays
        /// inactive, imported objects under it do not run, and IsImportedBlueprintSource requires
        /// it to still be inactive.
        /// </summary>
        private static GameObject _importedBlueprintSources;
        /// <summary>
        /// Set by ActOnCurrentPlacement only for an observed submission and cleared in its finally
        /// block. Being thread-static, the Harmony prefix sees it only for placement calls made on
        /// the same thread during that submission.
        /// </summary>
        [ThreadStatic] private static PlacementReceipt _placementReceipt;
        /// <summary>
        /// Top of a per-thread stack of scopes, one per intercepted PlaceStructureNode call while a
        /// receipt is active; FinishNativePlacement pops it back to Parent.
        /// </summary>
        [ThreadStatic] private static NativePlacementScope _nativePlacementScope;
        /// <summary>
        /// Together with the failure text, this makes hook installation a single attempt: success
        /// is remembered, and a failure message is kept and returned on every later observed
        /// submission.
        /// </summary>
        private static bool _placementHooksReady;
        private static string _placementHooksFailure;
        /// <summary>
        /// Selects which setting SetMode changes: Creative goes through the game setup manager, the
        /// other two through the active crafting system.
        /// </summary>
        private enum Mode { Creative, InstantBuild, StructureGhosts }
        /// <summary>
        /// Returns the snapshot reference under the lock; Refresh replaces the snapshot rather than
        /// editing it.
        /// </summary>
        public static BuildingSnapshot State { get { lock (SyncRoot) return _state; } }
        public static bool Ready => State.Ready;
        public static bool PlanningEnabled => true;
        /// <summary>
        /// Evaluated on each read. It is false off the native thread or when no local placement
        /// action is ready, so a snapshot built on another thread records false.
        /// </summary>
        public static bool RuntimePlacementEnabled => CanUseNativePlacement();
        /// <summary>
        /// Evaluated on each read; it requires the native thread, a reachable book controller, and
        /// a book that is not currently held or in use.
        /// </summary>
        public static bool RuntimeBookIntegrationEnabled => CanUseNativeBook();
        public static IReadOnlyList<string> SupportedPlanKinds => SupportedPlanKindNames;
        public static IReadOnlyList<string> SupportedBlueprintFileExtensions => BlueprintFileExtensions;
        /// <summary>
        /// One scope per intercepted PlaceStructureNode call. Receipt is set only on the outermost
        /// call whose system and recipe match the receipt. Outcome is written by the postfix, and
        /// Nodes are the captures made while this call was running.
        /// </summary>
        private sealed class NativePlacementScope { internal NativePlacementScope Parent; internal PlacementReceipt Receipt; internal ConstructionCallOutcome Outcome; internal readonly List<PlacementNode> Nodes = new List<PlacementNode>(); }
        /// <summary>
        /// Prefers the mod directory from the last published snapshot and falls back to recomputing
        /// it under user data. CombineUnderRoot yields null when no root is available, and throws
        /// InvalidOperationException if the normalized mod id would resolve outside that root.
        /// </summary>
        public static ModBlueprintPath GetModBlueprintPath(string modId)
        {
            var snapshot = State;
            var normalizedModId = SaveData.NormalizeModId(modId);
            var root = snapshot.DortelioModBlueprintDirectory;
            if (string.IsNullOrWhiteSpace(root)) root = ModBlueprintRoot;
            var directory = CombineUnderRoot(root, normalizedModId, "blueprint");

            // Keeps the caller's mod id alongside the normalized one; the existence flag reflects
            // the disk at call time.
            return new ModBlueprintPath(modId, normalizedModId, directory, Directory.Exists(directory));
        }

        public static string GetModBlueprintDirectory(string modId)
        {
            return GetModBlueprintPath(modId).Directory;
        }

        /// <summary>
        /// Creates the directory, then runs a full Refresh so the published file list and existence
        /// flags pick it up. EnsureDirectory swallows creation errors, so the returned path may
        /// still not exist.
        /// </summary>
        public static string EnsureModBlueprintDirectory(string modId)
        {
            var path = GetModBlueprintPath(modId);
            EnsureDirectory(path.Directory);
            Refresh();
            return path.Directory;
        }

        /// <summary>
        /// Throws ArgumentException for blank, rooted, invalid or escaping relative paths, and
        /// InvalidOperationException when the mod directory is unavailable; the file itself does
        /// not have to exist.
        /// </summary>
        public static string GetModBlueprintFilePath(string modId, string relativePath)
        {
            return ResolveModFilePath(GetModBlueprintDirectory(modId), relativePath);
        }

        public static IReadOnlyList<BlueprintFileSnapshot> ListModBlueprintFiles(string modId)
        {
            return ListModBlueprintFiles(modId, "*", MaxListedBlueprintFiles);
        }

        /// <summary>
        /// The limit is clamped to 0..256, so -5 gives an empty list and 1000 gives at most 256.
        /// Files are labelled "solmerel" and get the normalized mod id directly, so no mod id is
        /// derived from their paths.
        /// </summary>
        public static IReadOnlyList<BlueprintFileSnapshot> ListModBlueprintFiles(string modId, string searchPattern, int maxFiles)
        {
            return ListFiles(
                GetModBlueprintDirectory(modId),
                searchPattern,
                Math.Min(Math.Max(0, maxFiles), MaxListedBlueprintFiles),
                "solmerel",
                SaveData.NormalizeModId(modId));
        }

        /// <summary>
        /// Returns a sorted copy taken under the lock, so later registrations do not change a list
        /// already handed out.
        /// </summary>
        public static IReadOnlyList<BlueprintDefinitionSnapshot> GetRegisteredBlueprints()
        {
            lock (SyncRoot)
            {
                return Array.AsReadOnly(RegisteredBlueprints.Values
                    .OrderBy(blueprint => blueprint.ModId, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(blueprint => blueprint.BlueprintId, StringComparer.OrdinalIgnoreCase)
                    .ToArray());
            }
        }

        /// <summary>
        /// Registers without a source asset path; BeginBlueprintFileImport refuses such
        /// definitions.
        /// </summary>
        public static bool TryRegisterBlueprint(
            string modId,
            string blueprintId,
            int recipeId,
            string displayName,
            out BlueprintDefinitionSnapshot blueprint)
        {
            return TryRegisterBlueprint(modId, blueprintId, recipeId, displayName, string.Empty, out blueprint);
        }

        /// <summary>
        /// Adds or replaces the definition under its normalized key. Failures return false with a
        /// null blueprint and do not say why. Every successful call creates a new snapshot object,
        /// which is why a pending import of the same key then fails its reference check in
        /// CompleteBlueprintFileImport.
        /// </summary>
        public static bool TryRegisterBlueprint(
            string modId,
            string blueprintId,
            int recipeId,
            string displayName,
            string sourceRelativePath,
            out BlueprintDefinitionSnapshot blueprint)
        {
            blueprint = null;
            string normalizedModId;
            string normalizedBlueprintId;
            string reason;
            if (!TryNormalizeBlueprint(modId, blueprintId, out normalizedModId, out normalizedBlueprintId, out reason))
            {
                return false;
            }

            // Any positive id is accepted here; runtime registration and import later require an
            // id greater than one.
            if (recipeId <= 0)
            {
                return false;
            }

            var normalizedSourcePath = NormalizeRelativePath(sourceRelativePath);
            // A source path must carry a supported extension and resolve under this mod's
            // directory; the file does not have to exist yet.
            if (!string.IsNullOrWhiteSpace(normalizedSourcePath))
            {
                try
                {
                    if (!HasSupportedBlueprintExtension(normalizedSourcePath))
                        return false;
                    // Uses the computed user-data mod root directly rather than the directory in
                    // the published snapshot.
                    var sourceDirectory = CombineUnderRoot(ModBlueprintRoot, normalizedModId, "blueprint");
                    // Called only for its exceptions; the resolved path is not kept, and the
                    // stored value is the normalized relative path.
                    ResolveModFilePath(sourceDirectory, normalizedSourcePath);
                }
                catch (Exception exception)
                    when (exception is ArgumentException || exception is NotSupportedException ||
                          exception is IOException || exception is InvalidOperationException)
                {
                    return false;
                }
            }

            var key = BlueprintKey(normalizedModId, normalizedBlueprintId);
            lock (SyncRoot)
            {
                // The cap applies only to new keys; updating an already registered blueprint with
                // 512 entries present still succeeds.
                if (RegisteredBlueprints.Count >= MaxBlueprintDefinitionCount && !RegisteredBlueprints.ContainsKey(key))
                {
                    return false;
                }

                // A blank display name falls back to the normalized blueprint id; the timestamp is
                // written in round-trip "O" format.
                blueprint = new BlueprintDefinitionSnapshot(
                    normalizedModId,
                    normalizedBlueprintId,
                    recipeId,
                    string.IsNullOrWhiteSpace(displayName) ? normalizedBlueprintId : displayName.Trim(),
                    normalizedSourcePath,
                    DateTimeOffset.UtcNow.ToString("O"));
                RegisteredBlueprints[key] = blueprint;
            }

            // Rescans files only when this registration names a source path. Otherwise the
            // snapshot is rebuilt from cached file data, unless Refresh forces a scan on its own.
            Refresh(!string.IsNullOrWhiteSpace(normalizedSourcePath));
            return true;
        }

        /// <summary>
        /// Removes only the definition. Runtime registrations built from it stay in place, and a
        /// pending import of it is rejected on completion because the definition lookup fails.
        /// </summary>
        public static bool TryUnregisterBlueprint(string modId, string blueprintId)
        {
            string normalizedModId;
            string normalizedBlueprintId;
            string reason;
            if (!TryNormalizeBlueprint(modId, blueprintId, out normalizedModId, out normalizedBlueprintId, out reason))
            {
                return false;
            }

            var key = BlueprintKey(normalizedModId, normalizedBlueprintId);
            bool removed;
            lock (SyncRoot)
            {
                removed = RegisteredBlueprints.Remove(key);
            }

            if (removed)
            {
                Refresh(false);
            }

            return removed;
        }

        /// <summary>
        /// Blueprint item plans carry only the item id; the mod and blueprint identities stay
        /// empty.
        /// </summary>
        public static BuildingPlan PlanBlueprintItem(int blueprintItemId)
        {
            return Plan(BuildingPlanKind.BlueprintItem, string.Empty, string.Empty, blueprintItemId, 0, string.Empty);
        }

        public static BuildingPlan PlanCustomBlueprint(string modId, string blueprintId)
        {
            return Plan(BuildingPlanKind.CustomBlueprint, modId, blueprintId, 0, 0, string.Empty);
        }

        public static BuildingPlan PlanBlueprintFile(string modId, string relativePath)
        {
            return Plan(BuildingPlanKind.BlueprintFile, modId, string.Empty, 0, 0, relativePath);
        }

        /// <summary>
        /// Validates a request and records it without touching the game. A rejected request keeps
        /// status "CHECK" with the validator's reason. An accepted one becomes "DEFERRED" with
        /// reason "not-in-world" when the published snapshot is not in world, otherwise "VALIDATED"
        /// with "explicit-action-required". Every call counts toward the plan statistics and
        /// republishes the snapshot.
        /// </summary>
        public static BuildingPlan Plan(
            BuildingPlanKind kind,
            string modId,
            string blueprintId,
            int blueprintItemId,
            int recipeId,
            string relativePath)
        {
            // World state comes from this last published snapshot, not from a live query, so a
            // plan made just after entering the world can still be deferred until the next
            // Refresh.
            var snapshot = State;
            var kindName = PlanKindName(kind);
            var accepted = false;
            var mayAct = false;
            var status = "CHECK";
            var reason = "invalid";
            var detail = "Building plan is invalid.";

            // Normalized before validation so even rejected plans record normalized identities.
            // Negative ids clamp to 0, so item id -7 is reported as 0 and then rejected as
            // invalid-blueprint-item-id.
            var normalizedModId = SaveData.NormalizeModId(modId);
            var normalizedBlueprintId = NormalizeId(blueprintId);
            var normalizedRelativePath = NormalizeRelativePath(relativePath);
            var normalizedRecipeId = Math.Max(0, recipeId);
            var normalizedItemId = Math.Max(0, blueprintItemId);

            if (!IsSupportedPlanKind(kind))
            {
                reason = "unsupported-plan-kind";
                detail = "Unsupported Dortelio building plan kind.";
            }
            else if (kind == BuildingPlanKind.BlueprintItem)
            {
                accepted = TryValidateBlueprintItem(normalizedItemId, out reason, out detail);
            }
            else if (kind == BuildingPlanKind.CustomBlueprint)
            {
                string normalizationReason;
                // Normalizes again to obtain a reason code; the normalized values it writes match
                // the ones computed above.
                if (!TryNormalizeBlueprint(modId, blueprintId, out normalizedModId, out normalizedBlueprintId, out normalizationReason))
                {
                    reason = normalizationReason;
                    detail = BlueprintReasonDetail(normalizationReason);
                }
                else
                {
                    BlueprintDefinitionSnapshot existing;
                    if (!TryFindRegisteredBlueprint(normalizedModId, normalizedBlueprintId, out existing))
                    {
                        reason = "blueprint-not-registered";
                        detail = "Register the mod-owned blueprint definition before planning placement.";
                    }
                    else
                    {
                        accepted = true;
                        // An accepted custom plan reports the recipe id and source path of the
                        // registered definition, ignoring whatever recipe id and path the caller
                        // passed.
                        normalizedRecipeId = existing.RecipeId;
                        normalizedRelativePath = existing.SourceRelativePath;
                        detail = "Dortelio validated the mod-owned blueprint definition.";
                        reason = "validated";
                    }
                }
            }
            else if (kind == BuildingPlanKind.BlueprintFile)
            {
                // Receives the raw mod id, so a blank one is reported as missing-mod-id instead of
                // being normalized first.
                accepted = TryValidateBlueprintFile(modId, normalizedRelativePath, out reason, out detail);
            }

            if (accepted)
            {
                // Both branches overwrite the validator's "validated" reason, so an accepted plan
                // never reports it.
                if (!snapshot.IsInWorld)
                {
                    status = "DEFERRED";
                    reason = "not-in-world";
                    detail = "Dortelio accepted the building plan, but placement is deferred until the player is in-world.";
                }
                else
                {
                    status = "VALIDATED";
                    reason = "explicit-action-required";
                    detail = "Plan validated only. Use an explicit native building action; metadata and files alone are not runtime recipes.";
                }
            }

            var plan = new BuildingPlan(
                kind,
                kindName,
                normalizedModId,
                normalizedBlueprintId,
                normalizedItemId,
                normalizedRecipeId,
                normalizedRelativePath,
                accepted,
                mayAct,
                RuntimePlacementEnabled,
                RuntimeBookIntegrationEnabled,
                status,
                reason,
                detail,
                DateTimeOffset.UtcNow.ToString("O"));

            // Recorded before the refresh, so the snapshot that Refresh publishes already counts
            // this plan and shows it as the last plan.
            RecordPlan(plan);
            Refresh(refreshFiles: false);
            return plan;
        }

        /// <summary>
        /// The public refresh always rescans blueprint files. Internal callers that only changed
        /// counters or registrations use the non-scanning form.
        /// </summary>
        public static BuildingSnapshot Refresh()
        {
            return Refresh(refreshFiles: true);
        }

        /// <summary>
        /// Idempotent through _initialized, which is not locked, so it expects a single caller. It
        /// must run on the Unity thread, because InitializeNativeBuilding records that thread as
        /// the one native actions accept. After it runs, scene, world and lifecycle events each
        /// trigger a full refresh, and the status menu provider is registered.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            InitializeNativeBuilding();
            // Each of these events leads to a full file rescan through the public Refresh.
            GameRuntime.SceneChanged += _ => Refresh();
            GameRuntime.WorldChanged += _ => Refresh();
            GameRuntime.Lifecycle += _ => Refresh();
            // Publishes the unknown snapshot so the service key has a value before the first
            // refresh completes.
            Publish(BuildingSnapshot.CreateUnknown());

            // A failed provider registration is only logged; planning and native actions do not
            // depend on the menu.
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
            {
                RuntimeEntryPoint.LogSource?.LogWarning("Dortelio SDK building provider could not be registered.");
            }
        }

        private static bool _initialized;
        /// <summary>
        /// Tick count of the last file scan; CreateContent reuses the published snapshot while it
        /// is under 2000 ms old. It stays 0 until the first scan.
        /// </summary>
        private static long _refreshedAt;
        /// <summary>
        /// The plan counters are incremented only inside RecordPlan, under SyncRoot, and copied
        /// into each snapshot.
        /// </summary>
        private static int _planRequestCount;
        private static int _acceptedPlanCount;
        private static int _rejectedPlanCount;
        private static int _lastPlanBlueprintItemId;
        private static int _lastPlanRecipeId;

        /// <summary>
        /// Replaces the state and updates the service while holding SyncRoot, so State readers and
        /// service readers see snapshots in the same order. A null argument publishes the unknown
        /// snapshot instead. Refresh calls this while already holding the lock, which Monitor
        /// allows.
        /// </summary>
        private static void Publish(BuildingSnapshot snapshot)
        {
            lock (SyncRoot)
            {
                _state = snapshot ?? BuildingSnapshot.CreateUnknown();
                Modding.SetService(ServiceKey, _state);
            }
        }

        /// <summary>
        /// Every call counts as a request, and only a non-null accepted plan counts as accepted. A
        /// null plan is therefore counted as rejected and recorded with placeholder text and reason
        /// "null-plan".
        /// </summary>
        private static void RecordPlan(BuildingPlan plan)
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

                _lastPlanKind = plan == null ? "unknown" : plan.PlanKindName;
                _lastPlanStatus = plan == null ? "CHECK" : plan.Status;
                _lastPlanDetail = plan == null ? "Building plan was null." : plan.Detail;
                _lastPlanReason = plan == null ? "null-plan" : plan.ReasonCode;
                _lastPlanModId = plan == null ? string.Empty : plan.ModId;
                _lastPlanBlueprintId = plan == null ? string.Empty : plan.BlueprintId;
                _lastPlanBlueprintItemId = plan == null ? 0 : plan.BlueprintItemId;
                _lastPlanRecipeId = plan == null ? 0 : plan.RecipeId;
                _lastPlanRelativePath = plan == null ? string.Empty : plan.RelativePath;
            }
        }

        /// <summary>
        /// Builds and publishes a new snapshot. Disk work (creating the user-data folders, listing
        /// files, checking existence) happens outside the lock. Counters, registrations and cached
        /// file data are read inside it, so the snapshot agrees with them.
        /// </summary>
        private static BuildingSnapshot Refresh(bool refreshFiles)
        {
            var gameState = GameRuntime.State;
            var environment = GameRuntime.Environment;
            var itemCatalog = ItemCatalog.Catalog;
            var itemReady = itemCatalog != null && itemCatalog.Ready;
            // Blueprint root under user data; Combine skips blank parts and yields null only when
            // every part is blank.
            var dortelioRoot = Combine(
                LoaderPaths.UserDataDirectory,
                SolmeRelBlueprintsDirectoryName);
            var dortelioModRoot = ModBlueprintRoot;
            // The environment's legacy directory wins when it is set; otherwise the path is built
            // from the game root, Mods and Blueprints.
            var legacyRoot = environment != null && !string.IsNullOrWhiteSpace(environment.LegacyBlueprintsDirectory)
                ? environment.LegacyBlueprintsDirectory
                : Combine(SafePath(PathsGameRoot), SolmeRelModBlueprintDirectoryName, SolmeRelBlueprintsDirectoryName);
            var current = State;
            // A non-scanning call becomes a scan when no Ready snapshot exists yet, or when either
            // blueprint root differs from the published one, so a cached file list is not reused
            // for a different directory.
            refreshFiles = refreshFiles ||
                           !current.Ready ||
                           !string.Equals(current.DortelioModBlueprintDirectory, dortelioModRoot, StringComparison.OrdinalIgnoreCase) ||
                           !string.Equals(current.LegacyBlueprintDirectory, legacyRoot, StringComparison.OrdinalIgnoreCase);
            IReadOnlyList<BlueprintFileSnapshot> files = null;
            var dortelioExists = false;
            var dortelioModExists = false;
            var legacyExists = false;
            if (refreshFiles)
            {
                // Only the user-data folders are created; the legacy folder is only inspected.
                EnsureDirectory(dortelioRoot);
                EnsureDirectory(dortelioModRoot);
                files = ListKnownBlueprintFiles(dortelioModRoot, legacyRoot);
                dortelioExists = Directory.Exists(dortelioRoot);
                dortelioModExists = Directory.Exists(dortelioModRoot);
                legacyExists = Directory.Exists(legacyRoot);
                // Stamped only when files are actually scanned, which is what CreateContent's
                // two-second reuse check measures.
                _refreshedAt = Environment.TickCount64;
            }

            lock (SyncRoot)
            {
                // Re-reads the published state under the lock. If it is still Ready for the same
                // roots, its cached file list and existence flags are the ones reused, which
                // covers a snapshot published by another thread since the first read.
                if (!refreshFiles && _state.Ready &&
                    string.Equals(_state.DortelioModBlueprintDirectory, dortelioModRoot, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(_state.LegacyBlueprintDirectory, legacyRoot, StringComparison.OrdinalIgnoreCase))
                {
                    current = _state;
                }

                // Registrations are always re-read, so a non-scanning refresh still reflects the
                // newest definitions.
                var blueprints = RegisteredBlueprints.Values
                    .OrderBy(blueprint => blueprint.ModId, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(blueprint => blueprint.BlueprintId, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Without a scan, the existence flags and the file list are carried over from the
                // reused snapshot. Scene, item catalog, registrations and plan fields are always
                // taken fresh.
                var snapshot = new BuildingSnapshot(
                    ServiceKey,
                    DateTimeOffset.UtcNow.ToString("O"),
                    ready: true,
                    status: "READY",
                    detail: "Blueprint planning is separate from explicit native registration, book, placement and construction actions.",
                    sceneName: gameState == null ? string.Empty : gameState.SceneName,
                    sceneKind: gameState == null ? string.Empty : gameState.SceneKind,
                    isInWorld: gameState != null && gameState.IsInWorld,
                    itemCatalogReady: itemReady,
                    itemCatalogStatus: itemCatalog == null ? "PENDING" : itemReady ? "READY" : itemCatalog.Status,
                    itemCatalogPublishedCount: itemCatalog == null ? 0 : itemCatalog.PublishedItemCount,
                    dortelioBlueprintDirectory: dortelioRoot,
                    dortelioModBlueprintDirectory: dortelioModRoot,
                    legacyBlueprintDirectory: legacyRoot,
                    dortelioBlueprintDirectoryExists: refreshFiles ? dortelioExists : current.DortelioBlueprintDirectoryExists,
                    dortelioModBlueprintDirectoryExists: refreshFiles ? dortelioModExists : current.DortelioModBlueprintDirectoryExists,
                    legacyBlueprintDirectoryExists: refreshFiles ? legacyExists : current.LegacyBlueprintDirectoryExists,
                    blueprintFiles: refreshFiles ? files : current.BlueprintFiles,
                    registeredBlueprints: blueprints,
                    planningEnabled: PlanningEnabled,
                    runtimePlacementEnabled: RuntimePlacementEnabled,
                    runtimeBookIntegrationEnabled: RuntimeBookIntegrationEnabled,
                    supportedPlanKinds: SupportedPlanKindNames,
                    supportedBlueprintFileExtensions: BlueprintFileExtensions,
                    maxBlueprintDefinitionCount: MaxBlueprintDefinitionCount,
                    maxBlueprintIdLength: MaxBlueprintIdLength,
                    planRequestCount: _planRequestCount,
                    acceptedPlanCount: _acceptedPlanCount,
                    rejectedPlanCount: _rejectedPlanCount,
                    lastPlanKind: _lastPlanKind,
                    lastPlanStatus: _lastPlanStatus,
                    lastPlanDetail: _lastPlanDetail,
                    lastPlanReason: _lastPlanReason,
                    lastPlanModId: _lastPlanModId,
                    lastPlanBlueprintId: _lastPlanBlueprintId,
                    lastPlanBlueprintItemId: _lastPlanBlueprintItemId,
                    lastPlanRecipeId: _lastPlanRecipeId,
                    lastPlanRelativePath: _lastPlanRelativePath);

                Publish(snapshot);
                return snapshot;
            }
        }

        private static IReadOnlyList<BlueprintFileSnapshot> ListKnownBlueprintFiles(string dortelioModBlueprintDirectory, string legacyBlueprintDirectory)
        {
            var files = new List<BlueprintFileSnapshot>();
            // Passing an empty mod id makes CreateFileSnapshot take the mod id from the first path
            // segment, so "mymod/tower.glb" is attributed to "mymod".
            files.AddRange(ListFiles(
                dortelioModBlueprintDirectory,
                "*",
                MaxListedBlueprintFiles,
                "solmerel",
                string.Empty));

            // Legacy files only fill the budget the mod root left over. Sorting by source then
            // puts "legacy" before "solmerel" under ordinal ignore-case comparison.
            if (files.Count < MaxListedBlueprintFiles)
            {
                files.AddRange(ListFiles(
                    legacyBlueprintDirectory,
                    "*",
                    MaxListedBlueprintFiles - files.Count,
                    "legacy",
                    string.Empty));
            }

            // Because of this ordering, the first six files the status menu shows are legacy ones
            // whenever the legacy folder contributed any.
            return files
                .OrderBy(file => file.Source, StringComparer.OrdinalIgnoreCase)
                .ThenBy(file => file.ModId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
                .Take(MaxListedBlueprintFiles)
                .ToArray();
        }

        /// <summary>
        /// Lists up to maxFiles supported blueprint files under a directory, recursing into
        /// subfolders. Any failure, a missing directory or a non-positive limit yields an empty
        /// list. Paths are sorted before truncation, so the same files are kept regardless of
        /// enumeration order.
        /// </summary>
        private static IReadOnlyList<BlueprintFileSnapshot> ListFiles(string directory, string searchPattern, int maxFiles, string source, string modId)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) || maxFiles <= 0)
            {
                return Array.Empty<BlueprintFileSnapshot>();
            }

            try
            {
                // The trailing separator stops the prefix checks from accepting a sibling
                // directory whose name merely starts with the root's name, such as Mods2 against
                // Mods.
                var root = EnsureTrailingSeparator(Path.GetFullPath(directory));
                var pattern = string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern;
                // A rooted pattern, or one containing NUL, is refused outright rather than passed
                // to the file system.
                if (Path.IsPathRooted(pattern) || pattern.IndexOf('\0') >= 0)
                {
                    return Array.Empty<BlueprintFileSnapshot>();
                }

                var patternDirectory = Path.GetDirectoryName(pattern);
                if (!string.IsNullOrEmpty(patternDirectory))
                {
                    directory = EnsureTrailingSeparator(Path.GetFullPath(Path.Combine(root, patternDirectory)));
                    if (!directory.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        return Array.Empty<BlueprintFileSnapshot>();
                    }

                    // Relative paths in the results are still measured from the original root, so
                    // a match in that subfolder is reported as "towers/a.glb".
                    pattern = Path.GetFileName(pattern);
                    // A pattern that names only a folder, such as "towers/", searches every file
                    // in it.
                    if (string.IsNullOrEmpty(pattern))
                        pattern = "*";
                }

                // Extension filtering happens before sorting and truncation, so unsupported files
                // never use up the limit.
                return DiscoveryFiles.EnumerateFiles(directory, pattern, SearchOption.AllDirectories, null)
                    .Where(HasSupportedBlueprintExtension)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .Select(path => CreateFileSnapshot(root, path, source, modId))
                    .Where(file => file != null)
                    .Take(maxFiles)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<BlueprintFileSnapshot>();
            }
        }

        /// <summary>
        /// Returns null, which drops the file from the listing, when the resolved path falls
        /// outside the root, the file no longer exists, or reading its details throws. Relative
        /// paths use '/', extensions are lowercased, and size and last write time come from
        /// FileInfo.
        /// </summary>
        private static BlueprintFileSnapshot CreateFileSnapshot(string root, string path, string source, string modId)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // The root ends with a separator, so the remainder has no leading separator and
                // its first segment is a folder or file name.
                var relativePath = fullPath.Substring(root.Length);
                var resolvedModId = string.IsNullOrWhiteSpace(modId) ? ExtractModId(relativePath) : modId;
                var info = new FileInfo(fullPath);
                if (!info.Exists)
                {
                    return null;
                }
                return new BlueprintFileSnapshot(
                    source,
                    resolvedModId,
                    relativePath.Replace(Path.DirectorySeparatorChar, '/'),
                    fullPath,
                    Path.GetFileName(fullPath),
                    Path.GetExtension(fullPath).ToLowerInvariant(),
                    info.Length,
                    info.LastWriteTimeUtc.ToString("O"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the first '/' or '\' separated segment as the mod id. A file directly in the root,
        /// or a path starting with a separator, gives an empty id.
        /// </summary>
        private static string ExtractModId(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            var normalized = relativePath.Replace('\\', '/');
            var separator = normalized.IndexOf('/');
            return separator <= 0 ? string.Empty : normalized.Substring(0, separator);
        }

        /// <summary>
        /// Three checks in order: a positive id, presence in the item catalog, and the name test
        /// below; each failure has its own reason code.
        /// </summary>
        private static bool TryValidateBlueprintItem(int itemId, out string reason, out string detail)
        {
            if (itemId <= 0)
            {
                reason = "invalid-blueprint-item-id";
                detail = "A positive Sons blueprint item id is required.";
                return false;
            }

            ItemSnapshot item;
            if (!ItemCatalog.TryFindItem(itemId, out item))
            {
                reason = "unknown-blueprint-item";
                detail = "Sons blueprint item id " + itemId.ToString() + " was not found in the Dortelio item catalog.";
                return false;
            }

            // The catalog entry must mention "blueprint" in a name, type or tag. An item the
            // catalog knows but that lacks the word is rejected as not-a-blueprint-item.
            if (!LooksLikeBlueprintItem(item))
            {
                reason = "not-a-blueprint-item";
                detail = "Item id " + itemId.ToString() + " is known, but it does not look like a blueprint item.";
                return false;
            }

            reason = "validated";
            detail = "Dortelio validated the Sons blueprint item against the item catalog.";
            return true;
        }

        /// <summary>
        /// Checks ownership, extension, containment and existence, in that order.
        /// InvalidOperationException covers both an unavailable mod directory and a mod id
        /// resolving outside the blueprint root, and it becomes blueprint-directory-unavailable.
        /// Argument, format and IO errors become invalid-blueprint-file.
        /// </summary>
        private static bool TryValidateBlueprintFile(string modId, string relativePath, out string reason, out string detail)
        {
            if (string.IsNullOrWhiteSpace(modId))
            {
                reason = "missing-mod-id";
                detail = "A mod id is required for Dortelio blueprint file ownership.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(relativePath))
            {
                reason = "missing-blueprint-file";
                detail = "A blueprint file relative path is required.";
                return false;
            }

            string fullPath;
            try
            {
                if (!HasSupportedBlueprintExtension(relativePath))
                {
                    reason = "unsupported-blueprint-extension";
                    detail = "Blueprint files must use one of: " + string.Join(", ", BlueprintFileExtensions) + ".";
                    return false;
                }

                fullPath = GetModBlueprintFilePath(modId, relativePath);
            }
            catch (InvalidOperationException)
            {
                reason = "blueprint-directory-unavailable";
                detail = "The mod blueprint directory is not available yet.";
                return false;
            }
            catch (Exception exception)
                when (exception is ArgumentException || exception is NotSupportedException || exception is IOException)
            {
                reason = "invalid-blueprint-file";
                detail = "Blueprint file paths must be valid relative paths under the mod blueprint directory.";
                return false;
            }

            // Existence is checked only at planning time; the file can still disappear before it
            // is used.
            if (!File.Exists(fullPath))
            {
                reason = "blueprint-file-missing";
                detail = "Blueprint file does not exist under the mod blueprint directory.";
                return false;
            }

            reason = "validated";
            detail = "Dortelio validated the blueprint file path under the mod-owned blueprint directory.";
            return true;
        }

        /// <summary>
        /// A null item is not a blueprint; otherwise any one matching field is enough.
        /// </summary>
        private static bool LooksLikeBlueprintItem(ItemSnapshot item)
        {
            if (item == null)
            {
                return false;
            }

            return ContainsBlueprint(item.Name) ||
                   ContainsBlueprint(item.EditorName) ||
                   ContainsBlueprint(item.DisplayName) ||
                   ContainsBlueprint(item.Type) ||
                   item.Tags.Any(ContainsBlueprint);
        }

        /// <summary>
        /// Case-insensitive substring test, so "BlueprintBook" and "SHELTER_BLUEPRINT" both match.
        /// </summary>
        private static bool ContainsBlueprint(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf("blueprint", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The key is rebuilt through BlueprintKey, so callers may pass raw or already normalized
        /// identities.
        /// </summary>
        private static bool TryFindRegisteredBlueprint(string modId, string blueprintId, out BlueprintDefinitionSnapshot blueprint)
        {
            lock (SyncRoot)
            {
                return RegisteredBlueprints.TryGetValue(BlueprintKey(modId, blueprintId), out blueprint);
            }
        }

        /// <summary>
        /// Always fills both normalized outputs, even on failure. The mod id check looks at the raw
        /// input, but the blueprint id check looks at the normalized form, so an id made only of
        /// symbols, such as "***", normalizes to empty and fails as missing-blueprint-id.
        /// </summary>
        private static bool TryNormalizeBlueprint(
            string modId,
            string blueprintId,
            out string normalizedModId,
            out string normalizedBlueprintId,
            out string reason)
        {
            normalizedModId = SaveData.NormalizeModId(modId);
            normalizedBlueprintId = NormalizeId(blueprintId);
            if (string.IsNullOrWhiteSpace(modId))
            {
                reason = "missing-mod-id";
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedBlueprintId))
            {
                reason = "missing-blueprint-id";
                return false;
            }

            if (normalizedBlueprintId.Length > MaxBlueprintIdLength)
            {
                reason = "blueprint-id-too-long";
                return false;
            }

            reason = "validated";
            return true;
        }

        /// <summary>
        /// Maps the reason codes of TryNormalizeBlueprint to user-facing detail; any other code
        /// gets the generic text.
        /// </summary>
        private static string BlueprintReasonDetail(string reason)
        {
            switch (reason)
            {
                case "missing-mod-id":
                    return "A mod id is required for Dortelio blueprint ownership.";
                case "missing-blueprint-id":
                    return "A blueprint id is required.";
                case "blueprint-id-too-long":
                    return "Blueprint ids are bounded to " + MaxBlueprintIdLength.ToString() + " characters.";
                default:
                    return "Blueprint identity is invalid.";
            }
        }

        /// <summary>
        /// Lowercases ASCII letters and keeps digits, '.', '_' and '-'. Each run of other
        /// characters becomes one '-', and leading or trailing '.', '_' or '-' are removed, so "
        /// Big Wall #2 " becomes "big-wall-2". A kept '-' ends a run, so "a-!b" becomes "a--b".
        /// </summary>
        private static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var trimmed = value.Trim();
            var builder = new StringBuilder(trimmed.Length);
            var previousDash = false;
            for (var index = 0; index < trimmed.Length; index++)
            {
                var character = trimmed[index];
                if (IsSafeIdCharacter(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                    previousDash = false;
                }
                else if (!previousDash)
                {
                    builder.Append('-');
                    previousDash = true;
                }
            }

            // Trimming after the loop removes separators produced at either end; for example
            // "!tower!" becomes "-tower-" and then "tower".
            return builder.ToString().Trim('.', '_', '-');
        }

        /// <summary>
        /// ASCII only, so accented and other non-ASCII letters are replaced by '-' in NormalizeId.
        /// </summary>
        private static bool IsSafeIdCharacter(char value)
        {
            return (value >= 'a' && value <= 'z') ||
                   (value >= 'A' && value <= 'Z') ||
                   (value >= '0' && value <= '9') ||
                   value == '.' ||
                   value == '_' ||
                   value == '-';
        }

        /// <summary>
        /// Normalizes both halves again and lowercases the mod id, so "MyMod"/"Tower" and
        /// "mymod"/"tower" produce the same key. The same key format is used for registered
        /// definitions, runtime blueprints and book pages.
        /// </summary>
        private static string BlueprintKey(string modId, string blueprintId)
        {
            return SaveData.NormalizeModId(modId).ToLowerInvariant() + ":" + NormalizeId(blueprintId);
        }

        private static bool IsSupportedPlanKind(BuildingPlanKind kind)
        {
            return kind == BuildingPlanKind.BlueprintItem ||
                   kind == BuildingPlanKind.CustomBlueprint ||
                   kind == BuildingPlanKind.BlueprintFile;
        }

        /// <summary>
        /// An unknown kind reports "unknown", which is also what the unsupported-kind branch of
        /// Plan records.
        /// </summary>
        private static string PlanKindName(BuildingPlanKind kind)
        {
            switch (kind)
            {
                case BuildingPlanKind.BlueprintItem:
                    return "blueprint-item";
                case BuildingPlanKind.CustomBlueprint:
                    return "custom-blueprint";
                case BuildingPlanKind.BlueprintFile:
                    return "blueprint-file";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Only trims and turns backslashes into '/'; ".." segments are left for ResolveModFilePath
        /// to judge.
        /// </summary>
        private static string NormalizeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            return relativePath.Trim().Replace('\\', '/');
        }

        /// <summary>
        /// Path.GetExtension returns only the last extension, so "tower.tar.glb" counts as ".glb",
        /// and a name without an extension never qualifies.
        /// </summary>
        private static bool HasSupportedBlueprintExtension(string path)
        {
            var extension = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetExtension(path);
            return BlueprintFileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks in order: a non-blank path, an available directory, a relative path, no invalid
        /// file-name characters in any segment, and finally a full path that stays under the
        /// directory. ".." segments pass the character check and are resolved by GetFullPath:
        /// "sub/../x.glb" stays inside, while "../other/x.glb" lands beside the mod folder and is
        /// refused.
        /// </summary>
        private static string ResolveModFilePath(string directory, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentException("A relative blueprint file path is required.", nameof(relativePath));
            }

            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("Dortelio mod blueprint directory is not available.");
            }

            if (Path.IsPathRooted(relativePath))
            {
                throw new ArgumentException("Mod blueprint file paths must be relative.", nameof(relativePath));
            }

            var invalidCharacters = Path.GetInvalidFileNameChars();
            var parts = relativePath.Replace('\\', '/').Split('/');
            foreach (var part in parts)
            {
                if (part.IndexOfAny(invalidCharacters) >= 0)
                {
                    throw new ArgumentException("Mod blueprint file paths contain invalid characters.", nameof(relativePath));
                }
            }

            var root = EnsureTrailingSeparator(Path.GetFullPath(directory));
            var resolved = Path.GetFullPath(Path.Combine(root, relativePath));
            if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Mod blueprint file paths must stay under the mod blueprint directory.", nameof(relativePath));
            }

            return resolved;
        }

        /// <summary>
        /// Returns null when no root is known. A null child becomes "unknown-mod". A rooted child
        /// makes Path.Combine discard the root, and the prefix check then rejects it with
        /// InvalidOperationException naming the kind.
        /// </summary>
        private static string CombineUnderRoot(string root, string child, string kind)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            var normalizedRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
            var full = Path.GetFullPath(Path.Combine(normalizedRoot, child ?? "unknown-mod"));
            if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Resolved " + kind + " path escaped the Dortelio blueprint root.");
            }

            return full;
        }

        /// <summary>
        /// Recomputed on every read from the loader's user-data directory, Blueprints and Mods.
        /// </summary>
        private static string ModBlueprintRoot => Combine(
            LoaderPaths.UserDataDirectory,
            SolmeRelBlueprintsDirectoryName,
            SolmeRelModBlueprintDirectoryName);

        /// <summary>
        /// Blank parts are skipped rather than causing a failure, and the result is null when none
        /// remain.
        /// </summary>
        private static string Combine(params string[] parts)
        {
            var values = (parts ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            return values.Length == 0 ? null : Path.Combine(values);
        }

        private static string SafePath(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? string.Empty : path;
        }

        /// <summary>
        /// Reads the BepInEx game root; any exception while reading it yields an empty string.
        /// </summary>
        private static string PathsGameRoot
        {
            get
            {
                try
                {
                    return BepInEx.Paths.GameRootPath;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Creation errors are ignored; callers that care re-check existence with Directory.Exists.
        /// </summary>
        private static void EnsureDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends the platform separator when it is missing, so prefix comparisons compare whole
        /// directory names.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            var separator = Path.DirectorySeparatorChar;
            return path.EndsWith(separator) ? path : path + separator;
        }

        /// <summary>
        /// Exposes the building status to the menu registry; the content is built on demand by
        /// Building.CreateContent.
        /// </summary>
        private sealed class Provider : IMenuContentProvider
        {
            public string Id { get { return "solmerel.menu.sons.building"; } }
            public string DisplayName { get { return "Sons Building"; } }
            public string Kind { get { return "status"; } }
            public int Priority { get { return 725; } }
            public string Source { get { return "Dortelio Loader"; } }
            public string Description { get { return "Show Dortelio Sons building and blueprint planning gate."; } }
            public bool RequiresAuthorization { get { return false; } }
            public bool Enabled { get { return true; } }

            public MenuContentSnapshot CreateContent()
            {
                return Building.CreateContent();
            }
        }

        /// <summary>
        /// Reuses the published snapshot when the last file scan was less than 2000 ms ago, and
        /// otherwise performs a full refresh, which limits disk scans when the menu is redrawn
        /// often. Before any scan _refreshedAt is 0, so the first call normally scans.
        /// </summary>
        private static MenuContentSnapshot CreateContent()
        {
            var snapshot = System.Environment.TickCount64 - _refreshedAt < 2000 ? State : Refresh();
            return new MenuContentSnapshot(
                "Sons Building",
                "Dortelio building and blueprint planning gate.",
                new[] { CreateGateSection(snapshot), CreateBlueprintSection(snapshot), CreateActivitySection(snapshot) });
        }

        /// <summary>
        /// The rows read only the snapshot, so the availability flags show the values computed when
        /// it was built, not live state.
        /// </summary>
        private static MenuSectionSnapshot CreateGateSection(BuildingSnapshot snapshot)
        {
            return new MenuSectionSnapshot(
                "Building Gate", new[] {
                Row("Service", snapshot.ServiceKey, snapshot.Status, "Dortelio building and blueprint planning snapshot."),
                Row("Planning", snapshot.PlanningEnabled ? "Enabled" : "Disabled", snapshot.PlanningEnabled ? "READY" : "CHECK", "Mods can validate blueprint and placement intent."),
                Row("Runtime Placement", snapshot.RuntimePlacementEnabled ? "Available" : "Unavailable", snapshot.RuntimePlacementEnabled ? "READY" : "INFO", "Explicit actions revalidate the local player and native construction state on the Unity thread."),
                Row("Book Integration", snapshot.RuntimeBookIntegrationEnabled ? "Available" : "Unavailable", snapshot.RuntimeBookIntegrationEnabled ? "READY" : "INFO", "Explicit book pages require native recipes, caller artwork and a loaded book database."),
                Row("Scene", string.IsNullOrWhiteSpace(snapshot.SceneName) ? snapshot.SceneKind : snapshot.SceneName, snapshot.IsInWorld ? "READY" : "INFO", "In-world " + snapshot.IsInWorld + "."),
                Row("Item Catalog", snapshot.ItemCatalogPublishedCount + " items", snapshot.ItemCatalogReady ? "READY" : snapshot.ItemCatalogStatus, "Blueprint item ids are validated against Dortelio SDK Items."),
                Row("Supported", string.Join(", ", snapshot.SupportedPlanKinds), "INFO", "Current Dortelio building plan kinds.") });
        }

        private static MenuSectionSnapshot CreateBlueprintSection(BuildingSnapshot snapshot)
        {
            var rows = new List<MenuRowSnapshot>
            {
                PathRow("Dortelio Blueprints", snapshot.DortelioBlueprintDirectory, snapshot.DortelioBlueprintDirectoryExists),
                PathRow("Mod Blueprints", snapshot.DortelioModBlueprintDirectory, snapshot.DortelioModBlueprintDirectoryExists),
                PathRow("Legacy Blueprints", snapshot.LegacyBlueprintDirectory, snapshot.LegacyBlueprintDirectoryExists),
                Row("Files", snapshot.BlueprintFileCount + " discovered", "INFO", "Supported extensions: " + string.Join(", ", snapshot.SupportedBlueprintFileExtensions) + "."),
                Row("Registered", snapshot.RegisteredBlueprintCount + "/" + snapshot.MaxBlueprintDefinitionCount, "INFO", "Mod-owned Dortelio blueprint definitions.")
            };

            // The registered list is already sorted by mod then id, so the eight shown are the
            // first in that order.
            foreach (var blueprint in snapshot.RegisteredBlueprints.Take(8))
            {
                rows.Add(Row(
                    blueprint.ModId + ":" + blueprint.BlueprintId,
                    blueprint.RecipeId.ToString(),
                    "READY",
                    string.IsNullOrWhiteSpace(blueprint.DisplayName) ? "Registered Dortelio blueprint." : blueprint.DisplayName));
            }

            foreach (var file in snapshot.BlueprintFiles.Take(6))
            {
                // Files without a mod id are labelled by file name instead; the value column shows
                // the '/' separated relative path.
                rows.Add(Row(
                    file.Source + " " + (string.IsNullOrWhiteSpace(file.ModId) ? file.FileName : file.ModId),
                    file.RelativePath,
                    "INFO",
                    file.SizeBytes + " bytes."));
            }

            return new MenuSectionSnapshot("Blueprints", rows);
        }

        /// <summary>
        /// Summarises the plan counters and the identities recorded for the last plan; item and
        /// recipe ids of 0 or less show as "none".
        /// </summary>
        private static MenuSectionSnapshot CreateActivitySection(BuildingSnapshot snapshot)
        {
            return new MenuSectionSnapshot(
                "Plan Activity", new[] {
                Row("Plans", snapshot.PlanRequestCount + " requested", "INFO", snapshot.AcceptedPlanCount + " accepted, " + snapshot.RejectedPlanCount + " rejected."),
                Row("Last Plan", snapshot.LastPlanKind + " / " + snapshot.LastPlanStatus, snapshot.LastPlanStatus, snapshot.LastPlanDetail),
                Row("Last Blueprint", LastBlueprint(snapshot), "INFO", "Last planned blueprint identity."),
                Row("Last Item", snapshot.LastPlanBlueprintItemId <= 0 ? "none" : snapshot.LastPlanBlueprintItemId.ToString(), "INFO", "Last planned blueprint item id."),
                Row("Last Recipe", snapshot.LastPlanRecipeId <= 0 ? "none" : snapshot.LastPlanRecipeId.ToString(), "INFO", "Last planned recipe id."),
                Row("Last File", string.IsNullOrWhiteSpace(snapshot.LastPlanRelativePath) ? "none" : snapshot.LastPlanRelativePath, "INFO", "Last planned blueprint file."),
                Row("Last Reason", snapshot.LastPlanReason, snapshot.LastPlanStatus, "Last building plan reason code.") });
        }

        /// <summary>
        /// Shows "mod:blueprint" only when both parts were recorded; item and file plans leave the
        /// blueprint id empty and show "none".
        /// </summary>
        private static string LastBlueprint(BuildingSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.LastPlanModId) || string.IsNullOrWhiteSpace(snapshot.LastPlanBlueprintId))
            {
                return "none";
            }

            return snapshot.LastPlanModId + ":" + snapshot.LastPlanBlueprintId;
        }

        /// <summary>
        /// Status is PENDING for a blank path, READY when the folder existed at the last scan, and
        /// CHECK otherwise; the full path is kept as detail.
        /// </summary>
        private static MenuRowSnapshot PathRow(string label, string path, bool exists)
        {
            return Row(
                label,
                ShortPath(path),
                string.IsNullOrWhiteSpace(path) ? "PENDING" : exists ? "READY" : "CHECK",
                path);
        }

        /// <summary>
        /// Shows only the last folder name, trimming trailing separators first, so
        /// ".../Blueprints/Mods/" shows "Mods"; a path with no name part is shown whole.
        /// </summary>
        private static string ShortPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "Unavailable";
            }

            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrWhiteSpace(name) ? path : name;
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }

        /// <summary>
        /// Records the current thread as the only one native actions accept, then subscribes to
        /// crafting-node creation so blueprints can finish preparation when the custom blueprint
        /// manager builds their node.
        /// </summary>
        private static void InitializeNativeBuilding()
        {
            _nativeThread = Environment.CurrentManagedThreadId;
            SonsSdk.Building.CustomBlueprintManager.OnCraftingNodeCreated.Subscribe(OnNativeBlueprintPrepared);
        }
        /// <summary>
        /// False until InitializeNativeBuilding has run, and false on every thread other than the
        /// recorded one.
        /// </summary>
        private static bool OnNativeThread => _nativeThread != 0 && Environment.CurrentManagedThreadId == _nativeThread;
        /// <summary>
        /// When a crafting node is created for a recipe owned by a published runtime blueprint,
        /// finishes that blueprint's preparation with the node's recipe. A blueprint already bound
        /// to a different recipe object is left alone. Only the first matching blueprint is
        /// handled, and exceptions from preparation are not caught here.
        /// </summary>
        private static void OnNativeBlueprintPrepared(StructureCraftingNode node)
        {
            if (!OnNativeThread || !node || !node._recipe) return;
            foreach (var blueprint in NativeBlueprints.Values)
                if (blueprint.RecipeId == node._recipe._id && IsBlueprintPublished(blueprint))
                {
                    if ((object)blueprint.Recipe != null && blueprint.Recipe != node._recipe) return;
                    FinishBlueprintPreparation(blueprint, node._recipe);
                    return;
                }
        }
        /// <summary>
        /// Public entry point. The core is kept separate so CompleteBlueprintFileImport can
        /// register while it already holds the busy flag.
        /// </summary>
        public static BuildingActionResult RegisterRuntimeBlueprint(string modId, string blueprintId, int recipeId, string displayName, GameObject prefab, out RuntimeBlueprint blueprint)
        {
            blueprint = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            try { return RegisterRuntimeBlueprintCore(modId, blueprintId, recipeId, displayName, prefab, out blueprint); }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// Validates the identity and inputs, publishes a new runtime registration and attempts
        /// immediate preparation. A rejection leaves nothing published. A failure after publication
        /// still hands back the handle, so the caller can retry preparation.
        /// </summary>
        private static BuildingActionResult RegisterRuntimeBlueprintCore(string modId, string blueprintId, int recipeId, string displayName, GameObject prefab, out RuntimeBlueprint blueprint)
        {
            blueprint = null;
            var attempted = false;
            RuntimeBlueprint created = null;
            string key = null;
            try
            {
                string normalizedMod, normalizedId, identityReason;
                if (!TryNormalizeBlueprint(modId, blueprintId, out normalizedMod, out normalizedId, out identityReason))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, identityReason);
                key = BlueprintKey(normalizedMod, normalizedId);
                RuntimeBlueprint current;
                // An existing identity is never replaced: the current handle is returned alongside
                // the rejection, so the caller can inspect or prepare it.
                if (NativeBlueprints.TryGetValue(key, out current))
                {
                    blueprint = current;
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false,
                        "This runtime identity is already registered. Use its handle to prepare or inspect it; it cannot be replaced.");
                }
                // Ids must exceed one because the crafting node prefab is checked against network
                // prefab id recipeId - 1, and the built prefab against recipeId.
                if (recipeId <= 1 || NativeBlueprints.Count >= MaxBlueprintDefinitionCount || !prefab || string.IsNullOrWhiteSpace(displayName))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "A live prepared prefab, display name, available registration slot and recipe ID greater than one are required.");
                StructureRecipe matchingRecipe;
                // The id must be free in the live recipe database and in both of the blueprint
                // manager's maps.
                if ((TryGetBuildingSystem(out var system) && system._recipeDatabase.TryGetRecipeById(recipeId, out matchingRecipe)) ||
                    SonsSdk.Building.CustomBlueprintManager.LoadedObjects.ContainsKey(recipeId) ||
                    SonsSdk.Building.CustomBlueprintManager.ProcessedObjects.ContainsKey(recipeId))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Recipe ID is already in use.");
                // A neighbouring id would collide with this blueprint's id pair. Recipe 5000 uses
                // 4999 and 5000, so a loaded 4999 or 5001 blocks it.
                foreach (var existingId in SonsSdk.Building.CustomBlueprintManager.LoadedObjects.Keys)
                    if (existingId == recipeId - 1 || existingId == recipeId + 1)
                        return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Recipe and ghost network IDs overlap another blueprint.");
                // The prefab must be a plain asset or a persistent template. It must have no
                // crafting node or network entity of its own, be active itself, and be either
                // outside every valid scene or in DontDestroyOnLoad.
                if (prefab.GetComponent<StructureCraftingNode>() || prefab.GetComponent<BoltEntity>() ||
                    !prefab.activeSelf || (prefab.scene.IsValid() && prefab.scene.name != "DontDestroyOnLoad"))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Supply an active-self asset prefab or persistent template, not a scene-owned object, crafting node or network entity.");
                var prefabColliders = prefab.GetComponents<BoxCollider>();
                // && binds before ||, so a parented prefab is refused unless it sits directly
                // under the hidden import root. Unit scale and at least one root BoxCollider are
                // required in every case.
                if (prefab.transform.parent && !IsImportedBlueprintSource(prefab) || prefab.transform.localScale != Vector3.one || prefabColliders.Length == 0)
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Supply a unit-scale root prefab with enabled non-trigger BoxColliders describing its placement footprint.");
                // The footprint is copied now; later edits to the prefab's colliders do not change
                // what preparation applies to the native node.
                var footprint = new BlueprintFootprintBox[prefabColliders.Length];
                for (var boxIndex = 0; boxIndex < prefabColliders.Length; boxIndex++)
                {
                    var collider = prefabColliders[boxIndex];
                    if (!collider.enabled || collider.isTrigger || !ValidFootprintBox(collider.center, collider.size))
                        return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Every root footprint box must be enabled, non-trigger, finite and positive in size.");
                    footprint[boxIndex] = new BlueprintFootprintBox(collider.center, collider.size);
                }
                // Inactive children count, so ingredients on disabled parts of the prefab are
                // still validated.
                var ingredients = prefab.GetComponentsInChildren<StructureCraftingNodeIngredient>(true);
                if (ingredients.Length == 0)
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Prepared ingredient components are required.");
                // Item ids are checked against the item database only when it exists. Every
                // ingredient also needs a renderer and a StructureGhostSwapper among its
                // descendants.
                foreach (var ingredient in ingredients)
                    if (!ingredient || ingredient.ItemId <= 0 || ((ItemDatabaseManager._instance && !ItemDatabaseManager.ItemById(ingredient.ItemId)) || !ingredient.GetComponentInChildren<Renderer>(true) || !ingredient.GetComponentInChildren<StructureGhostSwapper>(true)))
                        return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Every ingredient needs a valid item ID, authored visuals and ghost swappers.");
                // The registration name is "<mod>.<id>Recipe", built from the normalized identity.
                created = new RuntimeBlueprint(normalizedMod, normalizedId, displayName.Trim(), new SonsSdk.Building.ScrewStructureRegistration(prefab, recipeId, normalizedMod + "." + normalizedId + "Recipe"), footprint);
                // Reserved before TryRegister, so IsBlueprintPublished can match the handle as
                // soon as the registration appears in the manager's loaded objects.
                NativeBlueprints.Add(key, created);
                // Set before the native call, so a throw from TryRegister reports that native work
                // may have happened.
                attempted = true;
                SonsSdk.Building.CustomBlueprintManager.TryRegister(created.Registration);
                blueprint = created;
                // Preparation may stop at Registered when construction templates are not ready
                // yet; the handle is still returned.
                var prepared = PrepareBlueprintCore(created, ref attempted);
                return BuildingResult(prepared.Status, recipeId, attempted, prepared.Detail);
            }
            catch (Exception exception) 
            {
                // After an exception, the handle is kept only if the registration made it into the
                // manager; otherwise the finally block drops the reservation.
                if (created != null && IsBlueprintPublished(created)) blueprint = created;
                return BuildingResult(BuildingActionStatus.Failed, recipeId, attempted,
                    exception.Message + (blueprint != null ? " The source registration remains published." : ""));
            }
            finally { if (created != null && blueprint == null && key != null) NativeBlueprints.Remove(key); }
        }
        /// <summary>
        /// Retries preparation for an existing handle, for example after a scene load makes
        /// templates available. A failure here leaves the registration published.
        /// </summary>
        public static BuildingActionResult PrepareRuntimeBlueprint(RuntimeBlueprint blueprint)
        {
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            try { return PrepareBlueprintCore(blueprint, ref attempted); }
            catch (Exception exception) { return BuildingResult(BuildingActionStatus.Failed, blueprint?.RecipeId ?? 0, attempted, exception.Message + " Registration may already have been published; it was not rolled back."); }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// Runs native preparation for a published handle, and profile blueprints go through
        /// PrepareNativeProfile. Others need the building system, a loaded construction template, a
        /// live source prefab and an unchanged processed recipe. They are then set up as crafting
        /// nodes and finished, and must pass TryGetRuntimeBlueprintRecipe before reporting Ready.
        /// </summary>
        private static BuildingActionResult PrepareBlueprintCore(RuntimeBlueprint blueprint, ref bool attempted)
        {
            var recipeId = blueprint?.RecipeId ?? 0;
            // Stale handles are refused, such as one that was rolled back or whose registration
            // another object replaced.
            if (!IsBlueprintPublished(blueprint))
                return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "The handle is not the current published runtime registration.");
            if (blueprint.NativeProfile != null)
            {
                attempted = true;
                PrepareNativeProfile(blueprint);
                return BuildingResult(blueprint.Prepared ? BuildingActionStatus.Ready : BuildingActionStatus.Registered, recipeId, true,
                    blueprint.Prepared ? "Explicit native recipe and prefab graph is ready. No structure was placed." : "Explicit profile is published; the current native databases are not ready.");
            }
            StructureRecipe current;
            StructureCraftingSystem system;
            // "Not ready yet" is reported as Registered with the caller's attempted flag, so a
            // registration call still reports that it published.
            if (!TryGetBuildingSystem(out system) || !ConstructionTools.GetRecipe(25))
                return BuildingResult(BuildingActionStatus.Registered, recipeId, attempted, "Source registered. Native construction templates are not ready; scene activation or explicit preparation must finish before use.");
            if (!blueprint.Registration.prefab)
                return BuildingResult(BuildingActionStatus.Unavailable, recipeId, false, "The caller's source prefab has been destroyed.");
            // Once a blueprint is bound to a recipe object, a different object under the same id
            // in the processed map is treated as foreign.
            if ((object)blueprint.Recipe != null && SonsSdk.Building.CustomBlueprintManager.ProcessedObjects.TryGetValue(recipeId, out current) && current != blueprint.Recipe)
                return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "The processed recipe identity changed.");
            attempted = true;
            // Prefab initialization runs before the node setup that produces the processed recipe
            // read next.
            BlueprintRegistration.InitializePrefabs();
            SonsSdk.Building.CustomBlueprintManager.SetupObjectAsCraftingNode(blueprint.Registration);
            StructureRecipe recipe;
            if (!SonsSdk.Building.CustomBlueprintManager.ProcessedObjects.TryGetValue(recipeId, out recipe) || !recipe)
                return BuildingResult(BuildingActionStatus.Unavailable, recipeId, true, "The source is published but recipe preparation has not completed.");
            FinishBlueprintPreparation(blueprint, recipe);
            StructureRecipe ready;
            if (!TryGetRuntimeBlueprintRecipe(blueprint, out ready))
                return BuildingResult(BuildingActionStatus.Unavailable, recipeId, true, "Preparation returned, but current recipe identity/prefabs are not ready.");
            return BuildingResult(BuildingActionStatus.Ready, recipeId, true, "Native recipe and construction prefabs are registered. No structure was placed.");
        }
        /// <summary>
        /// Binds a processed recipe to the blueprint and rewrites the native node's colliders to
        /// the footprint. Prepared is cleared first and set only at the end, so any exception
        /// leaves the blueprint unprepared. The template must have between one and footprint-count
        /// root colliders.
        /// </summary>
        private static void FinishBlueprintPreparation(RuntimeBlueprint blueprint, StructureRecipe recipe)
        {
            blueprint.Prepared = false;
            if (blueprint.NativeProfile != null)
            {
                if (recipe != blueprint.NativeProfile.Recipe) throw new InvalidOperationException("The explicit native profile recipe was replaced.");
                PrepareNativeProfile(blueprint);
                return;
            }
            // Every ingredient needs a positive count and an id that the native item database
            // resolves.
            if (!ItemDatabaseManager._instance || recipe._ingredients == null || recipe._ingredients.Count == 0) throw new InvalidOperationException("The native item database and recipe ingredients must be ready.");
            foreach (var ingredient in recipe._ingredients)
                if (ingredient == null || ingredient.Count <= 0 || ingredient.ItemId <= 0 || !ItemDatabaseManager.ItemById(ingredient.ItemId)) throw new InvalidOperationException("A prepared blueprint ingredient does not resolve to a current native item.");
            var node = recipe._structureNodePrefab.GetComponent<StructureCraftingNode>();
            var authoredColliders = node.GetComponents<BoxCollider>();
            if (authoredColliders.Length == 0 || authoredColliders.Length > blueprint.Footprint.Count) throw new InvalidOperationException("The native construction template has an unexpected root collider layout.");
            blueprint.Recipe = recipe;
            recipe._displayName = blueprint.DisplayName;
            // Existing template colliders are reused in order and extra ones are added, copying
            // the trigger and enabled flags from the first. A 3-box footprint on a 1-collider
            // template adds two colliders.
            var colliders = new BoxCollider[blueprint.Footprint.Count];
            for (var index = 0; index < blueprint.Footprint.Count; index++)
            {
                var collider = index < authoredColliders.Length ? authoredColliders[index] : node.gameObject.AddComponent<BoxCollider>();
                if (index >= authoredColliders.Length)
                {
                    collider.isTrigger = authoredColliders[0].isTrigger;
                    collider.enabled = authoredColliders[0].enabled;
                }
                collider.center = blueprint.Footprint[index].Center;
                collider.size = blueprint.Footprint[index].Size;
                colliders[index] = collider;
            }
            // Reset before InitColliders. The checks below then require the native collider list
            // to hold exactly the footprint colliders, and GetMaxDiameter to report a finite
            // positive value.
            node._maxDiameter = 0f;
            node.InitColliders();
            var native = node.GetColliders();
            if (native == null || native.Count != colliders.Length)
                throw new InvalidOperationException("Native placement did not retain the authored footprint collider count.");
            foreach (var collider in colliders)
                if (!native.Contains(collider))
                    throw new InvalidOperationException("Native placement did not retain an authored footprint collider.");
            var diameter = node.GetMaxDiameter();
            if (!float.IsFinite(diameter) || diameter <= 0f)
                throw new InvalidOperationException("Native placement did not produce a finite positive footprint diameter.");
            blueprint.Prepared = true;
        }
        /// <summary>
        /// True when all three components are finite, neither NaN nor infinite.
        /// </summary>
        private static bool FiniteVector(Vector3 value) =>
            float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        /// <summary>
        /// Besides finite, positive sizes, the box corners must also be finite, which catches
        /// overflow. A center.x of 3e38 with a size.x of 1e38 gives a corner at 3.5e38, beyond
        /// float range, so the box is refused.
        /// </summary>
        private static bool ValidFootprintBox(Vector3 center, Vector3 size) =>
            FiniteVector(center) && FiniteVector(size) && size.x > 0f && size.y > 0f && size.z > 0f &&
            FiniteVector(center - size * .5f) && FiniteVector(center + size * .5f);
        /// <summary>
        /// Returns the processed recipe only when every link of the runtime chain is current. That
        /// means a published, Prepared handle with a live source prefab, a building system, and a
        /// processed entry equal to the bound recipe and the live database entry. The node prefab
        /// must be ready as network id recipeId - 1, and the built prefab as recipeId unless a
        /// native profile is purely free-form. Any exception reads as not ready.
        /// </summary>
        public static bool TryGetRuntimeBlueprintRecipe(RuntimeBlueprint blueprint, out StructureRecipe recipe)
        {
            recipe = null;
            if (!OnNativeThread) return false;
            try
            {
                StructureCraftingSystem system;
                StructureRecipe processed;
                if (!IsBlueprintPublished(blueprint) || !blueprint.Prepared || !blueprint.Registration.prefab || !TryGetBuildingSystem(out system) ||
                    !SonsSdk.Building.CustomBlueprintManager.ProcessedObjects.TryGetValue(blueprint.RecipeId, out processed) || !processed || ((object)blueprint.Recipe != null && processed != blueprint.Recipe))
                    return false;
                StructureRecipe current;
                if (!system._recipeDatabase.TryGetRecipeById(blueprint.RecipeId, out current) || current != processed ||
                    !RuntimePrefabReady(processed._structureNodePrefab, blueprint.RecipeId - 1) ||
                    ((blueprint.NativeProfile == null || !processed._useFreeFormStructures || processed._hybridFreeFormAndScrew) && !RuntimePrefabReady(processed._builtPrefab, blueprint.RecipeId)))
                    return false;
                if (blueprint.NativeProfile != null &&
                    (!ItemDatabaseManager._instance || !NativeProfileMatches(blueprint.NativeProfile, blueprint.RecipeId) || !NativeFreeFormDependenciesReady(blueprint.NativeProfile)))
                    return false;
                recipe = processed;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Adds a native book page for one or two prepared runtime blueprints of the same mod. The
        /// page id follows blueprint id rules, and its key must be unused. The page is appended to
        /// the book's page list and reserved under its key, so RemoveBookPage can later find that
        /// exact data.
        /// </summary>
        public static BuildingActionResult RegisterBookPage(string modId, string pageId, RuntimeBlueprint top, RuntimeBlueprint bottom, Texture2D background, string titleLocalizationId, out BuildingBookPage page)
        {
            page = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            try
            {
                string normalizedMod, normalizedPage, identityReason;
                if (!TryNormalizeBlueprint(modId, pageId, out normalizedMod, out normalizedPage, out identityReason))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, identityReason);
                StructureRecipe topRecipe;
                // The top recipe is required and must be prepared, while the bottom one is
                // optional. Both blueprints must belong to the page's normalized mod.
                if (!background || string.IsNullOrWhiteSpace(titleLocalizationId) || top == null ||
                    !string.Equals(top.ModId, normalizedMod, StringComparison.OrdinalIgnoreCase) ||
                    (bottom != null && !string.Equals(bottom.ModId, normalizedMod, StringComparison.OrdinalIgnoreCase)) ||
                    !TryGetRuntimeBlueprintRecipe(top, out topRecipe))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "Supply current mod-owned recipes, a live page texture and a title localization key.");
                StructureRecipe bottomRecipe = null;
                if (bottom != null && !TryGetRuntimeBlueprintRecipe(bottom, out bottomRecipe))
                    return BuildingResult(BuildingActionStatus.Unavailable, bottom.RecipeId, false, "Bottom recipe is not ready.");
                BlueprintBookController controller;
                if (!TryGetBook(out controller) || !CanEditBook())
                    return BuildingResult(BuildingActionStatus.Unavailable, 0, false, "Book data is unavailable or the book is currently in use.");
                var key = BlueprintKey(normalizedMod, normalizedPage);
                BuildingBookPage reserved;
                if (NativeBookPages.TryGetValue(key, out reserved))
                {
                    page = reserved;
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "Page identity is already reserved. Remove that exact page before replacing or rebinding it.");
                }
                if (NativeBookPages.Count >= MaxBlueprintDefinitionCount)
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "Book page registration limit reached.");
                attempted = true;
                // Localization for the recipes is initialised before the page references them.
                SonsSdk.Building.CustomBlueprintManager.InitRecipeLocalization(topRecipe);
                if (bottomRecipe) SonsSdk.Building.CustomBlueprintManager.InitRecipeLocalization(bottomRecipe);
                var data = new global::Sons.Crafting.BlueprintBookPageData
                {
                    _topRecipe = topRecipe,
                    _bottomRecipe = bottomRecipe,
                    _pageImage = background,
                    _pageTitleLocalizationId = titleLocalizationId.Trim()
                };
                // The handle records the book's page list and the page data, so removal targets
                // this exact entry.
                var created = new BuildingBookPage(normalizedMod, normalizedPage, controller._pages, data);
                controller._pages._pages.Add(data);
                page = created;
                // Reserved only after the page was added, so a throw from Add leaves no
                // reservation.
                NativeBookPages[key] = created;
                return BuildingResult(BuildingActionStatus.Ready, top.RecipeId, true, "Page added to native book data; it becomes available on the next normal book opening.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, 0, attempted, exception.Message);
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// Accepts only the exact handle currently reserved under its key. When the book data is
        /// still reachable, the page is removed, and the reservation is kept if the page is still
        /// present. When the book data is gone, the reservation is dropped without a native call.
        /// </summary>
        public static BuildingActionResult RemoveBookPage(BuildingBookPage page)
        {
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            try
            {
                var key = page == null ? null : BlueprintKey(page.ModId, page.PageId);
                BuildingBookPage reserved;
                if (page == null || !NativeBookPages.TryGetValue(key, out reserved) || !ReferenceEquals(reserved, page))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "Page handle is not current.");
                if (!CanEditBook())
                    return BuildingResult(BuildingActionStatus.Unavailable, 0, false, "Close the book before changing its pages.");
                if (page.Book && page.Book._pages != null)
                {
                    attempted = true;
                    // Removal targets the exact data object. If that object is still present
                    // afterwards, the reservation stays so the handle can be retried.
                    page.Book._pages.Remove(page.Page);
                    if (page.Book._pages.Contains(page.Page))
                        return BuildingResult(BuildingActionStatus.Failed, 0, true, "The exact page is still present; its reservation was retained.");
                }
                NativeBookPages.Remove(key);
                return BuildingResult(BuildingActionStatus.Removed, 0, attempted, "The registered page is no longer present.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, 0, attempted, exception.Message);
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// A handle is current only when this object is the one stored under its key and the
        /// blueprint manager holds exactly its registration for its recipe id; rolled-back or
        /// replaced handles fail.
        /// </summary>
        private static bool IsBlueprintPublished(RuntimeBlueprint blueprint)
        {
            RuntimeBlueprint current;
            return blueprint != null && NativeBlueprints.TryGetValue(BlueprintKey(blueprint.ModId, blueprint.BlueprintId), out current) && ReferenceEquals(current, blueprint) &&
                   SonsSdk.Building.CustomBlueprintManager.LoadedObjects.TryGetValue(blueprint.RecipeId, out var registered) && ReferenceEquals(registered, blueprint.Registration);
        }
        /// <summary>
        /// Requires the native thread, the crafting system singleton with a recipe list, and the
        /// screw structure manager working on that same recipe database.
        /// </summary>
        private static bool TryGetBuildingSystem(out StructureCraftingSystem system)
        {
            system = null;
            return OnNativeThread && SingletonBehaviour<StructureCraftingSystem>.TryGetInstance(out system) && system &&
                   system._recipeDatabase && system._recipeDatabase._recipes != null &&
                   SingletonBehaviour<ScrewStructureManager>._instance && SingletonBehaviour<ScrewStructureManager>._instance._database == system._recipeDatabase;
        }
        /// <summary>
        /// A prefab is ready when it carries an unattached network entity with the expected prefab
        /// id that EntityManager has registered. While Bolt runs, Bolt's prefab lookup must also
        /// map that id back to this prefab.
        /// </summary>
        private static bool RuntimePrefabReady(GameObject prefab, int expectedId)
        {
            if (!prefab) return false;
            var entity = prefab.GetComponent<BoltEntity>();
            if (!entity || entity._prefabId != expectedId || entity.isAttached) return false;
            var registered = false;
            foreach (var candidate in SonsSdk.Networking.EntityManager.RegisteredEntities)
                if (candidate == entity) { registered = true; break; }
            return registered && (!BoltNetwork.isRunning || (Bolt.PrefabDatabase._lookup != null && Bolt.PrefabDatabase._lookup.TryGetValue(entity.prefabId, out var loaded) && loaded == prefab));
        }
        /// <summary>
        /// Looks for the book controller on the held prefab of item id 552. It is unavailable off
        /// the native thread, on a dedicated server, or before the item database exists.
        /// </summary>
        private static bool TryGetBook(out BlueprintBookController controller)
        {
            controller = null;
            if (!OnNativeThread || GameRuntime.Environment.IsDedicatedServer || !ItemDatabaseManager._instance) return false;
            var heldPrefab = ItemTools.GetHeldPrefab(552);
            if (!heldPrefab) return false;
            controller = heldPrefab.GetComponent<BlueprintBookController>();
            return controller && controller._pages && controller._pages._pages != null;
        }
        /// <summary>
        /// With no local inventory, editing is allowed. Otherwise the player must be in world and
        /// not mid-action, and HasInSlotOrNextSlot must report item 552 for neither hand.
        /// </summary>
        private static bool CanEditBook()
        {
            var inventory = TheForest.Utils.LocalPlayer.Inventory;
            if (!inventory) return true;
            return TheForest.Utils.LocalPlayer.IsInWorld && !TheForest.Utils.LocalPlayer.IsInMidAction &&
                   !inventory.HasInSlotOrNextSlot(global::Sons.Items.Core.EquipmentSlot.Left, 552) &&
                   !inventory.HasInSlotOrNextSlot(global::Sons.Items.Core.EquipmentSlot.Right, 552);
        }
        private static bool CanUseNativeBook()
        {
            if (!OnNativeThread) return false;
            try
            {
                return TryGetBook(out _) && CanEditBook();
            }
            catch { return false; }
        }
        /// <summary>
        /// Checks the thread first, then the busy flag. On success it sets the flag, which every
        /// caller clears in its finally block. A building action called from inside another one on
        /// the same thread is Rejected.
        /// </summary>
        private static bool TryEnterNative(out BuildingActionResult rejected)
        {
            rejected = null;
            if (!OnNativeThread) rejected = BuildingResult(BuildingActionStatus.Unavailable, 0, false, "Call on the loader's initialized Unity thread. No work was queued.");
            else if (_nativeBusy) rejected = BuildingResult(BuildingActionStatus.Rejected, 0, false, "A building action is already executing; recursive actions are not supported.");
            if (rejected != null) return false;
            _nativeBusy = true;
            return true;
        }
        private static BuildingActionResult BuildingResult(BuildingActionStatus status, int recipeId, bool attempted, string detail) => new BuildingActionResult(status, recipeId, attempted, detail);
        /// <summary>
        /// Enters interactive native placement for a recipe. The player needs a ready placement
        /// action and must not already be placing, building or mid-action. The recipe must exist
        /// with the prefabs its mode needs, any runtime blueprint owning the id must be fully
        /// prepared, and the recipe must count as discovered under the current creative setting.
        /// </summary>
        public static BuildingActionResult BeginRecipePlacement(int recipeId)
        {
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            try
            {
                PlayerStructurePlaceAction action;
                StructureCraftingSystem system;
                StructureRecipe recipe;
                if (!TryGetLocalPlacement(out action, out system))
                    return BuildingResult(BuildingActionStatus.Unavailable, recipeId, false, "The local native placement action is not ready.");
                if (action.InPlacementMode || system.InBuildMode || TheForest.Utils.LocalPlayer.IsInMidAction)
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "The player is already placing, constructing or performing another action.");
                // Free-form-only recipes may lack a built prefab; screw and hybrid recipes need
                // one.
                if (!system._recipeDatabase.TryGetRecipeById(recipeId, out recipe) || !recipe || !recipe._structureNodePrefab ||
                    ((!recipe._useFreeFormStructures || recipe._hybridFreeFormAndScrew) && !recipe._builtPrefab))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "The requested native recipe and prefabs are not available.");
                // Every registered runtime blueprint with this id must pass the readiness check;
                // recipes not owned by a runtime blueprint skip it.
                foreach (var registered in NativeBlueprints.Values)
                {
                    StructureRecipe current;
                    if (registered.RecipeId == recipeId && !TryGetRuntimeBlueprintRecipe(registered, out current))
                        return BuildingResult(BuildingActionStatus.Unavailable, recipeId, false, "The registered blueprint has not finished native preparation in this session.");
                }
                var creativeMode = GameSetupManager.GetSetting("GameSetting.Survival.CreativeMode", false);
                bool discovered;
                if (!BlueprintBookController.CheckPageIsDiscovered(recipe, creativeMode, out discovered))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "The native recipe has not been discovered for this game mode.");
                attempted = true;
                action.EnterPlacementMode(recipe, false, false, Vector3.forward);
                // Success means the action is in placement mode with an operation for this exact
                // recipe object.
                if (!action || !action.InPlacementMode || action._activePlaceOperation == null || action._activePlaceOperation.Recipe != recipe)
                    return BuildingResult(BuildingActionStatus.Unavailable, recipeId, true, "Native placement entry returned without the requested active recipe.");
                return BuildingResult(BuildingActionStatus.PlacementStarted, recipeId, true, "Native interactive placement started. Use normal input or an explicit current-placement action to continue.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, recipeId, attempted, exception.Message + (attempted ? " Native placement may have partially started; no automatic retry or rollback was performed." : ""));
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// Checked outside the busy guard and then again inside BeginRecipePlacement, which
        /// enforces the same conditions.
        /// </summary>
        public static BuildingActionResult BeginBlueprintPlacement(RuntimeBlueprint blueprint)
        {
            StructureRecipe recipe;
            if (!TryGetRuntimeBlueprintRecipe(blueprint, out recipe))
                return BuildingResult(BuildingActionStatus.Unavailable, blueprint?.RecipeId ?? 0, false, "Runtime blueprint is not ready on the Unity thread.");
            return BeginRecipePlacement(recipe._id);
        }
        /// <summary>
        /// Read-only probe. It does not take the busy flag, so it also answers while another
        /// building action is running on the native thread.
        /// </summary>
        public static bool TryGetCurrentPlacement(out int recipeId, out bool hasValidTarget)
        {
            recipeId = 0;
            hasValidTarget = false;
            if (!OnNativeThread) return false;
            try
            {
                PlayerStructurePlaceAction action;
                StructureCraftingSystem system;
                if (!TryGetLocalPlacement(out action, out system) || !action.InPlacementMode || action._activePlaceOperation == null || !action._activePlaceOperation.Recipe)
                    return false;
                recipeId = action._activePlaceOperation.Recipe._id;
                hasValidTarget = action._activePlaceOperation.HasValidPlacementTarget;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Unobserved submission: no hooks are installed and no receipt is produced.
        /// </summary>
        public static BuildingActionResult SubmitCurrentPlacement(int expectedRecipeId) => ActOnCurrentPlacement(expectedRecipeId, cancel: false);
        /// <summary>
        /// The observed form requires the operation object the caller saw and fills a receipt of
        /// the nodes captured during native placement. Without an operation it fails without
        /// acting.
        /// </summary>
        public static BuildingActionResult SubmitCurrentPlacement(
            int expectedRecipeId,
            PlayerStructurePlaceAction.IPlaceOperation expectedOperation,
            out PlacementReceipt receipt)
        {
            receipt = null;
            return expectedOperation == null
                ? BuildingResult(BuildingActionStatus.Rejected, expectedRecipeId, false, "An exact current native operation is required for observed submission.")
                : ActOnCurrentPlacement(expectedRecipeId, cancel: false, out receipt, expectedOperation);
        }
        public static BuildingActionResult CancelCurrentPlacement(int expectedRecipeId) => ActOnCurrentPlacement(expectedRecipeId, cancel: true);
        private static BuildingActionResult ActOnCurrentPlacement(int expectedRecipeId, bool cancel)
        {
            PlacementReceipt ignored;
            return ActOnCurrentPlacement(expectedRecipeId, cancel, out ignored, null);
        }
        /// <summary>
        /// Submits or cancels the current native placement after confirming it still matches the
        /// expected recipe id and, when given, the exact operation. For observed submissions the
        /// hooks are installed, and a receipt is exposed through the thread-static field for the
        /// duration of the native call.
        /// </summary>
        private static BuildingActionResult ActOnCurrentPlacement(
            int expectedRecipeId,
            bool cancel,
            out PlacementReceipt receipt,
            PlayerStructurePlaceAction.IPlaceOperation expectedOperation)
        {
            receipt = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            try
            {
                PlayerStructurePlaceAction action;
                StructureCraftingSystem system;
                if (!TryGetLocalPlacement(out action, out system) || !action.InPlacementMode)
                    return BuildingResult(BuildingActionStatus.Unavailable, expectedRecipeId, false, "There is no current local placement.");
                var operation = action._activePlaceOperation;
                if (operation == null || !operation.Recipe || operation.Recipe._id != expectedRecipeId)
                    return BuildingResult(BuildingActionStatus.Rejected, expectedRecipeId, false, "The current native placement recipe no longer matches.");
                // Operations are compared by native pointer, so a new operation for the same
                // recipe is still refused.
                if (expectedOperation != null && operation.Pointer != expectedOperation.Pointer)
                    return BuildingResult(BuildingActionStatus.Rejected, expectedRecipeId, false, "The native placement operation was replaced.");
                // Cancelling does not need a valid target; submitting does.
                if (!cancel && !operation.HasValidPlacementTarget)
                    return BuildingResult(BuildingActionStatus.Rejected, expectedRecipeId, false, "Native placement has no valid target.");
                if (expectedOperation != null)
                {
                    string prepareDetail;
                    if (!EnsurePlacementObservationHooks(out prepareDetail))
                        return BuildingResult(BuildingActionStatus.Unavailable, expectedRecipeId, false, prepareDetail);
                    receipt = new PlacementReceipt(system, operation.Recipe, _nativeThread);
                    // The prefix on PlaceStructureNode observes only while this field is set, so
                    // nodes created by unrelated placements are not captured.
                    _placementReceipt = receipt;
                }
                attempted = true;
                if (cancel) action.OnCancelPlacement();
                else action.OnPlaceStructureNode();
                // Marks that the native submit returned rather than threw; the receipt keeps
                // whatever the hooks captured during the call.
                if (receipt != null) receipt.SubmitReturned = true;
                // Cancellation is reported as PlacementCancelled only when the action survived and
                // left placement mode; every other outcome is reported as Submitted.
                return BuildingResult(
                    cancel && action && !action.InPlacementMode ? BuildingActionStatus.PlacementCancelled : BuildingActionStatus.Submitted,
                    expectedRecipeId,
                    true,
                    cancel ? "Native cancellation returned; no construction completion was requested." : "Native placement was submitted. World creation and multiplayer acceptance are not confirmed by this result.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, expectedRecipeId, attempted, exception.Message + (attempted ? " Native side effects may have occurred; do not blindly retry." : ""));
            }
            finally { _placementReceipt = null; _nativePlacementScope = null; _nativeBusy = false; }
        }
        public static BuildingActionResult SubmitConstructionIngredient(StructureCraftingNode expectedNode) => ActOnCurrentConstruction(expectedNode, cancel: false);
        public static BuildingActionResult CancelCurrentConstruction(StructureCraftingNode expectedNode) => ActOnCurrentConstruction(expectedNode, cancel: true);
        /// <summary>
        /// Adds an ingredient to, or cancels, the node the player is currently building. The node
        /// must be alive, active, not pending destroy, and the system's active node, with the
        /// system in build mode. The player's crafting action must be bound to the same system and
        /// inventory, and in multiplayer the node must be attached.
        /// </summary>
        private static BuildingActionResult ActOnCurrentConstruction(StructureCraftingNode expectedNode, bool cancel)
        {
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            var recipeId = 0;
            try
            {
                StructureCraftingSystem system;
                if (!LocalBuildingPlayerReady() || !TryGetBuildingSystem(out system) || !expectedNode || !expectedNode.isActiveAndEnabled || expectedNode._pendingDestroy ||
                    system.ActiveStructureNode != expectedNode || !system.InBuildMode)
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "The expected live node is not the player's current native construction target.");
                var action = TheForest.Utils.LocalPlayer.SpecialActions.GetComponentInChildren<PlayerStructureCraftingAction>();
                if (!action || !action.isActiveAndEnabled || !action.InBuildMode || action._structureCraftingSystem != system || action._inventory != TheForest.Utils.LocalPlayer.Inventory || TheForest.Utils.LocalPlayer.IsInMidAction)
                    return BuildingResult(BuildingActionStatus.Unavailable, 0, false, "The local native crafting action is unavailable or busy.");
                recipeId = expectedNode._recipe ? expectedNode._recipe._id : 0;
                if (BoltNetwork.isRunning && (!expectedNode.entity || !expectedNode.entity.isAttached))
                    return BuildingResult(BuildingActionStatus.Unavailable, recipeId, false, "The construction node is not attached to the current multiplayer session.");
                // The native handlers take an input callback context; a default one is passed
                // because no real input event exists.
                var context = new UnityEngine.InputSystem.InputAction.CallbackContext();
                attempted = true;
                if (cancel) action.OnCancelStructure(context);
                else action.OnAddIngredientToStructureAction(context);
                return BuildingResult(BuildingActionStatus.Submitted, recipeId, true,
                    cancel ? "Native cancellation/refund request submitted; authoritative removal is not confirmed." :
                             "Native ingredient action submitted; progress, inventory consumption and completion are not confirmed.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, recipeId, attempted, exception.Message + (attempted ? " Native side effects may have occurred; do not blindly retry." : ""));
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// The local player must be fully present and in world, with no dedicated server, no pause
        /// menu, and no equipment authority held by inventory enforcement. In multiplayer the
        /// player must also own an attached entity.
        /// </summary>
        private static bool LocalBuildingPlayerReady()
        {
            return OnNativeThread && !GameRuntime.Environment.IsDedicatedServer && TheForest.Utils.LocalPlayer.PlayerBase &&
                   TheForest.Utils.LocalPlayer.Inventory && TheForest.Utils.LocalPlayer.SpecialActions && TheForest.Utils.LocalPlayer.AnimControl &&
                   TheForest.Utils.LocalPlayer.IsInWorld && !PauseMenu.IsActive && !PlayerInventoryEnforcement.IsEquipmentAuthorityHeld(TheForest.Utils.LocalPlayer.Inventory) &&
                   (!BoltNetwork.isRunning || (TheForest.Utils.LocalPlayer.Entity && TheForest.Utils.LocalPlayer.Entity.isAttached && TheForest.Utils.LocalPlayer.Entity.isOwner));
        }
        /// <summary>
        /// Returns the placement action only if it is active and bound to the same inventory and
        /// crafting system as the local player.
        /// </summary>
        private static bool TryGetLocalPlacement(out PlayerStructurePlaceAction action, out StructureCraftingSystem system)
        {
            action = null;
            system = null;
            if (!LocalBuildingPlayerReady() || !TryGetBuildingSystem(out system)) return false;
            action = TheForest.Utils.LocalPlayer.SpecialActions.GetComponentInChildren<PlayerStructurePlaceAction>();
            return action && action.isActiveAndEnabled && action._inventory == TheForest.Utils.LocalPlayer.Inventory && action._structureCraftingSystem == system;
        }
        private static bool CanUseNativePlacement()
        {
            if (!OnNativeThread) return false;
            try
            {
                PlayerStructurePlaceAction action;
                StructureCraftingSystem system;
                return TryGetLocalPlacement(out action, out system);
            }
            catch { return false; }
        }
        /// <summary>
        /// Each reader returns false off the native thread or on any exception, leaving the out
        /// value false.
        /// </summary>
        public static bool TryReadCreativeMode(out bool enabled)
        {
            enabled = false;
            if (!OnNativeThread) return false;
            try
            {
                enabled = GameSetupManager.GetCreativeModeSetting();
                return true;
            }
            catch { return false; }
        }
        public static bool TryReadInstantBuild(out bool enabled)
        {
            enabled = false;
            if (!OnNativeThread) return false;
            try
            {
                StructureCraftingSystem system;
                if (!TryGetActiveCraftingSystem(out system)) return false;
                enabled = system.InstantBuild;
                return true;
            }
            catch { return false; }
        }
        public static bool TryReadStructureGhosts(out bool active)
        {
            active = false;
            if (!OnNativeThread) return false;
            try
            {
                StructureCraftingSystem system;
                if (!TryGetActiveCraftingSystem(out system)) return false;
                active = system._ghostsAreActive;
                return true;
            }
            catch { return false; }
        }
        public static BuildingActionResult SetCreativeMode(bool enabled) => SetMode(Mode.Creative, enabled);
        public static BuildingActionResult SetInstantBuild(bool enabled) => SetMode(Mode.InstantBuild, enabled);
        public static BuildingActionResult SetStructureGhostsActive(bool active) => SetMode(Mode.StructureGhosts, active);
        /// <summary>
        /// Changes creative mode, instant build or ghost visibility. It requires a recognized game
        /// build, a game scene with the local player in world, and either single player or the
        /// multiplayer host. The result is Submitted because the setters give no confirmation that
        /// the state changed.
        /// </summary>
        private static BuildingActionResult SetMode(Mode mode, bool enabled)
        {
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            try
            {
                if (!GameBuild.IsRecognized || !GameRuntime.IsGameScene || !TheForest.Utils.LocalPlayer.IsInWorld)
                    return BuildingResult(BuildingActionStatus.Unavailable, 0, false, "Construction modes require a local player in a recognized game world.");
                if (BoltNetwork.isRunning ? !BoltNetwork.isServer : !TheForest.Utils.GameSetup.IsSinglePlayer)
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "Construction modes require a single-player world or the multiplayer host.");
                if (mode == Mode.Creative)
                {
                    attempted = true;
                    GameSetupManager.SetCreativeModeSetting(enabled);
                }
                else
                {
                    StructureCraftingSystem system;
                    if (!TryGetActiveCraftingSystem(out system))
                        return BuildingResult(BuildingActionStatus.Unavailable, 0, false, "Structure crafting system is not active");
                    attempted = true;
                    if (mode == Mode.InstantBuild) system.InstantBuild = enabled;
                    else system.ActivateAllGhosts(enabled);
                }
                return BuildingResult(BuildingActionStatus.Submitted, 0, true, "The native construction mode call returned; the requested state is not confirmed.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, 0, attempted, exception.Message + (attempted ? " Native side effects may have occurred; do not blindly retry." : ""));
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// Looser than TryGetBuildingSystem: only the singleton and its active game object are
        /// checked, with no thread or database checks, so callers perform the thread check
        /// themselves.
        /// </summary>
        private static bool TryGetActiveCraftingSystem(out StructureCraftingSystem system)
        {
            system = SingletonBehaviour<StructureCraftingSystem>._instance;
            if (!system) return false;
            var go = system.gameObject;
            return go && go.activeInHierarchy;
        }
        /// <summary>
        /// Starts loading the glTF or GLB source of a registered definition into the hidden source
        /// root. The recipe id must exceed one and be free, the identity must not already be a
        /// runtime blueprint, and the footprint must be non-empty and valid. Fewer than 16 imports
        /// may be pending, and none for the same recipe. CompleteBlueprintFileImport finishes the
        /// work later.
        /// </summary>
        public static BuildingActionResult BeginBlueprintFileImport(string modId, string blueprintId, IReadOnlyList<BlueprintFootprintBox> footprint, out BlueprintFileImport import)
        {
            import = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            GLTFSceneImporter loader = null;
            var recipeId = 0;
            var attempted = false;
            try
            {
                string normalizedMod, normalizedId, identityReason;
                if (!TryNormalizeBlueprint(modId, blueprintId, out normalizedMod, out normalizedId, out identityReason))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, identityReason);
                BlueprintDefinitionSnapshot definition;
                if (!TryFindRegisteredBlueprint(normalizedMod, normalizedId, out definition) || string.IsNullOrWhiteSpace(definition.SourceRelativePath))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "Register a mod blueprint definition with its source asset path first.");
                recipeId = definition.RecipeId;
                var extension = Path.GetExtension(definition.SourceRelativePath);
                if (!string.Equals(extension, ".gltf", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".glb", StringComparison.OrdinalIgnoreCase))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Only SDK glTF/GLB assets can be imported; game structure saves and other file formats are not supported.");
                if (recipeId <= 1 || NativeBlueprints.ContainsKey(BlueprintKey(normalizedMod, normalizedId)) || SonsSdk.Building.CustomBlueprintManager.LoadedObjects.ContainsKey(recipeId) ||
                    BlueprintImports.Count >= MaxPendingBlueprintImports)
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "The runtime identity/recipe is reserved, invalid, or the pending import limit was reached.");
                foreach (var pending in BlueprintImports)
                    if (pending.Definition.RecipeId == recipeId)
                        return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "An import is already pending for this recipe.");
                if (footprint == null || footprint.Count == 0)
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "An explicit authored box footprint is required.");
                // The footprint is copied, so later changes to the caller's list do not affect the
                // import.
                var boxes = new BlueprintFootprintBox[footprint.Count];
                for (var index = 0; index < boxes.Length; index++)
                {
                    boxes[index] = footprint[index];
                    if (!ValidFootprintBox(boxes[index].Center, boxes[index].Size))
                        return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Footprint boxes must be finite with positive size.");
                }
                // The path is resolved under the mod's blueprint directory again at import time,
                // so a source removed since registration is refused here.
                var sourcePath = GetModBlueprintFilePath(normalizedMod, definition.SourceRelativePath);
                if (!File.Exists(sourcePath))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "The registered source asset does not exist.");
                attempted = true;
                SdkResources.RegisterAssetImporters();
                // Created once: inactive, kept across scene loads and hidden. Imported scenes
                // under it neither render nor run, and IsImportedBlueprintSource can identify
                // them.
                if (!_importedBlueprintSources)
                {
                    _importedBlueprintSources = new GameObject("Dortelio Blueprint Sources");
                    _importedBlueprintSources.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_importedBlueprintSources);
                    _importedBlueprintSources.hideFlags = HideFlags.HideAndDontSave;
                }
                // Materials are skipped on a dedicated server; the imported scene is parented
                // under the hidden source root.
                loader = new GLTFSceneImporter(sourcePath, new ImportOptions
                {
                    ProcessMaterials = !GameRuntime.Environment.IsDedicatedServer,
                    SceneParent = _importedBlueprintSources.transform
                });
                var created = new BlueprintFileImport(definition, boxes, loader);
                // The load runs asynchronously; the handle is tracked as pending only after the
                // task has started.
                created.LoadTask = loader.LoadSceneAsync();
                BlueprintImports.Add(created);
                import = created;
                return BuildingResult(BuildingActionStatus.ImportStarted, recipeId, true,
                    "Asset loading started. Complete the import on the Unity thread after IsLoadCompleted; no recipe or structure has been created by this result.");
            }
            catch (Exception exception)
            {
                // If the importer exists but no handle was handed out, it is disposed and its
                // created object destroyed.
                if (loader != null && import == null) ReleaseBlueprintImporter(loader, true);
                return BuildingResult(BuildingActionStatus.Failed, recipeId, attempted, exception.Message);
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// Turns a finished import into a runtime blueprint. It never waits: an unfinished load
        /// returns Unavailable. Once the load has completed, the import is released whatever the
        /// outcome, and the imported object is destroyed unless the returned blueprint's
        /// registration uses it.
        /// </summary>
        public static BuildingActionResult CompleteBlueprintFileImport(BlueprintFileImport import, out RuntimeBlueprint blueprint)
        {
            blueprint = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var completed = false;
            var attempted = false;
            try
            {
                if (import == null || !BlueprintImports.Contains(import))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "This is not a pending import handle.");
                if (!import.IsLoadCompleted)
                    return BuildingResult(BuildingActionStatus.Unavailable, import.RecipeId, false, "The importer is still running; no synchronous wait was performed.");
                // Set before GetResult, so a faulted load is still released, and its source
                // destroyed, in the finally block; GetResult rethrows the load's exception, which
                // the catch reports as Failed.
                completed = true;
                import.LoadTask.GetAwaiter().GetResult();
                var definition = import.Definition;
                BlueprintDefinitionSnapshot current;
                // The definition must be the same object as when the import began; re-registering
                // or unregistering during the load invalidates the import.
                if (!TryFindRegisteredBlueprint(definition.ModId, definition.BlueprintId, out current) || !ReferenceEquals(current, definition))
                    return BuildingResult(BuildingActionStatus.Rejected, import.RecipeId, false, "The registered definition changed while its asset was loading.");
                var prefab = import.Loader.CreatedObject;
                // The importer's object must sit directly under the inactive root, be active
                // itself, be at unit scale, and have no root BoxCollider yet, because the
                // footprint boxes are added below.
                if (!prefab || !IsImportedBlueprintSource(prefab) || !prefab.activeSelf || prefab.transform.localScale != Vector3.one ||
                    prefab.GetComponents<BoxCollider>().Length != 0)
                    return BuildingResult(BuildingActionStatus.Rejected, import.RecipeId, false, "The importer did not return an active-self, unit-scale source under the inactive source root, or it supplied an unexpected root collider.");
                var ingredients = prefab.GetComponentsInChildren<StructureCraftingNodeIngredient>(true);
                if (ingredients.Length == 0)
                    return BuildingResult(BuildingActionStatus.Rejected, import.RecipeId, false, "The imported asset has no SDK ItemId ingredients; no recipe was registered.");
                attempted = true;
                // Each renderer under an ingredient gets a StructureGhostSwapper if it lacks one,
                // which RegisterRuntimeBlueprintCore requires.
                foreach (var ingredient in ingredients)
                {
                    foreach (var renderer in ingredient.GetComponentsInChildren<Renderer>(true))
                        if (!renderer.GetComponent<StructureGhostSwapper>())
                            renderer.gameObject.AddComponent<StructureGhostSwapper>();
                    ingredient.OnValidate();
                }
                // The footprint boxes become root colliders, so the core registration derives the
                // same footprint from the prefab.
                foreach (var box in import.Boxes)
                {
                    var boxCollider = prefab.AddComponent<BoxCollider>();
                    boxCollider.center = box.Center;
                    boxCollider.size = box.Size;
                    boxCollider.isTrigger = false;
                    boxCollider.enabled = true;
                }
                prefab.hideFlags = HideFlags.HideAndDontSave;
                // Runs the core directly because this method already holds the busy flag.
                var registration = RegisterRuntimeBlueprintCore(
                    definition.ModId, definition.BlueprintId, definition.RecipeId, definition.DisplayName, prefab, out blueprint);
                return BuildingResult(registration.Status, registration.RecipeId, attempted || registration.NativeCallAttempted, registration.Detail);
            }
            catch (Exception exception) 
            { 
                return BuildingResult(BuildingActionStatus.Failed, import?.RecipeId ?? 0, attempted,
                    exception.Message);
            }
            finally
            {
                if (completed)
                {
                    // The object is kept only when the blueprint handed back owns it. An existing
                    // blueprint returned with a rejection has a different prefab, so the import's
                    // object is destroyed.
                    var ownsPrefab = blueprint != null && ReferenceEquals(blueprint.Registration.prefab, import.Loader.CreatedObject);
                    ReleaseBlueprintFileImport(import, !ownsPrefab);
                }
                _nativeBusy = false;
            }
        }
        /// <summary>
        /// Releases a finished import without registering anything and destroys its object. The
        /// detail reports release errors first, then any load failure.
        /// </summary>
        public static BuildingActionResult DiscardBlueprintFileImport(BlueprintFileImport import)
        {
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            try
            {
                if (import == null || !BlueprintImports.Contains(import))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "This is not a pending import handle.");
                if (!import.IsLoadCompleted)
                    return BuildingResult(BuildingActionStatus.Unavailable, import.RecipeId, false, "The importer is still running; finish loading before discarding it.");
                var loadFailure = import.LoadTask.Exception;
                var cleanupFailure = ReleaseBlueprintFileImport(import, true);
                return BuildingResult(cleanupFailure == null ? BuildingActionStatus.Submitted : BuildingActionStatus.Failed, import.RecipeId, true,
                    cleanupFailure != null ? "Import cleanup failed: " + cleanupFailure :
                    loadFailure == null ? "Importer released and unpublished source destruction requested." :
                        "Importer released and unpublished source destruction requested after load failure: " + loadFailure.GetBaseException().Message);
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// True only for direct children of the hidden root, and only while the root is still
        /// inactive.
        /// </summary>
        private static bool IsImportedBlueprintSource(GameObject prefab) =>
            _importedBlueprintSources && !_importedBlueprintSources.activeSelf && prefab &&
            prefab.transform.parent == _importedBlueprintSources.transform;
        /// <summary>
        /// Releases the importer, forgets the handle, and marks it released with the release
        /// detail, which is null when every step succeeded.
        /// </summary>
        private static string ReleaseBlueprintFileImport(BlueprintFileImport import, bool discardSource)
        {
            var detail = ReleaseBlueprintImporter(import.Loader, discardSource);
            BlueprintImports.Remove(import);
            import.Release(detail);
            return detail;
        }
        /// <summary>
        /// Destroys the created object when asked and always disposes the importer. Errors from
        /// both steps are joined with "; " and reported rather than thrown.
        /// </summary>
        private static string ReleaseBlueprintImporter(GLTFSceneImporter loader, bool discardSource)
        {
            string detail = null;
            if (discardSource)
            {
                try { if (loader.CreatedObject) UnityEngine.Object.Destroy(loader.CreatedObject); }
                catch (Exception exception) { detail = exception.Message; BlueprintRegistration.ReportPrefabCleanupFailure(exception); }
            }
            try { loader.Dispose(); }
            catch (Exception exception) { detail = detail == null ? exception.Message : detail + "; " + exception.Message; BlueprintRegistration.ReportPrefabCleanupFailure(exception); }
            return detail;
        }
        /// <summary>
        /// Attaches an observation to one live construction node registered with the current
        /// system. In multiplayer, the node's entity must be attached with a non-zero network id
        /// that Bolt resolves back to the same entity. If attaching throws, the observation is
        /// disposed and the error is reported as Failed.
        /// </summary>
        public static BuildingActionResult ObserveConstruction(StructureCraftingNode node, out ConstructionObservation observation)
        {
            observation = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var attempted = false;
            try
            {
                StructureCraftingSystem system;
                if (!node || node._pendingDestroy || !node._recipe || !TryGetBuildingSystem(out system) || system._activeStructureNodes == null ||
                    !system._activeStructureNodes.Contains(node) || node._structureCraftingSystem != system)
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, "Pass the exact live node registered with the current native construction system.");
                ulong? networkId = null;
                if (BoltNetwork.isRunning)
                {
                    var entity = node.entity;
                    if (!entity || !entity.isAttached || entity.networkId.PackedValue == 0UL || BoltNetwork.FindEntity(entity.networkId) != entity)
                        return BuildingResult(BuildingActionStatus.Unavailable, node._recipe._id, false, "The node does not have a current attached network identity.");
                    networkId = entity.networkId.PackedValue;
                }
                var attachment = new ConstructionObservation(node, system, _nativeThread, networkId);
                observation = attachment;
                attempted = true;
                try { attachment.Attach(); }
                catch { attachment.Dispose(); observation = null; throw; }
                return BuildingResult(BuildingActionStatus.Ready, attachment.RecipeId, true,
                    "Exact-node observation attached. Completion events and native results are retained separately, without declaring build or replication success.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, observation?.RecipeId ?? 0, attempted,
                    exception.Message + (observation != null ? " Retain the handle and retry disposal on the Unity thread." : ""));
            }
            finally { _nativeBusy = false; }
        }
        /// <summary>
        /// Registers a fully authored native profile instead of a prefab to convert. The recipe id
        /// comes from the profile's recipe; it must pass the profile checks, be unused, and have no
        /// loaded neighbouring id. The registration is then published and prepared through
        /// PrepareNativeProfile.
        /// </summary>
        public static BuildingActionResult RegisterPreparedRuntimeBlueprint(
            string modId,
            string blueprintId,
            BuildingNativeProfile profile,
            out RuntimeBlueprint blueprint)
        {
            blueprint = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected)) return rejected;
            var recipeId = 0;
            var attempted = false;
            RuntimeBlueprint created = null;
            string key = null;
            try
            {
                string normalizedMod, normalizedId, identityReason;
                if (!TryNormalizeBlueprint(modId, blueprintId, out normalizedMod, out normalizedId, out identityReason))
                    return BuildingResult(BuildingActionStatus.Rejected, 0, false, identityReason);
                key = BlueprintKey(normalizedMod, normalizedId);
                RuntimeBlueprint reservedBlueprint;
                if (NativeBlueprints.TryGetValue(key, out reservedBlueprint))
                {
                    blueprint = reservedBlueprint;
                    return BuildingResult(BuildingActionStatus.Rejected, reservedBlueprint.RecipeId, false, "Runtime identity is already reserved.");
                }
                recipeId = profile != null && profile.Recipe ? profile.Recipe._id : 0;
                if (NativeBlueprints.Count >= MaxBlueprintDefinitionCount || !NativeProfileMatches(profile, recipeId))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Supply a complete immutable native profile with matching recipe, ingredient, conversion, collider, serializer and prefab identities.");
                StructureRecipe matchingRecipe;
                if (SonsSdk.Building.CustomBlueprintManager.LoadedObjects.ContainsKey(recipeId) ||
                    SonsSdk.Building.CustomBlueprintManager.ProcessedObjects.ContainsKey(recipeId) ||
                    (TryGetBuildingSystem(out var system) && system._recipeDatabase.TryGetRecipeById(recipeId, out matchingRecipe)))
                    return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Recipe ID is already in use.");
                foreach (var existingId in SonsSdk.Building.CustomBlueprintManager.LoadedObjects.Keys)
                    if (existingId == recipeId - 1 || existingId == recipeId + 1)
                        return BuildingResult(BuildingActionStatus.Rejected, recipeId, false, "Recipe and ghost network IDs overlap another blueprint.");
                // The registration uses the built prefab, or the node prefab when Unity's bool
                // conversion reports the built prefab as absent or destroyed. Profile blueprints
                // carry no footprint; their colliders come from the authored prefabs.
                created = new RuntimeBlueprint(
                    normalizedMod, normalizedId, profile.Recipe._displayName,
                    new SonsSdk.Building.ScrewStructureRegistration((bool)profile.BuiltPrefab ? profile.BuiltPrefab : profile.NodePrefab, recipeId, normalizedMod + "." + normalizedId + "Recipe"),
                    Array.Empty<BlueprintFootprintBox>())
                {
                    // The profile and its recipe are bound at creation, so PrepareBlueprintCore
                    // takes the profile branch, and later recipe comparisons use this object.
                    NativeProfile = profile,
                    Recipe = profile.Recipe
                };
                NativeBlueprints.Add(key, created);
                attempted = true;
                SonsSdk.Building.CustomBlueprintManager.TryRegister(created.Registration);
                blueprint = created;
                return PrepareBlueprintCore(created, ref attempted);
            }
            catch (Exception exception)
            {
                if (created != null && IsBlueprintPublished(created)) blueprint = created;
                return BuildingResult(BuildingActionStatus.Failed, recipeId, attempted,
                    exception.Message + (blueprint != null ? " Publication remains reserved; retain assets and retry preparation with this handle." : ""));
            }
            finally
            {
                // Same rollback rule as the prefab path: the reservation is dropped only when no
                // handle was handed out.
                if (created != null && blueprint == null) NativeBlueprints.Remove(key);
                _nativeBusy = false;
            }
        }
        /// <summary>
        /// Returns true after preparing the native-profile blueprint that owns this exact
        /// registration object, and false when no profile blueprint owns it. A match found off the
        /// native thread throws.
        /// </summary>
        internal static bool TryPrepareNativeProfileRegistration(SonsSdk.Building.ScrewStructureRegistration registration)
        {
            foreach (var blueprint in NativeBlueprints.Values)
                if (blueprint.NativeProfile != null && ReferenceEquals(blueprint.Registration, registration))
                {
                    if (!OnNativeThread) throw new InvalidOperationException("Native profiles require the initialized Unity thread.");
                    PrepareNativeProfile(blueprint);
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Prepared is cleared first, and a published profile that no longer matches throws. A
        /// missing item database, building system or free-form dependency returns quietly with
        /// Prepared false, so a later call can retry. Otherwise the prefabs are registered with
        /// EntityManager and the recipe is added to the live database and processed map. Prepared
        /// then reflects whether both prefabs are ready.
        /// </summary>
        private static void PrepareNativeProfile(RuntimeBlueprint blueprint)
        {
            blueprint.Prepared = false;
            var profile = blueprint.NativeProfile;
            if (!IsBlueprintPublished(blueprint) || !NativeProfileMatches(profile, blueprint.RecipeId)) throw new InvalidOperationException("The published explicit native profile no longer matches its authored graph.");
            StructureCraftingSystem system;
            if (!ItemDatabaseManager._instance || !TryGetBuildingSystem(out system)) return;
            if (!NativeFreeFormDependenciesReady(profile)) return;
            var recipe = profile.Recipe;
            StructureRecipe existingRecipe;
            // The id must be free or already hold this exact recipe, in both the live database and
            // the processed map.
            if (system._recipeDatabase.TryGetRecipeById(blueprint.RecipeId, out existingRecipe) && existingRecipe != recipe) throw new InvalidOperationException("The native recipe ID belongs to another recipe.");
            StructureRecipe processed;
            if (SonsSdk.Building.CustomBlueprintManager.ProcessedObjects.TryGetValue(blueprint.RecipeId, out processed) && processed != recipe) throw new InvalidOperationException("The processed recipe ID belongs to another recipe.");
            SonsSdk.Networking.EntityManager.RegisterPrefab(profile.NodePrefab);
            if (profile.BuiltPrefab) SonsSdk.Networking.EntityManager.RegisterPrefab(profile.BuiltPrefab);
            // Adding only when absent keeps repeated preparation from inserting the recipe twice.
            if (!existingRecipe) system._recipeDatabase._recipes.Add(recipe);
            SonsSdk.Building.CustomBlueprintManager.ProcessedObjects[blueprint.RecipeId] = recipe;
            blueprint.Prepared = RuntimePrefabReady(profile.NodePrefab, blueprint.RecipeId - 1) &&
                                 (!profile.BuiltPrefab || RuntimePrefabReady(profile.BuiltPrefab, blueprint.RecipeId));
        }
        /// <summary>
        /// Checks that a profile is internally consistent for recipe id id. This covers a supported
        /// placement mode, a node prefab distinct from the built one, and recipe ids and prefab
        /// links that agree. It also requires no parent overrides, a node prefab network id of id -
        /// 1, matching built and free-form parts, and ingredient links that mirror the recipe's
        /// ingredients exactly.
        /// </summary>
        private static bool NativeProfileMatches(BuildingNativeProfile profile, int id)
        {
            if (profile == null || id <= 1 || !profile.Recipe || !profile.NodePrefab || profile.NodePrefab == profile.BuiltPrefab ||
                string.IsNullOrWhiteSpace(profile.Recipe._displayName) ||
                (profile.Mode != StructureRecipe.PlaceModeType.StructurePlacement &&
                 profile.Mode != StructureRecipe.PlaceModeType.MultipleStructurePointPlacement &&
                 profile.Mode != StructureRecipe.PlaceModeType.FreeFormPlacement)) return false;
            var recipe = profile.Recipe;
            if (recipe._id != id || recipe._boltPrefabId != id - 1 || recipe._placeMode != profile.Mode ||
                recipe._structureNodePrefab != profile.NodePrefab || recipe._builtPrefab != profile.BuiltPrefab ||
                (recipe._hybridFreeFormAndScrew && !recipe._useFreeFormStructures) ||
                recipe._dynamicParentRecipeOverride || recipe._screwParentRecipeOverride || recipe._freeformParentRecipeOverride ||
                !NativeProfilePrefab(profile.NodePrefab, id - 1, BoltFactories.StructureCraftingNodeState) ||
                !NativeProfileBuiltMatches(profile, id) ||
                !NativeFreeFormGraphMatches(profile)) return false;
            var node = profile.NodePrefab.GetComponent<StructureCraftingNode>();
            if (!node || node._recipe != recipe || node._pendingDestroy || !NativeProfileBehaviour(node) || node._craftingIngredientLinks == null ||
                recipe._ingredients == null || recipe._ingredients.Count == 0 || profile.NodePrefab.GetComponentsInChildren<Collider>(true).Length == 0) return false;
            // Free-form or tree placement also needs a ScrewTreeLinker on the node prefab, and on
            // the built prefab when there is one.
            if (profile.Mode == StructureRecipe.PlaceModeType.FreeFormPlacement ||
                recipe._allowsTreePlacement || recipe._isTreeStructure)
            {
                if (!profile.NodePrefab.GetComponent<ScrewTreeLinker>() ||
                    (profile.BuiltPrefab && !profile.BuiltPrefab.GetComponent<ScrewTreeLinker>())) return false;
            }
            // Ingredients must have unique item ids, positive counts and a disabled count between
            // 0 and the count; the node's links then drain this map.
            var authoredIngredients = new Dictionary<int, ValueTuple<int, int>>();
            foreach (var ingredient in recipe._ingredients)
            {
                if (ingredient == null || ingredient.ItemId <= 0 || ingredient.Count <= 0 ||
                    authoredIngredients.ContainsKey(ingredient.ItemId) || ingredient.DisabledCount < 0 || ingredient.DisabledCount > ingredient.Count ||
                    (ItemDatabaseManager._instance && !ItemDatabaseManager.ItemById(ingredient.ItemId))) return false;
                authoredIngredients.Add(ingredient.ItemId, new ValueTuple<int, int>(ingredient.Count, ingredient.DisabledCount));
            }
            // Each link must consume exactly one authored ingredient with the same counts, a total
            // equal to count minus disabled, and nothing applied yet. For count 4 with 1 disabled,
            // the link total must be 3. Any ingredient left over fails the profile.
            foreach (var link in node._craftingIngredientLinks)
            {
                ValueTuple<int, int> expected;
                if (link == null || link.Ingredient == null || !authoredIngredients.Remove(link.Ingredient.ItemId, out expected) ||
                    expected.Item1 != link.Ingredient.Count || expected.Item2 != link.Ingredient.DisabledCount ||
                    link.TotalCount != expected.Item1 - expected.Item2 || link.AppliedCount != 0) return false;
            }
            return authoredIngredients.Count == 0;
        }
        /// <summary>
        /// The prefab must be active, unparented, unit-scale, and either outside scenes or in
        /// DontDestroyOnLoad. It also needs an unattached network entity whose prefab id and
        /// serializer match.
        /// </summary>
        private static bool NativeProfilePrefab(GameObject prefab, int id, string serializer)
        {
            if (!prefab.activeSelf || prefab.transform.parent || prefab.transform.localScale != Vector3.one) return false;
            if (prefab.scene.IsValid() && prefab.scene.name != "DontDestroyOnLoad") return false;
            var entity = prefab.GetComponent<BoltEntity>();
            return entity && !entity.isAttached && entity._prefabId == id &&
                   string.Equals(entity._serializerGuid, serializer, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// An asset prefab outside any scene needs the component enabled. A template living in a
        /// scene must keep it disabled and listed in its PrefabComponentEnabler's
        /// ComponentsToEnable.
        /// </summary>
        private static bool NativeProfileBehaviour(MonoBehaviour behaviour)
        {
            if (!behaviour.gameObject.scene.IsValid()) return behaviour.enabled;
            var enabler = behaviour.GetComponent<PrefabComponentEnabler>();
            var expectedDisabled = enabler ? enabler.ComponentsToEnable.Get() : null;
            return !behaviour.enabled && expectedDisabled != null && expectedDisabled.Contains(behaviour);
        }
        public static BuildingActionResult LockCurrentPlacementPoint(
            int expectedRecipeId,
            PlayerStructurePlaceAction.IPlaceOperation expectedOperation)
        {
            PlacementPointReceipt ignored;
            return LockCurrentPlacementPoint(expectedRecipeId, expectedOperation, out ignored);
        }
        /// <summary>
        /// Locks the current point of a multi-point placement. A receipt is always produced, even
        /// on early rejection. It records whether the native call was submitted and returned, and
        /// the point count before the call. The count after is read only when placement, operation,
        /// recipe, database and scene all stayed the same; null entries mean that evidence could
        /// not be read.
        /// </summary>
        public static BuildingActionResult LockCurrentPlacementPoint(
            int expectedRecipeId,
            PlayerStructurePlaceAction.IPlaceOperation expectedOperation,
            out PlacementPointReceipt receipt)
        {
            receipt = null;
            BuildingActionResult rejected;
            if (!TryEnterNative(out rejected))
            {
                receipt = new PlacementPointReceipt(expectedRecipeId, false, false, null, null,
                    null, null, null, null);
                return rejected;
            }
            var submitted = false;
            var returned = false;
            int? initialCount = null;
            int? nativeCount = null;
            bool? placementAndOperationRetained = null;
            bool? recipeAndModeRetained = null;
            bool? systemAndDatabaseRetained = null;
            bool? sceneAndNoFailureRetained = null;
            try
            {
                PlayerStructurePlaceAction action;
                StructureCraftingSystem system;
                if (expectedOperation == null || !TryGetLocalPlacement(out action, out system) || !action.InPlacementMode ||
                    action._activePlaceOperation == null || action._activePlaceOperation.Pointer != expectedOperation.Pointer || !action._activePlaceOperation.Recipe ||
                    action._activePlaceOperation.Recipe._id != expectedRecipeId ||
                    action._activePlaceOperation.Recipe._placeMode != StructureRecipe.PlaceModeType.MultipleStructurePointPlacement)
                    return BuildingResult(BuildingActionStatus.Rejected, expectedRecipeId, false,
                        "The exact multi-point operation is no longer active.");
                // TryCast yields null when the active operation is not a multi-point operation.
                var operation = action._activePlaceOperation.TryCast<PlayerStructurePlaceAction.MultiplePlaceOperation>();
                if (operation == null || !operation.CanLockPoint())
                    return BuildingResult(BuildingActionStatus.Rejected, expectedRecipeId, false,
                        "The native multi-point operation cannot lock its current target.");
                initialCount = ReadPlacementPointCount(operation);
                // Baseline reads are best-effort; if any of them throws, captureBaseline stays
                // false and no after-call comparison is made.
                var captureBaseline = false;
                var recipePointer = IntPtr.Zero;
                var databasePointer = IntPtr.Zero;
                var initialFailures = 0;
                var initialEvents = 0;
                var initialSceneHandle = 0;
                try
                {
                    recipePointer = operation.Recipe.Pointer;
                    databasePointer = system._recipeDatabase.Pointer;
                    // Save-load counter and scene event count; both must be unchanged after the
                    // call for the scene to count as retained.
                    initialFailures = SaveLifecycle.State.BeforeLoadCount;
                    var initialScene = GameRuntime.State;
                    initialEvents = initialScene.SceneEventCount;
                    var sceneLoaded = UnityEngine.SceneManagement.SceneManager.GetSceneByName(initialScene.SceneName);
                    initialSceneHandle = sceneLoaded.handle;
                    captureBaseline = GameRuntime.IsGameScene && sceneLoaded.IsValid() && sceneLoaded.isLoaded;
                }
                catch { }
                submitted = true;
                // A default callback context is passed because the lock is requested without an
                // input event.
                operation.LockPoint(new UnityEngine.InputSystem.InputAction.CallbackContext());
                returned = true;
                if (captureBaseline)
                {
                    try
                    {
                        var scene = GameRuntime.State;
                        var loaded = UnityEngine.SceneManagement.SceneManager.GetSceneByName(scene.SceneName);
                        // The scene must still be a loaded game scene with the same handle and
                        // event count, and the save-load counter must not have moved.
                        sceneAndNoFailureRetained = GameRuntime.IsGameScene && loaded.IsValid() && loaded.isLoaded && loaded.handle == initialSceneHandle &&
                                                     scene.SceneEventCount == initialEvents && SaveLifecycle.State.BeforeLoadCount == initialFailures;
                        PlayerStructurePlaceAction currentAction;
                        StructureCraftingSystem currentSystem;
                        if (TryGetLocalPlacement(out currentAction, out currentSystem))
                        {
                            var currentOperation = currentAction._activePlaceOperation;
                            // Same action, still placing, and the same operation pointer as before
                            // the call.
                            placementAndOperationRetained = currentAction == action && currentAction.InPlacementMode
                                && currentOperation != null && currentOperation.Pointer == operation.Pointer;
                            var currentRecipe = currentOperation != null ? currentOperation.Recipe : null;
                            recipeAndModeRetained = currentRecipe && currentRecipe.Pointer == recipePointer && currentRecipe._id == expectedRecipeId
                                && currentRecipe._placeMode == StructureRecipe.PlaceModeType.MultipleStructurePointPlacement;
                            var currentDatabase = currentSystem._recipeDatabase;
                            systemAndDatabaseRetained = currentSystem == system && currentDatabase && currentDatabase.Pointer == databasePointer;
                            // The after-call count is read only when all four retention checks
                            // passed, so a count from a different operation or scene is never
                            // reported.
                            if (placementAndOperationRetained.GetValueOrDefault() && recipeAndModeRetained.GetValueOrDefault()
                                && systemAndDatabaseRetained.GetValueOrDefault() && sceneAndNoFailureRetained.GetValueOrDefault())
                            {
                                nativeCount = ReadPlacementPointCount(operation);
                            }
                        }
                    }
                    catch { }
                }
                return BuildingResult(BuildingActionStatus.Submitted, expectedRecipeId, true,
                    "Native lock-point input returned. The custom handler can still decline the point.");
            }
            catch (Exception exception)
            {
                return BuildingResult(BuildingActionStatus.Failed, expectedRecipeId, submitted, exception.Message);
            }
            finally
            {
                _nativeBusy = false;
                receipt = new PlacementPointReceipt(expectedRecipeId, submitted, returned, initialCount, nativeCount,
                    placementAndOperationRetained, recipeAndModeRetained, systemAndDatabaseRetained,
                    sceneAndNoFailureRetained);
            }
        }

        /// <summary>
        /// Null when the point list is missing, reports a negative count, or reading it throws.
        /// </summary>
        private static int? ReadPlacementPointCount(
            PlayerStructurePlaceAction.MultiplePlaceOperation operation)
        {
            try
            {
                var points = operation._points;
                if (points == null) return null;
                var count = points.Count;
                return count < 0 ? (int?)null : count;
            }
            catch { return null; }
        }

        /// <summary>
        /// Describes the current placement for the three supported modes. For multi-point placement
        /// it also reports the point count and whether a point can be locked. Other modes, or a
        /// multi-point operation without a point list, return false.
        /// </summary>
        public static bool TryReadSpecializedPlacement(
            out PlayerStructurePlaceAction.IPlaceOperation operation,
            out StructureRecipe.PlaceModeType mode,
            out int nativePointCount,
            out bool canLock,
            out bool canPlace)
        {
            operation = null;
            mode = StructureRecipe.PlaceModeType.StructurePlacement;
            nativePointCount = 0;
            canLock = false;
            canPlace = false;
            if (!OnNativeThread) return false;
            try
            {
                PlayerStructurePlaceAction action;
                StructureCraftingSystem system;
                if (!TryGetLocalPlacement(out action, out system) || !action.InPlacementMode ||
                    action._activePlaceOperation == null || !action._activePlaceOperation.Recipe)
                    return false;
                var current = action._activePlaceOperation;
                mode = current.Recipe._placeMode;
                canPlace = current.HasValidPlacementTarget;
                if (mode == StructureRecipe.PlaceModeType.MultipleStructurePointPlacement)
                {
                    var multiple = current.TryCast<PlayerStructurePlaceAction.MultiplePlaceOperation>();
                    if (multiple == null || multiple._points == null) return false;
                    nativePointCount = multiple._points.Count;
                    canLock = multiple.CanLockPoint();
                }
                else if (mode != StructureRecipe.PlaceModeType.FreeFormPlacement &&
                         mode != StructureRecipe.PlaceModeType.StructurePlacement)
                    return false;
                operation = current;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Pure free-form recipes must have no built prefab at all, compared as object references
        /// so that even a destroyed one fails. Otherwise the built prefab needs colliders and
        /// exactly one of ScrewStructure or ElectricDeviceScrewStructure, each with its own
        /// serializer, recipe link and component state. An electric one also needs its device
        /// inside the prefab and a Wire with no grid and no connections.
        /// </summary>
        private static bool NativeProfileBuiltMatches(BuildingNativeProfile profile, int id)
        {
            var recipe = profile.Recipe;
            if (recipe._useFreeFormStructures && !recipe._hybridFreeFormAndScrew)
                return (object)profile.BuiltPrefab == null && (object)recipe._builtPrefab == null;
            var built = profile.BuiltPrefab;
            if (!built || built.GetComponentsInChildren<Collider>(true).Length == 0) return false;
            var screw = built.GetComponent<ScrewStructure>();
            var electric = built.GetComponent<ElectricDeviceScrewStructure>();
            if (screw && !electric)
                return NativeProfilePrefab(built, id, BoltFactories.ScrewStructureState) && screw._recipe == recipe && NativeProfileBehaviour(screw);
            if (!electric || screw || !NativeProfilePrefab(built, id, BoltFactories.ElectricDeviceScrewStructureState) ||
                electric._recipe != recipe || !NativeProfileBehaviour(electric)) return false;
            var device = electric._device;
            var wire = built.GetComponent<global::Sons.Electricity.Wire>();
            return device && IsWithinNativePrefab(device.transform, built.transform) && NativeProfileBehaviour(device) && (object)device._PowerGrid_k__BackingField == null && !device._Wire_k__BackingField &&
                   wire && NativeProfileBehaviour(wire) && (object)wire._PowerGrid_k__BackingField == null && wire._connectedWires != null && wire._connectedWires.Count == 0 &&
                   wire._connectedPowerSources != null && wire._connectedPowerSources.Count == 0 && wire._connectedDevices != null && wire._connectedDevices.Count == 0;
        }
        /// <summary>
        /// Screw-only recipes must have no graph. For a free-form recipe, the deployment must be
        /// the node prefab's last child, with one child per structure in order. Each structure must
        /// be of a supported type, have no superstructure, and appear once. Elements need active
        /// objects and profiles whose replacements are assets, links must stay inside the graph,
        /// and ingredient links must cover every ingredient component exactly once.
        /// </summary>
        private static bool NativeFreeFormGraphMatches(BuildingNativeProfile profile)
        {
            var graph = profile.FreeFormGraph;
            if (!profile.Recipe._useFreeFormStructures) return graph == null;
            if (graph == null || !graph.Deployment ||
                profile.NodePrefab.scene.IsValid() ||
                (profile.BuiltPrefab && profile.BuiltPrefab.scene.IsValid()) ||
                profile.Recipe._autoFoundation) return false;
            var nodeTransform = profile.NodePrefab.transform;
            var deploymentTransform = graph.Deployment.transform;
            if (nodeTransform.childCount == 0 || nodeTransform.GetChild(nodeTransform.childCount - 1) != deploymentTransform ||
                !graph.Deployment.enabled || !deploymentTransform.gameObject.activeSelf ||
                deploymentTransform.childCount != graph.Structures.Count || profile.NodePrefab.GetComponentsInChildren<FreeFormGhostPrefab>(true).Length != 1) return false;
            var structureCount = new HashSet<IntPtr>();
            var elementCount = 0;
            for (var structureIndex = 0; structureIndex < graph.Structures.Count; structureIndex++)
            {
                var structure = graph.Structures[structureIndex];
                if (!structure || !NativeFreeFormStructureSupported(structure) ||
                    structure.transform != deploymentTransform.GetChild(structureIndex) ||
                    !structure.enabled || !structure.gameObject.activeSelf ||
                    structure.InstanceID != 0 || structure.SuperStructure != null ||
                    !structureCount.Add(structure.Pointer)) return false;
                var root = structure.ElementRoot;
                // Elements across all structures share a budget of 4096: after a structure with
                // 4000 elements, the next may have at most 96.
                if (!root || !IsWithinNativePrefab(root, structure.transform) || root.childCount == 0 ||
                    root.childCount > 4096 - elementCount) return false;
                elementCount += root.childCount;
                for (var elementIndex = 0; elementIndex < root.childCount; elementIndex++)
                {
                    var element = root.GetChild(elementIndex).GetComponent<StructureElement>();
                    if (!element || !element._profile || !element.gameObject.activeSelf)
                        return false;
                    var nativeScale = element.transform.localScale;
                    if (!FiniteVector(nativeScale) || nativeScale.z <= 0f) return false;
                    var replacement = element._profile.Prefab;
                    if (!replacement || !replacement._profile ||
                        replacement.gameObject.scene.IsValid() ||
                        !replacement.gameObject.activeSelf || !replacement.enabled ||
                        !NativeFreeFormLengthScaleMatches(replacement, nativeScale.z) ||
                        (graph.Deployment._preserveBakedRandomRotation &&
                         (element.transform.childCount == 0 ||
                          replacement.transform.childCount == 0)))
                        return false;
                }
            }
            // Every non-empty link must point to a structure in this same graph.
            foreach (var structure in graph.Structures)
            {
                var links = structure._structures;
                if (links == null || links.Length != structure.LinkedStructureCount) return false;
                foreach (var link in links)
                    if (link && !structureCount.Contains(link.Pointer)) return false;
                if (!NativeSlopedFreeFormLinksMatch(structure)) return false;
            }
            foreach (var structure in graph.Structures)
                if (!NativeHalfStairsFreeFormMatches(structure)) return false;
            var node = profile.NodePrefab.GetComponent<StructureCraftingNode>();
            if (!node || node._craftingIngredientLinks == null) return false;
            var attachedIngredients = new HashSet<IntPtr>();
            foreach (var link in node._craftingIngredientLinks)
            {
                // Free-form ingredients may not have disabled counts, and each link must list one
                // attached ingredient component per counted unit.
                if (link == null || link.Ingredient == null || link.Ingredient.DisabledCount != 0 ||
                    link.Ingredients == null || link.Ingredients.Count != link.Ingredient.Count) return false;
                for (var index = 0; index < link.Ingredients.Count; index++)
                {
                    var ingredient = link.Ingredients[index];
                    if (!ingredient || ingredient._itemId != link.Ingredient.ItemId ||
                        !IsWithinNativePrefab(ingredient.transform, nodeTransform) ||
                        !attachedIngredients.Add(ingredient.Pointer)) return false;
                }
            }
            return attachedIngredients.Count == profile.NodePrefab.GetComponentsInChildren<StructureCraftingNodeIngredient>(true).Length;
        }
        /// <summary>
        /// A length scale within 0.001 of 1 needs no check. Otherwise the resting length is
        /// stretched with both socket ends fixed. For size.z 4, offset 0.25 and scale 1.5, socketed
        /// is 0.5 and (4 - 0.5) × 1.5 + 0.5 = 5.75, which must be finite and positive.
        /// </summary>
        private static bool NativeFreeFormLengthScaleMatches(
            StructureElement replacement, float lengthScale)
        {
            if (Mathf.Abs(lengthScale - 1f) <= .001f) return true;
            var profile = replacement._profile;
            var template = profile.Prefab;
            if (!template || template.gameObject.scene.IsValid()) return false;
            var restingSize = template._size;
            var socket = profile._extremityToSnapPositionOffset;
            if (!FiniteVector(restingSize) || !float.IsFinite(socket)) return false;
            var socketed = 2f * socket;
            var stretched = (restingSize.z - socketed) * lengthScale + socketed;
            return float.IsFinite(stretched) && stretched > 0f;
        }
        /// <summary>
        /// A graph needs the runtime structure and element profile databases, the ghost prefab's
        /// command processor and environment cleanup manager, and a generator for every structure
        /// type. Every authored and replacement element profile must also be registered.
        /// </summary>
        private static bool NativeFreeFormDependenciesReady(
            BuildingNativeProfile profile)
        {
            if (profile.FreeFormGraph == null) return true;
            if (!SingletonBehaviour<RuntimeStructureDatabase>._instance ||
                !ElementProfileDatabase._instance ||
                FreeFormGhostPrefab._delayedCommandBatchProcessor == null ||
                !FreeFormGhostPrefab._environmentCleanupManager) return false;
            // Each profile is checked once, keyed by its native pointer.
            var profiles = new HashSet<IntPtr>();
            foreach (var structure in profile.FreeFormGraph.Structures)
            {
                var generators = RuntimeStructureDatabase.StructureGenerators;
                if (generators == null || structure.TypeID >= generators.Length ||
                    generators[(int)structure.TypeID] == null) return false;
                var root = structure.ElementRoot;
                for (var index = 0; index < root.childCount; index++)
                {
                    var element = root.GetChild(index).GetComponent<StructureElement>();
                    var authored = element._profile;
                    var replacement = authored.Prefab;
                    if (profiles.Add(authored.Pointer) &&
                        !NativeElementProfileRegistered(authored))
                        return false;
                    var replacementProfile = replacement._profile;
                    if (profiles.Add(replacementProfile.Pointer) &&
                        !NativeElementProfileRegistered(replacementProfile))
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The first database entry with the same id decides the result: it must be this exact
        /// profile object.
        /// </summary>
        private static bool NativeElementProfileRegistered(ElementProfile profile)
        {
            var profiles = ElementProfileDatabase._instance._profiles;
            if (profiles == null) return false;
            foreach (var candidate in profiles)
            {
                if (candidate && candidate._id == profile._id)
                    return candidate == profile;
            }
            return false;
        }
        /// <summary>
        /// Compares exact native types, so subclasses of these seven structure types are not
        /// accepted.
        /// </summary>
        internal static bool NativeFreeFormStructureSupported(Structure structure) =>
            structure && structure.GetIl2CppType().Pointer ==
                Il2CppType.Of<BeamStructure>().Pointer ||
            structure && structure.GetIl2CppType().Pointer ==
                Il2CppType.Of<PilarStructure>().Pointer ||
            structure && structure.GetIl2CppType().Pointer ==
                Il2CppType.Of<FloorStructure>().Pointer ||
            structure && structure.GetIl2CppType().Pointer ==
                Il2CppType.Of<WallStructure>().Pointer ||
            structure && structure.GetIl2CppType().Pointer ==
                Il2CppType.Of<RampStructure>().Pointer ||
            structure && structure.GetIl2CppType().Pointer ==
                Il2CppType.Of<StairsStructure>().Pointer ||
            structure && structure.GetIl2CppType().Pointer ==
                Il2CppType.Of<HalfStairsStructure>().Pointer;
        /// <summary>
        /// The root itself also counts as within the prefab.
        /// </summary>
        private static bool IsWithinNativePrefab(Transform candidate, Transform root) =>
            candidate && root && (candidate == root || candidate.IsChildOf(root));
        /// <summary>
        /// Stairs need type id 6 and ramps type id 5. Both need exactly three links, with the third
        /// empty and the first two being supports that link back. At least one element must be
        /// counted in both authored and converted form.
        /// </summary>
        private static bool NativeSlopedFreeFormLinksMatch(Structure structure)
        {
            var type = structure.GetIl2CppType().Pointer;
            var stairs = type == Il2CppType.Of<StairsStructure>().Pointer;
            if (!stairs && type != Il2CppType.Of<RampStructure>().Pointer) return true;
            var links = structure._structures;
            if (structure.TypeID != (stairs ? 6 : 5) ||
                links == null || links.Length != 3 || links[2] ||
                !NativeRampSupportMatches(links[0], structure) ||
                !NativeRampSupportMatches(links[1], structure)) return false;
            var authoredSupport = false;
            var convertedSupport = false;
            var root = structure.ElementRoot;
            for (var index = 0; index < root.childCount; index++)
            {
                var element = root.GetChild(index).GetComponent<StructureElement>();
                authoredSupport |= !element._profile._ignoreInElementsCount;
                convertedSupport |= !element._profile.Prefab._profile._ignoreInElementsCount;
            }
            return authoredSupport && convertedSupport;
        }
        /// <summary>
        /// A supporting beam must have 16 links with the ramp at slot 3 or 4, and a supporting wall
        /// 18 links with it at slot 4 or 5; other types fail.
        /// </summary>
        private static bool NativeRampSupportMatches(Structure support, Structure ramp)
        {
            if (!support) return false;
            var supportType = support.GetIl2CppType().Pointer;
            var links = support._structures;
            if (supportType == Il2CppType.Of<BeamStructure>().Pointer)
                return links != null && links.Length == 16 && (links[3] == ramp || links[4] == ramp);
            return supportType == Il2CppType.Of<WallStructure>().Pointer &&
                   links != null && links.Length == 18 && (links[4] == ramp || links[5] == ramp);
        }
        /// <summary>
        /// Validates a half-stairs structure against its two walls. Both layouts, unconverted and
        /// converted, must match the preset template, both walls must be completed, and the back
        /// wall's elements need middle-hole profiles. It then tries each side and run direction and
        /// accepts the first candidate valid in both layouts.
        /// </summary>
        private static bool NativeHalfStairsFreeFormMatches(Structure structure)
        {
            if (structure.GetIl2CppType().Pointer != Il2CppType.Of<HalfStairsStructure>().Pointer) return true;
            var links = structure._structures;
            if (links == null || links.Length != 2 || !NativeHalfStairsFrameMatches(structure.transform) ||
                !NativeHalfStairsWallMatches(links[0]) || !NativeHalfStairsWallMatches(links[1])) return false;
            var back = links[0];
            var forward = links[1];
            for (var converted = 0; converted < 2; converted++)
            {
                var converting = converted != 0;
                var template = NativeHalfStairsTemplateFor(structure, converting);
                if (!NativeHalfStairsTemplateMatches(structure, template, converting) ||
                    !NativeHalfStairsCompleted(back, converting) ||
                    (back != forward && !NativeHalfStairsCompleted(forward, converting))) return false;
                var root = back.ElementRoot;
                for (var index = 0; index < root.childCount; index++)
                {
                    ElementProfile profile;
                    StructureElement element;
                    Vector3 scale;
                    if (!NativeHalfStairsElementAt(back, index, converting, out element, out profile, out scale) ||
                        !profile._middleHoleProfile) return false;
                }
            }
            for (var side = 0; side < 2; side++)
            {
                var sides = side == 0 ? Directions.Right : Directions.Left;
                var stairsSlot = sides == Directions.Right ? 4 : 5;
                // Only a side where the back wall's slot 4 (right) or 5 (left) holds these stairs
                // is a candidate.
                if (back._structures[stairsSlot] != structure) continue;
                for (var end = 0; end < 2; end++)
                {
                    var ends = end == 0 ? Directions.RightToLeft : Directions.LeftToRight;
                    if (!NativeHalfStairsCandidateMatches(structure, back, forward, sides, ends, false) ||
                        !NativeHalfStairsCandidateMatches(structure, back, forward, sides, ends, true)) continue;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A candidate is valid when the first stairs element's replacement is an asset, the wall's
        /// neighbouring stairs are consistent, and the stairs sit at the pose computed from the
        /// wall. For two different walls, the corner between them must also match.
        /// </summary>
        private static bool NativeHalfStairsCandidateMatches(
            Structure stairs, Structure back, Structure forward,
            Directions side, Directions end, bool converted)
        {
            ElementProfile profile;
            Vector3 size;
            StructureElement element;
            if (!NativeHalfStairsElementAt(stairs, 0, converted, out element, out profile, out size)) return false;
            var replacement = profile.Prefab;
            if (!replacement || replacement.gameObject.scene.IsValid()) return false;
            bool bottom;
            if (!NativeHalfStairsContinuityMatches(back, side, end, converted, out bottom) ||
                !NativeHalfStairsPoseMatches(back, stairs, replacement, side, end, bottom, converted)) return false;
            return back == forward || NativeHalfStairsCornerMatches(stairs, back, forward, side, end, converted);
        }
        /// <summary>
        /// A wall usable by half stairs has 18 links, its own transform as element root, and a
        /// valid frame.
        /// </summary>
        private static bool NativeHalfStairsWallMatches(Structure structure)
        {
            return structure &&
                   structure.GetIl2CppType().Pointer == Il2CppType.Of<WallStructure>().Pointer &&
                   structure._structures != null &&
                   structure._structures.Length == 18 &&
                   structure.ElementRoot == structure.transform &&
                   NativeHalfStairsFrameMatches(structure.transform);
        }
        /// <summary>
        /// Picks the preset template from geometry. The stairs' side of the back wall decides
        /// clockwise, flipped when the stairs face away; a height difference under 0.5 means
        /// bottom; two distinct walls mean curved. With local x 0.8 and a facing dot of -1, the
        /// result is counter-clockwise.
        /// </summary>
        private static PresetElementsTemplate NativeHalfStairsTemplateFor(
            Structure structure, bool converted)
        {
            var links = structure._structures;
            ElementProfile profile;
            Vector3 size;
            StructureElement element;
            if (links == null || links.Length != 2 || !NativeHalfStairsWallMatches(links[0]) || !NativeHalfStairsWallMatches(links[1]) ||
                !NativeHalfStairsFrameMatches(structure.transform) ||
                !NativeHalfStairsElementAt(structure, 0, converted, out element, out profile, out size))
                return null;
            var backTransform = links[0].transform;
            var stairsTransform = structure.transform;
            var stairsPosition = stairsTransform.position;
            var local = backTransform.InverseTransformPoint(stairsPosition);
            var forward = Vector3.Dot(backTransform.forward, stairsTransform.forward);
            var height = Mathf.Abs(backTransform.position.y - stairsPosition.y);
            if (!FiniteVector(local) || !float.IsFinite(forward) || !float.IsFinite(height)) return null;
            var clockwise = local.x > 0f;
            if (forward <= 0f) clockwise = !clockwise;
            return NativeHalfStairsTemplate(profile, clockwise, height < .5f, links[0] != links[1]);
        }
        /// <summary>
        /// Reads one element's profile and size. Unconverted, it returns the element's own values.
        /// Converted, it returns the replacement profile and size, stretching the length as
        /// NativeFreeFormLengthScaleMatches does when the element's z scale is not about 1. An
        /// out-of-range index or a non-finite value fails.
        /// </summary>
        private static bool NativeHalfStairsElementAt(
            Structure owner, int index, bool converted, out StructureElement element,
            out ElementProfile profile, out Vector3 size)
        {
            element = null;
            profile = null;
            size = default;
            var root = owner.ElementRoot;
            if (!root || index < 0 || index >= root.childCount) return false;
            element = root.GetChild(index).GetComponent<StructureElement>();
            if (!element || !element._profile || !NativeHalfStairsFrameMatches(element.transform)) return false;
            profile = element._profile;
            size = element._size;
            if (!converted) return FiniteVector(size) && float.IsFinite(profile._extremityToSnapPositionOffset);
            var replacement = profile.Prefab;
            if (!replacement || !replacement._profile || replacement.gameObject.scene.IsValid()) return false;
            profile = replacement._profile;
            size = replacement._size;
            var nativeScale = NativeHalfStairsConvertedScale(element);
            if (!FiniteVector(nativeScale) || nativeScale.x == 0f || nativeScale.y == 0f || nativeScale.z == 0f) return false;
            var lengthScale = element.transform.localScale.z;
            if (!float.IsFinite(lengthScale) || lengthScale <= 0f) return false;
            if (Mathf.Abs(lengthScale - 1f) > .001f)
            {
                var stretchedPrefab = profile.Prefab;
                if (!stretchedPrefab || stretchedPrefab.gameObject.scene.IsValid()) return false;
                size = stretchedPrefab._size;
                var socketed = 2f * profile._extremityToSnapPositionOffset;
                size.z = (size.z - socketed) * lengthScale + socketed;
            }
            return FiniteVector(size) && float.IsFinite(profile._extremityToSnapPositionOffset);
        }
        /// <summary>
        /// An unstretched element takes the replacement prefab's scale; a stretched one keeps only
        /// its length, as (1, 1, length).
        /// </summary>
        private static Vector3 NativeHalfStairsConvertedScale(StructureElement element)
        {
            var nativeLength = element.transform.localScale.z;
            return Mathf.Abs(nativeLength - 1f) <= .001f
                ? element._profile.Prefab.transform.localScale
                : new Vector3(1f, 1f, nativeLength);
        }
        /// <summary>
        /// A wall counts as completed with a beam in slot 14, otherwise with at least 5 counted
        /// elements; half stairs need as many as their template has. Trailing elements that their
        /// profiles exclude from counting are skipped first, so six children with the last two
        /// excluded count as 4, too few for a wall.
        /// </summary>
        private static bool NativeHalfStairsCompleted(Structure structure, bool converted)
        {
            var structureType = structure.GetIl2CppType().Pointer;
            int requiredCount;
            if (structureType == Il2CppType.Of<WallStructure>().Pointer)
            {
                if (!NativeHalfStairsWallMatches(structure)) return false;
                var above = structure._structures[14];
                if (above && above.GetIl2CppType().Pointer == Il2CppType.Of<BeamStructure>().Pointer) return true;
                requiredCount = 5;
            }
            else if (structureType == Il2CppType.Of<HalfStairsStructure>().Pointer)
            {
                var template = NativeHalfStairsTemplateFor(structure, converted);
                if (!template || template.gameObject.scene.IsValid() || template._elementsTr == null) return false;
                requiredCount = template._elementsTr.Length;
            }
            else return false;
            var root = structure.ElementRoot;
            if (!root) return false;
            var count = root.childCount;
            while (count > 0)
            {
                ElementProfile profile;
                StructureElement element;
                Vector3 size;
                if (!NativeHalfStairsElementAt(structure, count - 1, converted, out element, out profile, out size)) return false;
                if (!profile._ignoreInElementsCount) break;
                --count;
            }
            return count != 0 && count >= requiredCount;
        }
        /// <summary>
        /// Requires a finite position, a finite non-zero world scale, and a rotation whose squared
        /// length is within 0.001 of 1.
        /// </summary>
        private static bool NativeHalfStairsFrameMatches(Transform transform)
        {
            if (!transform || !FiniteVector(transform.position)) return false;
            var scale = transform.lossyScale;
            var rotationLength = Quaternion.Dot(transform.rotation, transform.rotation);
            return FiniteVector(scale) && scale.x != 0f && scale.y != 0f && scale.z != 0f &&
                   float.IsFinite(rotationLength) && Mathf.Abs(rotationLength - 1f) < .001f;
        }
        /// <summary>
        /// Four template groups by direction and height, each with a curved and a straight variant.
        /// A profile not exactly of the half-stairs element type yields null.
        /// </summary>
        private static PresetElementsTemplate NativeHalfStairsTemplate(
            ElementProfile profile, bool clockwise, bool bottom, bool curved)
        {
            if (!profile || profile.GetIl2CppType().Pointer != Il2CppType.Of<HalfStairsElementProfile>().Pointer)
                return null;
            var half = profile.Cast<HalfStairsElementProfile>();
            var group = clockwise
                ? bottom ? half._clockwiseBottom : half._clockwiseTop
                : bottom ? half._counterClockwiseBottom : half._counterClockwiseTop;
            return group == null ? null : (curved ? group._curved : group._straight);
        }
        /// <summary>
        /// Each live element must sit within 0.0001 of its template position and scale and match
        /// its rotation. The last element must be counted, and any override present needs a
        /// profile.
        /// </summary>
        private static bool NativeHalfStairsTemplateMatches(
            Structure structure, PresetElementsTemplate template, bool converted)
        {
            if (!template || template.gameObject.scene.IsValid()) return false;
            var templates = template._elementsTr;
            var overrides = template._elementsOverride;
            var root = structure.ElementRoot;
            if (root != structure.transform || templates == null || overrides == null ||
                templates.Length != root.childCount) return false;
            for (var index = 0; index < templates.Length; index++)
            {
                var nativeTransform = templates[index];
                if (!nativeTransform || nativeTransform.gameObject.scene.IsValid()) return false;
                var live = root.GetChild(index);
                StructureElement element;
                ElementProfile profile;
                Vector3 position, templatePosition, templateScale, stretch;
                if (!NativeHalfStairsElementAt(structure, index, converted, out element, out profile, out stretch) ||
                    (index == templates.Length - 1 && profile._ignoreInElementsCount)) return false;
                var liveScale = converted ? NativeHalfStairsConvertedScale(element) : live.localScale;
                position = live.localPosition;
                templatePosition = nativeTransform.localPosition;
                if (!FiniteVector(position) || !FiniteVector(templatePosition)) return false;
                templateScale = nativeTransform.localScale;
                if (!FiniteVector(liveScale) || !FiniteVector(templateScale) ||
                    (position - templatePosition).sqrMagnitude > .00000001f ||
                    (liveScale - templateScale).sqrMagnitude > .00000001f ||
                    !NativeHalfStairsRotationMatches(live.localRotation, nativeTransform.localRotation)) return false;
                if (index < overrides.Length && (!overrides[index] || !overrides[index]._profile)) return false;
            }
            return true;
        }
        /// <summary>
        /// Treats q and -q as the same rotation by taking the absolute dot product. Requiring dot²
        /// above 0.99998 of the squared lengths allows about half a degree of difference between
        /// unit rotations.
        /// </summary>
        private static bool NativeHalfStairsRotationMatches(Quaternion actual, Quaternion expected)
        {
            var actualLength = Quaternion.Dot(actual, actual);
            var expectedLength = Quaternion.Dot(expected, expected);
            var alignment = Mathf.Abs(Quaternion.Dot(actual, expected));
            return float.IsFinite(actualLength) && float.IsFinite(expectedLength) && float.IsFinite(alignment) &&
                   Mathf.Abs(actualLength - 1f) < .001f && Mathf.Abs(expectedLength - 1f) < .001f &&
                   alignment * alignment > .99998f * actualLength * expectedLength;
        }
        /// <summary>
        /// Predicts where stairs attached to a wall element should sit. From the element, it moves
        /// along the element's own axis, backwards for right-to-left, by half the element length
        /// minus its socket. It then moves sideways along the wall, signed by side, by the stairs
        /// socket plus half the stairs depth, and down by half the element height. Position must
        /// match within 0.0001, with the stairs facing the signed wall forward.
        /// </summary>
        private static bool NativeHalfStairsPoseMatches(
            Structure wall, Structure stairs, StructureElement prefab,
            Directions side, Directions end, bool bottom, bool converted)
        {
            StructureElement wallElement;
            ElementProfile profile;
            Vector3 liveWallSize;
            if (!prefab || !prefab._profile || (side != Directions.Right && side != Directions.Left) ||
                (end != Directions.RightToLeft && end != Directions.LeftToRight) ||
                !NativeHalfStairsElementAt(wall, bottom ? 0 : 2, converted, out wallElement, out profile, out liveWallSize)) return false;
            var wallTransform = wall.transform;
            var stairsTransform = stairs.transform;
            var elementTransform = wallElement.transform;
            var stairsSize = prefab._size;
            var stairsSocket = prefab._profile._extremityToSnapPositionOffset;
            var wallSocket = profile._extremityToSnapPositionOffset;
            var wallPosition = elementTransform.position;
            var actualPosition = stairsTransform.position;
            var wallRight = wallTransform.right;
            var wallForward = wallTransform.forward * (end == Directions.RightToLeft ? 1f : -1f);
            if (!FiniteVector(stairsSize) || !float.IsFinite(stairsSocket) || !FiniteVector(wallRight) || !FiniteVector(wallForward))
                return false;
            var right = Vector3.Cross(Vector3.up, wallForward);
            if (!FiniteVector(right) || wallRight.sqrMagnitude <= 0f || wallForward.sqrMagnitude <= 0f || right.sqrMagnitude <= 0f)
                return false;
            var sideOffset = stairsSocket + stairsSize.z * .5f;
            var transversal = wallRight * (sideOffset * (side == Directions.Left ? 1f : -1f));
            var previousDirection = elementTransform.TransformDirection(new Vector3(
                0f, 0f, liveWallSize.z * .5f - wallSocket));
            var expectedPosition = (end == Directions.RightToLeft
                ? wallPosition - previousDirection
                : wallPosition + previousDirection) + transversal;
            expectedPosition.y -= liveWallSize.y * .5f;
            if (!FiniteVector(transversal) || !FiniteVector(previousDirection) || !FiniteVector(expectedPosition)) return false;
            var expectedRotation = Quaternion.LookRotation(wallForward, Vector3.up);
            return (actualPosition - expectedPosition).sqrMagnitude <= .00000001f &&
                   NativeHalfStairsRotationMatches(stairsTransform.rotation, expectedRotation);
        }
        private static bool NativeHalfStairsCornerMatches(
            Structure stairs, Structure back, Structure forward,
            Directions side, Directions end, bool converted)
        {
            // Back-wall corner slot: 6 for right or 7 for left, plus 3 for a left-to-right run;
            // left with left-to-right gives 10.
            var expectedBack = (side == Directions.Right ? 6 : 7) + (end == Directions.RightToLeft ? 0 : 3);
            if (back._structures[expectedBack] != forward) return false;
            StructureElement backElement, forwardElement;
            ElementProfile profile;
            Vector3 size;
            if (!NativeHalfStairsElementAt(back, 0, converted, out backElement, out profile, out size) ||
                !NativeHalfStairsElementAt(forward, 0, converted, out forwardElement, out profile, out size))
                return false;
            var local = forwardElement.transform.InverseTransformPoint(backElement.transform.position);
            if (converted)
            {
                var expectedScale = NativeHalfStairsConvertedScale(forwardElement);
                local.x = local.x * forwardElement.transform.localScale.x / expectedScale.x;
            }
            if (!FiniteVector(local)) return false;
            // The forward wall's stairs slot is 4 or 5, depending on which side of the forward
            // element the back element lies.
            var expectedForward = (local.x < 0 ? 4 : 5);
            if (forward._structures[expectedForward] != stairs) return false;
            int backSlot, forwardSlot;
            if (!NativeHalfStairsWallDirection(back, forward, out backSlot) || !NativeHalfStairsWallDirection(forward, back, out forwardSlot) ||
                backSlot != expectedBack || forward._structures[forwardSlot] != back) return false;
            var half = GridSnapSize._HalfLength_k__BackingField;
            if (!float.IsFinite(half)) return false;
            var backCenter = backElement.transform.position;
            var forwardCenter = forwardElement.transform.position;
            var backStretch = backElement.transform.forward * half;
            var forwardStretch = forwardElement.transform.forward * half;
            var backLeft = backCenter - backStretch;
            var backRight = backCenter + backStretch;
            var forwardLeft = forwardCenter - forwardStretch;
            var forwardRight = forwardCenter + forwardStretch;
            if (!FiniteVector(backLeft) || !FiniteVector(backRight) ||
                !FiniteVector(forwardLeft) || !FiniteVector(forwardRight)) return false;
            // At least one end of each wall element, half a grid length from its centre, must lie
            // within 0.1 of an end of the other.
            return Vector3.Distance(backLeft, forwardLeft) < .1f ||
                   Vector3.Distance(backLeft, forwardRight) < .1f ||
                   Vector3.Distance(backRight, forwardLeft) < .1f ||
                   Vector3.Distance(backRight, forwardRight) < .1f;
        }
        /// <summary>
        /// Classifies where the point one unit in front of the other wall lies relative to this
        /// one. Within 0.05 sideways gives slot 8 ahead or 11 behind. Otherwise the base is 9 when
        /// this wall's own front point is farther away and 6 when it is not, plus 1 on the positive
        /// side. Local x 1 with the front point farther gives 10.
        /// </summary>
        private static bool NativeHalfStairsWallDirection(Structure from, Structure to, out int slot)
        {
            slot = -1;
            var fromTransform = from.transform;
            var toFront = to.transform.position + to.transform.forward;
            var fromPosition = fromTransform.position;
            var fromFront = fromPosition + fromTransform.forward;
            var local = fromTransform.InverseTransformPoint(toFront);
            var fromDistance = Vector3.Distance(fromPosition, toFront);
            var frontDistance = Vector3.Distance(fromFront, toFront);
            if (!FiniteVector(toFront) || !FiniteVector(fromFront) || !FiniteVector(local) ||
                !float.IsFinite(fromDistance) || !float.IsFinite(frontDistance)) return false;
            if (Mathf.Abs(local.x) <= .05f) slot = local.z > 0f ? 8 : 11;
            else slot = (frontDistance > fromDistance ? 9 : 6) + (local.x > 0f ? 1 : 0);
            return true;
        }
        /// <summary>
        /// Looks at neighbouring walls in slots 11 and 8 for half stairs on the matching side.
        /// Stairs running the opposite way within 0.5 in height are ignored. The rest must be
        /// completed, and stairs running the same way must have their wall ahead of them, or the
        /// check fails. Any stairs that are not ignored make bottom false.
        /// </summary>
        private static bool NativeHalfStairsContinuityMatches(
            Structure wall, Directions side, Directions end, bool converted, out bool bottom)
        {
            bottom = false;
            if (!wall || wall.GetIl2CppType().Pointer != Il2CppType.Of<WallStructure>().Pointer ||
                (side != Directions.Right && side != Directions.Left) ||
                (end != Directions.RightToLeft && end != Directions.LeftToRight) ||
                !NativeHalfStairsFrameMatches(wall.transform)) return false;
            var wallForward = wall.transform.forward;
            if (!FiniteVector(wallForward)) return false;
            var endDirection = wallForward * (end == Directions.RightToLeft ? 1f : -1f);
            var completedBottom = true;
            for (var outer = 0; outer < 2; outer++)
            {
                var outerNeighbor = wall._structures[outer == 0 ? 11 : 8];
                if (!outerNeighbor || outerNeighbor.GetIl2CppType().Pointer != Il2CppType.Of<WallStructure>().Pointer) continue;
                var outerTransform = outerNeighbor.transform;
                if (!NativeHalfStairsFrameMatches(outerTransform)) return false;
                var outerForward = outerTransform.forward;
                var toWall = Vector3.Dot(wallForward, outerForward);
                if (!FiniteVector(outerForward) || !float.IsFinite(toWall)) return false;
                var outerSide = side;
                if (toWall < 0f)
                    outerSide = side == Directions.Right ? Directions.Left : Directions.Right;
                var stairsSlot = outerSide == Directions.Left ? 5 : 4;
                var actualStairs = outerNeighbor._structures[stairsSlot];
                if (!actualStairs || actualStairs.GetIl2CppType().Pointer != Il2CppType.Of<HalfStairsStructure>().Pointer) continue;
                var stairsTransform = actualStairs.transform;
                if (!NativeHalfStairsFrameMatches(stairsTransform)) return false;
                var stairsForward = stairsTransform.forward;
                var aligned = Vector3.Dot(endDirection, stairsForward);
                if (!FiniteVector(stairsForward) || !float.IsFinite(aligned)) return false;
                float height;
                if (aligned < 0f)
                {
                    height = Mathf.Abs(outerTransform.position.y - stairsTransform.position.y);
                    if (!float.IsFinite(height)) return false;
                    if (height < .5f) continue;
                }
                else
                {
                    var towardWall = stairsTransform.InverseTransformPoint(outerTransform.position);
                    if (!FiniteVector(towardWall) || towardWall.z <= 0f) return false;
                }
                if (!NativeHalfStairsCompleted(actualStairs, converted)) return false;
                completedBottom = false;
            }
            bottom = completedBottom;
            return true;
        }
        /// <summary>
        /// Installs the four placement hooks once. A failure is recorded and returned on every
        /// later call without another attempt.
        /// </summary>
        private static bool EnsurePlacementObservationHooks(out string detail)
        {
            detail = _placementHooksFailure;
            if (_placementHooksReady) return true;
            if (_placementHooksFailure != null) return false;
            try
            {
                var patched = new Harmony("com.solmerel.sotf.endnightloader.sons-building-placement");
                Patch(
                    typeof(BoltNetwork), "Instantiate",
                    new[] { typeof(GameObject), typeof(bool), typeof(Vector3), typeof(Quaternion) }, null,
                    nameof(AfterPlacementFactory), null, patched);
                Patch(
                    typeof(StructureCraftingSystem), "SetActiveStructureNode",
                    new[] { typeof(StructureCraftingNode) }, null,
                    nameof(AfterPlacementActiveNode), null, patched);
                Patch(
                    typeof(StructureCraftingNode), "ShowGhost",
                    new[] { typeof(bool) }, null,
                    nameof(AfterPlacementGhostShown), null, patched);
                Patch(
                    typeof(StructureCraftingSystem), "PlaceStructureNode",
                    new[] { typeof(StructureRecipe), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(WorldLocatorId), typeof(bool), typeof(bool), typeof(BoltEntity) },
                    nameof(BeforeNativePlacement), nameof(AfterNativePlacement), nameof(FinishNativePlacement), patched);
                _placementHooksReady = true;
                return true;
            }
            catch (Exception exception)
            {
                _placementHooksFailure = detail = "Placement observation hooks could not be installed; capture is disabled. " + exception.Message;
                return false;
            }
        }
        /// <summary>
        /// A missing target method throws MissingMethodException, which the installer turns into
        /// its failure message. Prefixes run at priority 800, postfixes and finalizers at 0.
        /// </summary>
        private static void Patch(Type type, string name, Type[] args, string prefix, string postfix, string finalizer, Harmony harmony)
        {
            var method = AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
            harmony.Patch(method, HookMethod(prefix, 800), HookMethod(postfix, 0), null, HookMethod(finalizer, 0));
        }
        /// <summary>
        /// Returns null for an absent hook name, so Patch can leave out a prefix, postfix or
        /// finalizer.
        /// </summary>
        internal static HarmonyMethod HookMethod(string method, int priority)
        {
            return method == null ? null : new HarmonyMethod(typeof(Building), method) { priority = priority };
        }
        /// <summary>
        /// Pushes a scope for every call made while a receipt is active, even a nested or
        /// non-matching one, so the finalizer can always pop it. The receipt is attached, and its
        /// call counter raised, only for the outermost call whose system and recipe match.
        /// </summary>
        private static void BeforeNativePlacement(StructureCraftingSystem __instance, StructureRecipe __0, out NativePlacementScope __state)
        {
            __state = null;
            if (!_placementHooksReady || !OnNativeThread || _placementReceipt == null) return;
            var scope = new NativePlacementScope { Parent = _nativePlacementScope };
            __state = scope;
            _nativePlacementScope = scope;
            try
            {
                if (scope.Parent != null || !__instance || __instance != _placementReceipt.System ||
                    !__0 || __0 != _placementReceipt.Recipe) return;
                scope.Receipt = _placementReceipt;
                scope.Receipt.NativePlacementCallCount++;
            }
            catch { _placementReceipt.HasReadFailures = true; }
        }
        /// <summary>
        /// Captures the crafting node of an entity instantiated from the receipt recipe's node
        /// prefab, only when the original method ran and its boolean argument was true.
        /// </summary>
        private static void AfterPlacementFactory(GameObject __0, bool __1, BoltEntity __result, bool __runOriginal)
        {
            var scope = _nativePlacementScope;
            if (scope?.Receipt == null || !__runOriginal || !__1) return;
            try
            {
                if (!__0 || __0 != scope.Receipt.Recipe._structureNodePrefab || !__result) return;
                CapturePlacementNode(scope, __result.GetComponent<StructureCraftingNode>(), PlacementNodeEvidence.BoltFactoryReturn);
            }
            catch { scope.Receipt.HasReadFailures = true; }
        }
        /// <summary>
        /// Captures a node that the receipt's system made active during the call.
        /// </summary>
        private static void AfterPlacementActiveNode(StructureCraftingSystem __instance, StructureCraftingNode __0, bool __runOriginal)
        {
            var scope = _nativePlacementScope;
            if (scope?.Receipt == null || !__runOriginal) return;
            try
            {
                if (__instance == scope.Receipt.System && __instance.ActiveStructureNode == __0)
                    CapturePlacementNode(scope, __0, PlacementNodeEvidence.NativeActiveNode);
            }
            catch { scope.Receipt.HasReadFailures = true; }
        }
        /// <summary>
        /// Captures a node whose ghost was shown during the call.
        /// </summary>
        private static void AfterPlacementGhostShown(StructureCraftingNode __instance, bool __0, bool __runOriginal)
        {
            var scope = _nativePlacementScope;
            if (scope?.Receipt == null || !__runOriginal || !__0) return;
            try { CapturePlacementNode(scope, __instance, PlacementNodeEvidence.NativeGhostShown); }
            catch { scope.Receipt.HasReadFailures = true; }
        }
        /// <summary>
        /// Ignores the node prefab's own component and nodes of other recipes. A node seen again
        /// only gains evidence flags. New nodes are added to both the scope and the receipt until
        /// the receipt holds 4096, after which WasTruncated is set instead.
        /// </summary>
        private static void CapturePlacementNode(
            NativePlacementScope scope,
            StructureCraftingNode node,
            PlacementNodeEvidence evidence)
        {
            if (!node || node == scope.Receipt.Recipe._structureNodePrefab.GetComponent<StructureCraftingNode>() ||
                node._recipe != scope.Receipt.Recipe) return;
            foreach (var existing in scope.Nodes)
                if (existing.Node == node) { existing.Evidence |= evidence; return; }
            if (scope.Receipt.Nodes.Count >= 4096) { scope.Receipt.WasTruncated = true; return; }
            var captured = new PlacementNode(scope.Receipt, node, evidence);
            scope.Nodes.Add(captured);
            scope.Receipt.Add(captured);
        }
        /// <summary>
        /// Records whether the original placement ran or was skipped by another prefix.
        /// </summary>
        private static void AfterNativePlacement(bool __runOriginal, NativePlacementScope __state)
        {
            if (__state != null) __state.Outcome = __runOriginal ? ConstructionCallOutcome.Returned : ConstructionCallOutcome.Skipped;
        }
        /// <summary>
        /// Restores the parent scope and stamps each captured node with the call outcome, Faulted
        /// when an exception occurred. The exception is returned unchanged, so it still propagates.
        /// </summary>
        private static Exception FinishNativePlacement(Exception __exception, NativePlacementScope __state)
        {
            if (__state == null) return __exception;
            _nativePlacementScope = __state.Parent;
            if (__state.Receipt == null) return __exception;
            foreach (var node in __state.Nodes)
                node.PlacementCallOutcome = __exception != null ? ConstructionCallOutcome.Faulted : __state.Outcome;
            return __exception;
        }
    }
}
