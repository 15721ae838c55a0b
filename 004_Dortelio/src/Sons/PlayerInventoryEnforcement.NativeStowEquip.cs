/*
 * Runs the request-and-reply handshakes for native hand stow, equip, perishable updates and plain
 * consumption intake. The side with no `_authority` captures an exact frame from `_sourceItems`,
 * `_baseline` and the live native inventory. It re-sends that frame on a retry interval until a
 * matching accept or reject arrives or the timeout faults it. The side holding `_authority` keeps
 * at most one pending request per kind, authorizes it once `CanQueue` allows, and caches the reply
 * so a repeated request gets the same answer. Long guard chains keep each new request from
 * starting while any other custody, intake or craft work is pending.
 */
using System;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes;
using TheForest.Utils;

#nullable enable 

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement
{
    /// <summary>
    /// Returns false only for frames that are not Perishable, so other handlers can try them; every
    /// Perishable frame is consumed. A repeat of the last handled transaction gets the cached reply
    /// again instead of being reapplied.
    /// </summary>
    private bool ReceiveSourcePerishable(in PlayerInventoryFrame frame)
    {
        if (frame.Kind != PlayerInventoryMessage.Perishable) return false;
        if (_lastReply.Kind is PlayerInventoryMessage.PerishableApplied or PlayerInventoryMessage.PerishableUnconfirmed &&
            frame == _lastReply with { Kind = PlayerInventoryMessage.Perishable })
        {
            Send(_lastReply, highPriority: true);
            return true;
        }
        // Frames arriving while other custody work is pending, or carrying a transaction no newer
        // than the last one taken, are dropped silently. They are still reported as handled.
        if (IsFaulted || !IsArmed || _intakePending || _hasIncomingGrant || SourceStowPending || SourceEquipPending
            || frame.Transaction <= _lastReceived) return true;
        if (InventoryFrozen) return true;
        // The transaction is recorded and the reply set to Unconfirmed before applying. If
        // projection throws or reports a mismatch, Fail runs and that Unconfirmed reply is still
        // sent below, so a retry of the same frame will not be reapplied.
        _lastReceived = frame.Transaction;
        _lastReply = frame with { Kind = PlayerInventoryMessage.PerishableUnconfirmed };
        try
        {
            if (!ApplyPerishable(in frame)) throw new InvalidOperationException(
                "The complete native inventory did not match the exact module projection.");
            _lastReply = frame with { Kind = PlayerInventoryMessage.PerishableApplied };
            LastCompletedTransaction = frame.Transaction;
            LastReceipt = new PlayerInventoryReceipt(
                frame.Transaction, frame.Key, frame.ItemId, 1, false, true) { IsPassiveProgression = true };
            Detail = "Native perishable state projected without replacing its item, modules or local inventory.";
        }
        catch (Exception exception) { Fail("Perishable projection failed: " + exception.Message); }
        Send(_lastReply, highPriority: true);
        return true;
    }

    /// <summary>
    /// The order of checks matters. It finds the keyed single item and locates its snapshot slot.
    /// It verifies the module hash before projection, projects, then verifies the module hash
    /// after. A freshly captured baseline must differ from `_currentSnapshot` only in that slot's
    /// modules. Only then are `_sourceItems` and `_currentSnapshot` replaced together.
    /// </summary>
    private bool ApplyPerishable(in PlayerInventoryFrame frame)
    {
        if (InventoryFrozen || !Unchanged()) return false;
        // A craft-material perishable is fully decided by that path. `handled` becomes the result
        // and the source-item search below is skipped.
        if (TryApplyCraftMatPerishable(in frame, out bool handled)) return handled;
        SourceItem? item = null;
        foreach (SourceItem source in _sourceItems) if (source.Entry.Key == frame.Key) { item = source; break; }
        if (item is null || item.Quantity != 1 || item.Entry.ItemId != frame.ItemId ||
            item.Instance is null || ((Il2CppObjectBase)item.Instance).WasCollected) return false;
        int slot = FindCurrentEntry(item);
        if (slot < 0) return false;
        // `BeforeModuleFingerprint` must match the item's modules as they are now. This keeps a
        // frame built against a different perishable state from being projected on top.
        if (PlayerInventoryWire.HashModules(PlayerInventoryBaseline.CaptureModules(item.Instance))
            != frame.BeforeModuleFingerprint) return false;
        // `ProjectPerishable` writes to the native module before the after-hash and snapshot
        // checks below. If a check fails, the method returns false after that write has happened.
        ProjectPerishable(FindPerishable(item.Instance), in frame);
        string modules = PlayerInventoryBaseline.CaptureModules(item.Instance);
        if (PlayerInventoryWire.HashModules(modules) != frame.ModuleFingerprint || !Current()) return false;
        PlayerInventoryBaseline replacement = PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);
        if (!_currentSnapshot.ConfirmsModuleChange(replacement, slot, modules)) return false;
        int sourceIndex = _sourceItems.IndexOf(item);
        PlayerInventoryBaseline.Entry entry = item.Entry;
        // The rebuilt entry copies every field from the old entry except `Modules`, which takes
        // the newly captured string. Quantity comes from the source item, which the check above
        // held at 1.
        _sourceItems[sourceIndex] = new SourceItem(new PlayerInventoryBaseline.Entry
        {
            Key = entry.Key, ItemId = entry.ItemId, Quantity = item.Quantity, Modules = modules,
            ModuleState = entry.ModuleState, EquipmentSlot = entry.EquipmentSlot, ClothingSlots = entry.ClothingSlots,
            ArmourSlot = entry.ArmourSlot, ArmourPoints = entry.ArmourPoints,
            DefinitionOnly = entry.DefinitionOnly
        }, item.Instance);
        _currentSnapshot = replacement;
        return true;
    }

    /// <summary>
    /// Returns the index of the item's entry in `_currentSnapshot`, or -1. Stowed items are matched
    /// through `FindStoredEntry` by item id and native instance. Held or worn items are matched on
    /// the first entry with the same item id, equipment slot, clothing slots and armour slot.
    /// </summary>
    private int FindCurrentEntry(SourceItem item)
    {
        if (Stowed(item.Entry)) return FindStoredEntry(_currentSnapshot, item.Entry.ItemId, item.Instance);
        for (int i = 0; i < _currentSnapshot.Entries.Count; i++)
        {
            var x = _currentSnapshot.Entries[i];
            if (x.ItemId == item.Entry.ItemId && x.EquipmentSlot == item.Entry.EquipmentSlot
                && x.ClothingSlots == item.Entry.ClothingSlots && x.ArmourSlot == item.Entry.ArmourSlot) return i;
        }
        return -1;
    }

    private void RequestNativeStow(int slot)
    {
        // Requires the writer thread at writer depth exactly 1 and active gameplay with no
        // `_authority`. No other stow, equip, intake, craft or grant may be pending. The
        // `ulong.MaxValue` check keeps the pre-increment in `StartNativeStowRequest` from wrapping
        // the request counter to zero.
        if (!OnThread || _writerDepth != 1 || _busy || IsDisposed || IsFaulted || !IsArmed ||
            _bridge?.IsGameplayActive != true || _authority is not null || SourceActionInputHeld
            || HasPendingIntake || HasPendingNativeCraftRequest
            || _requestingStow || _nativeStowReserved || _hasIncomingGrant ||
            SourceStowPending || _requestingEquip || _nativeEquipReserved ||
            SourceEquipPending || HasNativePowerCustody || HasPendingNativeCraftPresentation ||
            !NativeHandSlot(slot) || _nextStowRequest == ulong.MaxValue) return;
        try
        {
            // While lifecycle ingress is fenced the request is only declined with a message.
            // Nothing is faulted, so the same stow can be asked for again later.
            if (PlayerLifecycle.IsInventoryIngressFenced(_inventory, out _))
            {
                Detail = "Native stow request declined while inventory lifecycle ingress is fenced; retry after resume.";
                return;
            }
            if (!Current() || !Unchanged()) return;
            SourceItem? selected = null;
            // Takes the first single-quantity source item recorded at this equipment slot.
            foreach (SourceItem item in _sourceItems) if (item.Quantity == 1 && item.Entry.EquipmentSlot == slot) { selected = item; break; }
            // The native equipment slot must hold the very same object as the selected item,
            // compared by pointer. A different instance with the same id in that slot is not
            // stowed.
            if (selected?.Instance is null || ((Il2CppObjectBase)selected.Instance).WasCollected ||
                !SupportsHeldStow(selected.Instance.Data) ||
                ((Il2CppObjectBase?)_inventory._equipmentSlots[slot])?.Pointer !=
                ((Il2CppObjectBase)selected.Instance).Pointer) return;
            StartNativeStowRequest(selected, slot);
        }
        catch (Exception exception) { Fail("Native stow request could not preserve custody: " + exception.Message); }
    }

    private void StartNativeStowRequest(SourceItem selected, int slot)
    {
        RefreshEquipmentIntent();
        // The requested hand slot travels in the frame field read back as `BeforeQuantity`. The
        // last argument hashes the item's current modules, so the authority can check they still
        // match.
        _nativeStowRequest = new PlayerInventoryFrame(
            _baseline.Plan.Id, _baseline.Plan.Generation, _bridge!.NetworkId, _baseline.Fingerprint,
            ++_nextStowRequest, selected.Entry.Key, selected.Entry.ItemId, 1, slot,
            PlayerInventoryMessage.StowRequest, PlayerInventoryWire.HashModules(
                PlayerInventoryBaseline.CaptureModules(selected.Instance)));
        _requestingStow = true;
        _stowRequestStarted = Stopwatch.GetTimestamp();
        // A zero send time makes the next pump send at once instead of waiting a full
        // `RetryTicks`.
        _stowRequestSent = 0;
        Detail = "Native hand stow requested; exact server custody authorization is pending.";
    }

    /// <summary>
    /// Re-sends the same frame every `RetryTicks`. The timeout counts from when the request
    /// started, not from the last send. When it expires the component faults rather than building a
    /// new request.
    /// </summary>
    private void PumpNativeStowRequest()
    {
        if (!_requestingStow || _authority is not null) return;
        long now = Stopwatch.GetTimestamp();
        if (now - _stowRequestStarted >= TimeoutTicks)
        {
            Fail("Native stow authorization timed out; no local action or replacement request is authorized.");
            return;
        }
        if (_stowRequestSent != 0 && now - _stowRequestSent < RetryTicks) return;
        _stowRequestSent = now;
        Send(_nativeStowRequest, highPriority: false);
    }

    /// <summary>
    /// Serves both roles. Without `_authority` it takes accept/reject replies for the pending stow
    /// request. With `_authority` it records incoming stow requests. Frames of other kinds return
    /// false so other handlers can see them.
    /// </summary>
    private bool ReceiveNativeStowRequest(in PlayerInventoryFrame frame)
    {
        if (_authority is null)
        {
            if (frame.Kind is not (PlayerInventoryMessage.StowRequestAccepted
                or PlayerInventoryMessage.StowRequestRejected)) return false;
            // A reply counts only if it equals the pending request in every field except `Kind`.
            // Others are consumed and ignored.
            if (IsFaulted || !_requestingStow || frame != _nativeStowRequest with { Kind = frame.Kind })
                return true;
            _requestingStow = false;
            if (frame.Kind == PlayerInventoryMessage.StowRequestAccepted)
            {
                // On accept the reservation holds if a source stow was already pending. It is also
                // set when the keyed single item still sits at the slot carried in
                // `BeforeQuantity`.
                _nativeStowReserved = SourceStowPending;
                foreach (SourceItem item in _sourceItems) if (item.Entry.Key == frame.Key
                    && item.Quantity == 1 && item.Entry.EquipmentSlot == frame.BeforeQuantity) _nativeStowReserved = true;
            }
            Detail = frame.Kind == PlayerInventoryMessage.StowRequestAccepted
                ? "Server reserved the native stow; its separate exact-custody completion receipt is pending."
                : "Server declined this stow request without changing native custody.";
            RefreshEquipmentIntent();
            return true;
        }
        if (frame.Kind != PlayerInventoryMessage.StowRequest) return false;
        // A repeated request that matches the cached reply apart from `Kind` gets that reply
        // re-sent. This answers a lost reply without authorizing twice.
        if (_lastStowRequestReply.Kind is PlayerInventoryMessage.StowRequestAccepted
            or PlayerInventoryMessage.StowRequestRejected &&
            frame == _lastStowRequestReply with { Kind = PlayerInventoryMessage.StowRequest })
        {
            Send(_lastStowRequestReply, highPriority: false);
            return true;
        }
        // Only one stow request is held at a time. Any transaction at or below the last one taken
        // is ignored.
        if (IsFaulted || !IsArmed || _receivedStowRequest || frame.Transaction <= _lastStowRequest) return true;
        _serverStowRequest = frame;
        _lastStowRequest = frame.Transaction;
        _receivedStowRequest = true;
        return true;
    }

    /// <summary>
    /// When authorization fails without `receivedCurrent`, the request stays pending and is tried
    /// again on a later call. Otherwise the reply is cached for duplicates, the pending flag is
    /// cleared and the reply is sent.
    /// </summary>
    private void ProcessNativeStowRequest()
    {
        if (_authority is null || !_receivedStowRequest || !CanQueue) return;
        PlayerInventoryFrame frame = _serverStowRequest;
        if (!_authority.TryAuthorizeNativeStow(in frame, out bool receivedCurrent, out string result))
        {
            if (!receivedCurrent) return;
            _lastStowRequestReply = frame with { Kind = PlayerInventoryMessage.StowRequestRejected };
        }
        else _lastStowRequestReply = frame with { Kind = PlayerInventoryMessage.StowRequestAccepted };
        _receivedStowRequest = false;
        Detail = result;
        Send(_lastStowRequestReply, highPriority: false);
    }

    /// <summary>
    /// A null `instance` accepts any stowed single item with `itemId`. A non-null one must match by
    /// pointer.
    /// </summary>
    private void RequestNativeEquip(global::Sons.Inventory.ItemInstance instance, int itemId, int slot,
        bool memorizePrevious, bool forceFirstLook)
    {
        if (!OnThread || _writerDepth != 1 || _busy || IsDisposed || IsFaulted || !IsArmed ||
            _bridge?.IsGameplayActive != true || _authority is not null || SourceActionInputHeld || _requestingStow
            || _nativeStowReserved || _requestingEquip || HasPendingIntake || HasPendingNativeCraftRequest
            || _nativeEquipReserved || _hasIncomingGrant ||
            SourceStowPending || SourceEquipPending || HasNativePowerCustody
            || HasPendingNativeCraftPresentation || _nextEquipRequest == ulong.MaxValue) return;
        try
        {
            // Equip intent is captured only while the native inventory shows the Equipment view
            // and both snapshot checks pass.
            if (PlayerLifecycle.IsInventoryIngressFenced(_inventory, out _) ||
                _inventory._currentView != TheForest.Items.Inventory.PlayerInventory.PlayerViews.Equipment || !Current() || !Unchanged()) return;
            SourceItem? selected = null;
            foreach (SourceItem item in _sourceItems)
                if (item.Quantity == 1 && Stowed(item.Entry) && item.Entry.ItemId == itemId
                    && item.Instance is not null && !((Il2CppObjectBase)item.Instance).WasCollected &&
                    (instance is null || ((Il2CppObjectBase)item.Instance).Pointer == ((Il2CppObjectBase)instance).Pointer))
                {
                    // A second match makes the request ambiguous, so nothing is requested.
                    if (selected is not null) return;
                    selected = item;
                }
            if (selected is null || !SupportsHeldStow(selected.Instance!.Data)) return;
            // `destination` is the native slot read for this instance and the requested `slot`. It
            // is sent in place of the caller's slot value.
            if (!TryReadNativeEquipSlot(selected.Instance!, slot, out int destination)) return;
            RefreshEquipmentIntent();
            _nativeEquipRequest = new(_baseline.Plan.Id, _baseline.Plan.Generation, _bridge!.NetworkId, _baseline.Fingerprint,
                ++_nextEquipRequest, selected.Entry.Key, selected.Entry.ItemId, 1, destination,
                PlayerInventoryMessage.EquipRequest, PlayerInventoryWire.HashModules(
                    PlayerInventoryBaseline.CaptureModules(selected.Instance)))
            { EquipmentOptions = (byte)((memorizePrevious ? 1 : 0) | (forceFirstLook ? 2 : 0)) };
            _requestingEquip = true; _equipRequestStarted = Stopwatch.GetTimestamp(); _equipRequestSent = 0;
            Detail = "Exact native equip intent captured; no custody or presentation write is authorized yet.";
        }
        catch (Exception exception) { Fail("Native equip request could not preserve custody: " + exception.Message); }
    }

    /// <summary>
    /// Same timing as the stow pump: retries every `RetryTicks` and faults once `TimeoutTicks` have
    /// passed since the request started.
    /// </summary>
    private void PumpNativeEquipRequest()
    {
        if (!_requestingEquip || _authority is not null) return;
        long now = Stopwatch.GetTimestamp();
        if (now - _equipRequestStarted >= TimeoutTicks)
        { Fail("Native equip authorization timed out; its exact request remains uncertain and cannot be replaced."); return; }
        if (_equipRequestSent != 0 && now - _equipRequestSent < RetryTicks) return;
        _equipRequestSent = now;
        Send(_nativeEquipRequest, highPriority: false);
    }

    private bool ReceiveNativeEquipRequest(in PlayerInventoryFrame frame)
    {
        if (_authority is null)
        {
            if (frame.Kind is not (PlayerInventoryMessage.EquipRequestAccepted
                or PlayerInventoryMessage.EquipRequestRejected)) return false;
            if (IsFaulted || !_requestingEquip || frame != _nativeEquipRequest with { Kind = frame.Kind }) return true;
            _requestingEquip = false;
            // Unlike stow, the equip reservation depends only on whether the reply was an accept.
            _nativeEquipReserved = frame.Kind == PlayerInventoryMessage.EquipRequestAccepted;
            Detail = _nativeEquipReserved ? "Native equip reserved by the server; exact native terminal receipt is pending." :
                "Server declined equip intent without changing custody.";
            RefreshEquipmentIntent();
            return true;
        }
        if (frame.Kind != PlayerInventoryMessage.EquipRequest) return false;
        // Repeated equip requests get the cached reply, as in the stow handler, and no new
        // authorization is made.
        if (_lastEquipRequestReply.Kind is PlayerInventoryMessage.EquipRequestAccepted or PlayerInventoryMessage.EquipRequestRejected &&
            frame == _lastEquipRequestReply with { Kind = PlayerInventoryMessage.EquipRequest })
        { Send(_lastEquipRequestReply, highPriority: false); return true; }
        if (IsFaulted || !IsArmed || _receivedEquipRequest || frame.Transaction <= _lastEquipRequest) return true;
        _serverEquipRequest = frame; _lastEquipRequest = frame.Transaction; _receivedEquipRequest = true;
        return true;
    }

    /// <summary>
    /// Mirrors `ProcessNativeStowRequest`: a failure without `receivedCurrent` leaves the request
    /// pending for another attempt.
    /// </summary>
    private void ProcessNativeEquipRequest()
    {
        if (_authority is null || !_receivedEquipRequest || !CanQueue) return;
        PlayerInventoryFrame frame = _serverEquipRequest;
        if (!_authority.TryAuthorizeNativeEquip(in frame, out bool receivedCurrent, out string result))
        { if (!receivedCurrent) return; _lastEquipRequestReply = frame with { Kind = PlayerInventoryMessage.EquipRequestRejected }; }
        else _lastEquipRequestReply = frame with { Kind = PlayerInventoryMessage.EquipRequestAccepted };
        _receivedEquipRequest = false;
        Detail = result;
        Send(_lastEquipRequestReply, highPriority: false);
    }

    /// <summary>
    /// True from the moment an intake is requested locally, while one is pending, or while an
    /// incoming intake request awaits processing.
    /// </summary>
    private bool HasPendingIntake => _requestingIntake || _intakePending || _receivedIntakeRequest;

    /// <summary>
    /// Returns true only after an exact consumption frame has been captured. False means nothing
    /// was captured. The native item may carry zero or one module.
    /// </summary>
    private bool RequestPlainIntake(global::Sons.Inventory.InventoryEdibleItem edible, global::Sons.Inventory.ItemInstance native, bool unique)
    {
        if (!OnThread || _writerDepth != 1 || _busy || IsDisposed || IsFaulted || !IsArmed || _bridge?.IsGameplayActive != true
            || _authority is not null || SourceActionInputHeld || HasPendingCustody || HasPendingNativeCraftPresentation || edible == null
            || ((Il2CppObjectBase)edible).WasCollected || !edible || native == null || ((Il2CppObjectBase)native).WasCollected
            || native._modules == null || ((Il2CppObjectBase)native._modules).WasCollected
            || native._modules.Count < 0 || native._modules.Count > 1 || _nextIntakeRequest == ulong.MaxValue) return false;
        try
        {
            if (PlayerLifecycle.IsInventoryIngressFenced(_inventory, out _) || !Current() || !Unchanged()) return false;
            global::Sons.Items.Core.ItemData? data = native.Data;
            // The caller's `unique` flag must agree with the item data, and the data must be of
            // edible type.
            if (data == null || ((Il2CppObjectBase)data).WasCollected || !data || unique != data._eachInstanceIsUnique ||
                (data._type & global::Sons.Items.Core.ItemType.edible) == 0) return false;
            bool isVolume = data._isVolumeContainer;
            // The reusable flag must match the volume-container flag, and a volume container must
            // still have at least one use left.
            if (edible._isReusable != isVolume || isVolume && edible._numberOfUses <= 0) return false;
            if (!unique && !InventoryConsumption.SupportsPlainIntake(data)) return false;

            // A single module must be a volume-container module for volume items and a perishable
            // module for all others.
            if (native._modules.Count == 1)
            {
                bool correctModule = isVolume
                    ? native._modules[0]?.TryCast<global::Sons.Inventory.VolumeContainerItemInstanceModule>() != null
                    : native._modules[0]?.TryCast<global::Sons.Inventory.PerishableItemInstanceModule>() != null;
                if (!correctModule) return false;
            }

            SourceItem? selected = null;
            foreach (SourceItem item in _sourceItems)
            {
                if (item.Quantity <= 0 || item.Entry.ItemId != native._itemID) continue;
                // Only persistent entries qualify: stowed ones, or volume containers in a hand
                // slot. Unique items must be the same native instance by pointer with matching
                // entry state. Non-unique items match an entry that has no instance.
                bool persistent = Stowed(item.Entry) || isVolume && NativeHandSlot(item.Entry.EquipmentSlot);
                if (persistent && (unique
                    ? item.Instance != null && !((Il2CppObjectBase)item.Instance).WasCollected &&
                      ((Il2CppObjectBase)item.Instance).Pointer == ((Il2CppObjectBase)native).Pointer &&
                      PlayerInventoryBaseline.MatchesInstance(item.Entry, native)
                    : item.Instance == null))
                {
                    selected = item;
                    break;
                }
            }
            if (selected == null) return false;

            var stats = LocalPlayer.Stats;
            global::Sons.Player.PlayerState? consumed = null;
            if (!InventoryConsumption.TryReadIntake(stats, out var numbers) ||
                !global::Sons.Player.PlayerState.TryGetInstance(ref consumed) || consumed == null ||
                ((Il2CppObjectBase)consumed).WasCollected || !consumed) return false;
            int previousConsumed = consumed.GetConsumed(native._itemID);
            // A negative count, or one already at `int.MaxValue`, stops the intake.
            if (previousConsumed < 0 || previousConsumed == int.MaxValue) return false;
            if (!PrepareConsumptionPresentation(edible, native, selected)) return false;

            // Vitals, the consumed count, use counts, native pointers and module captures are all
            // stored before any native removal, effects or animation.
            _intakeStats = stats; var vitals = stats._vitals;
            _intakeVitals = vitals; _intakeHydration = vitals._hydration;
            _intakeFullness = vitals._fullness; _intakeRest = vitals._rested;
            _intakeHealth = vitals._health; _intakeSickness = vitals._sickness;
            _intakeStamina = vitals._stamina; _intakeVitality = vitals._vitality;
            _intakeCounters = consumed; _intakeCount = previousConsumed;
            _intakeItem = native; _intakeEdible = edible;
            _intakeUses = edible._numberOfUses; _intakeReusable = edible._isReusable;
            _intakeData = ((Il2CppObjectBase)data).Pointer;
            _intakeModuleList = ((Il2CppObjectBase)native._modules).Pointer;
            _intakeModule = native._modules.Count == 0 ? IntPtr.Zero : ((Il2CppObjectBase)native._modules[0]).Pointer;
            _intakeModules = PlayerInventoryBaseline.CaptureModules(native);
            _intakeModuleState = PlayerInventoryBaseline.CaptureModuleState(native);

            ulong transaction = ++_nextIntakeRequest;
            // `selected.Quantity` fills the field read elsewhere as `BeforeQuantity`. The same
            // transaction number labels both the inner frame and the consumption frame.
            _intakeRequest = new PlayerConsumptionFrame(new PlayerInventoryFrame(
                _baseline.Plan.Id, _baseline.Plan.Generation, _bridge!.NetworkId, _baseline.Fingerprint, transaction,
                selected.Entry.Key, selected.Entry.ItemId, 1, selected.Quantity,
                PlayerInventoryMessage.ConsumeRequest),
                transaction, numbers, default);
            _requestingIntake = true;
            _intakeStarted = Stopwatch.GetTimestamp();
            _intakeSent = 0;
            Detail = "Exact consumption intent captured before native removal, effects or animation.";
            return true;
        }
        catch (Exception exception)
        {
            // Exceptions here only set `Detail` and return false. The component is not faulted,
            // unlike the stow and equip request paths.
            Detail = "Native intake refused before native entry: " + exception.Message;
            return false;
        }
    }
}
