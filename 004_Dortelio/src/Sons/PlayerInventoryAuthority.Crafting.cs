/*
 * Keeps server-side custody for crafting, flashlight charge and lifecycle freezes on the owning
 * thread. TryReserveCraft checks a recipe against exact ingredient records, reserves a numbered
 * transaction range and builds the native result items up front. PumpCrafting then moves that
 * reservation forward by one queued native mutation per call: every ingredient removal first, then
 * every result grant, each waiting for its receipt. Any failure marks the craft Unconfirmed and
 * faults the authority without retry. The flashlight members admit a retained power module, drain
 * its charge over Unity time while it is held and active, and send refill demand to
 * QueuePowerSupply. These paths share _busy, _items, _nativeCraft and _flashlightPower.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using global::Sons.Crafting;
using global::Sons.Items.Core;
using global::Sons.Inventory;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryAuthority : IDisposable
{
    /// <summary>
    /// Numbers commands inside one range. With transaction 100, two inputs and one result, removals
    /// use 101 and 102, the result key is 103, and the last transaction is 103.
    /// </summary>
    public bool TryReserveCraft(ulong transaction, CraftingRecipeDatabase database, int recipeIndex,
        IReadOnlyList<CraftIngredient> ingredients, out string detail)
    {
        // This default detail is what every early guard failure below returns.
        detail = "Crafting needs an idle accepted account, armed receiver, and fresh trusted server decision.";
        // A craft is refused while another craft, removal, stow, equip or power supply is pending.
        // Pending custody is allowed only while _reservingCraftRequest is set. Between 1 and 256
        // ingredient selections are accepted.
        if (!Ready(out BoltEntity entity) || HasNativeCraftReservation || !HasAcceptedBaseline ||
            !Fresh(transaction) || MutationEnforcement == null || !MutationEnforcement.CanQueue ||
            (MutationEnforcement.HasPendingCustody && !_reservingCraftRequest) ||
            _pending != null || _stow != null || _equip != null || HasPendingNativePowerSupply ||
            ingredients == null || ingredients.Count is <= 0 or > 256) return false;
        // craft and reserved tell the catch block how far setup got, so it knows whether to clear
        // _nativeCraft or fail the reservation.
        NativeCraftReservation craft = null;
        bool reserved = false;
        try
        {
            InventoryCraftRecipe recipe = InventoryCraftRecipe.Capture(database, recipeIndex, false);
            EquipmentState equipment = EquipmentState.Capture(entity.GetState<IPlayerState>());
            // This equipment snapshot must match owned custody now, and NativeCraftCustodyCurrent
            // compares against it on every later pump.
            NativeCraftRequire(equipment != null && OwnedEquipmentMatches(equipment), "Craft equipment custody differs.");
            NativeCraftInput[] inputs = CaptureCraftInputs(recipe, ingredients);
            // checked makes the range end throw OverflowException instead of wrapping. The
            // exception is caught below while nothing is reserved yet.
            ulong last = checked(transaction + (ulong)inputs.Length + (ulong)recipe.Results.Length);
            // Written as a subtraction: _items.Count plus the number of results may not exceed
            // MaximumIssuedItems.
            NativeCraftRequire(_items.Count <= MaximumIssuedItems - recipe.Results.Length, "Craft result keys exceed the account bound.");
            ValidateCraftCapacity(recipe);
            craft = new(transaction, last, recipe, inputs, equipment);
            // Effects are captured only when a route database is bound. The recipe database must
            // then be the same native object, compared by pointer.
            if (_craftRouteDatabase != null)
            {
                NativeCraftRequire(database.Pointer == _craftRouteDatabase.Pointer &&
                    CraftEffectsOwnerCurrent(), "Craft recipe or actor effects owner differs from the bound server route.");
                craft.Effects = CaptureCraftEffects(recipe);
            }
            // The reservation is published before the second Ready check. Its detail text expects
            // Ready to reject while a reservation exists, so if Ready still passes, the
            // reservation is withdrawn and nothing is kept.
            _nativeCraft = craft;
            if (Ready(out _))
            {
                _nativeCraft = null;
                detail = "Native crafting requires HasNativeCraftReservation in the authority Ready guard.";
                return false;
            }
            // _busy keeps PumpCrafting and the other guarded entry points out while outputs are
            // built. It is released in finally only on this reserved path.
            _busy = true;
            _lastTransaction = last;
            reserved = true;
            // Every result gets a fresh native ItemInstance now, so the grants queued later
            // deliver these exact objects and their module state.
            for (int i = 0; i < recipe.Results.Length; i++)
            {
                int result = recipe.Results[i];
                // Result i takes the key after the input keys. For example, 100 + 2 + 0 + 1 = 103.
                ulong key = transaction + (ulong)inputs.Length + (ulong)i + 1UL;
                NativeCraftRequire(!_items.ContainsKey(key), "Craft result key already has custody.");
                ItemInstance item = new(result);
                NativeCraftOutput output = new(item); craft.Outputs.Add(output);
                PlayerInventoryEnforcement.InitializeGrantModules(item);
                MutationEnforcement.RetainPausedModules(item);
                // The captured modules and their hash go into the GrantPrepare frame, and
                // NativeCraftCustodyCurrent compares them again on every pump.
                output.Modules = PlayerInventoryBaseline.CaptureModules(item); output.ModuleHash = PlayerInventoryWire.HashModules(output.Modules);
                ItemData data = item.Data;
                // A result whose instances are not unique is recorded only by id and count. It may
                // therefore carry no native modules that would be dropped.
                NativeCraftRequire(data != null && !data.WasCollected && (bool)data && data.Id == result && (data._eachInstanceIsUnique || item._modules.Count == 0), "Nonunique craft output cannot discard native modules.");
                // Unique items keep a record bound to the instance. Other results become a
                // quantity record of 1.
                output.Record = data._eachInstanceIsUnique ? new(key, item) : new(key, result, 1);
                NativeCraftRequire(output.Record.CaptureIdentity(), "Craft result identity is unavailable.");
            }
            // The player entity must be the same native object after all outputs are built, and
            // the whole reservation must still check as current.
            NativeCraftRequire(Current(out BoltEntity afterOutputs) && afterOutputs.Pointer == entity.Pointer &&
                NativeCraftCustodyCurrent(craft), "Craft custody changed while preparing exact native results.");
            // The public Detail and the out value get the same text. The receipt is stored so that
            // TryReadCraftReceipt can report it.
            Detail = detail = "Recipe and exact ingredient custody reserved; native debits and result receipts are pending.";
            SetCraftReceipt(craft, detail);
            return true;
        }
        catch (Exception exception)
        {
            detail = "Craft reservation failed: " + exception.Message;
            // Once reserved, each output built so far is handed back as an uncertain result. A
            // cleanup error is only appended to the detail, so the remaining outputs and FailCraft
            // still run.
            if (reserved)
            {
                foreach (NativeCraftOutput output in craft.Outputs)
                {
                    try { MutationEnforcement.RetainUncertainCraftResult(output.Native); }
                    catch (Exception cleanupException) { detail += " Detached module cleanup is uncertain: " + cleanupException.Message; }
                }
                FailCraft(craft, detail);
            }
            else if (ReferenceEquals(_nativeCraft, craft)) _nativeCraft = null;
            return false;
        }
        finally { if (reserved) _busy = false; }
    }

    /// <summary>
    /// Does at most one step per call. It reads a pending receipt, checks custody, and either
    /// completes the craft or queues the next removal or grant.
    /// </summary>
    internal void PumpCrafting()
    {
        NativeCraftReservation craft = _nativeCraft;
        // Runs only on the owning thread and never re-enters while _busy is set. It does nothing
        // once the craft is Unconfirmed.
        if (System.Environment.CurrentManagedThreadId != _thread || _busy || craft == null ||
            craft.State == CraftState.Unconfirmed) return;
        // If the lifetime ended, the craft is failed rather than paused. Reserved custody is never
        // refunded or resumed.
        if (IsDisposed || IsFaulted || _suspended || MutationEnforcement == null || !Current(out BoltEntity _))
        {
            FailCraft(craft, "Craft lifetime ended or faulted; reserved custody must not be retried or refunded.");
            return;
        }
        // The method only waits here. Nothing changes until enforcement allows craft mutations.
        if (!MutationEnforcement.NativeCraftRequestMayMutate) return;
        _busy = true;
        try
        {
            if (craft.Awaiting)
            {
                // An unconfirmed receipt leaves Awaiting set, so the same command is read again on
                // the next pump and never queued twice.
                if (!MutationEnforcement.TryReadCraftMutationReceipt(craft.Command, out bool confirmed, out string fault))
                    throw new InvalidOperationException(fault);
                if (!confirmed) return;
                // A confirmed Remove advances the ingredient count; any other kind advances the
                // delivered result count.
                if (craft.Command.Kind == PlayerInventoryMessage.Remove) craft.Removed++; else craft.Delivered++;
                craft.Awaiting = false;
            }
            // Custody is rechecked on every pump, including the last one, before anything is
            // queued or completed.
            NativeCraftRequire(NativeCraftCustodyCurrent(craft), "Reserved recipe, quantities, modules or equipment changed.");
            // The craft is complete when every input is removed and every output delivered.
            // Effects are applied and checked, and _nativeCraft is cleared, but the Applied
            // receipt stays readable.
            if (craft.Removed == craft.Inputs.Length && craft.Delivered == craft.Outputs.Count)
            {
                ApplyCraftEffects(craft);
                NativeCraftRequire(NativeCraftCustodyCurrent(craft), "Craft effects changed reserved custody.");
                craft.State = CraftState.Applied;
                Detail = craft.EffectsApplied
                    ? "Craft custody and bound actor crafted counters confirmed; source presentation still needs its receipt."
                    : "Craft custody completed: exact ingredient debits and every native result receipt confirmed.";
                SetCraftReceipt(craft, Detail);
                _nativeCraft = null;
                return;
            }
            // A removal, grant, pending, stow or passive transaction from outside the craft would
            // mean that custody was entered out of order.
            NativeCraftRequire(_removal == null && _grant == null && _pending == null && _stow == null && _passive == null,
                "Another inventory transaction entered reserved craft custody.");
            // A full queue only delays the step. The next pump tries again.
            if (!MutationEnforcement.CanQueue) return;
            if (craft.Removed < craft.Inputs.Length)
            {
                NativeCraftInput input = craft.Inputs[craft.Removed];
                // A removal frame's transaction is Transaction + Removed + 1. With Transaction 100
                // and Removed 0, the first removal is 101, inside the reserved range.
                craft.Command = NativeCraftFrame(craft.Transaction + (ulong)craft.Removed + 1UL, input.Record.Key, input.Record.Id, input.Quantity, input.BeforeQuantity, PlayerInventoryMessage.Remove);
                _removal = new PendingRemoval(craft.Command, input.Record, input.Modules, craft.Equipment);
                craft.State = CraftState.RemovingIngredients;
            }
            else
            {
                NativeCraftOutput output = craft.Outputs[craft.Delivered];
                // The current stored count of this id is sent as the quantity before the grant.
                int stored = ReadCraftStoredCount(output.Record.Id);
                // For a grant, the transaction equals the output key set at reservation, so
                // results continue the same range.
                craft.Command = NativeCraftFrame(output.Record.Key, output.Record.Key, output.Record.Id, 1, stored, PlayerInventoryMessage.GrantPrepare, output.ModuleHash);
                _grant = new PendingGrant(craft.Command, output.Record, output.Native, output.Modules, craft.Equipment);
                craft.State = CraftState.DeliveringResults;
            }
            // Awaiting is set before the command is queued. If queueing throws, the catch below
            // fails the craft.
            craft.Awaiting = true;
            MutationEnforcement.QueueMutation(craft.Command);
            Detail = "Craft native mutation queued once; exact receipt pending.";
            SetCraftReceipt(craft, Detail);
        }
        catch (Exception exception)
        {
            // Any exception, including a failed receipt read, fails the craft for good.
            FailCraft(craft, "Craft custody is unconfirmed: " + exception.Message);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Returns only the stored receipt whose transaction matches. On a disposed or faulted
    /// authority it first fails an unfinished craft, so the caller sees Unconfirmed rather than a
    /// stale in-progress state.
    /// </summary>
    public bool TryReadCraftReceipt(ulong transaction, out CraftReceipt receipt)
    {
        receipt = default;
        if (System.Environment.CurrentManagedThreadId != _thread) return false;
        if (_nativeCraft != null && (IsDisposed || IsFaulted) && _nativeCraft.State != CraftState.Unconfirmed)
            FailCraft(_nativeCraft, "Inventory retired or faulted with reserved craft custody; no retry or refund.");
        if (_nativeCraftReceipt is not CraftReceipt current || current.Transaction != transaction) return false;
        receipt = current;
        return true;
    }
    internal void RetireCrafting()
    {
        // Retained-instance craft custody cannot be settled once retired, so it faults the
        // authority.
        if (_nativeVariant != null) Fault("Inventory retired with retained-instance craft custody; no replay or refund is authorized.");
        if (_nativeCraft != null && _nativeCraft.State != CraftState.Unconfirmed)
        { FailCraft(_nativeCraft, "Inventory retired with a reserved craft; partial native custody is retained as uncertain."); return; }
        // If the craft has completed but source effects are not yet acknowledged, the last receipt
        // is rewritten as Unconfirmed and the authority faults.
        if (_craftEffectsAwaitingSource && _nativeCraftReceipt is CraftReceipt receipt)
        {
            receipt = receipt with { State = CraftState.Unconfirmed,
            Detail = "Inventory retired before source craft effects were acknowledged; no replay or refund." };
            _nativeCraftReceipt = receipt;
            Fault(receipt.Detail);
        }
    }
    /// <summary>
    /// Matches selections to the recipe by id. For example, a recipe needing 3 of id 7 is met by
    /// key A with 2 and key B with 1. A selection of 4 drives the remaining count to -1 and fails.
    /// A recipe that lists the same id twice makes Dictionary.Add throw.
    /// </summary>
    private NativeCraftInput[] CaptureCraftInputs(InventoryCraftRecipe recipe, IReadOnlyList<CraftIngredient> selections)
    {
        Dictionary<int, long> remaining = new();
        foreach (InventoryCraftRecipe.Ingredient ingredient in recipe.Ingredients) remaining.Add(ingredient.Id, ingredient.Quantity);
        HashSet<ulong> selected = new();
        NativeCraftInput[] inputs = new NativeCraftInput[selections.Count];
        for (int i = 0; i < inputs.Length; i++)
        {
            CraftIngredient selection = selections[i];
            // Each key may be selected once, with a positive quantity, and must be a known record.
            NativeCraftRequire(selected.Add(selection.InstanceKey) && selection.Quantity > 0 &&
                _items.ContainsKey(selection.InstanceKey), "Craft selection has an unknown or repeated key.");
            ItemRecord item = _items[selection.InstanceKey];
            // Ingredients must be stored, not held, worn or consumed. Instance-backed records may
            // only be used whole, at quantity 1.
            NativeCraftRequire(!item.Consumed && !item.DefinitionOnly && item.HeldSlot < 0 &&
                !item.Clothing && item.ArmourSlot < 0 && item.Quantity >= selection.Quantity && item.IdentityCurrent() &&
                (item.Item == null || item.Quantity == 1 && selection.Quantity == 1) && remaining.ContainsKey(item.Id), "Craft ingredient lacks exact unequipped native custody.");
            remaining[item.Id] -= selection.Quantity;
            NativeCraftRequire(remaining[item.Id] >= 0, "Craft selection exceeds the native recipe quantity.");
            // Modules are captured only for instance-backed records, so later checks can find
            // changes to them.
            inputs[i] = new NativeCraftInput(item, selection.Quantity, item.Item == null ? null : PlayerInventoryBaseline.CaptureModules(item.Item));
        }
        // Every recipe id must reach exactly zero, so partial selections fail.
        foreach (long count in remaining.Values) NativeCraftRequire(count == 0, "Craft selection does not supply the complete exact recipe.");
        return inputs;
    }

    /// <summary>
    /// For each distinct result id, adds the produced count to every unconsumed quantity of that
    /// id, including held and worn items. For example, results [5, 5] with 8 already owned gives
    /// 10, which passes a max of 10 but fails a max of 9.
    /// </summary>
    private void ValidateCraftCapacity(InventoryCraftRecipe recipe)
    {
        Dictionary<int, int> resultCounts = new();
        // checked keeps the per-id result count from wrapping.
        foreach (int result in recipe.Results) { resultCounts.TryGetValue(result, out int count); resultCounts[result] = checked(count + 1); }
        foreach (KeyValuePair<int, int> result in resultCounts)
        {
            long owned = result.Value;
            foreach (ItemRecord item in _items.Values)
                if (!item.Consumed && item.Id == result.Key) owned += item.Quantity;
            ItemData definition = ItemDatabaseManager.ItemById(result.Key);
            NativeCraftRequire(definition != null && !definition.WasCollected && (bool)definition &&
                !definition._canNotBeStored && owned <= definition._maxAmount && owned < int.MaxValue,
                "Craft results exceed native inventory capacity.");
        }
    }

    /// <summary>
    /// Expected quantities follow progress. An input with BeforeQuantity 5 and Quantity 2 must read
    /// 3 once removed, and 5 before. An input that has been removed down to zero must be marked
    /// consumed.
    /// </summary>
    private bool NativeCraftCustodyCurrent(NativeCraftReservation craft)
    {
        if (!craft.Recipe.Current() || !Current(out BoltEntity entity) || !craft.Equipment.Matches(EquipmentState.Capture(entity.GetState<IPlayerState>()))) return false;
        for (int i = 0; i < craft.Inputs.Length; i++)
        {
            NativeCraftInput input = craft.Inputs[i]; ItemRecord record = input.Record;
            int expectedRemaining = input.BeforeQuantity - (i < craft.Removed ? input.Quantity : 0);
            // The record must be the same object that was reserved, not just have the same key.
            if (!_items.TryGetValue(record.Key, out ItemRecord current) || !ReferenceEquals(current, record) || record.Quantity != expectedRemaining || record.Consumed != (expectedRemaining == 0) ||
                !record.IdentityCurrent() || record.HeldSlot >= 0 || record.Clothing || record.ArmourSlot >= 0 || record.Item != null && !PlayerInventoryBaseline.JsonEqual(input.Modules, PlayerInventoryBaseline.CaptureModules(record.Item))) return false;
        }
        if (craft.Outputs.Count != craft.Recipe.Results.Length) return false;
        for (int i = 0; i < craft.Outputs.Count; i++)
        {
            NativeCraftOutput output = craft.Outputs[i]; ItemRecord record = output.Record;
            if (record == null || !record.IdentityCurrent() || record.Quantity != 1 || record.Consumed || record.HeldSlot >= 0 || record.Clothing ||
                record.ArmourSlot >= 0 || output.Native == null || output.Native.WasCollected ||
                output.Native._itemID != record.Id || !PlayerInventoryBaseline.JsonEqual(output.Modules, PlayerInventoryBaseline.CaptureModules(output.Native))) return false;
            bool exact = _items.TryGetValue(record.Key, out ItemRecord exactRecord);
            // Delivered outputs must be in _items under the same reference, and undelivered ones
            // must not be there yet.
            if (exact != i < craft.Delivered || exact && !ReferenceEquals(exactRecord, record)) return false;
        }
        return true;
    }

    /// <summary>
    /// Sums only stored, unequipped, unconsumed quantity. The checked sum throws into
    /// PumpCrafting's catch on overflow.
    /// </summary>
    private int ReadCraftStoredCount(int id)
    {
        int count = 0;
        foreach (ItemRecord item in _items.Values)
            if (!item.Consumed && item.Id == id && item.HeldSlot < 0 && !item.Clothing && item.ArmourSlot < 0)
                count = checked(count + item.Quantity);
        return count;
    }

    /// <summary>
    /// Fills the frame with the bridge plan, network id and baseline fingerprint. The trailing
    /// fields are left at zero, null or false for craft commands.
    /// </summary>
    private PlayerInventoryFrame NativeCraftFrame(ulong transaction, ulong key, int id, int quantity, int before, PlayerInventoryMessage kind, string modules = null) => new(
        _bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, AcceptedBaselineFingerprint, transaction, key, id,
        quantity, before, kind, modules, null, 0,
        0f, false, 0);
    /// <summary>
    /// The state is set before the receipt, so the receipt records Unconfirmed. Enforcement is told
    /// last and only if it exists.
    /// </summary>
    private void FailCraft(NativeCraftReservation craft, string detail)
    {
        craft.State = CraftState.Unconfirmed;
        SetCraftReceipt(craft, detail);
        Fault(detail);
        MutationEnforcement?.FailCraftMutation(detail);
    }
    /// <summary>
    /// The receipt reports the craft's command range as Transaction + 1 through LastTransaction,
    /// along with the progress counts.
    /// </summary>
    private void SetCraftReceipt(NativeCraftReservation craft, string detail) =>
        _nativeCraftReceipt = new(
            craft.Transaction, craft.State, craft.Removed, craft.Inputs.Length, craft.Delivered,
            craft.Recipe.Results.Length, craft.Transaction + 1UL, craft.LastTransaction, detail)
        { RecipeIndex = craft.Recipe.Index, RecipeFingerprint = craft.Recipe.Fingerprint, EffectsApplied = craft.EffectsApplied };
    private static void NativeCraftRequire(bool condition, string detail) => PlayerInventoryBaseline.Require(condition, detail);
    /// <summary>
    /// True only while a hold exists and has not completed. The attribute tells the compiler the
    /// field is non-null in that case.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_inventoryLifecycleHold))]
    public bool HasInventoryLifecycleHold => _inventoryLifecycleHold is { IsCompleted: false };
    /// <summary>
    /// Freezes inventory custody without dropping queued work. Once frozen, _suspended makes
    /// PumpCrafting fail a reserved craft and makes TryReadFlashlightPower refuse.
    /// </summary>
    public bool TryFreezeInventoryLifecycle(InventoryDeathBoundary boundary, out InventoryLifecycleHold hold, out string detail)
    {
        hold = null;
        detail = "An idle accepted account and settled native mutation endpoint are required.";
        if (!InventoryDeath.Valid(boundary) || HasInventoryLifecycleHold || HasNativeDeathTransfer ||
            HasNativeDeathBag || !Ready(out BoltEntity entity) || !HasAcceptedBaseline || MutationEnforcement == null ||
            _pending != null || _stow != null || !MutationEnforcement.CanQueue)
            return false;
        _busy = true;
        bool held = false;
        try
        {
            InventoryLifecycleHold attempt = new(this, boundary);
            // A capture failure, a changed entity or a refused queue hold returns false before any
            // state changes.
            if (!attempt.Capture(entity) || !Current(out BoltEntity after) ||
                after.Pointer != entity.Pointer || !MutationEnforcement.TryHoldLifecycleQueue())
                return false;
            held = true;
            _suspended = true;
            hold = _inventoryLifecycleHold = attempt;
            detail = Detail = "Server inventory custody frozen; no pending command was discarded and no save ownership changed.";
            return true;
        }
        catch (Exception exception)
        {
            // After the queue is held, an error cannot be rolled back, so the authority stays
            // suspended and faults.
            if (held)
            {
                _suspended = true;
                Fault("Inventory lifecycle freeze became uncertain: " + exception.Message);
            }
            detail = "Inventory lifecycle freeze rejected: " + exception.Message;
            return false;
        }
        finally
        {
            _busy = false;
        }
    }
    public bool HasPendingNativePowerSupply => _powerSupply != null;
    /// <summary>
    /// Power state is dropped only on the owning thread after disposal. Any other call throws.
    /// </summary>
    internal void ClearPowerState()
    {
        if (System.Environment.CurrentManagedThreadId != _thread || !IsDisposed) throw new InvalidOperationException("Clear native power state only after retiring its inventory authority.");
        _powerSupply = null; _powerProjection = null; _flashlightPower.Clear();
    }

    /// <summary>
    /// Admits a flashlight from the accepted baseline as a single instance. Its detached, retained
    /// module must show the same capacity and charge as the approved capture. The new entry starts
    /// inactive.
    /// </summary>
    public bool TryAcceptUnverifiedFlashlightPower(ulong instanceKey, in FlashlightPowerCapture capture, out string detail)
    {
        detail = "An idle enforced account, accepted baseline and exact approved flashlight observation are required.";
        if (!Ready(out BoltEntity entity) || _pending != null || _stow != null || _equip != null || _powerSupply != null ||
            HasPendingNativePowerProjection || !HasAcceptedBaseline || MutationEnforcement == null ||
            !MutationEnforcement.CanQueue || !capture.IsValid || _flashlightPower.ContainsKey(instanceKey) ||
            !_items.TryGetValue(instanceKey, out ItemRecord record) || record.Consumed || record.Quantity != 1 ||
            record.Id != capture.ItemId || !record.FromAcceptedBaseline || !record.IdentityCurrent())
            return false;
        _busy = true;
        bool restored = false;
        try
        {
            VolumeContainerItemInstanceModule module = InventoryPower.FindPowerModule(record.Item);
            if (module == null || !InventoryPower.IsDetached(record.Item) || !MutationEnforcement.RetainsPowerModule(module) ||
                !InventoryPower.Same(module._MaxVolume_k__BackingField, capture.Capacity)) return false;
            float current = module._CurrentVolume_k__BackingField; if (!InventoryPower.Same(current, capture.Charge)) return false;
            // The start time must be finite and non-negative, because AdvanceFlashlightClock
            // measures elapsed time from it.
            double now = UnityEngine.Time.timeAsDouble; if (!double.IsFinite(now) || now < 0d) return false;
            FlashlightPower power = new(record, module, capture, current, now);
            // From here on a native write may have happened, so a failure faults instead of just
            // returning false.
            restored = true;
            WriteFlashlightCharge(power, capture.Charge);
            // Module snapshots record what the server has acknowledged for this item.
            power.AcknowledgedModules = PlayerInventoryBaseline.CaptureModules(record.Item);
            power.AcknowledgedModuleState = PlayerInventoryBaseline.CaptureModuleState(record.Item);
            _flashlightPower.Add(instanceKey, power);
            detail = "Exact approved flashlight charge retained; inactive until a separate server activity decision.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Flashlight acceptance failed: " + exception.Message;
            if (restored) Fault(detail + " Native readback is uncertain; do not retry.");
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Passing an activity value changes whether the flashlight is active.
    /// TryAdvanceFlashlightPower passes null and only drains charge.
    /// </summary>
    public bool TrySetFlashlightPowerActive(ulong instanceKey, bool active,
        out FlashlightPowerState state, out string detail) =>
        AdvanceFlashlightPower(instanceKey, active, out state, out detail);

    public bool TryAdvanceFlashlightPower(ulong instanceKey, out FlashlightPowerState state,
        out string detail) =>
        AdvanceFlashlightPower(instanceKey, null, out state, out detail);

    /// <summary>
    /// Read-only check. An exception returns false instead of faulting.
    /// </summary>
    public bool TryReadFlashlightPower(ulong instanceKey, out FlashlightPowerState state)
    {
        state = default;
        if (System.Environment.CurrentManagedThreadId != _thread || _busy || _suspended ||
            !Current(out _)) return false;
        try
        {
            if (!_flashlightPower.TryGetValue(instanceKey, out FlashlightPower power) || !FlashlightCurrent(power))
                return false;
            state = PowerState(power);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Any exception after the guards faults the whole authority, because the native charge may
    /// already have been written.
    /// </summary>
    private bool AdvanceFlashlightPower(ulong key, bool? active, out FlashlightPowerState state, out string detail)
    {
        state = default;
        detail = "A current retained flashlight and stable server activity interval are required.";
        if (!Ready(out BoltEntity entity) || HasPendingNativePowerProjection || HasPendingNativePowerSupply ||
            MutationEnforcement == null || !MutationEnforcement.CanQueue || _pending != null ||
            _stow != null || _equip != null || !_flashlightPower.TryGetValue(key, out FlashlightPower power))
            return false;
        _busy = true;
        try
        {
            RequireFlashlightCurrent(power);
            if (active != null && (!Current(out BoltEntity current) ||
                !OwnedEquipmentMatches(EquipmentState.Capture(current.GetState<IPlayerState>()))))
                return false;
            // Activation needs the item in a held slot.
            if (active == true && power.Item.HeldSlot < 0) return false;
            power.AcknowledgedModules = PlayerInventoryBaseline.CaptureModules(power.Item.Item);
            power.AcknowledgedModuleState = PlayerInventoryBaseline.CaptureModuleState(power.Item.Item);
            // The elapsed interval drains at the old activity state before the toggle. For
            // example, 10 seconds active and then set inactive still charges those 10 seconds.
            AdvanceFlashlightClock(power);
            if (active != null && active.Value != power.Active)
            {
                // The revision is checked before it increments, so it never wraps back to 0.
                RequirePowerRevision(power);
                power.Active = active.Value; power.Revision++;
            }
            state = PowerState(power);
            StagePowerProjection(power);
            detail = "Server flashlight charge advanced; changed state awaits exact source projection acknowledgement.";
            return true;
        }
        catch (Exception exception)
        {
            Fault("Flashlight progression is unconfirmed: " + exception.Message);
            detail = Detail;
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Charge drops by DrainPerSecond times elapsed time. At 0.5 per second over 4 seconds, 3
    /// becomes 1, and 1.5 clamps to 0. Time moves forward even while inactive, so idle intervals
    /// are never drained later.
    /// </summary>
    private void AdvanceFlashlightClock(FlashlightPower power)
    {
        double now = UnityEngine.Time.timeAsDouble;
        double elapsed = now - power.Time;
        if (!double.IsFinite(now) || !double.IsFinite(elapsed) || elapsed < 0d)
            throw new InvalidOperationException("Server power clock changed epoch.");
        // An active interval needs held custody, so the Active flag must be cleared before the
        // item leaves the slot.
        if (power.Active && power.Item.HeldSlot < 0)
            throw new InvalidOperationException("Held custody ended without closing its powered interval.");
        if (power.Active && elapsed > 0d && power.Charge > 0f)
        {
            double drained = power.Capture.DrainPerSecond * elapsed;
            float next = drained >= power.Charge ? 0f : Math.Max(0f, power.Charge - (float)drained);
            WriteFlashlightCharge(power, next);
        }
        power.Time = now;
    }

    /// <summary>
    /// Requires the same record object, module pointer, data and callback pointers. Capacity and
    /// charge must equal the tracked values exactly.
    /// </summary>
    private bool FlashlightCurrent(FlashlightPower power) =>
        Current(out _) && MutationEnforcement is { IsArmed: true } && !power.Item.Consumed &&
        power.Item.Quantity == 1 && power.Item.IdentityCurrent() &&
        _items.TryGetValue(power.Item.Key, out ItemRecord record) && ReferenceEquals(record, power.Item) &&
        InventoryPower.IsDetached(record.Item) && MutationEnforcement.RetainsPowerModule(power.Module) &&
        InventoryPower.FindPowerModule(record.Item)?.Pointer == power.Module.Pointer &&
        power.Module._data?.Pointer == power.Data && power.Module.OnVolumeChanged?.Pointer == power.Callback &&
        InventoryPower.Same(power.Module._MaxVolume_k__BackingField, power.Capture.Capacity) &&
        InventoryPower.Same(power.Module._CurrentVolume_k__BackingField, power.Charge);

    private void RequireFlashlightCurrent(FlashlightPower power)
    { if (!FlashlightCurrent(power)) throw new InvalidOperationException("Exact actor/item/module power custody changed."); }

    /// <summary>
    /// Fails once the revision is exhausted rather than wrapping.
    /// </summary>
    private static void RequirePowerRevision(FlashlightPower power)
    { if (power.Revision == ulong.MaxValue) throw new InvalidOperationException("Power revision exhausted."); }

    /// <summary>
    /// The native module and the tracked charge take the same value, which FlashlightCurrent then
    /// requires of both. The backing field is written directly, so no native volume event runs.
    /// </summary>
    private static void WriteFlashlightCharge(FlashlightPower power, float charge)
    {
        // Only finite charges from 0 to Capacity are written.
        if (!float.IsFinite(charge) || charge < 0f || charge > power.Capture.Capacity)
            throw new InvalidOperationException("Flashlight charge is outside its capacity.");
        power.Module._CurrentVolume_k__BackingField = charge;
        power.Charge = charge;
    }

    /// <summary>
    /// The last value is the battery demand read by TryQueueFlashlightBattery. It is true only
    /// while active and at or under the threshold fraction: capacity 100, charge 20 and threshold
    /// 0.25 give 0.2, which is true.
    /// </summary>
    private static FlashlightPowerState PowerState(FlashlightPower power) => new(
        power.Item.Key, power.Revision, power.Item.Id, power.Capture.Capacity, power.Charge, power.Active,
        power.Active && power.Charge / power.Capture.Capacity <= power.Capture.AutoRefillThreshold);

    /// <summary>
    /// Queues a battery only when a current, active flashlight reports that demand.
    /// </summary>
    public bool TryQueueFlashlightBattery(ulong transaction, ulong flashlightKey, ulong batteryKey, out string detail)
    {
        detail = "An active admitted flashlight at its native refill threshold is required.";
        if (HasPendingNativePowerProjection || !TryReadFlashlightPower(flashlightKey, out FlashlightPowerState state)) return false;
        if (!state.NeedsBattery) { detail = "The flashlight has no admitted native-threshold battery demand."; return false; }
        return QueuePowerSupply(transaction, flashlightKey, batteryKey, InventoryPower.BatteryItemId, null, out detail);
    }

    /// <summary>
    /// Queues a canister only for a provisioned tank below capacity with no refill mode set.
    /// </summary>
    public bool TryQueueRebreatherCanister(ulong transaction, ulong rebreatherKey, ulong canisterKey,
        Combat.StrictCombatOwnedRebreatherState acceptedAir, out string detail)
    {
        detail = "A provisioned idle StrictCombat rebreather account with available tank capacity is required.";
        if (acceptedAir == null || !acceptedAir.IsProvisioned || acceptedAir.Air >= acceptedAir.Capacity ||
            acceptedAir.RefillMode != Combat.StrictCombatRebreatherRefillMode.None) return false;
        return QueuePowerSupply(transaction, rebreatherKey, canisterKey, InventoryPower.AirCanisterItemId, acceptedAir, out detail);
    }
}
