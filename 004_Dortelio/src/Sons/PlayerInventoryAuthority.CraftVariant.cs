/*
 * Keeps the server-side inventory ledger (`_items`) in step with native power-supply swaps, edible
 * consumption and variant crafting, each through a reserve-then-confirm handshake.
 * `QueuePowerSupply` records a single `_powerSupply` intent and queues an exact one-unit removal
 * through `MutationEnforcement`. `TryCompletePowerSupply` later matches the enforcement receipt
 * against that intent before crediting a flashlight charge or handing back the rebreather
 * decision. Variant crafting runs `PrepareCraftVariant`, then `CommitCraftVariant`, then
 * `CompleteCraftVariant`, all on one `_nativeVariant` reservation that takes transaction keys from
 * `_lastTransaction`. `_busy` brackets native calls, and exceptions after a reservation is
 * published go through `Fault`.
 */
using System;
using System.Collections.Generic;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Player;
using UnityEngine;
using Dortelio.Sons.Combat;
namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryAuthority : IDisposable
{
        /// <summary>
        /// Reserves one supply unit for the detached power module of a single-quantity powered
        /// item, and queues its removal. No other pending, stow, equip or power-supply reservation
        /// may exist. The supply must not be held, worn as clothing or in an armour slot. Returns
        /// true only once the removal is queued. Nothing is credited until completion sees the
        /// matching receipt.
        /// </summary>
        private bool QueuePowerSupply(ulong transaction, ulong poweredKey, ulong supplyKey, int supplyId, StrictCombatOwnedRebreatherState air, out string detail)
        {
            // This default detail is what the caller sees on every early false return from the
            // guard below.
            detail = "Fresh exact enforced supply removal and unchanged powered-item custody are required.";
            ItemRecord powered;
            ItemRecord supply;
            BoltEntity owner;
            // Equal keys are refused so a row cannot fund itself. The powered item must be exactly
            // one unconsumed, identity-current instance.
            if (!Ready(out owner)
                || !Fresh(transaction)
                || _pending != null
                || _stow != null
                || _equip != null
                || _powerSupply != null
                || HasPendingNativePowerProjection
                || MutationEnforcement == null
                || !MutationEnforcement.CanQueue
                || poweredKey == supplyKey
                || !_items.TryGetValue(poweredKey, out powered)
                || powered.Consumed
                || powered.Quantity != 1
                || !powered.IdentityCurrent()
                || !_items.TryGetValue(supplyKey, out supply)
                || supply.Consumed
                || supply.Quantity < 1
                || supply.Id != supplyId
                || !supply.IdentityCurrent()
                || supply.HeldSlot >= 0
                || supply.Clothing
                || supply.ArmourSlot >= 0)
            {
                return false;
            }
            try
            {
                // The module must be present, detached and retained by enforcement. Completion
                // compares its native pointer, so the retained reference has to stay the same
                // object.
                var module = InventoryPower.FindPowerModule(powered.Item);
                if (module == null || !InventoryPower.IsDetached(powered.Item) || !MutationEnforcement.RetainsPowerModule(module))
                {
                    return false;
                }
                // Battery supplies need a tracked flashlight entry that is current and reports it
                // needs a battery. Any other supply id is accepted only for the rebreather item,
                // and only when its air state's capacity equals the module's maximum volume.
                if (supplyId == InventoryPower.BatteryItemId)
                {
                    if (!_flashlightPower.TryGetValue(poweredKey, out var current)
                        || !FlashlightCurrent(current)
                        || !PowerState(current).NeedsBattery)
                    {
                        return false;
                    }
                }
                else if (powered.Id != InventoryPower.RebreatherItemId || air == null || air.Capacity != module._MaxVolume_k__BackingField)
                {
                    return false;
                }
                // The supply quantity recorded here is the baseline that completion expects to see
                // reduced by exactly one.
                var pending = new PendingPowerSupply(transaction, powered, supply, module, supply.Quantity, air);
                // The exact enforced removal owns the supply row until completion. The
                // global power clock and rebreather are not credited from this intent.
                _powerSupply = pending;
                if (!TryConsumeItems(transaction, supplyKey, 1, out detail))
                {
                    // If a removal was registered despite the failure, the reservation is kept so
                    // that removal still has its owner. It is dropped only when no removal exists.
                    if (_removal == null)
                    {
                        _powerSupply = null;
                    }
                    return false;
                }
                detail = "Exact supply removal queued; no battery charge or rebreather refill has been credited.";
                return true;
            }
            catch (Exception exception)
            {
                // Any exception leaves custody uncertain. `Fault` records it and `detail` reports
                // the shared `Detail` text.
                Fault("Power supply reservation is uncertain: " + exception.Message);
                detail = Detail;
                return false;
            }
        }

        /// <summary>
        /// Polls for the receipt of the queued supply removal. While no receipt exists, or the
        /// latest one predates the reservation, it returns false with no side effects. Once a
        /// receipt at or beyond the reservation's transaction exists, any mismatch throws and
        /// faults instead of waiting.
        /// </summary>
        public bool TryCompletePowerSupply(out PowerDebit debit, out StrictCombatOwnedRebreatherState rebreatherDecision, out FlashlightPowerState flashlight, out string detail)
        {
            debit = default;
            rebreatherDecision = null;
            flashlight = default;
            detail = "The exact applied native removal receipt and committed server ledger debit are pending.";
            var receipt = MutationEnforcement?.LastReceipt;
            var pending = _powerSupply;
            // Example: with a reservation at transaction 42, a last receipt of 41 returns false
            // and keeps waiting. A receipt of 43 passes this check and then fails the exact-match
            // check below.
            if (!Ready(out _) || pending == null || !receipt.HasValue || receipt.Value.Transaction < pending.Transaction)
            {
                return false;
            }
            _busy = true;
            try
            {
                // The receipt must be an applied plain removal of one unit of the reserved supply
                // row. It may not be a grant, stow, equip, passive progression or consumption.
                // Example: a supply reserved at quantity 3 must now read 2 and not be consumed.
                // One reserved at 1 must read 0 and be consumed.
                if (receipt.Value.Transaction != pending.Transaction
                    || _lastTransaction != pending.Transaction
                    || MutationEnforcement.LastCompletedTransaction != pending.Transaction
                    || !receipt.Value.Applied
                    || receipt.Value.IsGrant
                    || receipt.Value.IsEquipmentStow
                    || receipt.Value.IsEquipmentEquip
                    || receipt.Value.IsPassiveProgression
                    || receipt.Value.IsConsumption
                    || receipt.Value.InstanceKey != pending.Supply.Key
                    || receipt.Value.ItemId != pending.Supply.Id
                    || receipt.Value.Quantity != 1
                    || !_items.TryGetValue(pending.Supply.Key, out var supply)
                    || supply != pending.Supply
                    || supply.Quantity != pending.BeforeQuantity - 1
                    || supply.Consumed != (supply.Quantity == 0)
                    || !_items.TryGetValue(pending.Powered.Key, out var powered)
                    || powered != pending.Powered
                    || powered.Consumed
                    || powered.Quantity != 1
                    || !powered.IdentityCurrent())
                {
                    throw new InvalidOperationException("Supply receipt or powered-item custody no longer matches its reservation.");
                }
                // The module is looked up again and must be the same native object. Its data
                // pointer (0 when absent) and capacity must equal what the reservation captured.
                var currentModule = InventoryPower.FindPowerModule(powered.Item);
                if (currentModule == null
                    || currentModule.Pointer != pending.Module.Pointer
                    || !MutationEnforcement.RetainsPowerModule(pending.Module)
                    || !InventoryPower.IsDetached(powered.Item)
                    || (pending.Module._data == null ? 0 : pending.Module._data.Pointer) != pending.Data
                    || !InventoryPower.Same(pending.Module._MaxVolume_k__BackingField, pending.Capacity))
                {
                    throw new InvalidOperationException("Supply receipt or powered-item custody no longer matches its reservation.");
                }
                // For batteries, the acknowledged module snapshots are refreshed first. The clock
                // is then advanced, the charge is set to full capacity and a projection is staged.
                // Rebreather canisters credit nothing here: the captured air decision is returned
                // to the caller.
                if (supply.Id == InventoryPower.BatteryItemId)
                {
                    var power = _flashlightPower[powered.Key];
                    RequireFlashlightCurrent(power);
                    power.AcknowledgedModules = PlayerInventoryBaseline.CaptureModules(power.Item.Item);
                    power.AcknowledgedModuleState = PlayerInventoryBaseline.CaptureModuleState(power.Item.Item);
                    AdvanceFlashlightClock(power);
                    WriteFlashlightCharge(power, power.Capture.Capacity);
                    flashlight = PowerState(power);
                    StagePowerProjection(power);
                }
                // The player is rechecked after the flashlight writes. A changed lifetime throws
                // so the catch faults rather than reporting success.
                if (!Current(out _))
                {
                    throw new InvalidOperationException("Player lifetime changed during supply completion.");
                }
                // Outputs are assigned only on success, and the reservation is cleared last, after
                // every check has passed.
                debit = new PowerDebit(pending.Transaction, powered.Key, supply.Key, supply.Id);
                rebreatherDecision = pending.Air;
                _powerSupply = null;
                detail = rebreatherDecision == null
                    ? "Verified battery debit funded one full charge; exact source projection is reserved."
                    : "Verified canister debit returned once to the existing rebreather owner; no tank credit applied here.";
                return true;
            }
            catch (Exception exception)
            {
                Fault("Power supply completion is unconfirmed: " + exception.Message);
                detail = Detail;
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Binds the native edible catalog once. Binding needs the owning thread, an accepted
        /// baseline, prepared readiness and no pending inventory or consumption reservation. Once
        /// bound, later calls return false.
        /// </summary>
        public bool TryBindConsumptionDefinitions(out string detail)
        {
            detail = "Native edible definitions require idle prepared server inventory custody.";
            // `_thread` pins this to the thread that owns the authority. A non-null catalog means
            // binding already happened.
            if (System.Environment.CurrentManagedThreadId != _thread
                || _nativeEdibleDefinitions != null
                || !HasAcceptedBaseline
                || !PreparedReady(out _)
                || _pending != null
                || _stow != null
                || _equip != null
                || HasNativeConsumptionReservation)
            {
                return false;
            }
            try
            {
                if (!InventoryConsumption.DefinitionCatalog.TryCapture(out var catalog, out detail))
                {
                    return false;
                }
                _nativeEdibleDefinitions = catalog;
                return true;
            }
            catch (Exception exception)
            {
                detail = "Native edible catalog refused: " + exception.Message;
                return false;
            }
        }
        /// <summary>
        /// Authorizes a consumption by reading the edible amount from the bound native catalog,
        /// then delegates the reservation to `TryReserveConsumption`. The request must not already
        /// carry a debit. The target row must exist, match the requested id and still be
        /// identity-current.
        /// </summary>
        internal bool TryAuthorizeNativeDefinedIntake(in PlayerConsumptionFrame request, out PlayerConsumptionFrame prepared, out string detail)
        {
            prepared = default;
            detail = "Exact server inventory custody and its native edible catalog are required.";
            if (!Ready(out _) || _nativeEdibleDefinitions == null || request.Debit != default || !_items.TryGetValue(request.Action.Key, out var item)
                || item.Id != request.Action.ItemId || !item.IdentityCurrent())
            {
                return false;
            }

            try
            {
                PerishableItemInstanceModule perishable = null;
                // A tracked decay clock supplies the perishable module. If the clock's item no
                // longer matches the row, the request is refused rather than read without its
                // perishable state.
                if (_decay.TryGetValue(item.Key, out var clock))
                {
                    if (!clock.Item.IdentityCurrent() || clock.Item.Key != item.Key || clock.Item.Id != item.Id)
                    {
                        return false;
                    }

                    perishable = clock.Module;
                }
                if (!_nativeEdibleDefinitions.TryRead(item.Id, item.Item, perishable, out var definedAmount, out detail))
                {
                    return false;
                }
                // The debit produced by the reservation is discarded here; only the prepared frame
                // and detail are returned.
                return TryReserveConsumption(
                    request,
                    definedAmount,
                    out prepared,
                    out var prepareDebit,
                    out detail);
            }
            catch (Exception exception)
            {
                detail = "Server native edible definition refused: " + exception.Message;
                return false;
            }
        }

        /// <summary>Captures one exact native craft-variant result or reserves no ingredient effect.</summary>
        internal CraftVariantPlan PrepareCraftVariant(int index, string fingerprint, CraftIngredient[] selections)
        {
            // Preparation needs an idle, bound account: no pending custody or power supply, and an
            // authorize callback present. The request and route craft databases must be the same
            // native object.
            NativeCraftRequire(Ready(out var owner) && HasAcceptedBaseline && _pending == null && _stow == null && _equip == null
                && MutationEnforcement != null && MutationEnforcement.CanQueue && !MutationEnforcement.HasPendingCustody && !HasPendingNativePowerSupply
                && _requestCraftDatabase != null && _craftRouteDatabase is not null && _craftRouteDatabase.Pointer == _requestCraftDatabase.Pointer
                && _authorizeCraftRecipe != null && CraftEffectsOwnerCurrent(), "Variant crafting account is not idle and bound.");
            // The recipe is captured with variants enabled, and its fingerprint must match the
            // caller's so both sides describe the same definition.
            var recipe = InventoryCraftRecipe.Capture(_requestCraftDatabase, index, variants: true);
            NativeCraftRequire(recipe.IsVariant && recipe.Fingerprint == fingerprint, "Variant recipe definition differs.");
            // `_busy` wraps only the authorization callback. Readiness is checked again
            // afterwards, and the owner is fetched again, because the callback runs native code.
            _busy = true;
            bool authorized;
            try { authorized = _authorizeCraftRecipe(index); }
            finally { _busy = false; }
            NativeCraftRequire(authorized && recipe.Current() && Ready(out owner), "Server declined the variant recipe.");
            // Inputs come from the caller's selections, and equipment must still match the owned
            // record. The reservation bundles recipe, inputs and equipment for every later
            // recheck.
            var inputs = CaptureCraftInputs(recipe, selections);
            var equipment = EquipmentState.Capture(owner.GetState<IPlayerState>());
            NativeCraftRequire(equipment != null && OwnedEquipmentMatches(equipment), "Variant equipment custody changed.");
            var reservation = new NativeVariantReservation(recipe, inputs, equipment);

            _busy = true;
            try
            {
                // The plan's transaction is the next after the last one issued. `checked` makes
                // overflow throw instead of wrapping.
                var transaction = checked(_lastTransaction + 1);
                var results = new List<int>(recipe.Results);
                // Container recipes generate their results natively. The reservation is published
                // first, so a failure during generation is faulted through the catch. The recipe's
                // result list is replaced by at most 128 generated ids.
                if (recipe.Recipe._useContainerDataForResultingItems)
                {
                    _nativeVariant = reservation;
                    recipe.Recipe.GenerateResultingItemList();
                    var generated = recipe.Recipe._generatedResultingItems;
                    NativeCraftRequire(generated != null && generated.Count <= 128, "Container result count exceeds native custody bounds.");
                    results.Clear();
                    Il2CppSystem.Collections.Generic.List<CraftingRecipe.ResultingItem>.Enumerator generator = generated.GetEnumerator();
                    while (generator.MoveNext())
                    {
                        var result = generator.Current;
                        NativeCraftRequire(result != null, "Container result is absent.");
                        results.Add(result.Id);
                    }
                }
                // `results` stays complete for counters. `actual` is the list of outputs that will
                // receive keys, and dismantling may prune it.
                var actual = new List<int>(results);
                // Dismantling keeps `actual[0]` as the weapon, which must be a single selected
                // input. Later entries that are not installed mods are removed, then every
                // installed mod must still appear. Example: results [W, A, B, C] with mods {A, C}
                // become [W, A, C]. Mods {A, D} fail on D.
                if (recipe.Type == CraftingRecipe.Type.Dismantle)
                {
                    NativeCraftRequire(actual.Count > 0, "Dismantle recipe has no retained weapon.");
                    var weaponInput = Array.Find(inputs, item => item.Record.Id == actual[0]);
                    NativeCraftRequire(weaponInput != null && weaponInput.Quantity == 1, "Dismantle weapon custody is absent.");
                    // Retain one primary weapon; every unique installed mod is a separate result.
                    NativeCraftRequire(CraftVariant.Weapon(weaponInput.Record.Item).TryGetActiveModItemIds(out var mods) && mods != null && mods.Count > 0, "Dismantle has no installed modifications.");
                    for (var iterator = actual.Count - 1; iterator > 0; iterator--)
                    {
                        if (!mods.Contains(actual[iterator])) { actual.RemoveAt(iterator); }
                    }
                    Il2CppSystem.Collections.Generic.List<int>.Enumerator modIds = mods.GetEnumerator();
                    while (modIds.MoveNext())
                    {
                        var id = modIds.Current;
                        NativeCraftRequire(actual.Contains(id), "Installed modification has no dismantle result.");
                    }
                }
                // Each selected input is paired with the recipe ingredient of its id. A reusable
                // ingredient must have quantity 1 and is marked `ReturnReusable`. All others start
                // as `Consume`.
                var variantInputs = new CraftVariantInput[inputs.Length];
                for (int i = 0; i < inputs.Length; i++)
                {
                    var input = inputs[i];
                    var ingredient = Array.Find(recipe.Ingredients, item => item.Id == input.Record.Id);
                    NativeCraftRequire(!ingredient.Reusable || ingredient.Quantity == 1, "Native reuse listener returns exactly one ingredient per callback.");
                    variantInputs[i] = new CraftVariantInput(
                        input.Record.Key,
                        input.Record.Id,
                        input.Quantity,
                        input.BeforeQuantity,
                        input.Modules,
                        input.Record.Item == null ? null : PlayerInventoryBaseline.CaptureModuleState(input.Record.Item),
                        ingredient.Reusable ? CraftVariantDisposition.ReturnReusable : CraftVariantDisposition.Consume);
                }
                // `sources` runs parallel to `actual` and holds the input index a result reuses,
                // or -1. `reusedKeys` stops one input from being retained twice.
                // `acknowledgedQuantities` starts as each id's total unconsumed quantity.
                var sources = new List<int>();
                var reusedKeys = new HashSet<ulong>();
                var acknowledgedQuantities = new Dictionary<int, long>();
                foreach (var item in _items.Values)
                {
                    if (!item.Consumed)
                    {
                        acknowledgedQuantities.TryGetValue(item.Id, out var quantity);
                        acknowledgedQuantities[item.Id] = quantity + item.Quantity;
                    }
                }
                // Every result needs a live, storable definition with a positive max amount and an
                // id within the server range.
                foreach (var id in actual)
                {
                    var definition = ItemDatabaseManager.ItemById(id);
                    NativeCraftRequire(definition != null && !definition.WasCollected && definition && id > 0 && id <= ServerInventory.MaxItemId
                        && !definition._canNotBeStored && definition._maxAmount > 0, "Variant result has no storable native definition.");
                    // Tool recipes and recipes forcing new instances always make fresh outputs.
                    // Otherwise a result reuses the first input of the same id.
                    var source = recipe.Type == CraftingRecipe.Type.Tool || recipe.Recipe._forceNewItemInstance
                        ? -1 : Array.FindIndex(variantInputs, item => item.Id == id);
                    // A result counts as a weapon only for upgrade or dismantle recipes whose
                    // definition type has the 4 bit set.
                    var weapon = (recipe.Type == CraftingRecipe.Type.Upgrade || recipe.Type == CraftingRecipe.Type.Dismantle)
                        && ((int)definition._type & 4) != 0;
                    // A retained input must be a single unconsumable instance with a native item.
                    // It must be the only input of that id and not already reused. A weapon may be
                    // retained only as the first result.
                    if (source >= 0)
                    {
                        var input = variantInputs[source];
                        NativeCraftRequire(input.Quantity == 1 && input.Before == 1 && inputs[source].Record.Item != null
                            && input.Disposition == CraftVariantDisposition.Consume && reusedKeys.Add(input.Key)
                            && Array.FindLastIndex(variantInputs, row => row.Id == id) == source,
                            "Result reuse requires one exact ingredient instance, not repeated outputs or a reusable tool.");
                        NativeCraftRequire(!weapon || sources.Count == 0, "Only the primary retained weapon may remain in its ingredient layout.");
                        if (recipe.Type == CraftingRecipe.Type.Upgrade)
                        {
                            var mod = recipe.Recipe._weaponMod;
                            NativeCraftRequire(mod != null && !mod.WasCollected && CraftVariant.Weapon(inputs[source].Record.Item).IsWeaponModCompatible(mod), "Weapon modification is not compatible with its retained ingredient.");
                        }
                        // The retained input stops being consumed, so its quantity stays counted.
                        // Weapons are marked `Ingredient`; other retained inputs are marked
                        // `Result`.
                        variantInputs[source] = input with { Disposition = weapon ? CraftVariantDisposition.Ingredient : CraftVariantDisposition.Result };
                    }
                    else
                    {
                        // A fresh output adds one to its id's final count. A fresh weapon is
                        // refused here.
                        NativeCraftRequire(!weapon, "A new weapon ingredient output needs its own layout custody.");
                        acknowledgedQuantities.TryGetValue(id, out var quantity);
                        acknowledgedQuantities[id] = quantity + 1;
                    }
                    sources.Add(source);
                }
                // Consumed quantities are subtracted, and each id's final count must lie between 0
                // and its max amount. Example: holding 3 of X, consuming 2 and creating one Y
                // where none is held (max 1) leaves X=1 and Y=1, which passes.
                foreach (var input in variantInputs)
                {
                    if (input.Disposition == CraftVariantDisposition.Consume) { acknowledgedQuantities[input.Id] -= input.Quantity; }
                }
                foreach (var pair in acknowledgedQuantities)
                {
                    NativeCraftRequire(pair.Value >= 0 && pair.Value <= ItemDatabaseManager.ItemById(pair.Key)._maxAmount,
                        "Variant outputs exceed final native capacity.");
                }
                // Only fresh outputs take new keys, so the count of reused inputs is subtracted
                // before both the key limit and the transaction range are checked.
                NativeCraftRequire((long)_items.Count + actual.Count - reusedKeys.Count <= MaximumIssuedItems, "Variant output key limit exceeded.");
                NativeCraftRequire(checked(transaction + (ulong)(actual.Count - reusedKeys.Count)) < ulong.MaxValue, "Variant transaction range is exhausted.");

                // From here on, any exception marks every temporary instance uncertain and faults
                // the authority.
                _nativeVariant = reservation;
                var outputs = new List<CraftVariantOutput>();
                ulong next = transaction;
                // Fresh outputs take keys in sequence after the plan's transaction. Example:
                // transaction 10 with two fresh outputs gives keys 11 and 12, and
                // `_lastTransaction` becomes 12. Retained outputs keep their input key.
                for (var position = 0; position < actual.Count; position++)
                {
                    var id = actual[position];
                    var source = sources[position];
                    var definition = ItemDatabaseManager.ItemById(id);
                    ItemInstance instance = null;
                    ulong key;
                    ulong retained = 0;
                    var ingredient = false;
                    if (source >= 0)
                    {
                        var input = variantInputs[source];
                        retained = key = input.Key;
                        // A retained result is rebuilt as a temporary copy from the captured
                        // modules and state, and the recipe's change is applied to that copy. The
                        // live record is untouched until commit. The `finally` tracks the copy
                        // even if restoring throws.
                        try { PlayerInventoryBaseline.RestoreInstance(CraftVariant.Entry(key, id, input.Modules, input.State), out instance); }
                        finally { if (instance != null) { reservation.Temporary.Add(instance); } }
                        MutationEnforcement.RetainPausedModules(instance);
                        CraftVariant.ChangeRetained(recipe, instance);
                        ingredient = input.Disposition == CraftVariantDisposition.Ingredient;
                    }
                    else
                    {
                        key = next = checked(next + 1);
                        NativeCraftRequire(!_items.ContainsKey(key), "Variant output key already exists.");
                        instance = new ItemInstance(id);
                        reservation.Temporary.Add(instance);
                        CraftVariant.InitializeOutput(recipe, instance);
                    }
                    MutationEnforcement.RetainPausedModules(instance);
                    // Non-unique outputs must carry no modules, because commit records them as
                    // plain stacked rows that cannot hold module state.
                    NativeCraftRequire(definition._eachInstanceIsUnique || instance._modules.Count == 0, "Stacked output cannot retain unique native module state.");
                    outputs.Add(new CraftVariantOutput(key, id, retained, ingredient, PlayerInventoryBaseline.CaptureModules(instance), PlayerInventoryBaseline.CaptureModuleState(instance)));
                    reservation.Outputs.Add(instance);
                }
                // Craft counters are built from the unpruned result list, one increment per
                // occurrence, each with its expected before and after values.
                var resultCounts = new Dictionary<int, int>();
                foreach (var id in results)
                {
                    resultCounts.TryGetValue(id, out var count);
                    resultCounts[id] = count + 1;
                }
                var counters = new List<CraftCounter>();
                foreach (var pair in resultCounts)
                {
                    var before = _craftCounters.GetCrafted(pair.Key);
                    NativeCraftRequire(before >= 0, "Variant counter is negative.");
                    counters.Add(new CraftCounter(pair.Key, before, checked(before + pair.Value)));
                }
                // The plan also records whether the recipe was still flagged new, so commit can
                // require that flag unchanged.
                reservation.Plan = new CraftVariantPlan(
                    index,
                    recipe.Fingerprint,
                    transaction,
                    next,
                    variantInputs,
                    outputs.ToArray(),
                    results.ToArray(),
                    counters.ToArray(),
                    _craftCounters.Get("isNewCraftingRecipe_" + recipe.Name, false));
                // The transaction range is claimed before the final input recheck. If that recheck
                // fails, the catch faults with the range already advanced.
                _lastTransaction = next;
                NativeCraftRequire(VariantInputsCurrent(reservation), "Variant inputs changed while preparing outputs.");
                return reservation.Plan;
            }
            catch (Exception exception)
            {
                // Only a published reservation has native temporaries to account for. Failures
                // before publication rethrow without faulting.
                if (ReferenceEquals(_nativeVariant, reservation))
                {
                    foreach (var instance in reservation.Temporary)
                    {
                        MutationEnforcement.RetainUncertainCraftResult(instance);
                    }
                    Fault("Variant reservation is uncertain: " + exception.Message);
                }
                throw;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Rechecks, before commit, that owner, recipe and equipment are unchanged and that every
        /// input row is the same unconsumed, unplaced object with its original quantity and
        /// modules. Module state is compared only once a plan exists. Because `&amp;&amp;` binds
        /// tighter than `||`, the module comparisons apply only when the row has a native item.
        /// </summary>
        private bool VariantInputsCurrent(NativeVariantReservation reservation)
        {
            if (!CraftEffectsOwnerCurrent() || !reservation.Recipe.Current() || !Current(out var owner) || !reservation.Equipment.Matches(EquipmentState.Capture(owner.GetState<IPlayerState>())))
            {
                return false;
            }
            for (var index = 0; index < reservation.Inputs.Length; index++)
            {
                var input = reservation.Inputs[index];
                if (!_items.TryGetValue(input.Record.Key, out var current) || !ReferenceEquals(current, input.Record)
                    || current.Consumed || current.Quantity != input.BeforeQuantity || !current.IdentityCurrent()
                    || current.HeldSlot >= 0 || current.Clothing || current.ArmourSlot >= 0 || current.Item != null
                    && !PlayerInventoryBaseline.JsonEqual(input.Modules, PlayerInventoryBaseline.CaptureModules(current.Item))
                    || reservation.Plan != null && current.Item != null && reservation.Plan.Inputs[index].State != PlayerInventoryBaseline.CaptureModuleState(current.Item))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies a prepared plan to the ledger and craft counters. It must run on the owning
        /// thread, not busy or suspended, with the exact plan reference. A second call after
        /// success returns quietly.
        /// </summary>
        internal void CommitCraftVariant(CraftVariantPlan plan)
        {
            var reservation = _nativeVariant;
            NativeCraftRequire(System.Environment.CurrentManagedThreadId == _thread && !_busy && !_suspended
                && reservation != null && ReferenceEquals(reservation.Plan, plan), "Variant commit lost its reservation.");
            if (reservation.Committed) { return; }
            // `Attempted` is set before any mutation, so a commit that failed partway can never be
            // retried on the same reservation.
            NativeCraftRequire(!reservation.Attempted && VariantInputsCurrent(reservation), "Variant commit custody changed.");

            _busy = true;
            reservation.Attempted = true;
            try
            {
                // Counters and the new-recipe flag must still hold the values captured during
                // preparation.
                foreach (var counter in plan.Counters)
                {
                    NativeCraftRequire(_craftCounters.GetCrafted(counter.ItemId) == counter.Before, "Variant counters changed before commit.");
                }
                NativeCraftRequire(_craftCounters.Get("isNewCraftingRecipe_" + reservation.Recipe.Name, false) == plan.RecipeWasNew, "Variant notification state changed before commit.");
                for (int index = 0; index < plan.Outputs.Length; index++)
                {
                    var output = plan.Outputs[index];
                    ItemRecord record;
                    // A retained output now has the recipe change applied to its live item, and
                    // the result must equal what the temporary copy produced. Fresh unique outputs
                    // wrap the prepared instance; fresh stacked outputs become quantity-1 rows.
                    if (output.RetainedKey != 0)
                    {
                        record = _items[output.RetainedKey];
                        CraftVariant.ChangeRetained(reservation.Recipe, record.Item);
                        NativeCraftRequire(PlayerInventoryBaseline.JsonEqual(output.Modules, PlayerInventoryBaseline.CaptureModules(record.Item))
                            && output.State == PlayerInventoryBaseline.CaptureModuleState(record.Item), "Retained weapon commit differs from its reserved module result.");
                    }
                    else
                    {
                        var instance = reservation.Outputs[index];
                        record = instance.Data._eachInstanceIsUnique ? new ItemRecord(output.Key, instance) : new ItemRecord(output.Key, output.Id, 1);
                        NativeCraftRequire(record.CaptureIdentity(), "Variant result identity is unavailable.");
                        _items.Add(record.Key, record);
                    }
                }
                // Only `Consume` inputs lose quantity. Retained and reusable inputs keep their
                // rows as they were.
                foreach (var input in plan.Inputs)
                {
                    if (input.Disposition == CraftVariantDisposition.Consume)
                    {
                        var record = _items[input.Key];
                        record.Quantity -= input.Quantity;
                        record.Consumed = record.Quantity == 0;
                    }
                }
                // Each counter result increments once, so duplicate ids increment repeatedly. The
                // new-recipe flag is then cleared, and every counter must land on its planned
                // after value.
                foreach (var id in plan.CounterResults)
                {
                    _craftCounters.IncCrafted(id);
                }
                _craftCounters.Set("isNewCraftingRecipe_" + reservation.Recipe.Name, false);
                foreach (var counter in plan.Counters)
                {
                    NativeCraftRequire(_craftCounters.GetCrafted(counter.ItemId) == counter.After, "Variant counter commit differs.");
                }
                // The reservation is marked committed only after a full readback matches the plan.
                NativeCraftRequire(VariantCommittedCurrent(reservation), "Variant committed custody readback differs.");
                reservation.Committed = true;
            }
            catch (Exception exception)
            {
                Fault("Variant commit is uncertain: " + exception.Message);
                throw;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Finishes a committed plan. It releases the detached modules held for retained-output
        /// temporaries and for consumed inputs, then clears `_nativeVariant` so a new reservation
        /// can start. `Outputs` and `plan.Outputs` share indexes because both were filled in the
        /// same preparation loop.
        /// </summary>
        internal void CompleteCraftVariant(CraftVariantPlan plan)
        {
            NativeCraftRequire(System.Environment.CurrentManagedThreadId == _thread && !_busy && !_suspended && _nativeVariant != null
                && ReferenceEquals(_nativeVariant.Plan, plan) && _nativeVariant.Committed
                && VariantCommittedCurrent(_nativeVariant), "Variant completion lost its committed owner.");
            foreach (var counter in plan.Counters)
            {
                NativeCraftRequire(_craftCounters.GetCrafted(counter.ItemId) == counter.After, "Variant counter changed before source receipt.");
            }
            for (int index = 0; index < plan.Outputs.Length; index++)
            {
                if (plan.Outputs[index].RetainedKey != 0)
                {
                    MutationEnforcement.ReleaseDetachedModules(_nativeVariant.Outputs[index]);
                }
            }
            foreach (var input in plan.Inputs)
            {
                if (_items[input.Key].Consumed)
                {
                    MutationEnforcement.ReleaseDetachedModules(_items[input.Key].Item);
                }
            }
            _nativeVariant = null;
        }

        /// <summary>
        /// Verifies the committed ledger. Each input's expected quantity is `Before` minus the
        /// consumed amount; for example, Before 3 with 2 consumed expects 1 and not consumed.
        /// Retained inputs are compared against their output's modules and state. Every output must
        /// be a single unconsumed, unplaced row.
        /// </summary>
        private bool VariantCommittedCurrent(NativeVariantReservation reservation)
        {
            var plan = reservation.Plan;
            if (!CraftEffectsOwnerCurrent() || !reservation.Recipe.Current() || !Current(out var owner)
                || !reservation.Equipment.Matches(EquipmentState.Capture(owner.GetState<IPlayerState>())))
            {
                return false;
            }
            foreach (var input in plan.Inputs)
            {
                var quantity = input.Before - (input.Disposition == CraftVariantDisposition.Consume ? input.Quantity : 0);
                if (!_items.TryGetValue(input.Key, out var item) || !item.IdentityCurrent() || item.Quantity != quantity || item.Consumed != (quantity == 0)
                    || item.HeldSlot >= 0 || item.Clothing || item.ArmourSlot >= 0)
                {
                    return false;
                }
                var committedOutput = Array.Find(plan.Outputs, row => row.RetainedKey == input.Key);
                if (item.Item != null && (!PlayerInventoryBaseline.JsonEqual(committedOutput?.Modules ?? input.Modules, PlayerInventoryBaseline.CaptureModules(item.Item))
                    || (committedOutput?.State ?? input.State) != PlayerInventoryBaseline.CaptureModuleState(item.Item)))
                {
                    return false;
                }
            }
            foreach (var output in plan.Outputs)
            {
                if (!_items.TryGetValue(output.Key, out var item) || !item.IdentityCurrent() || item.Quantity != 1 || item.Consumed || item.HeldSlot >= 0
                    || item.Clothing || item.ArmourSlot >= 0 || item.Item != null && (!PlayerInventoryBaseline.JsonEqual(output.Modules, PlayerInventoryBaseline.CaptureModules(item.Item))
                    || output.State != PlayerInventoryBaseline.CaptureModuleState(item.Item)))
                {
                    return false;
                }
            }
            // The flag is read with a default of true, so a missing entry counts as not committed.
            return !_craftCounters.Get("isNewCraftingRecipe_" + reservation.Recipe.Name, true);
        }
    }
}
