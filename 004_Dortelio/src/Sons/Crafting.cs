/*
 * Validates crafting plans against the item catalog, counts the results, and publishes a crafting
 * snapshot both as a shared service and as a status menu page. It also guards every native
 * crafting action. These are starting the current craft, staging and returning mat ingredients,
 * collecting results, writing module state into a result, publishing authored layout groups, and
 * reading recipes or the mat. Initialize must run first on the Unity lifecycle thread, because
 * every native path compares the calling thread with the one it records. Native actions are
 * serialized through the shared in-progress flag and the single active craft execution. Each
 * transfer captures native state, revalidates it after selection, calls the game once, and then
 * confirms the exact expected change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using global::Sons.Crafting;
using global::Sons.Inventory;
using global::Sons.Items.Core;

namespace Dortelio.Sons
{
    /// <summary>
    /// All state is static, so one copy serves the whole process. Plan metrics and the published
    /// snapshot are guarded by SyncRoot. The craft execution fields are not locked; they rely on
    /// the owner-thread checks instead.
    /// </summary>
    public static class Crafting
    {
        /// <summary>
        /// Used both as the key for Modding.SetService in Publish and as the ServiceKey value
        /// inside every snapshot, so consumers can find the service under the same string they see
        /// in it.
        /// </summary>
        public const string ServiceKey = "solmerel.sons.crafting";
        /// <summary>
        /// Guards _state and the plan metric fields below, so a reader sees the counters and
        /// last-plan fields from one consistent moment. It does not cover _activeCraftExecution or
        /// _craftExecutionCallInProgress.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Listed in the same order and spelling that PlanKindName returns. It is shared read-only
        /// with every snapshot and with the menu's "Supported" row.
        /// </summary>
        private static readonly IReadOnlyList<string> SupportedPlanKindNames = Array.AsReadOnly(new[]
        {
            "craft-result",
            "recipe",
            "ingredient-check"
        });
        /// <summary>
        /// Starts as an unknown snapshot, so State never returns null even before Initialize or the
        /// first Refresh.
        /// </summary>
        private static CraftingSnapshot _state = CraftingSnapshot.CreateUnknown();
        private static bool _initialized;
        /// <summary>
        /// Zero means Initialize has not run. Every thread gate treats zero as "not on the owner
        /// thread", so all native paths refuse until initialization.
        /// </summary>
        private static int _ownerThreadId;
        /// <summary>
        /// Environment.TickCount64 milliseconds of the last Refresh. CreateContent reuses the
        /// published snapshot while fewer than 2000 ms have passed since this value.
        /// </summary>
        private static long _refreshedAt;
        /// <summary>
        /// Every RecordPlan call increments this and exactly one of the two counters below, so
        /// requested always equals accepted plus rejected.
        /// </summary>
        private static int _planRequestCount;
        private static int _acceptedPlanCount;
        private static int _rejectedPlanCount;
        /// <summary>
        /// Defaults shown in the menu until the first plan is recorded; RecordPlan overwrites all
        /// of the last-plan fields together under the lock.
        /// </summary>
        private static string _lastPlanKind = "none";
        private static string _lastPlanStatus = "INFO";
        private static string _lastPlanDetail = "No crafting plan has been validated.";
        private static string _lastPlanReason = "none";
        private static string _lastRecipeId = "";
        private static int _lastResultItemId;
        private static int _lastIngredientCount;
        /// <summary>
        /// Holds a craft started by TryBeginCurrentCraft whose state is still pending. While it is
        /// non-null, new crafts, transfer scopes and module-storage calls refuse.
        /// ReleaseFinishedCraftExecution clears it once the execution stops reporting Pending.
        /// </summary>
        private static CraftingExecution _activeCraftExecution;
        /// <summary>
        /// Reentrancy guard for native calls. It is set around the native craft invocation, for the
        /// whole lifetime of a CraftTransferScope, and between Enter/ExitModuleStorageNativeCall.
        /// While it is set, RefreshActiveCraftExecution does nothing.
        /// </summary>
        private static bool _craftExecutionCallInProgress;
        public const int MaximumCraftingMatEntries = 256;
        public const int MaximumRecipeQueryEntries = 256;
        public const int MaximumRecipeQueryRows = 128;
        /// <summary>
        /// Upper bound applied to every native list, group list, module list, root child count and
        /// stored instance list read during transfers and registration. An oversized list aborts
        /// the operation instead of being walked.
        /// </summary>
        private const int CraftTransferMaximumLayoutRows = 256;

        /// <summary>
        /// Returns the current snapshot reference under the lock. Callers get the object Publish
        /// last stored; the snapshot itself is not copied here.
        /// </summary>
        public static CraftingSnapshot State
        {
            get
            {
                lock (SyncRoot)
                {
                    return _state;
                }
            }
        }

        public static bool Ready
        {
            get { return State.Ready; }
        }

        /// <summary>
        /// Constant true. It is copied into every snapshot and gates nothing in this class.
        /// </summary>
        public static bool PlanningEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Constant true. It is copied into every plan and snapshot, and the menu row shows "Native
        /// Mat" because of it.
        /// </summary>
        public static bool RuntimeExecutionEnabled
        {
            get { return true; }
        }

        public static IReadOnlyList<string> SupportedPlanKinds
        {
            get { return SupportedPlanKindNames; }
        }

        /// <summary>
        /// A craft-result plan has no ingredients and no recipe id of its own. PlanCraftResult(42)
        /// therefore validates item 42 with quantity 1 and records the recipe id "result:42".
        /// </summary>
        public static CraftingPlan PlanCraftResult(int resultItemId, int quantity = 1)
        {
            return Plan(CraftingPlanKind.CraftResult, "", resultItemId, quantity, Array.Empty<CraftingIngredient>());
        }

        public static CraftingPlan PlanRecipe(string recipeId, int resultItemId, int quantity, params CraftingIngredient[] ingredients)
        {
            // The cast makes overload resolution pick the IEnumerable overload. Without it, the
            // array argument would bind back to this params overload and recurse forever.
            return PlanRecipe(recipeId, resultItemId, quantity, ingredients as IEnumerable<CraftingIngredient>);
        }

        public static CraftingPlan PlanRecipe(string recipeId, int resultItemId, int quantity, IEnumerable<CraftingIngredient> ingredients)
        {
            return Plan(CraftingPlanKind.Recipe, recipeId, resultItemId, quantity, ingredients);
        }

        public static CraftingPlan PlanIngredientCheck(params CraftingIngredient[] ingredients)
        {
            // Same cast as PlanRecipe: it forwards to the IEnumerable overload instead of calling
            // itself.
            return PlanIngredientCheck(ingredients as IEnumerable<CraftingIngredient>);
        }

        public static CraftingPlan PlanIngredientCheck(IEnumerable<CraftingIngredient> ingredients)
        {
            // Result id and quantity are passed as 0. This is harmless because RequiresResultItem
            // and RequiresResultQuantity are false for IngredientCheck, so those checks never run
            // for this kind.
            return Plan(CraftingPlanKind.IngredientCheck, "", 0, 0, ingredients);
        }

        /// <summary>
        /// Runs an ordered chain of checks where the first failure sets the reason and detail, and
        /// later checks are skipped. Accepted plans are never executed; they only end up READY
        /// (ingredient check) or DEFERRED. Every call, accepted or rejected, is counted by
        /// RecordPlan and triggers a full Refresh, so calling this off the Unity thread still
        /// publishes a new snapshot.
        /// </summary>
        public static CraftingPlan Plan(
            CraftingPlanKind kind,
            string recipeId,
            int resultItemId,
            int quantity,
            IEnumerable<CraftingIngredient> ingredients)
        {
            // The snapshot read here decides deferral, so inventory and world state come from the
            // last published snapshot, not from the Refresh done at the end of this call.
            var snapshot = State;
            var planKind = PlanKindName(kind);
            // Negative quantities clamp to 0, which the quantity check then rejects for
            // result-bearing kinds. For example, quantity -3 becomes 0 and gives
            // "invalid-result-quantity". Ingredient checks always record quantity 0.
            var safeQuantity = Math.Max(0, quantity);
            IReadOnlyList<CraftingIngredient> normalizedIngredients;
            // Run before the branch chain so duplicate item ids are already merged. When it fails,
            // normalizedIngredients is an empty list, and the quantitiesFit branch catches that
            // before the missing-ingredients check can misreport it.
            var quantitiesFit = TryNormalizeIngredients(ingredients, out normalizedIngredients);
            // Computed even for rejected plans so the recorded last-recipe field still identifies
            // what was asked for.
            var normalizedRecipeId = NormalizeRecipeId(recipeId, kind, resultItemId);
            var accepted = false;
            var validatedOnly = false;
            // Every default describes a failure, and only the final else branch sets accepted. Any
            // path that leaves the chain early keeps status CHECK.
            var status = "CHECK";
            var reason = "invalid";
            var detail = "Crafting plan is invalid.";
            ItemSnapshot result = null;
            IReadOnlyList<CraftingIngredientSnapshot> ingredientSnapshots = Array.Empty<CraftingIngredientSnapshot>();

            // Catches enum values cast from out-of-range integers; PlanKindName reports those as
            // "unknown".
            if (!IsSupportedPlanKind(kind))
            {
                detail = "Unsupported Dortelio crafting plan kind.";
                reason = "unsupported-plan-kind";
            }
            else if (RequiresResultItem(kind) && resultItemId <= 0)
            {
                detail = "A positive Sons result item id is required.";
                reason = "invalid-result-item-id";
            }
            else if (RequiresResultItem(kind) && !ItemCatalog.TryFindItem(resultItemId, out result))
            {
                detail = "Sons result item id " + resultItemId + " was not found in the Dortelio item catalog.";
                reason = "unknown-result-item";
            }
            else if (RequiresResultQuantity(kind) && safeQuantity <= 0)
            {
                detail = "Crafting plan '" + planKind + "' requires a positive result quantity.";
                reason = "invalid-result-quantity";
            }
            else if (!quantitiesFit)
            {
                detail = "Ingredient quantities must be positive and their combined quantity must fit the supported integer range.";
                reason = "invalid-ingredient-quantity";
            }
            else if (RequiresIngredients(kind) && normalizedIngredients.Count == 0)
            {
                detail = "Crafting plan '" + planKind + "' requires at least one ingredient.";
                reason = "missing-ingredients";
            }
            else if (!TryCreateIngredientSnapshots(normalizedIngredients, out ingredientSnapshots, out reason, out detail))
            {
                status = "CHECK";
            }
            else
            {
                // Accepted means the metadata passed validation. It does not reserve items or
                // start crafting; the native path is TryBeginCurrentCraft.
                accepted = true;
                if (kind == CraftingPlanKind.IngredientCheck)
                {
                    validatedOnly = true;
                    status = "READY";
                    reason = "validated";
                    detail = "Dortelio validated ingredient item ids and quantities against the item catalog.";
                }
                else if (!snapshot.InventoryReady || !snapshot.IsInWorld)
                {
                    status = "DEFERRED";
                    reason = snapshot.IsInWorld ? "inventory-not-ready" : "not-in-world";
                    detail = "Dortelio accepted the crafting plan, but crafting execution is deferred until an in-world inventory is available.";
                }
                else
                {
                    // Even with a live in-world inventory the plan stays DEFERRED. Native crafting
                    // picks its recipe from what is physically staged on the mat, so this plan
                    // cannot be executed as such.
                    status = "DEFERRED";
                    reason = "native-mat-required";
                    detail = "Metadata validated only. TryBeginCurrentCraft uses the native recipe selected by actual staged mat instances; this plan is not an executable recipe or reservation.";
                }
            }

            var validated = new CraftingPlan(
                kind,
                planKind,
                normalizedRecipeId,
                resultItemId,
                safeQuantity,
                result == null ? "" : result.DisplayName,
                result == null ? "" : result.Type,
                ingredientSnapshots,
                accepted,
                validatedOnly,
                RuntimeExecutionEnabled,
                status,
                reason,
                detail,
                DateTimeOffset.UtcNow.ToString("O"));

            // RecordPlan runs before Refresh so the snapshot published at the end of this call
            // already counts this plan and shows it as the last plan.
            RecordPlan(validated);
            Refresh();
            return validated;
        }

        /// <summary>
        /// The order matters. Finished crafts are released first, then a snapshot is built from the
        /// current game, catalog, inventory and metrics, published, and timestamped. Off the owner
        /// thread the first step does nothing, but the snapshot is still rebuilt and published.
        /// </summary>
        public static CraftingSnapshot Refresh()
        {
            RefreshActiveCraftExecution();
            CraftingSnapshot value = CreateSnapshot();
            Publish(value);
            // Written outside the lock, after Publish. CreateContent only uses it as a freshness
            // hint.
            _refreshedAt = Environment.TickCount64;
            return value;
        }

        /// <summary>
        /// Records the calling thread as the owner used by every native gate, so it must be called
        /// on the Unity lifecycle thread. The _initialized flag makes later calls no-ops, so the
        /// scene and world handlers are subscribed only once.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _ownerThreadId = Environment.CurrentManagedThreadId;
            _initialized = true;
            // Scene and world changes republish the snapshot so the in-world and scene fields
            // follow the game without polling.
            GameRuntime.SceneChanged += (SceneEvent _) => Refresh();
            GameRuntime.WorldChanged += (WorldEvent _) => Refresh();
            // Publishes an unknown snapshot rather than calling Refresh, so the service key exists
            // immediately even before the catalog or inventory are ready.
            Publish(CraftingSnapshot.CreateUnknown());

            // A failed menu registration is only logged; the service itself stays initialized and
            // usable.
            if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
            {
                RuntimeEntryPoint.LogSource?.LogWarning("Dortelio SDK crafting provider could not be registered.");
            }
        }

        /// <summary>
        /// Replaces null with an unknown snapshot. It updates the field and the registered service
        /// inside one lock, so State and the shared service never disagree for a reader holding the
        /// lock.
        /// </summary>
        private static void Publish(CraftingSnapshot snapshot)
        {
            lock (SyncRoot)
            {
                _state = snapshot ?? CraftingSnapshot.CreateUnknown();
                Modding.SetService(ServiceKey, _state);
            }
        }

        /// <summary>
        /// A null plan counts as rejected and fills the last-plan fields with fixed
        /// "unknown"/"null-plan" values instead of throwing.
        /// </summary>
        private static void RecordPlan(CraftingPlan plan)
        {
            lock (SyncRoot)
            {
                _planRequestCount += 1;
                if (plan != null && plan.Accepted)
                {
                    _acceptedPlanCount += 1;
                }
                else
                {
                    _rejectedPlanCount += 1;
                }

                _lastPlanKind = plan == null ? "unknown" : plan.PlanKindName;
                _lastPlanStatus = plan == null ? "CHECK" : plan.Status;
                _lastPlanDetail = plan == null ? "Crafting plan was null." : plan.Detail;
                _lastPlanReason = plan == null ? "null-plan" : plan.ReasonCode;
                _lastRecipeId = plan == null ? "" : plan.RecipeId;
                _lastResultItemId = plan == null ? 0 : plan.ResultItemId;
                _lastIngredientCount = plan == null ? 0 : plan.IngredientCount;
            }
        }

        /// <summary>
        /// Reads the game, catalog and inventory outside the lock, and reads plan metrics in one
        /// locked pass. Crafting Ready mirrors catalog readiness only; inventory readiness is
        /// reported separately and is not needed for Ready.
        /// </summary>
        private static CraftingSnapshot CreateSnapshot()
        {
            GameState game = GameRuntime.State;
            ItemCatalogSnapshot catalog = ItemCatalog.Catalog;
            InventorySnapshot inventory = Inventory.State;
            int planRequestCount;
            int acceptedPlanCount;
            int rejectedPlanCount;
            string lastPlanKind;
            string lastPlanStatus;
            string lastPlanDetail;
            string lastPlanReason;
            string lastRecipeId;
            int lastResultItemId;
            int lastIngredientCount;
            GetMetrics(
                out planRequestCount,
                out acceptedPlanCount,
                out rejectedPlanCount,
                out lastPlanKind,
                out lastPlanStatus,
                out lastPlanDetail,
                out lastPlanReason,
                out lastRecipeId,
                out lastResultItemId,
                out lastIngredientCount);

            // catalogReady is passed twice, once as the snapshot's readiness and again as the
            // item-catalog readiness flag.
            var catalogReady = catalog != null && catalog.Ready;
            var inventoryReady = inventory != null && inventory.Ready;

            return new CraftingSnapshot(
                ServiceKey,
                DateTimeOffset.UtcNow.ToString("O"),
                catalogReady,
                catalog == null ? "PENDING" : (catalogReady ? "READY" : catalog.Status),
                catalog == null
                    ? "Sons item catalog has not refreshed yet."
                    : (catalogReady
                        ? "Crafting plan validation is available through the Dortelio item catalog."
                        : catalog.Detail),
                game == null ? "" : game.SceneName,
                game == null ? "" : game.SceneKind,
                game != null && game.IsInWorld,
                catalogReady,
                catalog == null ? 0 : catalog.PublishedItemCount,
                inventoryReady,
                inventory == null ? "PENDING" : inventory.Status,
                PlanningEnabled,
                RuntimeExecutionEnabled,
                SupportedPlanKindNames,
                planRequestCount,
                acceptedPlanCount,
                rejectedPlanCount,
                lastPlanKind,
                lastPlanStatus,
                lastPlanDetail,
                lastPlanReason,
                lastRecipeId,
                lastResultItemId,
                lastIngredientCount);
        }

        /// <summary>
        /// Copies all metrics under one lock acquisition, so counts and last-plan strings come from
        /// the same RecordPlan. Null strings are turned into empty strings for the snapshot.
        /// </summary>
        private static void GetMetrics(
            out int planRequestCount,
            out int acceptedPlanCount,
            out int rejectedPlanCount,
            out string lastPlanKind,
            out string lastPlanStatus,
            out string lastPlanDetail,
            out string lastPlanReason,
            out string lastRecipeId,
            out int lastResultItemId,
            out int lastIngredientCount)
        {
            lock (SyncRoot)
            {
                planRequestCount = _planRequestCount;
                acceptedPlanCount = _acceptedPlanCount;
                rejectedPlanCount = _rejectedPlanCount;
                lastPlanKind = _lastPlanKind ?? "";
                lastPlanStatus = _lastPlanStatus ?? "";
                lastPlanDetail = _lastPlanDetail ?? "";
                lastPlanReason = _lastPlanReason ?? "";
                lastRecipeId = _lastRecipeId ?? "";
                lastResultItemId = _lastResultItemId;
                lastIngredientCount = _lastIngredientCount;
            }
        }

        /// <summary>
        /// Uses the cached snapshot when the last Refresh was less than 2 seconds ago. For example,
        /// refreshed at tick 10000 and called at 11500 reuses State, while a call at 12000
        /// refreshes. Since _refreshedAt starts at 0, the first call refreshes unless the machine
        /// has been up less than 2 seconds.
        /// </summary>
        private static MenuContentSnapshot CreateContent()
        {
            CraftingSnapshot snapshot = Environment.TickCount64 - _refreshedAt < 2000L ? State : Refresh();
            return new MenuContentSnapshot(
                "Sons Crafting",
                "Dortelio crafting plan validation and execution gate.",
                new MenuSectionSnapshot[]
                {
                    CreatePlanningSection(snapshot),
                    CreateActivitySection(snapshot)
                });
        }

        private static MenuSectionSnapshot CreatePlanningSection(CraftingSnapshot snapshot)
        {
            return new MenuSectionSnapshot(
                "Crafting Gate",
                new MenuRowSnapshot[]
                {
                    Row("Service", snapshot.ServiceKey, snapshot.Status, "Dortelio crafting planning snapshot."),
                    Row("Planning", snapshot.PlanningEnabled ? "Enabled" : "Disabled", snapshot.PlanningEnabled ? "READY" : "CHECK", "Mods can validate crafting intent without RedLoader/SonsSdk crafting globals."),
                    Row("Runtime Execution", snapshot.RuntimeExecutionEnabled ? "Native Mat" : "Disabled", "INFO", "Local-player native mat execution is separate from metadata planning and requires live thread, inventory and authority checks."),
                    Row("Supported", string.Join(", ", snapshot.SupportedPlanKinds), "INFO", "Current Dortelio crafting plan kinds."),
                    Row("Item Catalog", snapshot.ItemCatalogPublishedCount + " items", snapshot.ItemCatalogReady ? "READY" : "CHECK", "Result and ingredient item ids are validated against Dortelio SDK Items."),
                    Row("Inventory Gate", snapshot.InventoryReady ? "Ready" : snapshot.InventoryStatus, snapshot.InventoryReady ? "READY" : snapshot.InventoryStatus, "Craft execution waits for Dortelio SDK Inventory readiness.")
                });
        }

        private static MenuSectionSnapshot CreateActivitySection(CraftingSnapshot snapshot)
        {
            return new MenuSectionSnapshot(
                "Plan Activity",
                new MenuRowSnapshot[]
                {
                    Row("Plans", snapshot.PlanRequestCount + " requested", "INFO", snapshot.AcceptedPlanCount + " accepted, " + snapshot.RejectedPlanCount + " rejected."),
                    Row("Last Plan", snapshot.LastPlanKind + " / " + snapshot.LastPlanStatus, snapshot.LastPlanStatus, snapshot.LastPlanDetail),
                    Row("Last Recipe", string.IsNullOrWhiteSpace(snapshot.LastRecipeId) ? "none" : snapshot.LastRecipeId, "INFO", "Last validated recipe identifier."),
                    Row("Last Result", snapshot.LastResultItemId <= 0 ? "none" : snapshot.LastResultItemId.ToString(), "INFO", "Last validated result item id."),
                    Row("Last Ingredients", snapshot.LastIngredientCount.ToString(), "INFO", "Last validated ingredient count."),
                    Row("Last Reason", snapshot.LastPlanReason, snapshot.LastPlanStatus, "Last crafting plan reason code.")
                });
        }

        private static MenuRowSnapshot Row(string label, string value, string status, string detail)
        {
            return new MenuRowSnapshot(label, value, status, detail);
        }

        /// <summary>
        /// Drops null entries and treats a null sequence as empty. It merges entries by item id,
        /// summing quantities in first-seen order. For example, (7,3),(9,1),(7,2) becomes
        /// (7,5),(9,1). Item ids are not checked here; TryCreateIngredientSnapshots does that
        /// later.
        /// </summary>
        private static bool TryNormalizeIngredients(
            IEnumerable<CraftingIngredient> ingredients,
            out IReadOnlyList<CraftingIngredient> normalized)
        {
            var result = new List<CraftingIngredient>();
            foreach (var group in (ingredients ?? Array.Empty<CraftingIngredient>())
                .Where(ingredient => ingredient != null)
                .GroupBy(ingredient => ingredient.ItemId))
            {
                var quantity = 0;
                foreach (var ingredient in group)
                {
                    // Tested before the addition so the running sum never overflows. With
                    // 2147483000 already summed, a further quantity of 1000 exceeds int.MaxValue -
                    // 2147483000 and fails the whole list. A zero or negative quantity fails the
                    // same way.
                    if (ingredient.Quantity <= 0 || ingredient.Quantity > int.MaxValue - quantity)
                    {
                        normalized = Array.Empty<CraftingIngredient>();
                        return false;
                    }

                    quantity += ingredient.Quantity;
                }

                result.Add(new CraftingIngredient(group.Key, quantity));
            }

            normalized = result;
            return true;
        }

        /// <summary>
        /// Checks each merged ingredient in order and stops at the first problem: a nonpositive id,
        /// a nonpositive quantity, or an id missing from the catalog. An empty list succeeds with
        /// no snapshots. Each snapshot copies the catalog's display name and type.
        /// </summary>
        private static bool TryCreateIngredientSnapshots(
            IReadOnlyList<CraftingIngredient> ingredients,
            out IReadOnlyList<CraftingIngredientSnapshot> snapshots,
            out string reason,
            out string detail)
        {
            var result = new List<CraftingIngredientSnapshot>();
            foreach (var ingredient in ingredients ?? Array.Empty<CraftingIngredient>())
            {
                if (ingredient.ItemId <= 0)
                {
                    snapshots = Array.Empty<CraftingIngredientSnapshot>();
                    reason = "invalid-ingredient-item-id";
                    detail = "Ingredient item ids must be positive Sons item ids.";
                    return false;
                }

                // Normalized input already guarantees positive quantities, so this mainly protects
                // direct callers of the helper.
                if (ingredient.Quantity <= 0)
                {
                    snapshots = Array.Empty<CraftingIngredientSnapshot>();
                    reason = "invalid-ingredient-quantity";
                    detail = "Ingredient item id " + ingredient.ItemId + " requires a positive quantity.";
                    return false;
                }

                ItemSnapshot catalogItem;
                if (!ItemCatalog.TryFindItem(ingredient.ItemId, out catalogItem))
                {
                    snapshots = Array.Empty<CraftingIngredientSnapshot>();
                    reason = "unknown-ingredient-item";
                    detail = "Ingredient item id " + ingredient.ItemId + " was not found in the Dortelio item catalog.";
                    return false;
                }

                result.Add(new CraftingIngredientSnapshot(
                    ingredient.ItemId,
                    ingredient.Quantity,
                    catalogItem.DisplayName,
                    catalogItem.Type));
            }

            snapshots = result;
            reason = "validated";
            detail = "Ingredients validated.";
            return true;
        }

        /// <summary>
        /// Rules per kind, from the helpers below. CraftResult needs a result item and quantity.
        /// Recipe needs a result item, quantity and ingredients. IngredientCheck needs only
        /// ingredients.
        /// </summary>
        private static bool IsSupportedPlanKind(CraftingPlanKind kind)
        {
            return kind == CraftingPlanKind.CraftResult
                || kind == CraftingPlanKind.Recipe
                || kind == CraftingPlanKind.IngredientCheck;
        }

        private static bool RequiresResultItem(CraftingPlanKind kind)
        {
            return kind == CraftingPlanKind.CraftResult || kind == CraftingPlanKind.Recipe;
        }

        private static bool RequiresResultQuantity(CraftingPlanKind kind)
        {
            return kind == CraftingPlanKind.CraftResult || kind == CraftingPlanKind.Recipe;
        }

        private static bool RequiresIngredients(CraftingPlanKind kind)
        {
            return kind == CraftingPlanKind.Recipe || kind == CraftingPlanKind.IngredientCheck;
        }

        /// <summary>
        /// A caller-supplied id wins for every kind and is trimmed. Otherwise the fallback encodes
        /// the kind and result id, e.g. "recipe:42" or "result:42", and ingredient checks get the
        /// fixed "ingredient-check".
        /// </summary>
        private static string NormalizeRecipeId(string recipeId, CraftingPlanKind kind, int resultItemId)
        {
            if (!string.IsNullOrWhiteSpace(recipeId))
            {
                return recipeId.Trim();
            }

            if (kind == CraftingPlanKind.Recipe)
            {
                return "recipe:" + resultItemId;
            }

            if (kind == CraftingPlanKind.CraftResult)
            {
                return "result:" + resultItemId;
            }

            return "ingredient-check";
        }

        /// <summary>
        /// Names match SupportedPlanKindNames; any other value becomes "unknown" and is rejected by
        /// IsSupportedPlanKind.
        /// </summary>
        private static string PlanKindName(CraftingPlanKind kind)
        {
            switch (kind)
            {
                case CraftingPlanKind.CraftResult:
                    return "craft-result";
                case CraftingPlanKind.Recipe:
                    return "recipe";
                case CraftingPlanKind.IngredientCheck:
                    return "ingredient-check";
            }

            return "unknown";
        }

        /// <summary>
        /// Runs the refusals cheapest first: thread, reentrancy, a still-pending earlier craft,
        /// live context, open backpack view, player mid-action, and a native animation already
        /// holding a recipe. It then binds the execution, registers it as active, and invokes the
        /// native craft under the in-progress flag. It returns the execution's own Accepted state.
        /// A craft that stays pending remains registered and blocks later crafts and transfers
        /// until a refresh sees it finish.
        /// </summary>
        public static bool TryBeginCurrentCraft(out CraftingExecution execution, out string status)
        {
            // A new execution is created even when the call refuses, so callers always get a state
            // object to inspect alongside the status text.
            execution = new CraftingExecution();
            status = "";
            if (!OnCraftExecutionThread)
            {
                return execution.Refuse(
                    "Craft execution requires the initialized Unity lifecycle thread.", out status);
            }
            if (_craftExecutionCallInProgress)
            {
                return execution.Refuse(
                    "A native crafting call is already in progress.", out status);
            }
            // Releases a previous execution that has since finished, so only a craft that is truly
            // still pending causes the refusal below.
            RefreshActiveCraftExecution();
            if (_activeCraftExecution != null)
            {
                return execution.Refuse(
                    "A previous craft is still pending. Observe that execution instead of resubmitting.",
                    out status);
            }

            try
            {
                LocalPlayer player;
                PlayerInventory inventory;
                CraftingSystem system;
                if (!TryGetCraftExecutionContext(
                        out player, out inventory, out system, out status))
                {
                    return execution.Refuse(status, out status);
                }
                // Crafting is only attempted while the native backpack view is open and the
                // crafting system component is active and enabled.
                if (inventory._currentView != PlayerInventory.PlayerViews.PlayerBackpack
                    || !system.isActiveAndEnabled)
                {
                    return execution.Refuse(
                        "Open the native local inventory before crafting.", out status);
                }
                if (LocalPlayer.IsInMidAction)
                {
                    return execution.Refuse(
                        "The local player is in an action; no craft was attempted.", out status);
                }

                // A live animation proxy that still holds a recipe means a native craft is
                // mid-animation, so starting another would overlap it.
                var proxy = system._craftingAnimationEventsProxy;
                if (CraftExecutionLive(proxy) && proxy.CurrentRecipe != null)
                {
                    return execution.Refuse(
                        "A native crafting animation is already pending.", out status);
                }

                execution.Bind(player, inventory, system);
                // Registered before Invoke, so a native call that throws or leaves the craft
                // pending still leaves this execution as the one later refreshes observe.
                _activeCraftExecution = execution;
                // The flag makes RefreshActiveCraftExecution, transfer scopes and module-storage
                // entry refuse while the native call is running. The finally block clears it even
                // when Invoke throws.
                _craftExecutionCallInProgress = true;
                try
                {
                    execution.Invoke();
                }
                finally
                {
                    _craftExecutionCallInProgress = false;
                }
                // Reads native state after the call, then drops the active reference only if the
                // execution no longer reports Pending.
                execution.RefreshNativeState();
                ReleaseFinishedCraftExecution();
                status = execution.State.Detail;
                return execution.State.Accepted;
            }
            catch (Exception exception)
            {
                execution.Fail("Craft execution could not be confirmed: " + exception.Message);
                ReleaseFinishedCraftExecution();
                status = execution.State.Detail;
                return execution.State.Accepted;
            }
        }

        /// <summary>
        /// False until Initialize records a thread, and false on any other managed thread.
        /// </summary>
        internal static bool OnCraftExecutionThread
        {
            get
            {
                return _ownerThreadId != 0 && Environment.CurrentManagedThreadId == _ownerThreadId;
            }
        }

        /// <summary>
        /// Liveness of a native-backed Unity object takes three tests in order. The cast to object
        /// avoids Unity's overloaded null comparison; WasCollected rejects a wrapper whose native
        /// object has been collected; the implicit bool rejects destroyed Unity objects.
        /// </summary>
        internal static bool CraftExecutionLive(UnityEngine.Object value)
        {
            return (object)value != null && !((Il2CppObjectBase)value).WasCollected && value;
        }

        /// <summary>
        /// Resets every out value first, so a false return never leaves stale references from an
        /// earlier call. Requirements are: a game scene that is not a dedicated server; a live
        /// local player, inventory and initialized crafting system; the player's own inventory
        /// being the same native object as LocalPlayer.Inventory; equipment authority not held;
        /// and, in a network session, an attached entity owned locally. Detail becomes empty only
        /// on success.
        /// </summary>
        private static bool TryGetCraftExecutionContext(
            out LocalPlayer player,
            out PlayerInventory inventory,
            out CraftingSystem system,
            out string detail)
        {
            player = null;
            inventory = null;
            system = null;
            detail = "A live local player and native crafting system are required.";
            if (!GameRuntime.IsGameScene || GameRuntime.Environment.IsDedicatedServer)
            {
                return false;
            }

            player = LocalPlayer._instance;
            inventory = LocalPlayer.Inventory;
            system = CraftingSystem._Instance_k__BackingField;
            if (!CraftExecutionLive(player) || !CraftExecutionLive(inventory) || !CraftExecutionLive(system)
                || !system._isInitialized)
            {
                return false;
            }
            PlayerInventory playerOwned = player._inventory;
            // Compared by native pointer because two interop wrappers can differ while referring
            // to the same native inventory.
            if (!CraftExecutionLive(playerOwned) || playerOwned.Pointer != inventory.Pointer)
            {
                return false;
            }
            if (PlayerInventoryEnforcement.IsEquipmentAuthorityHeld(inventory))
            {
                detail =
                    "The inventory is held by the specialized player authority route; native SDK crafting cannot bypass it.";
                return false;
            }
            if (BoltNetwork.isRunning)
            {
                var entity = LocalPlayer.Entity;
                if (!CraftExecutionLive(entity) || !entity.isAttached || !entity.isOwner)
                {
                    detail =
                        "Crafting requires the locally owned native player, not a remote or migrated player.";
                    return false;
                }
            }
            detail = "";
            return true;
        }

        /// <summary>
        /// Re-derives the live context and compares it with values captured earlier. A changed
        /// save-load count, a different player, inventory or system pointer, a network session
        /// starting or stopping, or a different local entity all make it false. The entity pointer
        /// matters only when networked was true at capture.
        /// </summary>
        internal static bool CraftExecutionContextCurrent(
            LocalPlayer player,
            PlayerInventory inventory,
            CraftingSystem system,
            int loadCount,
            bool networked,
            IntPtr entityPointer)
        {
            LocalPlayer currentPlayer;
            PlayerInventory currentInventory;
            CraftingSystem currentSystem;
            string detail;
            return OnCraftExecutionThread
                && SaveLifecycle.State.BeforeLoadCount == loadCount
                && CraftExecutionLive(player) && CraftExecutionLive(inventory)
                && CraftExecutionLive(system)
                && TryGetCraftExecutionContext(out currentPlayer, out currentInventory,
                    out currentSystem, out detail)
                && currentPlayer.Pointer == player.Pointer
                && currentInventory.Pointer == inventory.Pointer
                && currentSystem.Pointer == system.Pointer
                && BoltNetwork.isRunning == networked
                && (!networked || LocalPlayer.Entity.Pointer == entityPointer);
        }

        /// <summary>
        /// Does nothing off the owner thread or during a native call, so an execution's native
        /// state is only read on the Unity thread and never in the middle of the call that produced
        /// it.
        /// </summary>
        private static void RefreshActiveCraftExecution()
        {
            if (!OnCraftExecutionThread || _craftExecutionCallInProgress)
            {
                return;
            }
            _activeCraftExecution?.RefreshNativeState();
            ReleaseFinishedCraftExecution();
        }

        private static void ReleaseFinishedCraftExecution()
        {
            if (_activeCraftExecution != null && !_activeCraftExecution.State.Pending)
            {
                _activeCraftExecution = null;
            }
        }

        /// <summary>
        /// Applies the same gates as a transfer scope but throws InvalidOperationException instead
        /// of returning a result. On success it sets the in-progress flag, which only
        /// ExitModuleStorageNativeCall clears. The two calls must therefore be paired, or every
        /// later craft and transfer refuses.
        /// </summary>
        internal static void EnterModuleStorageNativeCall()
        {
            RequireCraftTransfer(
                OnCraftExecutionThread,
                "Native module storage requires the initialized Unity thread.");
            RequireCraftTransfer(
                !_craftExecutionCallInProgress,
                "A native crafting or module-storage call is already in progress.");
            RefreshActiveCraftExecution();
            RequireCraftTransfer(
                _activeCraftExecution == null,
                "A craft is pending; observe completion before moving native items.");
            _craftExecutionCallInProgress = true;
        }

        /// <summary>
        /// Clears the flag unconditionally, without checking that Enter succeeded.
        /// </summary>
        internal static void ExitModuleStorageNativeCall()
        {
            _craftExecutionCallInProgress = false;
        }

        /// <summary>
        /// Menu entry for the crafting status page. It is always enabled, needs no authorization,
        /// and builds its content from the same cached or refreshed snapshot as the rest of the
        /// service.
        /// </summary>
        private sealed class Provider : IMenuContentProvider, IMenuProvider
        {
            public string Id
            {
                get { return "solmerel.menu.sons.crafting"; }
            }

            public string DisplayName
            {
                get { return "Sons Crafting"; }
            }

            public string Kind
            {
                get { return "status"; }
            }

            public int Priority
            {
                // Passed to the menu registry as given.
                get { return 722; }
            }

            public string Source
            {
                get { return "Dortelio Loader"; }
            }

            public string Description
            {
                get { return "Show Dortelio Sons crafting planning and execution gate state."; }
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
                return Crafting.CreateContent();
            }
        }

        /// <summary>
        /// Owns one native transfer. The constructor applies the thread, reentrancy and
        /// pending-craft gates, captures the context plus the item-manager, item-map, load-count
        /// and entity identities, validates them, and sets the in-progress flag last. A throwing
        /// constructor therefore leaves the flag clear, and callers' null-conditional Dispose skips
        /// it. Dispose removes any highlight this scope added and always clears the flag.
        /// </summary>
        private sealed class CraftTransferScope : IDisposable
        {
            internal readonly LocalPlayer Player;
            internal readonly PlayerInventory Inventory;
            internal readonly CraftingSystem System;
            /// <summary>
            /// Captured with _map so RequireCurrent can detect the inventory swapping its item
            /// manager or item map during the transfer.
            /// </summary>
            internal readonly ItemInstanceManager Manager;
            private readonly int _loadCount;
            private readonly bool _networked;
            private readonly IntPtr _entity;
            private readonly IntPtr _map;
            /// <summary>
            /// Set only when this scope highlighted the row itself, so ReleaseSelection never
            /// un-highlights a row that was already selected before the transfer.
            /// </summary>
            private LayoutItem _selection;
            /// <summary>
            /// Reported through TransferResult so callers know the native UI was touched even when
            /// nothing moved.
            /// </summary>
            internal bool SelectionAttempted { get; private set; }

            internal CraftTransferScope()
            {
                RequireCraftTransfer(
                    OnCraftExecutionThread,
                    "Crafting transfers require the initialized Unity lifecycle thread.");
                RequireCraftTransfer(
                    !_craftExecutionCallInProgress,
                    "Another native crafting action is in progress.");
                RefreshActiveCraftExecution();
                RequireCraftTransfer(
                    _activeCraftExecution == null,
                    "A craft is pending; observe its completion before moving mat items.");

                LocalPlayer player;
                PlayerInventory inventory;
                CraftingSystem system;
                string detail;
                RequireCraftTransfer(
                    TryGetCraftExecutionContext(
                        out player, out inventory, out system, out detail),
                    detail);
                Player = player;
                Inventory = inventory;
                System = system;
                Manager = inventory._itemInstanceManager;
                RequireCraftTransfer(
                    CraftExecutionLive(Manager) && Manager._itemsMap != null
                        && !Manager._itemsMap.WasCollected,
                    "Native local inventory storage is unavailable.");
                _map = Manager._itemsMap.Pointer;
                // Captured so a save load during the transfer makes CraftExecutionContextCurrent
                // fail.
                _loadCount = SaveLifecycle.State.BeforeLoadCount;
                _networked = BoltNetwork.isRunning;
                // Zero pointer outside network sessions; CraftExecutionContextCurrent ignores it
                // unless networked.
                _entity = _networked ? LocalPlayer.Entity.Pointer : IntPtr.Zero;
                // Validates the captured context immediately, before the flag is set, so a stale
                // or busy UI is refused before the scope takes ownership.
                RequireCurrent();
                _craftExecutionCallInProgress = true;
            }

            /// <summary>
            /// Throws unless three things still hold. The captured lifetime and authority must be
            /// unchanged, including the same item manager and map. The backpack must be open and
            /// idle outside creative mode. No native craft animation may be holding a recipe.
            /// </summary>
            internal void RequireCurrent()
            {
                RequireCraftTransfer(
                    CraftExecutionContextCurrent(
                        Player, Inventory, System, _loadCount, _networked, _entity)
                        && CraftExecutionLive(Manager)
                        && Inventory._itemInstanceManager != null
                        && Inventory._itemInstanceManager.Pointer == Manager.Pointer
                        && Manager._itemsMap != null && !Manager._itemsMap.WasCollected
                        && Manager._itemsMap.Pointer == _map,
                    "The local crafting/storage lifetime or authority changed.");
                RequireCraftTransfer(
                    Inventory._currentView == PlayerInventory.PlayerViews.PlayerBackpack
                        && System.isActiveAndEnabled
                        && !LocalPlayer.IsInMidAction
                        && !System._inCreativeMode,
                    "Transfers require an idle open native inventory outside creative mode.");
                var proxy = System._craftingAnimationEventsProxy;
                RequireCraftTransfer(
                    !CraftExecutionLive(proxy) || proxy.CurrentRecipe == null,
                    "A native craft animation is still pending.");
            }

            /// <summary>
            /// Highlights the source row through the native mouse-enter handler unless it is
            /// already highlighted, then requires the highlight to stick. The row must be the only
            /// member of its group matching the source and no sibling may be highlighted, both
            /// before and after.
            /// </summary>
            internal void Select<T>(Il2CppSystem.Collections.Generic.List<T> rows, T source) where T : LayoutItem
            {
                RequireSelectionMember(rows, source);
                if (!source.IsHighlighted)
                {
                    _selection = source;
                    SelectionAttempted = true;
                    source.OnMouseEnter();
                }
                RequireSelected(rows, source);
            }

            internal void RequireSelected<T>(Il2CppSystem.Collections.Generic.List<T> rows, T source) where T : LayoutItem
            {
                RequireSelectionMember(rows, source);
                RequireCraftTransfer(
                    source.IsHighlighted,
                    "The native UI declined selection of this layout.");
            }

            /// <summary>
            /// Walks every row once, counting those whose pointer equals the source and rejecting
            /// any other highlighted row. For example, with rows [A, B, C], source B, and A
            /// highlighted, it throws. If B appeared twice, owners would be 2 and it also throws.
            /// </summary>
            private static void RequireSelectionMember<T>(Il2CppSystem.Collections.Generic.List<T> rows, T source)
                where T : LayoutItem
            {
                RequireCraftTransfer(
                    CraftExecutionLive(source) && source.isActiveAndEnabled,
                    "The requested native source layout is no longer active.");
                RequireCraftTransfer(
                    rows != null && !rows.WasCollected && rows.Count <= CraftTransferMaximumLayoutRows,
                    "The native layout list is unavailable or exceeds the supported limit.");
                int owners = 0;
                for (int index = 0; index < rows.Count; index++)
                {
                    var row = rows[index];
                    RequireCraftTransfer(
                        CraftExecutionLive(row), "A native layout row is unavailable.");
                    if (row.Pointer == source.Pointer)
                    {
                        owners += 1;
                    }
                    else
                    {
                        RequireCraftTransfer(
                            !row.IsHighlighted,
                            "Another row in this group is highlighted; resolve that selection first.");
                    }
                }
                RequireCraftTransfer(
                    owners == 1,
                    "The requested layout is not an unambiguous member of its native group.");
            }

            /// <summary>
            /// Clears the field before calling the native exit handler, so a throwing handler is
            /// not retried on a later release. Dead or already unhighlighted rows are left alone.
            /// </summary>
            internal void ReleaseSelection()
            {
                var selection = _selection;
                _selection = null;
                if (CraftExecutionLive(selection) && selection.IsHighlighted)
                {
                    selection.OnMouseExit();
                }
            }

            /// <summary>
            /// Cleanup errors are logged instead of thrown, so they cannot mask the transfer's own
            /// result. The finally block makes sure the in-progress flag is always cleared.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    ReleaseSelection();
                }
                catch (Exception exception)
                {
                    RuntimeEntryPoint.LogSource?.LogWarning(
                        "Native crafting selection cleanup failed: " + exception.Message);
                }
                finally
                {
                    _craftExecutionCallInProgress = false;
                }
            }
        }

        /// <summary>
        /// Pairs a mat layout row with the native instance it showed when read, so later reads can
        /// be compared pointer by pointer.
        /// </summary>
        private sealed class CraftTransferLayout
        {
            internal readonly LayoutItem Layout;
            internal readonly ItemInstance Instance;
            public CraftTransferLayout(LayoutItem layout, ItemInstance instance)
            {
                Layout = layout;
                Instance = instance;
            }
        }

        /// <summary>
        /// Stored count for one item id plus the pointers of its unique instances. The set is
        /// always empty for non-unique items, where only the count exists.
        /// </summary>
        private sealed class CraftTransferStorage
        {
            internal readonly int Count;
            internal readonly HashSet<IntPtr> Instances;
            public CraftTransferStorage(int count, HashSet<IntPtr> instances)
            {
                Count = count;
                Instances = instances;
            }
        }

        /// <summary>
        /// Records an item instance's identity: the instance, its item id, its module list pointer
        /// and each module pointer. Current can then detect a swapped or edited module set. The
        /// constructor also requires module validation (with false as the flag) to pass. Count is
        /// how transfers require zero modules for non-unique items, whose instances the game
        /// discards or recreates.
        /// </summary>
        private sealed class CraftModuleIdentity
        {
            private readonly ItemInstance _instance;
            private readonly int _itemId;
            private readonly IntPtr _list;
            private readonly IntPtr[] _modules;
            internal int Count { get { return _modules.Length; } }

            internal CraftModuleIdentity(ItemInstance instance, int itemId)
            {
                RequireCraftTransfer(
                    instance != null && !instance.WasCollected && instance._itemID == itemId,
                    "The exact native item instance is unavailable.");
                _instance = instance;
                _itemId = itemId;
                var modules = instance._modules;
                RequireCraftTransfer(
                    modules != null && !modules.WasCollected
                        && modules.Count <= CraftTransferMaximumLayoutRows,
                    "The native instance module list is unavailable or exceeds the supported limit.");
                _list = modules.Pointer;
                _modules = new IntPtr[modules.Count];
                for (int index = 0; index < _modules.Length; index++)
                {
                    var module = modules[index];
                    RequireCraftTransfer(
                        module != null && !module.WasCollected,
                        "A native item module is unavailable.");
                    _modules[index] = module.Pointer;
                }
                string status;
                RequireCraftTransfer(
                    ItemRegistration.ValidateAuthoredModuleInstance(instance, false, out status),
                    status);
            }

            /// <summary>
            /// Returns false rather than throwing, so callers can fold it into one large boolean
            /// check and report a single custody-changed message.
            /// </summary>
            internal bool Current()
            {
                if (_instance.WasCollected || _instance._itemID != _itemId)
                {
                    return false;
                }
                var modules = _instance._modules;
                if (modules == null || modules.WasCollected || modules.Pointer != _list
                    || modules.Count != _modules.Length)
                {
                    return false;
                }
                for (int index = 0; index < _modules.Length; index++)
                {
                    if (modules[index] == null || modules[index].WasCollected
                        || modules[index].Pointer != _modules[index])
                    {
                        return false;
                    }
                }
                string status;
                return ItemRegistration.ValidateAuthoredModuleInstance(_instance, false, out status);
            }
        }

        /// <summary>
        /// Snapshot used when a non-unique ingredient fills every mat slot. The extra quantity then
        /// lives only in the native count, and the rows are representatives. It records the group,
        /// layout list, item definition and each row's instance identity. Current confirms none of
        /// them changed, which is how count-only stage and return are verified.
        /// </summary>
        private sealed class CraftCompressedIngredientTransfer
        {
            private readonly IngredientLayoutItemGroup _group;
            private readonly int _itemId;
            private readonly int _capacity;
            private readonly IntPtr _list;
            private readonly IntPtr _data;
            private readonly List<CraftTransferLayout> _rows;
            private readonly CraftModuleIdentity[] _modules;

            internal CraftCompressedIngredientTransfer(
                IngredientLayoutItemGroup group, List<CraftTransferLayout> rows, int itemId)
            {
                // Requires a non-unique definition in a non-one-to-one group with every layout
                // slot populated. A partially filled group instead goes through the add/remove-row
                // path.
                var data = group.GetItemData();
                RequireCraftTransfer(
                    CraftExecutionLive(data) && data.Id == itemId && !data._eachInstanceIsUnique
                        && !group._isOneToOneCollection && rows.Count > 0
                        && rows.Count == group._layoutItems.Count,
                    "Count-only transfers require a full nonunique native ingredient layout.");
                _group = group;
                _itemId = itemId;
                _capacity = rows.Count;
                _list = group._layoutItems.Pointer;
                _data = data.Pointer;
                _rows = rows;
                _modules = new CraftModuleIdentity[rows.Count];
                for (int index = 0; index < rows.Count; index++)
                {
                    var rowData = rows[index].Instance.Data;
                    RequireCraftTransfer(
                        CraftExecutionLive(rowData) && rowData.Pointer == _data,
                        "A compressed ingredient row has a different native item definition.");
                    // Every representative row must share the group's item definition and carry no
                    // modules, since a count-only move cannot keep per-instance module state.
                    _modules[index] = new CraftModuleIdentity(rows[index].Instance, itemId);
                    RequireCraftTransfer(
                        _modules[index].Count == 0,
                        "Compressed native stack counts cannot retain per-instance ingredient modules.");
                }
            }

            internal bool Current()
            {
                // Any change to the group's enable state, item id, ownership mode, layout list,
                // slot count, item definition or row instances makes this false.
                if (!CraftExecutionLive(_group) || !_group.isActiveAndEnabled
                    || _group._itemId != _itemId || _group._isOneToOneCollection)
                {
                    return false;
                }
                var rows = _group._layoutItems;
                if (rows == null || rows.WasCollected || rows.Pointer != _list
                    || rows.Count != _capacity)
                {
                    return false;
                }
                var data = _group.GetItemData();
                if (!CraftExecutionLive(data) || data.Pointer != _data || data.Id != _itemId
                    || data._eachInstanceIsUnique)
                {
                    return false;
                }
                if (!TransferLayoutsSame(_rows, ReadTransferLayouts(rows, _itemId)))
                {
                    return false;
                }
                for (int index = 0; index < _modules.Length; index++)
                {
                    var rowData = _rows[index].Instance.Data;
                    if (!_modules[index].Current() || !CraftExecutionLive(rowData)
                        || rowData.Pointer != _data)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Moves one item from local storage onto the mat through the native add-to-mat handler. It
        /// validates the source, the target mat group, the layout and the stored custody, chooses
        /// count-only or row mode, selects the row, and revalidates everything after selection. It
        /// makes exactly one native call and then confirms the mat count rose by one and storage
        /// fell by one. The outcome is Completed when confirmed, Pending when the call ran but was
        /// not confirmed, and Refused when nothing was attempted.
        /// </summary>
        public static bool TryStageIngredient(
            InventoryLayoutItemGroup group, InventoryLayoutItem source,
            out CraftingTransferResult result)
        {
            CraftTransferScope scope = null;
            bool attempted = false;
            int itemId = 0;
            try
            {
                scope = new CraftTransferScope();
                RequireCraftTransfer(
                    CraftExecutionLive(group) && group.isActiveAndEnabled
                        && CraftExecutionLive(group._inventory)
                        && group._inventory.Pointer == scope.Inventory.Pointer,
                    "The source group must belong to the live local inventory.");
                RequireCraftTransfer(
                    CraftExecutionLive(source) && source.isActiveAndEnabled && source._isInitialized
                        && source._isValidCraftingIngredient && !source._interactionBlocked,
                    "The source must be a live, interactable native crafting ingredient layout.");
                itemId = group._itemId;
                var data = group.GetItemData();
                // The group's one-to-one flag must agree with the definition's unique-instance
                // flag; these two decide which custody rules apply below.
                RequireCraftTransfer(
                    CraftExecutionLive(data) && data.Id == itemId && itemId > 0
                        && group._isOneToOneCollection == data._eachInstanceIsUnique,
                    "The source group's item definition or unique-instance mode is inconsistent.");
                var uniqueInstances = data._eachInstanceIsUnique;

                var ingredientGroup = FindTransferIngredientGroup(scope.System, itemId);
                RequireCraftTransfer(
                    ingredientGroup._isOneToOneCollection == uniqueInstances,
                    "The mat group and stored item disagree about instance ownership.");
                // Rows and count captured before any action serve as the baseline for both the
                // after-selection recheck and the final delta.
                var rows0 = ReadTransferLayouts(ingredientGroup._layoutItems, itemId);
                int mat0 = scope.System.GetIngredientCount(itemId);
                RequireIngredientTransferLayout(
                    ingredientGroup, rows0, mat0, uniqueInstances);
                // Count-only mode applies when a non-unique item already fills every slot. For
                // example, 4 slots showing 4 rows with a mat count of 6 is count-only. A count of
                // 2 with 2 of 4 rows filled instead expects a fifth row to appear.
                bool countOnly = !uniqueInstances
                    && rows0.Count == ingredientGroup._layoutItems.Count;
                // mat0 below int.MaxValue keeps mat0 + 1 from overflowing in the completion check.
                // A unique item also needs at least one empty slot, since each instance takes its
                // own row.
                RequireCraftTransfer(
                    mat0 < int.MaxValue
                        && (!uniqueInstances
                            || rows0.Count < ingredientGroup._layoutItems.Count)
                        && scope.System.CanHoldMoreOfIngredient(itemId),
                    "The native mat must permit this ingredient and have a free slot for a unique instance.");
                var compressed = countOnly
                    ? new CraftCompressedIngredientTransfer(
                        ingredientGroup, rows0, itemId)
                    : null;
                // For non-unique items the stored instance is not carried over; the source row's
                // instance must simply have no modules to lose.
                var instance = uniqueInstances ? null : source.ItemInstance;
                var identity = uniqueInstances ? null : new CraftModuleIdentity(instance, itemId);
                RequireCraftTransfer(
                    uniqueInstances || identity.Count == 0,
                    "Native nonunique staging creates a fresh instance and cannot preserve source modules.");
                var storage0 = ReadTransferStorage(scope.Manager, itemId, uniqueInstances);
                RequireCraftTransfer(
                    storage0.Count > 0,
                    "No stored item is available for native staging.");

                // For unique items the exact selected instance must be in storage now, and must
                // end up on the added mat row afterwards.
                var transferInstance = uniqueInstances ? source.ItemInstance : null;
                var transferModules = uniqueInstances
                    ? new CraftModuleIdentity(transferInstance, itemId) : null;
                RequireCraftTransfer(
                    !uniqueInstances || storage0.Instances.Contains(transferInstance.Pointer),
                    "The selected unique instance is not in this local inventory's storage.");

                // Selecting fires native UI handlers that could change state. Everything captured
                // above is therefore checked again after selection, and any difference refuses
                // before the native add runs.
                scope.Select(group._layoutItems, source);
                scope.RequireCurrent();
                scope.RequireSelected(group._layoutItems, source);
                RequireCraftTransfer(
                    group.isActiveAndEnabled && group._itemId == itemId
                        && group._inventory != null
                        && group._inventory.Pointer == scope.Inventory.Pointer
                        && group._isOneToOneCollection == uniqueInstances
                        && source.isActiveAndEnabled && source._isValidCraftingIngredient
                        && !source._interactionBlocked
                        && FindTransferIngredientGroup(scope.System, itemId).Pointer
                            == ingredientGroup.Pointer
                        && ingredientGroup._isOneToOneCollection == uniqueInstances
                        && scope.System.CanHoldMoreOfIngredient(itemId)
                        && TransferStorageSame(storage0,
                            ReadTransferStorage(scope.Manager, itemId, uniqueInstances))
                        && TransferLayoutsSame(rows0, ReadTransferLayouts(
                            ingredientGroup._layoutItems, itemId))
                        && scope.System.GetIngredientCount(itemId) == mat0
                        && (!countOnly || compressed.Current())
                        && ((!uniqueInstances
                                && source.ItemInstance != null
                                && source.ItemInstance.Pointer == instance.Pointer
                                && identity.Current())
                            || (uniqueInstances
                                && source.ItemInstance != null
                                && source.ItemInstance.Pointer == transferInstance.Pointer
                                && transferModules.Current())),
                    "Native selection changed ingredient custody; no transfer was attempted.");

                var input = new InputAction.CallbackContext();
                // Set before the native call so an exception from this point on is reported as
                // Pending rather than Refused.
                attempted = true;
                group.OnAddItemToMat(input);
                // Selection is released before verification, so the final RequireCurrent sees an
                // idle UI state again.
                scope.ReleaseSelection();
                scope.RequireCurrent();
                RequireCraftTransfer(
                    FindTransferIngredientGroup(scope.System, itemId).Pointer
                        == ingredientGroup.Pointer,
                    "The native destination group changed during staging; transfer custody is unconfirmed.");
                var rows1 = ReadTransferLayouts(ingredientGroup._layoutItems, itemId);
                var storage1 = ReadTransferStorage(scope.Manager, itemId, uniqueInstances);
                // Row mode expects exactly one new row. FindAddedTransferLayout returns null if
                // the rows changed in any other way.
                var added = countOnly ? null
                    : FindAddedTransferLayout(rows0, rows1);
                // Completion needs all of these. Either the compressed layout is unchanged
                // (count-only) or one row was added. The mat count must be mat0 + 1. Storage must
                // drop by one, losing exactly the chosen instance when unique. A unique instance
                // must also sit on the new row with unchanged modules.
                bool complete =
                    ((countOnly && compressed.Current()) || added != null)
                    && scope.System.GetIngredientCount(itemId) == mat0 + 1
                    && TransferStorageDelta(storage0, storage1,
                        uniqueInstances ? transferInstance.Pointer : IntPtr.Zero, -1)
                    && (!uniqueInstances
                        || (added.Instance.Pointer == transferInstance.Pointer
                            && transferModules.Current()));
                // The returned instance is the new mat row's instance only in row mode. Only
                // unique items report that the exact instance was preserved.
                result = TransferResult(
                    CraftingTransferKind.StageIngredient, attempted, itemId, complete,
                    scope, complete && !countOnly ? added.Instance : null,
                    complete && uniqueInstances,
                    complete
                        ? (countOnly
                            ? "One native stack ingredient count was transferred to the full mat layout; no per-instance custody is represented."
                            : "One native ingredient was transferred from storage to the mat.")
                        : "Native staging returned without matching storage and mat custody. Do not retry or refund automatically.");
                return complete;
            }
            catch (Exception exception)
            {
                result = TransferResult(
                    CraftingTransferKind.StageIngredient, attempted, itemId,
                    false, scope, null, false, exception.Message);
                return false;
            }
            finally
            {
                scope?.Dispose();
            }
        }

        /// <summary>
        /// Returns one item from the mat to storage through the native remove handler. Only the
        /// last populated row can be the source, matching what that handler removes. It refuses if
        /// the instance is already stored or there is no room. The item 483 check runs both before
        /// selection and just before the call.
        /// </summary>
        public static bool TryReturnIngredient(
            IngredientLayoutItemGroup group, IngredientLayoutItem source,
            out CraftingTransferResult result)
        {
            CraftTransferScope scope = null;
            bool attempted = false;
            int itemId = 0;
            try
            {
                scope = new CraftTransferScope();
                RequireCraftTransfer(CraftExecutionLive(group),
                    "A live native ingredient group is required.");
                // Read from the group itself; the group must then be the single live mat group for
                // that id, so an arbitrary group object cannot be passed in.
                itemId = group._itemId;
                RequireCraftTransfer(itemId > 0,
                    "The ingredient has no valid native item identity.");
                RequireCraftTransfer(
                    FindTransferIngredientGroup(scope.System, itemId).Pointer
                        == group.Pointer,
                    "The ingredient group does not belong to the current local crafting mat.");
                var rows0 = ReadTransferLayouts(group._layoutItems, itemId);
                RequireCraftTransfer(
                    CraftExecutionLive(source) && source.isActiveAndEnabled && rows0.Count > 0
                        && rows0[rows0.Count - 1].Layout.Pointer == source.Pointer,
                    "Native ingredient return can only return the last populated layout slot in the group.");
                int mat0 = scope.System.GetIngredientCount(itemId);
                var instance = rows0[rows0.Count - 1].Instance;
                var data = instance.Data;
                RequireCraftTransfer(
                    CraftExecutionLive(data) && data.Id == itemId
                        && data._eachInstanceIsUnique == group._isOneToOneCollection,
                    "The ingredient definition and native group ownership mode differ.");
                var uniqueInstances = data._eachInstanceIsUnique;
                RequireIngredientTransferLayout(group, rows0, mat0, uniqueInstances);
                // Count-only here means the mat holds more than its visible rows. With 4 rows and
                // a count of 6, one return leaves 5 with rows unchanged. With 4 rows and a count
                // of 4, the last row must disappear.
                bool countOnly = !uniqueInstances && mat0 > rows0.Count;
                var compressed = countOnly
                    ? new CraftCompressedIngredientTransfer(group, rows0, itemId)
                    : null;
                RequireNativeIngredientReturn(itemId, countOnly);
                // Built for both modes. For non-unique items it only enforces the zero-module
                // rule, since the native return discards the instance.
                var identity = new CraftModuleIdentity(instance, itemId);
                RequireCraftTransfer(
                    uniqueInstances || identity.Count == 0,
                    "Native stack ingredient return discards the instance; module-bearing nonunique rows cannot be returned safely.");
                var storage0 = ReadTransferStorage(scope.Manager, itemId, uniqueInstances);
                RequireCraftTransfer(
                    !storage0.Instances.Contains(instance.Pointer) && scope.Inventory.HasRoomFor(itemId, 1),
                    "The ingredient is already stored or inventory capacity is unavailable.");
                scope.Select(group._layoutItems, source);
                scope.RequireCurrent();
                scope.RequireSelected(group._layoutItems, source);
                RequireCraftTransfer(
                    FindTransferIngredientGroup(scope.System, itemId).Pointer == group.Pointer
                        && group._isOneToOneCollection == uniqueInstances
                        && source.isActiveAndEnabled && identity.Current()
                        && scope.Inventory.HasRoomFor(itemId, 1)
                        && TransferStorageSame(storage0,
                            ReadTransferStorage(scope.Manager, itemId, uniqueInstances))
                        && TransferLayoutsSame(rows0, ReadTransferLayouts(group._layoutItems, itemId))
                        && scope.System.GetIngredientCount(itemId) == mat0
                        && (!countOnly || compressed.Current()),
                    "Native selection changed ingredient custody or capacity; no transfer was attempted.");
                RequireNativeIngredientReturn(itemId, countOnly);
                var input = new InputAction.CallbackContext();
                attempted = true;
                group.OnRemoveItemFromMat(input);
                scope.ReleaseSelection();
                scope.RequireCurrent();
                RequireCraftTransfer(
                    FindTransferIngredientGroup(scope.System, itemId).Pointer == group.Pointer,
                    "The native ingredient group changed during return; transfer custody is unconfirmed.");
                // Confirms the count dropped by exactly one. It then needs either unchanged
                // compressed rows or exactly the source row removed, plus storage up by one
                // (gaining the exact instance when unique), and for unique items unchanged
                // modules.
                bool complete = scope.System.GetIngredientCount(itemId) == mat0 - 1
                    && (countOnly
                        ? compressed.Current()
                        : TransferLayoutRemoved(rows0, ReadTransferLayouts(group._layoutItems, itemId),
                            source.Pointer))
                    && TransferStorageDelta(storage0,
                        ReadTransferStorage(scope.Manager, itemId, uniqueInstances),
                        uniqueInstances ? instance.Pointer : IntPtr.Zero, 1)
                    && (!uniqueInstances || identity.Current());
                result = TransferResult(
                    CraftingTransferKind.ReturnIngredient, attempted, itemId, complete,
                    scope, complete && uniqueInstances ? instance : null,
                    complete && uniqueInstances,
                    complete
                        ? (countOnly
                            ? "One excess native ingredient count was returned to local storage; the representative mat layouts are unchanged."
                            : "One native ingredient was returned to local storage.")
                        : "Native return did not confirm both storage and mat custody. Do not retry or refund automatically.");
                return complete;
            }
            catch (Exception exception)
            {
                result = TransferResult(
                    CraftingTransferKind.ReturnIngredient, attempted, itemId,
                    false, scope, null, false, exception.Message);
                return false;
            }
            finally
            {
                scope?.Dispose();
            }
        }

        /// <summary>
        /// Moves one crafted result from the mat into storage through the native stash call. It
        /// needs a real item instance, a single result group that owns the source row, no prior
        /// storage custody, and room in the inventory. No selection step is used; the context is
        /// revalidated just before the call. Completion requires the source row gone and storage up
        /// by one.
        /// </summary>
        public static bool TryCollectCraftedResult(
            CraftingResultLayoutItem source, out CraftingTransferResult result)
        {
            CraftTransferScope scope = null;
            bool attempted = false;
            int itemId = 0;
            try
            {
                scope = new CraftTransferScope();
                RequireCraftTransfer(
                    CraftExecutionLive(source) && source.isActiveAndEnabled,
                    "A live visible native crafting result is required.");
                var instance = source.ItemInstance;
                // A result row without an instance is refused outright, because nothing could
                // confirm custody afterwards.
                RequireCraftTransfer(
                    instance != null && !instance.WasCollected,
                    "The native no-instance result fallback can clear its layout without adding an item; collection requires an actual ItemInstance.");
                itemId = instance._itemID;
                var group = FindTransferResultGroup(scope.System, source, itemId);
                // Result groups may hold inactive rows, so they are skipped rather than treated as
                // inconsistent.
                var rows0 = ReadTransferLayouts(group._layoutItems, itemId, true);
                var data = instance.Data;
                RequireCraftTransfer(
                    CraftExecutionLive(data) && data.Id == itemId,
                    "The result's native item definition is unavailable.");
                var uniqueInstances = data._eachInstanceIsUnique;
                var identity = new CraftModuleIdentity(instance, itemId);
                RequireCraftTransfer(
                    uniqueInstances || identity.Count == 0,
                    "Native stack storage cannot retain a nonunique result's per-instance modules.");
                var storage0 = ReadTransferStorage(scope.Manager, itemId, uniqueInstances);
                RequireCraftTransfer(
                    !storage0.Instances.Contains(instance.Pointer)
                        && scope.Inventory.HasRoomFor(itemId, 1),
                    "The result is already stored or inventory capacity is unavailable; nothing was collected.");
                scope.RequireCurrent();
                RequireCraftTransfer(
                    source.ItemInstance != null && source.ItemInstance.Pointer == instance.Pointer
                        && source.isActiveAndEnabled && identity.Current()
                        && TransferStorageSame(storage0,
                            ReadTransferStorage(scope.Manager, itemId, uniqueInstances))
                        && TransferLayoutsSame(rows0,
                            ReadTransferLayouts(group._layoutItems, itemId, true)),
                    "Result identity, modules or custody changed before native collection.");
                attempted = true;
                source.StashToInventory();
                scope.RequireCurrent();
                bool complete = TransferLayoutRemoved(rows0,
                        ReadTransferLayouts(group._layoutItems, itemId, true),
                        source.Pointer)
                    && TransferStorageDelta(storage0,
                        ReadTransferStorage(scope.Manager, itemId, uniqueInstances),
                        uniqueInstances ? instance.Pointer : IntPtr.Zero, 1)
                    && (!uniqueInstances || identity.Current());
                result = TransferResult(
                    CraftingTransferKind.CollectResult, attempted, itemId, complete,
                    scope, complete && uniqueInstances ? instance : null,
                    complete && uniqueInstances,
                    complete
                        ? "One native crafted result was collected into local storage."
                        : "Native collection did not confirm storage custody; the game may have dropped the output. Do not retry or grant a replacement automatically.");
                return complete;
            }
            catch (Exception exception)
            {
                result = TransferResult(
                    CraftingTransferKind.CollectResult, attempted, itemId,
                    false, scope, null, false, exception.Message);
                return false;
            }
            finally
            {
                scope?.Dispose();
            }
        }

        /// <summary>
        /// Scans the mat's ingredient groups, ignoring dead ones, and requires exactly one live
        /// group claiming the item id, which must also be active. Zero matches, two matches, or an
        /// inactive match all throw.
        /// </summary>
        private static IngredientLayoutItemGroup FindTransferIngredientGroup(
            CraftingSystem system, int itemId)
        {
            var groups = system._ingredientLayoutItemGroups;
            RequireCraftTransfer(
                groups != null && !groups.WasCollected
                    && groups.Count <= CraftTransferMaximumLayoutRows,
                "The native ingredient groups are unavailable or exceed the supported limit.");
            IngredientLayoutItemGroup found = null;
            var enumerator = groups.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var group = enumerator.Current;
                if (CraftExecutionLive(group) && group._itemId == itemId)
                {
                    RequireCraftTransfer(
                        found == null,
                        "More than one native ingredient group claims this item.");
                    found = group;
                }
            }
            RequireCraftTransfer(
                CraftExecutionLive(found) && found.isActiveAndEnabled,
                "No active native ingredient group is available for this item.");
            return found;
        }

        /// <summary>
        /// A result group matches only if it claims the item id and its active rows include the
        /// exact source layout. A source found in two groups throws, and so does one found in none.
        /// </summary>
        private static CraftingResultLayoutItemGroup FindTransferResultGroup(
            CraftingSystem system, CraftingResultLayoutItem source, int itemId)
        {
            var groups = system._craftingResultLayoutItemGroups;
            RequireCraftTransfer(
                groups != null && !groups.WasCollected
                    && groups.Count <= CraftTransferMaximumLayoutRows,
                "The native result groups are unavailable or exceed the supported limit.");
            CraftingResultLayoutItemGroup found = null;
            var enumerator = groups.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var group = enumerator.Current;
                if (!CraftExecutionLive(group) || group._itemId != itemId)
                {
                    continue;
                }
                foreach (var row in ReadTransferLayouts(group._layoutItems, itemId, true))
                {
                    if (row.Layout.Pointer == source.Pointer)
                    {
                        RequireCraftTransfer(
                            found == null,
                            "The result layout has ambiguous native group ownership.");
                        found = group;
                    }
                }
            }
            RequireCraftTransfer(
                CraftExecutionLive(found) && found.isActiveAndEnabled,
                "The selected result is not in the current local crafting mat.");
            return found;
        }

        /// <summary>
        /// Returns active rows in list order with their instances and enforces consistency. An
        /// active row must hold a live instance of this item id that appears in no other row; an
        /// inactive row must hold none. When allowInactiveInstances is true, inactive rows are
        /// skipped without checking their instance.
        /// </summary>
        private static List<CraftTransferLayout> ReadTransferLayouts<T>(
            Il2CppSystem.Collections.Generic.List<T> rows, int itemId,
            bool allowInactiveInstances = false) where T : LayoutItem
        {
            RequireCraftTransfer(
                rows != null && !rows.WasCollected && rows.Count <= CraftTransferMaximumLayoutRows,
                "The native mat layout list is unavailable or exceeds the supported limit.");
            var result = new List<CraftTransferLayout>();
            var seen = new HashSet<IntPtr>();
            var enumerator = rows.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var row = enumerator.Current;
                RequireCraftTransfer(
                    CraftExecutionLive(row), "A mat layout row is unavailable.");
                var instance = row.ItemInstance;
                var live = row.gameObject.activeSelf;
                if (!live && allowInactiveInstances)
                {
                    continue;
                }
                RequireCraftTransfer(
                    live == (instance != null),
                    "A mat layout has inconsistent active/instance state.");
                if (live)
                {
                    RequireCraftTransfer(
                        instance != null && !instance.WasCollected && instance._itemID == itemId
                            && seen.Add(instance.Pointer),
                        "A mat row contains an unavailable, mismatched or duplicated native instance.");
                    result.Add(new CraftTransferLayout(row, instance));
                }
            }
            return result;
        }

        /// <summary>
        /// Order-sensitive comparison of layout and instance pointers; a reordering counts as a
        /// change.
        /// </summary>
        private static bool TransferLayoutsSame(
            List<CraftTransferLayout> before, List<CraftTransferLayout> after)
        {
            if (before.Count != after.Count)
            {
                return false;
            }
            for (int index = 0; index < before.Count; index++)
            {
                if (before[index].Layout.Pointer != after[index].Layout.Pointer
                    || before[index].Instance.Pointer != after[index].Instance.Pointer)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes each before row from a copy of after, matching layout and instance pointers. If
        /// every prior row is found and after had exactly one more row, the single leftover is
        /// returned. For example, before [A,B] and after [A,C,B] returns C, while before [A,B] and
        /// after [A,C] returns null.
        /// </summary>
        private static CraftTransferLayout FindAddedTransferLayout(
            List<CraftTransferLayout> before, List<CraftTransferLayout> after)
        {
            if (after.Count != before.Count + 1)
            {
                return null;
            }
            var remaining = new List<CraftTransferLayout>(after);
            foreach (var prior in before)
            {
                int index = remaining.FindIndex(row =>
                    row.Layout.Pointer == prior.Layout.Pointer
                    && row.Instance.Pointer == prior.Instance.Pointer);
                if (index < 0)
                {
                    return null;
                }
                remaining.RemoveAt(index);
            }
            return remaining[0];
        }

        /// <summary>
        /// Builds the expected list by deleting the given layout from before. Exactly one row must
        /// have been deleted, and the rest must match after in order.
        /// </summary>
        private static bool TransferLayoutRemoved(
            List<CraftTransferLayout> before, List<CraftTransferLayout> after, IntPtr layout)
        {
            var expected = new List<CraftTransferLayout>(before);
            return expected.RemoveAll(row => row.Layout.Pointer == layout) == 1
                && TransferLayoutsSame(expected, after);
        }

        /// <summary>
        /// An item id absent from the item map reads as count 0 with no instances. Otherwise,
        /// unique items need one stored instance per counted item, within the 256 bound, and
        /// non-unique items must keep an empty instance list. Every instance must be live, of this
        /// id, and not duplicated.
        /// </summary>
        private static CraftTransferStorage ReadTransferStorage(
            ItemInstanceManager manager, int itemId, bool unique)
        {
            var map = manager._itemsMap;
            RequireCraftTransfer(
                map != null && !map.WasCollected, "The inventory item map is unavailable.");
            ItemInstanceManager.Items items;
            if (!map.TryGetValue(itemId, out items))
            {
                return new CraftTransferStorage(0, new HashSet<IntPtr>());
            }
            RequireCraftTransfer(
                items != null && !items.WasCollected && items.Count >= 0
                    && items.UniqueInstances != null && !items.UniqueInstances.WasCollected,
                "The native stored item row is unavailable or inconsistent.");
            var instances = new HashSet<IntPtr>();
            var uniqueInstances = items.UniqueInstances;
            RequireCraftTransfer(
                unique
                    ? uniqueInstances.Count == items.Count
                        && uniqueInstances.Count <= CraftTransferMaximumLayoutRows
                    : uniqueInstances.Count == 0,
                "The native stored count/instance list disagrees with its item definition or exceeds the supported limit.");
            var enumerator = uniqueInstances.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var instance = enumerator.Current;
                RequireCraftTransfer(
                    instance != null && !instance.WasCollected && instance._itemID == itemId
                        && instances.Add(instance.Pointer),
                    "Stored unique-instance custody is inconsistent.");
            }
            return new CraftTransferStorage(items.Count, instances);
        }

        private static bool TransferStorageSame(
            CraftTransferStorage before, CraftTransferStorage after)
        {
            return before.Count == after.Count && before.Instances.SetEquals(after.Instances);
        }

        /// <summary>
        /// The count must change by exactly delta, computed in long so int.MaxValue + 1 cannot
        /// wrap. With a zero instance pointer the instance sets must be equal. Otherwise the sets
        /// must differ by exactly that instance on the larger side. For staging (delta -1), before
        /// {p,q} and after {q} passes for instance p.
        /// </summary>
        private static bool TransferStorageDelta(
            CraftTransferStorage before, CraftTransferStorage after,
            IntPtr instance, int delta)
        {
            if (before.Count + (long)delta != after.Count)
            {
                return false;
            }
            if (instance == IntPtr.Zero)
            {
                return before.Instances.SetEquals(after.Instances);
            }
            var added = delta < 0 ? after : before;
            var removed = delta < 0 ? before : after;
            return !added.Instances.Contains(instance)
                && removed.Instances.Contains(instance)
                && removed.Instances.Count == added.Instances.Count + 1
                && added.Instances.IsSubsetOf(removed.Instances);
        }

        /// <summary>
        /// Every failed precondition becomes an InvalidOperationException carrying the detail text.
        /// Each public transfer catches it and returns that text in its result.
        /// </summary>
        private static void RequireCraftTransfer(bool condition, string detail)
        {
            if (!condition)
            {
                throw new InvalidOperationException(detail);
            }
        }

        /// <summary>
        /// Maps the flags to an outcome. Confirmed is Completed, attempted but unconfirmed is
        /// Pending, and never attempted is Refused. If the scope was never constructed,
        /// SelectionAttempted reports false.
        /// </summary>
        private static CraftingTransferResult TransferResult(
            CraftingTransferKind kind, bool attempted, int itemId, bool complete,
            CraftTransferScope scope, ItemInstance instance, bool exactInstancePreserved,
            string detail)
        {
            return new CraftingTransferResult(
                kind, attempted, scope?.SelectionAttempted ?? false, itemId,
                complete ? CraftingExecutionOutcome.Completed
                    : attempted ? CraftingExecutionOutcome.Pending
                    : CraftingExecutionOutcome.Refused,
                instance, exactInstancePreserved, detail);
        }

        /// <summary>
        /// Unique groups need one row per counted item. Non-unique groups show min(count, slots)
        /// rows. For example, 4 slots with count 6 must show 4 rows, and count 2 must show 2.
        /// </summary>
        private static void RequireIngredientTransferLayout(
            IngredientLayoutItemGroup group, List<CraftTransferLayout> rows,
            int count, bool unique)
        {
            int slots = group._layoutItems.Count;
            RequireCraftTransfer(
                slots > 0 && count >= 0
                    && (unique ? count == rows.Count : rows.Count == Math.Min(count, slots)),
                "The native ingredient count and available layout slots disagree.");
        }

        /// <summary>
        /// Applies only to item id 483 in row mode. It requires live vitals that do not report
        /// death before the native return may run.
        /// </summary>
        private static void RequireNativeIngredientReturn(int itemId, bool countOnly)
        {
            if (itemId != 483 || countOnly)
            {
                return;
            }
            var vitals = LocalPlayer.Vitals;
            RequireCraftTransfer(
                CraftExecutionLive(vitals) && !vitals._hasDied,
                "Native return of item 483 would skip its inventory add after player death, or the vitals state is unavailable.");
        }

        /// <summary>
        /// Writes caller-supplied native module records into a crafted result that is still on the
        /// mat, with no snapshot to restore or verify.
        /// </summary>
        public static bool TryApplyAuthoredResultModules(
            CraftingResultLayoutItem source,
            IReadOnlyList<ItemInstanceModule.SaveData> records,
            out CraftingModuleResult result)
        {
            return TryApplyAuthoredResultModulesCore(source, records, null, out result);
        }

        /// <summary>
        /// Converts the stored snapshot into native records first. A null snapshot or a failed
        /// conversion is returned as Refused, using the snapshot's item id or 0, before any native
        /// state is touched.
        /// </summary>
        public static bool TryApplyStoredResultModules(
            CraftingResultLayoutItem source, ItemModuleSnapshot snapshot,
            out CraftingModuleResult result)
        {
            IReadOnlyList<ItemInstanceModule.SaveData> records;
            try
            {
                if (snapshot == null)
                {
                    throw new ArgumentNullException("snapshot");
                }
                records = snapshot.CreateNativeRecords();
            }
            catch (Exception exception)
            {
                result = new CraftingModuleResult(
                    snapshot?.ItemId ?? 0, false, 0,
                    CraftingExecutionOutcome.Refused, exception.Message);
                return false;
            }
            return TryApplyAuthoredResultModulesCore(
                source, records, snapshot, out result);
        }

        /// <summary>
        /// Confirms the result is an authored unique instance in the selected group, shown by the
        /// source row, and not held by storage. It pairs one record with each declared module, then
        /// calls LoadFromSave per module, rechecking identity and custody after every native step.
        /// It optionally restores supplemental state, refreshes the presentation, and for snapshots
        /// reads the state back for comparison. The result stays on the mat throughout.
        /// </summary>
        private static bool TryApplyAuthoredResultModulesCore(
            CraftingResultLayoutItem source,
            IReadOnlyList<ItemInstanceModule.SaveData> records,
            ItemModuleSnapshot snapshot, out CraftingModuleResult result)
        {
            CraftTransferScope scope = null;
            bool attempted = false;
            int itemId = 0, count = 0;
            ItemInstance instance = null;
            CraftModuleIdentity identities = null;
            try
            {
                scope = new CraftTransferScope();
                RequireCraftTransfer(
                    CraftExecutionLive(source) && source.isActiveAndEnabled,
                    "A live visible native crafting result is required.");
                instance = source.ItemInstance;
                string moduleStatus;
                RequireCraftTransfer(
                    ItemRegistration.ValidateAuthoredModuleInstance(
                        instance, true, out moduleStatus),
                    moduleStatus);
                itemId = instance._itemID;
                RequireCraftTransfer(
                    snapshot == null || snapshot.ItemId == itemId,
                    "The stored module snapshot belongs to a different item definition.");
                var group = FindTransferResultGroup(scope.System, source, itemId);
                var data = instance.Data;
                // The group must be one-to-one with the instance's own definition, and the
                // instance's item object must be the source row's game object, tying the visible
                // row to this exact instance.
                RequireCraftTransfer(
                    group._isOneToOneCollection && CraftExecutionLive(group._itemData)
                        && group._itemData.Pointer == data.Pointer
                        && CraftExecutionLive(instance.ItemObject)
                        && instance.ItemObject.Pointer == source.gameObject.Pointer,
                    "The exact authored unique result and its native presentation must belong to the selected group.");
                var rows = group._layoutItems;
                var before = ReadTransferLayouts(rows, itemId, true);
                var storage = ReadTransferStorage(scope.Manager, itemId, true);
                RequireCraftTransfer(
                    !storage.Instances.Contains(instance.Pointer),
                    "The selected result already has inventory custody.");
                identities = new CraftModuleIdentity(instance, itemId);
                // The record count must equal the module count, so every declared module gets
                // exactly one record.
                RequireCraftTransfer(
                    records != null && records.Count == identities.Count,
                    "Supply exactly one native state record for every declared module.");
                var moduleList = instance._modules;
                var modules = new ItemInstanceModule[identities.Count];
                var payloads = new ItemInstanceModule.SaveData[identities.Count];
                for (int index = 0; index < modules.Length; index++)
                {
                    modules[index] = moduleList[index];
                }
                // Bitmask of module ids already seen. Ids are limited to 0–9 so the shift stays
                // within an int. For example, records with ids 2 and 5 set bits 4 and 32 (36 in
                // all), and a second id 2 fails.
                int seenModuleBits = 0;
                for (int index = 0; index < payloads.Length; index++)
                {
                    var record = records[index];
                    RequireCraftTransfer(
                        record != null && !record.WasCollected && record.ModuleId >= 0
                            && record.ModuleId <= 9,
                        "A native module record is missing or has an unsupported discriminator.");
                    int bit = 1 << record.ModuleId;
                    RequireCraftTransfer(
                        (seenModuleBits & bit) == 0,
                        "Duplicate native module records are not supported.");
                    seenModuleBits |= bit;
                    // Each record goes to the first module whose native record class matches it.
                    // payloads is indexed by module, so LoadFromSave below feeds each module its
                    // own record.
                    int target = -1;
                    for (int moduleIndex = 0; moduleIndex < modules.Length; moduleIndex++)
                    {
                        if (ItemRegistration.NativeModuleRecordMatches(
                                modules[moduleIndex], record))
                        {
                            target = moduleIndex;
                            break;
                        }
                    }
                    RequireCraftTransfer(
                        target >= 0,
                        "Every record must have the exact native SaveData class for its declared module.");
                    payloads[target] = record;
                }

                // Captures all the validated locals. It is re-run after every native step, so a
                // change in context, identity, modules, group, rows, storage, record classes or
                // other custody stops the sequence at the step that caused it.
                void RequireAuthoredResultCurrent()
                {
                    scope.RequireCurrent();
                    RequireCraftTransfer(
                        CraftExecutionLive(source) && source.isActiveAndEnabled
                            && source.ItemInstance != null
                            && source.ItemInstance.Pointer == instance.Pointer
                            && CraftExecutionLive(instance.ItemObject)
                            && instance.ItemObject.Pointer == source.gameObject.Pointer
                            && identities.Current()
                            && CraftExecutionLive(group) && group.isActiveAndEnabled
                            && group._isOneToOneCollection
                            && group._itemData != null
                            && group._itemData.Pointer == data.Pointer
                            && group._layoutItems != null
                            && group._layoutItems.Pointer == rows.Pointer
                            && FindTransferResultGroup(scope.System, source, itemId).Pointer
                                == group.Pointer
                            && TransferLayoutsSame(before, ReadTransferLayouts(rows, itemId, true))
                            && TransferStorageSame(storage,
                                ReadTransferStorage(scope.Manager, itemId, true)),
                        "The authored result's native identity, modules or custody changed during the action.");
                    for (int index = 0; index < modules.Length; index++)
                    {
                        RequireCraftTransfer(
                            ItemRegistration.NativeModuleRecordMatches(modules[index], payloads[index]),
                            "A caller-authored record changed its native class or discriminator during the action.");
                    }
                    RequireAuthoredResultCustody(scope, source, instance);
                }

                RequireAuthoredResultCurrent();
                // attempted is set before the first native write and count rises after each
                // success, so a failure reports how many module loads finished.
                for (int index = 0; index < modules.Length; index++)
                {
                    attempted = true;
                    modules[index].LoadFromSave(payloads[index]);
                    count += 1;
                    RequireAuthoredResultCurrent();
                }
                if (snapshot != null)
                {
                    snapshot.RestoreSupplemental(instance, records);
                    RequireAuthoredResultCurrent();
                }
                instance.RefreshItemObject(true);
                RequireAuthoredResultCurrent();
                // With a snapshot, the state is captured again after the refresh and must equal
                // the stored state, or the call fails as Pending.
                if (snapshot != null)
                {
                    ItemModuleSnapshot after;
                    string afterStatus;
                    RequireCraftTransfer(
                        ItemModuleSnapshot.TryCapture(instance, out after, out afterStatus)
                            && snapshot.SameState(after),
                        "Restored module state did not match the stored snapshot. " + afterStatus);
                    RequireAuthoredResultCurrent();
                }
                result = new CraftingModuleResult(
                    itemId, true, count, CraftingExecutionOutcome.Completed,
                    snapshot == null
                        ? "Native module state calls and presentation refresh completed with unchanged result, module and storage custody. The result remains on the mat."
                        : "Stored module snapshot restored and read back on the same native result. The result remains on the mat; no module-store count was consumed.");
                return true;
            }
            catch (Exception exception)
            {
                // Once any load has run, failure is reported as Pending with a warning that module
                // state may be partly applied. Before that, it is Refused.
                result = new CraftingModuleResult(
                    itemId, attempted, count,
                    attempted ? CraftingExecutionOutcome.Pending
                        : CraftingExecutionOutcome.Refused,
                    exception.Message + (attempted
                        ? " Module state may be partially applied; do not automatically retry, roll back or grant a replacement."
                        : ""));
                return false;
            }
            finally
            {
                scope?.Dispose();
            }
        }

        /// <summary>
        /// The instance must not appear in current or next equipment slots, in projectile custody,
        /// or in any visible ingredient or result row other than the source. The only place that
        /// may hold it is its own result row.
        /// </summary>
        private static void RequireAuthoredResultCustody(
            CraftTransferScope scope, CraftingResultLayoutItem source,
            ItemInstance instance)
        {
            RequireNoAuthoredEquipmentReference(
                scope.Inventory._equipmentSlots, instance);
            RequireNoAuthoredEquipmentReference(
                scope.Inventory._equipmentSlotsNext, instance);
            var projectiles = scope.Inventory._projectileItemInstances;
            RequireCraftTransfer(
                projectiles != null && !projectiles.WasCollected
                    && projectiles.Count <= CraftTransferMaximumLayoutRows,
                "Native projectile custody is unavailable or exceeds the supported limit.");
            var projectileEnumerator = projectiles.GetEnumerator();
            while (projectileEnumerator.MoveNext())
            {
                var pair = projectileEnumerator.Current;
                RequireCraftTransfer(
                    pair.Value == null || (!pair.Value.WasCollected
                        && pair.Value.Pointer != instance.Pointer),
                    "The selected result also has projectile custody.");
            }
            var ingredients = scope.System._ingredientLayoutItemGroups;
            var results = scope.System._craftingResultLayoutItemGroups;
            RequireCraftTransfer(
                ingredients != null && !ingredients.WasCollected
                    && ingredients.Count <= CraftTransferMaximumLayoutRows
                    && results != null && !results.WasCollected
                    && results.Count <= CraftTransferMaximumLayoutRows,
                "Native crafting custody is unavailable or exceeds the supported limit.");
            var ingredientEnumerator = ingredients.GetEnumerator();
            while (ingredientEnumerator.MoveNext())
            {
                var group = ingredientEnumerator.Current;
                RequireCraftTransfer(
                    CraftExecutionLive(group), "An ingredient group is unavailable.");
                RequireNoOtherAuthoredResultReference(
                    group._layoutItems, source, instance);
            }
            var resultEnumerator = results.GetEnumerator();
            while (resultEnumerator.MoveNext())
            {
                var group = resultEnumerator.Current;
                RequireCraftTransfer(
                    CraftExecutionLive(group), "A result group is unavailable.");
                RequireNoOtherAuthoredResultReference(
                    group._layoutItems, source, instance);
            }
        }

        private static void RequireNoAuthoredEquipmentReference(
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ItemInstance> slots,
            ItemInstance instance)
        {
            // Empty slots are allowed; any filled slot must be live and hold a different instance.
            RequireCraftTransfer(
                slots != null && !slots.WasCollected
                    && slots.Length <= CraftTransferMaximumLayoutRows,
                "Native equipment custody is unavailable or exceeds the supported limit.");
            foreach (var equipped in slots)
            {
                RequireCraftTransfer(
                    equipped == null || (!equipped.WasCollected
                        && equipped.Pointer != instance.Pointer),
                    "The selected result also has equipment custody.");
            }
        }

        private static void RequireNoOtherAuthoredResultReference<T>(
            Il2CppSystem.Collections.Generic.List<T> rows,
            CraftingResultLayoutItem source, ItemInstance instance)
            where T : LayoutItem
        {
            RequireCraftTransfer(
                rows != null && !rows.WasCollected
                    && rows.Count <= CraftTransferMaximumLayoutRows,
                "Native mat row custody is unavailable or exceeds the supported limit.");
            var enumerator = rows.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var row = enumerator.Current;
                RequireCraftTransfer(
                    CraftExecutionLive(row), "A native mat row is unavailable.");
                // The source row and inactive rows are skipped; only other visible rows could be
                // showing the same instance.
                if (row.Pointer != source.Pointer && row.gameObject.activeSelf)
                {
                    var visible = row.ItemInstance;
                    RequireCraftTransfer(
                        visible == null || (!visible.WasCollected
                            && visible.Pointer != instance.Pointer),
                        "Another visible native mat row owns the selected instance.");
                }
            }
        }

        /// <summary>
        /// Publishes an authored ingredient group into the mat's ingredient lookup list, under the
        /// ingredient layout root.
        /// </summary>
        public static bool TryRegisterAuthoredIngredientLayout(
            ItemData item, IngredientLayoutItemGroup group,
            out CraftingLayoutRegistrationResult result)
        {
            return RegisterAuthoredCraftingLayout<IngredientLayoutItemGroup, IngredientLayoutItem>(
                item, group, system => system._ingredientLayoutItemGroups,
                system => system._ingredientLayoutGroups, out result);
        }

        /// <summary>
        /// Same as the ingredient variant, but for the result lookup list and result layout root.
        /// </summary>
        public static bool TryRegisterAuthoredResultLayout(
            ItemData item, CraftingResultLayoutItemGroup group,
            out CraftingLayoutRegistrationResult result)
        {
            return RegisterAuthoredCraftingLayout<CraftingResultLayoutItemGroup, CraftingResultLayoutItem>(
                item, group, system => system._craftingResultLayoutItemGroups,
                system => system._craftingResultLayoutGroups, out result);
        }

        /// <summary>
        /// Appends an authored layout group to the native lookup list for its item. It captures the
        /// list, root and existing group pointers (none of which may already claim the item),
        /// validates the authored group, checks that the item has no ingredient or result custody,
        /// then appends and verifies. The result's third flag is true when a published group could
        /// not be removed after a failure.
        /// </summary>
        private static bool RegisterAuthoredCraftingLayout<TGroup, TLayout>(
            ItemData item, TGroup group,
            Func<CraftingSystem, Il2CppSystem.Collections.Generic.List<TGroup>> getGroups,
            Func<CraftingSystem, Transform> getRoot,
            out CraftingLayoutRegistrationResult result)
            where TGroup : LayoutItemGroup<TLayout>
            where TLayout : LayoutItem
        {
            CraftTransferScope scope = null;
            Il2CppSystem.Collections.Generic.List<TGroup> groups = null;
            IntPtr[] before = null, expectedLayouts = null;
            IntPtr requestedLayoutList = IntPtr.Zero;
            Transform expectedRoot = null;
            bool published = false;
            int itemId = 0;
            try
            {
                scope = new CraftTransferScope();
                RequireCraftTransfer(
                    ItemRegistration.IsPublishedRuntimeItem(item),
                    "The exact authored ItemData must still be published by the SDK in the current native database.");
                itemId = item._id;
                groups = getGroups(scope.System);
                expectedRoot = getRoot(scope.System);
                before = ReadAuthoredCraftingGroups<TGroup, TLayout>(groups, itemId);
                // Requires room for one more group so the list stays within the 256 bound after
                // appending.
                RequireCraftTransfer(
                    before.Length < CraftTransferMaximumLayoutRows,
                    "The native crafting group list has reached the supported limit.");
                expectedLayouts = ValidateAuthoredCraftingGroup<TGroup, TLayout>(
                    item, group, expectedRoot);
                requestedLayoutList = group._layoutItems.Pointer;
                RequireNoAuthoredItemCustody(scope.System, itemId);
                scope.RequireCurrent();
                RequireCraftTransfer(
                    ItemRegistration.IsPublishedRuntimeItem(item) && item._id == itemId
                        && getGroups(scope.System) != null
                        && getGroups(scope.System).Pointer == groups.Pointer
                        && getRoot(scope.System) != null
                        && getRoot(scope.System).Pointer == expectedRoot.Pointer
                        && SameAuthoredCraftingGroups(
                            groups, before, default(TGroup))
                        && group._layoutItems != null
                        && group._layoutItems.Pointer == requestedLayoutList
                        && SameAuthoredCraftingRows(
                            group._layoutItems, expectedLayouts),
                    "Native item, root or layout ownership changed before publication.");
                // Set before Add so any exception from here on is treated as a possible
                // publication needing cleanup.
                published = true;
                groups.Add(group);
                scope.RequireCurrent();
                RequireCraftTransfer(
                    ItemRegistration.IsPublishedRuntimeItem(item) && item._id == itemId
                        && getGroups(scope.System) != null
                        && getGroups(scope.System).Pointer == groups.Pointer
                        && getRoot(scope.System) != null
                        && getRoot(scope.System).Pointer == expectedRoot.Pointer
                        && SameAuthoredCraftingGroups(groups, before, group)
                        && group._layoutItems != null
                        && group._layoutItems.Pointer == requestedLayoutList
                        && SameAuthoredCraftingRows(
                            group._layoutItems, expectedLayouts),
                    "Native crafting layout publication could not be confirmed.");
                // Custody and group validation run again after publication, so a group that
                // changed during the append is reported as a failure and then removal is
                // attempted.
                RequireNoAuthoredItemCustody(scope.System, itemId);
                ValidateAuthoredCraftingGroup<TGroup, TLayout>(item, group, expectedRoot);
                result = new CraftingLayoutRegistrationResult(
                    true, true, false, itemId,
                    "The authored group is in the current native crafting lookup list. Asset behavior, inventory/held layouts and remote delivery are separate.");
                return true;
            }
            catch (Exception exception)
            {
                // Removal is only tried when the same list, root, item, group and empty rows are
                // still in place with no custody. Otherwise the group is left published and
                // reported as uncertain.
                bool removed = !published;
                if (published)
                {
                    try
                    {
                        scope.RequireCurrent();
                        RequireCraftTransfer(
                            ItemRegistration.IsPublishedRuntimeItem(item)
                                && item._id == itemId && group._itemId == itemId
                                && getGroups(scope.System) != null
                                && getGroups(scope.System).Pointer == groups.Pointer
                                && getRoot(scope.System) != null
                                && getRoot(scope.System).Pointer == expectedRoot.Pointer
                                && CraftExecutionLive(group)
                                && group._layoutItems != null
                                && group._layoutItems.Pointer == requestedLayoutList
                                && SameAuthoredCraftingRows(
                                    group._layoutItems, expectedLayouts),
                            "The published group lifetime or custody changed; it must not be removed.");
                        RequireNoAuthoredItemCustody(scope.System, itemId);
                        removed = RemoveAuthoredCraftingPublication(groups, before, group);
                    }
                    catch
                    {
                        // Native publication may be uncertain; preserve the precise
                        // returned failure and avoid mutating custody after it.
                    }
                }
                result = new CraftingLayoutRegistrationResult(
                    false, published, !removed, itemId,
                    exception.Message + (removed
                        ? ""
                        : " Native publication remains uncertain; do not repeat the registration automatically."));
                return false;
            }
            finally
            {
                scope?.Dispose();
            }
        }

        /// <summary>
        /// Refuses when the mat counts any of the item as an ingredient, or any result group for
        /// the item shows an active row, so newly published layouts never take over items already
        /// in play.
        /// </summary>
        private static void RequireNoAuthoredItemCustody(
            CraftingSystem system, int itemId)
        {
            RequireCraftTransfer(
                system.GetIngredientCount(itemId) == 0,
                "Authored layouts cannot be published while this item has ingredient custody.");
            var groups = system._craftingResultLayoutItemGroups;
            RequireCraftTransfer(
                groups != null && !groups.WasCollected
                    && groups.Count <= CraftTransferMaximumLayoutRows,
                "Native result ownership is unavailable or exceeds the supported limit.");
            var enumerator = groups.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var group = enumerator.Current;
                RequireCraftTransfer(
                    CraftExecutionLive(group), "A native result group is unavailable.");
                if (group._itemId == itemId)
                {
                    RequireCraftTransfer(
                        ReadTransferLayouts(
                            group._layoutItems, itemId, true).Count == 0,
                        "Authored layouts cannot be published while this item has result custody.");
                }
            }
        }

        /// <summary>
        /// Returns the list's group pointers in order, requiring each to be live, distinct, and not
        /// already claiming this item; registration never replaces an existing group.
        /// </summary>
        private static IntPtr[] ReadAuthoredCraftingGroups<TGroup, TLayout>(
            Il2CppSystem.Collections.Generic.List<TGroup> groups, int itemId)
            where TGroup : LayoutItemGroup<TLayout>
            where TLayout : LayoutItem
        {
            RequireCraftTransfer(
                groups != null && !groups.WasCollected
                    && groups.Count <= CraftTransferMaximumLayoutRows,
                "The native crafting group list is unavailable or exceeds the supported limit.");
            var pointers = new IntPtr[groups.Count];
            var seen = new HashSet<IntPtr>();
            for (int index = 0; index < pointers.Length; index++)
            {
                var group = groups[index];
                RequireCraftTransfer(
                    CraftExecutionLive(group) && seen.Add(group.Pointer)
                        && group._itemId != itemId,
                    "The native group list is inconsistent or already contains this item. No replacement is allowed.");
                pointers[index] = group.Pointer;
            }
            return pointers;
        }

        /// <summary>
        /// The group must be an enabled direct child of the root with the item's id, ownership mode
        /// and (if set) definition. It must be the only group under the root claiming that id, with
        /// no nested groups. Its rows must be distinct, enabled, inactive, empty, unhighlighted
        /// descendants whose locator tags and renderables use the same item id. Every layout
        /// component under the group must be one of those rows. Returns the row pointers in order.
        /// </summary>
        private static IntPtr[] ValidateAuthoredCraftingGroup<TGroup, TLayout>(
            ItemData item, TGroup group, Transform root)
            where TGroup : LayoutItemGroup<TLayout>
            where TLayout : LayoutItem
        {
            RequireCraftTransfer(
                CraftExecutionLive(root) && CraftExecutionLive(group)
                    && group.isActiveAndEnabled
                    && group.transform.parent != null
                    && group.transform.parent.Pointer == root.Pointer
                    && group._itemId == item._id
                    && group._isOneToOneCollection == item._eachInstanceIsUnique
                    && (group._itemData == null || (CraftExecutionLive(group._itemData)
                        && group._itemData.Pointer == item.Pointer)),
                "The enabled authored group must be a direct native-root child with the exact item definition and ownership mode.");
            RequireCraftTransfer(
                root.childCount <= CraftTransferMaximumLayoutRows,
                "The native crafting root exceeds the supported group limit.");
            int owners = 0;
            for (int childIndex = 0; childIndex < root.childCount; childIndex++)
            {
                // Each direct child may carry at most one group component; children without one
                // are skipped.
                var groups =
                    root.GetChild(childIndex).GetComponents<TGroup>();
                if (groups.Length == 0)
                {
                    continue;
                }
                RequireCraftTransfer(
                    groups.Length == 1 && CraftExecutionLive(groups[0]),
                    "A direct native-root child cannot own competing layout groups.");
                var candidate = groups[0];
                if (candidate._itemId == item._id)
                {
                    RequireCraftTransfer(
                        candidate.Pointer == group.Pointer,
                        "Another authored group under this native root already claims the item id.");
                    owners += 1;
                }
            }
            RequireCraftTransfer(
                owners == 1,
                "The authored group has ambiguous native-root ownership.");
            // GetComponentsInChildren includes the group itself, so a length of 1 means no
            // descendant group exists.
            RequireCraftTransfer(
                group.GetComponentsInChildren<TGroup>(true).Length == 1,
                "An authored crafting group cannot contain another group with competing row ownership.");
            var rows = group._layoutItems;
            RequireCraftTransfer(
                rows != null && !rows.WasCollected && rows.Count > 0
                    && rows.Count <= CraftTransferMaximumLayoutRows,
                "The authored group needs a bounded nonempty native row list.");
            var layouts = new IntPtr[rows.Count];
            var uniqueLayouts = new HashSet<IntPtr>();
            for (int index = 0; index < layouts.Length; index++)
            {
                var row = rows[index];
                RequireCraftTransfer(
                    CraftExecutionLive(row) && row.enabled
                        && uniqueLayouts.Add(row.Pointer)
                        && row.transform.Pointer != group.transform.Pointer
                        && row.transform.IsChildOf(group.transform)
                        && !row.gameObject.activeSelf && row.ItemInstance == null
                        && !row.IsHighlighted,
                    "Authored rows must be distinct, empty, inactive descendants with enabled native layout components.");
                foreach (var tag in row.GetComponentsInChildren<ItemLocatorTag>(true))
                {
                    RequireCraftTransfer(
                        CraftExecutionLive(tag) && tag._itemId == item._id,
                        "Authored row locator tags must match the published item id.");
                }
                foreach (var renderable in row.GetComponentsInChildren<ItemRenderable>(true))
                {
                    RequireCraftTransfer(
                        CraftExecutionLive(renderable)
                            && renderable._itemId == item._id,
                        "Authored row renderables must load the published item, not a donor item.");
                }
                layouts[index] = row.Pointer;
            }
            // Each row pointer was added to uniqueLayouts once. Equal counts plus every descendant
            // being in that set therefore means descendants and rows are the same set.
            var descendants = group.GetComponentsInChildren<TLayout>(true);
            RequireCraftTransfer(
                descendants.Length == layouts.Length,
                "All authored layout descendants must belong to this group's row list.");
            foreach (var descendant in descendants)
            {
                RequireCraftTransfer(
                    CraftExecutionLive(descendant)
                        && uniqueLayouts.Contains(descendant.Pointer),
                    "An authored layout descendant has no exact group ownership.");
            }
            return layouts;
        }

        /// <summary>
        /// Same rows, same order, and still empty and inactive, so the rows stay untouched from
        /// validation to publication.
        /// </summary>
        private static bool SameAuthoredCraftingRows<T>(
            Il2CppSystem.Collections.Generic.List<T> rows, IntPtr[] expected)
            where T : LayoutItem
        {
            if (rows == null || rows.WasCollected || rows.Count != expected.Length)
            {
                return false;
            }
            for (int index = 0; index < expected.Length; index++)
            {
                if (!CraftExecutionLive(rows[index])
                    || rows[index].Pointer != expected[index]
                    || rows[index].ItemInstance != null
                    || rows[index].gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The first before.Length entries must match the captured pointers in order. With no
        /// appended group the counts must be equal; otherwise the group must be the one extra entry
        /// at the end. For example, before [g1,g2] with appended g3 requires [g1,g2,g3].
        /// </summary>
        private static bool SameAuthoredCraftingGroups<T>(
            Il2CppSystem.Collections.Generic.List<T> groups, IntPtr[] before, T appended)
            where T : UnityEngine.Component
        {
            if (groups == null || groups.WasCollected || before == null
                || groups.Count != before.Length + ((object)appended == null ? 0 : 1))
            {
                return false;
            }
            for (int index = 0; index < before.Length; index++)
            {
                if (!CraftExecutionLive(groups[index]) || groups[index].Pointer != before[index])
                {
                    return false;
                }
            }
            return (object)appended == null || (CraftExecutionLive(appended)
                && CraftExecutionLive(groups[before.Length])
                && groups[before.Length].Pointer == appended.Pointer);
        }

        /// <summary>
        /// Already back to the captured list counts as removed. Otherwise the list must be exactly
        /// the captured list plus this group at the end, and removing that last entry must restore
        /// it. Any other shape or exception returns false.
        /// </summary>
        private static bool RemoveAuthoredCraftingPublication<T>(
            Il2CppSystem.Collections.Generic.List<T> groups, IntPtr[] before, T group)
            where T : UnityEngine.Component
        {
            try
            {
                if (SameAuthoredCraftingGroups(groups, before, default(T)))
                {
                    return true;
                }
                if (!SameAuthoredCraftingGroups(groups, before, group))
                {
                    return false;
                }
                groups.RemoveAt(before.Length);
                return SameAuthoredCraftingGroups(groups, before, default(T));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every recipe in the database without paging or row limits, and keeps those whose
        /// declared results include the item. Each match carries all of that recipe's result ids.
        /// Dead recipes or recipes without results are skipped. A matching recipe with no
        /// ingredient list makes ReadRecipe throw, and the catch fails the whole call.
        /// </summary>
        public static bool TryFindRecipesForResult(
            int itemId, out IReadOnlyList<RecipeSnapshot> recipes, out string status)
        {
            recipes = Array.Empty<RecipeSnapshot>();
            status = "";
            if (itemId <= 0)
            {
                status = "A positive Sons result item ID is required.";
                return false;
            }

            var currentThreadId = Environment.CurrentManagedThreadId;
            if (_ownerThreadId == 0 || currentThreadId != _ownerThreadId)
            {
                status = "Recipe reads require the initialized Unity lifecycle thread.";
                return false;
            }

            try
            {
                var player = LocalPlayer._instance;
                if (player == null || player.WasCollected || !player)
                {
                    status = "A live local player is required to read crafting recipes.";
                    return false;
                }

                var inventory = LocalPlayer.Inventory;
                if (inventory == null || inventory.WasCollected || !inventory)
                {
                    status = "The local player's inventory is not available.";
                    return false;
                }

                var craftingSystem = CraftingSystem.Instance;
                if (craftingSystem == null || craftingSystem.WasCollected || !craftingSystem)
                {
                    status = "The game's crafting system is not available.";
                    return false;
                }

                var database = craftingSystem._recipeDatabase;
                if (database == null || database.WasCollected || !database)
                {
                    status = "The game's crafting recipe database is not available.";
                    return false;
                }

                var allRecipes = database._recipes;
                if (allRecipes == null)
                {
                    status = "The game's crafting recipe list is not available.";
                    return false;
                }

                var matches = new List<RecipeSnapshot>();
                var recipeCount = allRecipes.Count;
                for (var recipeIndex = 0; recipeIndex < recipeCount; recipeIndex++)
                {
                    var recipe = allRecipes[recipeIndex];
                    if (recipe == null || recipe.WasCollected || !recipe)
                    {
                        continue;
                    }

                    var resultingItems = recipe._resultingItems;
                    if (resultingItems == null)
                    {
                        continue;
                    }

                    var resultCount = resultingItems.Count;
                    var matchesResult = false;
                    for (var resultIndex = 0; resultIndex < resultCount; resultIndex++)
                    {
                        if (resultingItems[resultIndex].Id == itemId)
                        {
                            matchesResult = true;
                            break;
                        }
                    }
                    if (!matchesResult)
                    {
                        continue;
                    }

                    var resultIds = new int[resultCount];
                    for (var resultIndex = 0; resultIndex < resultIds.Length; resultIndex++)
                    {
                        resultIds[resultIndex] = resultingItems[resultIndex].Id;
                    }
                    matches.Add(ReadRecipe(recipe, resultIds));
                }

                recipes = matches.AsReadOnly();
                return true;
            }
            catch (Exception exception)
            {
                status = "Could not read crafting recipes: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Validates the inputs, then reads the player's count for each ingredient through
        /// Inventory.TryGetItemCount, passing the equipped and next-slot options through. It then
        /// confirms the player and inventory did not change during the reads. The requirements
        /// snapshot records per-ingredient need versus held and whether every shortage is zero.
        /// </summary>
        public static bool TryGetRecipeRequirements(
            RecipeSnapshot recipe,
            int craftQuantity,
            out RecipeRequirementsSnapshot requirements,
            out string status,
            bool includeEquipped = true,
            bool checkNextSlot = false)
        {
            requirements = null;
            status = "";
            if (recipe == null)
            {
                status = "A recipe snapshot is required.";
                return false;
            }
            if (craftQuantity <= 0)
            {
                status = "A positive number of recipe executions is required.";
                return false;
            }

            var currentThreadId = Environment.CurrentManagedThreadId;
            if (_ownerThreadId == 0 || currentThreadId != _ownerThreadId)
            {
                status = "Recipe requirement reads require the initialized Unity lifecycle thread.";
                return false;
            }

            var seenItemIds = new HashSet<int>();
            foreach (var ingredient in recipe.Ingredients)
            {
                if (ingredient == null || ingredient.ItemId <= 0 || ingredient.Count <= 0)
                {
                    status = "Recipe requirements are uncertain: every ingredient must declare a positive item ID and count.";
                    return false;
                }
                // Duplicate ingredient ids are refused rather than summed, since how the game
                // combines duplicate rows is not known here.
                if (!seenItemIds.Add(ingredient.ItemId))
                {
                    status = "Recipe requirements are uncertain: item " + ingredient.ItemId
                        + " appears in multiple ingredient rows; duplicate semantics are not known.";
                    return false;
                }
            }

            try
            {
                var player = LocalPlayer._instance;
                if (player == null || player.WasCollected || !player)
                {
                    status = "A live local player is required to read recipe requirements.";
                    return false;
                }

                var inventory = LocalPlayer.Inventory;
                if (inventory == null || inventory.WasCollected || !inventory)
                {
                    status = "The local player's inventory is not available.";
                    return false;
                }

                var ingredientRequirements = new RecipeIngredientRequirementSnapshot[recipe.Ingredients.Count];
                var allCovered = true;
                for (var index = 0; index < ingredientRequirements.Length; index++)
                {
                    var ingredient = recipe.Ingredients[index];
                    int playerCount;
                    if (!Inventory.TryGetItemCount(
                            ingredient.ItemId,
                            out playerCount,
                            out status,
                            includeEquipped,
                            checkNextSlot))
                    {
                        // The inner status is kept but prefixed with the ingredient id, so the
                        // caller sees which read failed.
                        status = "Could not read ingredient " + ingredient.ItemId + ": " + status;
                        return false;
                    }
                    if (playerCount < 0)
                    {
                        status = "Recipe requirements are uncertain: the inventory returned a negative count for item "
                            + ingredient.ItemId + ".";
                        return false;
                    }

                    // Reusable ingredients are needed once regardless of quantity; others scale
                    // with it. For example, count 3 and quantity 4 needs 12, or 3 if reusable. The
                    // long product cannot overflow for any int inputs.
                    var requiredAmount = ingredient.IsReusable
                        ? (long)ingredient.Count
                        : (long)ingredient.Count * craftQuantity;
                    var ingredientRequirement = new RecipeIngredientRequirementSnapshot(
                        ingredient, requiredAmount, playerCount);
                    ingredientRequirements[index] = ingredientRequirement;
                    allCovered &= ingredientRequirement.ShortageCount == 0;
                }

                var currentPlayer = LocalPlayer._instance;
                var currentInventory = LocalPlayer.Inventory;
                // Checks that the same native player and inventory are still live after the reads,
                // so counts taken across a player change are not returned.
                if (player.WasCollected || !player || inventory.WasCollected || !inventory
                    || currentPlayer == null || currentPlayer.WasCollected || !currentPlayer
                    || currentInventory == null || currentInventory.WasCollected || !currentInventory
                    || currentPlayer.Pointer != player.Pointer
                    || currentInventory.Pointer != inventory.Pointer)
                {
                    status = "The local player or inventory changed while reading recipe requirements.";
                    return false;
                }

                requirements = new RecipeRequirementsSnapshot(
                    recipe, craftQuantity, includeEquipped, checkNextSlot,
                    ingredientRequirements, allCovered);
                return true;
            }
            catch (Exception exception)
            {
                status = "Could not read recipe requirements: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies each native ingredient's id, count and reusable flag. A missing ingredient list
        /// throws instead of producing a recipe with no ingredients.
        /// </summary>
        private static RecipeSnapshot ReadRecipe(CraftingRecipe recipe, int[] resultIds)
        {
            var nativeIngredients = recipe.Ingredients;
            if (nativeIngredients == null)
            {
                throw new InvalidOperationException("A matching recipe's ingredient list is not available.");
            }

            var ingredients = new RecipeIngredientSnapshot[nativeIngredients.Count];
            for (var index = 0; index < ingredients.Length; index++)
            {
                var ingredient = nativeIngredients[index];
                ingredients[index] = new RecipeIngredientSnapshot(
                    ingredient.ItemId, ingredient.Count, ingredient.IsReusable);
            }

            return ReadRecipe(recipe, resultIds, ingredients);
        }

        private static RecipeSnapshot ReadRecipe(
            CraftingRecipe recipe,
            int[] resultIds,
            RecipeIngredientSnapshot[] ingredients)
        {
            return new RecipeSnapshot(
                recipe.Name,
                recipe.RecipeType.ToString(),
                recipe.HasCustomName,
                recipe.LocalizationId,
                recipe.ForceNewItemInstance,
                recipe._useContainerDataForResultingItems,
                resultIds,
                ingredients);
        }

        /// <summary>
        /// Reads up to maxEntries of the mat's current ingredient rows, where maxEntries must be 1
        /// to 256. Any missing row aborts with no snapshot. Afterwards the player, inventory,
        /// system, list pointer and total count must be unchanged. Reading 300 rows with the
        /// default 256 captures the first 256 and marks the snapshot truncated.
        /// </summary>
        public static bool TryReadCraftingMat(
            out CraftingMatSnapshot snapshot, out string status,
            int maxEntries = MaximumCraftingMatEntries)
        {
            snapshot = null;
            status = "";
            if (maxEntries < 1 || maxEntries > MaximumCraftingMatEntries)
            {
                status = "Crafting mat reads accept 1 through " + MaximumCraftingMatEntries
                    + " entries.";
                return false;
            }
            if (_ownerThreadId == 0 || Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                status = "Crafting mat reads require the initialized Unity lifecycle thread.";
                return false;
            }

            try
            {
                var player = LocalPlayer._instance;
                if (player == null || player.WasCollected || !player)
                {
                    status = "A live local player is required to read the crafting mat.";
                    return false;
                }

                var inventory = LocalPlayer.Inventory;
                if (inventory == null || inventory.WasCollected || !inventory)
                {
                    status = "The local player's inventory is not available.";
                    return false;
                }

                var system = CraftingSystem._Instance_k__BackingField;
                if (system == null || system.WasCollected || !system || !system._isInitialized)
                {
                    status = "The local crafting system is not initialized.";
                    return false;
                }

                var nativeIngredients = system._CurrentIngredients_k__BackingField;
                if (nativeIngredients == null || nativeIngredients.WasCollected)
                {
                    status = "The crafting mat's ingredient list is not available.";
                    return false;
                }

                var totalEntries = nativeIngredients.Count;
                if (totalEntries < 0)
                {
                    status = "The crafting mat returned an invalid ingredient count.";
                    return false;
                }

                // Only a prefix is read, but the snapshot keeps the true total so callers can tell
                // it was truncated.
                var entryCount = Math.Min(totalEntries, maxEntries);
                var ingredients = new RecipeIngredientSnapshot[entryCount];
                for (var index = 0; index < ingredients.Length; index++)
                {
                    var ingredient = nativeIngredients[index];
                    if (ingredient == null || ingredient.WasCollected)
                    {
                        status = "A crafting mat ingredient row is unavailable. No snapshot was returned.";
                        return false;
                    }

                    ingredients[index] = new RecipeIngredientSnapshot(
                        ingredient.ItemId, ingredient.Count, ingredient.IsReusable);
                }

                var currentPlayer = LocalPlayer._instance;
                var currentInventory = LocalPlayer.Inventory;
                var currentSystem = CraftingSystem._Instance_k__BackingField;
                if (player.WasCollected || !player || inventory.WasCollected || !inventory
                    || system.WasCollected || !system || !system._isInitialized
                    || nativeIngredients.WasCollected || currentPlayer == null
                    || currentPlayer.WasCollected || !currentPlayer
                    || currentInventory == null || currentInventory.WasCollected
                    || !currentInventory || currentSystem == null
                    || currentSystem.WasCollected || !currentSystem
                    || currentPlayer.Pointer != player.Pointer
                    || currentInventory.Pointer != inventory.Pointer
                    || currentSystem.Pointer != system.Pointer)
                {
                    status = "The local crafting context changed during capture. No snapshot was returned.";
                    return false;
                }

                var currentIngredients = currentSystem._CurrentIngredients_k__BackingField;
                if (currentIngredients == null || currentIngredients.WasCollected
                    || currentIngredients.Pointer != nativeIngredients.Pointer
                    || currentIngredients.Count != totalEntries)
                {
                    status = "The crafting mat's ingredient list changed during capture. No snapshot was returned.";
                    return false;
                }

                snapshot = new CraftingMatSnapshot(totalEntries, ingredients);
                status = snapshot.Truncated
                    ? "Only the requested prefix of ingredient rows was captured."
                    : "";
                return true;
            }
            catch (Exception exception)
            {
                status = "Could not read the local crafting mat: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Pages through recipes that use the item as an ingredient; the default page examines up
        /// to 128 recipe entries from startRecipeIndex.
        /// </summary>
        public static bool TryQueryRecipesForIngredient(
            int itemId, out RecipeQuerySnapshot query, out string status,
            int startRecipeIndex = 0,
            int maximumRecipes = 128)
        {
            return TryQueryRecipes(itemId, RecipeItemRole.Ingredient,
                startRecipeIndex, maximumRecipes, out query, out status);
        }

        /// <summary>
        /// Pages through recipes that declare the item as a result. Unlike TryFindRecipesForResult,
        /// it is bounded and reports unreadable entries.
        /// </summary>
        public static bool TryQueryRecipesForResult(
            int itemId, out RecipeQuerySnapshot query, out string status,
            int startRecipeIndex = 0,
            int maximumRecipes = 128)
        {
            return TryQueryRecipes(itemId, RecipeItemRole.DeclaredResult,
                startRecipeIndex, maximumRecipes, out query, out status);
        }

        /// <summary>
        /// Examines recipe indexes from startRecipeIndex up to, but not including, endRecipeIndex.
        /// Matches are collected; unreadable recipes and recipes with too many rows are counted.
        /// The context, database, list pointer, count and list version must all be unchanged
        /// afterwards, or nothing is returned.
        /// </summary>
        private static bool TryQueryRecipes(
            int itemId, RecipeItemRole role, int startRecipeIndex,
            int maximumRecipes, out RecipeQuerySnapshot query, out string status)
        {
            query = null;
            status = "";
            if (itemId <= 0 || startRecipeIndex < 0
                || maximumRecipes < 1 || maximumRecipes > MaximumRecipeQueryEntries)
            {
                status = "A positive item ID, nonnegative recipe index and recipe limit between 1 and "
                    + MaximumRecipeQueryEntries + " are required.";
                return false;
            }
            if (_ownerThreadId == 0 || Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                status = "Recipe reads require the initialized Unity lifecycle thread.";
                return false;
            }

            try
            {
                var player = LocalPlayer._instance;
                if (player == null || player.WasCollected || !player)
                {
                    status = "A live local player is required to read crafting recipes.";
                    return false;
                }

                var inventory = LocalPlayer.Inventory;
                if (inventory == null || inventory.WasCollected || !inventory)
                {
                    status = "The local player's inventory is not available.";
                    return false;
                }

                var system = CraftingSystem._Instance_k__BackingField;
                if (system == null || system.WasCollected || !system)
                {
                    status = "The game's crafting system is not available.";
                    return false;
                }

                var database = system._recipeDatabase;
                if (database == null || database.WasCollected || !database)
                {
                    status = "The game's crafting recipe database is not available.";
                    return false;
                }

                var recipeList = database._recipes;
                if (recipeList == null || recipeList.WasCollected)
                {
                    status = "The game's crafting recipe list is not available.";
                    return false;
                }

                var totalRecipes = recipeList.Count;
                // The list's version number changes whenever the native list is modified;
                // comparing it after the scan detects edits that keep the count the same.
                var version = recipeList._version;
                // A start equal to the total is allowed and yields an empty final page.
                if (totalRecipes < 0 || startRecipeIndex > totalRecipes)
                {
                    status = "The recipe index is outside the current recipe list.";
                    return false;
                }
                // Worked example: 300 recipes, start 250 and maximum 128 give end 250 + min(128,
                // 50) = 300.
                var endRecipeIndex = startRecipeIndex
                    + Math.Min(maximumRecipes, totalRecipes - startRecipeIndex);
                var matches = new List<RecipeSnapshot>();
                var unavailableRecipes = 0;
                var rowLimitRecipes = 0;
                for (var index = startRecipeIndex; index < endRecipeIndex; index++)
                {
                    var recipe = recipeList[index];
                    if (recipe == null || recipe.WasCollected || !recipe)
                    {
                        unavailableRecipes += 1;
                        continue;
                    }

                    RecipeSnapshot match;
                    var outcome = ReadQueryRecipe(recipe, itemId, role, out match);
                    if (outcome == RecipeQueryReadOutcome.Matched)
                    {
                        matches.Add(match);
                    }
                    else if (outcome == RecipeQueryReadOutcome.Unavailable)
                    {
                        unavailableRecipes += 1;
                    }
                    else if (outcome == RecipeQueryReadOutcome.RowLimit)
                    {
                        rowLimitRecipes += 1;
                    }
                }

                var currentPlayer = LocalPlayer._instance;
                var currentInventory = LocalPlayer.Inventory;
                var currentSystem = CraftingSystem._Instance_k__BackingField;
                if (player.WasCollected || !player || inventory.WasCollected || !inventory
                    || system.WasCollected || !system || database.WasCollected || !database
                    || currentPlayer == null || currentPlayer.WasCollected || !currentPlayer
                    || currentInventory == null || currentInventory.WasCollected
                    || !currentInventory || currentSystem == null
                    || currentSystem.WasCollected || !currentSystem
                    || currentPlayer.Pointer != player.Pointer
                    || currentInventory.Pointer != inventory.Pointer
                    || currentSystem.Pointer != system.Pointer)
                {
                    status = "The crafting read context changed while reading recipes.";
                    return false;
                }
                var currentDatabase = currentSystem._recipeDatabase;
                if (currentDatabase == null || currentDatabase.WasCollected
                    || !currentDatabase || currentDatabase.Pointer != database.Pointer)
                {
                    status = "The crafting recipe database changed while reading recipes.";
                    return false;
                }
                var currentList = currentDatabase._recipes;
                if (recipeList.WasCollected || currentList == null
                    || currentList.WasCollected || currentList.Pointer != recipeList.Pointer
                    || recipeList.Count != totalRecipes || recipeList._version != version)
                {
                    status = "The crafting recipe list changed while reading recipes.";
                    return false;
                }

                query = new RecipeQuerySnapshot(
                    itemId, role, startRecipeIndex, endRecipeIndex, totalRecipes,
                    unavailableRecipes, rowLimitRecipes, matches.ToArray());
                // Unknown entries are reported ahead of paging, since their matches cannot be
                // known.
                if (query.HasUnknownRecipes)
                {
                    status = "Some recipe entries were unavailable or exceeded the row limit; their matches or metadata remain unknown.";
                }
                else if (query.HasMoreRecipes)
                {
                    status = "More recipe entries remain; continue from NextRecipeIndex for another bounded page.";
                }
                return true;
            }
            catch (Exception exception)
            {
                query = null;
                status = "Could not query crafting recipes: " + exception.Message;
                return false;
            }
        }

        private enum RecipeQueryReadOutcome
        {
            NoMatch,
            Matched,
            Unavailable,
            RowLimit
        }

        /// <summary>
        /// First decides whether the recipe matches using only the list for the requested role,
        /// stopping at the first hit. If it matches, both lists are read in full, each limited to
        /// 128 rows. Missing lists or rows return Unavailable, oversized ones RowLimit. Any change
        /// to list identity, count or version during the read throws, which aborts the caller's
        /// whole query.
        /// </summary>
        private static RecipeQueryReadOutcome ReadQueryRecipe(
            CraftingRecipe recipe, int itemId, RecipeItemRole role,
            out RecipeSnapshot match)
        {
            match = null;
            var ingredients = recipe._ingredients;
            var resultingItems = recipe._resultingItems;
            var matches = false;
            if (role == RecipeItemRole.Ingredient)
            {
                if (ingredients == null || ingredients.WasCollected)
                {
                    return RecipeQueryReadOutcome.Unavailable;
                }
                var ingredientCount = ingredients.Count;
                var ingredientVersion = ingredients._version;
                if (ingredientCount < 0)
                {
                    return RecipeQueryReadOutcome.Unavailable;
                }
                // Checked before any row is read, so an oversized list counts as RowLimit rather
                // than being partly scanned.
                if (ingredientCount > MaximumRecipeQueryRows)
                {
                    return RecipeQueryReadOutcome.RowLimit;
                }
                for (var ingredientIndex = 0;
                    !matches && ingredientIndex < ingredientCount;
                    ingredientIndex++)
                {
                    var ingredient = ingredients[ingredientIndex];
                    if (ingredient == null || ingredient.WasCollected)
                    {
                        return RecipeQueryReadOutcome.Unavailable;
                    }
                    if (ingredient.ItemId == itemId)
                    {
                        matches = true;
                    }
                }
                // Checked after the scan so a list edited during it cannot yield a match decision
                // based on mixed contents.
                if (ingredients._version != ingredientVersion
                    || ingredients.Count != ingredientCount)
                {
                    throw new InvalidOperationException(
                        "A recipe's ingredients changed during the query.");
                }
            }
            else
            {
                if (resultingItems == null || resultingItems.WasCollected)
                {
                    return RecipeQueryReadOutcome.Unavailable;
                }
                var resultCount = resultingItems.Count;
                var resultVersion = resultingItems._version;
                if (resultCount < 0)
                {
                    return RecipeQueryReadOutcome.Unavailable;
                }
                if (resultCount > MaximumRecipeQueryRows)
                {
                    return RecipeQueryReadOutcome.RowLimit;
                }
                for (var resultIndex = 0; !matches && resultIndex < resultCount; resultIndex++)
                {
                    var result = resultingItems[resultIndex];
                    if (result == null || result.WasCollected)
                    {
                        return RecipeQueryReadOutcome.Unavailable;
                    }
                    if (result.Id == itemId)
                    {
                        matches = true;
                    }
                }
                if (resultingItems._version != resultVersion
                    || resultingItems.Count != resultCount)
                {
                    throw new InvalidOperationException(
                        "A recipe's declared results changed during the query.");
                }
            }
            // A non-matching recipe is NoMatch even if its other list is broken, because that list
            // is only read for matches.
            if (!matches)
            {
                return RecipeQueryReadOutcome.NoMatch;
            }
            // The other list is read now for the first time, so a matching recipe can still end up
            // Unavailable or RowLimit.
            if (ingredients == null || ingredients.WasCollected
                || resultingItems == null || resultingItems.WasCollected)
            {
                return RecipeQueryReadOutcome.Unavailable;
            }

            var ingredientCount2 = ingredients.Count;
            var resultCount2 = resultingItems.Count;
            var ingredientVersion2 = ingredients._version;
            var resultVersion2 = resultingItems._version;
            if (ingredientCount2 < 0 || resultCount2 < 0)
            {
                return RecipeQueryReadOutcome.Unavailable;
            }
            if (ingredientCount2 > MaximumRecipeQueryRows
                || resultCount2 > MaximumRecipeQueryRows)
            {
                return RecipeQueryReadOutcome.RowLimit;
            }
            var ingredientSnapshots = new RecipeIngredientSnapshot[ingredientCount2];
            var resultIds = new int[resultCount2];
            for (var index = 0; index < ingredientSnapshots.Length; index++)
            {
                var ingredient = ingredients[index];
                if (ingredient == null || ingredient.WasCollected)
                {
                    return RecipeQueryReadOutcome.Unavailable;
                }
                ingredientSnapshots[index] = new RecipeIngredientSnapshot(
                    ingredient.ItemId, ingredient.Count, ingredient.IsReusable);
            }
            for (var index = 0; index < resultIds.Length; index++)
            {
                var result = resultingItems[index];
                if (result == null || result.WasCollected)
                {
                    return RecipeQueryReadOutcome.Unavailable;
                }
                resultIds[index] = result.Id;
            }
            var snapshot = ReadRecipe(recipe, resultIds, ingredientSnapshots);
            // Recipe and list liveness are rechecked after building the snapshot, because
            // ReadRecipe reads further native recipe fields.
            if (recipe.WasCollected || !recipe || ingredients.WasCollected
                || resultingItems.WasCollected)
            {
                throw new InvalidOperationException(
                    "A matching recipe became unavailable during the query.");
            }
            var currentIngredients = recipe._ingredients;
            var currentResults = recipe._resultingItems;
            if (currentIngredients == null || currentIngredients.WasCollected
                || currentResults == null || currentResults.WasCollected
                || currentIngredients.Pointer != ingredients.Pointer
                || currentResults.Pointer != resultingItems.Pointer
                || ingredients.Count != ingredientCount2
                || ingredients._version != ingredientVersion2
                || resultingItems.Count != resultCount2
                || resultingItems._version != resultVersion2)
            {
                throw new InvalidOperationException(
                    "A matching recipe's metadata changed during the query.");
            }
            match = snapshot;
            return RecipeQueryReadOutcome.Matched;
        }
    }
}
