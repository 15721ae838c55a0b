/*
 * Runs one client-side hand-equipment action through a fixed stage machine: equipping a stored
 * item, stowing a held item, or dropping a stored item. TryCapture snapshots native inventory
 * custody, TryAdmit checks the item's shape, TryReserve claims the inventory in a shared
 * per-inventory table, and TryApply makes the single native call. During that call, the
 * TryPermit/Observe/EquipSequence methods receive the native receiver, the call's arguments and a
 * nesting depth; each is accepted only once, in a fixed order, and each sets a private progress
 * flag. Readback, ConfirmWorldReceipt and TryApplyAuthoritativeResult later compare a fresh
 * Custody snapshot with the one taken at construction, and TryReleaseAfterPublication then drops
 * the listeners and the reservation. Any disagreement after dispatch moves the instance to
 * Unconfirmed through Fail, and all work is tied to the constructing thread and the save-load
 * count seen at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dortelio.Loader;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Player;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Events;

namespace Dortelio.Sons
{
    // One instance owns one exact native action and every callback/coroutine
    // boundary reached while that action is within its admitted depth. It never
    // retries or rolls native custody back.
    internal sealed class EquipmentTransfer
    {
        /// <summary>
        /// EquipStored moves a uniquely stored item into its hand slot, StowHeld moves the held
        /// instance back into storage, and DropStored debits one stored unit and spawns a pickup.
        /// The frame-based TryReserve and TryApplyAuthoritativeResult accept only the first two.
        /// </summary>
        internal enum Operation { EquipStored, StowHeld, DropStored }

        /// <summary>
        /// The forward order is Captured, Admitted, Reserved, Applying, then AwaitingNative for
        /// equip/stow or AwaitingWorld for drop, then ReadBack and Published. Cancelled can be
        /// reached only from the three pre-dispatch stages. Unconfirmed is set by Fail from any
        /// stage, and it is terminal because ContextCurrent refuses it.
        /// </summary>
        internal enum Stage
        {
            Captured,
            Admitted,
            Reserved,
            /// <summary>
            /// Held only while TryApply's native call runs. WithinWrite requires this stage, so
            /// synchronous permits are refused at any other time.
            /// </summary>
            Applying,
            /// <summary>
            /// Equip and stow after their native call returned. Equip's coroutine may still be
            /// stepping, which Readback waits out.
            /// </summary>
            AwaitingNative,
            /// <summary>
            /// Drop only. Readback cannot leave this stage until ConfirmWorldReceipt supplies the
            /// pickup's network id.
            /// </summary>
            AwaitingWorld,
            ReadBack,
            Published,
            Cancelled,
            /// <summary>
            /// Terminal. Neither listeners nor the Reservations entry are released by entering it.
            /// </summary>
            Unconfirmed
        }

        /// <summary>
        /// Used as a bit mask against ItemData._type in ProfileCurrent. An item whose type lacks
        /// the bit is never admitted.
        /// </summary>
        private const int HeldItemTypeFlag = 16;

        /// <summary>
        /// A nonzero key from the caller, since TryCapture rejects zero. The frame-based TryReserve
        /// requires the command to carry the same value.
        /// </summary>
        internal ulong Key { get; }
        /// <summary>
        /// Zero until TryReserve succeeds, and reset to zero if it refuses. ConfirmWorldReceipt and
        /// TryReleaseAfterPublication require callers to quote this exact value.
        /// </summary>
        internal ulong Transaction { get; private set; }
        internal int ItemId => _itemId;
        internal EquipmentSlot Slot => _slot;
        internal Operation Kind { get; private set; }
        internal Stage State { get; private set; } = Stage.Captured;
        internal string Detail { get; private set; } = "Exact native custody captured; not authorized.";
        internal GameObject DropOutput => _dropOutput;

        /// <summary>
        /// Both are fixed by field initializers at construction. OnThread compares the current
        /// thread with _thread, and ContextCurrent compares the current load count with _load, so
        /// the transfer stops advancing once the save-load counter moves.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
        private readonly PlayerBridge _bridge;
        private readonly PlayerInventory _inventory;
        private readonly ItemInstanceManager _manager;
        private readonly InventoryProps _props;
        private readonly ItemInstance _item;
        private readonly ItemData _data;
        private readonly int _itemId;
        private readonly EquipmentSlot _slot;
        /// <summary>
        /// Native addresses captured at construction. ContextCurrent requires the item's prefabs,
        /// the player root object and the Bolt entity to still have these exact addresses.
        /// </summary>
        private readonly IntPtr _heldPrefab, _pickupPrefab, _root, _entity;
        /// <summary>
        /// The expected serialized module JSON passed to TryCapture. ModulesCurrent compares a
        /// fresh serialization with it, so a capture fails if the caller's baseline already
        /// disagrees with the item.
        /// </summary>
        private readonly string _modules;
        private readonly IntPtr _moduleList;
        /// <summary>
        /// Per-module native pointers in list order. They are compared element by element, so a
        /// replaced or reordered module fails even when its JSON is equal.
        /// </summary>
        private readonly IntPtr[] _moduleIdentities;
        /// <summary>
        /// The only custody baseline. Every later Matches call is relative to it, so it must be the
        /// state from before any native write; it is taken in the constructor.
        /// </summary>
        private readonly Custody _before;
        private readonly ulong _networkId;
        /// <summary>
        /// A default-constructed Il2Cpp nullable is passed as the slot argument to both
        /// GetPropDefinitionForItem and TryEquip. PropCurrent's repeated lookup therefore uses the
        /// same argument object as the lookup done at admission.
        /// </summary>
        private readonly Il2CppSystem.Nullable<EquipmentSlot> _defaultSlot = new();
        /// <summary>
        /// Resolved once in TryAdmit for equip. PropCurrent and TryEnterEquipSequence later demand
        /// this same definition and locator.
        /// </summary>
        private InventoryProps.PropDefinition _prop;
        private Transform _locator;
        /// <summary>
        /// Caller-supplied predicate that ContextCurrent(true) invokes before every reserved check.
        /// It is cleared again when reservation, release or cancellation ends.
        /// </summary>
        private Func<bool> _reservationCurrent;
        /// <summary>
        /// _checking blocks ContextCurrent from re-entering itself through the predicate. _applying
        /// is true only inside TryApply's native dispatch, and it gates every synchronous permit
        /// through WithinWrite.
        /// </summary>
        private bool _checking, _applying;
        private GameObject _dropOutput;
        private ulong _worldNetworkId;
        /// <summary>
        /// One-shot progress flags set by the permit and observe methods. Each method refuses if
        /// its own flag is already set and requires its predecessors' flags, so each native
        /// boundary is passed at most once and only in order.
        /// </summary>
        private bool _equipEntered, _removeEntered, _managerRemoved, _removeObserved, _zeroRemoved, _debitConfirmed;
        private bool _unequipEntered, _addEntered, _managerAdded, _dropEntered;
        private bool _managerAddObserved, _creditConfirmed, _unequipConfirmed;
        /// <summary>
        /// _sequence pins the first equip coroutine admitted. _sequenceExecuting is true between
        /// TryEnterEquipSequence and ExitEquipSequence, and during that time Readback, release and
        /// detachment refuse. _sequenceFinished records that a step ended with MoveNext false.
        /// </summary>
        private PlayerInventory._EquipSequence_d__190 _sequence;
        private bool _sequenceExecuting, _sequenceFinished;
        /// <summary>
        /// Held object reported by ObserveHeldInitialized. Readback requires it to be the item's
        /// current ItemObject before equip can reach ReadBack.
        /// </summary>
        private GameObject _initializedObject;
        private readonly NativeState _nativeState;
        /// <summary>
        /// Listeners are created in RetainCallbacks. The Attempted flags are set before
        /// AddListener, so ReleaseCallbacks still tries to remove a listener whose add threw.
        /// </summary>
        private UnityAction<ItemInstance, int> _equippedListener, _unequippedListener;
        private bool _equippedListenerAttempted, _unequippedListenerAttempted;
        private bool _equipNotified, _unequipNotified;
        /// <summary>
        /// Set only by the frame-based TryReserve. TryApplyAuthoritativeResult refuses while it is
        /// null, so a drop or a reservation made without a command cannot settle through that path.
        /// </summary>
        private PlayerInventoryFrame? _command;

        /// <summary>
        /// Static table keyed by the native PlayerInventory pointer and shared by every instance.
        /// An entry whose _load differs from the reserving instance's load is treated as absent,
        /// and TryReserve overwrites it.
        /// </summary>
        private static readonly Dictionary<IntPtr, EquipmentTransfer> Reservations = new();

        /// <summary>
        /// Pointer-level snapshot of inventory custody. It holds every storage bucket with its
        /// instance list, the six equipment, next and previous slot arrays with their held IDs, and
        /// the id-to-GameObject map. Comparisons use native pointers, so a rebuilt collection with
        /// equal contents still counts as a change.
        /// </summary>
        internal sealed class Custody
        {
            /// <summary>
            /// Count is the bucket's total amount and Instances is its unique-instance list. Count
            /// may exceed Instances.Length, which is how counted storage is told apart from unique
            /// storage.
            /// </summary>
            private sealed record Bucket(
                IntPtr Pointer, IntPtr List, int Count, int Maximum, IntPtr[] Instances);

            private readonly Dictionary<int, Bucket> Storage = new();
            internal readonly Dictionary<int, IntPtr> Objects = new();
            /// <summary>
            /// Six entries each, matching the six-slot layout that Capture requires of every native
            /// array.
            /// </summary>
            internal readonly IntPtr[] Slots = new IntPtr[6];
            internal readonly IntPtr[] Next = new IntPtr[6];
            internal readonly IntPtr[] Previous = new IntPtr[6];
            private readonly int[] _slotIds = new int[6];
            /// <summary>
            /// Pointers of the native collections themselves. Matches and CountedMatches reject any
            /// later snapshot in which one of these collections was replaced.
            /// </summary>
            private IntPtr _map, _slots, _next, _previous, _ids, _objects;

            /// <summary>
            /// Throws InvalidOperationException through Require instead of returning a partial
            /// snapshot. This happens when an array is not six long, an 8192 bound is exceeded, a
            /// bucket is malformed, or an instance appears in two places. Callers reach it inside
            /// try blocks, where a throw becomes a rejection or a Fail.
            /// </summary>
            internal static Custody Capture(PlayerInventory inventory)
            {
                ItemInstanceManager manager = inventory._itemInstanceManager;
                var slots = inventory._equipmentSlots;
                var next = inventory._equipmentSlotsNext;
                var previous = inventory._equipmentSlotsPrevious;
                var ids = inventory._equipmentSlotsIds;
                var objects = inventory._InventoryProps_k__BackingField._gameObjectInstances;
                Require(Live(manager) && Alive(manager._itemsMap)
                    && Alive(slots) && Alive(next) && Alive(previous)
                    && Alive(ids) && Alive(objects) && slots.Length == 6
                    && next.Length == 6 && previous.Length == 6 && ids.Length == 6,
                    "Native inventory layout is unavailable.");
                var captured = new Custody
                {
                    _map = manager._itemsMap.Pointer,
                    _slots = slots.Pointer,
                    _next = next.Pointer,
                    _previous = previous.Pointer,
                    _ids = ids.Pointer,
                    _objects = objects.Pointer
                };
                // Bounds both maps before iterating them. The instance total is bounded separately
                // inside the loop, because buckets can hold many instances each.
                Require(manager._itemsMap.Count <= 8192 && objects.Count <= 8192,
                    "Native inventory exceeds the capture bound.");
                int instanceCount = 0;
                var instanceIdentities = new HashSet<IntPtr>();
                // Every stored instance pointer is added to instanceIdentities exactly once, and a
                // repeated Add throws. One instance therefore can't sit in two buckets, or twice
                // in one bucket.
                foreach (int id in manager._itemsMap.Keys)
                {
                    var items = manager._itemsMap[id];
                    Require(id > 0 && Alive(items) && Alive(items.UniqueInstances)
                        && items.Count >= 0 && items.UniqueInstances.Count <= items.Count,
                        "Invalid native storage bucket.");
                    instanceCount = checked(instanceCount + items.UniqueInstances.Count);
                    Require(instanceCount <= 8192, "Native instance capture exceeds its bound.");
                    var instances = new IntPtr[items.UniqueInstances.Count];
                    for (int i = 0; i < instances.Length; i++)
                    {
                        ItemInstance item = items.UniqueInstances[i];
                        Require(Alive(item) && item._itemID == id
                            && instanceIdentities.Add(item.Pointer),
                            "Ambiguous stored instance custody.");
                        instances[i] = item.Pointer;
                    }
                    captured.Storage.Add(id, new(
                        items.Pointer, items.UniqueInstances.Pointer, items.Count,
                        items.MaxCount, instances));
                }
                // Only the Slots entries join instanceIdentities. Next and Previous are recorded
                // without that check, so they may name an instance that is also stored or held.
                for (int i = 0; i < slots.Length; i++)
                {
                    captured.Slots[i] = Pointer(slots[i]);
                    captured.Next[i] = Pointer(next[i]);
                    captured.Previous[i] = Pointer(previous[i]);
                    captured._slotIds[i] = ids[i];
                    // An empty slot must carry ID 0, and an occupied slot must carry its
                    // instance's item ID. For example, an empty slot with ID 7 throws.
                    Require(ids[i] == (slots[i]?._itemID ?? 0), "Native held ID and instance disagree.");
                    if (slots[i] != null)
                        Require(instanceIdentities.Add(slots[i].Pointer),
                            "Instance occupies multiple custody locations.");
                }
                foreach (int id in objects.Keys)
                    captured.Objects.Add(id, Pointer(objects[id]));
                return captured;
            }

            /// <summary>
            /// Counts the item across every bucket, not just its own id. Admission relies on exact
            /// results: 0 means not stored, and 1 means stored once.
            /// </summary>
            internal int Occurrences(IntPtr item)
            {
                int count = 0;
                foreach (Bucket bucket in Storage.Values)
                    foreach (IntPtr candidate in bucket.Instances)
                        if (candidate == item) count++;
                return count;
            }
            internal bool HasItem(int id)
                => Storage.TryGetValue(id, out Bucket bucket) && bucket.Count > 0;
            internal int StoredCount(int id)
                => Storage.TryGetValue(id, out Bucket bucket) ? bucket.Count : 0;
            /// <summary>
            /// Also true for an empty bucket, because Count 0 equals an empty instance list. A
            /// missing bucket gives false.
            /// </summary>
            internal bool IsUniqueStorage(int id)
                => Storage.TryGetValue(id, out Bucket bucket)
                    && bucket.Count == bucket.Instances.Length;
            /// <summary>
            /// Counted storage means a positive amount with no per-instance records, for example
            /// Count 5 with Instances empty.
            /// </summary>
            internal bool IsCountedStorage(int id)
                => Storage.TryGetValue(id, out Bucket bucket)
                    && bucket.Count > 0 && bucket.Instances.Length == 0;
            /// <summary>
            /// True when the id is held in any slot or has a bound held object.
            /// </summary>
            internal bool HasHeldItem(int id)
                => Array.IndexOf(_slotIds, id) >= 0 || Objects.ContainsKey(id);
            /// <summary>
            /// Checks storage and all three slot arrays, but not the object map.
            /// </summary>
            internal bool IsDetached(IntPtr instance)
                => Occurrences(instance) == 0
                    && Array.IndexOf(Slots, instance) < 0
                    && Array.IndexOf(Next, instance) < 0
                    && Array.IndexOf(Previous, instance) < 0;
            /// <summary>
            /// A missing bucket always has space. Otherwise the count must be below both the
            /// item-data maximum and the bucket's own Maximum, where a negative Maximum means no
            /// bucket cap, and every counted unit must be a recorded instance. Example: Count 2,
            /// maximum 3, bucket Maximum -1, two instances gives true; Count 3 gives false.
            /// </summary>
            internal bool HasStorageSpace(int id, int maximum)
                => Storage.TryGetValue(id, out Bucket bucket)
                    ? bucket.Count < maximum
                      && (bucket.Maximum < 0 || bucket.Count < bucket.Maximum)
                      && bucket.Count == bucket.Instances.Length
                    : true;

            /// <summary>
            /// Only the counted bucket for id may change, and only by delta; every other bucket and
            /// every instance list must be pointer-identical. Example: Count 5 with delta -1
            /// requires Count 4 afterwards. Count 1 with delta -1 requires the bucket to remain
            /// with Count 0, because a missing bucket fails the lookup below.
            /// </summary>
            internal bool CountedMatches(
                Custody after, int id, int delta)
            {
                // A counted item has no individually identified full record.
                // It is admitted only with positive storage and unchanged
                // held/object bindings.
                if ((delta != 0 && delta != -1) || !IsCountedStorage(id)) return false;
                if (after._map != _map || after._slots != _slots
                    || after._next != _next || after._previous != _previous
                    || after._ids != _ids || after._objects != _objects
                    || after.Storage.Count != Storage.Count
                    || after.Objects.Count != Objects.Count
                    || !Slots.AsSpan().SequenceEqual(after.Slots)
                    || !Next.AsSpan().SequenceEqual(after.Next)
                    || !Previous.AsSpan().SequenceEqual(after.Previous)
                    || !_slotIds.AsSpan().SequenceEqual(after._slotIds))
                    return false;
                foreach (var kvp in Storage)
                {
                    if (!after.Storage.TryGetValue(kvp.Key, out Bucket current))
                        return false;
                    Bucket before = kvp.Value;
                    int expectedDelta = kvp.Key == id ? delta : 0;
                    if (before.Pointer != current.Pointer
                        || before.List != current.List
                        || before.Maximum != current.Maximum
                        || current.Count != before.Count + expectedDelta
                        || !before.Instances.AsSpan()
                            .SequenceEqual(current.Instances))
                        return false;
                }
                foreach (var kvp in Objects)
                    if (!after.Objects.TryGetValue(kvp.Key, out IntPtr current)
                        || current != kvp.Value)
                        return false;
                return true;
            }

            /// <summary>
            /// Compares this baseline with after for one item. Delta 0 means nothing may change at
            /// all. A nonzero delta moves the item: its bucket count changes by delta, and its
            /// instance list gains it at the end or loses its single occurrence. Any slot that held
            /// it is cleared, heldSlot (when 0 or more) must hold it, pendingSlot must list it in
            /// Next, and every other Next entry must be empty. Previous may never change.
            /// </summary>
            internal bool Matches(
                Custody after, ItemInstance item, int delta, int heldSlot,
                int pendingSlot = -1)
            {
                if (after._map != _map || after._slots != _slots
                    || after._next != _next || after._previous != _previous
                    || after._ids != _ids || after._objects != _objects
                    || !Previous.AsSpan().SequenceEqual(after.Previous))
                    return false;
                // Any nonzero delta, including -1, takes the moving branch, so the name covers
                // both credit and debit.
                bool add = delta != 0;
                int id = item._itemID;
                // A +1 for an id with no bucket expects exactly one new bucket. A -1 never allows
                // a bucket to disappear.
                bool created = add && delta == 1 && !Storage.ContainsKey(id);
                if (after.Storage.Count != Storage.Count + (created ? 1 : 0))
                    return false;
                foreach (var kvp in Storage)
                {
                    // Every pre-existing bucket must still exist afterwards, even when a debit
                    // left its count at zero.
                    if (!after.Storage.TryGetValue(kvp.Key, out Bucket current))
                        return false;
                    Bucket before = kvp.Value;
                    int itemDelta = kvp.Key == id ? delta : 0;
                    if (before.Pointer != current.Pointer
                        || before.List != current.List
                        || before.Maximum != current.Maximum
                        || current.Count != before.Count + itemDelta)
                        return false;
                    if (itemDelta == 0)
                    {
                        if (!before.Instances.AsSpan().SequenceEqual(current.Instances))
                            return false;
                    }
                    else if (!InstancesMatch(
                        before.Instances, current.Instances, item.Pointer, itemDelta))
                        return false;
                }
                if (created)
                {
                    if (!after.Storage.TryGetValue(id, out Bucket createdBucket)
                        || createdBucket.Count != 1
                        || createdBucket.Instances.Length != 1
                        || createdBucket.Instances[0] != item.Pointer)
                        return false;
                }
                // Example, equip with delta -1 and heldSlot h. Before, Slots[h] is empty and the
                // item is in its bucket. After, Slots[h] must be the item, ids[h] its item ID,
                // every Next zero, and the bucket one lower without the item.
                for (int slot = 0; slot < Slots.Length; slot++)
                {
                    IntPtr expectedSlot;
                    if (!add) expectedSlot = Slots[slot];
                    else if (slot == heldSlot) expectedSlot = item.Pointer;
                    else expectedSlot = Slots[slot] == item.Pointer
                        ? IntPtr.Zero : Slots[slot];
                    int expectedId;
                    if (!add) expectedId = _slotIds[slot];
                    else if (slot == heldSlot) expectedId = id;
                    else expectedId = Slots[slot] == item.Pointer ? 0 : _slotIds[slot];
                    // Once anything moves, Next must be empty except at pendingSlot. Idle already
                    // guarantees the baseline's Next is all empty.
                    IntPtr expectedNext;
                    if (!add) expectedNext = Next[slot];
                    else if (slot == pendingSlot) expectedNext = item.Pointer;
                    else expectedNext = IntPtr.Zero;
                    if (after.Slots[slot] != expectedSlot
                        || after._slotIds[slot] != expectedId
                        || after.Next[slot] != expectedNext)
                        return false;
                }
                // Stow (+1, no held slot) expects the id's object binding to disappear, and equip
                // (-1, held slot) expects one to appear. Example: three bindings including the
                // item's, then a stow, gives two expected bindings with the id absent.
                int expectedObjects = Objects.Count;
                if (add && Objects.ContainsKey(id)) expectedObjects--;
                if (add && heldSlot >= 0) expectedObjects++;
                if (after.Objects.Count != expectedObjects) return false;
                foreach (var kvp in Objects)
                    if ((!add || kvp.Key != id)
                        && (!after.Objects.TryGetValue(kvp.Key, out IntPtr current)
                            || current != kvp.Value))
                        return false;
                // A changed binding for the moving id is allowed only in the direction implied by
                // heldSlot; every other binding must keep its pointer.
                if (add)
                    return heldSlot < 0
                        ? !after.Objects.ContainsKey(id)
                        : after.Objects.ContainsKey(id);
                return true;
            }

            /// <summary>
            /// For +1, the item must be new, appended last, and the old list must be an exact
            /// prefix. For -1, the item must occur once, and after must equal before with that
            /// element cut out. Example: before [A,B,C] and removing B requires after to be [A,C].
            /// </summary>
            private static bool InstancesMatch(
                IntPtr[] before, IntPtr[] after, IntPtr item, int delta)
            {
                if (after.Length != before.Length + delta) return false;
                if (delta == 1)
                    return Array.IndexOf(before, item) < 0
                        && after[^1] == item
                        && before.AsSpan().SequenceEqual(
                            after.AsSpan(0, before.Length));
                // An item found twice is refused, because the expected shape would be ambiguous.
                int index = Array.IndexOf(before, item);
                if (index < 0 || Array.LastIndexOf(before, item) != index)
                    return false;
                return before.AsSpan(0, index).SequenceEqual(after.AsSpan(0, index))
                    && before.AsSpan(index + 1).SequenceEqual(after.AsSpan(index));
            }
        }

        /// <summary>
        /// Builds a transfer only on a pure Bolt client, never a server, whose bridge target is the
        /// local player's entity. The item's data id must match its item ID, and it may have at
        /// most 32 live modules. The instance is kept only if context, modules, idle state and a
        /// zero-change comparison against a fresh capture all pass. Any exception, including
        /// Require failures in Custody.Capture or HeldState, becomes false with its message in
        /// detail.
        /// </summary>
        internal static bool TryCapture(
            PlayerBridge bridge, PlayerInventory inventory, ItemInstance exactItem,
            ulong key, string expectedModules,
            out EquipmentTransfer operation, out string detail)
        {
            operation = null;
            detail = "An exact retained source-client inventory and approved instance observation are required.";
            if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || bridge == null
                || bridge.IsServer || bridge.IsDisposed || key == 0 || expectedModules == null)
                return false;
            try
            {
                if (!(BoltNetwork.isClient && !BoltNetwork.isServer
                        && bridge.TryReadCurrentTarget(out BoltEntity target)
                        && Live(inventory) && Same(inventory, LocalPlayer.Inventory)
                        && Live(LocalPlayer.GameObject)
                        && Same(target, LocalPlayer.Entity)
                        && Alive(exactItem) && Live(exactItem._data)
                        && exactItem._itemID > 0 && exactItem._data._id == exactItem._itemID
                        && Live(inventory._itemInstanceManager)
                        && Live(inventory._InventoryProps_k__BackingField)
                        && Alive(exactItem._modules) && exactItem._modules.Count <= 32))
                    return false;
                // Every module must be alive before construction, because the constructor reads
                // each module's pointer without checking.
                foreach (var module in exactItem._modules)
                    if (!Alive(module)) return false;
                var candidate = new EquipmentTransfer(
                    bridge, inventory, exactItem, key, expectedModules);
                // Capture is a read-only source-client snapshot.
                if (!candidate.ContextCurrent()
                    || !candidate.ModulesCurrent()
                    || !candidate.Idle()
                    || !candidate._before.Matches(Custody.Capture(inventory),
                        exactItem, 0, -1))
                    return false;
                operation = candidate;
                detail = candidate.Detail;
                return true;
            }
            catch (Exception error)
            {
                detail = "Native equipment capture rejected: " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Admission writes nothing native. It re-verifies the capture, checks the shape required
        /// by kind and then records Kind. It succeeds only once, from Captured, on the constructing
        /// thread.
        /// </summary>
        internal bool TryAdmit(Operation kind, out string detail)
        {
            detail = "An idle unique hand item without ownership/equipped effects or an unreserved hand replacement is required.";
            if (State != Stage.Captured || !OnThread) return false;
            try
            {
                if (!Enum.IsDefined(kind) || !ContextCurrent() || !ModulesCurrent()
                    || !Idle() || !ProfileCurrent()
                    || !_before.Matches(Custody.Capture(_inventory), _item, 0, -1))
                    return false;
                // For equip, the hand slot must be empty. For stow, it must hold this exact
                // instance. Drop does not look at the hands.
                int slot = (int)_slot;
                if (kind != Operation.DropStored)
                {
                    IntPtr expectedHand = kind == Operation.EquipStored
                        ? IntPtr.Zero : _item.Pointer;
                    if (_before.Slots[slot] != expectedHand) return false;
                }
                if (kind == Operation.EquipStored && !CanPreserveOtherHand())
                    return false;
                // Stow requires the item to be absent from storage, room in its bucket and its
                // live held object bound under its id. Equip and drop require exactly one stored
                // occurrence in a fully unique bucket, with no live ItemObject and no binding
                // under the id.
                int occurrences = _before.Occurrences(_item.Pointer);
                if (kind == Operation.StowHeld)
                {
                    if (occurrences != 0 || !_before.HasStorageSpace(
                            ItemId, _data._maxAmount)
                        || (ItemId != 380
                            && !_before.HasItem(402))
                        || !Live(_item.ItemObject)
                        || !_before.Objects.TryGetValue(ItemId, out IntPtr heldObject)
                        || heldObject != _item.ItemObject.Pointer)
                        return false;
                }
                else if (occurrences != 1 || !_before.IsUniqueStorage(ItemId)
                    || Live(_item.ItemObject) || _before.Objects.ContainsKey(ItemId))
                {
                    return false;
                }
                if (kind == Operation.EquipStored)
                {
                    // Resolves the prop definition and held locator that equip will use. A prop
                    // for another item, or one without a live locator or held prefab, refuses
                    // admission.
                    _prop = _inventory.GetPropDefinitionForItem(ItemId, _defaultSlot);
                    if (!Alive(_prop) || _prop._itemId != ItemId
                        || !Live(_prop._heldLocator) || !Live(_data._heldPrefab))
                        return false;
                    _locator = _prop._heldLocator;
                }
                else if (kind == Operation.DropStored && !Live(_data._pickupPrefab))
                {
                    return false;
                }
                Kind = kind;
                State = Stage.Admitted;
                Detail = detail = "Native custody shape admitted; server reservation and installed participants still required.";
                return true;
            }
            catch (Exception error)
            {
                detail = "Native equipment admission rejected: " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Claims the inventory in Reservations without touching native state. The table is checked
        /// both before and after the predicate first runs, because the predicate is arbitrary code
        /// that could register another transfer or change custody. On any refusal after the
        /// predicate is stored, predicate and transaction are cleared, so the instance stays an
        /// ordinary Admitted transfer.
        /// </summary>
        internal bool TryReserve(ulong transaction, Func<bool> reservationCurrent, out string detail)
        {
            detail = "An authenticated, exclusive inventory/world reservation is required before native mutation.";
            if (!OnThread || State != Stage.Admitted || transaction == 0 || reservationCurrent == null)
                return false;
            try
            {
                // A live entry from the same load blocks the reservation. An entry from an earlier
                // load does not block it and is overwritten below.
                if (Reservations.TryGetValue(_inventory.Pointer, out var existing)
                    && existing._load == _load) return false;
                if (!ContextCurrent() || !ModulesCurrent() || !Idle()
                    || !ProfileCurrent() || !_before.Matches(
                        Custody.Capture(_inventory), _item, 0, -1))
                    return false;
                _reservationCurrent = reservationCurrent;
                Transaction = transaction;
                // ContextCurrent(true) runs the predicate while State is still Admitted, so it
                // skips the ownership check. The explicit table lookup here covers that gap.
                if (!ContextCurrent(true)
                    || (Reservations.TryGetValue(_inventory.Pointer, out existing)
                        && existing._load == _load)
                    || !_before.Matches(Custody.Capture(_inventory), _item, 0, -1))
                {
                    _reservationCurrent = null;
                    Transaction = 0;
                    return false;
                }
                // From here on, ContextCurrent(true) requires this instance to own the entry.
                Reservations[_inventory.Pointer] = this;
                State = Stage.Reserved;
                Detail = detail = "Exact item and all native hand/storage custody reserved; no write attempted.";
                return true;
            }
            catch (Exception error)
            {
                _reservationCurrent = null;
                Transaction = 0;
                detail = "Native equipment reservation rejected: " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts only an equip or stow command whose every field repeats this transfer's
        /// identity. That means the migration plan id and generation, the bridge network id, the
        /// baseline fingerprint, the key, the item ID, a quantity of 1, the hand slot number
        /// carried in BeforeQuantity, zero options and the module hash. Only then does it reserve
        /// with the frame's transaction and store the frame for TryApplyAuthoritativeResult.
        /// </summary>
        internal bool TryReserve(
            in PlayerInventoryFrame command, string baselineFingerprint,
            Func<bool> reservationCurrent, out string detail)
        {
            detail = "The authoritative command must identify this exact hand, item, baseline and migration.";
            PlayerInventoryMessage expected = Kind == Operation.EquipStored
                ? PlayerInventoryMessage.EquipHeld : PlayerInventoryMessage.StowHeld;
            // Kind must already be set by TryAdmit for this comparison to mean anything. The base
            // TryReserve refuses any state other than Admitted.
            if (Kind == Operation.DropStored || command.Kind != expected
                || command.MigrationId != _bridge.Plan.Id
                || command.Generation != _bridge.Plan.Generation
                || command.NetworkId != _networkId
                || string.IsNullOrEmpty(baselineFingerprint)
                || command.Fingerprint != baselineFingerprint
                || command.Key != Key || command.ItemId != ItemId
                || command.Quantity != 1 || command.BeforeQuantity != (int)_slot
                || command.EquipmentOptions != 0
                || command.ModuleFingerprint != PlayerInventoryWire.HashModules(_modules))
                return false;
            if (!TryReserve(command.Transaction, reservationCurrent, out detail))
                return false;
            _command = command;
            return true;
        }

        /// <summary>
        /// Makes the single native call for Kind. A preflight failure before _applying is set
        /// returns false and leaves State at Reserved, so TryCancelBeforeApply still works. The
        /// input-hold yield is the exception, because it already uses Fail. From Applying onward
        /// every failure goes through Fail and is terminal.
        /// </summary>
        internal bool TryApply(out string detail)
        {
            detail = Detail;
            if (!OnThread || State != Stage.Reserved || _applying) return false;
            try
            {
                if (!ContextCurrent(true) || !ModulesCurrent() || !Idle() || !ProfileCurrent()
                    || !_before.Matches(Custody.Capture(_inventory), _item, 0, -1)
                    || (Kind == Operation.EquipStored
                        && (!PropCurrent() || !CanPreserveOtherHand())))
                {
                    detail = "Reservation changed before native dispatch; no write attempted.";
                    return false;
                }
                // Listeners must be attached before the native call, because ObserveEquipped and
                // ObserveUnequipped expect to see events raised inside it.
                RetainCallbacks();
                // If this recheck refuses, State stays Reserved with listeners attached, and
                // TryCancelBeforeApply will release them.
                if (!ContextCurrent(true))
                {
                    detail = "Equipment callback ownership changed before native dispatch.";
                    return false;
                }
                // A failure here is already terminal. The native input state has been touched even
                // though no inventory write was made.
                if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(
                        _bridge, out detail))
                    return Fail(
                        "Accepted equipment work could not yield the source body hold: "
                        + detail, out detail);
                State = Stage.Applying;
                _applying = true;
                // Equip succeeds only if, by the time TryEquip returns, the permit chain ran
                // through RemoveItem and the manager with the debit confirmed, and the first
                // coroutine step was admitted. Finishing the coroutine is left to Readback.
                if (Kind == Operation.EquipStored)
                {
                    bool result = _inventory.TryEquip(_item, false, false, _defaultSlot, false, false);
                    if (State == Stage.Unconfirmed || !result || !_equipEntered
                        || !_debitConfirmed || _sequence == null)
                        return Fail("Equip dispatch did not confirm its exact debit and coroutine identity.", out detail);
                    State = Stage.AwaitingNative;
                    Detail = detail = "Exact item debited; native equip coroutine remains responsible for completion.";
                }
                else if (Kind == Operation.StowHeld)
                {
                    // The arguments match the exact flag pattern TryPermitUnequip demands. On
                    // return, the credit, the unequipped notification and ObserveUnequip must all
                    // have been seen.
                    _inventory.UnequipItemAtSlot(_slot, false, true, false, true, false, true);
                    if (State == Stage.Unconfirmed || !_unequipConfirmed || !_creditConfirmed
                        || !_unequipNotified)
                        return Fail("Stow did not traverse every reserved native custody boundary.", out detail);
                    State = Stage.AwaitingNative;
                    Detail = detail = "Native stow returned; exact storage and held-object readback is still required.";
                }
                else
                {
                    // Drop uses two native calls. The debit is confirmed first, so a failed
                    // removal never reaches DropItemInternal. After the spawn, source custody is
                    // checked again and the output must be live.
                    if (!_inventory.RemoveItem(ItemId, 1, false, false, false, _item, false)
                        || !_debitConfirmed || !ContextCurrent(true)
                        || !ConfirmsCustody(-1, -1))
                        return Fail("Stored-drop source debit is unconfirmed; no world spawn was attempted.", out detail);
                    PlayerInventory.DropItemInternal(ItemId, _item, false, ref _dropOutput, 1);
                    if (!_dropEntered || !Live(_dropOutput) || !ContextCurrent(true)
                        || !ConfirmsCustody(-1, -1))
                        return Fail("Drop spawn or source custody is uncertain; do not retry or refund.", out detail);
                    State = Stage.AwaitingWorld;
                    Detail = detail = "Source debit and exact native output observed; authenticated world receipt is still required.";
                }
                // Observers can Fail the transfer during a native call without throwing, so the
                // final stage is consulted instead of assuming success.
                return State != Stage.Unconfirmed;
            }
            catch (Exception error)
            {
                // An exception before dispatch is a plain rejection that leaves State unchanged.
                // After dispatch began, the native state is unknown and the transfer is failed.
                if (!_applying)
                {
                    detail = "Native equipment preflight rejected: " + error.Message;
                    return false;
                }
                return Fail("Native equipment attempt is unconfirmed: " + error.Message, out detail);
            }
            finally
            {
                // Cleared on every exit. Later coroutine steps are therefore admitted with a
                // writer depth of 0, and synchronous permits refuse outside dispatch.
                _applying = false;
            }
        }

        /// <summary>
        /// Result must equal the stored command with only Kind changed to the committed message,
        /// and any other field difference refuses. A repeat after Published returns true with the
        /// stored Detail. Otherwise native readback must reach ReadBack and replicated held items
        /// must match before release. A lagging publication returns false without Fail, so the
        /// caller can poll again.
        /// </summary>
        internal bool TryApplyAuthoritativeResult(in PlayerInventoryFrame result, out string detail)
        {
            detail = "A matching authenticated commit and replicated held state are required.";
            if (!OnThread || _bridge.IsDisposed || !_bridge.IsGameplayActive
                || _load != SaveLifecycle.State.BeforeLoadCount
                || _command is not PlayerInventoryFrame command)
                return false;
            PlayerInventoryMessage committed = Kind == Operation.EquipStored
                ? PlayerInventoryMessage.EquipCommitted : PlayerInventoryMessage.StowCommitted;
            if (result.Kind != committed) return false;
            // The frame is a value copy, so changing Kind here leaves the stored command
            // untouched.
            PlayerInventoryFrame expected = command;
            expected.Kind = committed;
            if (result != expected) return false;
            if (State == Stage.Published)
            {
                detail = Detail;
                return true;
            }
            if (Readback(out detail) != Stage.ReadBack) return false;
            try
            {
                if (!PublicationMatches())
                {
                    detail = "The commit arrived before matching held-item replication; retain custody and poll again.";
                    return false;
                }
                return TryReleaseAfterPublication(result.Transaction, out detail);
            }
            catch (Exception error)
            {
                return Fail("Authoritative equipment readback failed: " + error.Message, out detail);
            }
        }

        /// <summary>
        /// Polls whether native work has settled. Outside the three awaiting/read-back stages, or
        /// while dispatch or a coroutine step runs, it returns the current stage and does nothing.
        /// An unfinished coroutine, a busy inventory or a missing drop receipt also returns the
        /// stage unchanged, unless ReadBack was already reached, in which case losing them is a
        /// Fail. Context, module or custody disagreement Fails at any stage.
        /// </summary>
        internal Stage Readback(out string detail)
        {
            detail = Detail;
            if (!OnThread || _applying || _sequenceExecuting
                || State is not (Stage.AwaitingNative or Stage.AwaitingWorld or Stage.ReadBack))
                return State;
            try
            {
                if (!ContextCurrent(true) || !ModulesCurrent())
                {
                    Fail("Native equipment context or modules changed after dispatch.", out detail);
                    return State;
                }
                // Equip cannot be read back until its coroutine ended, its held object was
                // reported and its equipped notification arrived.
                if (Kind == Operation.EquipStored
                    && (!_sequenceFinished || !Live(_initializedObject) || !_equipNotified))
                {
                    if (State == Stage.ReadBack)
                        Fail("Settled held initialization was lost before publication acknowledgement.", out detail);
                    return State;
                }
                // Stow expects +1 in storage and no held slot. Equip expects -1 with the item in
                // its hand slot. Drop expects -1 with no held slot.
                int storedDelta = Kind == Operation.StowHeld ? 1 : -1;
                int heldSlot = Kind == Operation.EquipStored ? (int)_slot : -1;
                if (!Idle())
                {
                    if (State == Stage.ReadBack)
                        Fail("Settled equipment became busy before publication acknowledgement.", out detail);
                    return State;
                }
                if (!ConfirmsCustody(storedDelta, heldSlot))
                {
                    Fail("Native equipment terminal custody disagrees with the exact reserved transition.", out detail);
                    return State;
                }
                if (Kind == Operation.EquipStored
                    && !Same(_initializedObject, _item.ItemObject))
                {
                    Fail("Native held initialization and settled item object disagree.", out detail);
                    return State;
                }
                if (Kind == Operation.DropStored)
                {
                    // _worldNetworkId is set only by ConfirmWorldReceipt, so a drop cannot reach
                    // ReadBack by polling alone.
                    if (_worldNetworkId == 0) return State;
                    if (!WorldOutputMatches(_worldNetworkId))
                    {
                        Fail("Confirmed world pickup changed before publication acknowledgement.", out detail);
                        return State;
                    }
                }
                State = Stage.ReadBack;
                Detail = detail = "Exact native custody read back; server ledger/equipment publication is not yet acknowledged.";
            }
            catch (Exception error)
            {
                Fail("Native equipment readback is unconfirmed: " + error.Message, out detail);
            }
            return State;
        }

        // The output must belong to the exact native PickUp/BoltEntity
        // carrying the confirmed networkId.
        internal bool ConfirmWorldReceipt(
            ulong transaction, GameObject exactOutput, ulong networkId, out string detail)
        {
            detail = "A correlated authoritative pickup receipt and exact native output are required.";
            // Only a drop awaiting its world receipt qualifies, outside dispatch, with the
            // reserved transaction, a nonzero id and the very GameObject the drop produced.
            if (!OnThread || State != Stage.AwaitingWorld || _applying
                || transaction != Transaction || networkId == 0
                || !Same(_dropOutput, exactOutput))
                return false;
            try
            {
                if (!ContextCurrent(true) || !WorldOutputMatches(networkId)
                    || !ConfirmsCustody(-1, -1)) return false;
                _worldNetworkId = networkId;
                return Readback(out detail) == Stage.ReadBack;
            }
            catch (Exception error)
            {
                return Fail("Drop receipt readback is unconfirmed: " + error.Message, out detail);
            }
        }

        /// <summary>
        /// The drop output must carry a PickUp for this item ID, with amount 1 and this exact
        /// ItemInstance. It must also carry an attached BoltEntity whose packed network id equals
        /// the given one.
        /// </summary>
        private bool WorldOutputMatches(ulong networkId)
        {
            if (!Live(_dropOutput)) return false;
            PickUp pickUp = _dropOutput.GetComponent<PickUp>();
            if (Live(pickUp) && pickUp._itemId == ItemId && pickUp._amountToAdd == 1
                && Same(pickUp._ItemInstance_k__BackingField, _item))
            {
                BoltEntity entity = _dropOutput.GetComponent<BoltEntity>();
                return Live(entity) && entity.isAttached
                    && entity.networkId.PackedValue == networkId;
            }
            return false;
        }

        /// <summary>
        /// Final step. Native readback runs before and after listener removal, and publication must
        /// match, while this instance still owns its Reservations entry. Only then is the entry
        /// removed and State set to Published. A lagging publication returns false without Fail,
        /// and a listener-release error Fails.
        /// </summary>
        internal bool TryReleaseAfterPublication(ulong transaction, out string detail)
        {
            detail = "Publication acknowledgement must match the still-current native readback.";
            if (!OnThread || _applying || _sequenceExecuting || transaction != Transaction
                || State != Stage.ReadBack || Readback(out detail) != Stage.ReadBack)
                return false;
            if (!Reservations.TryGetValue(_inventory.Pointer, out var reservation)
                || !ReferenceEquals(reservation, this)) return false;
            try
            {
                if (!PublicationMatches())
                {
                    detail = "Server held-item replication has not caught up with native custody.";
                    return false;
                }
            }
            catch (Exception error)
            {
                return Fail("Equipment publication readback failed: " + error.Message, out detail);
            }
            // Removing listeners is the last point that can fail; readback is repeated after it,
            // so Published is set only on custody still unchanged.
            if (!ReleaseCallbacks(out detail)) return false;
            if (Readback(out detail) != Stage.ReadBack) return false;
            Reservations.Remove(_inventory.Pointer);
            _reservationCurrent = null;
            State = Stage.Published;
            Detail = detail = "Native custody and caller-confirmed server publication completed.";
            return true;
        }

        /// <summary>
        /// Works only before native dispatch. TryApply may have attached listeners and then
        /// refused, so they are released first; if release fails, the transfer becomes Unconfirmed
        /// instead of Cancelled. The reservation is removed only when this instance owns it.
        /// </summary>
        internal bool TryCancelBeforeApply()
        {
            if (!OnThread || State is not (Stage.Captured or Stage.Admitted or Stage.Reserved))
                return false;
            if (!ReleaseCallbacks(out string detail)) return false;
            if (Reservations.TryGetValue(_inventory.Pointer, out var reservation)
                && ReferenceEquals(reservation, this))
                Reservations.Remove(_inventory.Pointer);
            _reservationCurrent = null;
            State = Stage.Cancelled;
            Detail = "Cancelled before any native write; no rollback was attempted.";
            return true;
        }

        /// <summary>
        /// Compares the native hand IDs with the replicated IPlayerState.HeldItems. Each positive
        /// native ID must be unique among the six slots and appear exactly once in HeldItems, and
        /// no replicated entry may be negative. The number of positive replicated entries must
        /// equal the number of held native IDs. Example: native [12,0,0,0,0,0] with HeldItems
        /// [12,0] passes, [12,12] fails the exactly-once rule, and [12,9] fails the count.
        /// </summary>
        private bool PublicationMatches()
        {
            if (!_bridge.TryReadCurrentTarget(out BoltEntity target)
                || !Same(target, LocalPlayer.Entity))
                return false;
            IPlayerState state = target.GetState<IPlayerState>();
            if (!Alive(state) || !Alive(state.HeldItems)
                || state.HeldItems.Length < 1 || state.HeldItems.Length > 32)
                return false;
            int heldCount = 0;
            var ids = _inventory._equipmentSlotsIds;
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] <= 0) continue;
                for (int j = 0; j < i; j++)
                    if (ids[j] == ids[i]) return false;
                int matches = 0;
                for (int k = 0; k < state.HeldItems.Length; k++)
                    if (state.HeldItems[k] == ids[i]) matches++;
                if (matches != 1) return false;
                heldCount++;
            }
            // Counting positive replicated entries rejects extra replicated items that have no
            // native hand ID.
            int replicated = 0;
            for (int k = 0; k < state.HeldItems.Length; k++)
            {
                if (state.HeldItems[k] < 0) return false;
                if (state.HeldItems[k] > 0) replicated++;
            }
            return replicated == heldCount;
        }

        private bool OnThread => Environment.CurrentManagedThreadId == _thread;

        /// <summary>
        /// Marks the transfer Unconfirmed and returns false for use in return statements. Its
        /// Reservations entry stays in place, so no other transfer can reserve the same inventory
        /// until the load count changes.
        /// </summary>
        private bool Fail(string reason, out string detail)
        {
            State = Stage.Unconfirmed;
            Detail = detail = reason;
            return false;
        }

        /// <summary>
        /// Re-verifies the live local-player context captured at construction. That covers thread
        /// and load, client role, bridge and network id, entity, root object, inventory, manager,
        /// props, callback sources, item data and prefabs. It also requires a player who is not
        /// downed, dying, healing or respawning. With requireReservation it first asks the
        /// predicate, and outside Admitted it also demands ownership of the Reservations entry.
        /// </summary>
        private bool ContextCurrent(bool requireReservation = false)
        {
            if (!OnThread || _checking || _load != SaveLifecycle.State.BeforeLoadCount
                || !PlayerRoles.IsAvailable || _bridge.IsDisposed || _bridge.IsServer
                || !_bridge.IsGameplayActive
                || State is Stage.Published or Stage.Cancelled or Stage.Unconfirmed)
                return false;
            // If the predicate calls back into anything that checks context, that nested check
            // returns false instead of recursing.
            _checking = true;
            try
            {
                // The predicate is external code that may itself change this transfer's stage, for
                // example by failing it, so the stage is compared before and after the predicate
                // runs.
                Stage observed = State;
                if (requireReservation
                    && (_reservationCurrent == null || !_reservationCurrent()))
                    return false;
                if (State != observed || _bridge.IsDisposed) return false;
                // During TryReserve the stage is still Admitted and the entry is not yet written,
                // so ownership is demanded only once reservation has happened.
                if (requireReservation && State != Stage.Admitted
                    && (!Reservations.TryGetValue(_inventory.Pointer, out var reservation)
                        || !ReferenceEquals(reservation, this)))
                    return false;
                return BoltNetwork.isClient && !BoltNetwork.isServer
                    && _bridge.NetworkId == _networkId
                    && _bridge.TryReadCurrentTarget(out BoltEntity target)
                    && target.Pointer == _entity && Same(target, LocalPlayer.Entity)
                    && Live(LocalPlayer.GameObject) && LocalPlayer.GameObject.Pointer == _root
                    && Live(_inventory) && _inventory.isActiveAndEnabled
                    && Same(_inventory, LocalPlayer.Inventory)
                    && Live(_manager) && Same(_manager, _inventory._itemInstanceManager)
                    && Live(_props) && Same(_props, _inventory._InventoryProps_k__BackingField)
                    && _nativeState.Current(_inventory, _props)
                    && Same(_inventory, _props._playerInventory)
                    && Alive(_item) && Live(_data) && Same(_data, _item._data)
                    && _item._itemID == _itemId && _data._id == _itemId
                    && Pointer(_data._heldPrefab) == _heldPrefab
                    && Pointer(_data._pickupPrefab) == _pickupPrefab
                    && Live(LocalPlayer.Stats) && Same(LocalPlayer.Stats._inventory, _inventory)
                    && !LocalPlayer.Stats._playerIsDowned
                    && LocalPlayer.Stats._dyingState == default(PlayerStats.DyingState)
                    && !LocalPlayer.Stats._healing && !LocalPlayer.Stats._isHealing
                    && !LocalPlayer.Stats._respawning;
            }
            finally
            {
                _checking = false;
            }
        }

        /// <summary>
        /// Limits transfers to hand-slot items whose data still names the captured slot. Each
        /// instance must be unique, storable, not dropped on unequip, typed with the held-item bit
        /// and have a positive maximum. Both owned and equipped stat-effect arrays must exist and
        /// be empty.
        /// </summary>
        private bool ProfileCurrent()
            => _data._equipmentSlot == _slot && HandSlot(_slot)
                && _data._eachInstanceIsUnique && !_data._canNotBeStored
                && !_data._alwaysDropOnUnequip
                && ((int)_data._type & HeldItemTypeFlag) != 0 && _data._maxAmount > 0
                && Alive(_data._ownedStatEffect) && _data._ownedStatEffect.Length == 0
                && Alive(_data._equippedStatEffect) && _data._equippedStatEffect.Length == 0;

        private static bool HandSlot(EquipmentSlot slot)
            => slot == EquipmentSlot.RightHand || slot == EquipmentSlot.LeftHand;

        /// <summary>
        /// Looks at the opposite hand. An empty other hand always passes. Otherwise neither this
        /// item, including its first-look flag, nor the other hand's item may require both hands.
        /// </summary>
        private bool CanPreserveOtherHand()
        {
            ItemInstance other = _inventory._equipmentSlots[
                _slot == EquipmentSlot.RightHand
                    ? (int)EquipmentSlot.LeftHand : (int)EquipmentSlot.RightHand];
            if (other is null) return true;
            return Alive(other) && Live(other._data) && !_data._requiresBothHands
                && !_data._firstLookRequiresBothHands && !other._data._requiresBothHands;
        }

        /// <summary>
        /// A fresh lookup must return the definition resolved at admission, with the same live held
        /// locator and a live held prefab.
        /// </summary>
        private bool PropCurrent()
            => Alive(_prop) && Live(_locator) && _prop._itemId == ItemId
                && Same(_prop._heldLocator, _locator) && Live(_data._heldPrefab)
                && Same(_inventory.GetPropDefinitionForItem(ItemId, _defaultSlot), _prop);

        /// <summary>
        /// Requires a settled world-view inventory. That means no equip sequence, blend coroutine,
        /// throw, quick select, burning weapon or held-only item, no pending Next entry and no
        /// projectile instances. Admission, reservation, dispatch and readback all wait on or
        /// refuse a non-idle inventory.
        /// </summary>
        private bool Idle()
        {
            if (_inventory._currentView != PlayerInventory.PlayerViews.World
                || _inventory._currentEquipState != PlayerInventory.HandEquipState.Idle
                || _inventory._equipSequenceRight is not null
                || _props._leftHandWideBlendCoroutine is not null
                || _inventory._IsThrowing_k__BackingField
                || _inventory._IsInQuickSelect_k__BackingField
                || _inventory.IsWeaponBurning
                || (_inventory.HeldOnlyItemController?.HasItem ?? false))
                return false;
            // A pending Next entry would look like an in-flight equip to Matches, so all six must
            // be empty.
            var pending = _inventory._equipmentSlotsNext;
            if (!Alive(pending) || pending.Length != 6
                || !Alive(_inventory._projectileItemInstances)
                || _inventory._projectileItemInstances.Count != 0)
                return false;
            for (int i = 0; i < pending.Length; i++)
                if (pending[i] is not null) return false;
            return true;
        }

        /// <summary>
        /// Checks identity first (the same list object, count and module pointers in order), then
        /// compares the serialized JSON with the baseline passed to TryCapture.
        /// </summary>
        private bool ModulesCurrent()
        {
            if (!Alive(_item._modules) || _item._modules.Pointer != _moduleList
                || _item._modules.Count != _moduleIdentities.Length)
                return false;
            for (int i = 0; i < _moduleIdentities.Length; i++)
                if (!Alive(_item._modules[i])
                    || _item._modules[i].Pointer != _moduleIdentities[i])
                    return false;
            return PlayerInventoryBaseline.JsonEqual(
                _modules, PlayerInventoryBaseline.CaptureModules(_item));
        }

        /// <summary>
        /// Captures the inventory's four item UnityEvents, animator, animator control, held
        /// parents, player transform and player base. It adds a HeldState for every occupied slot
        /// except the transferred item, and the whole Previous array. Current fails if any of these
        /// is replaced or destroyed, or if an untouched held item changes.
        /// </summary>
        private sealed class NativeState
        {
            internal readonly UnityEvent<ItemInstance, int> Equipped;
            internal readonly UnityEvent<ItemInstance, int> Unequipped;
            private readonly UnityEvent<ItemInstance, int> _added, _removed;
            private readonly Animator _animator;
            private readonly PlayerAnimatorControl _control;
            private readonly Transform _leftParent;
            private readonly Transform _rightParent;
            private readonly Transform _playerTransform;
            private readonly GameObject _playerBase;
            private readonly HeldState[] _untouched = new HeldState[6];
            private readonly ItemInstance[] _previous = new ItemInstance[6];

            internal NativeState(PlayerInventory inventory, InventoryProps props, ItemInstance selected)
            {
                Equipped = inventory.OnItemEquippedEvent;
                Unequipped = inventory.OnItemUnequippedEvent;
                _added = inventory.OnItemAddedEvent;
                _removed = inventory.OnItemRemovedEvent;
                _animator = props._playerAnimator;
                _control = props._playerAnimatorControl;
                _leftParent = props._leftHeldParent;
                _rightParent = props._rightHeldParent;
                _playerTransform = props._playerTransform;
                _playerBase = props._playerBase;
                // The selected item is left out, because its own slot is expected to change.
                for (int i = 0; i < _untouched.Length; i++)
                {
                    var slots = inventory._equipmentSlots;
                    var previous = inventory._equipmentSlotsPrevious;
                    ItemInstance slot = slots[i];
                    if (slot != null && !Same(slot, selected)) _untouched[i] = new(slot);
                    _previous[i] = previous[i];
                }
            }

            internal bool Current(PlayerInventory inventory, InventoryProps props)
            {
                if (!Same(Equipped, inventory.OnItemEquippedEvent)
                    || !Same(Unequipped, inventory.OnItemUnequippedEvent)
                    || !Same(_added, inventory.OnItemAddedEvent)
                    || !Same(_removed, inventory.OnItemRemovedEvent)
                    || !Live(_animator) || !Same(_animator, props._playerAnimator)
                    || !Same(_animator, LocalPlayer.Animator)
                    || !Live(_control) || !Same(_control, props._playerAnimatorControl)
                    || !Live(_leftParent) || !Same(_leftParent, props._leftHeldParent)
                    || !Live(_rightParent) || !Same(_rightParent, props._rightHeldParent)
                    || !Live(_playerTransform) || !Same(_playerTransform, props._playerTransform)
                    || !Live(_playerBase) || !Same(_playerBase, props._playerBase))
                    return false;
                // && binds tighter than ||, so a slot fails when its untouched item changed and,
                // independently, when its Previous entry moved. A slot that was empty at capture
                // has no HeldState and may become occupied without failing here.
                for (int i = 0; i < _untouched.Length; i++)
                    if (_untouched[i] != null && !_untouched[i].Current(inventory._equipmentSlots[i])
                        || Pointer(_previous[i]) != Pointer(inventory._equipmentSlotsPrevious[i]))
                        return false;
                return true;
            }
        }

        /// <summary>
        /// Snapshot of one held item that must stay as it was: same instance, data, live
        /// ItemObject, module list and module pointers, and serialized modules. The constructor
        /// throws when the item has no live ItemObject or more than 32 modules, which makes
        /// TryCapture reject.
        /// </summary>
        private sealed class HeldState
        {
            private readonly ItemInstance _item;
            private readonly ItemData _data;
            private readonly GameObject _object;
            private readonly IntPtr _moduleList;
            private readonly IntPtr[] _modules;
            private readonly string _serialized;
            internal HeldState(ItemInstance item)
            {
                _item = item;
                _data = item._data;
                _object = item.ItemObject;
                Require(Live(_data) && Live(_object) && Alive(item._modules)
                    && item._modules.Count <= 32, "Untouched held state is unavailable.");
                _moduleList = item._modules.Pointer;
                _modules = new IntPtr[item._modules.Count];
                for (int i = 0; i < _modules.Length; i++)
                {
                    Require(Alive(item._modules[i]), "Untouched held module expired.");
                    _modules[i] = item._modules[i].Pointer;
                }
                _serialized = PlayerInventoryBaseline.CaptureModules(item);
            }
            internal bool Current(ItemInstance item)
                => Same(_item, item) && Live(_data) && Same(_data, item._data)
                    && item._itemID == _data._id && Live(_object) && Same(_object, item.ItemObject)
                    && Alive(item._modules) && item._modules.Pointer == _moduleList
                    && item._modules.Count == _modules.Length
                    && _modules.Select((pointer, index) =>
                        Alive(item._modules[index])
                        && item._modules[index].Pointer == pointer).All(same => same)
                    && PlayerInventoryBaseline.JsonEqual(
                        _serialized,
                        PlayerInventoryBaseline.CaptureModules(item));
        }

        /// <summary>
        /// Called only by TryCapture after its liveness checks. It dereferences
        /// LocalPlayer.GameObject, the entity and every module without further checks. It also
        /// takes the _before custody and NativeState baselines, and either can throw.
        /// </summary>
        private EquipmentTransfer(
            PlayerBridge bridge, PlayerInventory inventory, ItemInstance item, ulong key, string modules)
        {
            _bridge = bridge;
            _inventory = inventory;
            _manager = inventory._itemInstanceManager;
            _props = inventory._InventoryProps_k__BackingField;
            _item = item;
            _data = item._data;
            _itemId = item._itemID;
            _slot = _data._equipmentSlot;
            _heldPrefab = Pointer(_data._heldPrefab);
            _pickupPrefab = Pointer(_data._pickupPrefab);
            _root = LocalPlayer.GameObject.Pointer;
            _entity = LocalPlayer.Entity.Pointer;
            _networkId = bridge.NetworkId;
            Key = key;
            _modules = modules;
            _moduleList = item._modules.Pointer;
            _moduleIdentities = new IntPtr[item._modules.Count];
            for (int i = 0; i < _moduleIdentities.Length; i++)
                _moduleIdentities[i] = item._modules[i].Pointer;
            _before = Custody.Capture(inventory);
            _nativeState = new(inventory, _props, _item);
        }

        /// <summary>
        /// Releases listeners when the owner goes away. In a terminal stage it simply releases
        /// them. In a live stage it refuses unless the bridge is disposed or a new load began. It
        /// always refuses during dispatch or a coroutine step.
        /// </summary>
        internal bool TryDetachCallbacks(out string detail)
        {
            detail = "Equipment callbacks cannot detach during native execution or a live reservation.";
            if (!OnThread || _applying || _sequenceExecuting) return false;
            if (State is not (Stage.Published or Stage.Cancelled or Stage.Unconfirmed))
            {
                if (!_bridge.IsDisposed && _load == SaveLifecycle.State.BeforeLoadCount)
                    return false;
                // A retired bridge or world no longer owns its callback. Release
                // only the exact retained listener and keep custody unconfirmed.
                Fail("Equipment owner retired before authoritative settlement; custody remains unconfirmed.", out _);
            }
            return ReleaseCallbacks(out detail);
        }

        /// <summary>
        /// Throws when the callback sources were replaced, which TryApply treats as a preflight
        /// rejection. Drop returns before attaching anything, so ObserveEquipped and
        /// ObserveUnequipped never run for a drop.
        /// </summary>
        private void RetainCallbacks()
        {
            Require(_nativeState.Current(_inventory, _props),
                "Native equipment callback sources changed.");
            if (Kind == Operation.DropStored) return;
            // Repeated calls do not add a second listener while the first is still recorded.
            if (!_equippedListenerAttempted)
            {
                _equippedListener = new System.Action<ItemInstance, int>(ObserveEquipped);
                _equippedListenerAttempted = true;
                _nativeState.Equipped.AddListener(_equippedListener);
            }
            if (!_unequippedListenerAttempted)
            {
                _unequippedListener = new System.Action<ItemInstance, int>(ObserveUnequipped);
                _unequippedListenerAttempted = true;
                _nativeState.Unequipped.AddListener(_unequippedListener);
            }
        }

        /// <summary>
        /// Removes only listeners this instance attached, and clears each flag after removal, so a
        /// second call does nothing. A dead event or a throwing removal Fails the transfer.
        /// </summary>
        private bool ReleaseCallbacks(out string detail)
        {
            detail = Detail;
            try
            {
                if (_equippedListenerAttempted)
                {
                    Require(Alive(_nativeState.Equipped), "Equipped event expired before listener release.");
                    _nativeState.Equipped.RemoveListener(_equippedListener);
                    _equippedListenerAttempted = false;
                }
                if (_unequippedListenerAttempted)
                {
                    Require(Alive(_nativeState.Unequipped), "Unequipped event expired before listener release.");
                    _nativeState.Unequipped.RemoveListener(_unequippedListener);
                    _unequippedListenerAttempted = false;
                }
                return true;
            }
            catch (Exception error)
            {
                return Fail("Native equipment listener release is unconfirmed: " + error.Message, out detail);
            }
        }

        /// <summary>
        /// Listens to the inventory-wide equipped event, so it hears every equip while attached.
        /// Outside the active stages it ignores the call. Inside them, any notification that is not
        /// the first one for this item, in its hand, during an admitted coroutine step and after
        /// the debit marks the transfer Unconfirmed.
        /// </summary>
        private void ObserveEquipped(ItemInstance item, int id)
        {
            if (!OnThread || State is not (Stage.Applying or Stage.AwaitingNative or Stage.ReadBack)) return;
            try
            {
                if (Kind != Operation.EquipStored || !_sequenceExecuting || _equipNotified
                    || !_debitConfirmed || id != ItemId || !Same(item, _item)
                    || !Same(_inventory._equipmentSlots[(int)_slot], _item)
                    || !ContextCurrent(true) || !ModulesCurrent())
                {
                    Fail("Native equipped notification did not match the reserved coroutine and exact hand instance.", out _);
                    return;
                }
                _equipNotified = true;
            }
            catch (Exception error)
            {
                Fail("Native equipped notification failed: " + error.Message, out _);
            }
        }

        /// <summary>
        /// Accepted only during stow's synchronous dispatch, after the unequip permit, once, for
        /// this item, with its hand slot already empty. Any other unequip notification during the
        /// active stages Fails.
        /// </summary>
        private void ObserveUnequipped(ItemInstance item, int id)
        {
            if (!OnThread || State is not (Stage.Applying or Stage.AwaitingNative or Stage.ReadBack)) return;
            try
            {
                if (Kind != Operation.StowHeld || !_applying || !_unequipEntered
                    || _unequipNotified || id != ItemId || !Same(item, _item)
                    || _inventory._equipmentSlots[(int)_slot] != null
                    || !ContextCurrent(true) || !ModulesCurrent())
                {
                    Fail("Native unequipped notification did not match the reserved hand instance.", out _);
                    return;
                }
                _unequipNotified = true;
            }
            catch (Exception error)
            {
                Fail("Native unequipped notification failed: " + error.Message, out _);
            }
        }

        /// <summary>
        /// True only inside TryApply's native call and outside a coroutine step, for the given
        /// kind, with context, reservation and modules still current. Every synchronous permit
        /// starts with it.
        /// </summary>
        private bool WithinWrite(Operation kind)
            => OnThread && _applying && State == Stage.Applying && Kind == kind
                && !_sequenceExecuting && ContextCurrent(true) && ModulesCurrent();

        /// <summary>
        /// Admits the outer TryEquip at depth 1, once, for this inventory and item. Every optional
        /// flag must be false, the prop must be unchanged and custody must still equal the baseline
        /// exactly.
        /// </summary>
        internal bool TryPermitEquip(
            PlayerInventory receiver, ItemInstance instance, bool pickedUpFromWorld,
            bool memorizePrevious, bool hasSlotOverride, bool skipCreate,
            bool forceFirstLook, int depth)
        {
            try
            {
                if (!WithinWrite(Operation.EquipStored) || _equipEntered || depth != 1
                    || !Same(receiver, _inventory) || !Same(instance, _item)
                    || pickedUpFromWorld || memorizePrevious || hasSlotOverride || skipCreate
                    || forceFirstLook || !PropCurrent()
                    || !_before.Matches(Custody.Capture(_inventory), _item, 0, -1))
                    return false;
                _equipEntered = true;
                return true;
            }
            catch (Exception error) { return Fail("Equip permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Admits the inventory-level removal of one unit of this exact instance. That is depth 2
        /// inside the admitted equip, or depth 1 as drop's first call; stow never removes. Custody
        /// must be untouched and every extra flag false.
        /// </summary>
        internal bool TryPermitRemoveItem(
            PlayerInventory receiver, int id, int amount, bool overflow,
            bool equipPrevious, bool removeQuickSelect, ItemInstance instance,
            bool instantDestroy, int depth)
        {
            try
            {
                bool equip = Kind == Operation.EquipStored;
                if (!(WithinWrite(Kind) && Kind != Operation.StowHeld && !_removeEntered
                        && depth == (equip ? 2 : 1) && (!equip || _equipEntered)
                        && Same(receiver, _inventory) && id == ItemId && amount == 1)
                    || overflow || equipPrevious || removeQuickSelect || instantDestroy
                    || !Same(instance, _item)
                    || !_before.Matches(Custody.Capture(_inventory), _item, 0, -1))
                    return false;
                _removeEntered = true;
                return true;
            }
            catch (Exception error) { return Fail("Exact inventory removal permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Manager-level removal one level below the admitted RemoveItem (depth 3 for equip, 2 for
        /// drop). It is admitted once, before anything in custody has changed.
        /// </summary>
        internal bool TryPermitRemoveInstance(
            ItemInstanceManager receiver, ItemInstance instance, int depth)
        {
            try
            {
                if (!WithinWrite(Kind) || !_removeEntered || _managerRemoved || _removeObserved
                    || depth != (Kind == Operation.EquipStored ? 3 : 2)
                    || !Same(receiver, _manager) || !Same(instance, _item)
                    || !_before.Matches(Custody.Capture(_inventory), _item, 0, -1))
                    return false;
                _managerRemoved = true;
                return true;
            }
            catch (Exception error) { return Fail("Exact manager removal permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Runs after the manager removal returns; `admitted` must confirm that this transfer's
        /// permit let the call through. The original must have run and returned true, and custody
        /// must already show the item gone from storage with no held slot. Example: a bucket of
        /// Count 1 with [item] must now read Count 0 with [].
        /// </summary>
        internal void ObserveRemoveInstance(bool admitted, bool ranOriginal, bool result, Exception error)
        {
            if (!admitted || !OnThread || !_applying || !_managerRemoved || _removeObserved
                || State == Stage.Unconfirmed) return;
            try
            {
                if (!ranOriginal || !result || error != null || !ContextCurrent(true)
                    || !ConfirmsCustody(-1, -1))
                {
                    Fail("Exact native manager debit or its callbacks are unconfirmed.", out _);
                    return;
                }
                _removeObserved = true;
            }
            catch (Exception readbackError)
            {
                Fail("Exact manager debit readback failed: " + readbackError.Message, out _);
            }
        }

        /// <summary>
        /// Permits one further manager removal for this id with amount 0 and no overflow. It is
        /// allowed only after the instance removal was observed and before the debit is confirmed.
        /// </summary>
        internal bool TryPermitRemoveRemainder(
            ItemInstanceManager receiver, int id, int amount, bool overflow, int depth)
        {
            try
            {
                if (!(WithinWrite(Kind) && _removeObserved && !_zeroRemoved && !_debitConfirmed
                    && depth == (Kind == Operation.EquipStored ? 3 : 2)
                    && Same(receiver, _manager) && id == ItemId && amount == 0 && !overflow))
                    return false;
                _zeroRemoved = true;
                return true;
            }
            catch (Exception error) { return Fail("Zero-count removal permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Confirms the debit when the outer RemoveItem returns. Both manager steps must have
        /// happened, and custody must still read -1 with no held slot. TryApply, the coroutine gate
        /// and the drop permit all depend on _debitConfirmed.
        /// </summary>
        internal void ObserveRemoveItem(bool admitted, bool ranOriginal, bool result, Exception error)
        {
            if (!admitted || !OnThread || !_applying || !_removeEntered || _debitConfirmed
                || State == Stage.Unconfirmed) return;
            try
            {
                if (!ranOriginal || !result || error != null || !_removeObserved || !_zeroRemoved
                    || !ContextCurrent(true) || !ConfirmsCustody(-1, -1))
                {
                    Fail("Inventory debit notifications or exact source readback are unconfirmed.", out _);
                    return;
                }
                _debitConfirmed = true;
            }
            catch (Exception readbackError)
            {
                Fail("Inventory debit readback failed: " + readbackError.Message, out _);
            }
        }

        /// <summary>
        /// Admits stow's outer UnequipItemAtSlot at depth 1 only with the flag pattern TryApply
        /// passes: no drop, stash, no equip-previous, instant destroy, no skip-destroy and ignore
        /// the multiplayer callback. Custody must be untouched.
        /// </summary>
        internal bool TryPermitUnequip(
            PlayerInventory receiver, EquipmentSlot slot, bool drop, bool stash,
            bool equipPrevious, bool instantDestroy, bool skipDestroy,
            bool ignoreMultiplayerCallback, int depth)
        {
            try
            {
                if (!(WithinWrite(Operation.StowHeld) && !_unequipEntered
                    && depth == 1 && Same(receiver, _inventory) && slot == _slot
                    && !drop && stash && !equipPrevious && instantDestroy
                    && !skipDestroy && ignoreMultiplayerCallback
                    && _before.Matches(Custody.Capture(_inventory), _item, 0, -1)))
                    return false;
                _unequipEntered = true;
                return true;
            }
            catch (Exception error) { return Fail("Unequip permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Admits the nested inventory credit at depth 2, after the unequip permit, once, for one
        /// unit of this instance. PreventAutoEquip and wasCrafted must both be set, and the hand
        /// slot must already be cleared.
        /// </summary>
        internal bool TryPermitAddItem(
            PlayerInventory receiver, int id, int amount, bool preventAutoEquip,
            bool wasCrafted, ItemInstance instance, int depth)
        {
            try
            {
                if (!(WithinWrite(Operation.StowHeld) && _unequipEntered && !_addEntered
                    && depth == 2
                    && Same(receiver, _inventory) && id == ItemId && amount == 1
                    && preventAutoEquip && wasCrafted && Same(instance, _item)
                    && _inventory._equipmentSlots[(int)_slot] == null))
                    return false;
                _addEntered = true;
                return true;
            }
            catch (Exception error) { return Fail("Exact stow addition permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Manager credit at depth 3, below the admitted AddItem. A call that suppresses its
        /// callback is refused.
        /// </summary>
        internal bool TryPermitAddInstance(
            ItemInstanceManager receiver, ItemInstance instance,
            bool suppressCallback, int depth)
        {
            try
            {
                if (!(WithinWrite(Operation.StowHeld) && _addEntered && !_managerAdded
                    && depth == 3
                    && Same(receiver, _manager) && Same(instance, _item)
                    && !suppressCallback))
                    return false;
                _managerAdded = true;
                return true;
            }
            catch (Exception error) { return Fail("Exact stow manager permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Admits the spawn only after the debit is confirmed, once, at depth 1, for one non-fake
        /// unit of this instance, while custody still shows the stored unit removed.
        /// </summary>
        internal bool TryPermitDropInternal(int id, ItemInstance instance, bool fakeDrop, int count, int depth)
        {
            try
            {
                if (!(WithinWrite(Operation.DropStored) && _debitConfirmed && !_dropEntered
                    && depth == 1 && id == ItemId && Same(instance, _item) && !fakeDrop && count == 1
                    && ConfirmsCustody(-1, -1)))
                    return false;
                _dropEntered = true;
                return true;
            }
            catch (Exception error) { return Fail("Exact native drop permit failed: " + error.Message, out _); }
        }

        /// <summary>
        /// After the manager credit, custody must show the item appended to its bucket, or in a new
        /// one-instance bucket. No hand slot may hold it, and no object may be bound under its id.
        /// </summary>
        internal void ObserveAddInstance(bool admitted, bool ranOriginal, bool result, Exception error)
        {
            if (!admitted || !OnThread || !_applying || !_managerAdded || _managerAddObserved
                || State == Stage.Unconfirmed) return;
            try
            {
                if (!ranOriginal || !result || error != null || !ContextCurrent(true)
                    || !ConfirmsCustody(1, -1))
                {
                    Fail("Exact native manager credit or its callbacks are unconfirmed.", out _);
                    return;
                }
                _managerAddObserved = true;
            }
            catch (Exception readbackError)
            {
                Fail("Exact manager credit readback failed: " + readbackError.Message, out _);
            }
        }

        /// <summary>
        /// Confirms the credit when AddItem returns, but only after the manager credit itself was
        /// observed, and while custody still reads +1.
        /// </summary>
        internal void ObserveAddItem(bool admitted, bool ranOriginal, bool result, Exception error)
        {
            if (!admitted || !OnThread || !_applying || !_addEntered || _creditConfirmed
                || State == Stage.Unconfirmed) return;
            try
            {
                if (!ranOriginal || !result || error != null || !_managerAddObserved
                    || !ContextCurrent(true) || !ConfirmsCustody(1, -1))
                {
                    Fail("Inventory credit notifications or exact source readback are unconfirmed.", out _);
                    return;
                }
                _creditConfirmed = true;
            }
            catch (Exception readbackError)
            {
                Fail("Inventory credit readback failed: " + readbackError.Message, out _);
            }
        }

        /// <summary>
        /// Last stow boundary. When UnequipItemAtSlot returns, the credit and the unequipped
        /// notification must both already be confirmed and custody must still read +1. TryApply
        /// then requires _unequipConfirmed.
        /// </summary>
        internal void ObserveUnequip(bool admitted, bool ranOriginal, Exception error)
        {
            if (!admitted || !OnThread || !_applying || !_unequipEntered || _unequipConfirmed
                || State == Stage.Unconfirmed) return;
            try
            {
                if (!ranOriginal || error != null || !_creditConfirmed || !_unequipNotified
                    || !ContextCurrent(true) || !ConfirmsCustody(1, -1))
                {
                    Fail("Native stow returned without confirmed callbacks and exact custody.", out _);
                    return;
                }
                _unequipConfirmed = true;
            }
            catch (Exception error2) { Fail("Native stow completion failed: " + error2.Message, out _); }
        }

        /// <summary>
        /// Gate for each step of the native equip coroutine. The coroutine must belong to this
        /// inventory, item, slot and prop, with no memorize, first-look or skip-create flags, and
        /// custody must be a consistent in-flight debit. Only equip qualifies, after its debit, in
        /// Applying or AwaitingNative.
        /// </summary>
        internal bool TryEnterEquipSequence(
            PlayerInventory._EquipSequence_d__190 sequence, int surroundingWriterDepth)
        {
            try
            {
                if (!OnThread || Kind != Operation.EquipStored || State is not (Stage.Applying or Stage.AwaitingNative)
                    || _sequenceExecuting || _sequenceFinished || !Alive(sequence)
                    || !ContextCurrent(true) || !ModulesCurrent() || !_debitConfirmed
                    || !Same(sequence.__4__this, _inventory) || !Same(sequence.itemInstance, _item)
                    || sequence.slot != _slot || sequence.memorizePrevious
                    || sequence.forceFirstLook || sequence.skipCreateItemObject
                    || !Same(sequence.propDefinition, _prop) || !PropCurrent()
                    || !ConfirmsEquipInFlight())
                    return false;
                // The first step must run inside TryApply's dispatch at writer depth 1 and from
                // coroutine state 0, and it pins the coroutine. Later steps must be that same
                // coroutine, at depth 1 while dispatch runs and at depth 0 afterwards.
                if (_sequence == null)
                {
                    if (!_applying || !_equipEntered || surroundingWriterDepth != 1 || sequence.__1__state != 0)
                        return false;
                    _sequence = sequence;
                }
                else if (!Same(_sequence, sequence) || surroundingWriterDepth != (_applying ? 1 : 0))
                {
                    return false;
                }
                _sequenceExecuting = true;
                return true;
            }
            catch (Exception error) { return Fail("Equip coroutine admission failed: " + error.Message, out _); }
        }

        /// <summary>
        /// Runs after each admitted step, and ignores steps it did not admit.
        /// </summary>
        internal void ExitEquipSequence(
            PlayerInventory._EquipSequence_d__190 sequence,
            bool ranOriginal, bool moveNext, Exception error)
        {
            if (!OnThread || !_sequenceExecuting || !Same(sequence, _sequence)) return;
            // Cleared before any check, so a Fail or throw below cannot leave Readback and release
            // blocked.
            _sequenceExecuting = false;
            try
            {
                if (!ranOriginal || error != null || !ContextCurrent(true)
                    || !ModulesCurrent() || !ConfirmsEquipInFlight())
                {
                    Fail("Reserved equip coroutine stopped without confirmed native completion.", out _);
                    return;
                }
                // MoveNext false means the coroutine ended. Then the equipped notification and
                // full held custody (-1, with the item in its hand and its object bound and
                // active) must both be present.
                _sequenceFinished = !moveNext;
                if (_sequenceFinished && (!_equipNotified || !ConfirmsCustody(-1, (int)_slot)))
                    Fail("Native equip ended without its exact equipped callback and held custody.", out _);
            }
            catch (Exception readbackError)
            {
                Fail("Equip coroutine completion failed: " + readbackError.Message, out _);
            }
        }

        /// <summary>
        /// Calls for another props, item or definition, or outside the two dispatch stages, return
        /// false without touching the transfer. For this item, the first live held object is
        /// recorded, and any later report must name the same object; otherwise the transfer Fails.
        /// </summary>
        internal bool ObserveHeldInitialized(
            InventoryProps receiver, GameObject held,
            InventoryProps.PropDefinition definition, ItemInstance instance)
        {
            if (!OnThread || Kind != Operation.EquipStored
                || State is not (Stage.Applying or Stage.AwaitingNative)
                || !Same(receiver, _props) || !Same(instance, _item)
                || !Same(definition, _prop))
                return false;
            try
            {
                if (!ContextCurrent(true) || !Live(held) || !ModulesCurrent()
                    || (_initializedObject != null && !Same(_initializedObject, held)))
                    return Fail(
                        "Native held initialization identity is unconfirmed.", out _);
                _initializedObject = held;
                return true;
            }
            catch (Exception error)
            {
                return Fail("Native held initialization failed: " + error.Message, out _);
            }
        }

        /// <summary>
        /// Combines Matches against the baseline with the object binding. With a held slot, the
        /// ItemObject must be live, active in the hierarchy and bound under its id. Without one, no
        /// binding may exist and the item must have no live ItemObject, except that a drop's
        /// ItemObject may be the spawned output.
        /// </summary>
        private bool ConfirmsCustody(int storedDelta, int heldSlot)
        {
            if (!ModulesCurrent() || !_before.Matches(Custody.Capture(_inventory), _item, storedDelta, heldSlot)) return false;
            if (heldSlot >= 0) return Live(_item.ItemObject) && _item.ItemObject.activeInHierarchy
                && _props._gameObjectInstances.TryGetValue(ItemId, out GameObject current) && Same(current, _item.ItemObject);
            return !_props._gameObjectInstances.ContainsKey(ItemId)
                && (!Live(_item.ItemObject) || (Kind == Operation.DropStored
                    && Same(_item.ItemObject, _dropOutput)));
        }

        /// <summary>
        /// Accepts intermediate equip states: the hand and its Next entry may each be empty or this
        /// item, and Matches checks a -1 debit with the item wherever it currently sits. Example:
        /// the item only in Next[h] gives Matches(-1, -1, h), and the item in the hand with Next
        /// cleared gives Matches(-1, h, -1).
        /// </summary>
        private bool ConfirmsEquipInFlight()
        {
            int slot = (int)_slot;
            ItemInstance held = _inventory._equipmentSlots[slot];
            ItemInstance pending = _inventory._equipmentSlotsNext[slot];
            if ((held != null && !Same(held, _item))
                || (pending != null && !Same(pending, _item))) return false;
            return _before.Matches(Custody.Capture(_inventory), _item, -1,
                held != null ? slot : -1, pending != null ? slot : -1);
        }

        /// <summary>
        /// A wrapper counts as alive when it exists, has not been collected and has a nonzero
        /// native pointer.
        /// </summary>
        private static bool Alive(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase value)
            => value != null && !value.WasCollected && value.Pointer != IntPtr.Zero;
        /// <summary>
        /// Also applies Unity's bool conversion, which is false for a destroyed object whose
        /// wrapper still exists.
        /// </summary>
        private static bool Live(UnityEngine.Object value) => Alive(value) && (bool)value;
        /// <summary>
        /// Identity by native pointer. A dead or null wrapper is never the same as anything,
        /// including another dead one.
        /// </summary>
        private static bool Same(
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase left,
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase right)
            => Alive(left) && Alive(right) && left.Pointer == right.Pointer;
        /// <summary>
        /// A null wrapper gives zero, while a collected one throws, so a snapshot never records an
        /// address from an expired wrapper.
        /// </summary>
        private static IntPtr Pointer(
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase value)
        {
            if (value == null) return IntPtr.Zero;
            if (value.WasCollected) throw new InvalidOperationException("A captured native wrapper expired.");
            return value.Pointer;
        }

        /// <summary>
        /// Every Require failure is an InvalidOperationException. The public entry points catch it
        /// and turn it into a rejection or a Fail.
        /// </summary>
        private static void Require(bool condition, string detail)
        {
            if (!condition) throw new InvalidOperationException(detail);
        }
    }
}
