/*
 * Moves a single unique item instance between the local player's native inventory and a managed
 * module snapshot, in either direction, without letting the native remove/add path rebuild its
 * modules from defaults. A deposit is prepared by proving the exact instance sits only in its
 * storage row and capturing its modules. A withdraw is prepared by building a detached instance
 * and loading each saved module record into it. Either preparation yields a single-use
 * NativeTransfer whose TryExecute makes exactly one native RemoveItem or AddItem call.
 * NativeContext pins the player, inventory, crafting system, item definition, scene, save counters
 * and network session and re-checks them. StoredItems and ModuleIdentity record native pointers so
 * any change to storage order or module identity between steps throws, and the Try methods turn
 * that into false plus a message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using RedLoader;
using Sons.Ai.Vail;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Save;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;

namespace Dortelio.Sons
{
    // Switching an already saved, placed or added instance between matching unique
    // stacks must restore its exact module state. The native remove/add path
    // destroys modules and recreates them from a base ItemData; mutable durability
    // and other saved module values then fall back to the default. Native inventory
    // ownership still executes the behaviour, so this class supplies only an
    // explicit detached carrier for the saved state.
    internal static class ModuleStorageNative
    {
        /// <summary>
        /// Upper bound for every native collection walked here: the item map, one stored row,
        /// held-only entries, projectiles, all mat rows combined and all other rows' instances
        /// combined. A withdraw also needs the row to hold fewer than this many entries, so the row
        /// after AddItem still passes ReadStorage's bound of 4096.
        /// </summary>
        private const int MaximumStorageEntries = 4096;

        /// <summary>
        /// Touches no inventory contents. It checks that the instance is in its type's storage row
        /// and nowhere else, captures its snapshot, then re-checks custody, module identity and
        /// storage order before returning a transfer flagged as a deposit. On any failure transfer
        /// stays null and detail carries the exception message.
        /// </summary>
        internal static bool TryPrepareDeposit(
            ItemInstance item,
            out NativeTransfer transfer,
            out string detail)
        {
            transfer = null;
            bool entered = false;
            try
            {
                // entered is set only after Enter returns, so the finally block calls Exit only
                // when Enter completed.
                Crafting.EnterModuleStorageNativeCall();
                entered = true;
                Require(item != null && !item.WasCollected,
                    "An actual native inventory instance is required.");
                // The constructor already throws for a wrong thread, a missing player or a
                // non-unique item definition, before storage is read.
                var context = new NativeContext(item._itemID);
                StoredItems before = context.ReadStorage();
                Require(before.Contains(item.Pointer),
                    "The exact item is not stored in this local inventory.");
                // Checked before the capture so the snapshot is taken from an instance that no
                // equipment, held-only, projectile, mat or other-row reference could change
                // meanwhile.
                context.RequireUnambiguous(item);
                ModuleIdentity identity = new ModuleIdentity(item, context);
                ItemModuleSnapshot snapshot;
                Require(ItemModuleSnapshot.TryCapture(item, out snapshot, out detail), detail);
                // The re-checks after capture confirm that capturing left the module list, the
                // other custody and the exact storage order as they were in the first read.
                identity.RequireCurrent();
                context.RequireUnambiguous(item);
                before.RequireSame(context.ReadStorage());
                context.RequireCurrent();
                transfer = new NativeTransfer(context, before, identity, snapshot, true);
                detail = "Exact stored instance and module state prepared; " +
                    "no inventory item was removed.";
                return true;
            }
            catch (Exception e)
            {
                detail = e.Message;
                return false;
            }
            finally
            {
                if (entered) Crafting.ExitModuleStorageNativeCall();
            }
        }

        /// <summary>
        /// Builds a new ItemInstance that is in no inventory, recreates each saved module in record
        /// order, loads its saved values and proves the result recaptures to the same snapshot.
        /// Inventory contents are never changed here; the returned transfer is flagged as a
        /// withdraw and adds the instance only when executed.
        /// </summary>
        internal static bool TryPrepareWithdraw(
            ItemModuleSnapshot snapshot,
            out NativeTransfer transfer,
            out string detail)
        {
            transfer = null;
            bool entered = false;
            try
            {
                Crafting.EnterModuleStorageNativeCall();
                entered = true;
                Require(snapshot != null, "A stored module snapshot is required.");
                NativeContext context = new NativeContext(snapshot.ItemId);
                StoredItems before = context.ReadStorage();
                // Example: with 4095 stored instances the add may go ahead; with 4096 it is
                // refused before anything is constructed.
                Require(before.Count < MaximumStorageEntries &&
                    context.Inventory.HasRoomFor(snapshot.ItemId, 1),
                    "Native unique-instance inventory capacity is unavailable.");
                // The records are produced before the instance exists, and storage is read again
                // afterwards to show that producing them did not touch the row.
                IReadOnlyList<ItemInstanceModule.SaveData> stored = snapshot.CreateNativeRecords();
                before.RequireSame(context.ReadStorage());
                context.RequireCurrent();
                ItemInstance item = new ItemInstance(snapshot.ItemId);
                // The empty list is the complete list of natively constructed modules.
                Il2CppSystem.Collections.Generic.List<ItemInstanceModule> list = item._modules;
                // An empty list right after construction means every module found later was added
                // by this method, which lets Refresh require an exact count.
                Require(list != null && !list.WasCollected && list.Count == 0,
                    "The detached native constructor did not produce an empty module list.");
                // Managed mirror of the modules added so far, in the same order as the native
                // list, used for the pointer-by-pointer comparisons in Refresh.
                var modules = new List<ItemInstanceModule>(stored.Count);

                // Invariant check run after every mutating step: context unchanged, item identity
                // and definition unchanged, still no ItemObject, same module list, list length
                // equal to modules added so far with the same pointer at each index, no outside
                // custody, and an unchanged storage row. Example: after the second record, the
                // list must hold exactly two entries and list[1] must be the module just returned.
                void Refresh()
                {
                    context.RequireCurrent();
                    context.RequireItem(item);
                    Require(item.ItemObject is null && item._modules?.Pointer == list.Pointer &&
                        !list.WasCollected && list.Count == modules.Count,
                        "The reconstructed item acquired presentation custody or changed its module list.");
                    for (int index = 0; index < modules.Count; index++)
                    {
                        Require(modules[index] != null && !modules[index].WasCollected &&
                            list[index]?.Pointer == modules[index].Pointer,
                            "Detached native module identity changed during restoration.");
                    }
                    context.RequireUnambiguous(item);
                    before.RequireSame(context.ReadStorage());
                    context.RequireCurrent();
                }

                // First run, with no modules yet, confirms the fresh instance is still
                // unreferenced and its list still empty.
                Refresh();
                foreach (ItemInstanceModule.SaveData saved in stored)
                {
                    // If two records carry the same module id, GetOrAddModule can hand back a
                    // module already in the list; modules then grows while the native list does
                    // not, and the following Refresh throws on the count mismatch.
                    ItemInstanceModule module = CreateSavedModule(item, saved.ModuleId);
                    modules.Add(module);
                    Refresh();
                    // Checked before LoadFromSave so a record is never applied to a module of a
                    // different class.
                    Require(ItemRegistration.NativeModuleRecordMatches(module, saved),
                        "A saved record does not match its exact built-in native module class.");
                    // Load only native state into this detached construction; its
                    // persistence callbacks remain unsubscribed.
                    module.LoadFromSave(saved);
                    Refresh();
                }
                // Runs only after every record is loaded, with the same record list, so it sees
                // the complete set of modules.
                snapshot.RestoreSupplemental(item, stored);
                Refresh();
                // Built only once modules exist, because ModuleIdentity needs one to ten of them;
                // a snapshot without records fails here.
                var identity = new ModuleIdentity(item, context);
                // A fresh capture must equal the source snapshot, so any value that failed to
                // round-trip through LoadFromSave rejects the withdraw.
                RequireSnapshot(item, snapshot);
                Refresh();
                identity.RequireCurrent();
                transfer = new NativeTransfer(
                    context, before, identity, snapshot, false);
                detail = "Detached native instance restored with exact snapshot readback; " +
                    "inventory custody is unchanged.";
                return true;
            }
            catch (Exception e)
            {
                detail = e.Message;
                return false;
            }
            finally
            {
                if (entered) Crafting.ExitModuleStorageNativeCall();
            }
        }

        /// <summary>
        /// Casts the saved module id to the module-type enum and adds the matching module class
        /// through GetOrAddModule. Ten module families are accepted; any other value throws, which
        /// aborts the whole withdraw.
        /// </summary>
        private static ItemInstanceModule CreateSavedModule(ItemInstance item, int moduleId)
        {
            switch ((ItemInstance.ItemInstanceModuleType)moduleId)
            {
                case ItemInstance.ItemInstanceModuleType.BloodReveal:
                    BloodRevealItemInstanceModule bloodReveal;
                    item.GetOrAddModule(out bloodReveal); return bloodReveal;
                case ItemInstance.ItemInstanceModuleType.DismemberedLimb:
                    DismemberedLimbItemInstanceModule dismemberedLimb;
                    item.GetOrAddModule(out dismemberedLimb); return dismemberedLimb;
                case ItemInstance.ItemInstanceModuleType.GPSLocator:
                    GPSLocatorItemInstanceModule gpsLocator;
                    item.GetOrAddModule(out gpsLocator); return gpsLocator;
                case ItemInstance.ItemInstanceModuleType.Perishable:
                    PerishableItemInstanceModule perishable;
                    item.GetOrAddModule(out perishable); return perishable;
                case ItemInstance.ItemInstanceModuleType.RangedWeapon:
                    RangedWeaponItemInstanceModule rangedWeapon;
                    item.GetOrAddModule(out rangedWeapon); return rangedWeapon;
                case ItemInstance.ItemInstanceModuleType.StructureElement:
                    StructureElementItemInstanceModule structureElement;
                    item.GetOrAddModule(out structureElement); return structureElement;
                case ItemInstance.ItemInstanceModuleType.VisualVariant:
                    VisualVariantItemInstanceModule visualVariant;
                    item.GetOrAddModule(out visualVariant); return visualVariant;
                case ItemInstance.ItemInstanceModuleType.VolumeContainer:
                    VolumeContainerItemInstanceModule volumeContainer;
                    item.GetOrAddModule(out volumeContainer); return volumeContainer;
                case ItemInstance.ItemInstanceModuleType.ItemPlating:
                    ItemPlatingItemInstanceModule itemPlating;
                    item.GetOrAddModule(out itemPlating); return itemPlating;
                case ItemInstance.ItemInstanceModuleType.ArrowUpgrade:
                    ArrowUpgradeItemInstanceModule arrowUpgrade;
                    item.GetOrAddModule(out arrowUpgrade); return arrowUpgrade;
                default:
                    throw new InvalidOperationException(
                        "The snapshot contains an unsupported native module family.");
            }
        }

        private static void RequireNoEquipmentReference(
            Il2CppReferenceArray<ItemInstance> slots, ItemInstance item)
        {
            // Null slots are allowed, because RequireNotSame accepts null; only a slot holding
            // this exact instance fails.
            Require(slots != null && !slots.WasCollected && slots.Length <= 256,
                "Native equipment custody is unavailable or exceeds the transfer bound.");
            foreach (ItemInstance slot in slots)
            {
                RequireNotSame(slot, item, "The selected instance also has equipped or next-slot custody.");
            }
        }

        /// <summary>
        /// budget is shared by the caller across all ingredient and result groups and decremented
        /// by each row list's size, so the combined total stays within the bound. Example: with
        /// lists of 3000 and 1500 rows, the second fails because only 1096 remain.
        /// </summary>
        private static void RequireNoMatReference<T>(Il2CppSystem.Collections.Generic.List<T> rows,
            ItemInstance item, int groupItemId, bool resultRows, ref int budget)
            where T : LayoutItem
        {
            Require(rows != null && !rows.WasCollected && rows.Count <= budget,
                "Native mat rows are unavailable or exceed the transfer bound.");
            budget -= rows.Count;
            foreach (T row in rows)
            {
                Require(Live(row), "A native mat row is unavailable.");
                bool active = row.gameObject.activeSelf;
                // Inactive result rows are skipped entirely, while inactive ingredient rows are
                // still compared against the instance.
                if (resultRows && !active) continue;
                ItemInstance mat = row.ItemInstance;
                // Only a visible row in a group of this item type must have an instance; rows of
                // other types may be empty.
                Require(!active || groupItemId != item._itemID || mat != null,
                    "A visible native mat row of this item type has lost its instance.");
                RequireNotSame(mat, item, "The selected instance also has crafting-mat custody.");
            }
        }

        private static void RequireNotSame(
            ItemInstance other, ItemInstance item, string detail)
        {
            // Since && binds tighter than ||, this passes for null, or for an uncollected wrapper
            // whose native pointer differs from the item's.
            Require(other == null || !other.WasCollected && other.Pointer != item.Pointer, detail);
        }

        /// <summary>
        /// Recaptures the item's current modules and requires them to equal the expected snapshot;
        /// a failed capture throws its own detail.
        /// </summary>
        private static void RequireSnapshot(ItemInstance item, ItemModuleSnapshot expected)
        {
            ItemModuleSnapshot actual;
            string detail;
            Require(ItemModuleSnapshot.TryCapture(item, out actual, out detail), detail);
            Require(expected.SameState(actual),
                "The complete native module snapshot changed or could not be restored exactly.");
        }

        private static bool Live(UnityEngine.Object value) { return Crafting.CraftExecutionLive(value); }

        private static void Require(bool condition, string detail)
        {
            // The only failure path in this class; the Try methods catch the exception and return
            // its message as detail.
            if (!condition) throw new InvalidOperationException(detail);
        }

        /// <summary>
        /// One prepared deposit or withdraw that can run at most once. _consumed is swapped with
        /// Interlocked.Exchange so only the first TryExecute call proceeds, even under concurrent
        /// calls. _attempted becomes true just before the native inventory call and is volatile so
        /// later callers read the latest value.
        /// </summary>
        internal sealed class NativeTransfer
        {
            private readonly NativeContext _context;
            private readonly StoredItems _stored;
            private readonly ModuleIdentity _identity;
            private readonly bool _deposit;
            private int _consumed;
            private volatile bool _attempted;

            internal NativeTransfer(NativeContext context, StoredItems stored,
                ModuleIdentity identity, ItemModuleSnapshot snapshot, bool deposit)
            {
                _context = context;
                _stored = stored;
                _identity = identity;
                Snapshot = snapshot;
                _deposit = deposit;
            }

            internal ItemModuleSnapshot Snapshot { get; }
            internal ItemInstance Item { get { return _identity.Item; } }

            internal bool TryExecute(out bool attempted, out string detail)
            {
                // Read before the consumption check, so a repeated call reports whether the
                // earlier call had reached the native inventory call.
                attempted = _attempted;
                if (Interlocked.Exchange(ref _consumed, 1) != 0)
                {
                    detail = "This prepared native transfer was already consumed. Do not retry or compensate it.";
                    return false;
                }
                bool entered = false;
                try
                {
                    Crafting.EnterModuleStorageNativeCall();
                    entered = true;
                    _context.RequireCurrent();
                    _identity.RequireCurrent();
                    _context.RequireUnambiguous(Item);
                    _stored.RequireSame(_context.ReadStorage());
                    // A deposit expects the instance to be in storage before removal; a withdraw
                    // expects it to be absent before adding.
                    Require(_stored.Contains(Item.Pointer) == _deposit,
                        "The prepared instance has unexpected native storage custody.");
                    if (!_deposit)
                    {
                        Require(Item.ItemObject is null && _context.Inventory.HasRoomFor(Snapshot.ItemId, 1),
                            "The detached instance acquired presentation custody or native capacity changed.");
                    }
                    // Checks the snapshot again immediately before the call, so the module state
                    // moved is the state that was prepared.
                    RequireSnapshot(Item, Snapshot);
                    _identity.RequireCurrent();
                    _context.RequireUnambiguous(Item);
                    _stored.RequireSame(_context.ReadStorage());
                    _context.RequireCurrent();

                    // From here on the inventory may already have changed, so any failure is
                    // reported as uncertain rather than as a transfer that never ran.
                    _attempted = attempted = true;
                    bool returned = _deposit
                        ? _context.Inventory.RemoveItem(
                            Snapshot.ItemId, 1, false, false, true, Item, false)
                        : _context.Inventory.AddItem(
                            Snapshot.ItemId, 1, true, false, Item);
                    _context.RequireCurrent();
                    _identity.RequireCurrent();
                    _context.RequireUnambiguous(Item);
                    StoredItems after = _context.ReadStorage();
                    // Delta is -1 for a deposit and +1 for a withdraw; RequireDelta also requires
                    // every other stored instance to keep its order.
                    _stored.RequireDelta(
                        after, Item.Pointer, _deposit ? -1 : 1);
                    RequireSnapshot(Item, Snapshot);
                    _identity.RequireCurrent();
                    _context.RequireUnambiguous(Item);
                    after.RequireSame(_context.ReadStorage());
                    _context.RequireCurrent();
                    // The native return value is judged only after all post-call checks, so
                    // storage and snapshot are verified even when the call reports failure.
                    Require(returned, "The original native inventory call returned false.");
                    detail = _deposit
                        ? "The exact native instance was removed once; count, remaining identities " +
                          "and transferred module snapshot were preserved."
                        : "The reconstructed native instance was added once; exact stored identity, " +
                          "count and module snapshot were confirmed.";
                    return true;
                }
                catch (Exception e)
                {
                    attempted = _attempted;
                    // The message prefix depends on whether the native call was reached: uncertain
                    // after it, plainly not invoked before it.
                    detail = (attempted ? "UNCERTAIN native transfer; do not retry, refund " +
                        "or grant a replacement. " : "No native inventory transfer was invoked. ") + e.Message;
                    return false;
                }
                finally
                {
                    if (entered) Crafting.ExitModuleStorageNativeCall();
                }
            }
        }

        /// <summary>
        /// Captures the native objects, pointers and counters around one item type when
        /// constructed; RequireCurrent compares the live state with those captured values before
        /// and after each step.
        /// </summary>
        internal sealed class NativeContext
        {
            internal readonly PlayerInventory Inventory;
            private readonly LocalPlayer _player;
            private readonly CraftingSystem _crafting;
            private readonly ItemInstanceManager _manager;
            private readonly ItemDatabase _database;
            private readonly ItemData _data;
            private readonly IHeldOnlyItemController _heldController;
            /// <summary>
            /// The save counters come from SaveLifecycle; a different value later means a load or
            /// save began after construction.
            /// </summary>
            private readonly int _itemId, _loadCount, _saveCount;
            private readonly int _sceneEvents;
            private readonly int _sceneHandle;
            private readonly bool _networked;
            /// <summary>
            /// Stored as raw pointers so later checks compare native identity instead of managed
            /// wrappers; _entity and _socket are zero when absent.
            /// </summary>
            private readonly IntPtr _entity, _socket, _map, _cache;
            private readonly PlayerInventory.PlayerViews _view;

            internal NativeContext(int itemId)
            {
                // Thread and build are checked first, before any native field is read.
                Require(Crafting.OnCraftExecutionThread && GameBuild.IsRecognized,
                    "Native transfers require the initialized Unity thread and recognized game build.");
                _itemId = itemId;
                _player = LocalPlayer._instance;
                Inventory = LocalPlayer.Inventory;
                _crafting = CraftingSystem._Instance_k__BackingField;
                Require(Live(_player) && Live(Inventory) && Live(_crafting),
                    "A live local player, inventory and crafting system are required.");
                _manager = Inventory._itemInstanceManager;
                _heldController = Inventory._HeldOnlyItemController_k__BackingField;
                _database = ItemDatabaseManager._instance;
                Il2CppSystem.Collections.Generic.Dictionary<int, ItemData> cache =
                    ItemDatabaseManager._itemsCache;
                // Requires a positive item id whose cached definition is live, has that same id
                // and is unique per instance; counted item types are rejected.
                Require(Live(_manager) && _manager._itemsMap != null && !_manager._itemsMap.WasCollected &&
                    Live(_database) && cache != null && !cache.WasCollected && itemId > 0 &&
                    cache.TryGetValue(itemId, out _data) && Live(_data) &&
                    _data.Id == itemId && _data._eachInstanceIsUnique,
                    "Native module transfers require an existing unique item definition and live storage; " +
                    "counted native reentry is unsupported.");
                _map = _manager._itemsMap.Pointer;
                _cache = cache.Pointer;
                _loadCount = SaveLifecycle.State.BeforeLoadCount;
                _saveCount = SaveLifecycle.State.BeforeSaveCount;
                GameState state = GameRuntime.State;
                _sceneEvents = state.SceneEventCount;
                Scene scene = SceneManager.GetSceneByName(state.SceneName);
                Require(scene.IsValid() && scene.isLoaded, "A loaded game scene is required.");
                _sceneHandle = scene.handle;
                _networked = BoltNetwork.isRunning;
                // The entity pointer is recorded only in a networked session; offline it stays
                // zero.
                _entity = _networked ? LocalPlayer.Entity?.Pointer ?? IntPtr.Zero : IntPtr.Zero;
                UdpKit.UdpSocket socket = BoltCore._udpSocket;
                _socket = socket != null ? socket.Pointer : IntPtr.Zero;
                _view = Inventory._currentView;
                // Runs the full state check once at construction too, so a context is never
                // created while the player is busy or in the wrong view.
                RequireCurrent();
            }

            internal void RequireCurrent()
            {
                // Every comparison below uses values captured by the constructor, so any change
                // since then makes a later step throw.
                Require(Crafting.OnCraftExecutionThread, "Native transfers require the initialized Unity thread.");
                Require(GameRuntime.IsGameScene && !GameRuntime.Environment.IsDedicatedServer &&
                    LocalPlayer.IsInWorld && SaveLifecycle.State.BeforeLoadCount == _loadCount &&
                    SaveLifecycle.State.BeforeSaveCount == _saveCount &&
                    GameRuntime.State.SceneEventCount == _sceneEvents &&
                    Crafting.CraftExecutionContextCurrent(_player, Inventory, _crafting,
                        _loadCount, _networked, _entity),
                    "The local player, world, save boundary or native ownership changed.");
                Scene scene = SceneManager.GetSceneByName(GameRuntime.State.SceneName);
                UdpKit.UdpSocket socket = BoltCore._udpSocket;
                // The socket pointer must match the captured one. A networked session needs a
                // socket that is not shut down; an offline session needs no socket or one that is
                // shut down.
                Require(scene.IsValid() && scene.isLoaded && scene.handle == _sceneHandle
                    && (socket != null ? socket.Pointer : IntPtr.Zero) == _socket
                    && (socket == null || !socket.WasCollected)
                    && (_networked
                        ? socket != null && socket.State != UdpKit.UdpSocketState.Shutdown
                        : socket == null || socket.State == UdpKit.UdpSocketState.Shutdown),
                    "The loaded scene or Bolt session changed or is transitioning.");
                // The view must equal the captured one and be WORLD or INVENTORY; the hands must
                // be idle, with no action in progress and creative mode off.
                Require(Inventory._currentView == _view &&
                    (_view == PlayerInventory.PlayerViews.WORLD ||
                    _view == PlayerInventory.PlayerViews.INVENTORY) &&
                    Inventory._currentEquipState == PlayerInventory.HandEquipState.Idle &&
                    !LocalPlayer.IsInMidAction && !_crafting._inCreativeMode,
                    "Native transfers require an idle local player in world or inventory view " +
                    "outside creative mode.");
                IHeldOnlyItemController current = _heldController;
                IHeldOnlyItemController later = Inventory._HeldOnlyItemController_k__BackingField;
                // Compares pointers, treating a missing controller as zero, so one appearing or
                // being replaced fails.
                Require((current != null ? current.Pointer : IntPtr.Zero) ==
                    (later != null ? later.Pointer : IntPtr.Zero) &&
                    (_heldController == null || !_heldController.WasCollected),
                    "The native held-only controller changed.");
                CraftingAnimationEventsProxy proxy = _crafting._craftingAnimationEventsProxy;
                // Passes when the animation proxy is not live or has no current recipe.
                Require(!Live(proxy) || proxy.CurrentRecipe == null,
                    "A native craft animation is pending.");
                Il2CppSystem.Collections.Generic.Dictionary<int, ItemData> cache =
                    ItemDatabaseManager._itemsCache;
                ItemData data = null;
                // The manager, item map, database, item cache and definition must all be the same
                // native objects captured at construction.
                Require(Live(_manager) &&
                    Inventory._itemInstanceManager?.Pointer == _manager.Pointer && _manager._itemsMap != null &&
                    !_manager._itemsMap.WasCollected && _manager._itemsMap.Pointer == _map &&
                    Live(_database) &&
                    ItemDatabaseManager._instance?.Pointer == _database.Pointer && cache != null &&
                    !cache.WasCollected && cache.Pointer == _cache &&
                    cache.TryGetValue(_itemId, out data) && Live(data) &&
                    data.Pointer == _data.Pointer && data.Id == _itemId &&
                    data._eachInstanceIsUnique,
                    "The native manager, item map or unique item definition changed.");
            }

            internal void RequireItem(ItemInstance item)
            {
                // Checks identity through the definition's native pointer as well as the item id.
                Require(item != null && !item.WasCollected && item._itemID == _itemId &&
                    Live(item.Data) && item.Data.Pointer == _data.Pointer,
                    "The exact item's native identity or definition changed.");
            }

            /// <summary>
            /// Copies this type's UniqueInstances into a managed array, validating each entry and
            /// rejecting duplicate pointers. The row's Count must equal the list's Count.
            /// </summary>
            internal StoredItems ReadStorage()
            {
                RequireCurrent();
                Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager.Items> map =
                    _manager._itemsMap;
                Require(map.Count <= MaximumStorageEntries,
                    "The native item map exceeds the transfer inspection bound.");
                ItemInstanceManager.Items row;
                if (!map.TryGetValue(_itemId, out row))
                {
                    // No row yet means an empty result with zero row and list pointers, so
                    // RequireSame fails if a row appears later.
                    return new StoredItems(null, null, Array.Empty<ItemInstance>());
                }
                Require(row != null && !row.WasCollected && row.Count >= 0 &&
                    row.Count <= MaximumStorageEntries && row.UniqueInstances != null &&
                    !row.UniqueInstances.WasCollected && row.UniqueInstances.Count == row.Count,
                    "Stored unique-instance count and custody are inconsistent or exceed the transfer bound.");
                Il2CppSystem.Collections.Generic.List<ItemInstance> list = row.UniqueInstances;
                var items = new ItemInstance[row.Count];
                var seen = new HashSet<IntPtr>();
                for (int i = 0; i < items.Length; i++)
                {
                    ItemInstance stored = list[i];
                    RequireItem(stored);
                    Require(seen.Add(stored.Pointer), "Native storage contains a duplicate item identity.");
                    items[i] = stored;
                }
                return new StoredItems(row, list, items);
            }

            /// <summary>
            /// Walks every other native holder the instance could be in: equipment and
            /// next-equipment slots, the held-only controller, projectiles, crafting mats and the
            /// storage rows of other item types. Its own row is not inspected here; callers check
            /// it with Contains.
            /// </summary>
            internal void RequireUnambiguous(ItemInstance item)
            {
                RequireCurrent();
                RequireItem(item);
                RequireNoEquipmentReference(Inventory._equipmentSlots, item);
                RequireNoEquipmentReference(Inventory._equipmentSlotsNext, item);

                if (_heldController != null)
                {
                    // Compares native class pointers, so only the exact HeldOnlyItemController
                    // class is accepted and any other implementation fails.
                    Require(IL2CPP.il2cpp_object_get_class(_heldController.Pointer) ==
                        Il2CppClassPointerStore<HeldOnlyItemController>.NativeClassPtr,
                        "An unsupported held-only controller prevents exact native custody inspection.");
                    HeldOnlyItemController held = _heldController.Cast<HeldOnlyItemController>();
                    Il2CppReferenceArray<HeldOnlyItemController.ControllerItemData> entries =
                        held._heldOnlyItems;
                    // The held item type and every catalog entry must differ from this item type,
                    // so held-only items are never moved through the inventory.
                    Require(Live(held) &&
                        held._player?.Pointer == Inventory.Pointer && entries != null &&
                        !entries.WasCollected && entries.Length <= MaximumStorageEntries &&
                        held._heldItemId != _itemId,
                        "Held-only custody is unavailable or owns the selected item type.");
                    RequireNotSame(held._heldItemInstance, item,
                        "The selected instance also has held-only custody.");
                    foreach (HeldOnlyItemController.ControllerItemData entry in entries)
                    {
                        Require(entry != null && !entry.WasCollected && entry._itemId != _itemId,
                            "The held-only catalog owns this item type; native inventory transfer is unsupported.");
                    }
                }

                var projectiles = Inventory._projectileItemInstances;
                Require(projectiles != null && !projectiles.WasCollected &&
                    projectiles.Count <= MaximumStorageEntries,
                    "Native projectile custody is unavailable or exceeds the transfer bound.");
                foreach (var custody in projectiles)
                {
                    // Only the dictionary values, the projectile instances, are compared with the
                    // item.
                    RequireNotSame(custody.Value, item, "The selected instance also has projectile custody.");
                }

                Il2CppSystem.Collections.Generic.List<IngredientLayoutItemGroup> ingredients =
                    _crafting._ingredientLayoutItemGroups;
                Il2CppSystem.Collections.Generic.List<CraftingResultLayoutItemGroup> results =
                    _crafting._craftingResultLayoutItemGroups;
                Require(ingredients != null && !ingredients.WasCollected &&
                    ingredients.Count <= 256 && results != null && !results.WasCollected &&
                    results.Count <= 256,
                    "Native crafting custody is unavailable or exceeds the transfer bound.");
                // One budget covers all ingredient and result groups combined.
                int matBudget = MaximumStorageEntries;
                foreach (IngredientLayoutItemGroup group in ingredients)
                {
                    Require(Live(group), "A native ingredient group is unavailable.");
                    RequireNoMatReference(group._layoutItems, item,
                        group._itemId, false, ref matBudget);
                }
                foreach (CraftingResultLayoutItemGroup group in results)
                {
                    Require(Live(group), "A native result group is unavailable.");
                    RequireNoMatReference(group._layoutItems, item,
                        group._itemId, true, ref matBudget);
                }

                var rows = _manager._itemsMap;
                Require(rows.Count <= MaximumStorageEntries,
                    "Native storage exceeds the transfer bound.");
                // Totals the instances of all other rows against the bound, in the same way as
                // matBudget.
                int entryBudget = MaximumStorageEntries;
                foreach (var row in rows)
                {
                    // Its own row is skipped because the item is expected to be stored there.
                    if (row.Key == _itemId) continue;
                    ItemInstanceManager.Items values = row.Value;
                    Require(values != null && !values.WasCollected && values.UniqueInstances != null &&
                        !values.UniqueInstances.WasCollected && values.UniqueInstances.Count <= entryBudget,
                        "Another native storage row is unavailable or exceeds the transfer bound.");
                    entryBudget -= values.UniqueInstances.Count;
                    foreach (ItemInstance stored in values.UniqueInstances)
                    {
                        RequireNotSame(stored, item, "Another native stored row also references this instance.");
                    }
                }
                // Repeated after the walk to confirm that nothing changed while it ran.
                RequireCurrent();
            }
        }

        /// <summary>
        /// Managed copy of one item type's storage row taken by ReadStorage, holding the row and
        /// list wrappers and the instances in native order.
        /// </summary>
        internal sealed class StoredItems
        {
            public StoredItems(ItemInstanceManager.Items row,
                Il2CppSystem.Collections.Generic.List<ItemInstance> list, ItemInstance[] items)
            {
                Row = row;
                List = list;
                Items = items;
            }

            private ItemInstanceManager.Items Row { get; set; }
            private Il2CppSystem.Collections.Generic.List<ItemInstance> List { get; set; }
            private ItemInstance[] Items { get; set; }
            internal int Count { get { return Items.Length; } }

            internal bool Contains(IntPtr pointer)
            {
                foreach (ItemInstance item in Items)
                    if (item.Pointer == pointer) return true;
                return false;
            }

            // Native wrappers are rebuilt; identity, not managed equality,
            // is the only meaningful native inventory custody check.
            internal void RequireSame(StoredItems other)
            {
                // Row and list pointers are compared as zero when absent, then each index is
                // compared, so the same instances in a different order also fail.
                Require((Row != null ? Row.Pointer : IntPtr.Zero) ==
                    (other.Row != null ? other.Row.Pointer : IntPtr.Zero) &&
                    (List != null ? List.Pointer : IntPtr.Zero) ==
                    (other.List != null ? other.List.Pointer : IntPtr.Zero) &&
                    Count == other.Count, "Native storage row, instance list or count changed.");
                for (int i = 0; i < Count; i++)
                {
                    Require(!Items[i].WasCollected && Items[i].Pointer == other.Items[i].Pointer,
                        "Native stored instance identity or ordering changed.");
                }
            }

            /// <summary>
            /// Worked example: before [A,B,C], deposit B with delta -1 needs the after read [A,C];
            /// the loop skips B and matches A and C in order, ending with q at 2. Withdraw X from
            /// [A,B] with delta +1 needs [A,B,X]; A and B match, q is 2, and the final check finds
            /// X at index 2.
            /// </summary>
            internal void RequireDelta(StoredItems other, IntPtr target, int delta)
            {
                Require(other.Count == Count + delta &&
                    Contains(target) == (delta < 0) &&
                    other.Contains(target) == (delta > 0),
                    "The native transfer did not preserve exact count and instance custody.");
                // When the row already existed the native call must keep both the row and its
                // list; when it did not, a new row is allowed.
                if (Row != null)
                {
                    Require(other.Row?.Pointer == Row.Pointer &&
                        other.List?.Pointer == List.Pointer,
                        "The native transfer replaced its existing storage row or instance list.");
                }

                int q = 0;
                foreach (ItemInstance item in Items)
                {
                    if (delta < 0 && item.Pointer == target) continue;
                    Require(!item.WasCollected && q < other.Count &&
                        item.Pointer == other.Items[q++].Pointer,
                        "The native transfer changed another stored instance or its order.");
                }
                if (delta > 0)
                {
                    Require(q == other.Count - 1 && other.Items[q].Pointer == target,
                        "Native storage did not append the exact reconstructed instance.");
                }
            }
        }

        /// <summary>
        /// Pins an item's module list and each module's native pointer, and requires one to ten
        /// modules. RequireCurrent fails if the list, any module or the authored-module validation
        /// has changed since construction.
        /// </summary>
        internal sealed class ModuleIdentity
        {
            internal readonly ItemInstance Item;
            private readonly NativeContext _context;
            private readonly Il2CppSystem.Collections.Generic.List<ItemInstanceModule> _list;
            private readonly ItemInstanceModule[] _modules;

            internal ModuleIdentity(ItemInstance item, NativeContext context)
            {
                Item = item; _context = context;
                context.RequireItem(item);
                _list = item._modules;
                Require(_list != null && !_list.WasCollected && _list.Count >= 1 &&
                    _list.Count <= 10,
                    "The instance must contain one to ten supported native modules.");
                _modules = new ItemInstanceModule[_list.Count];
                for (int i = 0; i < _modules.Length; i++) _modules[i] = _list[i];
                RequireCurrent();
            }

            internal void RequireCurrent()
            {
                _context.RequireItem(Item);
                Require(!_list.WasCollected &&
                    (Item._modules != null ? Item._modules.Pointer : IntPtr.Zero) ==
                    _list.Pointer &&
                    _list.Count == _modules.Length,
                    "The exact module list changed.");
                for (int i = 0; i < _modules.Length; i++)
                {
                    Require(_modules[i] != null && !_modules[i].WasCollected &&
                        (_list[i] != null ? _list[i].Pointer : IntPtr.Zero) ==
                        _modules[i].Pointer,
                        "A native module identity changed.");
                }
                string detail;
                // The authored-module validation is rerun on each check, so a module can pass the
                // pointer checks and still fail here.
                Require(ItemRegistration.ValidateAuthoredModuleInstance(Item, false, out detail), detail);
            }
        }
    }
}
