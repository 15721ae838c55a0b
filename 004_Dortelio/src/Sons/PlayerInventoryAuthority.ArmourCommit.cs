/*
 * Tracks one player's server-side inventory custody as a map from instance key to ItemRecord, and
 * gates native equipment and armour changes against it. Equipment changes take two steps:
 * Authorize checks the single reserved _pending transition against captured native state, then
 * CompletePublication applies the record change once the native receipt confirms it. Armour
 * settlement reserves a calculation, writes broken slots into the native published id array,
 * rereads equipment, and only then updates records. Baseline acceptance and stack materialization
 * add records under new keys and advance the _lastTransaction cursor. Operations that touch native
 * state raise _busy around their work, and a load-count change disposes the authority.
 */
using System;
using System.Collections.Generic;
using Bolt;
using BoltInternal;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Multiplayer;
using Sons.Save;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons;

// One recognized player lets the host reserve a server transaction, mutate the native instance
// belonging to that transaction, publish changed identities through native synced state and
// settle source stacks. Load-count checks bound ordinary saves; even an empty current-account
// inventory requires explicit baseline acceptance. Quest/use hooks and stable world keys
// remain outside this authority. Null native state remains publish-only and fails closed.
public sealed partial class PlayerInventoryAuthority : IDisposable
{
    // Shared custody path requested by exact armour-route commands. Only this leaf validats
    // authority-only data and coordinates the existing inventory publication lifecycle.
    internal bool TryCommitArmour(PlayerArmourAuthority.Calculation calculation, out string detail)
    {
        // Default answer for every precondition failure below; the try block overwrites it on
        // success and the catch replaces it with Detail.
        detail = "Canonical armour settlement is waiting for the exact source native-effect ACK.";
        var pending = _armour;
        // Custody needs all of the following: the call runs on the owning thread, no other
        // operation holds _busy, and the reservation belongs to this very calculation object
        // (reference identity, not equality). The source ACK must have arrived, no earlier
        // publication attempt may exist, no unconfirmed custody may be outstanding, and the owner
        // must still report it is settling this calculation.
        var custody = System.Environment.CurrentManagedThreadId == _thread && !_busy && pending != null &&
                      ReferenceEquals(pending.Calculation, calculation) && pending.SourceAcknowledged &&
                      !pending.PublicationAttempted && !HasUnconfirmedArmourCustody &&
                      calculation.Owner.IsSettlingArmour(this, _bridge, calculation);
        if (!custody)
        {
            return false;
        }

        // Raised before any native read so that nested calls from native code refuse through their
        // own _busy checks; the finally block always clears it.
        _busy = true;
        try
        {
            // Passing true binds the check to calculation.Transaction, the reserved cursor, rather
            // than BeforeInventoryTransaction.
            if (!ArmourReservationCurrent(pending!, true))
            {
                throw new System.InvalidOperationException("Armour custody changed after the source ACK.");
            }

            // Set before the first native write so that, if anything below throws, the custody
            // predicate above rejects any second attempt on this reservation.
            pending!.PublicationAttempted = true;
            // First pass touches only broken slots. For each one it zeroes the native published id
            // and the expected equipment copy together, then rereads native state. For example, if
            // slot 2 breaks, both arrays get 0 at index 2, and the readback must differ from the
            // expected copy nowhere.
            for (var index = 0; index < calculation.ChangeCount; index++)
            {
                var change = calculation.GetChange(index);
                if (change.Broken)
                {
                    // Rechecked before every write so each zero lands in the same live
                    // PlayerArmourIds array, still owned by the current target's state.
                    RequireArmourPublicationCurrent(pending);
                    pending.Published[change.Before.Index] = 0;
                    pending.Equipment.Armour[change.Before.Index] = 0;
                    if (!pending.Equipment.Matches(EquipmentState.Capture(pending.NativeState)))
                    {
                        throw new System.InvalidOperationException("Broken-slot publication or unrelated equipment changed during readback.");
                    }
                }
            }

            // Final settlement predicate. The rest of native equipment must be untouched,
            // published ids must equal the After state, and records must still match Before
            // because they have not been changed yet.
            if (!pending.Equipment.Matches(EquipmentState.Capture(pending.NativeState)) ||
                !ArmourPublicationMatches(calculation.After, pending.Equipment.Armour) ||
                !ArmourRecordsCurrent(calculation.Before, pending.Records))
            {
                throw new System.InvalidOperationException("Armour inventory or equipment no longer matches the reserved batch.");
            }

            // No game owner has run during the preceding audited readbacks, so publish and
            // settle one exact lifecycle immediately after the final settlement predicate.
            RequireArmourPublicationCurrent(pending);
            // Second pass changes only managed records. Broken pieces become consumed
            // zero-quantity records with no slot; surviving pieces take their new remaining
            // points. Records stay in _items in both cases.
            for (var index = 0; index < calculation.ChangeCount; index++)
            {
                var change = calculation.GetChange(index);
                var record = pending.Records[change.Before.Index];
                if (change.Broken)
                {
                    record.ArmourSlot = -1;
                    record.Consumed = true;
                    record.Quantity = 0;
                    record.ArmourPoints = 0f;
                }
                else
                {
                    record.ArmourPoints = change.After.RemainingPoints;
                }
            }

            // Clearing _armour makes the custody predicate fail for any repeat commit, while the
            // settled reservation stays readable.
            _lastSettledArmour = pending;
            _armour = null;
            detail = Detail = "Source armour ACK, server slots and canonical armour custody settled; combat completion remains separate.";
            return true;
        }
        catch (System.Exception ex)
        {
            // Any exception, including the custody InvalidOperationExceptions above, passes the
            // calculation and message to RetainUnconfirmedArmour; detail is read back from Detail
            // after that call.
            RetainUnconfirmedArmour(calculation, ex.Message);
            detail = Detail;
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    // Equipment is checked before reserved ownership; inventory and array custody are rechecked
    // before publication and again immediately before completion.
    private bool ArmourReservationCurrent(ArmourReservation pending, bool reserved)
    {
        // Every native identity is compared by IL2CPP pointer: the current target against the
        // reserved target, the target's IPlayerState against the reserved state, and the state's
        // PlayerArmourIds against the reserved array. Collected wrappers fail, and the transaction
        // cursor must equal the reserved or pre-inventory value chosen by the reserved flag.
        if (pending != null && !pending.Unconfirmed && ArmourOtherCustodyIdle(!reserved) && Current(out var target) &&
            ((Il2CppObjectBase)target).Pointer == ((Il2CppObjectBase)pending.Target).Pointer &&
            _lastTransaction == (reserved ? pending.Calculation.Transaction : pending.Calculation.BeforeInventoryTransaction) &&
            pending.Calculation.Owner.MatchesArmourCalculation(this, _bridge, pending.Calculation) &&
            pending.NativeState != null && !((Il2CppObjectBase)pending.NativeState).WasCollected &&
            target.GetState<IPlayerState>()?.Pointer == ((Il2CppObjectBase)pending.NativeState).Pointer &&
            pending.Published != null && !((Il2CppObjectBase)pending.Published).WasCollected &&
            pending.NativeState.PlayerArmourIds?.Pointer == ((Il2CppObjectBase)pending.Published).Pointer &&
            pending.Equipment.Matches(EquipmentState.Capture(pending.NativeState)))
        {
            // Records are checked last, only after every native identity and equipment comparison
            // has passed.
            return ArmourRecordsCurrent(pending.Calculation.Before, pending.Records);
        }

        return false;
    }

    /// <summary>
    /// Throwing counterpart used inside TryCommitArmour's try block, so a failure flows to the
    /// catch. Unlike ArmourReservationCurrent it also requires _armour to still be this reservation
    /// and the owner to be settling. It skips the equipment and record comparisons.
    /// </summary>
    private void RequireArmourPublicationCurrent(ArmourReservation pending)
    {
        if (!ArmourOtherCustodyIdle(false) || !Current(out var target) ||
            ((Il2CppObjectBase)target).Pointer != ((Il2CppObjectBase)pending.Target).Pointer ||
            ((Il2CppObjectBase)pending.NativeState).WasCollected ||
            target.GetState<IPlayerState>()?.Pointer != ((Il2CppObjectBase)pending.NativeState).Pointer ||
            ((Il2CppObjectBase)pending.Published).WasCollected ||
            pending.NativeState.PlayerArmourIds?.Pointer != ((Il2CppObjectBase)pending.Published).Pointer ||
            _lastTransaction != pending.Calculation.Transaction || !ReferenceEquals(_armour, pending) ||
            pending.Unconfirmed || !pending.Calculation.Owner.IsSettlingArmour(this, _bridge, pending.Calculation))
        {
            throw new System.InvalidOperationException("The exact armour publication target or settlement owner retired.");
        }
    }

    /// <summary>
    /// Before and After must have the same slot count, and each change must name a distinct
    /// in-range slot whose record matches its key, id and bitwise points. Broken changes must empty
    /// the slot (key and id 0); other changes keep key and id. For example, with three slots and a
    /// change on slot 1, slots 0 and 2 must be identical in Before and After.
    /// </summary>
    private static bool ValidateArmourChanges(PlayerArmourAuthority.Calculation calculation, ItemRecord[] records)
    {
        if (calculation.Before.SlotCount != calculation.After.SlotCount)
        {
            return false;
        }

        var changed = new bool[records.Length];
        for (var index = 0; index < calculation.ChangeCount; index++)
        {
            var change = calculation.GetChange(index);
            var slot = change.Before.Index;
            // The unsigned cast also rejects negative slots, and changed[slot] rejects a second
            // change on the same slot.
            if (unchecked((uint)slot >= (uint)records.Length) || changed[slot] || records[slot] == null ||
                records[slot].Key != change.Before.InventoryKey || records[slot].Id != change.Before.ItemId ||
                !ArmourConditionEqual(records[slot].ArmourPoints, change.Before.RemainingPoints) ||
                !ArmourSlotEqual(change.Before, calculation.Before.GetSlot(slot)) ||
                !ArmourSlotEqual(change.After, calculation.After.GetSlot(slot)) || change.After.Index != slot ||
                (change.Broken ? change.After.InventoryKey != 0 || change.After.ItemId != 0
                               : change.After.InventoryKey != change.Before.InventoryKey ||
                                 change.After.ItemId != change.Before.ItemId))
            {
                return false;
            }

            changed[slot] = true;
        }

        // Every slot index below records.Length that no change covered must be equal across Before
        // and After.
        for (var index = 0; index < changed.Length; index++)
        {
            if (!changed[index] && !ArmourSlotEqual(calculation.Before.GetSlot(index), calculation.After.GetSlot(index)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds an array indexed by armour slot that holds the _items record for each equipped slot
    /// and null for empty ones. It returns null if an equipped key is missing or the result fails
    /// ArmourRecordsCurrent.
    /// </summary>
    private ItemRecord[] CaptureArmourRecords(PlayerArmourAuthority.State before)
    {
        var result = new ItemRecord[before.SlotCount];
        for (var index = 0; index < result.Length; index++)
        {
            if (before.GetSlot(index).IsEquipped)
            {
                if (!_items.TryGetValue(before.GetSlot(index).InventoryKey, out var record))
                {
                    return null;
                }

                result[index] = record;
            }
        }

        return ArmourRecordsCurrent(before, result) ? result : null;
    }

    /// <summary>
    /// Each equipped slot must map to the very object stored in _items under its key. That record
    /// must be a single unconsumed definition-only unit with no native instance, assigned to this
    /// armour slot, not held or worn as clothing, with bitwise-equal points and current identity.
    /// Empty slots are skipped.
    /// </summary>
    private bool ArmourRecordsCurrent(PlayerArmourAuthority.State before, ItemRecord[] records)
    {
        for (var index = 0; index < records.Length; index++)
        {
            var slot = before.GetSlot(index);
            if (!slot.IsEquipped)
            {
                continue;
            }

            var record = records[index];
            if (slot.Index != index || record == null || !_items.TryGetValue(slot.InventoryKey, out var current) ||
                !ReferenceEquals(current, record) || record.Key != slot.InventoryKey || record.Id != slot.ItemId ||
                record.Consumed || record.Quantity != 1 || record.ArmourSlot != index || !record.DefinitionOnly ||
                record.Item != null || record.HeldSlot >= 0 || record.Clothing || record.ClothingSlots != 0 ||
                !ArmourConditionEqual(record.ArmourPoints, slot.RemainingPoints) || !record.IdentityCurrent())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Published entries past SlotCount must be 0, and state slots past the published length must
    /// be empty. For example, a 4-entry array with 3 slots expects index 3 to be 0.
    /// </summary>
    private static bool ArmourPublicationMatches(PlayerArmourAuthority.State armour, int[] published)
    {
        for (var index = 0; index < published.Length; index++)
        {
            var expected = index < armour.SlotCount ? armour.GetSlot(index).ItemId : 0;
            if (published[index] != expected)
            {
                return false;
            }
        }

        for (var index = published.Length; index < armour.SlotCount; index++)
        {
            if (armour.GetSlot(index).IsEquipped)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares raw bits, so NaN matches an identically encoded NaN, while 0f and -0f are treated
    /// as different.
    /// </summary>
    private static bool ArmourConditionEqual(float left, float right) => BitConverter.SingleToInt32Bits(left) ==
                                                                         BitConverter.SingleToInt32Bits(right);

    private static bool ArmourSlotEqual(PlayerArmourAuthority.Slot left, PlayerArmourAuthority.Slot right) =>
        left.Index == right.Index && left.InventoryKey == right.InventoryKey &&
        left.ItemId == right.ItemId && ArmourConditionEqual(left.RemainingPoints, right.RemainingPoints);

    private static string ArmourFingerprint(PlayerArmourAuthority.Calculation calculation) =>
        PlayerArmourRoute.Command.Capture(calculation).Fingerprint;

    /// <summary>
    /// Authority mismatches return Rejected: another bridge, not ready, enforcement active with
    /// neither stow nor equip source confirmed, no unattempted pending, or a different change.
    /// Disagreement with captured state returns Unsupported.
    /// </summary>
    private PlayerEquipmentDecision Authorize(PlayerBridge bridge, in PlayerEquipmentChange change,
        out global::Sons.Inventory.ItemInstance authoritativeHeldItem, out string detail)
    {
        authoritativeHeldItem = null;
        detail = "No matching server-owned inventory transaction authorizes this callback.";
        if (!ReferenceEquals(bridge, _bridge) || !Ready(out var target) || (MutationEnforcement != null &&
             _stow?.SourceConfirmed != true && _equip?.SourceConfirmed != true) || _pending is not { Attempted: false } ||
            _pending.Change != change)
        {
            return PlayerEquipmentDecision.Rejected;
        }

        var state = EquipmentState.Capture(target.GetState<IPlayerState>());
        if (!_pending.Before.Matches(state) ||
            (_pending.Item != null && !_pending.Item.IdentityCurrent()) ||
            !ValidateTransition(_pending.Item, in change, _pending.HeldSlot, state, out detail))
        {
            return PlayerEquipmentDecision.Unsupported;
        }

        // Marked before returning so the same reservation cannot be approved twice, and
        // CompletePublication accepts only attempted reservations.
        _pending.Attempted = true;
        if (change.Kind == PlayerEquipmentKind.HeldInitialized)
        {
            // Only held initialization hands back the native instance. ValidateTransition has
            // already required a non-null item with a native Item for this kind.
            authoritativeHeldItem = _pending.Item.Item;
        }

        detail = "Exact server instance and reserved transition authorized.";
        return PlayerEquipmentDecision.Approved;
    }

    private bool ValidateTransition(ItemRecord item, in PlayerEquipmentChange change, int heldSlot,
        EquipmentState state, out string detail)
    {
        detail = "The reserved transition does not match the server inventory/equipment state.";
        // Before any kind-specific rule, the unconsumed records must agree with the currently
        // captured equipment.
        if (state == null || !OwnedEquipmentMatches(state))
        {
            return false;
        }
        // Only HeldInitialized carries a hand slot; any other kind with heldSlot other than -1
        // fails.
        if (change.Kind != PlayerEquipmentKind.HeldInitialized && heldSlot != -1)
        {
            return false;
        }
        if (change.Kind == PlayerEquipmentKind.RaceChanged)
        {
            // A race change must have no reserved item.
            return item == null;
        }

        if (item == null || item.Consumed)
        {
            return false;
        }

        // Fresh means not held, not worn, not in an armour slot, and exactly one unit.
        var fresh = item.HeldSlot < 0 && !item.Clothing && item.ArmourSlot < 0 && item.Quantity == 1;
        switch (change.Kind)
        {
            case PlayerEquipmentKind.HeldInitialized:
                // Needs a native instance, a hand slot 0 or 1 that no record occupies, the id not
                // already held, and at least one empty held entry.
                if (!fresh || item.Item == null || !HandSlot(heldSlot) || OccupiedHand(heldSlot) ||
                    Count(state.Held, item.Id) != 0 || Count(state.Held, 0) == 0)
                {
                    return false;
                }
                // Every nonzero held id must be backed by some unconsumed held record with that
                // id. The match is by id only, not by slot.
                foreach (var heldId in state.Held)
                {
                    if (heldId == 0) continue;
                    var known = false;
                    foreach (var existing in _items.Values)
                    {
                        if (!existing.Consumed && existing.Id == heldId && existing.HeldSlot >= 0) { known = true; break; }
                    }
                    if (!known) { detail = "Existing vanilla held items have no authoritative instance/slot baseline."; return false; }
                }
                return Count(state.Clothing, item.Id) == 0 && Count(state.Armour, item.Id) == 0;
            case PlayerEquipmentKind.HeldRemoved:
                // Flag must be false, and slot 0 cannot be removed while state.Lit is set;
                // transfers apply the same lit rule.
                return !change.Flag && item.HeldSlot >= 0 && Count(state.Held, item.Id) == 1 &&
                       (item.HeldSlot != 0 || !state.Lit);
            case PlayerEquipmentKind.SlotTransferred:
                return HandSlot(change.ToSlot) && item.HeldSlot == change.FromSlot && !OccupiedHand(change.ToSlot) &&
                       Count(state.Held, item.Id) == 1 && (item.HeldSlot != 0 || !state.Lit);
            case PlayerEquipmentKind.RightHandLit:
                return item.HeldSlot == 0 && Count(state.Held, item.Id) == 1;
            case PlayerEquipmentKind.ClothingEquipped:
                // Clothing can be equipped only when every clothing entry is empty.
                return fresh && Count(state.Clothing, 0) == state.Clothing.Length && Count(state.Held, item.Id) == 0 &&
                       Count(state.Armour, item.Id) == 0;
            case PlayerEquipmentKind.ClothingUnequipped:
                return item.Clothing && Count(state.Clothing, item.Id) == 1;
            case PlayerEquipmentKind.ArmourEquipped:
                // ToSlot is only upper-bounded here, and the target armour entry must be empty.
                return fresh && change.ToSlot < state.Armour.Length && state.Armour[change.ToSlot] == 0 &&
                       Count(state.Held, item.Id) == 0 && Count(state.Clothing, item.Id) == 0;
            case PlayerEquipmentKind.ArmourUnequipped:
            case PlayerEquipmentKind.ArmourBroken:
                // Unequip and break share one rule: the record's slot and the native entry at
                // ToSlot must both name this item.
                return item.ArmourSlot == change.ToSlot && change.ToSlot < state.Armour.Length &&
                       state.Armour[change.ToSlot] == item.Id;
        }

        return false;
    }

    private bool OccupiedHand(int slot)
    {
        foreach (var item in _items.Values)
        {
            if (!item.Consumed && item.HeldSlot == slot)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hands are slots 0 and 1; slot 0 is the one the lit checks and RightHandLit refer to.
    /// </summary>
    private static bool HandSlot(int slot) => slot == 1 || slot == 0;

    /// <summary>
    /// Counts exact matches, so Count(values, 0) gives the number of empty entries.
    /// </summary>
    private static int Count(int[] values, int id)
    {
        var count = 0;
        foreach (var value in values)
        {
            if (value == id)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Ignored receipts pass through untouched. Other non-Applied receipts fault an attempted
    /// reservation; Unconfirmed keeps it held in _pending, while the rest release it. Applied
    /// receipts are reconciled through Before.Confirms before the record changes.
    /// </summary>
    internal PlayerEquipmentReceipt CompletePublication(in PlayerEquipmentChange change,
        PlayerEquipmentReceipt receipt, ref string detail)
    {
        var pending = _pending;
        if (receipt == PlayerEquipmentReceipt.Ignored)
        {
            return receipt;
        }

        if (receipt != PlayerEquipmentReceipt.Applied)
        {
            if (pending is { Attempted: true })
            {
                if (receipt != PlayerEquipmentReceipt.Unconfirmed)
                {
                    // A kept Unconfirmed reservation already has Attempted set, so Authorize's
                    // requirement of an unattempted pending stops any reuse.
                    _pending = null;
                }

                Fault(detail);
            }

            return receipt;
        }

        try
        {
            if (pending is not { Attempted: true } || pending.Change != change ||
                !Current(out var target) ||
                (pending.Item != null && !pending.Item.IdentityCurrent()) ||
                !pending.Before.Confirms(EquipmentState.Capture(target.GetState<IPlayerState>()), in change))
            {
                Fault("Native equipment effects cannot be reconciled with the reserved inventory transaction.");
                detail = Detail;
                return PlayerEquipmentReceipt.Unconfirmed;
            }

            // RightHandLit and RaceChanged have no case, so they commit with no record change; for
            // RaceChanged the item is null and is never dereferenced.
            var item = pending.Item;
            switch (change.Kind)
            {
                case PlayerEquipmentKind.HeldInitialized:
                    item.HeldSlot = pending.HeldSlot;
                    break;
                case PlayerEquipmentKind.HeldRemoved:
                    item.HeldSlot = -1;
                    break;
                case PlayerEquipmentKind.SlotTransferred:
                    item.HeldSlot = change.ToSlot;
                    break;
                case PlayerEquipmentKind.ClothingEquipped:
                    item.Clothing = true;
                    break;
                case PlayerEquipmentKind.ClothingUnequipped:
                    item.Clothing = false;
                    break;
                case PlayerEquipmentKind.ArmourEquipped:
                    item.ArmourSlot = change.ToSlot;
                    break;
                case PlayerEquipmentKind.ArmourUnequipped:
                    item.ArmourSlot = -1;
                    break;
                case PlayerEquipmentKind.ArmourBroken:
                    item.ArmourSlot = -1;
                    item.Consumed = true;
                    item.Quantity = 0;
                    item.ArmourPoints = 0f;
                    break;
            }

            _pending = null;
            detail = Detail = "Server inventory transition committed after confirmed native equipment publication.";
            return receipt;
        }
        catch (Exception ex)
        {
            // A throw during the record update leaves _pending in place and reports Unconfirmed
            // rather than guessing which fields changed.
            Fault("Inventory commit is uncertain (" + ex.GetType().Name + "); no retry or refund is allowed.");
            detail = Detail;
            return PlayerEquipmentReceipt.Unconfirmed;
        }
    }

    /// <summary>
    /// Accepts 1 to 32 entries and copies them into a managed array; a single negative id rejects
    /// the whole read.
    /// </summary>
    private static bool TryReadIds(Bolt.NetworkArray_Integer source, out int[] values)
    {
        values = null;
        if (source == null || source.WasCollected || source.Length < 1 || source.Length > 32)
        {
            return false;
        }

        var result = new int[source.Length];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = source[index];
            if (result[index] < 0)
            {
                return false;
            }
        }

        values = result;
        return true;
    }

    // Catches both immediate and delayed load-count advances; generation still binds the peer.
    private bool SameWorld => _loadCount == SaveLifecycle.State.BeforeLoadCount && _bridge.Peer.IsCurrent;

    /// <summary>
    /// Works in two phases. Every record is first built into a separate dictionary. The player is
    /// then rechecked, and only after that are records added to _items, so a failure in preparation
    /// leaves custody untouched. The preconditions require an empty map, cursor 0 and no pending
    /// transition.
    /// </summary>
    public bool TryAcceptUnverifiedExistingInventory(PlayerInventoryBaseline baseline, string approvedFingerprint,
        string operatorReason, out string detail)
    {
        detail = "Explicit approval of this exact complete baseline on an empty current server account is required.";
        if (!PreparedReady(out var target) || baseline == null || baseline.Plan != _bridge.Plan ||
            baseline.Fingerprint != approvedFingerprint || string.IsNullOrWhiteSpace(operatorReason) ||
            operatorReason.Length > 512 || HasAcceptedBaseline || _items.Count != 0 || _lastTransaction != 0 || _pending != null)
        {
            return false;
        }

        _busy = true;
        try
        {
            var equipment = EquipmentState.Capture(target.GetState<IPlayerState>());
            if (!MatchesBaseline(equipment, baseline))
            {
                detail = "Replacement equipment does not match the captured baseline; no inventory was accepted.";
                return false;
            }

            // Prepare every new instance before connectivity and before mutating accepted custody.
            var prepared = new Dictionary<ulong, ItemRecord>();
            // Largest accepted key; it becomes _lastTransaction so later keys cannot reuse an
            // accepted one.
            ulong maximum = 0;
            foreach (var entry in baseline.Entries)
            {
                var definition = global::Sons.Items.Core.ItemDatabaseManager.ItemById(entry.ItemId);
                PlayerInventoryBaseline.Require(definition != null && !definition.WasCollected &&
                    (UnityEngine.Object)definition && definition.Id == entry.ItemId,
                    "An accepted item definition is unavailable on the server.");
                ItemRecord record;
                if (entry.Modules != null)
                {
                    // Entries with module data restore a native instance. Entries without it
                    // become count records, which is allowed only when the entry is
                    // definition-only or its definition is not unique per instance.
                    record = new ItemRecord(entry.Key, PlayerInventoryBaseline.RestoreInstance(entry));
                }
                else
                {
                    PlayerInventoryBaseline.Require(entry.DefinitionOnly || !definition!._eachInstanceIsUnique, "A unique stored item is missing its native module save data.");
                    record = new ItemRecord(entry.Key, entry.ItemId, entry.Quantity);
                }
                record.Quantity = entry.Quantity;
                record.HeldSlot = entry.EquipmentSlot;
                record.ClothingSlots = entry.ClothingSlots;
                record.Clothing = entry.ClothingSlots != 0;
                record.ArmourSlot = entry.ArmourSlot;
                record.ArmourPoints = entry.ArmourPoints;
                record.FromAcceptedBaseline = true;
                record.DefinitionOnly = entry.DefinitionOnly;
                PlayerInventoryBaseline.Require(record.CaptureIdentity(), "Native accepted instance identity is unavailable.");
                PlayerInventoryBaseline.Require(entry.Modules == null || PlayerInventoryBaseline.MatchesInstance(entry, record.Item),
                    "Native accepted instance lost supplemental module state.");
                // Dictionary.Add throws on a repeated baseline key, and the catch turns that into
                // a refusal.
                prepared.Add(record.Key, record);
                maximum = Math.Max(maximum, record.Key);
            }

            // Rechecked after preparation because restoring instances and capturing identity run
            // native code that could replace the player or change equipment.
            if (!Current(out var current) || current.Pointer != ((Il2CppObjectBase)target).Pointer ||
                !equipment.Matches(EquipmentState.Capture(current.GetState<IPlayerState>())))
            {
                detail = "Player lifetime/equipment changed during baseline preparation; nothing was accepted.";
                return false;
            }

            foreach (var entry in baseline.Entries)
            {
                var record = prepared[entry.Key];
                PlayerInventoryBaseline.Require(record.IdentityCurrent() && (entry.Modules == null || PlayerInventoryBaseline.MatchesInstance(entry, record.Item)), "Prepared instance changed before acceptance.");
            }
            PlayerInventoryBaseline.Require(Current(out current) && current.Pointer == ((Il2CppObjectBase)target).Pointer,
                "Player lifetime changed before baseline commit.");

            foreach (var pair in prepared)
            {
                _items.Add(pair.Key, pair.Value);
            }
            // Allow inventory created after the accepted baseline without letting one key alias native history.
            _lastTransaction = maximum;
            HasAcceptedBaseline = true;
            AcceptedBaselineFingerprint = baseline.Fingerprint;
            AcceptanceReason = operatorReason;
            _acceptedObservation = baseline;
            detail = Detail = "Operator-approved existing inventory admitted in full; prior acquisition remains unverified. Next transaction must exceed " + maximum + ". Client inventory was not altered.";
            return true;
        }
        catch (Exception ex)
        {
            // Restores the empty map the precondition required, including after a partial copy.
            _items.Clear();
            detail = "Existing inventory was not accepted: " + ex.Message;
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// All or nothing: one failed TryReadItem returns false with an empty array.
    /// </summary>
    public bool TryReadItems(out PlayerInventoryItem[] items)
    {
        items = Array.Empty<PlayerInventoryItem>();
        if (!Ready(out var _))
        {
            return false;
        }

        var result = new List<PlayerInventoryItem>(_items.Count);
        foreach (var key in _items.Keys)
        {
            if (!TryReadItem(key, out var record))
            {
                return false;
            }

            result.Add(record);
        }

        items = result.ToArray();
        return true;
    }

    // Never mutates the instance. Failure is treated by the executor as unverified, not as an empty state.
    public bool TryReadModuleSaveData(ulong instanceKey, out string moduleSaveData)
    {
        // Unknown, consumed and count-only records, which have no native Item, have no module data
        // to read.
        moduleSaveData = null;
        if (!Ready(out var target) || !_items.TryGetValue(instanceKey, out var record) ||
            record.Consumed || record.Item == null)
        {
            return false;
        }

        _busy = true;
        try
        {
            if (!record.IdentityCurrent())
            {
                return false;
            }

            moduleSaveData = PlayerInventoryBaseline.CaptureModules(record.Item);
            // The captured string is returned only if the player is still current afterwards;
            // otherwise it is discarded.
            if (Current(out _))
            {
                return true;
            }

            moduleSaveData = null;
            return false;
        }
        catch (Exception)
        {
            moduleSaveData = null;
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    // Only source-provenanced native stow mutates custody keys. Its revalidated executor owns the transaction.
    public bool TryMaterializeStackItem(ulong transaction, ulong stackKey, out string detail)
    {
        // Refused outright while MutationEnforcement is set. Otherwise the source must be an
        // unequipped, unconsumed, count-only stack, and the new key must be fresh and unused.
        detail = "A fresh transaction and a stowed nonunique stack are required.";
        if (MutationEnforcement != null)
        {
            detail = "A native source stack split must be authorized before changing enforced instance keys.";
            return false;
        }
        if (!Ready(out var target) || !Fresh(transaction) || _pending != null ||
            _items.ContainsKey(transaction) || _items.Count >= MaximumIssuedItems ||
            !_items.TryGetValue(stackKey, out var source) || source.Item != null || source.DefinitionOnly ||
            source.Consumed || source.HeldSlot >= 0 ||
            source.Clothing || source.ArmourSlot >= 0)
        {
            return false;
        }

        _busy = true;
        try
        {
            var definition = global::Sons.Items.Core.ItemDatabaseManager.ItemById(source.Id);
            if (definition == null || definition.WasCollected || !definition || definition._eachInstanceIsUnique ||
                !source.IdentityCurrent())
            {
                return false;
            }

            // A new native instance must start with an empty, non-null module list, so no module
            // state is invented for the split unit.
            var created = new global::Sons.Inventory.ItemInstance(source.Id);
            if (created._modules == null || created._modules.Count != 0 || !Current(out target))
            {
                detail = "Native stack materialization would invent module state; stack left unchanged.";
                return false;
            }

            var record = new ItemRecord(transaction, created) { FromAcceptedBaseline = source.FromAcceptedBaseline };
            // Complete native setup without granting or publishing. The next cursor makes old reads stale.
            if (!record.CaptureIdentity() || !Current(out _))
            {
                return false;
            }

            // The transaction becomes the new key and the cursor. The source loses one unit and
            // stays in _items: quantity 3 becomes 2, and quantity 1 becomes 0 and is marked
            // consumed.
            _items.Add(transaction, record);
            source.Quantity--;
            source.Consumed = source.Quantity == 0;
            _lastTransaction = transaction;
            detail = Detail = "One existing stack unit reserved under key " + transaction + "; no item was granted.";
            return true;
        }
        catch (Exception ex)
        {
            detail = "Stack materialization failed: " + ex.Message;
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Compares held, clothing and armour arrays element by element, in order and by length.
    /// </summary>
    private static bool MatchesBaseline(EquipmentState state, PlayerInventoryBaseline baseline) =>
        state != null && state.Held.AsSpan().SequenceEqual(baseline.Held) &&
        state.Clothing.AsSpan().SequenceEqual(baseline.Clothing) && state.Armour.AsSpan().SequenceEqual(baseline.Armour);

    // Baseline entries are exempt only for backward-compatible completeness. Every current adoption
    // or armour drop must be present in equipment before another transition may start.
    private bool OwnedEquipmentMatches(EquipmentState state)
    {
        // Builds the expected held and clothing ids and positional armour from unconsumed records.
        // Two records claiming one armour slot, or a slot past the native length, fail.
        if (state == null) return false;
        var held = new List<int>();
        var clothing = new List<int>();
        var armour = new int[state.Armour.Length];
        foreach (var item in _items.Values)
        {
            if (item.Consumed) continue;
            if (item.HeldSlot >= 0) held.Add(item.Id);
            if (item.Clothing) clothing.Add(item.Id);
            if (item.ArmourSlot >= 0)
            {
                // Duplicate broken/drop instances and an unknown handler-added item both fail closed.
                if (item.ArmourSlot >= armour.Length || armour[item.ArmourSlot] != 0)
                {
                    return false;
                }

                armour[item.ArmourSlot] = item.Id;
            }
        }

        // Armour is compared exactly only with an accepted baseline; without one, armour is only
        // checked for slot conflicts.
        return MatchesOwnedIds(held, state.Held, HasAcceptedBaseline) &&
            MatchesOwnedIds(clothing, state.Clothing, HasAcceptedBaseline) &&
            (!HasAcceptedBaseline || armour.AsSpan().SequenceEqual(state.Armour));
    }

    /// <summary>
    /// Multiset comparison that ignores zeros. Each owned id must be matched exactly as many times
    /// as it is owned, and unknown native ids are tolerated only when complete is false. For
    /// example, owned [5,5] against [5,0] leaves a count of 1 and fails, while owned [5] against
    /// [5,9] passes when complete is false.
    /// </summary>
    private static bool MatchesOwnedIds(List<int> owned, int[] state, bool complete)
    {
        var remaining = new Dictionary<int, int>();
        foreach (var id in owned)
        {
            remaining.TryGetValue(id, out var count);
            remaining[id] = count + 1;
        }

        foreach (var id in state)
        {
            if (id == 0) continue;
            if (!remaining.TryGetValue(id, out var count))
            {
                // Initial transitions may predate an absent baseline. HasAcceptedBaseline makes these exact.
                if (complete) return false;
                continue;
            }
            if (count == 0) return false;
            remaining[id] = count - 1;
        }

        foreach (var count in remaining.Values)
        {
            if (count != 0) return false;
        }

        return true;
    }

    /// <summary>
    /// Any save lifecycle event seen outside the same world disposes the authority.
    /// </summary>
    private void OnSaveLifecycle(SaveLifecycleEvent change)
    {
        if (!SameWorld)
        {
            Dispose();
        }
    }
}
