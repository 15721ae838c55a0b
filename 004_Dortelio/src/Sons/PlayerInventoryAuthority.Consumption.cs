/*
 * Keeps one player's server-side inventory record in step with native game actions: flashlight
 * power progression, world grant and removal intents, craft requests and item consumption. Each
 * entry point checks the owning thread, the idle flags, the bridge plan identity and the accepted
 * baseline before it reserves anything, and each reservation takes the number after
 * _lastTransaction, which refuses to wrap past ulong.MaxValue. Power and consumption run as staged
 * handshakes: a frame is stored, a receipt must equal that frame with only its message kind
 * changed, and only then does acknowledged state advance. When custody becomes uncertain, the code
 * faults the account or the mutation enforcement instead of rolling it back.
 */
using System;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items.Core;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryAuthority : IDisposable
    {
        /// <summary>
        /// Called repeatedly on the owning thread. Each call either finishes an outstanding battery
        /// supply or starts at most one new power step for one flashlight. allowNewActivity=false
        /// still lets an existing supply complete, but never starts new work.
        /// </summary>
        internal void PumpPower(bool allowNewActivity)
        {
            // A staged projection blocks all progress until CompletePowerProjection clears it, so
            // no second power frame can be built over one that has not been acknowledged.
            if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !_bridge.IsGameplayActive || !Current(out var player) || MutationEnforcement?.IsArmed != true || HasPendingNativePowerProjection) return;
            // While a supply is outstanding, nothing else is scheduled. Only battery supplies are
            // completed here. A fault found afterwards is reported through FailPassive rather than
            // thrown.
            if (_powerSupply != null)
            {
                if (_powerSupply.Supply.Id == InventoryPower.BatteryItemId) TryCompletePowerSupply(out _, out _, out _, out _);
                if (IsFaulted) MutationEnforcement.FailPassive(Detail);
                return;
            }
            // New work also needs an idle account (no pending, stow or equip operation) and the
            // 100 ms throttle set below to have elapsed.
            if (!allowNewActivity || !Ready(out player) || _pending != null || _stow != null || _equip != null ||
                !MutationEnforcement.CanQueue || Stopwatch.GetTimestamp() < _nextPowerTick) return;
            try
            {
                FlashlightPower power = null;
                // Skips flashlights that are inactive and have nothing unacknowledged. Among the
                // rest it picks round-robin by key: the smallest key after _powerCursor, or, if
                // none is after it, the smallest key overall. Example: with cursor 5 and keys 3, 7
                // and 9 it picks 7; with cursor 9 it wraps to 3.
                foreach (var candidate in _flashlightPower.Values)
                {
                    if (!candidate.Active && candidate.Revision == candidate.AcknowledgedRevision) continue;
                    // A candidate replaces the current choice when it is after the cursor and the
                    // choice is not, or when both are on the same side of the cursor and the
                    // candidate's key is smaller.
                    if (power != null && !(candidate.Item.Key > _powerCursor
                        ? power.Item.Key <= _powerCursor || candidate.Item.Key < power.Item.Key
                        : power.Item.Key <= _powerCursor && candidate.Item.Key < power.Item.Key)) continue;
                    power = candidate;
                }
                if (power == null) return;
                RequireFlashlightCurrent(power);
                _powerCursor = power.Item.Key;
                // Stopwatch.Frequency / 10 ticks is a tenth of a second, so new flashlight work
                // starts at most ten times per second, whatever the timer resolution.
                _nextPowerTick = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 10L;
                // The battery search runs only when the last power revision is fully acknowledged.
                // Otherwise the flashlight advances straight away below.
                if (power.Revision == power.AcknowledgedRevision)
                {
                    var projected = PowerState(power);
                    if (projected.NeedsBattery)
                    {
                        // Only a loose battery qualifies: not consumed, at least one unit, and not
                        // held, worn or in an armour slot. The first match in dictionary order is
                        // queued, and the method then returns without advancing power this tick.
                        foreach (var candidate in _items.Values) if (candidate.Id == InventoryPower.BatteryItemId && !candidate.Consumed && candidate.Quantity >= 1 && candidate.HeldSlot < 0 && !candidate.Clothing && candidate.ArmourSlot < 0)
                        {
                            if (_lastTransaction == ulong.MaxValue) throw new InvalidOperationException("Inventory transaction sequence exhausted.");
                            // Failing here means a battery that passed the checks above could not
                            // be reserved. It is thrown so the catch below reports it through
                            // FailPassive.
                            if (!TryQueueFlashlightBattery(_lastTransaction + 1UL, power.Item.Key, candidate.Key, out var reason))
                                throw new InvalidOperationException("Admitted battery removal could not be reserved: " + reason);
                            return;
                        }
                    }
                }
                // Any exception thrown in this block, including these, ends up in FailPassive
                // instead of reaching the caller.
                if (!TryAdvanceFlashlightPower(power.Item.Key, out _, out var advanceReason))
                    throw new InvalidOperationException(advanceReason);
            }
            catch (Exception ex) { MutationEnforcement.FailPassive("Flashlight power progression is unconfirmed: " + ex.Message); }
        }
        /// <summary>
        /// Builds the frame that asks for a flashlight's new charge to be applied. It does nothing
        /// when the revision is already acknowledged, and it throws on any mismatch, so callers
        /// treat a failure as an unconfirmed projection.
        /// </summary>
        void StagePowerProjection(FlashlightPower power)
        {
            if (power.Revision == power.AcknowledgedRevision) return;
            RequireFlashlightCurrent(power);
            // Only one projection may be staged at a time, and the next transaction number must
            // exist.
            if (_powerProjection != null || _lastTransaction == ulong.MaxValue || !Current(out var player))
                throw new InvalidOperationException("Power projection cannot reserve exact inventory custody.");
            var equipment = EquipmentState.Capture(player.GetState<IPlayerState>());
            if (equipment == null || !OwnedEquipmentMatches(equipment)) throw new InvalidOperationException("Power projection lost its equipment boundary.");
            // The expected native module state is the acknowledged one with only ContainerVolume
            // changed to the new charge. Any other difference in the captured state means
            // something other than power progression touched the item.
            var projectedModule = power.AcknowledgedModuleState with { ContainerVolume = power.Charge };
            var captured = PlayerInventoryBaseline.CaptureModuleState(power.Item.Item);
            if (captured != projectedModule) throw new InvalidOperationException("Power progression changed unrelated supplemental module state.");
            // The frame carries the plan identity, the baseline, the next transaction, the before
            // and after charge, and hashes of the acknowledged and current modules. The receipt
            // has to echo every one of these fields.
            var frame = new PowerFrame(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, AcceptedBaselineFingerprint,
                _lastTransaction + 1UL, PowerState(power), power.AcknowledgedCharge, PlayerInventoryWire.HashModules(power.AcknowledgedModules),
                PlayerInventoryWire.HashModules(PlayerInventoryBaseline.CaptureModules(power.Item.Item)), PowerMessage.Project);
            // The transaction number is used up only after the whole frame is built and stored, so
            // a throw above leaves _lastTransaction unchanged.
            _powerProjection = new PendingPowerProjection(frame, power, equipment, projectedModule);
            _lastTransaction = frame.Transaction;
        }
        /// <summary>
        /// Hands out the staged frame for sending, without changing it. It returns false while the
        /// account is busy, suspended or out of gameplay, even if a projection exists.
        /// </summary>
        internal bool TryGetPowerProjection(out PowerFrame frame)
        {
            frame = default(PowerFrame);
            if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || _powerProjection == null || !_bridge.IsGameplayActive ||
                !Current(out _)) return false;
            frame = _powerProjection.Frame;
            return true;
        }
        /// <summary>
        /// Accepts a receipt only if it equals the staged frame with Kind set to Applied. Every
        /// return of false leaves the projection staged, and PumpPower stays blocked until this
        /// succeeds.
        /// </summary>
        internal bool CompletePowerProjection(in PowerFrame receipt)
        {
            // The receipt must repeat every field of the staged frame. A receipt for any other
            // transaction is ignored without a fault.
            if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || _powerProjection == null || receipt != (_powerProjection.Frame with { Kind = PowerMessage.Applied })) return false;
            // _busy makes the other guarded entry points refuse while native state is captured
            // below.
            _busy = true;
            try
            {
                var staged = _powerProjection;
                RequireFlashlightCurrent(staged.Power);
                // The power state, and the equipment captured at staging, must still be the same
                // as when the projection was staged.
                if (!Current(out var player) || receipt.State != PowerState(staged.Power) || !staged.Equipment.Matches(EquipmentState.Capture(player.GetState<IPlayerState>())))
                    return false;
                var captured = PlayerInventoryBaseline.CaptureModules(staged.Power.Item.Item);
                if (PlayerInventoryWire.HashModules(captured) != receipt.AfterModules ||
                    PlayerInventoryBaseline.CaptureModuleState(staged.Power.Item.Item) != staged.ModuleState) return false;
                // The acknowledged fields are updated together, so the next StagePowerProjection
                // compares against exactly this receipt's charge, modules and revision.
                staged.Power.AcknowledgedModules = captured;
                staged.Power.AcknowledgedModuleState = staged.ModuleState;
                staged.Power.AcknowledgedCharge = receipt.State.Charge;
                staged.Power.AcknowledgedRevision = receipt.State.Revision;
                _powerProjection = null;
                return true;
            }
            finally { _busy = false; }
        }
        /// <summary>
        /// Turns a native world action into one enforced grant or a removal of one unit, then
        /// reserves matching storage. It returns true only when both the queued mutation and the
        /// storage reservation exist.
        /// </summary>
        internal bool TryQueueNativeWorldIntent(in PlayerWorldFrame request, out InventoryStorage transfer, out string detail)
        {
            transfer = null; detail = "World intent requires idle exact server inventory custody.";
            var intent = request.Intent;
            // The item definition must pass PlainStorageDefinition, and no other world transfer
            // may be in flight.
            if (!Ready(out _) || _worldTransfer != null || _lastTransaction == ulong.MaxValue || MutationEnforcement == null || !MutationEnforcement.CanQueue || !PlainStorageDefinition(intent.ItemId)) return false;
            if (intent.IsGrant)
            {
                long quantity = 0;
                // For a grant, the client's BeforeQuantity must equal the total of all loose
                // stacks of that id, and the key must be 0. Example: loose stacks of 3 and 2
                // require BeforeQuantity 5.
                foreach (var record in _items.Values) if (!record.Consumed && record.Id == intent.ItemId && record.HeldSlot < 0 && !record.Clothing && record.ArmourSlot < 0) quantity += record.Quantity;
                if (intent.Key != 0 || quantity != intent.BeforeQuantity) return false;
            }
            else if (!_items.TryGetValue(intent.Key, out var current) || current.Id != intent.ItemId || current.Item != null || current.Quantity != intent.BeforeQuantity || current.Consumed ||
                current.HeldSlot >= 0 || current.Clothing || current.ArmourSlot >= 0) return false;
            // For a removal, the keyed record must be a loose, nonunique entry (Item is null)
            // whose quantity matches the request.
            var transaction = _lastTransaction + 1UL;
            // Removals always take exactly one unit. The queued frame is read back from _grant or
            // _removal, which these calls fill in.
            if (!(intent.IsGrant ? TryQueueEnforcedGrant(transaction, intent.ItemId, out detail) : TryQueueEnforcedRemoval(transaction, intent.Key, 1, out detail))) return false;
            var queued = intent.IsGrant ? _grant.Frame : _removal.Frame;
            try
            {
                // On success, the pending grant is rebuilt around the native item and modules held
                // by the reserved storage. The detached modules it held before are then released.
                if (InventoryStorage.TryReserveIntent(_bridge, this, queued, intent, out transfer, out detail))
                {
                    _worldTransfer = transfer;
                    if (intent.IsGrant)
                    {
                        var pending = _grant;
                        _grant = new PendingGrant(pending.Frame, pending.Record, transfer.Item, transfer.Modules, pending.Equipment);
                        MutationEnforcement.ReleaseDetachedModules(pending.Native);
                    }
                    Detail = detail;
                    return true;
                }
            }
            catch (Exception ex) { detail = "World intent reservation failed: " + ex.Message; }
            // Rollback is possible only when no transfer was handed out and the unsent mutation
            // can still be cancelled. Otherwise the reservation is held as unconfirmed and the
            // whole account is faulted.
            if (transfer != null || !MutationEnforcement.CancelUnsentMutation(queued))
            {
                transfer?.HoldUnconfirmed("World intent reservation failed after custody was retained.");
                Fault("World reservation is uncertain; never replay the source action.");
                detail = Detail;
                return false;
            }
            // A clean rollback releases the grant's detached modules and clears the slot, so a
            // later intent can queue again.
            if (intent.IsGrant) { MutationEnforcement.ReleaseDetachedModules(_grant.Native); _grant = null; } else _removal = null;
            return false;
        }
        /// <summary>
        /// Binds the native recipe database and the recipe-approval callback. It succeeds at most
        /// once, because a database that is already bound makes it refuse.
        /// </summary>
        public bool TryBindCraftRequests(CraftingRecipeDatabase database, Func<int, bool> authorizeRecipe, out string detail)
        {
            detail = "An approved idle enforced account, exact native database and server recipe decision are required.";
            // The database and its recipe list must still be live native objects. The list must
            // hold between 1 and 4096 recipes inclusive.
            if (PreparedReady(out _) && HasAcceptedBaseline && MutationEnforcement != null && _requestCraftDatabase == null && database != null &&
                !((Il2CppObjectBase)database).WasCollected && (bool)database &&
                database._recipes != null && !((Il2CppObjectBase)database._recipes).WasCollected &&
                database._recipes.Count is >= 1 and <= 4096 && authorizeRecipe != null)
            {
                _requestCraftDatabase = database; _authorizeCraftRecipe = authorizeRecipe;
                detail = "Native craft requests bound to the server database and actor recipe decision; no craft reserved.";
                return true;
            }
            return false;
        }
        /// <summary>
        /// Checks one client craft request against the bound database and the approval callback,
        /// then reserves the craft under the next transaction.
        /// </summary>
        internal bool TryAuthorizeCraftRequest(in PlayerCraftFrame request, CraftIngredient[] ingredients,
            out CraftReceipt receipt, out string detail)
        {
            receipt = default(CraftReceipt);
            detail = "Native craft request requires a current server recipe binding and idle exact custody.";
            // _reservingCraftRequest blocks reentry while the callback or the reservation runs.
            // The route database must be the same native object as the bound request database,
            // compared by pointer.
            if (Environment.CurrentManagedThreadId != _thread || _busy || _reservingCraftRequest || _requestCraftDatabase == null || _authorizeCraftRecipe == null ||
                _craftRouteDatabase == null || _craftRouteDatabase.Pointer != _requestCraftDatabase.Pointer || !CraftEffectsOwnerCurrent() ||
                MutationEnforcement == null || !MutationEnforcement.CanQueue || _lastTransaction == ulong.MaxValue) return false;
            // The flag is cleared in finally, so one failed request does not block later ones.
            _reservingCraftRequest = true;
            try
            {
                // The selections must match in count and in hash, and the request must carry the
                // current plan, generation, network id and baseline fingerprint.
                if (!Ready(out _) || _pending != null || _stow != null || _equip != null || HasPendingNativePowerSupply ||
                    request.MigrationId != _bridge.Plan.Id || request.Generation != _bridge.Plan.Generation ||
                    request.NetworkId != _bridge.NetworkId || request.BaselineFingerprint != AcceptedBaselineFingerprint ||
                    ingredients.Length != request.SelectionCount || PlayerCraftWire.HashSelections(ingredients) != request.SelectionFingerprint) return false;
                var expectedRecipe = InventoryCraftRecipe.Capture(_requestCraftDatabase, request.RecipeIndex);
                if (expectedRecipe.Fingerprint != request.RecipeFingerprint)
                {
                    detail = "Native source/server recipe content differs before any custody mutation.";
                    return false;
                }
                bool authorized;
                // _busy is held only around the external callback, so anything it calls back into
                // is refused by the busy checks.
                _busy = true;
                try { authorized = _authorizeCraftRecipe(request.RecipeIndex); }
                finally { _busy = false; }
                // The recipe is checked again after the callback, because the callback ran
                // external code.
                if (!authorized || !expectedRecipe.Current()) { detail = "Server recipe unlock/access or identity declined this craft."; return false; }
                var transaction = _lastTransaction + 1UL;
                // The receipt is read even when reservation fails. The caller may therefore get a
                // populated receipt alongside false.
                if (!TryReserveCraft(transaction, _requestCraftDatabase, request.RecipeIndex, ingredients, out detail))
                {
                    TryReadCraftReceipt(transaction, out receipt);
                    return false;
                }
                return TryReadCraftReceipt(transaction, out receipt);
            }
            catch (Exception ex) { detail = "Native craft authorization failed: " + ex.Message; return false; }
            finally { _reservingCraftRequest = false; }
        }
        /// <summary>
        /// Shortcut for intake of a nonunique, stored entry. It passes zero approved uses, so a
        /// volume-container definition fails TrySelectVolumePortion and any other definition is
        /// accepted.
        /// </summary>
        internal bool TryReservePlainConsumption(in PlayerConsumptionFrame request, out PlayerConsumptionFrame prepared,
            out string detail)
        {
            prepared = default(PlayerConsumptionFrame);
            detail = "Plain intake requires an exact stored nonunique inventory entry.";
            // A unique item or a held item must go through TryReserveConsumption with an explicit
            // use count.
            if (Environment.CurrentManagedThreadId != _thread || !_items.TryGetValue(request.Action.Key, out var item) || item.Item != null || item.HeldSlot >= 0) return false;
            return TryReserveConsumption(request, 0, out prepared, out _, out detail);
        }
        /// <summary>
        /// First step of the consumption handshake. It reserves a native intake of exactly one unit
        /// and records it in _plainConsumption. CommitConsumptionDebit follows after a
        /// ConsumeRemoved frame, or RejectPlainConsumption after ConsumeRejected.
        /// </summary>
        internal bool TryReserveConsumption(in PlayerConsumptionFrame request, int approvedNumberOfUses,
            out PlayerConsumptionFrame prepared, out ConsumptionDebit debit, out string detail)
        {
            prepared = default(PlayerConsumptionFrame);
            debit = default(ConsumptionDebit);
            detail = "No active, initialized consumption owner or exact supported inventory entry is available.";
            // A unique item is accepted only while its quantity is 1. The client's BeforeQuantity
            // must equal the stored quantity.
            if (_consumptionOwner == null || !Ready(out var player) || _pending != null || _stow != null || _equip != null ||
                MutationEnforcement?.CanQueue != true || _lastTransaction == ulong.MaxValue ||
                request.Action.Kind != PlayerInventoryMessage.ConsumeRequest || request.Request == 0 ||
                request.Action.MigrationId != _bridge.Plan.Id || request.Action.Generation != _bridge.Plan.Generation ||
                request.Action.NetworkId != _bridge.NetworkId || request.Action.Fingerprint != AcceptedBaselineFingerprint ||
                request.Action.Quantity != 1 ||
                !_items.TryGetValue(request.Action.Key, out var item) || item.Consumed || item.DefinitionOnly ||
                item.Clothing || item.ArmourSlot >= 0 || ((object)item.Item != null && item.Quantity != 1) ||
                item.Id != request.Action.ItemId || item.Quantity != request.Action.BeforeQuantity || item.Quantity < 1 ||
                !item.IdentityCurrent()) return false;
            _busy = true;
            try
            {
                var equipment = EquipmentState.Capture(player.GetState<IPlayerState>());
                if (equipment == null || !OwnedEquipmentMatches(equipment)) return false;
                // The definition comes from the item database for nonunique entries and from the
                // live item otherwise.
                var data = (object)item.Item == null ? ItemDatabaseManager.ItemById(item.Id) : item.Item.Data;
                float portion = 0f;
                // Volume containers need the server-approved use count to pick a portion. Any
                // other item requires approvedNumberOfUses to be 0.
                if (data != null && data._isVolumeContainer)
                {
                    if (!InventoryConsumption.TrySelectVolumePortion(item.Item, approvedNumberOfUses, out portion))
                    {
                        detail = "Volume intake requires the server-approved native definition's number of uses.";
                        return false;
                    }
                }
                else if (approvedNumberOfUses != 0) return false;
                // A held item is allowed only if it is a volume container in a hand slot, and the
                // captured equipment shows exactly one held item of that id.
                if (item.HeldSlot >= 0)
                {
                    if (item.Item == null || data == null || !data._isVolumeContainer || !HandSlot(item.HeldSlot) || Count(equipment.Held, item.Id) != 1)
                    {
                        detail = "Held-item removal needs the equipment publisher's consumption receipt."; return false;
                    }
                }
                PerishableItemInstanceModule perishable = null;
                if (item.Item != null && PlayerInventoryEnforcement.FindPerishable(item.Item) != null)
                {
                    // The request never supplies perishable chronology; only the exactly
                    // advanced server clock may expose module custody.
                    if (!_decay.TryGetValue(item.Key, out var clock) || !clock.Item.IdentityCurrent() ||
                        clock.Item.Id != item.Id || clock.Item.Key != item.Key)
                    {
                        detail = "Consumption needs the exact advanced server perishable clock.";
                        return false;
                    }
                    perishable = clock.Module;
                }
                var transaction = _lastTransaction + 1UL;
                // The owner prepares the intake and returns the debit and the numbers that go into
                // the frame. No account state changes here until the checks below pass.
                if (!_consumptionOwner.TryPrepareIntake(transaction, item.Key, item.Id, item.Quantity, item.HeldSlot,
                    item.Item, portion, perishable, out debit, out _, out var numeric, out detail)) return false;
                // Preparing may run native code, so the actor is checked again by pointer. A
                // changed actor cancels the prepared intake.
                if (!Current(out var currentPlayer) || currentPlayer.Pointer != player.Pointer)
                {
                    _consumptionOwner.CancelPreparedIntake(); detail = "Consumption lost its exact server actor."; return false;
                }
                // The prepared frame always has quantity 1 and carries the current quantity as
                // BeforeQuantity. Its transaction is the one reserved above.
                prepared = new PlayerConsumptionFrame(new PlayerInventoryFrame(_bridge.Plan.Id, _bridge.Plan.Generation,
                    _bridge.NetworkId, AcceptedBaselineFingerprint, transaction, item.Key, item.Id, 1, item.Quantity,
                    PlayerInventoryMessage.ConsumePrepare), request.Request, request.Before, numeric, debit);
                _plainConsumption = new PendingPlainConsumption(prepared, debit, item, equipment);
                _consumptionHoldsAccount = true;
                _lastTransaction = transaction;
                Detail = detail = "Native intake reserved; server effects await the exact approved client debit.";
                return true;
            }
            catch (Exception ex)
            {
                // Before _plainConsumption is set, the prepared intake can simply be cancelled.
                // After it is set, the state is uncertain, so the account is faulted.
                if (_plainConsumption == null) _consumptionOwner.CancelPreparedIntake(); else Fault("Consumption reservation became uncertain.");
                detail = "Consumption reservation refused: " + ex.Message; return false;
            }
            finally { _busy = false; }
        }
        /// <summary>
        /// Commits only nonunique, non-held intake. Unique or held intake must call
        /// CommitConsumptionDebit with its own debit receipt.
        /// </summary>
        internal bool CommitPlainConsumption(in PlayerConsumptionFrame removed, out string detail)
        {
            detail = "A module or held intake needs its explicit native debit receipt.";
            var pending = _plainConsumption;
            return pending != null && pending.Item.Item == null && pending.Debit.HeldSlot < 0 &&
                CommitConsumptionDebit(removed, pending.Debit, out _, out detail);
        }
        /// <summary>
        /// Second step of the handshake. It runs when the removed frame and the debit match the
        /// reservation exactly. It applies the owner's effects, lowers the record's quantity, and
        /// returns the ConsumeProject frame to send.
        /// </summary>
        internal bool CommitConsumptionDebit(in PlayerConsumptionFrame removed, in ConsumptionDebit debit,
            out PlayerConsumptionFrame projection, out string detail)
        {
            projection = default;
            detail = "No exact consumption reservation matches the native debit receipt.";
            var pending = _plainConsumption;
            // The removed frame must equal the prepared frame with only its kind changed to
            // ConsumeRemoved.
            if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !_bridge.IsGameplayActive ||
                pending == null || pending.Committed || !Current(out var player) || debit != pending.Debit ||
                removed != pending.Frame.WithKind(PlayerInventoryMessage.ConsumeRemoved)) return false;
            _busy = true;
            try
            {
                var item = pending.Item;
                if (!item.IdentityCurrent() || item.Consumed || item.Quantity != removed.Action.BeforeQuantity ||
                    item.HeldSlot != debit.HeldSlot || !pending.Equipment.Matches(EquipmentState.Capture(player.GetState<IPlayerState>())))
                    return false;
                // Committed is set before the owner commits. If an exception follows, the catch
                // then fails the owner instead of leaving the intake looking unstarted.
                pending.Committed = true;
                if (!_consumptionOwner.CommitPreparedIntake(removed.Action.Transaction, item.Key, item.Id,
                    item.Quantity, out detail))
                {
                    _consumptionOwner.Fail(detail); return false;
                }
                // The quantity comes from the debit rather than a decrement. A record that reaches
                // 0 is marked consumed, and its modules are released.
                item.Quantity = debit.AfterQuantity; item.Consumed = item.Quantity == 0; ReleaseConsumedModules(item);
                // The projection reports the vitals from the owner's last committed receipt.
                pending.Projection = pending.Frame.WithKind(PlayerInventoryMessage.ConsumeProject) with { After = ConsumptionNumbers.From(_consumptionOwner.LastCommittedReceipt.AfterVitals) };
                projection = pending.Projection; return true;
            }
            catch (Exception ex)
            {
                detail = "Consumption effect/custody commit is uncertain: " + ex.Message;
                if (pending.Committed) _consumptionOwner.Fail(detail);
                return false;
            }
            finally { _busy = false; }
        }
        /// <summary>
        /// Projection acknowledgement for nonunique, non-held intake only, using the stored debit.
        /// </summary>
        internal bool AcknowledgePlainConsumption(in PlayerConsumptionFrame applied, out string detail)
        {
            detail = "A module or held intake needs its explicit native projection receipt.";
            var pending = _plainConsumption;
            return pending != null && pending.Item.Item == null && pending.Debit.HeldSlot < 0 &&
                AcknowledgeConsumptionProjection(applied, pending.Debit, out detail);
        }
        /// <summary>
        /// Final step of the handshake. It runs after the client's ConsumeApplied frame echoes the
        /// projection, and it clears _plainConsumption. _consumptionHoldsAccount stays set until
        /// AcknowledgeConsumption.
        /// </summary>
        internal bool AcknowledgeConsumptionProjection(in PlayerConsumptionFrame applied, in ConsumptionDebit debit,
            out string detail)
        {
            detail = "No committed consumption matches the authenticated numeric readback.";
            var pending = _plainConsumption;
            if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !_bridge.IsGameplayActive || pending == null ||
                !pending.Committed || !Current(out var player) || debit != pending.Debit ||
                applied != pending.Projection.WithKind(PlayerInventoryMessage.ConsumeApplied) ||
                pending.Item.Quantity != debit.AfterQuantity || pending.Item.HeldSlot != debit.HeldSlot ||
                !pending.Item.IdentityCurrent() ||
                !pending.Equipment.Matches(EquipmentState.Capture(player.GetState<IPlayerState>()))) return false;
            var native = _consumptionOwner.LastCommittedReceipt;
            // For a unique item, the native receipt's after-modules must match the live modules in
            // JSON. A missing receipt modules value counts as a mismatch.
            if (pending.Item.Item != null && (native.AfterModules == null || !PlayerInventoryBaseline.JsonEqual(native.AfterModules,
                PlayerInventoryBaseline.CaptureModules(pending.Item.Item)))) return false;
            if (debit.UsesVolume && !InventoryConsumption.ConfirmsVolumeDebit(pending.Item.Item, debit)) return false;
            // The owner's acknowledgement to the peer must succeed before the reservation is
            // dropped. If it fails, a later retry sees the same pending state.
            if (!_consumptionOwner.TryAcknowledge(_bridge.Peer, native, out detail)) return false;
            _plainConsumption = null; return true;
        }
        /// <summary>
        /// Declines a reservation that has not been committed. A committed intake cannot be
        /// rejected here.
        /// </summary>
        internal bool RejectPlainConsumption(in PlayerConsumptionFrame rejected)
        {
            if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !_bridge.IsGameplayActive || !Current(out _) ||
                _plainConsumption == null || _plainConsumption.Committed || rejected != _plainConsumption.Frame.WithKind(PlayerInventoryMessage.ConsumeRejected)) return false;
            // Rejection cancels the prepared intake and frees the account in one step, so nothing
            // waits for AcknowledgeConsumption.
            _consumptionOwner.CancelPreparedIntake(); _plainConsumption = null; _consumptionHoldsAccount = false; return true;
        }

        /// <summary>
        /// Stays true from reservation or commit until AcknowledgeConsumption or a rejection clears
        /// it.
        /// </summary>
        internal bool HasNativeConsumptionReservation { get { return _consumptionHoldsAccount; } }
        /// <summary>
        /// True while any native craft, craft variant or awaited craft source effect is
        /// outstanding.
        /// </summary>
        public bool HasNativeCraftReservation { get { return _nativeCraft != null || _nativeVariant != null || _craftEffectsAwaitingSource; } }

        /// <summary>
        /// Attaches the consumption owner once. It requires the same bridge, an armed and unfaulted
        /// enforcement, and no pending custody. With prepared=true it accepts PreparedReady instead
        /// of Ready and skips the CanQueue check.
        /// </summary>
        internal bool BindConsumption(InventoryConsumption owner, PlayerBridge bridge, bool prepared = false)
        {
            // A second call fails while an owner is already bound.
            if (owner == null || _consumptionOwner != null || _bridge != bridge ||
                !(prepared ? PreparedReady(out _) : Ready(out _)) || _pending != null ||
                !HasAcceptedBaseline || MutationEnforcement == null ||
                MutationEnforcement.IsDisposed || MutationEnforcement.IsFaulted ||
                !MutationEnforcement.IsArmed || MutationEnforcement.HasPendingCustody ||
                !prepared && !MutationEnforcement.CanQueue) return false;
            _consumptionOwner = owner; return true;
        }
        /// <summary>
        /// Lets the owner check that it is still bound and may act on the owning thread right now.
        /// </summary>
        internal bool ConsumptionCurrent(InventoryConsumption owner)
        {
            return Environment.CurrentManagedThreadId == _thread && _consumptionOwner == owner && !_busy && !_suspended && Current(out _);
        }
        /// <summary>
        /// Owner-driven consumption path. The owner commits the account and calls back into this
        /// class to take the transaction and the unit. Only loose, stowed records with a fresh
        /// transaction number are accepted.
        /// </summary>
        internal bool CommitConsumption(InventoryConsumption owner, ulong transaction, ulong key, float portion,
            out ConsumptionReceipt receipt, out string detail)
        {
            receipt = default(ConsumptionReceipt);
            detail = "Consumption requires a fresh exact stowed record and idle enforced account.";
            // Unique items must have quantity 1, like the reservation path. Held items are refused
            // outright here.
            if (_consumptionOwner != owner || !Ready(out var target) || _pending != null || !Fresh(transaction) ||
                !MutationEnforcement.CanQueue || !_items.TryGetValue(key, out var item) || item.Consumed ||
                item.DefinitionOnly || item.Quantity < 1 || item.HeldSlot >= 0 || item.Clothing || item.ArmourSlot >= 0 ||
                (item.Item != null && item.Quantity != 1)) return false;
            _busy = true;
            try
            {
                if (!item.IdentityCurrent() || !OwnedEquipmentMatches(EquipmentState.Capture(target.GetState<IPlayerState>()))) return false;
                var data = item.Item == null ? ItemDatabaseManager.ItemById(item.Id) : item.Item.Data;
                var perishable = PlayerInventoryEnforcement.FindPerishable(item.Item);
                if (perishable != null)
                {
                    if (!_decay.TryGetValue(key, out var clock) || !clock.Item.IdentityCurrent() ||
                        clock.Item.Id != item.Id || clock.Item.Key != key)
                    {
                        detail = "Advance the exact server perishable clock before authorizing intake.";
                        return false;
                    }
                    perishable = clock.Module;
                }
                // The actor is compared by pointer just before committing, so a player swap
                // between capture and commit aborts the commit.
                if (!Current(out var current) || current.Pointer != target.Pointer) return false;
                // The callback checks identity again inside the owner's commit. Only inside it is
                // _lastTransaction advanced and, when consumeItem is true, one unit taken.
                // Example: quantity 2 becomes 1; quantity 1 becomes 0 and is marked consumed.
                if (!owner.CommitAccount(transaction, key, item.Id, item.Quantity, item.Item, data, portion,
                    perishable, consumeItem =>
                    {
                        // A throw here lands in the catch below, which fails the owner instead of
                        // retrying.
                        if (!item.IdentityCurrent() || !Current(out var actor) || actor.Pointer != target.Pointer)
                            throw new InvalidOperationException("Account identity changed at the consumption boundary.");
                        _lastTransaction = transaction;
                        if (consumeItem) { item.Quantity--; item.Consumed = item.Quantity == 0; }
                    }, out receipt, out detail))
                    return false;
                ReleaseConsumedModules(item);
                _consumptionHoldsAccount = true;
                Detail = detail;
                return true;
            }
            catch (Exception ex) { owner.Fail("Consumption custody cleanup is uncertain; do not retry: " + ex.Message); detail = Detail; return false; }
            finally { _busy = false; }
        }
        /// <summary>
        /// Clears the account hold once the owner has finished. If nothing is held, it reports
        /// success only when the owner has no acknowledgement pending.
        /// </summary>
        internal bool AcknowledgeConsumption(InventoryConsumption owner)
        {
            if (!ConsumptionCurrent(owner)) return false;
            // Calling again after a success is harmless: it returns true as long as the owner has
            // nothing pending.
            if (!_consumptionHoldsAccount) return !owner.HasPendingAcknowledgement;
            _consumptionHoldsAccount = false;
            return true;
        }
        /// <summary>
        /// Faults the account only for the owner that is currently bound. Calls from any other
        /// owner are ignored.
        /// </summary>
        internal void FaultConsumption(InventoryConsumption owner, string detail)
        {
            if (_consumptionOwner != owner) return;
            Fault(detail);
        }
    }
}
