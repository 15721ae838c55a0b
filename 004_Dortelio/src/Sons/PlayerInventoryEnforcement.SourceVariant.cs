/*
 * Receives compound held-only equipment datagrams, answers readiness queries for the held-only
 * routes and the authoritative stat projection, and runs the source side of a craft variant. The
 * variant flow is PrepareSourceVariant (check the plan against the reserved recipe and craft mat,
 * build the output instances and the native result list), then StartSourceVariant (enter the
 * native combine), then PlaceSourceVariant (write results into source records and layouts once).
 * SourceVariantCollected and VariantNativeResultsCurrent confirm that state later. Most members
 * branch on whether _authority is set and share _busy and _writerDepth as reentrancy guards.
 */
using System;
using System.Collections.Generic;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryEnforcement : IDisposable
    {
        /// <summary>
        /// Returns false only when the datagram is not for this route: no held route, no pending
        /// custody, off thread, or a different peer. Once claimed it returns true even when the
        /// frame is dropped, so a stale or malformed frame is swallowed rather than passed on.
        /// </summary>
        internal bool ReceiveHeldOnlyEquipment(Datagram message)
        {
            var held = HeldOnlyRoute;
            if (held == null || !held.HasPendingCustody || message == null || !OnThread || !ReferenceEquals(message.Peer, _bridge?.Peer)) return false;
            PlayerInventoryFrame frame;
            PlayerInventoryModuleState state;
            // A payload that fails to parse is consumed with no action.
            if (!PlayerInventoryWire.TryRead(message.Payload.Span, out frame, out state)) return true;
            // Frames from another migration plan, generation, network object or baseline
            // fingerprint are ignored.
            if (frame.MigrationId != _baseline.Plan.Id || frame.Generation != _baseline.Plan.Generation || frame.NetworkId != _bridge.NetworkId || frame.Fingerprint != _baseline.Fingerprint)
                return true;
            // Drops the frame while a writer is active, or while the authority side is already
            // busy, so a receipt never runs inside another mutation.
            if (IsDisposed || IsFaulted || !Current() || !IsArmed || !_bridge.IsGameplayActive ||
                _writerDepth != 0 || _authority != null && _busy) return true;
            // The previous _busy value is restored in finally rather than cleared, so a caller
            // that was already busy stays busy.
            bool old = _busy; _busy = true;
            try
            {
                // With an authority, a frame that matches the restore request becomes a native
                // equip request. Otherwise it is treated as a server equip, but only if a command
                // is pending.
                if (_authority != null)
                {
                    if (held.MatchesRestoreRequest(in frame)) ReceiveNativeEquipRequest(in frame);
                    else if (_hasPending)
                    {
                        // Copies Kind from the frame into the pending copy so the equality test
                        // ignores Kind and requires every other field to match.
                        var exact = _pending; exact.Kind = frame.Kind;
                        if (frame == exact && held.MatchesRestoreCommand(in frame)) ReceiveServerEquip(in frame);
                    }
                }
                else
                {
                    // With no authority, the frame is handled only if the held-only source belongs
                    // to this inventory and matches the compound frame. If ReceiveSourceEquip
                    // declines, it falls back to a native equip request.
                    var source = _heldOnlySource;
                    if (!ReferenceEquals(source?.InventoryOwner, this) || !source.CompoundFrameMatches(in frame)) return true;
                    if (!ReceiveSourceEquip(in frame)) ReceiveNativeEquipRequest(in frame);
                }
            }
            catch (Exception ex) { Fail("Compound held equipment receipt failed: " + ex.Message); }
            finally { _busy = old; }
            return true;
        }

        /// <summary>
        /// Only the authority side consults the world router; a missing router yields false.
        /// </summary>
        internal bool HeldOnlyWorldGeometry(Transform prefab, Vector3 position)
        {
            return OnThread && _authority != null && (_worldRouter?.CheckDrop(prefab, position) ?? false);
        }
        /// <summary>
        /// Adds to the binding checks that gameplay is active and the world router is present and
        /// not retired.
        /// </summary>
        internal bool HeldOnlyServerReady(PlayerBridge bridge)
        {
            return HeldOnlyServerBindingReady(bridge) && bridge.IsGameplayActive &&
                   _worldRouter != null && !_worldRetired;
        }
        /// <summary>
        /// Requires the same bridge instance and no outstanding custody, world intent, craft
        /// presentation or native craft effects, so a newly queued native mutation cannot overlap
        /// one already in flight.
        /// </summary>
        internal bool HeldOnlyServerBindingReady(PlayerBridge bridge)
        {
            return ReferenceEquals(_bridge, bridge) && _authority != null && OnThread &&
                   !IsDisposed && !IsFaulted && IsArmed && Current() && _authority.CanQueueNativeMutation &&
                   !HasPendingCustody && !HasPendingNativeWorldIntent && !HasPendingNativeCraftPresentation &&
                   !_authority.HasPendingNativeCraftEffects;
        }
        /// <summary>
        /// Source-side counterpart of the server readiness checks; it uses CanQueue instead of the
        /// authority's queue check.
        /// </summary>
        internal bool HeldOnlySourceReady { get { return OnThread && CanQueue && !HasPendingCustody && !HasPendingNativeWorldIntent && !HasPendingNativeCraftPresentation; } }

        /// <summary>
        /// Reads only the most recent receipt. It succeeds only if that receipt is an applied
        /// equipment equip of exactly one item with the given instance key and item id; otherwise
        /// receipt stays default.
        /// </summary>
        internal bool TryReadCompoundServerEquip(ulong key, int id, out PlayerInventoryReceipt receipt)
        {
            receipt = default(PlayerInventoryReceipt);
            if (!OnThread || IsDisposed || IsFaulted || _authority == null || !Current()) return false;
            var latest = LastReceipt;
            if (latest == null || !latest.Value.IsEquipmentEquip || !latest.Value.Applied || latest.Value.InstanceKey != key ||
                latest.Value.ItemId != id || latest.Value.Quantity != 1) return false;
            receipt = latest.Value;
            return true;
        }
        /// <summary>
        /// Source side only (_authority null), for the bridge this enforcement owns.
        /// </summary>
        internal bool TryReadStatProjectionActor(PlayerBridge bridge, out PlayerStats stats)
        {
            stats = null;
            if (!OnThread || IsDisposed || IsFaulted || _authority != null || !ReferenceEquals(bridge, _bridge) ||
                !Current() || !SourceLifetime()) return false;
            var actor = LocalPlayer.Stats;
            // Accepts the local player's stats only if it and its vitals are still alive, both
            // disabled, and the stats transform sits under the local player object.
            if (actor == null || actor.WasCollected || !actor || actor.enabled ||
                actor._vitals == null || actor._vitals.WasCollected || !actor._vitals ||
                actor._vitals.enabled || !actor.transform.IsChildOf(LocalPlayer.GameObject.transform)) return false;
            stats = actor;
            return true;
        }
        /// <summary>
        /// Binds at most one projection. It refuses while busy, while a writer is active, or once
        /// gameplay is active.
        /// </summary>
        internal bool TryBindStatProjection(PlayerBridge bridge, PlayerStatProjection projection)
        {
            PlayerStats actor;
            if (_statProjection != null || projection == null || projection.IsDisposed || _busy || _writerDepth != 0 ||
                bridge.IsGameplayActive || !TryReadStatProjectionActor(bridge, out actor)) return false;
            _statProjection = projection;
            return true;
        }
        /// <summary>
        /// Projection may write only on the source side with nothing else mutating: no freeze, no
        /// pending armour custody or swimming stow, no intake request, and any pending intake
        /// already presenting.
        /// </summary>
        internal bool StatProjectionCanApply
        {
            get
            {
                return OnThread && !IsDisposed && !IsFaulted && IsArmed && _authority == null && !_busy &&
                    _writerDepth == 0 && !InventoryFrozen && !HasPendingArmourSourceCustody && !HasPendingSwimmingStow &&
                    !_requestingIntake && (!_intakePending || _presentationStarted);
            }
        }
        /// <summary>
        /// Failures reported by a projection that is not the bound one are ignored.
        /// </summary>
        internal void FailStatProjection(PlayerStatProjection projection, string detail)
        {
            if (OnThread && ReferenceEquals(projection, _statProjection) && !IsDisposed)
                Fail("Authoritative stat projection failed: " + detail);
        }
        private bool ProjectConsumedStats(in PlayerConsumptionFrame frame)
        {
            return _statProjection != null && !_statProjection.IsDisposed && _statProjection.TryProjectIntake(in frame);
        }
        /// <summary>
        /// Current only if the projection's numbers still match and the intake it expects is still
        /// the current source intake.
        /// </summary>
        private bool ConsumedStatsCurrent()
        {
            return _statProjection != null && !_statProjection.IsDisposed && _statProjection.SourceNumbersCurrent() &&
                IntakeSourceCurrent(_statProjection.ExpectedIntake);
        }

        /// <summary>
        /// Validates the server's variant plan against the reserved recipe and craft mat, then
        /// creates output instances in plan.Outputs order. _variantOutputInstances[i] therefore
        /// pairs with plan.Outputs[i] in later checks and placement.
        /// </summary>
        private void PrepareSourceVariant(CraftVariantPlan plan)
        {
            // The plan transaction must exceed both the source floor and the last received
            // transaction, and LastTransaction must stay below ulong.MaxValue. Outputs and counter
            // results are capped at 128 each.
            CraftVariant.Require(_craftUiPending && _craftSourceRecipe != null && _craftSourceRecipe.Current() &&
                plan.RecipeIndex == _craftSourceRecipe.Index && plan.RecipeFingerprint == _craftSourceRecipe.Fingerprint &&
                plan.Transaction > _craftSourceFloor && plan.Transaction > _lastReceived && plan.LastTransaction >= plan.Transaction &&
                plan.LastTransaction != ulong.MaxValue && plan.Inputs?.Length == _craftSourceRows.Length &&
                plan.Outputs != null && plan.Outputs.Length <= 128 &&
                plan.CounterResults != null && plan.CounterResults.Length <= 128 &&
                plan.Counters != null && !HasPendingCustody && !InventoryFrozen && Unchanged() && CraftMatCurrent(), "Variant plan does not match the reserved source selection.");
            // Counts outputs that receive new keys; it is also the next key offset from
            // plan.Transaction.
            int offset = 0;
            HashSet<ulong> seen = new HashSet<ulong>();
            // Inputs match the reserved rows by position. The craft mat must hold exactly Quantity
            // undebited, current entries with that key and Before count. Modules and state must
            // equal the first entry's, or both be null when it has no instance.
            for (int i = 0; i < plan.Inputs.Length; i++)
            {
                var row = plan.Inputs[i]; var expected = _craftSourceRows[i];
                var source = _craftMat.FindAll(x => x.Source.Entry.Key == row.Key);
                CraftVariant.Require(row.Key == expected.InstanceKey && row.Quantity == expected.Quantity &&
                    row.Before == _craftSourceBefore[i] && source.Count == row.Quantity && source.Count > 0 &&
                    source.TrueForAll(x => !x.Debited && x.Current() && x.Source.Entry.ItemId == row.Id && x.Source.Quantity == row.Before) &&
                    (source[0].Source.Instance == null ? row.Modules == null && row.State == null :
                    PlayerInventoryBaseline.JsonEqual(row.Modules, source[0].Modules) && row.State == source[0].ModuleState), "Variant input modules or exact retained key differ.");
            }
            Dictionary<int, int> resultGroups = new Dictionary<int, int>();
            foreach (var output in plan.Outputs)
            {
                // Output keys must be nonzero and unique within the plan.
                CraftVariant.Require(output.Key != 0 && seen.Add(output.Key), "Variant output key is repeated.");
                // New keys must run consecutively after Transaction and must not already exist in
                // the source. For example, Transaction 100 gives the first new output key 101 and
                // the second 102.
                if (output.RetainedKey == 0) { CraftVariant.Require((long)output.Key == (long)plan.Transaction + ++offset && !_sourceItems.Exists(x => x.Entry.Key == output.Key), "Variant new-result key is not fresh."); }
                else
                {
                    // A retained output reuses an input's key. That input must be a single item
                    // with Before 1, and its disposition must be Ingredient or Result to match the
                    // output.
                    var input = Array.Find(plan.Inputs, x => x.Key == output.RetainedKey);
                    CraftVariant.Require(input != null && input.Id == output.Id && input.Quantity == 1 && input.Before == 1 &&
                        output.Key == input.Key && input.Disposition == (output.Ingredient ? CraftVariantDisposition.Ingredient : CraftVariantDisposition.Result), "Variant retained result is not the exact ingredient.");
                }
                // A retained ingredient must be the instance in slot 0 of its ingredient layout.
                // Non-ingredient outputs are counted per item id for the result-layout check.
                if (output.Ingredient) { var retained = _craftMat.Find(x => x.Source.Entry.Key == output.RetainedKey); var layout = FindCraftIngredientGroup(output.Id); CraftVariant.Require(retained != null && layout?._layoutItems != null && !layout._layoutItems.WasCollected && layout._layoutItems.Count > 0 && layout._layoutItems[0]?.ItemInstance?.Pointer == retained.Native.Pointer, "Retained weapon is not in its original primary ingredient layout."); }
                else { int count; resultGroups.TryGetValue(output.Id, out count); resultGroups[output.Id] = count + 1; }
            }
            // The reserved range must equal the number of new keys: with Transaction 100 and two
            // new outputs, LastTransaction must be 102.
            CraftVariant.Require((long)(plan.LastTransaction - plan.Transaction) == offset, "Variant reserved output range differs.");
            CraftVariant.Require(_sourceItems.Count + offset <= 8192, "Variant source account has no room for new result records.");
            // Builds per-item-id totals over all source items, plus a separate total for stowed
            // items only.
            Dictionary<int, long> worldTotals = new Dictionary<int, long>(), stowedTotals = new Dictionary<int, long>();
            foreach (var item in _sourceItems)
            {
                long value; worldTotals.TryGetValue(item.Entry.ItemId, out value); worldTotals[item.Entry.ItemId] = value + item.Quantity;
                if (Stowed(item.Entry)) { stowedTotals.TryGetValue(item.Entry.ItemId, out value); stowedTotals[item.Entry.ItemId] = value + item.Quantity; }
            }
            // Consumed inputs leave both totals; each new output adds one to both. Retained
            // outputs keep their count.
            foreach (var row in plan.Inputs)
                if (row.Disposition == CraftVariantDisposition.Consume) { worldTotals[row.Id] -= row.Quantity; stowedTotals[row.Id] -= row.Quantity; }
            foreach (var output in plan.Outputs)
                if (output.RetainedKey == 0) { long value; worldTotals.TryGetValue(output.Id, out value); worldTotals[output.Id] = value + 1; stowedTotals.TryGetValue(output.Id, out value); stowedTotals[output.Id] = value + 1; }
            // Every projected total must lie between 0 and the item's _maxAmount. Where the
            // manager reports a nonnegative MaxCount, the stowed total must not exceed it.
            foreach (var pair in worldTotals)
            {
                var data = ItemDatabaseManager.ItemById(pair.Key);
                CraftVariant.Require(data != null && !data.WasCollected && data && pair.Value >= 0 && pair.Value <= data._maxAmount, "Variant source output capacity differs.");
                ItemInstanceManager.Items singleton;
                if (_manager._itemsMap.TryGetValue(pair.Key, out singleton) && singleton != null && singleton.MaxCount >= 0)
                { long total; CraftVariant.Require(!stowedTotals.TryGetValue(pair.Key, out total) || total <= singleton.MaxCount, "Variant results exceed actual source storage capacity."); }
            }
            // Each result item id needs at least as many layout slots as outputs of that id, and
            // every slot in the group must be inactive.
            foreach (var pair in resultGroups)
            {
                var layout = FindCraftResultGroup(pair.Key);
                CraftVariant.Require(layout?._layoutItems != null && layout._layoutItems.Count >= pair.Value, "Variant output lacks an actual result layout.");
                foreach (var entry in layout._layoutItems) CraftVariant.Require(entry != null && !entry.WasCollected && entry && !entry.gameObject.activeSelf, "Variant result layout is occupied.");
            }
            // The effects snapshot is taken before the counter check and before any instance is
            // created.
            _craftSourceEffects = new CraftEffectsSnapshot(plan.Transaction, plan.RecipeFingerprint, plan.Counters, plan.RecipeWasNew);
            // Crafted counters and the new-recipe flag must still show their pre-craft values.
            CraftVariant.Require(VariantCountersMatch(plan, false), "Variant source counters differ before preparation.");
            _variantOutputInstances.Clear();
            foreach (var output in plan.Outputs)
                if (output.RetainedKey != 0) _variantOutputInstances.Add(_craftMat.Find(x => x.Source.Entry.Key == output.RetainedKey).Native);
            else
            {
                ItemInstance instance = null;
                // If restoring throws after creating an instance, that instance goes to
                // RetainUncertainCraftResult before rethrowing. finally still appends it so list
                // positions stay aligned with outputs.
                try { PlayerInventoryBaseline.RestoreInstance(CraftVariant.Entry(output.Key, output.Id, output.Modules, output.State), out instance); }
                catch { if (instance != null) RetainUncertainCraftResult(instance); throw; }
                finally { if (instance != null) _variantOutputInstances.Add(instance); }
                RetainPausedModules(instance);
                // A stackable output must carry no modules, since its record later drops them.
                CraftVariant.Require(instance.Data._eachInstanceIsUnique || instance._modules.Count == 0, "Variant stack output would discard its modules.");
            }
            // The native result list mirrors CounterResults in order. It is installed as the
            // recipe's generated results only when the recipe uses container data.
            _variantNativeResults = new Il2CppSystem.Collections.Generic.List<CraftingRecipe.ResultingItem>();
            foreach (int item in plan.CounterResults) _variantNativeResults.Add(new CraftingRecipe.ResultingItem { Id = item });
            if (_craftSourceRecipe.Recipe._useContainerDataForResultingItems)
                _craftSourceRecipe.Recipe._generatedResultingItems = _variantNativeResults;
        }

        /// <summary>
        /// Checks that the native result list is still alive, holds the same ids in the same order,
        /// and is still the recipe's generated list where that applies.
        /// </summary>
        private bool VariantNativeResultsCurrent()
        {
            var plan = _craftVariant?.Plan;
            if (plan == null || _variantNativeResults == null || _variantNativeResults.WasCollected ||
                _variantNativeResults.Count != plan.CounterResults.Length ||
                (_craftSourceRecipe.Recipe._useContainerDataForResultingItems &&
                    (_craftSourceRecipe.Recipe._generatedResultingItems == null ||
                    _craftSourceRecipe.Recipe._generatedResultingItems.Pointer != _variantNativeResults.Pointer))) return false;
            for (int i = 0; i < plan.CounterResults.Length; i++)
                if (_variantNativeResults[i] == null || _variantNativeResults[i].WasCollected ||
                    _variantNativeResults[i].Id != plan.CounterResults[i]) return false;
            return true;
        }

        /// <summary>
        /// Confirms the craft landed: counters show After values and each input is stowed with
        /// Before minus any consumed quantity. For example, Before 5 with Consume 2 needs 3; other
        /// dispositions keep Before.
        /// </summary>
        private bool SourceVariantCollected()
        {
            var plan = _craftVariant.Plan;
            if (!Unchanged() || !CraftMatCurrent() || !VariantCountersMatch(plan, true)) return false;
            foreach (var input in plan.Inputs)
            {
                var item = _sourceItems.Find(x => x.Entry.Key == input.Key);
                int before = input.Before - (input.Disposition == CraftVariantDisposition.Consume ? input.Quantity : 0);
                if (item == null || !Stowed(item.Entry) || item.Quantity != before) return false;
            }
            // Each output must be a single stowed item of its id. If it has an instance, it must
            // be the prepared instance at the same index, must match its entry, and must appear in
            // the current snapshot.
            for (int i = 0; i < plan.Outputs.Length; i++)
            {
                var output = plan.Outputs[i];
                var item = _sourceItems.Find(x => x.Entry.Key == output.Key);
                if (item == null || !Stowed(item.Entry) || item.Quantity != 1 || item.Entry.ItemId != output.Id ||
                    item.Instance != null && (item.Instance.Pointer != _variantOutputInstances[i].Pointer ||
                    !PlayerInventoryBaseline.MatchesInstance(item.Entry, item.Instance)) ||
                    FindStoredEntry(_currentSnapshot, output.Id, item.Instance) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Groups CounterResults into grants per item id. For example, [7, 7, 9] gives {7: 2, 9:
        /// 1}. Counters must cover exactly those ids, and a counter for 7 with Before 3 needs After
        /// 5.
        /// </summary>
        private bool VariantCountersMatch(CraftVariantPlan plan, bool after)
        {
            Dictionary<int, int> grants = new Dictionary<int, int>();
            foreach (int item in plan.CounterResults) { int count; grants.TryGetValue(item, out count); grants[item] = count + 1; }
            if (grants.Count != plan.Counters.Length) return false;
            foreach (var counter in plan.Counters)
            {
                int grant;
                // Remove keeps a duplicated counter id from matching twice. The native crafted
                // count is compared with After or Before depending on the phase.
                if (grants.Remove(counter.ItemId, out grant) && counter.Before >= 0 &&
                    (long)counter.After - counter.Before == grant &&
                    _craftSource._playerState.GetCrafted(counter.ItemId) == (after ? counter.After : counter.Before)) continue;
                return false;
            }
            // The new-recipe flag must equal plan.RecipeWasNew before the craft and be false after
            // it.
            return _craftSource._playerState.Get("isNewCraftingRecipe_" + _craftSourceRecipe.Name, false) == (!after && plan.RecipeWasNew);
        }

        private void StartSourceVariant()
        {
            CraftingRecipe satisfied;
            CraftVariant.Require((_craftVariant?.Prepared ?? false) && _craftVariant.Committed && !_craftAnimationStarted &&
                !InventoryFrozen && Unchanged() && CraftMatCurrent() && _craftSourceRecipe.Current() &&
                _craftSource.HasSatisfiedRecipeWithCurrentIngredients(out satisfied) &&
                satisfied?.Pointer == _craftSourceRecipe.Recipe.Pointer, "Variant native combine lost its prepared recipe.");
            // Advancing _lastReceived here makes any later plan at or below this range fail the
            // transaction check in preparation.
            _lastReceived = _craftVariant.Plan.LastTransaction;
            // _craftBeginPermit is set for the native combine. The combine must return with it
            // cleared, which shows the begin path consumed it. finally resets the flags whether or
            // not it threw.
            _busy = true; _craftAnimationStarted = _craftStartingNative = _craftBeginPermit = true;
            try
            {
                string held;
                // The source body hold must be yielded before the combine; failure aborts with the
                // reason reported.
                if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(_bridge, out held))
                    throw new InvalidOperationException("Accepted variant crafting could not yield the source body hold: " + held);
                CraftVariant.Require(_craftSource.TryCombineIngredients() && !_craftBeginPermit,
                    "Variant did not enter its original native animation path.");
            }
            finally { _craftStartingNative = _craftBeginPermit = _busy = false; }
        }

        /// <summary>
        /// Writes committed outputs into source records and native layouts, pairing outputs and
        /// instances by index.
        /// </summary>
        private void PlaceSourceVariant()
        {
            var plan = _craftVariant.Plan;
            // _craftResultsPlaced is set before the loop, so a failure partway through cannot lead
            // to a second placement.
            CraftVariant.Require(_craftCompleting && !_craftResultsPlaced && _craftVariant.Committed, "Variant result placement is not its once-only completion.");
            _craftResultsPlaced = true;
            for (int i = 0; i < plan.Outputs.Length; i++)
            {
                var output = plan.Outputs[i]; var instance = _variantOutputInstances[i]; CraftMatItem retained = null; SourceItem source;
                // A retained result replaces its source record at the same list index, rebinds the
                // craft mat item to it, and recaptures it.
                if (output.RetainedKey != 0)
                {
                    retained = _craftMat.Find(x => x.Source.Entry.Key == output.RetainedKey);
                    CraftVariant.Require(retained != null && retained.Current() && retained.Native.Pointer == instance.Pointer, "Retained result instance disappeared.");
                    CraftVariant.ChangeRetained(_craftSourceRecipe, instance);
                    source = new SourceItem(CraftVariant.Entry(output.Key, output.Id, output.Modules, output.State), instance);
                    int at = _sourceItems.IndexOf(retained.Source); CraftVariant.Require(at >= 0, "Retained source record disappeared.");
                    _sourceItems[at] = retained.Source = source; retained.Capture();
                }
                else { bool unique = instance.Data._eachInstanceIsUnique; source = new SourceItem(CraftVariant.Entry(output.Key, output.Id, unique ? output.Modules : null, unique ? output.State : null), unique ? instance : null); _sourceItems.Add(source); }
                // Modules and state read back from the instance must equal the server commit.
                CraftVariant.Require(PlayerInventoryBaseline.JsonEqual(output.Modules, PlayerInventoryBaseline.CaptureModules(instance)) && output.State == PlayerInventoryBaseline.CaptureModuleState(instance), "Variant source result modules differ from server commit.");
                // A retained ingredient is re-set into slot 0 of its layout, and the craft mat
                // item must still be current afterward.
                if (output.Ingredient)
                {
                    var group = FindCraftIngredientGroup(output.Id);
                    CraftVariant.Require(group?._layoutItems != null && group._layoutItems.Count > 0 && group._layoutItems[0]?.ItemInstance?.Pointer == instance.Pointer, "Retained weapon is not in the original primary ingredient layout.");
                    group._layoutItems[0].SetItemInstance(instance);
                    CraftVariant.Require(retained.Current(), "Weapon layout refresh changed committed modules.");
                }
                else
                {
                    // A retained result is marked debited, since it now appears as a craft result
                    // instead.
                    if (retained != null) retained.Debited = true;
                    var result = new CraftMatItem(source, instance, true);
                    result.Capture(); _craftResults.Add(result);
                    var group = FindCraftResultGroup(output.Id);
                    CraftVariant.Require(group != null && group.TryAddItem(instance, output.Id, 1), "Variant native result layout declined its instance.");
                    // Exactly one active slot in the group must hold the instance; a second match
                    // fails.
                    foreach (var entry in group._layoutItems)
                        if (entry != null && !entry.WasCollected && entry && entry.gameObject.activeSelf && entry.ItemInstance?.Pointer == instance.Pointer)
                        { CraftVariant.Require(result.Layout == null, "Variant instance appeared in multiple result layouts."); result.Layout = entry; }
                    CraftVariant.Require(result.Layout != null && result.Current(), "Variant result placement was not confirmed."); result.Placed = true;
                }
            }
        }
    }

}
