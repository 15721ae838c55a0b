/*
 * Holds immutable report records for an inventory service, plus two Unity object wrappers that
 * attach custom visuals and layout groups to a live player inventory. InventorySnapshot,
 * InventoryActionPlan and InventoryExecutionResult normalize their inputs at construction: null
 * strings mostly become empty and some counts are clamped to zero. InventoryModelReplacement
 * parents a prefab copy under each captured native model and hides the original renderers, and
 * TryRestore undoes both. InventoryLayout builds a group and item object pair and shows or hides
 * it from the item count. Its refresh and dispose paths, and TryRestore, refuse calls from any
 * thread but the one recorded at construction, and they recheck native pointers before touching
 * objects.
 */
using System;
using System.Collections.Generic;

namespace Dortelio.Sons
{
    /// <summary>
    /// Read-only readiness and statistics report for the inventory service. The internal
    /// constructor means only this assembly builds one, and every value is fixed once it is built.
    /// </summary>
    public sealed class InventorySnapshot
    {
        internal InventorySnapshot(string serviceKey, string generatedUtc, bool ready,
            string status, string detail, string sceneName, string sceneKind,
            bool isInWorld, bool localPlayerTypeAvailable, bool localPlayerAvailable,
            bool inventoryAvailable, string inventoryTypeName,
            bool inventoryPropsAvailable, bool craftingSystemAvailable,
            bool layoutItemGroupTypeAvailable, bool inventoryLayoutItemTypeAvailable,
            bool itemCatalogReady, int itemCatalogPublishedCount,
            bool actionPlanningEnabled, bool runtimeMutationEnabled,
            IReadOnlyList<string> supportedActionKinds,
            int planRequestCount, int acceptedPlanCount, int rejectedPlanCount,
            string lastActionKind, string lastActionStatus, string lastActionDetail,
            string lastActionReason)
        {
            // A null key falls back to the same default key that CreateUnknown passes explicitly.
            ServiceKey = serviceKey ?? "solmerel.sons.inventory";
            GeneratedUtc = generatedUtc ?? "";
            Ready = ready; Status = status ?? ""; Detail = detail ?? "";
            SceneName = sceneName ?? ""; SceneKind = sceneKind ?? ""; IsInWorld = isInWorld;
            LocalPlayerTypeAvailable = localPlayerTypeAvailable;
            LocalPlayerAvailable = localPlayerAvailable;
            InventoryAvailable = inventoryAvailable;
            InventoryTypeName = inventoryTypeName ?? "";
            InventoryPropsAvailable = inventoryPropsAvailable;
            CraftingSystemAvailable = craftingSystemAvailable;
            LayoutItemGroupTypeAvailable = layoutItemGroupTypeAvailable;
            InventoryLayoutItemTypeAvailable = inventoryLayoutItemTypeAvailable;
            ItemCatalogReady = itemCatalogReady;
            // Negative counts are clamped, so -3 is stored as 0. The same clamp applies to the
            // three plan counters below.
            ItemCatalogPublishedCount = Math.Max(0, itemCatalogPublishedCount);
            ActionPlanningEnabled = actionPlanningEnabled;
            RuntimeMutationEnabled = runtimeMutationEnabled;
            // A null list becomes an empty array, so readers can enumerate without a null check.
            SupportedActionKinds = supportedActionKinds ?? Array.Empty<string>();
            PlanRequestCount = Math.Max(0, planRequestCount);
            AcceptedPlanCount = Math.Max(0, acceptedPlanCount);
            RejectedPlanCount = Math.Max(0, rejectedPlanCount);
            LastActionKind = lastActionKind ?? ""; LastActionStatus = lastActionStatus ?? "";
            LastActionDetail = lastActionDetail ?? ""; LastActionReason = lastActionReason ?? "";
        }
        /// <summary>
        /// Computed on each read rather than stored, so every snapshot reports schema 2.
        /// </summary>
        public int Schema { get { return 2; } }
        public string ServiceKey { get; }
        public string GeneratedUtc { get; }
        public bool Ready { get; }
        public string Status { get; }
        public string Detail { get; }
        public string SceneName { get; }
        public string SceneKind { get; }
        public bool IsInWorld { get; }
        public bool LocalPlayerTypeAvailable { get; }
        public bool LocalPlayerAvailable { get; }
        public bool InventoryAvailable { get; }
        public string InventoryTypeName { get; }
        public bool InventoryPropsAvailable { get; }
        public bool CraftingSystemAvailable { get; }
        public bool LayoutItemGroupTypeAvailable { get; }
        public bool InventoryLayoutItemTypeAvailable { get; }
        public bool ItemCatalogReady { get; }
        public int ItemCatalogPublishedCount { get; }
        public bool ActionPlanningEnabled { get; }
        public bool RuntimeMutationEnabled { get; }
        public IReadOnlyList<string> SupportedActionKinds { get; }
        public int PlanRequestCount { get; }
        public int AcceptedPlanCount { get; }
        public int RejectedPlanCount { get; }
        public string LastActionKind { get; }
        public string LastActionStatus { get; }
        public string LastActionDetail { get; }
        public string LastActionReason { get; }

        /// <summary>
        /// Builds the placeholder snapshot used before any refresh. It is not ready, has status
        /// PENDING, all availability flags false and all counts 0, and action planning is enabled.
        /// The mutation flag and supported kinds are read from Inventory at call time. The "O"
        /// format gives a round-trip ISO 8601 timestamp with offset.
        /// </summary>
        internal static InventorySnapshot CreateUnknown()
        {
            return new InventorySnapshot("solmerel.sons.inventory", DateTimeOffset.UtcNow.ToString("O"),
                false, "PENDING", "Sons inventory readiness has not refreshed yet.", "", "",
                false, false, false, false, "", false, false, false, false, false, 0,
                true, Inventory.RuntimeMutationEnabled, Inventory.SupportedActionKinds,
                0, 0, 0, "none", "INFO", "No inventory action has been planned.", "none");
        }
    }

    /// <summary>
    /// Read-only outcome of planning one inventory action. Quantity is clamped to at least zero,
    /// ItemId is stored unchanged, and null strings become empty.
    /// </summary>
    public sealed class InventoryActionPlan
    {
        internal InventoryActionPlan(InventoryActionKind actionKind, string actionKindName,
            int itemId, int quantity, string itemDisplayName, string itemType,
            bool accepted, bool canExecuteNow, bool runtimeMutationEnabled,
            string status, string reasonCode, string detail, string generatedUtc)
        {
            ActionKind = actionKind; ActionKindName = actionKindName ?? "";
            ItemId = itemId; Quantity = Math.Max(0, quantity);
            ItemDisplayName = itemDisplayName ?? ""; ItemType = itemType ?? "";
            Accepted = accepted; CanExecuteNow = canExecuteNow;
            RuntimeMutationEnabled = runtimeMutationEnabled;
            Status = status ?? ""; ReasonCode = reasonCode ?? "";
            Detail = detail ?? ""; GeneratedUtc = generatedUtc ?? "";
        }
        public InventoryActionKind ActionKind { get; }
        public string ActionKindName { get; }
        public int ItemId { get; }
        public int Quantity { get; }
        public string ItemDisplayName { get; }
        public string ItemType { get; }
        public bool Accepted { get; }
        public bool CanExecuteNow { get; }
        public bool RuntimeMutationEnabled { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        public string GeneratedUtc { get; }
    }

    /// <summary>
    /// Read-only outcome of an executed action. Nullable members hold null when a value was not
    /// captured. Detail is stored as passed, so it can be null, unlike the strings in the other
    /// records.
    /// </summary>
    public sealed class InventoryExecutionResult
    {
        internal InventoryExecutionResult(InventoryActionKind kind, int itemId, int quantity,
            bool attempted, bool? nativeAccepted, int? before, int? after,
            bool? equipped, string detail)
        {
            Kind = kind; ItemId = itemId; RequestedQuantity = quantity;
            InvocationAttempted = attempted; NativeAccepted = nativeAccepted;
            BeforeCount = before; AfterCount = after; EquippedAfterCall = equipped;
            Detail = detail;
        }

        /// <summary>
        /// Properties are get-only, so changing the detail means copying every other field into a
        /// new instance.
        /// </summary>
        internal InventoryExecutionResult WithDetail(string detail)
        {
            return new InventoryExecutionResult(Kind, ItemId, RequestedQuantity, InvocationAttempted,
                NativeAccepted, BeforeCount, AfterCount, EquippedAfterCall, detail);
        }

        public InventoryActionKind Kind { get; }
        public int ItemId { get; }
        public int RequestedQuantity { get; }
        public bool InvocationAttempted { get; }
        public bool? NativeAccepted { get; }
        public int? BeforeCount { get; }
        public int? AfterCount { get; }
        public bool? EquippedAfterCall { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// Swaps the visuals of one item's native inventory models for copies of a prefab, and can undo
    /// the swap. It owns the captured slots until a fully successful TryRestore releases them.
    /// </summary>
    public sealed class InventoryModelReplacement : IDisposable
    {
        /// <summary>
        /// Cleared only after every slot has been restored without error, so a failed restore keeps
        /// the slots for a retry.
        /// </summary>
        private readonly List<ModelSlot> _slots;
        /// <summary>
        /// Managed thread id recorded at construction. TryRestore refuses to run on any other
        /// thread.
        /// </summary>
        private readonly int _threadId;
        /// <summary>
        /// Set only while Apply runs. It stays set if Apply throws partway, and TryRestore then
        /// destroys it.
        /// </summary>
        private UnityEngine.GameObject _staging;

        internal InventoryModelReplacement(int itemId, List<ModelSlot> slots, int threadId)
        {
            ItemId = itemId; ModelCount = slots.Count; _slots = slots; _threadId = threadId;
        }
        public int ItemId { get; }
        public int ModelCount { get; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Needs three checks to pass: a non-null wrapper, a wrapper whose native object was not
        /// collected, and Unity's implicit bool, which is false for destroyed objects.
        /// </summary>
        internal static bool Live(UnityEngine.Object value) { return value != null && !value.WasCollected && value; }
        /// <summary>
        /// Compares native pointers. Two dead or null objects are never Same.
        /// </summary>
        private static bool Same(UnityEngine.Object first, UnityEngine.Object second)
        { return Live(first) && Live(second) && first.Pointer == second.Pointer; }
        /// <summary>
        /// Accepts a prefab only if every component, including those on inactive children, is live
        /// and is a renderer, Transform, MeshFilter or Collider, with at least one MeshRenderer or
        /// SkinnedMeshRenderer. For example, Transform + MeshFilter + MeshRenderer passes with
        /// renderers = 1, and adding any other component type throws with that type's name.
        /// </summary>
        internal static void ValidatePrefab(UnityEngine.GameObject prefab)
        {
            if (!Live(prefab)) throw new ArgumentException("A live visual prefab is required.");
            int renderers = 0;
            foreach (var component in prefab.GetComponentsInChildren<UnityEngine.Component>(true))
            {
                if (!Live(component)) throw new ArgumentException("The visual prefab contains a missing component.");
                if (component.TryCast<UnityEngine.MeshRenderer>() != null || component.TryCast<UnityEngine.SkinnedMeshRenderer>() != null) renderers++;
                else if (component.TryCast<UnityEngine.Transform>() == null && component.TryCast<UnityEngine.MeshFilter>() == null && component.TryCast<UnityEngine.Collider>() == null)
                    throw new ArgumentException("The visual prefab contains an unsupported component: " + component.GetIl2CppType().FullName);
            }
            // A prefab holding only transforms, filters and colliders would show nothing, so it is
            // rejected.
            if (renderers == 0) throw new ArgumentException("The visual prefab has no mesh renderers.");
        }

        /// <summary>
        /// For each slot, copies the prefab under an inactive staging object and makes it
        /// visual-only on the given layer. It then moves the copy under the slot's loaded model at
        /// local origin, hides the original renderers and activates the copy. An exception partway
        /// leaves earlier slots replaced and the current copy under staging or the loaded model,
        /// and TryRestore handles both places.
        /// </summary>
        internal void Apply(UnityEngine.GameObject prefab, int layer)
        {
            // The staging object is inactive, so copies made under it stay inactive in the
            // hierarchy until they are deliberately enabled.
            _staging = new UnityEngine.GameObject("Inventory model staging");
            _staging.SetActive(false);
            foreach (var slot in _slots)
            {
                // Rechecks the hierarchy captured by ModelSlot, because the native model may have
                // been reparented or reloaded since capture.
                if (!slot.Matches()) throw new InvalidOperationException("A native inventory model changed before replacement.");
                slot.Clone = UnityEngine.Object.Instantiate(prefab, _staging.transform, false);
                slot.Clone.SetActive(false);
                // Colliders are disabled so the copy adds no physics or interaction to the
                // inventory scene.
                foreach (var collider in slot.Clone.GetComponentsInChildren<UnityEngine.Collider>(true)) collider.enabled = false;
                // Visits every Transform, so nested children also get the target layer, not just
                // the root.
                foreach (var transform in slot.Clone.GetComponentsInChildren<UnityEngine.Transform>(true)) transform.gameObject.layer = layer;
                var currentTransform = slot.Clone.transform;
                // Uses false for worldPositionStays and then resets the local pose, so the copy
                // sits exactly at the loaded model's origin.
                currentTransform.SetParent(slot.Loaded.transform, false);
                currentTransform.localPosition = UnityEngine.Vector3.zero;
                currentTransform.localRotation = UnityEngine.Quaternion.identity;
                // Hide throws if a renderer moved. The copy then stays inactive and no later slot
                // is processed.
                foreach (var state in slot.Renderers) state.Hide();
                slot.Clone.SetActive(true);
            }
            // Every copy has been moved out by now, so destroying the staging object takes nothing
            // else with it.
            UnityEngine.Object.Destroy(_staging);
            _staging = null;
        }

        /// <summary>
        /// Undoes Apply and is safe to call again after success. Each cleanup step runs in its own
        /// try, so one failure does not skip the rest. Failures are joined with spaces into status,
        /// and the method returns false while keeping the slots for a later retry. Only a run with
        /// no errors releases ownership and marks the wrapper disposed.
        /// </summary>
        public bool TryRestore(out string status)
        {
            status = "";
            if (IsDisposed) return true;
            if (Environment.CurrentManagedThreadId != _threadId)
            { status = "Inventory model restoration requires its creating Unity lifecycle thread."; return false; }
            List<string> failures = null;
            foreach (var slot in _slots)
            {
                try
                {
                    if (Live(slot.Clone))
                    {
                        var parent = slot.Clone.transform.parent;
                        // A copy is destroyed only while it still sits under the loaded model or
                        // the staging object. A copy moved elsewhere is left in place, but its
                        // reference is dropped below.
                        if ((Live(slot.Loaded) && Same(parent, slot.Loaded.transform)) ||
                            (Live(_staging) && Same(parent, _staging.transform)))
                        { slot.Clone.SetActive(false); UnityEngine.Object.Destroy(slot.Clone); }
                    }
                    slot.Clone = null;
                }
                catch (Exception exception) { (failures ?? (failures = new List<string>())).Add("Clone cleanup: " + exception.Message); }
                foreach (var state in slot.Renderers)
                {
                    // Passes the slot so the renderer can check that the captured layout is still
                    // intact before writing.
                    try { state.Restore(slot); }
                    catch (Exception exception) { (failures ?? (failures = new List<string>())).Add("Renderer restoration: " + exception.Message); }
                }
            }
            try { if (Live(_staging)) UnityEngine.Object.Destroy(_staging); _staging = null; }
            catch (Exception exception) { (failures ?? (failures = new List<string>())).Add("Staging cleanup: " + exception.Message); }
            if (failures != null) { status = string.Join(" ", failures); return false; }
            // Ownership is released per renderable pointer, passing this instance so the registry
            // can match its owner.
            foreach (var slot in _slots) Inventory.ReleaseInventoryModelOwner(slot.Key, this);
            _slots.Clear(); IsDisposed = true; return true;
        }

        /// <summary>
        /// Disposal turns a failed restore into an exception that carries the joined failure text.
        /// </summary>
        public void Dispose() { string status; if (!TryRestore(out status)) throw new InvalidOperationException(status); }

        /// <summary>
        /// Captures the native chain inventory → layout group → layout item → renderable → loaded
        /// model, plus the parents at capture time, so Matches can detect any later reparenting or
        /// reload.
        /// </summary>
        internal sealed class ModelSlot
        {
            private readonly TheForest.Items.Inventory.PlayerInventory _inventory;
            private readonly global::Sons.Inventory.InventoryLayoutItemGroup _group;
            private readonly global::Sons.Inventory.InventoryLayoutItem _item;
            private readonly global::Sons.Items.Core.ItemRenderable _renderable;
            private readonly UnityEngine.Transform _renderableParent;
            private readonly UnityEngine.Transform _loadedParent;
            /// <summary>
            /// The renderable's native pointer. It serves as the ownership key released in
            /// TryRestore.
            /// </summary>
            internal readonly IntPtr Key;
            internal readonly UnityEngine.GameObject Loaded;
            internal UnityEngine.GameObject Clone;
            internal readonly List<RendererState> Renderers = new List<RendererState>();

            internal ModelSlot(TheForest.Items.Inventory.PlayerInventory inventory, global::Sons.Inventory.InventoryLayoutItemGroup group,
                               global::Sons.Inventory.InventoryLayoutItem item, global::Sons.Items.Core.ItemRenderable renderable)
            {
                _inventory = inventory; _group = group; _item = item; _renderable = renderable;
                Key = renderable.Pointer; Loaded = renderable._cachedLoadedObject;
                // The cached loaded object must be a live descendant of the renderable and not the
                // renderable itself. Otherwise the model has not loaded yet, and the caller has to
                // retry.
                if (!Live(Loaded) || !Loaded.transform.IsChildOf(renderable.transform) || Same(Loaded, renderable.gameObject))
                    throw new InvalidOperationException("A native inventory model is not loaded. Retry explicitly after it loads.");
                _renderableParent = renderable.transform.parent; _loadedParent = Loaded.transform.parent;
                // Inactive renderers are included and dead ones are skipped. If none remain, the
                // constructor throws below.
                foreach (var renderer in Loaded.GetComponentsInChildren<UnityEngine.Renderer>(true))
                    if (Live(renderer)) Renderers.Add(new RendererState(renderer));
                if (Renderers.Count == 0) throw new InvalidOperationException("A native inventory model has no loaded renderers.");
                // A final Matches call confirms that the captured chain really nests inside the
                // inventory.
                if (!Matches()) throw new InvalidOperationException("The native inventory model is detached from its layout.");
            }

            /// <summary>
            /// True only if all five objects are live, the nesting still holds, both captured
            /// parents are unchanged, and the renderable still caches the same loaded object.
            /// </summary>
            internal bool Matches()
            {
                return Live(_inventory) && Live(_group) && Live(_item) && Live(_renderable) && Live(Loaded) &&
                       _group.transform.IsChildOf(_inventory.transform) && _item.transform.IsChildOf(_group.transform) &&
                       _renderable.transform.IsChildOf(_item.transform) && Same(_renderable.transform.parent, _renderableParent) &&
                       Same(_renderable._cachedLoadedObject, Loaded) && Same(Loaded.transform.parent, _loadedParent);
            }
        }

        /// <summary>
        /// Remembers one original renderer's forceRenderingOff value and parent, so hiding can be
        /// reversed exactly.
        /// </summary>
        internal sealed class RendererState
        {
            private readonly UnityEngine.Renderer _renderer;
            private readonly UnityEngine.Transform _parent;
            private readonly bool _original;
            private bool _written;
            internal RendererState(UnityEngine.Renderer renderer) { _renderer = renderer; _parent = renderer.transform.parent; _original = renderer.forceRenderingOff; }
            internal void Hide()
            {
                if (!Live(_renderer) || !Same(_renderer.transform.parent, _parent)) throw new InvalidOperationException("An original inventory renderer changed before replacement.");
                // A renderer that was already forced off is not written, and _written stays false,
                // so Restore will not switch it on.
                if (_original) return;
                _written = true; _renderer.forceRenderingOff = true;
            }
            internal void Restore(ModelSlot slot)
            {
                if (!_written) return;
                // Writes back only if the layout and the renderer's place are unchanged and it is
                // still forced off. If other code has re-enabled rendering, that change is kept.
                if (Live(_renderer) && slot.Matches() && Same(_renderer.transform.parent, _parent) && _renderer.transform.IsChildOf(slot.Loaded.transform) && _renderer.forceRenderingOff)
                    _renderer.forceRenderingOff = _original;
                // Cleared even when the write was skipped, so later restores do not try again.
                _written = false;
            }
        }
    }

    /// <summary>
    /// Adds a custom layout group with one layout item for a single item definition to a player
    /// inventory. Its visibility follows the item count from the instance manager.
    /// </summary>
    public sealed class InventoryLayout : IDisposable
    {
        private TheForest.Items.Inventory.PlayerInventory _inventory;
        private global::Sons.Inventory.ItemInstanceManager _manager;
        private global::Sons.Items.Core.ItemData _definition;
        private UnityEngine.Transform _parent;
        private readonly int _threadId;
        /// <summary>
        /// Instance id of the created item, a second identity check next to the native pointer in
        /// OwnsItem.
        /// </summary>
        private int _itemInstanceId;
        /// <summary>
        /// The group's pointer is kept separately, so the primary-action check in TryDispose still
        /// works without touching Group.
        /// </summary>
        private IntPtr _groupKey;
        private UnityEngine.GameObject _itemObject;
        /// <summary>
        /// Set at the start of disposal. From then on MatchesInventory returns false, even if
        /// disposal later fails.
        /// </summary>
        private bool _releasing;

        internal InventoryLayout(TheForest.Items.Inventory.PlayerInventory inventory,
                                 global::Sons.Inventory.ItemInstanceManager manager,
                                 global::Sons.Items.Core.ItemData definition,
                                 UnityEngine.Transform parent, int threadId)
        {
            _inventory = inventory; _manager = manager; _definition = definition;
            _parent = parent; _threadId = threadId;
            // Fixed identity pairing the inventory's native pointer with the definition id, taken
            // at construction.
            Key = (inventory.Pointer, definition._id);
        }

        internal (IntPtr Inventory, int ItemId) Key { get; }
        internal IntPtr ItemKey { get; private set; }
        public int ItemId { get { return Key.ItemId; } }
        public UnityEngine.GameObject Root { get; private set; }
        public global::Sons.Inventory.InventoryLayoutItemGroup Group { get; private set; }
        public global::Sons.Inventory.InventoryLayoutItem Item { get; private set; }
        public bool IsDisposed { get; private set; }

        internal static bool Live(UnityEngine.Object value) { return value != null && !value.WasCollected && value; }
        internal static bool Same(UnityEngine.Object first, UnityEngine.Object second)
        { return Live(first) && Live(second) && first.Pointer == second.Pointer; }
        /// <summary>
        /// True only for a live definition with a positive id whose entry in the database cache is
        /// the same native object. Id 0 gives false, and so does a different object that shares the
        /// id.
        /// </summary>
        internal static bool Published(global::Sons.Items.Core.ItemData definition)
        {
            var cache = global::Sons.Items.Core.ItemDatabaseManager._itemsCache;
            global::Sons.Items.Core.ItemData cached;
            return Live(definition) && definition._id > 0 && cache != null && !cache.WasCollected &&
                   cache.TryGetValue(definition._id, out cached) && Same(definition, cached);
        }

        /// <summary>
        /// Builds an inactive root under the parent that copies the anchor's local pose, then adds
        /// and configures the group and one child item. The anchor must contain at least one layout
        /// item, since its trigger delay and activation range are copied from index 0.
        /// </summary>
        internal void Create(global::Sons.Inventory.InventoryLayoutItemGroup anchor, int layer)
        {
            Root = new UnityEngine.GameObject(_definition._name + " inventory group");
            // The root stays inactive throughout setup, so the new components run no active
            // lifecycle code against half-set fields.
            Root.SetActive(false); Root.layer = layer;
            Root.transform.SetParent(_parent, false);
            Root.transform.localPosition = anchor.transform.localPosition;
            Root.transform.localRotation = anchor.transform.localRotation;
            Group = Root.AddComponent<global::Sons.Inventory.InventoryLayoutItemGroup>();
            _groupKey = Group.Pointer;
            Group._itemId = ItemId;
            Group._itemData = _definition;
            Group._inventory = _inventory;
            Group._isOneToOneCollection = false;
            Group._isInfiniteGroupCount = false;
            Group._alwaysShowIfOwned = true;
            Group._startDisabled = false;
            // A fresh list that holds only the item added at the end of Create. MatchesInventory
            // later requires exactly that one entry.
            Group._layoutItems = new Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.InventoryLayoutItem>();
            Group._onInteractAudioEvent = anchor._onInteractAudioEvent;
            Group._animationClip = null;
            Group._animationSpeedMultiplier = 1F;
            Group._delayTime = 0F;
            _itemObject = new UnityEngine.GameObject(_definition._name + " inventory item");
            _itemObject.SetActive(false); _itemObject.layer = layer;
            _itemObject.transform.SetParent(Root.transform, false);
            Item = _itemObject.AddComponent<global::Sons.Inventory.InventoryLayoutItem>();
            ItemKey = Item.Pointer;
            // Casting to UnityEngine.Object selects Unity's GetInstanceID for the value compared
            // in OwnsItem.
            _itemInstanceId = ((UnityEngine.Object)Item).GetInstanceID();
            Inventory.RegisterLayoutItem(this);
            Item._doNotSnap = true;
            Item._setToInventoryLayer = true;
            Item._uiTriggerDelay = anchor._layoutItems[0]._uiTriggerDelay;
            Item._colliderActivationRange = anchor._layoutItems[0]._colliderActivationRange;
            Group._layoutItems.Add(Item);
        }

        /// <summary>
        /// True only if the item is this layout's item by pointer and instance id and still sits
        /// directly under Root.
        /// </summary>
        internal bool OwnsItem(global::Sons.Inventory.InventoryLayoutItem item)
        {
            return Live(Item) && Same(Item, item) && ((UnityEngine.Object)item).GetInstanceID() == _itemInstanceId &&
                   Live(Root) && Same(item.transform.parent, Root.transform);
        }
        /// <summary>
        /// Revalidates every assumption made at creation: same inventory and manager, published
        /// non-unique definition, intact parentage and group fields, and a group holding exactly
        /// this one item with both collection flags still false.
        /// </summary>
        internal bool MatchesInventory(TheForest.Items.Inventory.PlayerInventory inventory)
        {
            if (_releasing || IsDisposed || !Same(_inventory, inventory) || !Same(_manager, inventory._itemInstanceManager) ||
                !Published(_definition) || _definition._eachInstanceIsUnique || _definition._id != ItemId ||
                !Live(Root) || !Live(Group) || !Same(Root.transform.parent, _parent) || !Root.transform.IsChildOf(inventory.transform) ||
                !Same(Group.gameObject, Root) || !OwnsItem(Item) || !Same(Group._inventory, inventory) ||
                !Same(Group._itemData, _definition) || Group._itemId != ItemId)
                return false;
            var items = Group._layoutItems;
            return items != null && !items.WasCollected && items.Count == 1 && Same(items[0], Item) &&
                   !Group._isOneToOneCollection && !Group._isInfiniteGroupCount;
        }

        /// <summary>
        /// Shows the group when the count is positive and hides it when the count is 0. Negative
        /// counts fail. LayoutInventoryCurrent is checked before and after the count read and again
        /// after RefreshItems, because those native calls can change the inventory.
        /// </summary>
        public bool TryRefresh(out string status)
        {
            if (!OnThread(out status)) return false;
            try
            {
                if (!Inventory.LayoutInventoryCurrent(this)) { status = "The inventory layout is no longer current."; return false; }
                int count = _manager.GetItemCount(ItemId);
                if (count < 0 || !Inventory.LayoutInventoryCurrent(this))
                { status = "The inventory stock or layout changed before refresh."; return false; }
                // TryHide sets status, which is empty on success, so the result passes straight
                // through.
                if (count == 0) return TryHide(out status);
                Root.SetActive(true);
                Group.RefreshItems();
                if (!Inventory.LayoutInventoryCurrent(this))
                { status = "The inventory layout changed during refresh."; return false; }
                status = "";
                return true;
            }
            catch (Exception exception) { status = "Could not refresh the inventory layout: " + exception.Message; return false; }
        }

        /// <summary>
        /// A dead root counts as already hidden and returns true.
        /// </summary>
        public bool TryHide(out string status)
        {
            if (!OnThread(out status)) return false;
            try { if (Live(Root)) Root.SetActive(false); return true; }
            catch (Exception exception) { status = "Could not hide the inventory layout: " + exception.Message; return false; }
        }

        /// <summary>
        /// Runs in order: thread check, mark releasing, hide, and refuse while a primary action is
        /// bound to the group key. It then destroys the objects, calls ReleaseLayout and drops
        /// every reference. A failure before the end leaves the layout not disposed, so the call
        /// can be repeated.
        /// </summary>
        public bool TryDispose(out string status)
        {
            status = "";
            if (IsDisposed) return true;
            if (!OnThread(out status)) return false;
            _releasing = true;
            if (!TryHide(out status)) return false;
            if (Inventory.LayoutHasPrimaryAction(_groupKey))
            { status = "Release the inventory group's primary-action binding before disposing its layout."; return false; }
            try
            {
                // The item object is destroyed on its own only when it is no longer under Root.
                // Otherwise destroying Root removes it too.
                if (Live(_itemObject) && (!Live(Root) || !Same(_itemObject.transform.parent, Root.transform))) UnityEngine.Object.Destroy(_itemObject);
                if (Live(Root)) UnityEngine.Object.Destroy(Root);
                Inventory.ReleaseLayout(this);
                Root = _itemObject = null; Group = null; Item = null;
                _inventory = null; _manager = null; _definition = null; _parent = null;
                IsDisposed = true;
                return true;
            }
            catch (Exception exception) { status = "Could not dispose the inventory layout: " + exception.Message; return false; }
        }

        /// <summary>
        /// An empty status means the call is on the creating thread, and the returned bool reflects
        /// that.
        /// </summary>
        private bool OnThread(out string status)
        {
            status = Environment.CurrentManagedThreadId == _threadId ? "" : "Inventory layout operations require their creating Unity lifecycle thread.";
            return status.Length == 0;
        }

        /// <summary>
        /// Disposal turns a failed TryDispose into an exception that carries its status text.
        /// </summary>
        public void Dispose() { string status; if (!TryDispose(out status)) throw new InvalidOperationException(status); }
    }
}
