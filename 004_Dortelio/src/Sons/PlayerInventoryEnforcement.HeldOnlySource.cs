/*
 * Equips the previous-hand item again after a held-only source drops its load, using one equip
 * request sent through the owning inventory enforcement and waiting for a matching server/native
 * receipt. TryPrepareCompoundRestore captures the previous right-hand donor, its identity, key and
 * module hash, and marks the inventory busy. TryPumpCompoundRestore, or TryPumpForcedRestore for
 * forced drops, is then polled: it builds the equip request once, pumps the owner, and clears
 * previous-slot memory once the equip settles. CompoundFrameMatches ties incoming frames to that
 * pending equip, and TryBind attaches the source to one bridge and enforcement, which disposes it
 * when the bridge retires.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Save;
using SonsSdk;
using TheForest.Items.Inventory;
using TheForest.Items.Special;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement
{
    public sealed partial class HeldOnlySource : IDisposable
    {
        /// <summary>
        /// As in TryPrepareForcedRestore: the previous right hand is slot 0 and the left hand slot
        /// 1, and owning item 402 (the lantern) stands in for an empty previous right hand.
        /// </summary>
        private static class SlotIndex
        {
            internal const int RightHand = 0;
            internal const int LeftHand = 1;
            internal const int Lantern = 402;
        }

        /// <summary>
        /// True only while forced state exists and the native previous-slot array is the same
        /// object that was captured. The next left slot must be filled or the lantern owned. An
        /// unchanged left hand must still match both its identity and the live left-hand item.
        /// Every other forced hand's previous slot must hold exactly its item, or be empty once
        /// PreviousCleared is set, and that item's identity must still match.
        /// </summary>
        internal bool ForcedHandIdentitiesCurrent() => _forcedHands is not null && Inventory._equipmentSlotsPrevious?.Pointer == _forcedPreviousArray &&
            (Inventory._equipmentSlotsNext[1] is not null || Inventory.Owns(SlotIndex.Lantern)) &&
            (_forcedUnchangedLeft is null || (_forcedUnchangedLeftIdentity?.Matches(_forcedUnchangedLeft) == true && Inventory.LeftHandItem?.Pointer == _forcedUnchangedLeft.Pointer)) &&
            Array.TrueForAll(_forcedHands, forced => forced.Request.Slot == SlotIndex.LeftHand && _forcedUnchangedLeft is not null || ((Inventory._equipmentSlotsPrevious[forced.Request.Slot]?.Pointer ?? IntPtr.Zero) == (forced.PreviousCleared ? IntPtr.Zero : forced.Item?.Pointer ?? IntPtr.Zero) && (forced.Item is null || forced.Identity?.Matches(forced.Item) == true)));

        /// <summary>
        /// Returns at the first forced hand with an equip intent whose request agrees on key, item,
        /// before-quantity and module fingerprint, with quantity 1 and no equipment options. Later
        /// hands are not consulted, and a frame matching no hand is false.
        /// </summary>
        private bool ForcedFrameMatches(in PlayerInventoryFrame frame)
        {
            if (_forcedHands is null) return false;
            foreach (var forced in _forcedHands)
            {
                if (forced.Equip is null) continue;
                PlayerInventoryFrame request = forced.Equip.RequestFrame;
                if (frame.Key != request.Key || frame.ItemId != request.ItemId || frame.Quantity != 1 || frame.BeforeQuantity != request.BeforeQuantity || frame.ModuleFingerprint != request.ModuleFingerprint || frame.EquipmentOptions != 0) continue;
                // Accept and reject replies must equal the request in every field except Kind.
                if (frame.Kind is PlayerInventoryMessage.EquipRequestAccepted or PlayerInventoryMessage.EquipRequestRejected)
                    return frame == request with { Kind = frame.Kind };
                if (forced.Equip.Receipt is { } receipt)
                    return (frame.Kind is PlayerInventoryMessage.EquipHeld or PlayerInventoryMessage.EquipCommitted) && frame.Transaction == receipt.Transaction;
                // Before a receipt exists: if the owner's source equip frame is at or below the
                // receipt floor, any transaction above the floor matches; otherwise only that
                // exact transaction does. With floor 10, a source frame of 8 accepts frame 11, and
                // a source frame of 12 accepts only 12.
                return frame.Kind is PlayerInventoryMessage.EquipHeld or PlayerInventoryMessage.EquipCommitted &&
                    (InventoryOwner._sourceEquipFrame.Transaction <= forced.Equip.ReceiptFloor ? frame.Transaction > forced.Equip.ReceiptFloor : frame.Transaction == InventoryOwner._sourceEquipFrame.Transaction);
            }
            return false;
        }

        /// <summary>
        /// After this runs, ForcedHandIdentitiesCurrent and ForcedFrameMatches both return false.
        /// </summary>
        private void ClearForcedEquipment()
        {
            _forcedHands = null;
            _forcedUnchangedLeft = null;
            _forcedUnchangedLeftIdentity = null;
            _forcedPreviousArray = IntPtr.Zero;
            _forcedCalls = _forcedExpectedCalls = 0;
        }
        /// <summary>
        /// True only while this source is prepared and holds the busy flag the owner also shows,
        /// and no custody command is outstanding. The owner must have no pending, grant, intake,
        /// equip or stow work or native reservation, no writer may be active, and the owner must be
        /// armed and current.
        /// </summary>
        private bool CompoundRequestReady => _compoundPrepared && _inventoryBusyHeld && InventoryOwner._busy && Command is null && !InventoryOwner._hasPending &&
            !InventoryOwner._hasIncomingGrant && !InventoryOwner._intakePending && !InventoryOwner.SourceEquipPending && !InventoryOwner.SourceStowPending && !InventoryOwner._requestingEquip && !InventoryOwner._requestingStow &&
            !InventoryOwner._nativeEquipReserved && !InventoryOwner._nativeStowReserved && _writerDepth == 0 && InventoryOwner.IsArmed && InventoryOwner.Current();
        internal ulong CompoundKey => _compoundKey;
        internal int CompoundItemId => _compoundPrevious?._itemID ?? 0;
        internal string CompoundModules { get; private set; }
        /// <summary>
        /// Forced mode defers to ForcedEquipmentSettled. Otherwise the equipment is settled when
        /// nothing was prepared, or when previous memory is as captured and either there is no
        /// donor, or the donor's memory was cleared, it sits in the right hand and its intent reads
        /// Settled.
        /// </summary>
        internal bool CompoundEquipmentSettled => _forcedHands is not null ? ForcedEquipmentSettled :
            (!_compoundPrepared || CompoundPreviousCurrent() &&
            (_compoundPrevious is null || (_compoundPreviousCleared && Inventory.RightHandItem?.Pointer == _compoundPrevious.Pointer && _compoundEquip?.ReadState() == EquipmentIntentState.Settled)));
        /// <summary>
        /// When no restore was requested this is trivially true. Otherwise the previous array must
        /// be the captured native object, and slot 0 must be empty after clearing or still hold the
        /// donor before it. The donor's identity must still match, or, with no donor, the lantern
        /// must still be owned.
        /// </summary>
        private bool CompoundPreviousCurrent() => !_compoundRestoreRequested || (Inventory._equipmentSlotsPrevious?.Pointer == _compoundPreviousArray &&
            (_compoundPreviousCleared ? Inventory._equipmentSlotsPrevious[0] is null : Inventory._equipmentSlotsPrevious[0]?.Pointer == _compoundPrevious?.Pointer) &&
            (_compoundPrevious is null ? Inventory.Owns(SlotIndex.Lantern) : _compoundPreviousIdentity.Matches(_compoundPrevious)));

        internal bool TryPrepareCompoundRestore(bool restore, out string detail)
        {
            detail = "Compound drop requires a module-free held donor and exact idle previous-hand custody.";
            // Needs a live lifetime, no command, no earlier preparation, a ready owner and the
            // double-hand view.
            if (!Lifetime(true) || Command is not null || _compoundPrepared || !InventoryOwner.HeldOnlySourceReady || Inventory._currentView != PlayerInventory.PlayerViews.DOUBLE_HAND) return false;
            var stowed = Controller._heldItemInstance;
            // The held donor must have a live, empty module list.
            if (stowed is null || stowed.WasCollected || stowed._modules is null || stowed._modules.WasCollected || stowed._modules.Count != 0) return false;
            if (restore)
            {
                var previous = Inventory._equipmentSlotsPrevious;
                // Both native slot arrays must be live with six entries. The right hand and both
                // next hand slots must be empty.
                if (previous is null || previous.WasCollected || previous.Length != 6 || Inventory.RightHandItem is not null || Inventory._equipmentSlotsNext is null ||
                    Inventory._equipmentSlotsNext.WasCollected || Inventory._equipmentSlotsNext.Length != 6 || Inventory._equipmentSlotsNext[1] is not null || Inventory._equipmentSlotsNext[0] is not null) return false;
                if (Inventory.LeftHandItem is null && previous[SlotIndex.LeftHand] is not null)
                {
                    detail = "Last-item previous-left restoration needs the two-hand compound owner.";
                    return false;
                }
                // A present left item must be live and usable with one hand.
                if (Inventory.LeftHandItem is not null && (!Live(Inventory.LeftHandItem.Data) || Inventory.LeftHandItem.Data._requiresBothHands)) return false;
                var donor = previous[SlotIndex.RightHand];
                if (donor is null && !Inventory.Owns(SlotIndex.Lantern))
                {
                    detail = "Native previous-right fallback has no concrete held equipment owner.";
                    return false;
                }
                if (donor is not null)
                {
                    SourceItem stow = null;
                    // The donor must map to exactly one stowed source item of quantity 1; a second
                    // match rejects, so ambiguous custody is never chosen.
                    foreach (var item in InventoryOwner._sourceItems)
                        if (item.Instance?.Pointer == donor.Pointer && item.Quantity == 1 && Stowed(item.Entry))
                        {
                            if (stow is not null) return false;
                            stow = item;
                        }
                    if (stow is null || !SupportsHeldStow(donor.Data) || donor.Data._requiresBothHands || donor.Data._firstLookRequiresBothHands || !PlayerInventoryBaseline.MatchesInstance(stow.Entry, donor)) return false;
                    _compoundPrevious = donor;
                    _compoundPreviousIdentity = new(donor);
                    _compoundKey = stow.Entry.Key;
                    CompoundModules = PlayerInventoryWire.HashModules(stow.Entry.Modules);
                }
                // The array pointer lets later checks detect that the native previous array was
                // replaced.
                _compoundPreviousArray = previous.Pointer;
                _compoundRestoreRequested = true;
            }
            _compoundPrepared = true;
            // With restore false, only this busy hold is taken and no donor is captured, so the
            // compound state stays trivially settled.
            InventoryOwner._busy = _inventoryBusyHeld = true;
            detail = "Exact previous hand retained; no equipment or inventory guard was opened.";
            return true;
        }

        /// <summary>
        /// Polled repeatedly: false means keep waiting or a fault was recorded, true means the
        /// donor is equipped again or there was none.
        /// </summary>
        internal bool TryPumpCompoundRestore(out PlayerInventoryReceipt? receipt, out string detail)
        {
            receipt = null; detail = FailureReason ?? "Compound equipment awaits its exact server/native receipt.";
            // Nothing proceeds until a receipt is captured and a command exists.
            if (!_compoundPrepared || !TryCaptureReceipt(out var nativeReceipt, out detail) || Command is null) return false;
            try
            {
                if (!CompoundPreviousCurrent()) throw new InvalidOperationException("Previous-right custody changed during its compound drop.");
                // With no donor there is nothing to equip, so success comes at once.
                if (_compoundPrevious is null) return true;
                if (_compoundPrevious is not null && (!_compoundPreviousIdentity.Matches(_compoundPrevious) || Command.After.State.Count != 0)) throw new InvalidOperationException("Previous-hand identity changed or held load is not empty.");
                var owner = InventoryOwner;
                if (_compoundEquip is null)
                {
                    // The request is built only while the owner is idle and unchanged and the
                    // donor's native right-hand slot can be read; otherwise the next poll retries.
                    // The MaxValue guard keeps the pre-increment below from wrapping.
                    if (!owner._busy || !owner.Unchanged() || _writerDepth != 0 || owner.SourceEquipPending || owner.SourceStowPending || owner._requestingEquip || owner._nativeEquipReserved || owner._hasIncomingGrant || owner._intakePending || owner._nextEquipRequest == ulong.MaxValue || !owner.TryReadNativeEquipSlot(_compoundPrevious, 0, out var slot)) return false;
                    var item = owner._sourceItems.Find(item => item.Entry.Key == _compoundKey);
                    if (item is null || !Stowed(item.Entry) || item.Quantity != 1 || item.Instance?.Pointer != _compoundPrevious?.Pointer || !PlayerInventoryBaseline.MatchesInstance(item.Entry, _compoundPrevious)) return false;
                    // Pre-increment assigns the next request number. The frame carries the plan id
                    // and generation, network id, baseline fingerprint, key, item id, quantity 1,
                    // native slot and module hash.
                    owner._nativeEquipRequest = new(owner._baseline.Plan.Id, owner._baseline.Plan.Generation, Bridge.NetworkId, owner._baseline.Fingerprint, ++owner._nextEquipRequest, _compoundKey, item.Entry.ItemId, 1, slot, PlayerInventoryMessage.EquipRequest, CompoundModules);
                    owner._requestingEquip = true; owner._equipRequestStarted = System.Diagnostics.Stopwatch.GetTimestamp(); owner._equipRequestSent = 0;
                    _compoundEquip = new(owner, _compoundPrevious, owner._nativeEquipRequest, owner._lastReceived);
                    // Installing the intent on the owner lets the owner's pumps drive and resolve
                    // it.
                    owner._equipmentIntent = _compoundEquip;
                }
                owner.PumpNativeEquipRequest();
                owner.PumpEquip();
                // Resends the last reply once RetryTicks of Stopwatch ticks have passed since the
                // last send while the source equip is still pending.
                if (owner.SourceEquipPending && System.Diagnostics.Stopwatch.GetTimestamp() - owner._sent >= RetryTicks)
                    owner.Send(owner._lastReply, true);
                var state = _compoundEquip.ReadState();
                // Refusal or an unconfirmed state is turned into a fault by the catch below.
                if (state is EquipmentIntentState.Refused or EquipmentIntentState.Unconfirmed) throw new InvalidOperationException(_compoundEquip.Detail);
                if (state != EquipmentIntentState.Settled) return false;
                receipt = _compoundEquip.Receipt;
                // A settled intent whose receipt is not an applied equipment equip, or a right
                // hand not holding the donor, keeps the caller waiting.
                if (receipt is not { Applied: true, IsEquipmentEquip: true } || Inventory.RightHandItem?.Pointer != _compoundPrevious?.Pointer) return false;
                if (!_compoundPreviousCleared)
                {
                    // Cleared only once, then read back so a write that did not hold becomes a
                    // fault.
                    Inventory._equipmentSlotsPrevious[0] = null;
                    _compoundPreviousCleared = true;
                    if (Inventory._equipmentSlotsPrevious[0] is not null) throw new InvalidOperationException("Previous-right memory did not clear after equipment settlement.");
                }
                return true;
            }
            catch (Exception exception) { Fault(exception.Message); detail = FailureReason; return false; }
        }

        /// <summary>
        /// The forced-drop counterpart of TryPumpCompoundRestore. Hands are restored in position
        /// order with one equip intent at a time, so the right hand (position 1) is requested only
        /// after the left (position 0) has settled. A settled hand's previous-slot memory is cleared
        /// and read back. Transactions holds each position's settled transaction, or 0 for a hand
        /// that needed no equip.
        /// </summary>
        internal bool TryPumpForcedRestore(out ulong[] transactions, out string detail)
        {
            transactions = null; detail = FailureReason ?? "Forced equipment awaits its exact server/native receipts.";
            // Needs preparation, forced state, a captured receipt and a command before any hand is
            // pumped.
            if (!_compoundPrepared || _forcedHands is null || !TryCaptureReceipt(out _, out detail) || Command is null) return false;
            try
            {
                if (!ForcedHandIdentitiesCurrent()) throw new InvalidOperationException("Previous-hand custody changed during its forced drop.");
                // Each hand's item must be back in stowed custody, so the held load must be empty.
                if (Command.After.State.Count != 0) throw new InvalidOperationException("Held load is not empty after the forced drop.");
                var owner = InventoryOwner;
                foreach (var hand in _forcedHands)
                {
                    // An empty request, or a left hand that kept its item, needs no equip.
                    if (hand.Item is null || hand.Request.Slot == SlotIndex.LeftHand && _forcedUnchangedLeft is not null) continue;
                    if (hand.Equip is null)
                    {
                        // Same readiness gate as the compound path, with the native slot read for
                        // this hand's slot index. Failing it returns false and leaves later hands
                        // unrequested.
                        if (!owner._busy || !owner.Unchanged() || _writerDepth != 0 || owner.SourceEquipPending || owner.SourceStowPending || owner._requestingEquip || owner._nativeEquipReserved || owner._hasIncomingGrant || owner._intakePending || owner._nextEquipRequest == ulong.MaxValue || !owner.TryReadNativeEquipSlot(hand.Item, hand.Request.Slot, out var slot)) return false;
                        var item = owner._sourceItems.Find(item => item.Entry.Key == hand.Request.Key);
                        if (item is null || !Stowed(item.Entry) || item.Quantity != 1 || item.Instance?.Pointer != hand.Item.Pointer || !PlayerInventoryBaseline.MatchesInstance(item.Entry, hand.Item)) return false;
                        // BeforeQuantity carries the hand slot, as the server's forced matcher expects.
                        owner._nativeEquipRequest = new(owner._baseline.Plan.Id, owner._baseline.Plan.Generation, Bridge.NetworkId, owner._baseline.Fingerprint, ++owner._nextEquipRequest, hand.Request.Key, item.Entry.ItemId, 1, slot, PlayerInventoryMessage.EquipRequest, hand.Request.Modules);
                        owner._requestingEquip = true; owner._equipRequestStarted = System.Diagnostics.Stopwatch.GetTimestamp(); owner._equipRequestSent = 0;
                        hand.Equip = new(owner, hand.Item, owner._nativeEquipRequest, owner._lastReceived);
                        owner._equipmentIntent = hand.Equip;
                    }
                    owner.PumpNativeEquipRequest();
                    owner.PumpEquip();
                    if (owner.SourceEquipPending && System.Diagnostics.Stopwatch.GetTimestamp() - owner._sent >= RetryTicks)
                        owner.Send(owner._lastReply, true);
                    var state = hand.Equip.ReadState();
                    if (state is EquipmentIntentState.Refused or EquipmentIntentState.Unconfirmed) throw new InvalidOperationException(hand.Equip.Detail);
                    // An unsettled hand returns at once, which is what keeps one equip intent
                    // active at a time.
                    if (state != EquipmentIntentState.Settled) return false;
                    // The live equipment slot for this hand, not only the right hand, must now
                    // hold the item.
                    if (hand.Equip.Receipt is not { Applied: true, IsEquipmentEquip: true } || Inventory._equipmentSlots[hand.Request.Slot]?.Pointer != hand.Item.Pointer) return false;
                    if (!hand.PreviousCleared)
                    {
                        Inventory._equipmentSlotsPrevious[hand.Request.Slot] = null;
                        hand.PreviousCleared = true;
                        if (Inventory._equipmentSlotsPrevious[hand.Request.Slot] is not null) throw new InvalidOperationException("Previous-hand memory did not clear after equipment settlement.");
                    }
                }
                // All hands are checked together again before the result is reported.
                if (!ForcedEquipmentSettled) return false;
                // If the first hand needed no equip and the second settled with transaction 42,
                // transactions is {0, 42}.
                transactions = Array.ConvertAll(_forcedHands, hand => hand.Equip?.Receipt?.Transaction ?? 0UL);
                return true;
            }
            catch (Exception exception) { Fault(exception.Message); detail = FailureReason; return false; }
        }

        internal bool CompoundFrameMatches(in PlayerInventoryFrame frame)
        {
            // Forced-drop commands route to per-hand matching.
            if (Lifetime(true) && Command is not null && PlayerHeldOnlyAuthority.IsForcedDrop(Command.Kind)) return ForcedFrameMatches(in frame);
            if (!Lifetime(true) || Command is null || _compoundEquip is null) return false;
            PlayerInventoryFrame request = _compoundEquip.RequestFrame;
            if (frame.Key != request.Key || frame.ItemId != request.ItemId || frame.Quantity != 1 || frame.BeforeQuantity != request.BeforeQuantity || frame.ModuleFingerprint != request.ModuleFingerprint || frame.EquipmentOptions != 0)
                return false;
            // Uses the same accept/reject and floor rules as ForcedFrameMatches, applied to the
            // single compound intent.
            return frame.Kind is PlayerInventoryMessage.EquipRequestAccepted or PlayerInventoryMessage.EquipRequestRejected ? frame == request with { Kind = frame.Kind } :
                frame.Kind is PlayerInventoryMessage.EquipHeld or PlayerInventoryMessage.EquipCommitted &&
                (InventoryOwner._sourceEquipFrame.Transaction <= _compoundEquip.ReceiptFloor ? frame.Transaction > _compoundEquip.ReceiptFloor : frame.Transaction == InventoryOwner._sourceEquipFrame.Transaction);
        }

        /// <summary>
        /// Undoes preparation only when no command was dispatched and no equip intent exists;
        /// otherwise it does nothing.
        /// </summary>
        internal void CancelCompoundBeforeDispatch()
        {
            if (Command is null && _compoundEquip is null)
            {
                ReleaseInventoryBusy();
                ClearCompoundEquipment();
            }
        }

        /// <summary>
        /// Also clears forced state, so one call resets both restore modes.
        /// </summary>
        private void ClearCompoundEquipment()
        {
            ClearForcedEquipment();
            _compoundPrevious = null; _compoundPreviousIdentity = null; _compoundKey = 0; _compoundEquip = null; _compoundPrepared = false; CompoundModules = null;
            _compoundPreviousArray = IntPtr.Zero;
            _compoundRestoreRequested = _compoundPreviousCleared = false; }
        public PlayerHeldOnlyAuthority.Snapshot Baseline { get; }
        internal string SettledFingerprint => _settled.Fingerprint;
        internal bool MatchesSettledCustody(PlayerHeldOnlyAuthority.Snapshot snapshot) => _settled.MatchesLocalCustody(snapshot);
        public bool IsDisposed { get; private set; }
        public string FailureReason { get; private set; }
        public bool HasPendingCustody => Command is not null;
        /// <summary>
        /// True only when the guard registered for this controller's native pointer is this exact
        /// instance.
        /// </summary>
        public bool IsNativeGuardHeld => Controller != null && HeldSourceGuards.TryGetValue(Controller.Pointer, out var source) &&
                                         ReferenceEquals(source, this);
        /// <summary>
        /// Captured at construction: the creating managed thread and the save lifecycle's
        /// before-load count.
        /// </summary>
        internal readonly int Thread = Environment.CurrentManagedThreadId, Load = SaveLifecycle.State.BeforeLoadCount;
        internal readonly List<HeldRoutine> Routines = new();
        internal readonly List<PlayerHeldOnlyAuthority.NativeDropEffect> Drops = new();
        /// <summary>
        /// Stores native pointers for each catalog entry and its held renderer. The arrays are
        /// sized from the snapshot's catalog and indexed into the controller's list, so that list
        /// needs at least as many entries.
        /// </summary>
        internal HeldOnlySource(PlayerInventory inventory, HeldOnlyItemController controller, PlayerHeldOnlyAuthority.Snapshot snapshot)
        {
            Inventory = inventory; Controller = controller; Root = LocalPlayer.GameObject; Character = LocalPlayer.FpCharacter;
            Vitals = LocalPlayer.Vitals; Camera = LocalPlayer.MainCam.transform; Baseline = _settled = snapshot;
            _catalog = controller._heldOnlyItems.Pointer;
            _definitions = snapshot.GetCatalog();
            _entries = new IntPtr[_definitions.Length];
            _renderers = new IntPtr[_definitions.Length];
            for (int i = 0; i < _entries.Length; i++)
            {
                _entries[i] = controller._heldOnlyItems[i].Pointer;
                _renderers[i] = controller._heldOnlyItems[i]._held.Pointer;
            }
        }

        public bool TryBind(PlayerBridge bridge, PlayerInventoryEnforcement inventory, out string detail)
        {
            detail = "Binding requires this exact retained client inventory and current non-owner bridge.";
            // Binds once, only on a non-server bridge with the baseline's plan, to the enforcement
            // that owns this inventory and root, whose current target is the local player's entity
            // and not the owner.
            if (Bridge is not null || !Lifetime(false) || bridge is null || bridge.IsServer || bridge.Plan != Baseline.Plan || inventory is null || inventory._bridge != bridge ||
                inventory._inventory?.Pointer != Inventory.Pointer || inventory._root != Root.Pointer || !inventory.Current() || !bridge.TryReadCurrentTarget(out var target) ||
                target.isOwner || LocalPlayer.Entity?.Pointer != target.Pointer) return false;
            // An enforcement retains at most one held-only source; rebinding the same instance is
            // permitted.
            if (inventory._retainedHeldOnlySource is not null && !ReferenceEquals(inventory._retainedHeldOnlySource, this)) return false;
            Bridge = bridge; InventoryOwner = inventory; inventory._retainedHeldOnlySource = this;
            // Retirement of the bridge disposes this source.
            bridge.Retired += Dispose;
            detail = "Exact held-only source retained; native writers stay fenced after disposal or failure.";
            return true;
        }
    }
}
