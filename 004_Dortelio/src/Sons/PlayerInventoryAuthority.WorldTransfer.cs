/*
 * Reserves and completes server-authorized inventory mutations: storage withdrawals and deposits,
 * quiet world drops, held-item stowing, perishable decay projection, plus the migration handoff
 * and the switch into enforced mode. Each Try* method validates the live account, captures
 * equipment and module state, builds a PlayerInventoryFrame, stores it in a pending slot (_grant,
 * _removal, _passive, _stow/_pending), advances _lastTransaction and queues the frame on
 * MutationEnforcement. The matching Complete* method accepts only a receipt equal to that frame
 * with its Kind switched. It then re-captures everything, commits the ledger change and clears the
 * slot. The methods share _busy, _suspended, the owning-thread id and the single in-flight
 * _worldTransfer record, and TryEnableMutationEnforcement must succeed before any enforced queue
 * can run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Items.Core;
using Sons.Input;
using Sons.Inventory;
using Sons.StatSystem;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Single quiescent server authority for the host's plain held/pocket/clothing/armor items.
/// It may advance perishables locally while this thread is between atomic native transactions,
/// but every accepted state is an explicit current-account transition.
/// </summary>
public sealed partial class PlayerInventoryAuthority : IDisposable
{
    /// <summary>
    /// Hands the account to a follow-on migration plan. The plan must carry a new Id but the same
    /// old network id, generation, prefab and state type as the current bridge plan. On success the
    /// account is suspended and the caller owns the single-use handoff.
    /// </summary>
    public bool TryPrepareMigration(BoltMigrationPlan nextPlan, out MigrationHandoff handoff, out string detail)
    {
        handoff = null;
        detail = "An idle current account and exact next player migration are required.";
        // Once native mutations are enforced, a ledger-only handoff would leave the enforcement's
        // custody behind, so migration is refused outright.
        if (MutationEnforcement != null)
        {
            detail = "The enforced native source needs a custody handoff before another player migration; ledger-only handoff is refused.";
            return false;
        }
        // Any pending equipment transaction also blocks the handoff, so no half-finished
        // transition crosses into the next plan.
        if (!Ready(out var target) || _pending is not null ||
            !nextPlan.IsValid || nextPlan.Id == _bridge.Plan.Id || nextPlan.OldNetworkId != _bridge.NetworkId ||
            nextPlan.Generation != _bridge.Plan.Generation || nextPlan.PrefabId != _bridge.Plan.PrefabId ||
            nextPlan.StateTypeId != _bridge.Plan.StateTypeId) return false;
        // _busy stays raised for the whole capture and is cleared in finally, so the completion
        // paths that test it refuse while this runs.
        _busy = true;
        try
        {
            var capture = EquipmentState.Capture(target.GetState<IPlayerState>());
            // Worn and held equipment must still match the ledger, and every unconsumed record
            // must still match its captured native identity.
            if (!OwnedEquipmentMatches(capture)) return false;
            foreach (var item in _items.Values)
                if (!item.Consumed && !item.IdentityCurrent()) return false;

            handoff = new MigrationHandoff(this, nextPlan);
            // The target is re-read after the handoff is built; if it changed, the handoff is
            // disposed and the out value nulled, so a caller never holds a handoff for a stale
            // target.
            if (!Current(out _)) { handoff.Dispose(); handoff = null; return false; }
            // While suspended, the pump, every Complete* method and equip-notification consumption
            // all return at once.
            _suspended = true;
            Detail = detail = "Inventory account suspended for an exact single-use migration handoff.";
            return true;
        }
        catch (Exception error)
        {
            detail = "Inventory handoff rejected: " + error.Message;
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// While null, every enforced queue path here refuses and migration stays possible; once set by
    /// TryEnableMutationEnforcement, migration is refused.
    /// </summary>
    public PlayerInventoryEnforcement MutationEnforcement { get; private set; }

    /// <summary>
    /// Queues an enforced grant first and only then asks storage to reserve the matching source, so
    /// the storage record is tied to an already-queued grant frame.
    /// </summary>
    public bool TryQueueStorageWithdrawal(ulong transaction, ItemStorageRemoveItemEvent request, out string detail)
    {
        detail = "A current authenticated single-item storage request and exclusive native routing are required.";
        // Only one world transfer may be in flight, and only a single unit of a plain storable
        // definition is accepted.
        if (!Ready(out _) || _worldTransfer != null || request is null || request.WasCollected || request.Count != 1 ||
            !PlainStorageDefinition(request.ItemId) || MutationEnforcement is null)
            return false;
        if (!TryQueueEnforcedGrant(transaction, request.ItemId, out detail)) return false;
        // The grant just queued is read back here because its Frame is what the storage
        // reservation binds to.
        var grant = _grant;
        if (InventoryStorage.TryReserveWithdrawal(_bridge, this, in grant.Frame, request, out var record, out detail))
        {
            _worldTransfer = record;
            // Keeps the grant's frame, record and equipment capture but substitutes the reserved
            // storage record's item and modules.
            _grant = new PendingGrant(grant.Frame, grant.Record, record.Item, record.Modules, grant.Equipment);
            // The grant's own Native copy has been replaced by the record's item, so its retained
            // modules are released.
            MutationEnforcement.ReleaseDetachedModules(grant.Native);
            Detail = detail = "Storage source reserved; exact retained-client capacity must be ready before native withdrawal.";
            return true;
        }
        // If the queued frame cannot be withdrawn unsent, it may already have reached the client,
        // so the account faults instead of rolling back. Otherwise the grant is cleared so a later
        // request can queue a new one.
        if (!MutationEnforcement.CancelUnsentMutation(in grant.Frame))
        {
            Fault("Storage reservation failed after its prepare may have escaped; no replay or refund.");
            detail = Detail;
        }
        else
        {
            MutationEnforcement.ReleaseDetachedModules(grant.Native);
            _grant = null;
        }
        return false;
    }
    /// <summary>
    /// Kept for callers of the older entry point; it never reserves anything.
    /// </summary>
    [Obsolete("DestroyPickUp cannot reserve a pickup. Plain world pickups are reserved by the loader's typed world intents; this method always returns false.")]
    public bool TryQueueWorldPickup(ulong transaction, DestroyPickUp request, out string detail)
    {
        detail = "DestroyPickUp is downstream cleanup, not pre-mutation intent. Plain pickups use the typed world intent route.";
        return false;
    }

    /// <summary>
    /// Drops one unit of a stack record with no native instance attached. A one-unit enforced
    /// removal is queued first, then storage reserves the drop against that removal's frame.
    /// </summary>
    public bool TryQueueWorldDrop(ulong transaction, ulong instanceKey, DropItem request, out string detail)
    {
        detail = "An authenticated quiet drop and exact server-selected plain source key are required.";
        // TryQueueEnforcedRemoval sits last in the chain, so its side effect of queuing a frame
        // happens only after every cheaper check has passed.
        if (!Ready(out _) || _worldTransfer != null || request is null || request.WasCollected || request.ItemCount != 1 ||
            MutationEnforcement is null || !_items.TryGetValue(instanceKey, out var source) ||
            source.Item is not null || !PlainStorageDefinition(source.Id) ||
            !TryQueueEnforcedRemoval(transaction, instanceKey, 1, out detail)) return false;
        var removal = _removal;
        if (InventoryStorage.TryReserveDrop(_bridge, this, in removal.Frame, request, out var record, out detail))
        {
            _worldTransfer = record;
            Detail = detail = "Quiet drop reserved; one exact client removal must precede the native pickup factory.";
            return true;
        }
        // Same recovery as a failed withdrawal: cancel the unsent removal, or fault if it may have
        // escaped.
        if (!MutationEnforcement.CancelUnsentMutation(in removal.Frame))
        {
            Fault("Drop reservation failed after its removal may have escaped; no replay or refund.");
            detail = Detail;
        }
        else _removal = null;
        return false;
    }

    /// <summary>
    /// Gates an outgoing removal command. With no world transfer there is nothing to gate, so it
    /// returns true.
    /// </summary>
    internal bool PrepareWorldRemovalDispatch(in PlayerInventoryFrame command, out string detail)
    {
        detail = "World transfer removal dispatch does not match its reservation.";
        if (_worldTransfer is null) return true;
        // A world transfer only lets through the exact frame reserved for it.
        if (_removal is null || command != _removal.Frame) return false;
        // DispatchPrepared makes repeat calls for the same frame succeed without starting the
        // world removal a second time.
        if (_removal.DispatchPrepared) return true;
        if (!_worldTransfer.TryBeginWorldRemoval(out detail)) return false;
        _removal.DispatchPrepared = true;
        return true;
    }

    /// <summary>
    /// Deposits one unit of a server-chosen stack record. The record's item id must equal the
    /// request's, and the removal is queued before storage reserves the destination.
    /// </summary>
    public bool TryQueueStorageDeposit(ulong transaction, ulong instanceKey, ItemStorageAddItemEvent request, out string detail)
    {
        detail = "A current authenticated single-item deposit and exact server-selected source key are required.";
        if (!Ready(out _) || _worldTransfer != null || request is null || request.WasCollected || request.Count != 1 ||
            !PlainStorageDefinition(request.ItemId) || MutationEnforcement is null ||
            !_items.TryGetValue(instanceKey, out var source) || source.Id != request.ItemId || source.Item is not null ||
            !TryQueueEnforcedRemoval(transaction, instanceKey, 1, out detail)) return false;
        var removal = _removal;
        if (InventoryStorage.TryReserveDeposit(_bridge, this, in removal.Frame, request, out var record, out detail))
        {
            _worldTransfer = record;
            Detail = detail = "Storage destination reserved; exact native source removal receipt is pending.";
            return true;
        }
        // On a failed destination reservation the removal is cancelled, or the account faults if
        // it may already have been sent.
        if (!MutationEnforcement.CancelUnsentMutation(in removal.Frame))
        {
            Fault("Storage reservation failed after its removal may have escaped; no replay or refund.");
            detail = Detail;
        }
        else _removal = null;
        return false;
    }

    /// <summary>
    /// Accepts an item id only if its definition resolves to a live object with the same Id, is not
    /// unique per instance, may be stored and has a positive max amount.
    /// </summary>
    private static bool PlainStorageDefinition(int id)
    {
        ItemData definition = ItemDatabaseManager.ItemById(id);
        // The bare definition test is Unity's object truth check, which also rejects destroyed
        // native objects that are not null references.
        return definition != null && !definition.WasCollected && definition &&
            definition.Id == id && !definition._eachInstanceIsUnique &&
            !definition._canNotBeStored && definition._maxAmount > 0;
    }

    /// <summary>
    /// Switches into enforced mode only when the live ledger still equals the explicitly accepted
    /// baseline entry for entry and the bridge is idle.
    /// </summary>
    public bool TryEnableMutationEnforcement(out string detail)
    {
        detail = "An unchanged explicitly accepted baseline and idle completed server bridge are required.";
        // Equal counts, together with the per-entry lookup below, leave no room for ledger records
        // that are missing from the baseline.
        if (!PreparedReady(out _) || MutationEnforcement is not null || _pending is not null ||
            !HasAcceptedBaseline || _acceptedObservation is null || _items.Count != _acceptedObservation.EntryCount) return false;
        _busy = true;
        try
        {
            ulong maxKey = 0;
            foreach (var expected in _acceptedObservation.Entries)
            {
                // Tracks the highest baseline key, which the transaction counter must equal below.
                maxKey = Math.Max(maxKey, expected.Key);
                // Each entry must match on id, quantity, held, clothing and armour slots, armour
                // points and native identity; modules are compared only when the baseline recorded
                // them.
                if (!_items.TryGetValue(expected.Key, out var current) || current.Consumed ||
                    !current.FromAcceptedBaseline || current.Id != expected.ItemId || current.Quantity != expected.Quantity ||
                    current.HeldSlot != expected.EquipmentSlot || current.ClothingSlots != expected.ClothingSlots ||
                    current.ArmourSlot != expected.ArmourSlot || current.ArmourPoints != expected.ArmourPoints ||
                    !current.IdentityCurrent() ||
                    (expected.Modules is not null && !PlayerInventoryBaseline.MatchesInstance(expected, current.Item))) return false;
            }
            // Example: baseline keys 1, 2 and 5 give maxKey 5, so enforcement binds only if
            // _lastTransaction is exactly 5.
            if (_lastTransaction != maxKey || !Current(out _)) return false;
            // The property is assigned only after the server enforcement object is created
            // successfully.
            if (!PlayerInventoryEnforcement.TryCreateServer(_bridge, this, _acceptedObservation, out var enforcement, out detail)) return false;
            MutationEnforcement = enforcement;
            Detail = detail;
            return true;
        }
        catch (Exception error) { detail = "Inventory enforcement binding failed: " + error.Message; return false; }
        finally { _busy = false; }
    }

    // Reserves one complete stored-instance removal. Structured item data, perishable timer, decay
    // pause, and native equipment save are all part of the identity; nothing is deleted or delivered
    // inside the prepare. Only the server's explicit receipt may detach the native copy.
    private bool TryQueueEnforcedRemoval(ulong transaction, ulong key, int quantity, out string detail)
    {
        detail = "A fresh trusted server decision, armed exact source, and stowed owned item are required.";
        // The item must be stowed: not held, not clothing, not armour. A stack may lose part of
        // its count, e.g. 3 of 5, but a record with a native instance only as quantity 1; a
        // pending equipment change blocks this.
        if (!Ready(out var target) || !MutationEnforcement.CanQueue || !Fresh(transaction) || _pending != null ||
            !_items.TryGetValue(key, out var current) || current.Consumed || current.DefinitionOnly ||
            current.HeldSlot >= 0 || current.Clothing || current.ArmourSlot >= 0 || quantity <= 0 || quantity > current.Quantity ||
            (current.Item != null && quantity != 1)) return false;
        _busy = true;
        try
        {
            var equipment = EquipmentState.Capture(target.GetState<IPlayerState>());
            // Equipment and the item's identity are re-checked inside the busy span before
            // anything is recorded.
            if (equipment is null || !OwnedEquipmentMatches(equipment) || !current.IdentityCurrent()) return false;
            // Module JSON is captured only for records that carry a native instance; plain stacks
            // have none.
            var modules = current.Item == null ? null : PlayerInventoryBaseline.CaptureModules(current.Item);
            // The target pointer must be unchanged across the captures, so the reservation never
            // mixes state from two targets.
            if (!Current(out var currentAfter) || currentAfter.Pointer != target.Pointer) return false;
            // The frame records both the requested count and the count at reservation, e.g. 1 and
            // 5, and completion checks the second before debiting the first.
            var frame = new PlayerInventoryFrame(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
                AcceptedBaselineFingerprint, transaction, key, current.Id, quantity, current.Quantity,
                PlayerInventoryMessage.Remove, null, null, 0, 0f, false, 0);
            // The pending removal and the transaction counter are recorded before the frame is
            // queued, so a receipt can never arrive for an unrecorded reservation.
            _removal = new PendingRemoval(frame, current, modules, equipment);
            _lastTransaction = transaction;
            MutationEnforcement.QueueMutation(in frame);
            Detail = detail = "Server removal reserved; native source receipt is pending. No consumption effect or delivery is implied.";
            return true;
        }
        catch (Exception error) { detail = "Server removal reservation failed: " + error.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Commits a removal once the native receipt arrives. The receipt must equal the queued frame
    /// with only Kind changed to Applied.
    /// </summary>
    internal bool CompleteEnforcedRemoval(in PlayerInventoryFrame receipt, out string detail)
    {
        detail = "No exact pending server removal matches the native receipt.";
        if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !Current(out var target) ||
            _removal is null || receipt.Kind != PlayerInventoryMessage.Applied ||
            receipt != _removal.Frame with { Kind = PlayerInventoryMessage.Applied }) return false;
        _busy = true;
        try
        {
            var pending = _removal; var item = pending.Item;
            // Quantity, identity, equipment and, for a native instance, module JSON and module
            // state must be unchanged since reservation.
            if (item.Consumed || item.Quantity != pending.Frame.BeforeQuantity || !item.IdentityCurrent() ||
                !pending.Equipment.Matches(EquipmentState.Capture(target.GetState<IPlayerState>())) ||
                (item.Item != null && (!PlayerInventoryBaseline.JsonEqual(pending.Modules, PlayerInventoryBaseline.CaptureModules(item.Item)) ||
                pending.ModuleState != PlayerInventoryBaseline.CaptureModuleState(item.Item))) ||
                !Current(out var currentAfter) || currentAfter.Pointer != target.Pointer) return false;
            // A drop or deposit publishes its world side before the ledger is debited.
            if (_worldTransfer != null)
            {
                if (!(_worldTransfer.Kind == InventoryStorage.TransferKind.Drop
                    ? _worldTransfer.TryApplyDrop(in receipt, out detail)
                    : _worldTransfer.TryApplyDeposit(in receipt, out detail))) return false;
                // Custody is re-checked after publication; a change parks the world record as
                // unconfirmed and leaves the ledger undebited.
                if (!Current(out var current) || current.Pointer != target.Pointer ||
                    !item.IdentityCurrent() || item.Quantity != pending.Frame.BeforeQuantity ||
                    !pending.Equipment.Matches(EquipmentState.Capture(current.GetState<IPlayerState>())))
                {
                    _worldTransfer.HoldUnconfirmed("Player custody changed during storage destination publication.");
                    detail = _worldTransfer.Detail;
                    return false;
                }
            }
            // Example: 5 - 1 leaves 4 and the record live; 1 - 1 leaves 0, marks it consumed and
            // releases its modules.
            item.Quantity -= pending.Frame.Quantity;
            item.Consumed = item.Quantity == 0;
            ReleaseConsumedModules(item);
            if (_worldTransfer != null)
            {
                // The world record is cleared only after its removal step completes.
                if (!_worldTransfer.TryCompleteRemoval(in receipt, out detail)) return false;
                _worldTransfer = null;
            }
            _removal = null;
            Detail = detail = "Server-authorized native inventory removal acknowledged and ledger debit committed.";
            return true;
        }
        catch (Exception error) { detail = "Removal reconciliation failed: " + error.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Lets collaborating classes put the account into its fault state through the same path used
    /// here.
    /// </summary>
    internal void FaultEnforcement(string detail) => Fault(detail);

    /// <summary>
    /// Frees both the detached decay copy tracked for the key and the record's own native item, and
    /// drops the key from the inspected set, once a record is fully consumed.
    /// </summary>
    private void ReleaseConsumedModules(ItemRecord item)
    {
        if (!item.Consumed) return;
        if (_decay.TryGetValue(item.Key, out var clock))
        {
            MutationEnforcement.ReleaseDetachedModules(clock.Item.Item);
            _decay.Remove(item.Key);
        }
        MutationEnforcement.ReleaseDetachedModules(item.Item);
        _decayInspected.Remove(item.Key);
    }

    /// <summary>
    /// Runs once per tick on the owning thread. It advances detached decay copies at most once per
    /// Unity frame, then may queue one perishable projection. Any exception inside, including the
    /// checks below, is reported through FailPassive.
    /// </summary>
    internal void PumpPassiveModules()
    {
        if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !_bridge.IsGameplayActive ||
            MutationEnforcement is null || !MutationEnforcement.IsArmed || !Current(out _)) return;
        // Decided before _busy is raised: projection also needs no pending equipment, stow or
        // power-supply work and a queue that can accept frames.
        bool canProject = Ready(out _) && _pending is null && _stow is null && !HasPendingNativePowerSupply && MutationEnforcement.CanQueue;
        _busy = true;
        try
        {
            int currentFrame = Time.frameCount;
            // Keyed on Time.frameCount, so a second call in the same frame skips the decay step.
            if (_decayFrame != currentFrame)
            {
                _decayFrame = currentFrame;
                foreach (var item in _items.Values)
                {
                    if (item.Consumed || item.Item is null) continue;
                    if (!item.IdentityCurrent()) throw new InvalidOperationException("Passive inventory identity changed.");
                    // Each key is inspected once. Items with no perishable module are still added
                    // to the set, so they are never searched again.
                    if (_decayInspected.Add(item.Key))
                    {
                        var sourceModule = PlayerInventoryEnforcement.FindPerishable(item.Item);
                        if (sourceModule is null) continue;
                        // Builds a detached copy from the item's captured modules and state; decay
                        // runs on the copy, never on the live item.
                        var template = PlayerInventoryBaseline.RestoreInstance(new PlayerInventoryBaseline.Entry
                        {
                            ItemId = item.Id,
                            Modules = PlayerInventoryBaseline.CaptureModules(item.Item),
                            ModuleState = PlayerInventoryBaseline.CaptureModuleState(item.Item)
                        });
                        MutationEnforcement.RetainPausedModules(template);
                        var locator = new ItemRecord(item.Key, template);
                        var module = PlayerInventoryEnforcement.FindPerishable(template);
                        // The copy must have a captured identity and an initialized perishable
                        // module with no presentation object, or the pump fails.
                        if (!locator.CaptureIdentity() || module is null || !module._isInstantiated || module._itemObject != null)
                            throw new InvalidOperationException("Native decay copy is not detached and initialized.");
                        _decay.Add(item.Key, new DecayClock(locator, module));
                    }
                    if (_decay.TryGetValue(item.Key, out var clock))
                    {
                        if (!clock.Item.IdentityCurrent() || clock.Module._itemObject != null)
                            throw new InvalidOperationException("Detached decay copy changed identity or acquired presentation.");
                        // Only the copy's timer advances; its identity must survive and the
                        // remaining seconds must stay finite.
                        PlayerInventoryEnforcement.AdvancePerishable(clock.Module);
                        if (!clock.Item.IdentityCurrent() || !float.IsFinite(clock.Module._remainingSecondsUntilDecay))
                            throw new InvalidOperationException("Native decay produced an unavailable identity or nonfinite timer.");
                    }
                }
            }

            // At most one projection awaits its receipt at a time.
            if (!canProject || _passive is not null) return;
            // One exact projection per tick keeps command validity, readback identity,
            // and server acknowledgement coherent.
            DecayClock due = null; ItemRecord dueItem = null;
            bool state = false;
            long now = Stopwatch.GetTimestamp();
            foreach (var pair in _decay)
            {
                if (!_items.TryGetValue(pair.Key, out var item) || item.Consumed) continue;
                var module = PlayerInventoryEnforcement.FindPerishable(item.Item)
                    ?? throw new InvalidOperationException("Acknowledged perishable module disappeared.");
                // A live module that already equals its copy has nothing to project.
                if (SameDecay(module, pair.Value.Module)) continue;
                // A change of state or of the pause flag outranks a pure timer drift.
                bool stateChange = module._currentState != pair.Value.Module._currentState ||
                    module._PauseDecay_k__BackingField != pair.Value.Module._PauseDecay_k__BackingField;
                // Timer-only drifts are skipped once a state change is chosen or before
                // _nextTimerProjection, set one second ahead after each projection.
                if (!stateChange && (state || now < _nextTimerProjection)) continue;
                // Round-robin among equal candidates: keys above _decayCursor come first, lowest
                // first, then wrap around. Example: cursor 7 with candidates 3, 12 and 9 picks 9.
                if (dueItem is not null && (!stateChange || state))
                {
                    bool beforeCursor = item.Key <= _decayCursor;
                    bool dueBeforeCursor = dueItem.Key <= _decayCursor;
                    if (beforeCursor != dueBeforeCursor ? beforeCursor : item.Key >= dueItem.Key) continue;
                }
                due = pair.Value; dueItem = item; state = stateChange;
            }
            if (due is null) return;
            // The next frame uses _lastTransaction + 1, which must not overflow.
            if (_lastTransaction == ulong.MaxValue) throw new InvalidOperationException("Inventory transaction sequence exhausted.");
            // before is the live item and after is the decayed copy; only the perishable module's
            // save entry may differ between them.
            string before = PlayerInventoryBaseline.CaptureModules(dueItem.Item);
            string after = PlayerInventoryBaseline.CaptureModules(due.Item.Item);
            int perishableIndex = due.Module.GetSaveData().ModuleId, changedModule = -1;
            var saved = due.Item.Item.GetModuleSaveData();
            // Finds the save-data index whose ModuleId matches the perishable module; -1 remains
            // if none matches.
            for (int i = 0; i < saved.Count; i++) if (saved[i].ModuleId == perishableIndex) changedModule = i;
            if (!PlayerInventoryBaseline.OnlyModuleChanged(before, after, changedModule))
                throw new InvalidOperationException("Passive simulation changed more than its perishable save.");
            if (PlayerInventoryBaseline.CaptureModuleState(dueItem.Item) != PlayerInventoryBaseline.CaptureModuleState(due.Item.Item))
                throw new InvalidOperationException("Passive simulation changed supplemental module state.");
            var dueModule = due.Module;
            // The frame carries the hashes of after and before plus the copy's state, remaining
            // seconds and pause flag for the server to apply.
            var frame = new PlayerInventoryFrame(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
                AcceptedBaselineFingerprint, _lastTransaction + 1, dueItem.Key, dueItem.Id, 1, 1,
                PlayerInventoryMessage.Perishable, PlayerInventoryWire.HashModules(after), PlayerInventoryWire.HashModules(before),
                (int)dueModule._currentState, dueModule._remainingSecondsUntilDecay, dueModule._PauseDecay_k__BackingField, 0);
            if (!_bridge.TryReadCurrentTarget(out var target)) throw new InvalidOperationException("Passive player target is unavailable.");
            var equipment = EquipmentState.Capture(target.GetState<IPlayerState>());
            if (equipment is null || !OwnedEquipmentMatches(equipment) || !Current(out _)) throw new InvalidOperationException("Player custody changed before passive projection.");
            _passive = new PendingPassive(frame, dueItem, before, after, equipment);
            // Advancing the cursor to this key moves the next equal-priority pick to the following
            // key.
            _lastTransaction = frame.Transaction; _decayCursor = dueItem.Key;
            _nextTimerProjection = now + Stopwatch.Frequency;
            MutationEnforcement.QueueMutation(in frame);
        }
        catch (Exception error) { MutationEnforcement.FailPassive("Server perishable progression is unconfirmed: " + error.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Accepts a perishable receipt equal to the queued frame with Kind PerishableApplied. The live
    /// item must still read as Before, then after projection must read exactly as After.
    /// </summary>
    internal bool CompletePassive(in PlayerInventoryFrame receipt, out string detail)
    {
        detail = "No exact pending passive projection matches this receipt.";
        if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !Current(out var target) ||
            _passive is null || receipt.Kind != PlayerInventoryMessage.PerishableApplied ||
            receipt != _passive.Frame with { Kind = PlayerInventoryMessage.PerishableApplied }) return false;
        _busy = true;
        try
        {
            var pending = _passive; var item = pending.Item;
            if (item.Consumed || item.Quantity != 1 || !item.IdentityCurrent() ||
                pending.ModuleState != PlayerInventoryBaseline.CaptureModuleState(item.Item) ||
                !pending.Equipment.Matches(EquipmentState.Capture(target.GetState<IPlayerState>())))
                return false;
            var beforeCommit = PlayerInventoryBaseline.CaptureModules(item.Item);
            // If anything touched the live modules since queuing, the receipt is not applied.
            if (!PlayerInventoryBaseline.JsonEqual(pending.Before, beforeCommit)) return false;
            // Writes the server-confirmed perishable values into the live module; the readback
            // below proves only that module moved.
            PlayerInventoryEnforcement.ProjectPerishable(PlayerInventoryEnforcement.FindPerishable(item.Item)!, in receipt);
            if (!item.IdentityCurrent() || !Current(out var currentAfter) || pending.ModuleState != PlayerInventoryBaseline.CaptureModuleState(item.Item) ||
                !PlayerInventoryBaseline.JsonEqual(pending.After, PlayerInventoryBaseline.CaptureModules(item.Item))) return false;
            _passive = null;
            Detail = detail = "Server perishable state and exact retained native module readback agree.";
            return true;
        }
        catch (Exception error) { detail = "Passive projection reconciliation failed: " + error.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Exact float equality: any timer drift at all counts as a difference.
    /// </summary>
    private static bool SameDecay(PerishableItemInstanceModule left, PerishableItemInstanceModule right) =>
        left._currentState == right._currentState &&
        left._remainingSecondsUntilDecay == right._remainingSecondsUntilDecay &&
        left._PauseDecay_k__BackingField == right._PauseDecay_k__BackingField;

    /// <summary>
    /// Consumes an expected equipment change once: it must equal the stored expectation, which is
    /// then cleared so a repeat notification is refused.
    /// </summary>
    internal bool TryConsumeEnforcedEquipNotification(in PlayerEquipmentChange change)
    {
        if (Environment.CurrentManagedThreadId != _thread || _suspended || !Current(out _) ||
            MutationEnforcement is null || _equipNotification is not { } expected || expected != change) return false;
        _equipNotification = null;
        return true;
    }
    /// <summary>
    /// Packs the options into a flags byte: bit 1 for memorizePrevious, bit 2 for forceFirstLook,
    /// e.g. both set gives 3.
    /// </summary>
    public bool TryEquipHeldItem(ulong transaction, ulong instanceKey, int slot, out string detail,
        bool memorizePrevious = false, bool forceFirstLook = false)
    {
        detail = "Native equip requires an enforced account and an exact stored unique instance.";
        if (MutationEnforcement is null || !Ready(out var target) || !_items.TryGetValue(instanceKey, out var item)) return false;
        var change = new PlayerEquipmentChange(PlayerEquipmentKind.HeldInitialized, item.Id, 0, 0, false);
        return TryQueueEnforcedHeldEquip(transaction, instanceKey, in change, slot,
            (byte)((memorizePrevious ? 1 : 0) | (forceFirstLook ? 2 : 0)), out detail);
    }

    /// <summary>
    /// A stow is a HeldRemoved change with held slot -1.
    /// </summary>
    public bool TryStowHeldItem(ulong transaction, ulong instanceKey, out string detail)
    {
        detail = "Native stowing requires an enforced current account and a live owned held instance.";
        if (MutationEnforcement is null || !Ready(out var target) || !_items.TryGetValue(instanceKey, out var item)) return false;
        var change = new PlayerEquipmentChange(PlayerEquipmentKind.HeldRemoved, item.Id, 0, 0, false);
        return TryQueueEnforcedEquipment(transaction, instanceKey, in change, -1, out detail);
    }

    /// <summary>
    /// Held equips go to the held-equip path with no flags. Everything else must be a HeldRemoved
    /// change with Flag false for one unique, identity-current instance sitting in a hand slot.
    /// </summary>
    private bool TryQueueEnforcedEquipment(ulong transaction, ulong key, in PlayerEquipmentChange change,
        int heldSlot, out string detail)
    {
        if (change.Kind == PlayerEquipmentKind.HeldInitialized)
            return TryQueueEnforcedHeldEquip(transaction, key, in change, heldSlot, 0, out detail);

        detail = "Enforced equipment accepts exact unlit, unique hand stowing; other transitions need their participant transaction.";
        if (!Ready(out var target) || !MutationEnforcement.CanQueue || !Fresh(transaction) || _pending != null || _stow != null ||
            heldSlot != -1 || !change.IsValid || change.Kind != PlayerEquipmentKind.HeldRemoved ||
            change.Flag || !_items.TryGetValue(key, out var item) || item.Consumed || item.Item is null || item.Quantity != 1 ||
            !HandSlot(item.HeldSlot) || item.Clothing || item.ArmourSlot >= 0 || item.Id != change.Value || !item.IdentityCurrent()) return false;
        _busy = true;
        try
        {
            // The item's definition must pass SupportsHeldStow before any capture or preflight
            // runs.
            if (!PlayerInventoryEnforcement.SupportsHeldStow(item.Item.Data)) return false;
            var before = EquipmentState.Capture(target.GetState<IPlayerState>());
            // Both the ledger transition and the native equipment preflight must accept the change
            // before a frame is built.
            if (!ValidateTransition(item, in change, -1, before, out detail) ||
                !PlayerEquipment.Preflight(target.GetState<IPlayerState>(), in change, item.Item, out detail)) return false;
            var modules = PlayerInventoryBaseline.CaptureModules(item.Item);
            if (!Current(out var currentAfter) || currentAfter.Pointer != target.Pointer) return false;
            var frame = new PlayerInventoryFrame(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, AcceptedBaselineFingerprint,
                transaction, key, item.Id, 1, item.HeldSlot, PlayerInventoryMessage.StowHeld,
                PlayerInventoryWire.HashModules(modules), null, 0, 0f, false, 0);
            // Two records are kept: _pending holds the equipment change and the pre-change
            // capture, while _stow holds the frame, module JSON and module state for checking the
            // receipt.
            _pending = new PendingEquipment(item, change, -1, before);
            _stow = new PendingStow(frame, modules, PlayerInventoryBaseline.CaptureModuleState(item.Item));
            _lastTransaction = transaction;
            MutationEnforcement.QueueMutation(in frame);
            Detail = detail = "Held stow reserved; exact native custody receipt must precede equipment publication.";
            return true;
        }
        catch (Exception error) { detail = "Held stow reservation failed: " + error.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Confirms the native stow receipt, then publishes the equipment change. The receipt must
    /// equal the stow frame with Kind StowApplied.
    /// </summary>
    internal bool CompleteEnforcedStow(in PlayerInventoryFrame receipt, out string detail)
    {
        detail = "No exact pending held-stow transaction matches this receipt.";
        if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !Current(out var target) ||
            _stow is null || _pending is null || _stow.SourceConfirmed || receipt.Kind != PlayerInventoryMessage.StowApplied ||
            receipt != _stow.Frame with { Kind = PlayerInventoryMessage.StowApplied }) return false;
        try
        {
            // The held instance must still read as it did at reservation, in both module JSON and
            // module state.
            if (_pending.Item == null || !_pending.Item.IdentityCurrent() ||
                _stow.ModuleState != PlayerInventoryBaseline.CaptureModuleState(_pending.Item.Item) ||
                !PlayerInventoryBaseline.JsonEqual(_stow.Modules, PlayerInventoryBaseline.CaptureModules(_pending.Item.Item))) return false;
            // Marked confirmed before publishing, so a second receipt is refused even if
            // publishing then fails.
            _stow.SourceConfirmed = true;
            var result = Equipment.PublishInventoryCommand(in _pending.Change, out detail);
            if (result != PlayerEquipmentReceipt.Applied) return false;
            if (!Current(out target)) return false;
            // The post-publication equipment capture is stored and must be present for success.
            _stow.Published = EquipmentState.Capture(target.GetState<IPlayerState>());
            if (_stow.Published is null) return false;
            Detail = detail = "Exact native held instance stowed; existing equipment publisher confirmed the server custody transition.";
            return true;
        }
        catch (Exception error) { detail = "Held stow publication is unconfirmed: " + error.Message; return false; }
    }
}
