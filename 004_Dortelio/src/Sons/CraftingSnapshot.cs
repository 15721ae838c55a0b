/*
 * Defines immutable result types for crafting planning and observation over the game's native
 * crafting system, and one mutable class, CraftingExecution, that follows a single native craft
 * attempt. Bind captures the player, inventory and crafting system and hooks the native begin and
 * complete events. Invoke then calls TryCombineIngredients, and the two listeners record the
 * recipe and the completion. RefreshNativeState, reached through ReadState or Dispose, turns
 * Pending into Completed or ends it as Unconfirmed, and Finish unhooks the listeners and drops the
 * native references. The snapshot classes turn null strings into empty ones and clamp most counts
 * at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using TheForest.Items.Inventory;
using TheForest.Utils;
using Sons.Crafting;

namespace Dortelio.Sons
{
    /// <summary>One caller-supplied native ItemData ID and requested amount.</summary>
    public sealed class CraftingIngredient
    {
        public CraftingIngredient(int itemId, int quantity = 1)
        {
            ItemId = itemId;
            // Negative requests clamp to zero, so new CraftingIngredient(42, -3) has Quantity 0.
            // The item ID is stored as given and is not checked here.
            Quantity = Math.Max(0, quantity);
        }

        public int ItemId { get; }
        public int Quantity { get; }
    }

    /// <summary>
    /// Immutable outcome of validating one plan request. The acceptance flags, status, reason code
    /// and detail travel with a private copy of the ingredient rows.
    /// </summary>
    public sealed class CraftingPlan
    {
        private readonly IReadOnlyList<CraftingIngredientSnapshot> _ingredients;

        internal CraftingPlan(
            CraftingPlanKind planKind,
            string planKindName,
            string recipeId,
            int resultItemId,
            int resultQuantity,
            string resultItemDisplayName,
            string resultItemType,
            IReadOnlyList<CraftingIngredientSnapshot> ingredients,
            bool accepted,
            bool canExecuteNow,
            bool runtimeExecutionEnabled,
            string status,
            string reasonCode,
            string detail,
            string generatedUtc)
        {
            PlanKind = planKind;
            // Every string member turns null into "", so consumers can read any text property
            // without a null check.
            PlanKindName = planKindName ?? "";
            RecipeId = recipeId ?? "";
            ResultItemId = resultItemId;
            // A negative result quantity reads as 0, matching the clamping on ingredient
            // quantities.
            ResultQuantity = Math.Max(0, resultQuantity);
            ResultItemDisplayName = resultItemDisplayName ?? "";
            ResultItemType = resultItemType ?? "";
            // ToArray copies the caller's rows before wrapping them read-only, so later edits to
            // the passed list never show through. A null list becomes an empty one.
            _ingredients = Array.AsReadOnly((ingredients ?? Array.Empty<CraftingIngredientSnapshot>()).ToArray());
            Accepted = accepted;
            CanExecuteNow = canExecuteNow;
            RuntimeExecutionEnabled = runtimeExecutionEnabled;
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
            GeneratedUtc = generatedUtc ?? "";
        }

        public CraftingPlanKind PlanKind { get; }
        public string PlanKindName { get; }
        public string RecipeId { get; }
        public int ResultItemId { get; }
        public int ResultQuantity { get; }
        public string ResultItemDisplayName { get; }
        public string ResultItemType { get; }
        public IReadOnlyList<CraftingIngredientSnapshot> Ingredients => _ingredients;
        /// <summary>
        /// Counts the private copy, so it always equals Ingredients.Count.
        /// </summary>
        public int IngredientCount => _ingredients.Count;
        public bool Accepted { get; }
        public bool CanExecuteNow { get; }
        public bool RuntimeExecutionEnabled { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        public string GeneratedUtc { get; }
    }

    /// <summary>Exact ItemData ID snapshot.</summary>
    public sealed class CraftingIngredientSnapshot
    {
        internal CraftingIngredientSnapshot(int itemId, int quantity, string itemDisplayName, string itemType)
        {
            ItemId = itemId;
            // Negative quantities clamp to zero here as well. Display name and type fall back to
            // "".
            Quantity = Math.Max(0, quantity);
            ItemDisplayName = itemDisplayName ?? "";
            ItemType = itemType ?? "";
        }

        public int ItemId { get; }
        public int Quantity { get; }
        public string ItemDisplayName { get; }
        public string ItemType { get; }
    }

    /// <summary>
    /// Service-level status record: readiness, scene, catalog and inventory state, plan counters
    /// and a summary of the most recent plan.
    /// </summary>
    public sealed class CraftingSnapshot
    {
        /// <summary>
        /// A fixed expression-bodied value rather than a constructor argument, so every instance
        /// reports schema 1.
        /// </summary>
        public int Schema => 1;
        public string ServiceKey { get; }
        public string GeneratedUtc { get; }
        public bool Ready { get; }
        public string Status { get; }
        public string Detail { get; }
        public string SceneName { get; }
        public string SceneKind { get; }
        public bool IsInWorld { get; }
        public bool ItemCatalogReady { get; }
        public int ItemCatalogPublishedCount { get; }
        public bool InventoryReady { get; }
        public string InventoryStatus { get; }
        public bool PlanningEnabled { get; }
        public bool RuntimeExecutionEnabled { get; }
        public IReadOnlyList<string> SupportedPlanKinds { get; }
        public int PlanRequestCount { get; }
        public int AcceptedPlanCount { get; }
        public int RejectedPlanCount { get; }
        public string LastPlanKind { get; }
        public string LastPlanStatus { get; }
        public string LastPlanDetail { get; }
        public string LastPlanReason { get; }
        public string LastRecipeId { get; }
        public int LastResultItemId { get; }
        public int LastIngredientCount { get; }

        internal CraftingSnapshot(
            string serviceKey,
            string generatedUtc,
            bool ready,
            string status,
            string detail,
            string sceneName,
            string sceneKind,
            bool isInWorld,
            bool itemCatalogReady,
            int itemCatalogPublishedCount,
            bool inventoryReady,
            string inventoryStatus,
            bool planningEnabled,
            bool runtimeExecutionEnabled,
            IReadOnlyList<string> supportedPlanKinds,
            int planRequestCount,
            int acceptedPlanCount,
            int rejectedPlanCount,
            string lastPlanKind,
            string lastPlanStatus,
            string lastPlanDetail,
            string lastPlanReason,
            string lastRecipeId,
            int lastResultItemId,
            int lastIngredientCount)
        {
            // A null key falls back to the same service key that CreateUnknown passes explicitly.
            ServiceKey = serviceKey ?? "openacai.sons.crafting";
            GeneratedUtc = generatedUtc ?? "";
            Ready = ready;
            Status = status ?? "";
            Detail = detail ?? "";
            SceneName = sceneName ?? "";
            SceneKind = sceneKind ?? "";
            IsInWorld = isInWorld;
            ItemCatalogReady = itemCatalogReady;
            ItemCatalogPublishedCount = Math.Max(0, itemCatalogPublishedCount);
            InventoryReady = inventoryReady;
            InventoryStatus = inventoryStatus ?? "";
            PlanningEnabled = planningEnabled;
            RuntimeExecutionEnabled = runtimeExecutionEnabled;
            // The supported-kinds list is kept by reference, not copied, unlike the ingredient
            // list in CraftingPlan.
            SupportedPlanKinds = supportedPlanKinds ?? Array.Empty<string>();
            // The three plan counters are clamped independently. Nothing here forces accepted plus
            // rejected to equal the request count.
            PlanRequestCount = Math.Max(0, planRequestCount);
            AcceptedPlanCount = Math.Max(0, acceptedPlanCount);
            RejectedPlanCount = Math.Max(0, rejectedPlanCount);
            LastPlanKind = lastPlanKind ?? "";
            LastPlanStatus = lastPlanStatus ?? "";
            LastPlanDetail = lastPlanDetail ?? "";
            LastPlanReason = lastPlanReason ?? "";
            LastRecipeId = lastRecipeId ?? "";
            // A negative last result ID reads as 0, which is also the value used when no plan has
            // run.
            LastResultItemId = Math.Max(0, lastResultItemId);
            LastIngredientCount = Math.Max(0, lastIngredientCount);
        }

        /// <summary>
        /// Placeholder used before the first refresh. Ready is false, statuses read PENDING, every
        /// counter is zero and the last plan is "none". The runtime-execution flag and the
        /// supported kinds are read from Crafting at the moment of the call, and the timestamp is
        /// the current UTC time in round-trip "O" format.
        /// </summary>
        internal static CraftingSnapshot CreateUnknown() => new CraftingSnapshot(
            "openacai.sons.crafting",
            DateTimeOffset.UtcNow.ToString("O"),
            false,
            "PENDING",
            "Sons crafting planning has not refreshed yet.",
            "",
            "",
            false,
            false,
            0,
            false,
            "PENDING",
            true,
            Crafting.RuntimeExecutionEnabled,
            Crafting.SupportedPlanKinds,
            0,
            0,
            0,
            "none",
            "INFO",
            "No crafting plan has been validated.",
            "none",
            "",
            0,
            0);
    }

    /// <summary>Observable result from one native CraftingSystem.TryCombineIngredients call.</summary>
    public sealed class CraftingExecutionSnapshot
    {
        /// <summary>
        /// Point-in-time view of one CraftingExecution. Each Publish builds a new instance, so
        /// ObservedAt records when that particular state was published.
        /// </summary>
        internal CraftingExecutionSnapshot(
            bool attempted,
            bool accepted,
            CraftingExecutionOutcome outcome,
            bool completionEventObserved,
            string recipeName,
            string detail)
        {
            Attempted = attempted;
            Accepted = accepted;
            Outcome = outcome;
            CompletionEventObserved = completionEventObserved;
            // RecipeName and Detail are stored without null normalization. Publish always supplies
            // _recipeName, which starts as "" and is assigned through ?? "".
            RecipeName = recipeName;
            Detail = detail;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public bool Attempted { get; }
        public bool Accepted { get; }
        public CraftingExecutionOutcome Outcome { get; }
        /// <summary>
        /// Pending and Completed are derived from Outcome, so they can never contradict it or both
        /// be true.
        /// </summary>
        public bool Pending => Outcome == CraftingExecutionOutcome.Pending;
        public bool Completed => Outcome == CraftingExecutionOutcome.Completed;
        public bool CompletionEventObserved { get; }
        public string RecipeName { get; }
        public string Detail { get; }
        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>
    /// Owns one native crafting attempt's context and event registrations.
    /// </summary>
    public sealed class CraftingExecution : IDisposable
    {
        /// <summary>
        /// Native references captured by Bind. Finish sets every one of them to null, so a finished
        /// execution keeps no native objects alive.
        /// </summary>
        private LocalPlayer _player;
        private PlayerInventory _inventory;
        private CraftingSystem _system;
        private CraftingRecipe _recipe;
        private CraftingAnimationEventsProxy _proxy;
        private UnityEvent<CraftingRecipe> _beginEvent;
        private UnityEvent<CraftingRecipe> _completeEvent;
        private UnityAction<CraftingRecipe> _beginListener;
        private UnityAction<CraftingRecipe> _completeListener;
        /// <summary>
        /// Baseline identity captured at Bind: the load counter, the network mode and, when
        /// networked, the player entity pointer. Current() compares against these on every check.
        /// </summary>
        private int _loadCount;
        /// <summary>
        /// Frame on which the completion event arrived. For animated recipes, RefreshNativeState
        /// refuses to finish on that same frame.
        /// </summary>
        private int _completionFrame;
        private bool _networked;
        /// <summary>
        /// _attempted is set just before the native call, _returned right after it, and _accepted
        /// holds its return value. _animated is true when the recipe names an animation state.
        /// </summary>
        private bool _attempted;
        private bool _accepted;
        private bool _returned;
        private bool _animated;
        private bool _completionObserved;
        private IntPtr _entityPointer;
        private string _recipeName = "";
        /// <summary>
        /// The listeners catch their own exceptions and store the message here instead of throwing
        /// into the native event. Invoke and RefreshNativeState later turn a non-empty message into
        /// Fail.
        /// </summary>
        private string _observationError = "";
        /// <summary>
        /// Initial state is Refused with nothing attempted. Publish swaps the whole reference, and
        /// the field is volatile, so a reader on another thread sees one complete snapshot, never a
        /// mix of two.
        /// </summary>
        private volatile CraftingExecutionSnapshot _state = new CraftingExecutionSnapshot(
            false,
            false,
            CraftingExecutionOutcome.Refused,
            false,
            "",
            "No native crafting call was made.");

        internal CraftingExecution()
        {
        }

        /// <summary>
        /// Returns the last published snapshot without refreshing it and without the thread check.
        /// Use ReadState to collect new native signals.
        /// </summary>
        public CraftingExecutionSnapshot State => _state;

        /// <summary>Revalidates context, collects proven native signals, and returns an immutable result.</summary>
        public CraftingExecutionSnapshot ReadState()
        {
            // The thread check comes first because RefreshNativeState reads native objects.
            RequireThread();
            RefreshNativeState();
            return _state;
        }

        /// <summary>Fails closed without canceling or retrying any accepted pending native operation.</summary>
        public void Dispose()
        {
            // Refreshes first, so a completion that is already confirmed is still promoted to
            // Completed. A craft that is still pending is then failed, which gives Unconfirmed
            // because the call was attempted. Any other state is left as it is.
            RequireThread();
            RefreshNativeState();
            if (_state.Pending)
                Fail("Observation ended while the native craft was pending. The craft was not cancelled or refunded.");
        }

        /// <summary>
        /// Publishes Refused, echoes the detail through status and returns false, so a caller can
        /// refuse and return in one statement.
        /// </summary>
        internal bool Refuse(string detail, out string status)
        {
            Publish(CraftingExecutionOutcome.Refused, detail);
            status = detail;
            return false;
        }

        /// <summary>
        /// Must run before Invoke. If either native event is null or collected, it throws before
        /// adding any listener, so a failed Bind leaves nothing registered.
        /// </summary>
        internal void Bind(LocalPlayer player, PlayerInventory inventory, CraftingSystem system)
        {
            _player = player;
            _inventory = inventory;
            _system = system;
            // Load counter baseline handed to Current(). A later mismatch is treated as a changed
            // context.
            _loadCount = SaveLifecycle.State.BeforeLoadCount;
            _networked = BoltNetwork.isRunning;
            // The entity pointer is captured only when a network session is running. Otherwise it
            // stays IntPtr.Zero.
            _entityPointer = _networked ? LocalPlayer.Entity.Pointer : IntPtr.Zero;
            _beginEvent = system._OnCraftBegin_k__BackingField;
            _completeEvent = system._OnCraftComplete_k__BackingField;
            if (_beginEvent == null || _beginEvent.WasCollected || _completeEvent == null || _completeEvent.WasCollected)
                throw new InvalidOperationException("Native crafting events are unavailable.");
            // Each listener is built once and kept in a field, because RemoveListener must receive
            // the same delegate instance that was added.
            _beginListener = (UnityAction<CraftingRecipe>)new Action<CraftingRecipe>(ObserveBegin);
            _completeListener = (UnityAction<CraftingRecipe>)new Action<CraftingRecipe>(ObserveComplete);
            _beginEvent.AddListener(_beginListener);
            _completeEvent.AddListener(_completeListener);
        }

        internal void Invoke()
        {
            // Context is checked again right before the native call. A throw here leaves the state
            // as Bind or Refuse left it.
            if (!Current())
                throw new InvalidOperationException("The native crafting context changed before invocation.");
            // _attempted and Pending are published before the native call because ObserveBegin
            // accepts a begin event only while _attempted is true and _returned is false. So only
            // a begin raised during TryCombineIngredients itself is recorded.
            _attempted = true;
            Publish(CraftingExecutionOutcome.Pending, "Native crafting call is in progress.");
            _accepted = _system.TryCombineIngredients();
            // From here on, any further begin event is stored as an observation error.
            _returned = true;
            if (!_accepted)
            {
                // A decline after a begin, or after a listener error, ends as Unconfirmed through
                // Fail, since native activity was seen. A clean decline finishes as Refused. Both
                // paths detach the listeners.
                if (_recipe != null || _observationError.Length != 0)
                    Fail("The native call declined after crafting activity was observed; do not retry automatically.");
                else
                    Finish(CraftingExecutionOutcome.Refused, "The native crafting system declined the mat or cooldown. No success is claimed.");
                return;
            }
            // An accepted craft stays Pending with the listeners still attached. Only
            // RefreshNativeState can settle it.
            Publish(CraftingExecutionOutcome.Pending, "The native craft was accepted; completion is not yet confirmed.");
        }

        /// <summary>
        /// Records exactly one begin, only during the native call, in an unchanged context and for
        /// a live recipe. For animated recipes it also requires the system's animation proxy to
        /// hold the same recipe, compared by native pointer.
        /// </summary>
        private void ObserveBegin(CraftingRecipe recipe)
        {
            try
            {
                if (!_attempted || _returned || _recipe != null || !Current() || !Crafting.CraftExecutionLive(recipe))
                    throw new InvalidOperationException("An unexpected craft begin or changed player lifetime was observed.");
                _recipe = recipe;
                _recipeName = recipe.name ?? "";
                // Decides whether RefreshNativeState must also wait for the animation proxy to
                // release the recipe.
                _animated = !string.IsNullOrEmpty(recipe._animationStateName);
                _proxy = _system._craftingAnimationEventsProxy;
                if (_animated && (!Crafting.CraftExecutionLive(_proxy) || _proxy.CurrentRecipe?.Pointer != recipe.Pointer))
                    throw new InvalidOperationException("The native animation proxy does not own the selected recipe.");
            }
            catch (Exception ex) { _observationError = ex.Message; }
        }

        /// <summary>
        /// Accepts only the first completion, and only when it names, by native pointer, the recipe
        /// recorded by ObserveBegin. It stores the frame number for the animated-recipe check. A
        /// completion can arrive before Invoke returns.
        /// </summary>
        private void ObserveComplete(CraftingRecipe recipe)
        {
            try
            {
                if (_completionObserved || !Current() || !Crafting.CraftExecutionLive(_recipe)
                    || !Crafting.CraftExecutionLive(recipe) || recipe.Pointer != _recipe.Pointer)
                    throw new InvalidOperationException("An unmatched native completion event was observed.");
                _completionObserved = true;
                // Example: a completion on frame 100 lets an animated craft finish no earlier than
                // frame 101.
                _completionFrame = Time.frameCount;
            }
            catch (Exception ex) { _observationError = ex.Message; }
        }

        /// <summary>
        /// Does nothing unless the state is Pending and the native call has returned. Checks run in
        /// order: stored error, context, recipe still live, recipe still the system's last crafted
        /// recipe, completion seen. Any failed check ends as Unconfirmed.
        /// </summary>
        internal void RefreshNativeState()
        {
            if (!_state.Pending || !_returned)
                return;
            try
            {
                if (_observationError.Length != 0)
                { Fail(_observationError); return; }
                if (!Current())
                { Fail("The native player, inventory, authority or crafting lifetime changed; completion is unknown."); return; }
                if (!Crafting.CraftExecutionLive(_recipe))
                { Fail("The accepted craft's native recipe was not observed or is no longer live."); return; }
                if (_system._lastCraftedRecipe?.Pointer != _recipe.Pointer)
                { Fail("Another native recipe replaced this craft before completion was confirmed."); return; }
                // Without a completion event the craft stays Pending and is checked again on the
                // next call. No timeout is applied here.
                if (!_completionObserved)
                    return;
                // Example for animated recipes: completion on frame 100 stays Pending when
                // refreshed on frame 100. On frame 101 it completes only if the proxy's
                // CurrentRecipe is null; otherwise it stays Pending.
                if (_animated)
                {
                    if (!Crafting.CraftExecutionLive(_proxy) || _system._craftingAnimationEventsProxy?.Pointer != _proxy.Pointer)
                    { Fail("The craft animation proxy changed before its completion boundary was observed."); return; }
                    if (Time.frameCount == _completionFrame || _proxy.CurrentRecipe != null)
                    {
                        Publish(CraftingExecutionOutcome.Pending, "The native completion event was observed; the post-consumption boundary is not yet confirmed.");
                        return;
                    }
                }
                // Recipes without animation reach this point as soon as their completion event
                // passes the checks above.
                Finish(CraftingExecutionOutcome.Completed, "The native craft completion boundary was observed. Outputs follow native mat/module behavior; collection and remote delivery are not acknowledged.");
            }
            catch (Exception ex) { Fail("Craft completion observation failed: " + ex.Message); }
        }

        private bool Current()
        {
            // Compares live objects against the baseline captured at Bind. After Finish the object
            // fields are null.
            return Crafting.CraftExecutionContextCurrent(_player, _inventory, _system, _loadCount, _networked, _entityPointer);
        }

        internal void Fail(string detail)
        {
            // Once the native call was attempted, the craft may already have taken effect, so a
            // failure is reported as Unconfirmed rather than Refused.
            Finish(_attempted ? CraftingExecutionOutcome.Unconfirmed : CraftingExecutionOutcome.Refused, detail);
        }

        /// <summary>
        /// Terminal step. It unhooks both listeners, clears every native reference and publishes
        /// last. A non-Pending result then makes later RefreshNativeState calls return early.
        /// </summary>
        private void Finish(CraftingExecutionOutcome outcome, string detail)
        {
            Detach(_beginEvent, _beginListener);
            Detach(_completeEvent, _completeListener);
            _beginEvent = null;
            _completeEvent = null;
            _beginListener = null;
            _completeListener = null;
            _player = null;
            _inventory = null;
            _system = null;
            _recipe = null;
            _proxy = null;
            Publish(outcome, detail);
        }

        /// <summary>
        /// Skips a null or collected event. A removal error is only logged as a warning, so Finish
        /// still clears its references and publishes.
        /// </summary>
        private static void Detach(UnityEvent<CraftingRecipe> source, UnityAction<CraftingRecipe> listener)
        {
            if (source == null || source.WasCollected || listener == null)
                return;
            try { source.RemoveListener(listener); }
            catch (Exception ex) { Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Craft execution listener cleanup failed: " + ex.Message); }
        }

        private void Publish(CraftingExecutionOutcome outcome, string detail)
        {
            _state = new CraftingExecutionSnapshot(
                _attempted,
                _accepted,
                outcome,
                _completionObserved,
                _recipeName,
                detail);
        }

        private static void RequireThread()
        {
            // Reading native crafting state is allowed only on the thread that Crafting reports as
            // the execution thread. Otherwise this throws InvalidOperationException.
            if (!Crafting.OnCraftExecutionThread)
                throw new InvalidOperationException("Craft execution observation requires the initialized Unity lifecycle thread.");
        }
    }

    /// <summary>Native-observed result of one item transfer.</summary>
    public sealed class CraftingTransferResult
    {
        /// <summary>
        /// Outcome of one item transfer. It keeps the native ItemInstance reference as passed and
        /// stamps ObservedAt at construction.
        /// </summary>
        internal CraftingTransferResult(
            CraftingTransferKind kind,
            bool attempted,
            bool selectionAttempted,
            int itemId,
            CraftingExecutionOutcome outcome,
            global::Sons.Inventory.ItemInstance instance,
            bool exactInstancePreserved,
            string detail)
        {
            Kind = kind;
            Attempted = attempted;
            NativeSelectionAttempted = selectionAttempted;
            ItemId = itemId;
            Outcome = outcome;
            TransferredInstance = instance;
            ExactInstancePreserved = exactInstancePreserved;
            Detail = detail;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public CraftingTransferKind Kind { get; }
        public bool Attempted { get; }
        public bool NativeSelectionAttempted { get; }
        public int ItemId { get; }
        public CraftingExecutionOutcome Outcome { get; }
        public bool Completed => Outcome == CraftingExecutionOutcome.Completed;
        public global::Sons.Inventory.ItemInstance TransferredInstance { get; }
        public bool ExactInstancePreserved { get; }
        public string Detail { get; }
        public DateTimeOffset ObservedAt { get; }
    }

    public sealed class CraftingModuleResult
    {
        /// <summary>
        /// ModuleCallsCompleted counts native module calls that returned. It can be non-zero even
        /// when Outcome is not Completed.
        /// </summary>
        internal CraftingModuleResult(int itemId, bool attempted, int callsCompleted, CraftingExecutionOutcome outcome, string detail)
        {
            ItemId = itemId;
            MutationAttempted = attempted;
            ModuleCallsCompleted = callsCompleted;
            Outcome = outcome;
            Detail = detail;
        }

        public int ItemId { get; }
        public bool MutationAttempted { get; }
        public int ModuleCallsCompleted { get; }
        public CraftingExecutionOutcome Outcome { get; }
        public bool Completed => Outcome == CraftingExecutionOutcome.Completed;
        public string Detail { get; }
    }

    public sealed class CraftingLayoutRegistrationResult
    {
        /// <summary>
        /// Registered, attempted and uncertain are independent flags, so an attempted mutation can
        /// end neither registered nor clearly unregistered.
        /// </summary>
        internal CraftingLayoutRegistrationResult(bool registered, bool attempted, bool uncertain, int itemId, string detail)
        {
            Registered = registered;
            MutationAttempted = attempted;
            NativeStateUncertain = uncertain;
            ItemId = itemId;
            Detail = detail;
        }

        public bool Registered { get; }
        public bool MutationAttempted { get; }
        public bool NativeStateUncertain { get; }
        public int ItemId { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// Passive snapshot of one native CraftingRecipe. It contains no execution handle.
    /// </summary>
    public sealed class RecipeSnapshot
    {
        /// <summary>
        /// Array.AsReadOnly wraps the passed arrays without copying them, and throws on null.
        /// Callers must pass non-null arrays and must not change them afterwards.
        /// </summary>
        internal RecipeSnapshot(
            string name,
            string recipeType,
            bool hasCustomName,
            string localizationId,
            bool forceNewItemInstance,
            bool usesContainerDataForResults,
            int[] declaredResultItemIds,
            RecipeIngredientSnapshot[] ingredients)
        {
            Name = name ?? "";
            RecipeType = recipeType ?? "";
            HasCustomName = hasCustomName;
            LocalizationId = localizationId ?? "";
            ForceNewItemInstance = forceNewItemInstance;
            UsesContainerDataForResults = usesContainerDataForResults;
            DeclaredResultItemIds = Array.AsReadOnly(declaredResultItemIds);
            Ingredients = Array.AsReadOnly(ingredients);
        }

        public string Name { get; }
        /// <summary>Raw native recipe type name.</summary>
        public string RecipeType { get; }
        public bool HasCustomName { get; }
        public string LocalizationId { get; }
        public bool ForceNewItemInstance { get; }
        public bool UsesContainerDataForResults { get; }
        /// <summary>Exact result item ID(s) declared by native code.</summary>
        public IReadOnlyList<int> DeclaredResultItemIds { get; }
        public IReadOnlyList<RecipeIngredientSnapshot> Ingredients { get; }
    }

    /// <summary>Exact native ID and multiplier for one recipe row.</summary>
    public sealed class RecipeIngredientSnapshot
    {
        /// <summary>
        /// Count is stored unclamped, unlike the quantity fields of the plan types.
        /// </summary>
        internal RecipeIngredientSnapshot(int itemId, int count, bool isReusable)
        {
            ItemId = itemId;
            Count = count;
            IsReusable = isReusable;
        }

        public int ItemId { get; }
        public int Count { get; }
        public bool IsReusable { get; }
    }

    /// <summary>
    /// Recipe requirements applied to usable inventory counts. This is passive arithmetic only,
    /// not an execution plan.
    /// </summary>
    public sealed class RecipeRequirementsSnapshot
    {
        /// <summary>
        /// Holds the caller's inputs and the per-ingredient rows. HasRequiredItemCounts is taken as
        /// given, not recomputed from the rows here.
        /// </summary>
        internal RecipeRequirementsSnapshot(
            RecipeSnapshot recipe,
            int craftQuantity,
            bool includeEquipped,
            bool checkNextSlot,
            RecipeIngredientRequirementSnapshot[] ingredients,
            bool hasRequiredItemCounts)
        {
            Recipe = recipe;
            CraftQuantity = craftQuantity;
            IncludeEquipped = includeEquipped;
            CheckNextSlot = checkNextSlot;
            Ingredients = Array.AsReadOnly(ingredients);
            HasRequiredItemCounts = hasRequiredItemCounts;
        }

        public RecipeSnapshot Recipe { get; }
        public int CraftQuantity { get; }
        public bool IncludeEquipped { get; }
        public bool CheckNextSlot { get; }
        public IReadOnlyList<RecipeIngredientRequirementSnapshot> Ingredients { get; }
        public bool HasRequiredItemCounts { get; }
    }

    /// <summary>Exact required/inventory/shortage counts for one stored ItemData ID.</summary>
    public sealed class RecipeIngredientRequirementSnapshot
    {
        /// <summary>
        /// RequiredCount is a long so that a total above the int range is kept intact.
        /// </summary>
        internal RecipeIngredientRequirementSnapshot(RecipeIngredientSnapshot ingredient, long requiredCount, int inventoryCount)
        {
            ItemId = ingredient.ItemId;
            CountPerCraft = ingredient.Count;
            IsReusable = ingredient.IsReusable;
            RequiredCount = requiredCount;
            InventoryCount = inventoryCount;
            // Shortage never goes negative. Required 12 with 5 in inventory gives 7; with 20 in
            // inventory it gives 0.
            ShortageCount = Math.Max(0L, requiredCount - inventoryCount);
        }

        public int ItemId { get; }
        public int CountPerCraft { get; }
        public bool IsReusable { get; }
        public long RequiredCount { get; }
        public int InventoryCount { get; }
        public long ShortageCount { get; }
    }

    /// <summary>Passive craft-mat window contents.</summary>
    public sealed class CraftingMatSnapshot
    {
        /// <summary>
        /// TotalRows may exceed the number of rows kept. With 10 rows on the mat and 8 snapshots,
        /// Truncated is true.
        /// </summary>
        internal CraftingMatSnapshot(int totalRows, RecipeIngredientSnapshot[] ingredients)
        {
            TotalRows = totalRows;
            Ingredients = Array.AsReadOnly(ingredients);
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public int TotalRows { get; }
        public IReadOnlyList<RecipeIngredientSnapshot> Ingredients { get; }
        public bool Truncated => Ingredients.Count < TotalRows;
        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>Audio playback state with native playback and timeline values.</summary>
    public sealed class AudioPlaybackStateSnapshot
    {
        internal AudioPlaybackStateSnapshot(
            AudioPlaybackSnapshot playback,
            int rawPlaybackState,
            int? timelinePositionMilliseconds,
            string timelineStatus)
        {
            // TimelinePositionMilliseconds stays null when no position was read. TimelineStatus is
            // stored without null normalization.
            Playback = playback;
            RawPlaybackState = rawPlaybackState;
            TimelinePositionMilliseconds = timelinePositionMilliseconds;
            TimelineStatus = timelineStatus;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public AudioPlaybackSnapshot Playback { get; }
        public int RawPlaybackState { get; }
        /// <summary>Native playback state value, or Unknown when the raw value is out of range.</summary>
        public AudioPlaybackState PlaybackState => RawPlaybackState >= 0 && RawPlaybackState <= 4
            ? (AudioPlaybackState)RawPlaybackState
            : AudioPlaybackState.Unknown;
        public int? TimelinePositionMilliseconds { get; }
        public string TimelineStatus { get; }
        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>
    /// One page of recipes that use an item as input or output. The start and next indices bound
    /// the inspected range; the counts record recipes seen but not readable.
    /// </summary>
    public sealed class RecipeQuerySnapshot
    {
        internal RecipeQuerySnapshot(int itemId, RecipeItemRole role, int startRecipeIndex, int nextRecipeIndex, int totalRecipeCount, int unavailableRecipeCount, int rowLimitRecipeCount, RecipeSnapshot[] recipes)
        { ItemId = itemId; Role = role; StartRecipeIndex = startRecipeIndex; NextRecipeIndex = nextRecipeIndex; TotalRecipeCount = totalRecipeCount; UnavailableRecipeCount = unavailableRecipeCount; RowLimitRecipeCount = rowLimitRecipeCount; Recipes = Array.AsReadOnly(recipes); }
        public int ItemId { get; }
        /// <summary>Whether ItemId is being inspected as native Output or Input.</summary>
        public RecipeItemRole Role { get; }
        public int StartRecipeIndex { get; }
        public int NextRecipeIndex { get; }
        public int TotalRecipeCount { get; }
        /// <summary>
        /// Example: start 0, next 25, total 40 gives 25 inspected and HasMoreRecipes true, so a
        /// follow-up query would start at index 25.
        /// </summary>
        public int InspectedRecipeCount => NextRecipeIndex - StartRecipeIndex;
        public int UnavailableRecipeCount { get; }
        public int RowLimitRecipeCount { get; }
        public bool HasMoreRecipes => NextRecipeIndex < TotalRecipeCount;
        public bool HasUnknownRecipes => UnavailableRecipeCount != 0 || RowLimitRecipeCount != 0;
        /// <summary>
        /// Row-limited recipes make the page both Truncated and INCOMPLETE, because they count as
        /// unknown as well.
        /// </summary>
        public bool Truncated => HasMoreRecipes || RowLimitRecipeCount != 0;
        /// <summary>True only when the range starts at zero, nothing remains, and no recipe was unknown.</summary>
        public bool IsComplete => StartRecipeIndex == 0 && !HasMoreRecipes && !HasUnknownRecipes;
        /// <summary>READY, TRUNCATED, or INCOMPLETE.</summary>
        public string Status => HasUnknownRecipes ? "INCOMPLETE" : HasMoreRecipes ? "TRUNCATED" : "READY";
        /// <summary>Recipes that are readable now; unavailable and row-limited sources are represented only by counts.</summary>
        public IReadOnlyList<RecipeSnapshot> Recipes { get; }
    }

    /// <summary>Raw ambient temperature and day/night simulation ranges.</summary>
    public sealed class TemperatureSnapshot
    {
        /// <summary>
        /// The four range values become null unless the simulation ranges are initialized, even
        /// when numbers were passed. The raw ambient temperature and the day and night flags are
        /// always kept.
        /// </summary>
        internal TemperatureSnapshot(float rawAmbientTemperature, bool areSimulationRangesInitialized, float dayMinimumTemperature, float dayMaximumTemperature, float nightMinimumTemperature, float nightMaximumTemperature, bool isDayApplied, bool isNightApplied)
        {
            RawAmbientTemperature = rawAmbientTemperature;
            AreSimulationRangesInitialized = areSimulationRangesInitialized;
            DayMinimumTemperature = areSimulationRangesInitialized ? dayMinimumTemperature : null;
            DayMaximumTemperature = areSimulationRangesInitialized ? dayMaximumTemperature : null;
            NightMinimumTemperature = areSimulationRangesInitialized ? nightMinimumTemperature : null;
            NightMaximumTemperature = areSimulationRangesInitialized ? nightMaximumTemperature : null;
            IsDayApplied = isDayApplied;
            IsNightApplied = isNightApplied;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public float RawAmbientTemperature { get; }
        public bool AreSimulationRangesInitialized { get; }
        public float? DayMinimumTemperature { get; }
        public float? DayMaximumTemperature { get; }
        public float? NightMinimumTemperature { get; }
        public float? NightMaximumTemperature { get; }
        public bool IsDayApplied { get; }
        public bool IsNightApplied { get; }
        public DateTimeOffset ObservedAt { get; }
    }
}
