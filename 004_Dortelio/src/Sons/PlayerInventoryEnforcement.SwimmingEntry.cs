/*
 * Guards two native inventory changes on the owning player: stowing held hand items as swimming
 * begins, and applying worn armour changes from an armour source command. Swimming entry runs as a
 * staged scope. TryBeginSwimmingEntry admits and opens it, the stash hooks and the unequip
 * callback capture each hand while the native entry runs, EndSwimmingEntry closes it, and
 * TryPumpSwimmingEntry then submits one stow request per captured hand and waits for each intent
 * to settle. Armour runs bind, reserve, apply and complete in that order, sharing the pending
 * command, the reserved record indices and the recorded native identities. Failures inside a stage
 * go through Fail instead of returning a retryable result.
 */
using System;
using System.Reflection;
using System.Text.Json.Nodes;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Player;
using TheForest.Items.Inventory;
using TheForest.Utils;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    /// <summary>
    /// Admits a swimming entry with three outcomes. Rejected means a precondition cannot hold for
    /// this key, Pending means earlier equipment work or the held drop is still settling so the
    /// caller can ask again, and Ready means the capture scope is open. Plain precondition failures
    /// return Rejected without calling Fail; only an exception inside the try reaches
    /// RejectSwimmingEntry.
    /// </summary>
    internal BoltMigrationAdmission TryBeginSwimmingEntry(
        PlayerWaterTransitionKey key, PlayerLifeRoute route, out string detail)
    {
        detail = "Swimming entry requires its exact settled source life receipt and original inventory.";
        // Keys must grow: once a key has been admitted, a later key is refused unless its Ordinal
        // is strictly greater, and a new entry is refused while the earlier one still has a
        // pending stow. The route's source must force this very instance, and the water transition
        // tracker must have a swimming transition pending.
        if (!OnThread || IsDisposed || IsFaulted || !IsArmed || _authority is not null
            || !key.IsValid || !key.Matches(_bridge!) || !ReferenceEquals(_guard, this)
            || route?.Source?.ForcedInventory is not { } routeInventory
            || !ReferenceEquals(routeInventory, this) || !route!.MatchesWaterOwner(_bridge!, null)
            || route.IsDisposed || route.FailureReason is not null
            || _sourceWaterTransitions?.MatchesSourceActionOwner(_bridge!) is not true
            || !_sourceWaterTransitions.HasPendingSwimmingTransition
            || _swimmingEntryKey.IsValid && HasPendingSwimmingStow
            || _swimmingEntryKey.IsValid && key.Ordinal <= _swimmingEntryKey.Ordinal) return BoltMigrationAdmission.Rejected;
        try
        {
            // The source must still be able to prepare the forced swimming drop for this life
            // generation and ordinal; otherwise the key is stale and is rejected.
            if (!Current() || !route.Source!.CanPrepareForcedDrop(
                key.LifeGeneration, PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop, key.Ordinal))
                return BoltMigrationAdmission.Rejected;
            // An intent that is Unconfirmed after refresh rejects the entry, while any other
            // non-terminal intent only defers it in the check below.
            RefreshEquipmentIntent();
            if (_equipmentIntent?.StateValue == EquipmentIntentState.Unconfirmed)
                return BoltMigrationAdmission.Rejected;
            // Each of these is temporary work in flight, including a physics step and hands still
            // mid-equip, so the answer is Pending rather than Rejected.
            if (_busy || _writerDepth != 0 || Time.inFixedTimeStep || HasPendingCustody
                || HasPendingNativeCraftPresentation || InventoryFrozen || _nativeEquip is not null
                || _equipmentIntent is { Terminal: false } || !SwimmingHandsIdle())
            {
                detail = "Swimming entry waits for earlier accepted equipment and the exact held-drop settlement.";
                return BoltMigrationAdmission.Pending;
            }
            // A changed retained inventory is final for this key, unlike the transient conditions
            // above.
            if (!Unchanged()) return BoltMigrationAdmission.Rejected;
            // The forced held drop must have settled for this ordinal, and the held-only route
            // must still hold the transition, before the stash can be captured; until then the
            // caller retries.
            if (!route.HasSettledForcedDrop(PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop,
                    key.Ordinal) || HeldOnlyRoute?.HoldsForcedTransition != true)
                return BoltMigrationAdmission.Pending;
            // The animator is kept so the stash hook and SwimmingEntryCurrent can require the same
            // native rig by pointer.
            var animation = LocalPlayer.AnimControl;
            if (animation is null || animation.WasCollected || !animation)
                return BoltMigrationAdmission.Rejected;
            _swimmingEntryKey = key;
            _swimmingEntryRoute = route;
            _swimmingEntryAnimation = animation;
            // Clearing the hands and every stage flag drops any state left by an earlier key,
            // since the stash hook refills the hands and the flags drive End and Pump.
            _swimmingHands[0] = _swimmingHands[1] = null;
            _swimmingEntryReturned = _swimmingEntryComplete = _swimmingStashActive =
                _swimmingStashSeen = _swimmingStashReturned = false;
            // BeforeSwimmingStash acts only while this flag is set.
            _swimmingEntryOpen = true;
            detail = "Exact swimming entry capture opened; invoke the native entry once, then close this scope.";
            return BoltMigrationAdmission.Ready;
        }
        catch (Exception ex)
        {
            return RejectSwimmingEntry("Swimming entry admission failed: " + ex.Message, out detail);
        }
    }

    /// <summary>
    /// Closes the scope opened by TryBeginSwimmingEntry. It returns true only when the native entry
    /// succeeded and the stash ran to completion with the hands unchanged, which is the state
    /// TryPumpSwimmingEntry waits for.
    /// </summary>
    internal bool EndSwimmingEntry(PlayerWaterTransitionKey key, bool nativeSucceeded,
        out string detail)
    {
        detail = "Close only the exact active native swimming invocation.";
        if (!OnThread || key != _swimmingEntryKey || !_swimmingEntryOpen)
            return false;
        // The scope is closed before any check, so a close cannot be repeated even after a
        // failure: a second call with the same key returns false at the guard above.
        _swimmingEntryOpen = false;
        try
        {
            // _swimmingStashReturned proves the stash prefix and postfix both ran; a native entry
            // that never stashed, or left the stash active, is rejected as not replayable.
            if (!nativeSucceeded || _swimmingStashActive || !_swimmingStashReturned
                || !SwimmingEntryCurrent(key) || IsNativeInventoryLifecycleHeld(_inventory)
                || !Unchanged())
            {
                RejectSwimmingEntry("Native swimming entry did not return with its exact stow captures intact; it cannot be replayed.",
                    out detail);
                return false;
            }
            _swimmingEntryReturned = true;
            detail = "Native entry returned; captured hand requests and their terminal receipts remain retained.";
            return true;
        }
        catch (Exception ex)
        {
            RejectSwimmingEntry("Swimming entry return is unconfirmed: " + ex.Message, out detail);
            return false;
        }
    }

    /// <summary>
    /// Drives captured stows to completion one step per call. Each call submits at most one stow
    /// request and returns Pending, so the caller keeps pumping until Ready or Rejected; once
    /// complete it keeps returning Ready.
    /// </summary>
    internal BoltMigrationAdmission TryPumpSwimmingEntry(
        PlayerWaterTransitionKey key, out string detail)
    {
        detail = "Swimming stows await their exact canonical equipment receipts.";
        if (!OnThread || key != _swimmingEntryKey || !_swimmingEntryKey.IsValid
            || IsDisposed || IsFaulted) return BoltMigrationAdmission.Rejected;
        if (_swimmingEntryComplete) return BoltMigrationAdmission.Ready;
        try
        {
            if (!SwimmingEntryCurrent(key))
                return RejectSwimmingEntry("Retained swimming entry lost its exact source, life route or forced hold.",
                    out detail);
            // Nothing is submitted until EndSwimmingEntry has closed the scope and marked the
            // entry returned.
            if (_swimmingEntryOpen || !_swimmingEntryReturned || _swimmingStashActive
                || _busy || _writerDepth != 0 || Time.inFixedTimeStep || InventoryFrozen)
                return BoltMigrationAdmission.Pending;
            // Slot 1 is handled before slot 0, and a slot blocks the next until its intent
            // settles, so the two stows run one after the other. Example: with both captured, the
            // first call submits slot 1, later calls return Pending until it settles, and then
            // slot 0 is submitted.
            for (var slot = 1; slot >= 0; slot--)
            {
                var stow = _swimmingHands[slot];
                if (stow is { Captured: true })
                {
                    // Refused or Unconfirmed fails the whole entry; Settled moves on to the next
                    // slot; any other state waits.
                    if (stow.Intent is not null)
                    {
                        var state = stow.Intent.ReadState();
                        if (state is EquipmentIntentState.Refused
                            or EquipmentIntentState.Unconfirmed)
                            return RejectSwimmingEntry("Accepted swimming stow did not settle: " + stow.Intent.Detail,
                                out detail);
                        if (state is EquipmentIntentState.Settled) continue;
                        return BoltMigrationAdmission.Pending;
                    }
                    // A captured hand with no intent yet is submitted only when no other equipment
                    // or custody work is outstanding.
                    if (HasPendingCustody || HasPendingNativeCraftPresentation
                        || _nativeEquip is not null || _equipmentIntent is { Terminal: false }
                        || !SwimmingHandsIdle())
                        return BoltMigrationAdmission.Pending;
                    // The request counter must have room for one more request, and the hand must
                    // still be the same item with the same module hash as at capture.
                    if (_nextStowRequest == ulong.MaxValue || !Unchanged()
                        || !SwimmingHandMatches(stow))
                        return RejectSwimmingEntry("Captured swimming hand identity changed before server submission.",
                            out detail);
                    // The receive floor is read before the request starts and is handed to the new
                    // intent as its floor.
                    var floor = _lastReceived;
                    StartNativeStowRequest(stow.Item, stow.Slot);
                    stow.Intent = new EquipmentIntent(this, stow.Item.Instance,
                        in _nativeStowRequest, floor);
                    // Setting _equipmentIntent makes this stow the non-terminal intent that keeps
                    // the gates above in Pending until it settles.
                    _equipmentIntent = stow.Intent;
                    detail = "Captured swimming stow submitted once through the canonical server inventory ledger.";
                    return BoltMigrationAdmission.Pending;
                }
            }
            // Reached once every captured stow has Settled, or when no hand was captured;
            // completion still needs idle hands and a forced drop that is still settled.
            if (HasPendingCustody || HasPendingNativeCraftPresentation || _nativeEquip is not null
                || !SwimmingHandsIdle()) return BoltMigrationAdmission.Pending;
            if (!Unchanged() || !_swimmingEntryRoute!.HasSettledForcedDrop(
                PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop, key.Ordinal))
                return RejectSwimmingEntry("Swimming stow completion lost its inventory or forced-drop settlement.",
                    out detail);
            _swimmingEntryComplete = true;
            detail = "All captured swimming stows, native equipment tails and authoritative publication receipts settled.";
            return BoltMigrationAdmission.Ready;
        }
        catch (Exception ex)
        {
            return RejectSwimmingEntry("Swimming stow progression failed: " + ex.Message, out detail);
        }
    }

    /// <summary>
    /// Re-validates everything a retained entry depends on at each stage. It checks the same guard
    /// instance and key, active gameplay, and a live animator with the same native pointer as at
    /// admission. It also requires a live, undisposed route with no failure whose source still
    /// forces this instance and can still prepare this drop, and a held-only route that still holds
    /// the forced transition.
    /// </summary>
    private bool SwimmingEntryCurrent(PlayerWaterTransitionKey key)
    {
        return OnThread && !IsDisposed && !IsFaulted && IsArmed && _authority is null
            && ReferenceEquals(_guard, this) && key == _swimmingEntryKey
            && key.Matches(_bridge!) && _bridge!.IsGameplayActive && Current()
            && _swimmingEntryAnimation is { WasCollected: false } && _swimmingEntryAnimation
            && LocalPlayer.AnimControl?.Pointer == _swimmingEntryAnimation.Pointer
            && _swimmingEntryRoute?.Source is { } source && !_swimmingEntryRoute.IsDisposed
            && _swimmingEntryRoute.FailureReason is null
            && _swimmingEntryRoute.MatchesWaterOwner(_bridge!, null)
            && ReferenceEquals(source.ForcedInventory, this)
            && source.CanPrepareForcedDrop(key.LifeGeneration,
                PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop, key.Ordinal)
            && (HeldOnlyRoute?.HoldsForcedTransition ?? false);
    }

    /// <summary>
    /// Hands count as idle only when the native equip state is Idle, no right-hand equip sequence
    /// or left-hand blend coroutine is running, and the six-entry next-equipment array holds no
    /// item; an array of any other length counts as busy.
    /// </summary>
    private bool SwimmingHandsIdle()
    {
        var props = _inventory!._InventoryProps_k__BackingField;
        var slots = _inventory._equipmentSlotsNext;
        return _inventory._currentEquipState == PlayerInventory.HandEquipState.Idle
            && _inventory._equipSequenceRight is null && props is { WasCollected: false }
            && props && props._leftHandWideBlendCoroutine is null && slots is { WasCollected: false }
            && slots.Length == 6 && !AnyNextEquipped(slots);
        static bool AnyNextEquipped(Il2CppReferenceArray<ItemInstance> items)
        {
            for (var index = 0; index < items.Length; index++)
                if (items[index] is not null) return true;
            return false;
        }
    }

    /// <summary>
    /// Builds the stow record for one native hand slot. An empty hand gives null. A held item must
    /// map to a retained single-quantity record in that slot with the same native pointer;
    /// otherwise the method throws, and the stash hook turns that into a rejection.
    /// </summary>
    private SwimmingStow? CaptureSwimmingHand(int slot)
    {
        var hand = _inventory!._equipmentSlots[slot];
        if (hand is null) return null;
        foreach (var item in _sourceItems)
            if (item.Quantity == 1 && item.Entry.EquipmentSlot == slot
                && item.Instance is { WasCollected: false }
                && item.Instance.Pointer == hand.Pointer)
                return new SwimmingStow(item, slot,
                    PlayerInventoryWire.HashModules(PlayerInventoryBaseline.CaptureModules(hand)));
        throw new InvalidOperationException("Native swimming hand has no exact retained inventory record.");
    }

    /// <summary>
    /// Used both when the unequip callback captures a hand and before the stow is submitted; a null
    /// stow fails, so an empty hand can never be captured or submitted.
    /// </summary>
    private bool SwimmingHandMatches(SwimmingStow? stow)
    {
        if (stow is null || stow.Item.Instance is null || stow.Item.Instance.WasCollected
            || !_sourceItems.Contains(stow.Item) || stow.Item.Quantity != 1
            || stow.Item.Entry.EquipmentSlot != stow.Slot) return false;
        var hand = _inventory!._equipmentSlots[stow.Slot];
        return hand?.Pointer == stow.Item.Instance.Pointer && SupportsHeldStow(stow.Item.Instance.Data)
            && PlayerInventoryWire.HashModules(
                PlayerInventoryBaseline.CaptureModules(stow.Item.Instance)) == stow.Modules;
    }

    /// <summary>
    /// Unequip callback run inside the native stash. It returns false only when no stash is active;
    /// while one is active it returns true even when the checks fail, after rejecting the entry.
    /// The only accepted shape is a stash on this inventory, for a hand slot, at writer depth 1,
    /// with instant destroy and without drop, equip-previous, destroy skipping or the
    /// multiplayer-callback skip.
    /// </summary>
    private bool CaptureSwimmingStow(PlayerInventory inventory, EquipmentSlot slot,
        bool drop, bool stash, bool equipPrevious, bool instantDestroy,
        bool skipDestroy, bool ignoreMultiplayerCallback, bool ranOriginal)
    {
        if (!_swimmingStashActive) return false;
        try
        {
            if (
                !ranOriginal || !_swimmingEntryOpen || _writerDepth != 1
                || !SwimmingEntryCurrent(_swimmingEntryKey)
                || inventory?.Pointer != _inventory!.Pointer
                || !NativeHandSlot((int)slot) || drop || !stash || equipPrevious
                || !instantDestroy || skipDestroy || ignoreMultiplayerCallback)
                throw new InvalidOperationException("Swimming unequip callback did not match its qualified native entry.");
            var stow = _swimmingHands[(int)slot];
            // Each hand is captured once; a second callback for the same slot, or one for a slot
            // whose hand was empty at stash entry, throws.
            if (!SwimmingHandMatches(stow) || stow!.Captured || !Unchanged())
                throw new InvalidOperationException("Swimming callback changed or repeated its exact captured hand.");
            // TryPumpSwimmingEntry looks for Captured; a hand the native stash never unequipped
            // keeps Captured false and is skipped there.
            stow.Captured = true;
        }
        catch (Exception ex)
        {
            RejectSwimmingEntry(ex.Message, out _);
        }
        return true;
    }

    /// <summary>
    /// Hook that runs before the native stash. With no open entry it does nothing and lets the
    /// original run. Otherwise it requires a single stash on the admitted animator with idle,
    /// unchanged hands, captures both hands, and passes the guard to AfterSwimmingStash through
    /// __state. On any failure it rejects the entry and returns false.
    /// </summary>
    private static bool BeforeSwimmingStash(PlayerAnimatorControl __instance,
        bool __runOriginal, out PlayerInventoryEnforcement? __state)
    {
        __state = null;
        var guard = _guard;
        if (guard is not { _swimmingEntryOpen: true }) return true;
        try
        {
            // _swimmingStashSeen makes a second stash within the same scope throw.
            if (!__runOriginal || !guard.SwimmingEntryCurrent(guard._swimmingEntryKey)
                || __instance?.Pointer != guard._swimmingEntryAnimation!.Pointer || _writerDepth != 0
                || guard._swimmingStashSeen || !guard.SwimmingHandsIdle() || !guard.Unchanged())
                throw new InvalidOperationException("Swimming stash did not enter once on the exact settled source rig.");
            guard._swimmingHands[0] = guard.CaptureSwimmingHand(0);
            guard._swimmingHands[1] = guard.CaptureSwimmingHand(1);
            // _swimmingStashActive arms CaptureSwimmingStow for the duration of the native stash.
            guard._swimmingStashActive = guard._swimmingStashSeen = true;
            __state = guard;
            return true;
        }
        catch (Exception ex)
        {
            guard.RejectSwimmingEntry(ex.Message, out _);
            return false;
        }
    }

    /// <summary>
    /// Runs after the native stash only when the earlier hook passed its state. It clears the
    /// active flag before any check, so no later unequip callback is captured. It marks the stash
    /// returned only if the original ran without an exception and the hands ended idle and
    /// unchanged, and it hands the original exception back as received.
    /// </summary>
    private static Exception? AfterSwimmingStash(PlayerInventoryEnforcement? __state,
        bool __runOriginal, Exception? __exception)
    {
        if (__state is null) return __exception;
        __state._swimmingStashActive = false;
        try
        {
            if (!__runOriginal || __exception is not null
                || !__state.SwimmingEntryCurrent(__state._swimmingEntryKey)
                || !__state.SwimmingHandsIdle() || !__state.Unchanged())
                __state.RejectSwimmingEntry("Native swimming stash returned with unconfirmed callback or equipment custody.", out _);
            else __state._swimmingStashReturned = true;
        }
        catch (Exception ex)
        {
            __state.RejectSwimmingEntry(ex.Message, out _);
        }
        return __exception;
    }

    /// <summary>
    /// Shared failure path: records the reason through Fail, reports the resulting Detail, and
    /// returns Rejected so callers can return it directly.
    /// </summary>
    private BoltMigrationAdmission RejectSwimmingEntry(string reason, out string detail)
    {
        Fail(reason);
        detail = Detail;
        return BoltMigrationAdmission.Rejected;
    }

    internal bool HasPendingArmourSourceCustody => _armourSourcePending is not null;

    /// <summary>
    /// Binds the armour source once, before gameplay becomes active; a second bind, or a bind
    /// during active gameplay or pending inventory work, returns false.
    /// </summary>
    internal bool TryBindArmourSource(PlayerArmourSource source, PlayerBridge bridge)
    {
        if (source is null || _armourSource is not null || bridge.IsGameplayActive
            || _busy || _writerDepth != 0
            || !TryReadStatProjectionActor(bridge, out _) || !Unchanged()) return false;
        _armourSource = source;
        return true;
    }

    /// <summary>
    /// Common validity test for the armour stages: the same bound source, on the owning thread, not
    /// disposed or faulted, no authority, and the retained state still current.
    /// </summary>
    internal bool ArmourSourceCurrent(PlayerArmourSource source)
    {
        return OnThread && !IsDisposed && !IsFaulted && ReferenceEquals(source, _armourSource)
            && _authority is null && Current() && SourceLifetime();
    }

    /// <summary>
    /// Reserves the records an armour command will change. Gate mismatches return false, but a
    /// transaction floor or snapshot mismatch throws, as does any record that disagrees with the
    /// command's before state.
    /// </summary>
    internal bool TryReserveArmourSource(PlayerArmourSource source, PlayerArmourRoute.Command command)
    {
        if (!ArmourSourceCurrent(source) || !IsArmed || _busy || _writerDepth != 0
            || _armourSourcePending is not null || !ArmourSourceOtherExecutionIdle()
            || _bridge?.IsGameplayActive is not true
            || command.Plan != _baseline.Plan || command.Actor != _bridge.NetworkId
            || command.InventoryFingerprint != _baseline.Fingerprint)
            return false;
        // The command's before-transaction, the last received transaction and
        // LastCompletedTransaction must all be the same number.
        if (command.Numbers.BeforeInventoryTransaction != LastCompletedTransaction
            || _lastReceived != LastCompletedTransaction || !Unchanged())
            throw new InvalidOperationException("Source armour inventory transaction floor or retained snapshot changed.");

        var numbers = command.Numbers;
        var oldRecords = new SourceItem[numbers.ChangeCount];
        var newRecords = new SourceItem[numbers.ChangeCount];
        var recordIndices = new int[numbers.ChangeCount];
        // Each slot in the before state must be backed by matching definition-only records:
        // exactly one worn record when the slot is equipped, and none when it is not. Example:
        // slot 2 equipped with 40 points needs one record with ArmourSlot 2, quantity 1, no
        // instance or modules, and 40 points.
        for (var slot = 0; slot < numbers.Before.SlotCount; slot++)
        {
            var slotData = numbers.Before.GetSlot(slot);
            var worn = 0;
            foreach (var item in _sourceItems)
            {
                if (item.Quantity == 0 || item.Entry.ArmourSlot != slot) continue;
                if (item.Entry.Key != slotData.InventoryKey || item.Entry.ItemId != slotData.ItemId
                    || item.Quantity != 1 || !item.Entry.DefinitionOnly || item.Instance is not null
                    || item.Entry.Modules is not null
                    || !PlayerArmourRoute.Command.SameFloat(item.Entry.ArmourPoints, slotData.RemainingPoints))
                    throw new InvalidOperationException("Reserved source armour record does not match the command's exact item identity/condition.");
                worn++;
            }
            if (worn != (slotData.IsEquipped ? 1 : 0))
                throw new InvalidOperationException("Source armour slot does not have exactly its approved worn record.");
        }
        for (var index = 0; index < numbers.ChangeCount; index++)
        {
            var change = numbers.GetChange(index);
            // The first record with a nonzero quantity and the change's before key is the one
            // replaced; its index is kept so Apply can check that it was not swapped.
            var recordIndex = _sourceItems.FindIndex(item => item.Quantity != 0
                && item.Entry.Key == change.Before.InventoryKey);
            if (recordIndex < 0)
                throw new InvalidOperationException("Source armour change lost its approved inventory key.");
            var old = _sourceItems[recordIndex];
            oldRecords[index] = old;
            recordIndices[index] = recordIndex;
            // A broken piece becomes a zero-quantity record with ArmourSlot -1 and 0 points;
            // otherwise it keeps quantity 1 and takes the after slot index and remaining points.
            newRecords[index] = new SourceItem(new PlayerInventoryBaseline.Entry()
            {
                Key = old.Entry.Key,
                ItemId = old.Entry.ItemId,
                Quantity = change.Broken ? 0 : 1,
                ArmourSlot = change.Broken ? -1 : change.After.Index,
                ArmourPoints = change.Broken ? 0 : change.After.RemainingPoints,
                DefinitionOnly = true
            }, null);
        }
        // The native identities captured here are the reference that
        // ArmourInventoryIdentitiesMatch compares against in every later stage.
        _armourInventoryIdentities = ReadArmourUnchangedIdentities();
        _armourSourceRecords = oldRecords;
        _armourSourceAfter = newRecords;
        _armourSourceIndices = recordIndices;
        _armourSourcePending = command;
        // With the command now pending, inventory queueing, stat projection and world mutation
        // must all see the custody; if any does not, the pending command is withdrawn and the call
        // throws.
        if (!HasPendingCustody || CanQueue || StatProjectionCanApply || !BlocksNativeWorldMutation)
        {
            _armourSourcePending = null;
            throw new InvalidOperationException("Wire HasPendingArmourSourceCustody into inventory, world and stat admission before armour execution.");
        }
        _armourSourceApplied = false;
        // The receive floor moves to the command's transaction, and Apply and Complete require it
        // to still hold.
        _lastReceived = numbers.Transaction;
        return true;
    }

    /// <summary>
    /// True only when no other inventory, craft, world, power, intake or held-only work is pending;
    /// a pending craft or world source is tolerated only while its reply Kind is still the default.
    /// </summary>
    private bool ArmourSourceOtherExecutionIdle()
    {
        return !_hasPending && !_hasIncomingGrant && !SourceStowPending && !SourceEquipPending
            && !_nativeStowReserved && !_nativeEquipReserved && !_intakePending
            && !HasNativePowerCustody && !HasPendingNativeCraftPresentation
            && (!_craftSourcePending || _craftSourceReply.Kind == default(PlayerCraftMessage))
            && (!_worldSourcePending || _worldSourceReply.Kind == default(PlayerWorldMessage))
            && _retainedHeldOnlySource?.Command is null
            && _retainedHeldOnlySource?.HasUnownedForcedCallback != true
            && HeldOnlyRoute?.HoldsForcedTransition != true;
    }

    /// <summary>
    /// Writes the reserved replacement records into _sourceItems once. Every reserved index is
    /// checked for the original record reference before any slot is written, so a replaced record
    /// throws without a partial update.
    /// </summary>
    internal void ApplyArmourSourceRecords(PlayerArmourSource source, PlayerArmourRoute.Command command)
    {
        if (!ArmourSourceCurrent(source) || !ReferenceEquals(command, _armourSourcePending)
            || _armourSourceApplied || _lastReceived != command.Numbers.Transaction
            || !ArmourInventoryIdentitiesMatch())
            throw new InvalidOperationException("Reserved source armour inventory changed during native effects.");
        for (var index = 0; index < _armourSourceIndices!.Length; index++)
            if (!ReferenceEquals(_sourceItems[_armourSourceIndices[index]], _armourSourceRecords![index]))
                throw new InvalidOperationException("Reserved worn source record was replaced.");
        for (var index = 0; index < _armourSourceIndices.Length; index++)
            _sourceItems[_armourSourceIndices[index]] = _armourSourceAfter![index];
        _armourSourceApplied = true;
    }

    /// <summary>
    /// Completes the armour command once the networked armour ids reflect it. It returns false
    /// while the publication still lags, and true after the snapshot and transaction counters have
    /// advanced.
    /// </summary>
    internal bool TryCompleteArmourSource(PlayerArmourSource source,
        PlayerArmourRoute.Command command)
    {
        if (!ArmourSourceCurrent(source) || !ReferenceEquals(command, _armourSourcePending)
            || !_armourSourceApplied || _lastReceived != command.Numbers.Transaction
            || !ArmourInventoryIdentitiesMatch())
            throw new InvalidOperationException("Source armour publication lost its exact inventory participant.");
        var state = LocalPlayer.Entity.GetState<IPlayerState>();
        var published = false;
        if (state?.PlayerArmourIds is not { } ids || ids.Length != _currentSnapshot.Armour.Length)
            throw new InvalidOperationException("Source armour publication layout changed.");
        // For each published slot, the expected id comes from the command's after state, or 0 past
        // its slot count. A value equal to the prior snapshot means the publication has not caught
        // up, and any third value throws. Example: prior 101, expected 0 after breaking; reading
        // 101 defers, 0 passes, and 55 throws.
        for (var index = 0; index < ids.Length; index++)
        {
            var expected = index < command.Numbers.After.SlotCount
                ? command.Numbers.After.GetSlot(index).ItemId : 0;
            var value = ids[index];
            if (value == expected) continue;
            if (value != _currentSnapshot.Armour[index])
                throw new InvalidOperationException("Unrelated armour publication entered the reserved transaction.");
            published = true;
        }
        // When published is set, at least one slot still shows its prior value, so completion is
        // deferred without changing any state.
        if (published) return false;
        // The snapshot is recaptured and must differ from the old one only in the armour the
        // command changed before it replaces _currentSnapshot.
        var after = PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);
        if (!ArmourInventoryIdentitiesMatch()
            || !ConfirmsArmourSnapshot(_currentSnapshot, after, command))
            throw new InvalidOperationException("Armour snapshot changed unrelated native inventory custody.");
        _currentSnapshot = after;
        LastCompletedTransaction = command.Numbers.Transaction;
        // Clearing the pending command ends the custody that HasPendingArmourSourceCustody
        // reports.
        LastReceipt = null;
        _armourSourcePending = null;
        Detail = "Native armour effects and exact source inventory/publication reconciled; full combat is separate.";
        return true;
    }

    /// <summary>
    /// Fails only for the bound source on the owning thread; other calls are ignored.
    /// </summary>
    internal void FailArmourSource(PlayerArmourSource source, string detail)
    {
        if (OnThread && ReferenceEquals(source, _armourSource))
            Fail("Armour source retained without replay: " + detail);
    }

    /// <summary>
    /// Checks a recaptured snapshot against the prior one and the command. Plan, held and clothing
    /// lists must be identical. Prior entries worn in a slot that is unequipped afterwards are
    /// expected to be gone, and every other prior entry must match the next recaptured entry in
    /// order, with armour points taken from the command's after slot.
    /// </summary>
    private static bool ConfirmsArmourSnapshot(
        PlayerInventoryBaseline before, PlayerInventoryBaseline after,
        PlayerArmourRoute.Command command)
    {
        if (before.Plan != after.Plan || !before.Held.AsSpan().SequenceEqual(after.Held)
            || !before.Clothing.AsSpan().SequenceEqual(after.Clothing)) return false;
        var index = 0;
        foreach (var expected in before.Entries)
        {
            if (expected.ArmourSlot >= 0 && !command.Numbers.After.GetSlot(expected.ArmourSlot).IsEquipped)
                continue;
            if (index >= after.Entries.Count) return false;
            var actual = after.Entries[index++];
            var expectedPoints = expected.ArmourSlot >= 0
                ? command.Numbers.After.GetSlot(expected.ArmourSlot).RemainingPoints
                : expected.ArmourPoints;
            if (expected.ItemId != actual.ItemId || expected.Quantity != actual.Quantity
                || expected.EquipmentSlot != actual.EquipmentSlot
                || expected.ClothingSlots != actual.ClothingSlots
                || expected.ArmourSlot != actual.ArmourSlot
                || expected.DefinitionOnly != actual.DefinitionOnly
                || !PlayerArmourRoute.Command.SameFloat(expectedPoints, actual.ArmourPoints)
                || expected.ModuleState != actual.ModuleState
                || (expected.Modules is null) != (actual.Modules is null)
                || expected.Modules is not null && !JsonNode.DeepEquals(
                    JsonNode.Parse(expected.Modules), JsonNode.Parse(actual.Modules!)))
                return false;
        }
        // Leftover recaptured entries mean something was added, which fails the check.
        return index == after.Entries.Count;
    }

    /// <summary>
    /// Compares the native identities read now with those recorded at reservation, slot by slot. A
    /// null must stay null, and a non-null entry must be uncollected on both sides with the same
    /// pointer. A missing recording or a different count fails.
    /// </summary>
    private bool ArmourInventoryIdentitiesMatch()
    {
        var current = ReadArmourUnchangedIdentities();
        if (_armourInventoryIdentities is null || current.Length != _armourInventoryIdentities.Length)
            return false;
        for (var index = 0; index < current.Length; index++)
        {
            var recorded = _armourInventoryIdentities[index];
            var now = current[index];
            if (recorded is null || now is null)
            {
                if (!ReferenceEquals(recorded, now)) return false;
            }
            else if (recorded.WasCollected || now.WasCollected
                || recorded.Pointer != now.Pointer) return false;
        }
        return true;
    }
}
