/*
 * Freezes player inventory custody around a dropped-inventory (death bag) action, and later either
 * resumes it or rebuilds it. InventoryLifecycleHold.Capture records three things: the source's
 * retained inventory receipt, a snapshot of the bag, and the serialized player save. TryCancel
 * releases the freeze only if all three still match. TryReconstruct builds a new
 * PlayerInventoryEnforcement on a replacement bridge, once TryObserveReconstruction has confirmed
 * an empty bag and unchanged data. HeldOnlySource.TryPrepareForcedRestore checks the native
 * previous and next equipment arrays, then records which hands a forced drop must restore and how
 * many callbacks to expect.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Inventory;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Player.Actions;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable {

    /// <summary>
    /// Bundles an owner, a fade direction, a blend time and a layer. Each positional parameter is
    /// re-declared as an init property seeded from that parameter.
    /// </summary>
    private readonly record struct ConsumptionFadeFactoryState(
        PlayerInventoryEnforcement Owner,
        bool FadeIn,
        float BlendTime,
        int Layer
    ) {
        public PlayerInventoryEnforcement Owner { get; init; } = Owner;
        public bool FadeIn { get; init; } = FadeIn;
        public float BlendTime { get; init; } = BlendTime;
        public int Layer { get; init; } = Layer;
    }

    /// <summary>
    /// Holds one freeze of a source's inventory across a bag retrieval. It completes at most once,
    /// by TryCancel or TryReconstruct setting IsCompleted, and every later call is refused through
    /// Held.
    /// </summary>
    public sealed class InventoryLifecycleHold {
        private readonly PlayerInventoryEnforcement _source;
        internal readonly PlayerRetrieveDroppedInventoryAction _action;
        internal InventoryDeath.BagSnapshot _bag;
        private PlayerInventoryBaseline _inventory;
        private string _playerSave;
        private bool _captured, _working;
        public InventoryDeathBoundary Boundary { get; }
        public bool IsCompleted { get; private set; }
        public bool HasCapturedOriginalData => _captured;
        /// <summary>
        /// Pointers that this hold's Capture added to the source's paused modules. Cancelling
        /// removes only these, so modules that were already paused before Capture stay paused.
        /// </summary>
        private readonly HashSet<nint> _extraModules = [];

        internal InventoryLifecycleHold(
            PlayerInventoryEnforcement source,
            PlayerRetrieveDroppedInventoryAction action,
            InventoryDeathBoundary boundary
        ) {
            _source = source;
            _action = action;
            Boundary = boundary;
        }

        internal void Capture() {
            // Capture starts only from a source that still matches its last exact receipt, so the
            // frozen baseline is a verified one.
            if (!_source.Unchanged()) throw new InvalidOperationException(
                "Native inventory differs from its last exact receipt.");
            _inventory = _source._currentSnapshot;
            _bag = new(_action, _source._inventory);
            // The keys are copied before any retention so the finally block can tell new pointers
            // from old ones.
            var preexisting = new HashSet<nint>(_source._pausedModules.Keys);
            try {
                foreach (var instance in _bag.Instances) {
                    // Any bag instance that is also a source item with positive quantity is
                    // refused, because one unique item must not be in two custodies at once.
                    foreach (var client in _source._sourceItems)
                        if (client.Quantity > 0 && InventoryDeath.Same(instance, client.Instance))
                            throw new InvalidOperationException(
                                "A unique item is still present in both bag and player custody.");
                    _source.RetainPausedModules(instance);
                }
            } finally {
                // This runs even when the duplicate check throws part way, so the modules retained
                // up to that point are still recorded as this hold's extras.
                foreach (var pointer in _source._pausedModules.Keys)
                    if (!preexisting.Contains(pointer)) _extraModules.Add(pointer);
            }
            // The save is captured after the bag snapshot. _captured is then set before the
            // recheck, because Unchanged is always false until it is set. The recheck catches any
            // change made while capture was running.
            _playerSave = InventoryDeath.CapturePlayerSave(_source._inventory);
            _captured = true;
            if (!Unchanged()) throw new InvalidOperationException(
                "Inventory or bag changed during preservation.");
        }

        /// <summary>
        /// The hold acts only on the source's thread, while the source is busy with this exact hold
        /// and its lifetime holds. _working blocks nested entry during an operation. Once
        /// TryReconstruct repoints _guard to the new endpoint, this hold is no longer Held.
        /// </summary>
        private bool Held => _source.OnThread && !IsCompleted && !_working
            && _source._busy && _source._inventoryLifecycleHold == this
            && ReferenceEquals(_guard, _source) && _source.SourceLifetime();

        /// <summary>
        /// Compares a fresh retained capture against the frozen plan, the bag against the action,
        /// and the save as JSON. All three must match.
        /// </summary>
        private bool Unchanged() =>
            _captured && _source.SourceLifetime()
            && _inventory.LocalMatches(
                PlayerInventoryBaseline.CaptureRetained(_inventory.Plan))
            && _bag.Matches(_action)
            && PlayerInventoryBaseline.JsonEqual(_playerSave,
                InventoryDeath.CapturePlayerSave(_source._inventory));

        public bool TryCancel(out string detail) {
            detail =
                "Only unchanged original client data and its still-current bridge may resume.";
            // Cancel applies only while the old source is live, not faulted and still current,
            // which is the reverse of reconstruction's requirement that it be disposed.
            if (!Held || _source.IsDisposed || _source.IsFaulted ||
                    !_source.Current()) return false;
            _working = true;
            try {
                // The check repeats after _working is set, so state that changed between the first
                // check and now is refused.
                if (!Unchanged() || !_source.Current()) return false;
                foreach (var pointer in _extraModules)
                    _source._pausedModules.Remove(pointer);
                _extraModules.Clear();
                _source._inventoryLifecycleHold = null;
                _source.ReleaseLifecycleQueue();
                IsCompleted = true;
                // Detail is written to both the out parameter and the source, so the source
                // reports the outcome too.
                detail = _source.Detail =
                    "Unchanged client inventory resumed; cancelled unsent intent was not replayed.";
                return true;
            } catch (Exception ex) {
                // Any exception leaves IsCompleted false, so the freeze stays and the caller may
                // try again.
                detail = "Inventory cancellation refused; freeze retained: " + ex.Message;
                return false;
            } finally {
                _working = false;
            }
        }

        public bool TryObserveReconstruction(
            PlayerBridge replacement,
            out PlayerInventoryBaseline observation,
            out string detail
        ) {
            observation = null;
            detail =
                "Reconstruction requires the retired old bridge, unchanged original data and an empty death bag.";
            // Reconstruction needs the old source already disposed and not faulted, and the
            // replacement must be accepted by NextBridge as the bridge that follows the old one.
            if (!Held || !_source.IsDisposed || _source.IsFaulted ||
                    !InventoryDeath.NextBridge(_source._bridge, replacement, false)) return false;
            _working = true;
            try {
                // The replacement's native target must be the local player entity with isOwner
                // false, the data must be unchanged, and the bag must be empty.
                if (!replacement.TryReadCurrentTarget(out var nativeTarget) ||
                        nativeTarget.isOwner ||
                        LocalPlayer.Entity?.Pointer != nativeTarget.Pointer ||
                            !Unchanged() || _bag.HasContents) return false;
                var candidate = PlayerInventoryBaseline.CaptureRetained(replacement.Plan);
                // Unchanged and the target pointer are checked again after capture, so a change or
                // a target swap during CaptureRetained discards the candidate.
                if (!Unchanged() || !replacement.TryReadCurrentTarget(out var current) ||
                        current.Pointer != nativeTarget.Pointer) return false;
                observation = candidate;
                detail =
                    "Exact retained client data observed for replacement; explicit server custody matching remains required.";
                return true;
            } catch (Exception ex) {
                detail = "Inventory reconstruction observation refused: " + ex.Message;
                return false;
            } finally {
                _working = false;
            }
        }

        public bool TryReconstruct(
            PlayerBridge replacement,
            string approvedFingerprint,
            out PlayerInventoryEnforcement endpoint,
            out string detail
        ) {
            endpoint = null;
            // Observation runs before _working is set, because it checks Held itself and would
            // fail with _working true. The observed fingerprint must equal exactly the one the
            // caller approved.
            if (!TryObserveReconstruction(replacement, out var observed, out detail) ||
                    observed.Fingerprint != approvedFingerprint) return false;
            _working = true;
            PlayerInventoryEnforcement candidate = null;
            try {
                // The new endpoint is seeded from the observed baseline and shares the old
                // source's native inventory, manager, root and original entity.
                candidate = new(observed) {
                    _inventory = _source._inventory,
                    _manager = _source._manager,
                    _root = _source._root,
                    _originalEntity = _source._originalEntity,
                };
                // Counts stowed entries seen per item id so that repeated ids take successive
                // unique instances. For example, two stowed entries for id 7 get
                // UniqueInstances[0], then UniqueInstances[1].
                var nextInstances = new Dictionary<int, int>();
                foreach (var entry in observed.Entries) {
                    ItemInstance instance = null;
                    if (Stowed(entry) && entry.Modules != null) {
                        nextInstances.TryGetValue(entry.ItemId, out var next);
                        instance = candidate._manager._itemsMap[entry.ItemId]
                            .UniqueInstances[next];
                        nextInstances[entry.ItemId] = next + 1;
                    } else if (entry.EquipmentSlot >= 0)
                        instance = candidate._inventory._equipmentSlots[entry.EquipmentSlot];
                    else if (entry.ClothingSlots != 0 && entry.Modules != null) {
                        // Scans the clothing hookups for one whose slot value and item id both
                        // match. If several match, the last one wins.
                        var slots =
                            LocalPlayer.ClothingSystem._clothingHookupData.GetEnumerator();
                        while (slots.MoveNext())
                            if ((int)slots.Current.Slot == entry.ClothingSlots &&
                                    entry.ItemId == slots.Current.ItemInstance?._itemID)
                                instance = slots.Current.ItemInstance;
                    }
                    // An entry with modules must resolve to a concrete instance. An entry without
                    // modules may stay null.
                    if (entry.Modules != null && instance == null)
                        throw new InvalidOperationException(
                            "Exact reconstruction instance is unavailable.");
                    candidate.RetainPausedModules(instance);
                    candidate._sourceItems.Add(new(entry, instance));
                }
                // Binding is bracketed by unchanged checks so that a change during TryBindSource
                // also rejects the candidate, which is then disposed.
                if (!Unchanged() ||
                        !candidate.TryBindSource(replacement, out detail) ||
                        !Unchanged()) {
                    candidate.Dispose();
                    return false;
                }
                // Registering the endpoint and repointing _guard makes this hold stop being Held.
                // IsCompleted closes it.
                Active.Add(candidate);
                _guard = candidate;
                IsCompleted = true;
                endpoint = candidate;
                detail =
                    "Client custody endpoint reconstructed without changing native data; exact replacement handshake pending.";
                return true;
            } catch (Exception ex) {
                // The candidate is null here when its construction threw, so nothing is disposed
                // in that case.
                candidate?.Dispose();
                detail = "Client inventory reconstruction failed; original freeze retained: " + ex.Message;
                return false;
            } finally {
                _working = false;
            }
        }
    }

    public sealed partial class HeldOnlySource : IDisposable {
        /// <summary>
        /// One entry per hand of a prepared forced restore. It stays null until
        /// TryPrepareForcedRestore succeeds, and a second preparation is refused while it is set.
        /// </summary>
        private HeldOnlySource.ForcedHand[] _forcedHands;
        private ItemInstance _forcedUnchangedLeft;
        private PlayerHeldOnlyAuthority.RepresentativeIdentity _forcedUnchangedLeftIdentity;
        private nint _forcedPreviousArray;
        internal int _forcedCalls, _forcedExpectedCalls;
        private bool _unownedForcedCallback;
        /// <summary>
        /// The epoch counts unowned forced callbacks. It is checked against ulong.MaxValue before
        /// each increment, so it never wraps.
        /// </summary>
        private ulong _forcedCallbackEpoch, _dispatchedForcedCallbackEpoch;
        private ItemInstance _compoundPrevious;
        private PlayerHeldOnlyAuthority.RepresentativeIdentity _compoundPreviousIdentity;
        private ulong _compoundKey;
        private EquipmentIntent _compoundEquip;
        private bool _compoundPrepared, _compoundRestoreRequested;
        private bool _compoundPreviousCleared;
        private nint _compoundPreviousArray;
        internal readonly PlayerInventory Inventory;
        internal readonly HeldOnlyItemController Controller;
        internal readonly GameObject Root;
        internal readonly FirstPersonCharacter Character;
        internal readonly Vitals Vitals;
        internal readonly Transform Camera;
        private readonly nint _catalog;
        private readonly nint[] _entries;
        private readonly nint[] _renderers;
        private readonly PlayerHeldOnlyAuthority.CatalogItem[] _definitions;
        internal PlayerInventoryEnforcement InventoryOwner;
        internal PlayerBridge Bridge;
        internal PlayerHeldOnlyAuthority.NativeCommand Command;
        internal ItemInstance LiftItem;
        internal PlayerHeldOnlyAuthority.RepresentativeIdentity LiftIdentity;
        internal bool EntryPermit, EntryDone, StrengthSeen;
        internal int RemovalCount, MidActionPhases, DropStarts;
        internal float Strength;
        internal nint Added, Removed;
        private ulong _lastTransaction;
        private PlayerHeldOnlyAuthority.Snapshot _settled;
        private PlayerHeldOnlyAuthority.NativeReceipt _receipt;
        private PlayerHeldOnlyAuthority.NativeCommand _lastCommand;
        private bool _inventoryBusyHeld;
        internal bool HasUnownedForcedCallback => _unownedForcedCallback;
        internal bool ForcedCallbacksComplete =>
            _forcedHands != null && _forcedCalls == _forcedExpectedCalls;
        /// <summary>
        /// A hand counts as settled when its slot holds exactly the recorded item, where two nulls
        /// match. A recorded item also needs its equip intent Settled and its previous-item clear
        /// done. The left hand is skipped when the left item was kept.
        /// </summary>
        internal bool ForcedEquipmentSettled {
            get {
                if (!ForcedCallbacksComplete || !ForcedHandIdentitiesCurrent()) return false;
                foreach (var hand in _forcedHands) {
                    if (hand.Request.Slot == 1 &&
                            _forcedUnchangedLeft != null) continue;
                    var current =
                        Inventory._equipmentSlots[hand.Request.Slot];
                    if ((current?.Pointer ?? 0) == (hand.Item?.Pointer ?? 0) &&
                            (hand.Item == null ||
                            (hand.Equip?.ReadState() == EquipmentIntentState.Settled &&
                            hand.PreviousCleared))) continue;
                    return false;
                }
                return true;
            }
        }

        internal void NoteUnownedForcedCallback(HeldOnlyItemController controller) {
            // Only callbacks for this source's own controller, made while it holds something, are
            // counted.
            if (controller?.Pointer == Controller.Pointer && controller._heldCount > 0) {
                if (_forcedCallbackEpoch == ulong.MaxValue) {
                    Fault("Unowned forced callback epoch exhausted; retain its custody.");
                    return;
                }
                _forcedCallbackEpoch++;
                _unownedForcedCallback = true;
            }
        }

        internal bool TryPrepareForcedRestore(
            out PlayerHeldOnlyRoute.ForcedHandRequest[] requests,
            out string detail
        ) {
            requests = null;
            detail =
                "Forced drop requires exact previous hands and their existing equipment owners.";
            // Preparation needs a live lifetime, no earlier preparation, something held, an empty
            // right hand, and a six-entry next array whose slots 0 and 1 are empty.
            if (!Lifetime(true, true) ||
                    _forcedHands != null || Controller._heldCount <= 0 ||
                    Inventory.RightHandItem != null ||
                    Inventory._equipmentSlotsNext == null ||
                    ((Il2CppArrayBase<ItemInstance>)Inventory._equipmentSlotsNext).Length != 6 ||
                    ((Il2CppArrayBase<ItemInstance>)Inventory._equipmentSlotsNext)[1] != null ||
                    ((Il2CppArrayBase<ItemInstance>)Inventory._equipmentSlotsNext)[0] != null) return false;
            var previous = Inventory._equipmentSlotsPrevious;
            if (previous == null || ((Il2CppObjectBase)previous).WasCollected ||
                    ((Il2CppArrayBase<ItemInstance>)previous).Length != 6) return false;
            var right = ((Il2CppArrayBase<ItemInstance>)previous)[0];
            // An empty previous right slot is accepted only if the inventory owns the fixed item
            // id passed to Owns.
            if (right == null && !Inventory.Owns(
                402,
                null)) {
                detail = "Native previous-right fallback has no concrete held equipment owner.";
                return false;
            }
            var hands = new ForcedHand[2];
            var left = Inventory.LeftHandItem;
            // A kept left item must be live and must not require both hands.
            if (left != null && (((Il2CppObjectBase)left).WasCollected ||
                    !Live(left.Data) || left.Data._requiresBothHands)) return false;
            // hands[0] targets slot 1 (left) and hands[1] targets slot 0 (right). When a left item
            // is already held, the left request carries no item.
            for (int i = 0; i < hands.Length; i++) {
                var slot = i == 0 ? 1 : 0;
                var item = i == 0 && left != null ? null : previous[slot];
                SourceItem source = null;
                if (item != null) {
                    // Exactly one stowed source with positive quantity may match the id. It must
                    // be this same native instance and have quantity 1, otherwise preparation
                    // fails.
                    foreach (var candidate in InventoryOwner._sourceItems)
                        if (candidate.Entry.ItemId == item._itemID &&
                                Stowed(candidate.Entry) && candidate.Quantity > 0) {
                            if (source != null || candidate.Instance?.Pointer != item.Pointer ||
                                    candidate.Quantity != 1) return false;
                            source = candidate;
                        }
                    if (source == null || !SupportsHeldStow(item.Data) ||
                            (int)item.Data._equipmentSlot != slot ||
                            item.Data._requiresBothHands ||
                            item.Data._firstLookRequiresBothHands ||
                            !PlayerInventoryBaseline.MatchesInstance(source.Entry, item))
                        return false;
                }
                // A hand with no item gets key 0, item id 0 and a null module hash in its request.
                hands[i] = new() {
                    Item = item,
                    Identity = item == null ? null :
                        new PlayerHeldOnlyAuthority.RepresentativeIdentity(item),
                    Request = new(slot, (ulong)(source != null ? (long)source.Entry.Key : 0L),
                        item?._itemID ?? 0, source == null ? null :
                        PlayerInventoryWire.HashModules(source.Entry.Modules))
                };
            }
            // The compound restore is prepared before any forced state is stored, so a failure
            // here leaves the fields untouched.
            if (!TryPrepareCompoundRestore(false, out detail)) return false;
            _forcedPreviousArray = ((Il2CppObjectBase)previous).Pointer;
            _forcedUnchangedLeft = left;
            _forcedUnchangedLeftIdentity = left == null ? null :
                new PlayerHeldOnlyAuthority.RepresentativeIdentity(left);
            _forcedHands = hands;
            _forcedCalls = 0;
            // Tracing the rule: with no left item three callbacks are expected, and with a kept
            // left item two.
            _forcedExpectedCalls = left == null ? 3 : 2;
            requests = [hands[0].Request, hands[1].Request];
            return true;
        }
    }
}
