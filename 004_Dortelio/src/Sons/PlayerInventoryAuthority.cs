/*
 * Runs server-side custody for one player's inventory in two flows: recording the native effects
 * of a craft, and moving drop-on-death items into a bound death bag and back again. Each public
 * entry method checks readiness and reserves state. Native changes then happen one at a time:
 * PumpDeathInventory, called repeatedly on the owning thread, queues one mutation command, waits
 * for its receipt, settles that item and then queues the next. For crafts, TryBindCraftingRoute
 * must succeed before effects are captured and applied, and TryAcknowledgeCraftEffects clears the
 * pending flag that ApplyCraftEffects sets. Any failed check in a running death transfer faults
 * the whole authority rather than retrying it.
 */
using System;
using System.Collections.Generic;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Player;
using UnityEngine;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryAuthority : IDisposable
    {
        /// <summary>
        /// Upper bound on entries in the death bag's retained contents plus a new selection, and on
        /// restored units plus the existing item records.
        /// </summary>
        public const int MaximumIssuedItems = 8192;
        private readonly PlayerBridge _bridge;
        /// <summary>
        /// Highest transaction number reserved so far. A death reservation sets it to the
        /// transfer's Last, and the pump faults if any other transaction moves it.
        /// </summary>
        private ulong _lastTransaction;
        /// <summary>
        /// Re-entrancy flag. It is set while the death bag is bound and for each pump step, so
        /// callbacks into this object during native calls see the authority as busy.
        /// </summary>
        private bool _busy;
        private bool _faulted;
        private PendingEquipment _pending;
        private ArmourReservation _armour;
        private ArmourReservation _lastSettledArmour;
        private PlayerArmourRoute _armourRoute;
        private bool _suspended;
        private PlayerInventoryBaseline _acceptedObservation;
        private PendingRemoval _removal;
        private InventoryStorage _worldTransfer;
        private PendingPassive _passive;
        private ulong _decayCursor;
        private PendingStow _stow;
        private PendingHeldEquip _equip;
        private PlayerEquipmentChange? _equipNotification;
        private PendingGrant _grant;
        private CraftingRecipeDatabase _craftRouteDatabase;
        private global::Sons.Player.PlayerState _craftCounters;
        /// <summary>
        /// Pointer of the counters' backing data, captured at bind time and compared on every owner
        /// check, so replaced storage behind the same component is refused.
        /// </summary>
        private IntPtr _craftCounterData;
        private CraftEffectsSnapshot _nativeCraftEffects;
        /// <summary>
        /// True from a successful ApplyCraftEffects until TryAcknowledgeCraftEffects confirms that
        /// the native counters still hold the applied values.
        /// </summary>
        private bool _craftEffectsAwaitingSource;
        private string _craftEffectsRecipeKey;
        private NativeDeathTransfer _nativeDeath;
        private InventoryDeathBag _nativeDeathBag;
        /// <summary>
        /// Last accepted death life. TryBeginDeathRemoval only accepts a strictly larger life, so
        /// each life gets at most one removal.
        /// </summary>
        private ulong _nativeDeathLife;
        private InventoryDeathReceipt? _nativeDeathReceipt;
        private CraftingRecipeDatabase _requestCraftDatabase;
        private Func<int, bool> _authorizeCraftRecipe;
        private bool _reservingCraftRequest;
        private InventoryConsumption _consumptionOwner;
        private bool _consumptionHoldsAccount;
        private PendingPlainConsumption _plainConsumption;
        private NativeCraftReservation _nativeCraft;
        private CraftReceipt? _nativeCraftReceipt;
        private InventoryLifecycleHold _inventoryLifecycleHold;
        private PendingPowerProjection _powerProjection;
        private long _nextPowerTick;
        private ulong _powerCursor;
        private PendingPowerSupply _powerSupply;
        private InventoryConsumption.DefinitionCatalog _nativeEdibleDefinitions;
        private NativeVariantReservation _nativeVariant;
        private global::Sons.Inventory.ItemInstance _unreleasedWorldEscrow;

        public bool HasPendingNativeCraftEffects { get { return _craftEffectsAwaitingSource; } }

        public bool TryBindCraftingRoute(CraftingRecipeDatabase database, global::Sons.Player.PlayerState counters, out string detail)
        {
            // This detail is returned unchanged on any precondition failure; it is overwritten
            // only on success.
            detail = "Craft route needs an idle approved account, trusted recipe database and restored disabled actor counters.";
            BoltEntity target;
            // The database must be the very object already approved for craft requests, compared
            // by native pointer. The counters must be disabled, have live data, and sit under the
            // actor's transform. Binding happens only once, since _craftRouteDatabase must still
            // be null.
            if (!PreparedReady(out target) || !HasAcceptedBaseline || _craftRouteDatabase != null || _requestCraftDatabase == null || _authorizeCraftRecipe == null ||
                (database != null ? database.Pointer : (IntPtr?)null) != _requestCraftDatabase.Pointer || _pending != null || _stow != null || _equip != null || HasPendingNativePowerSupply ||
                MutationEnforcement == null || MutationEnforcement.IsDisposed || MutationEnforcement.IsFaulted || MutationEnforcement.HasPendingCustody ||
                database == null || database.WasCollected || !database ||
                counters == null || counters.WasCollected || !counters || counters.enabled || counters._data == null ||
                counters._data.WasCollected || !counters.transform.IsChildOf(target.transform))
                return false;
            _craftRouteDatabase = database;
            _craftCounters = counters;
            // The pointer is snapshotted so that CraftEffectsOwnerCurrent can later detect
            // different data behind the same counters object.
            _craftCounterData = counters._data.Pointer;
            MutationEnforcement.BindCraftEffectTransport();
            detail = "Trusted server recipe database and exact actor counter storage bound.";
            return true;
        }

        public bool TryReadCraftEffects(ulong transaction, out CraftEffectsSnapshot effects)
        {
            effects = null;
            // Effects are readable only when the current craft receipt was applied with its
            // effects, and the receipt and snapshot both belong to the requested transaction.
            if (Environment.CurrentManagedThreadId != _thread || IsDisposed || IsFaulted || !CraftEffectsOwnerCurrent() ||
                !(_nativeCraftReceipt is CraftReceipt receipt) || receipt.State != CraftState.Applied || !receipt.EffectsApplied ||
                receipt.Transaction != transaction || _nativeCraftEffects == null || _nativeCraftEffects.Transaction != transaction)
                return false;
            effects = _nativeCraftEffects;
            return true;
        }

        internal bool TryAcknowledgeCraftEffects(ulong transaction, string recipeFingerprint)
        {
            // Acknowledgement is refused while a craft reservation is still in progress, or when
            // the fingerprint differs from the recipe that produced the snapshot.
            if (Environment.CurrentManagedThreadId != _thread || _busy || _suspended || !CraftEffectsOwnerCurrent() || _nativeCraft != null ||
                _nativeCraftEffects == null || _nativeCraftEffects.Transaction != transaction ||
                _nativeCraftEffects.RecipeFingerprint != recipeFingerprint ||
                !(_nativeCraftReceipt is CraftReceipt receipt) ||
                receipt.State != CraftState.Applied || !receipt.EffectsApplied)
                return false;
            // Every counter must still read its After value. Any later change to crafted counts
            // makes the acknowledgement fail and leaves the flag set.
            foreach (CraftCounter item in _nativeCraftEffects.Counters)
                if (_craftCounters.GetCrafted(item.ItemId) != item.After) return false;
            // Uses a default of true, so a missing key counts as not cleared; only an explicit
            // false confirms the recipe notification is still off.
            if (_craftCounters.Get(_craftEffectsRecipeKey, true)) return false;
            _craftEffectsAwaitingSource = false;
            return true;
        }

        /// <summary>
        /// Holds only while the actor is current, the bound database and counters are still live,
        /// the counters stay disabled and under the actor, and their data pointer equals the one
        /// captured at bind time.
        /// </summary>
        private bool CraftEffectsOwnerCurrent()
        {
            BoltEntity target;
            return Current(out target) && _craftRouteDatabase != null && !_craftRouteDatabase.WasCollected && _craftRouteDatabase &&
                _craftCounters != null && !_craftCounters.WasCollected && _craftCounters && !_craftCounters.enabled && _craftCounters.transform.IsChildOf(target.transform) &&
                _craftCounters._data != null && !_craftCounters._data.WasCollected && _craftCounters._data.Pointer == _craftCounterData;
        }

        private NativeCraftEffects CaptureCraftEffects(InventoryCraftRecipe recipe)
        {
            // Groups duplicate results. Results [5, 5, 9] give {5: 2, 9: 1}, and the checked
            // addition throws rather than wrapping.
            var produced = new Dictionary<int, int>();
            foreach (int id in recipe.Results)
            {
                int value;
                produced.TryGetValue(id, out value);
                produced[id] = checked(value + 1);
            }
            var counts = new CraftCounter[produced.Count];
            int index = 0;
            foreach (KeyValuePair<int, int> item in produced)
            {
                // Reads the native count before anything is applied. With 4 crafted of item 5 and
                // 2 produced, the entry becomes (5, 4, 6).
                int before = _craftCounters.GetCrafted(item.Key);
                NativeCraftRequire(before >= 0, "Native crafted count is negative.");
                counts[index++] = new CraftCounter(item.Key, before, checked(before + item.Value));
            }
            string newRecipeKey = "isNewCraftingRecipe_" + recipe.Name;
            // Records whether the recipe's new-recipe flag was set before the craft, so
            // ApplyCraftEffects can check that nothing changed it meanwhile.
            return new NativeCraftEffects(counts, newRecipeKey, _craftCounters.Get(newRecipeKey, false));
        }

        private void ApplyCraftEffects(NativeCraftReservation craft)
        {
            // A craft reservation without captured effects skips counter changes entirely.
            if (craft.Effects == null) return;
            // The once-only check is made before any setter runs.
            NativeCraftRequire(!craft.EffectsAttempted && CraftEffectsOwnerCurrent(), "Craft effects owner or once-only boundary changed.");
            NativeCraftEffects effects = craft.Effects;
            // Every Before value and the recipe flag must match the capture. A change made during
            // custody aborts before anything is written.
            foreach (CraftCounter counter in effects.Counters)
                NativeCraftRequire(_craftCounters.GetCrafted(counter.ItemId) == counter.Before, "Crafted count changed during reserved custody.");
            NativeCraftRequire(_craftCounters.Get(effects.NewRecipeKey, false) == effects.RecipeWasNew, "Recipe notification state changed during reserved custody.");
            // Marked attempted before the native setters run, so a throw partway through cannot
            // lead to a second application of the same effects.
            craft.EffectsAttempted = true;
            // Increments once per result entry, so duplicate results raise the count by their
            // multiplicity, matching the After values from CaptureCraftEffects.
            foreach (int result in craft.Recipe.Results) _craftCounters.IncCrafted(result);
            _craftCounters.Set(effects.NewRecipeKey, false);
            NativeCraftRequire(CraftEffectsOwnerCurrent(), "Craft effects storage changed during native setters.");
            foreach (CraftCounter counter in effects.Counters)
                NativeCraftRequire(_craftCounters.GetCrafted(counter.ItemId) == counter.After, "Crafted count readback differs.");
            // As in acknowledgement, a default of true means only a stored false passes this
            // readback.
            NativeCraftRequire(!_craftCounters.Get(effects.NewRecipeKey, true), "Recipe notification clear was not confirmed.");
            craft.EffectsApplied = true;
            // The public snapshot is published only after every readback matched, and the
            // pending-acknowledgement flag is raised with it.
            _nativeCraftEffects = new CraftEffectsSnapshot(craft.Transaction, craft.Recipe.Fingerprint, effects.Counters, effects.RecipeWasNew);
            _craftEffectsRecipeKey = effects.NewRecipeKey;
            _craftEffectsAwaitingSource = true;
        }

        public bool HasNativeDeathTransfer { get { return _nativeDeath != null; } }
        public bool HasNativeDeathBag { get { return _nativeDeathBag != null; } }

        public bool TryBindDeathBag(BoltEntity entity, ItemInstanceManager manager, out InventoryDeathBag bag, out string detail)
        {
            // Both out values are set up front so every early return leaves bag null and a usable
            // detail.
            bag = null;
            detail = "Death custody requires an idle accepted actor and an empty distinct server-owned bag.";
            BoltEntity target;
            // The bag entity must differ from the player actor by both native pointer and network
            // id, and only one bag may be bound at a time.
            if (!DeathReady(out target) || _nativeDeathBag != null || !InventoryDeath.Live(entity) || !InventoryDeath.Live(manager) ||
                entity.Pointer == target.Pointer || entity.networkId.PackedValue == _bridge.NetworkId)
                return false;
            _busy = true;
            try
            {
                // The bag's item manager must not live under the player's transform, so player
                // storage cannot be bound as the bag.
                DeathRequire(InventoryDeath.Live(manager.transform) && InventoryDeath.Live(target.transform) &&
                    !manager.transform.IsChildOf(target.transform), "Player storage cannot be rebound as death-bag storage.");
                // Construction runs with _busy set, so callbacks during it see the authority as
                // occupied.
                bag = _nativeDeathBag = new InventoryDeathBag(this, entity, manager);
                detail = "Exact empty server bag bound. Creation, client bag presentation and save ownership are not implied.";
                return true;
            }
            catch (Exception exception) { detail = "Death bag binding rejected: " + exception.Message; return false; }
            finally { _busy = false; }
        }

        // Moves every confirmed DropsOnDeath instance into the already settled
        // bag. Non-dropping instances remain here.
        public bool TryBeginDeathRemoval(ulong transaction, ulong life, InventoryDeathBag bag, out string detail)
        {
            detail = "Death removal requires a fresh authoritative life, settled equipment and exclusive inventory ingress.";
            BoltEntity target;
            // The life must be nonzero and newer than the last one. A supplied bag must be the
            // bound one. A null bag is allowed only when no bag is bound, and then items are
            // removed without being deposited anywhere.
            if (!DeathReady(out target) || !Fresh(transaction) || life == 0UL || life <= _nativeDeathLife ||
                (bag != null && !ReferenceEquals(bag, _nativeDeathBag)) || (bag == null && _nativeDeathBag != null)) return false;
            try
            {
                // Validate the entire dropping set before the first debit so a
                // failed transfer cannot strand part of custody in the bag.
                DeathRequire(bag == null || bag.Unchanged(this), "Native death bag differs from retained custody.");
                // Equipment is captured once and stored in the transfer; every pump step compares
                // it against the live state.
                EquipmentState equipment = EquipmentState.Capture(target.GetState<IPlayerState>());
                DeathRequire(equipment != null && OwnedEquipmentMatches(equipment), "Death equipment publication differs from custody.");
                var selected = new List<NativeDeathItem>();
                var totals = new Dictionary<int, int>();
                foreach (ItemRecord item in _items.Values)
                {
                    // Consumed records are skipped. Items whose definition does not drop on death
                    // stay in the inventory untouched.
                    if (item.Consumed) continue;
                    DeathRequire(item.IdentityCurrent(), "Death selection contains an expired inventory identity.");
                    ItemData definition = item.Item == null ? ItemDatabaseManager.ItemById(item.Id) : item.Item.Data;
                    if (!definition.DropsOnDeath) continue;
                    // Each dropping item must be stowed with a positive quantity. Unique
                    // definitions need one native instance with quantity 1, and non-unique stacks
                    // must carry no native instance.
                    DeathRequire(!item.DefinitionOnly && item.HeldSlot < 0 && !item.Clothing && item.ArmourSlot < 0 && item.Quantity > 0 &&
                        (definition._eachInstanceIsUnique ? item.Item != null && item.Quantity == 1 : item.Item == null),
                        "A drop-on-death item is not stowed. Exact held/clothing/armour custody must settle before death removal.");
                    selected.Add(new PlayerInventoryAuthority.NativeDeathItem(item));
                    // Per-id totals feed the bag capacity check, so the full selection is checked
                    // against the bag before any removal.
                    int value; totals.TryGetValue(item.Id, out value); totals[item.Id] = checked(value + item.Quantity);
                }
                DeathRequire(selected.Count + _nativeDeathContents.Count <= MaximumIssuedItems, "Death bag custody exceeds its entry bound.");
                if (bag != null) bag.CheckCapacity(totals);
                // Keys run from transaction + 1 to transaction + count. With transaction 100 and
                // three items, the pump uses keys 101, 102 and 103, and Last is 103.
                var transfer = new NativeDeathTransfer(transaction, life, bag, selected.ToArray(), false, equipment, checked(transaction + (ulong)selected.Count));
                if (!ReserveDeath(transfer, out detail)) return false;
                // The life is recorded only after the reservation succeeds, so a refused
                // reservation can be retried with the same life.
                _nativeDeathLife = life;
                return true;
            }
            catch (Exception exception) { detail = "Death removal reservation refused: " + exception.Message; return false; }
        }

        public bool TryBeginDeathRestore(ulong transaction, InventoryDeathBag bag, out string detail)
        {
            detail = "Restoration requires this actor's unchanged bag and idle exact native inventory endpoint.";
            BoltEntity target;
            // Restoring needs the same bound bag and at least one retained bag entry.
            if (!DeathReady(out target) || !Fresh(transaction) || bag == null || !ReferenceEquals(bag, _nativeDeathBag) ||
                _nativeDeathContents.Count == 0) return false;
            try
            {
                DeathRequire(bag.Unchanged(this), "Native death bag differs from retained custody.");
                EquipmentState equipment = EquipmentState.Capture(target.GetState<IPlayerState>());
                DeathRequire(equipment != null && OwnedEquipmentMatches(equipment), "Restore equipment publication differs from custody.");
                var selected = new List<NativeDeathItem>();
                // Starts from the current quantity per id across unconsumed records, then adds
                // each bag entry's remaining amount.
                var projected = new Dictionary<int, long>();
                foreach (ItemRecord item in _items.Values) if (!item.Consumed)
                {
                    long v; projected.TryGetValue(item.Id, out v); projected[item.Id] = v + item.Quantity;
                }
                foreach (NativeDeathItem item in _nativeDeathContents)
                {
                    DeathRequire(item.Current(), "Retained death item identity or modules changed.");
                    ItemData definition = ItemDatabaseManager.ItemById(item.Id); long v; projected.TryGetValue(item.Id, out v);
                    long after = v + item.Remaining; projected[item.Id] = after;
                    // Checks per id against the definition's maximum. Holding 2 with 3 remaining
                    // in the bag fits a maximum of 5 but is refused at 4, before any bag debit.
                    DeathRequire(!definition._canNotBeStored && after <= definition._maxAmount, "The complete bag no longer fits in player inventory; no bag debit was attempted.");
                    DeathRequire(selected.Count + item.Remaining + _items.Count <= MaximumIssuedItems, "Restoration would exceed the exact source-key bound.");
                    // Adds one entry per remaining unit, because each restore command grants
                    // exactly one unit under its own key.
                    for (int i = 0; i < item.Remaining; i++) selected.Add(item);
                }
                var transfer = new NativeDeathTransfer(transaction, _nativeDeathLife, bag, selected.ToArray(), true, equipment, checked(transaction + (ulong)selected.Count));
                if (!ReserveDeath(transfer, out detail)) return false;
                // Previous restoration results are cleared only once the new reservation has
                // succeeded.
                _nativeDeathRestored.Clear();
                return true;
            }
            catch (Exception exception) { detail = "Death restore reservation refused: " + exception.Message; return false; }
        }

        private bool DeathReady(out BoltEntity target)
        {
            // Requires an accepted baseline and no other pending equipment, stow, equip, power
            // supply or lifecycle hold. The mutation channel must be able to queue and hold no
            // pending custody.
            return Ready(out target) && !HasNativeDeathTransfer && HasAcceptedBaseline && !HasInventoryLifecycleHold && !HasPendingNativePowerSupply && _pending == null && _stow == null && _equip == null && MutationEnforcement != null && MutationEnforcement.CanQueue && !MutationEnforcement.HasPendingCustody;
        }

        private bool ReserveDeath(NativeDeathTransfer transfer, out string detail)
        {
            detail = "Death custody changed during preflight; no command was queued.";
            BoltEntity target;
            // Readiness is checked again because state may have changed since the caller's
            // preflight.
            if (!DeathReady(out target)) return false;
            _nativeDeath = transfer;
            // Setting _nativeDeath must make Ready report false. If it still reports true, the
            // reservation is undone so no transfer runs while the actor looks idle.
            if (Ready(out target))
            {
                _nativeDeath = null;
                detail = "Add HasNativeDeathTransfer to authority PreparedReady before binding death custody.";
                return false;
            }
            _lastTransaction = transfer.Last;
            // The receipt reports the reserved state only; nothing native has changed yet.
            SetDeathReceipt(transfer, "Exact death custody reserved; no native removal or restoration is yet confirmed.");
            detail = Detail;
            return true;
        }

        internal void PumpDeathInventory()
        {
            NativeDeathTransfer transfer = _nativeDeath;
            // Returns without action off the owning thread, while busy, with no transfer, or after
            // the transfer has already failed.
            if (Environment.CurrentManagedThreadId != _thread || _busy || transfer == null ||
                transfer.State == InventoryDeathState.Unconfirmed) return;
            BoltEntity target;
            // Losing the actor, gameplay, or the mutation channel while a transfer is active fails
            // it permanently.
            if (IsDisposed || IsFaulted || _suspended || !_bridge.IsGameplayActive || !Current(out target) ||
                MutationEnforcement == null || MutationEnforcement.IsDisposed || MutationEnforcement.IsFaulted)
            { FailDeath(transfer, "Death custody lifetime ended; partial native changes cannot be retried or refunded."); return; }
            _busy = true;
            try
            {
                // Any other transaction advancing the floor, or changed equipment, invalidates the
                // transfer.
                DeathRequire(_lastTransaction == transfer.Last && transfer.Equipment.Matches(EquipmentState.Capture(target.GetState<IPlayerState>())),
                    "Death transaction floor or actor equipment changed.");
                DeathRequire(transfer.Bag == null || transfer.Bag.Current(this), "Bound death bag retired.");
                // Settles the command queued by the previous step before anything new is queued.
                if (transfer.Awaiting)
                {
                    bool applied, native; string reason;
                    DeathRequire(MutationEnforcement.TryReadDeathMutationReceipt(in transfer.Command, out applied, out native, out reason), reason);
                    // No receipt yet: the step ends and the next pump call reads again.
                    if (!applied) return;
                    DeathRequire(transfer.Bag == null || transfer.Bag.Unchanged(this), "Native bag custody changed while a receipt was pending.");
                    NativeDeathItem item = transfer.Items[transfer.Completed];
                    DeathRequire(item.Current(), "Death item identity changed before custody settlement.");
                    if (transfer.Restoring)
                    {
                        // A rejected restore keeps its paused modules alive before the failure is
                        // raised, since the bag debit has already happened.
                        if (!native) MutationEnforcement.RetainPausedModules(item.Native);
                        DeathRequire(native, "Restore was rejected after bag debit; the removed item remains in unresolved custody, without refund.");
                        ItemRecord restored;
                        // A restore is settled only when the bag debit happened and the record
                        // stored under the command key is the very record built for this step,
                        // unconsumed, with quantity 1.
                        DeathRequire(transfer.BagTaken && transfer.BagDebitAttempted && transfer.Restored != null &&
                            _items.TryGetValue(transfer.Command.Key, out restored) && ReferenceEquals(restored, transfer.Restored) &&
                            !restored.Consumed && restored.Quantity == 1 && restored.IdentityCurrent(), "Restore receipt has no matching bag debit and committed server instance.");
                        // Maps the bag item's original key to the new inventory key, for
                        // GetDeathRestoredItems.
                        _nativeDeathRestored.Add(new InventoryDeathRestoredItem(item.OriginalKey, transfer.Restored.Key, item.Id));
                        transfer.BagTaken = transfer.BagDebitAttempted = false; transfer.Restored = null; transfer.PlainGrant = null;
                    }
                    else
                    {
                        // The original record must already show a full debit, quantity 0 and
                        // consumed, before any deposit into the bag.
                        DeathRequire(native && item.Original.Consumed && item.Original.Quantity == 0,
                            "Death removal has no exact committed player debit.");
                        if (transfer.Bag != null)
                        {
                            // The deposit happens only after the native removal is confirmed.
                            // Checks after it catch bag callbacks that changed the item or the
                            // actor.
                            transfer.Bag.Add(item.Id, item.Quantity, item.Native);
                            BoltEntity live; DeathRequire(item.Current() && Current(out live) && live.Pointer == target.Pointer,
                                "Bag callbacks changed the deposited item or actor lifetime.");
                            MutationEnforcement.RetainPausedModules(item.Native);
                            _nativeDeathContents.Add(item);
                        }
                    }
                    transfer.Completed++; transfer.Awaiting = false;
                }
                // All items are settled: bag entries with nothing remaining are dropped, the
                // receipt is finalized, and the transfer is released.
                if (transfer.Completed == transfer.Items.Length)
                {
                    _nativeDeathContents.RemoveAll(item => item.Remaining == 0);
                    transfer.State = InventoryDeathState.Applied;
                    SetDeathReceipt(transfer, transfer.Restoring
                        ? "Every bag debit and exact native restore grant was acknowledged; controls and life presentation were not changed."
                        : "Every selected death item has a confirmed native removal and, when requested, exact bag custody.");
                    _nativeDeath = null;
                    return;
                }
                // No other pending transaction may appear while death custody is reserved.
                DeathRequire(_pending == null && _stow == null && _equip == null && _grant == null && _removal == null &&
                    _passive == null && _worldTransfer == null, "Another transaction entered reserved death custody.");
                // A busy queue is not a failure; the next pump call tries again.
                if (!MutationEnforcement.CanQueue) return;
                DeathRequire(transfer.Bag == null || transfer.Bag.Unchanged(this), "Bag changed before the next exact custody command.");
                NativeDeathItem selected = transfer.Items[transfer.Completed];
                DeathRequire(selected.Current(), "Selected death instance or native modules are unavailable.");
                // The key for item n is transaction + n + 1, which stays within the range that
                // ended at Last during reservation.
                ulong key = transfer.Transaction + (ulong)transfer.Completed + 1UL;
                if (!transfer.Restoring)
                {
                    // The original record must still be stowed with its full selected quantity, so
                    // the Remove command debits exactly what was selected.
                    DeathRequire(!selected.Original.Consumed && selected.Original.Quantity == selected.Quantity &&
                        selected.Original.HeldSlot < 0 && !selected.Original.Clothing && selected.Original.ArmourSlot < 0,
                        "Death removal no longer has the selected exact stowed custody.");
                    transfer.Command = DeathFrame(key, selected.OriginalKey, selected.Id, selected.Quantity,
                        selected.Quantity, PlayerInventoryMessage.Remove);
                    _removal = new PendingRemoval(transfer.Command, selected.Original, selected.Modules, transfer.Equipment);
                    transfer.State = InventoryDeathState.Removing;
                }
                else
                {
                    DeathRequire(selected.Remaining > 0 && !_items.ContainsKey(key), "Restored key or bag quantity is unavailable.");
                    global::Sons.Inventory.ItemInstance plain = selected.Native;
                    // Non-unique entries have no native instance, so a fresh one is built and must
                    // end with no modules.
                    if (plain == null)
                    {
                        plain = new global::Sons.Inventory.ItemInstance(selected.Id);
                        transfer.PlainGrant = plain;
                        PlayerInventoryEnforcement.InitializeGrantModules(plain);
                        MutationEnforcement.RetainPausedModules(plain);
                        DeathRequire(plain._modules.Count == 0, "Nonunique restoration cannot discard native modules.");
                    }
                    string modules = PlayerInventoryBaseline.CaptureModules(plain);
                    int totalBefore = 0;
                    // The before-count sums only stowed unconsumed records of this id, and it is
                    // sent with the grant frame.
                    foreach (ItemRecord item in _items.Values) if (!item.Consumed && item.Id == selected.Id &&
                        item.HeldSlot < 0 && !item.Clothing && item.ArmourSlot < 0) totalBefore = checked(totalBefore + item.Quantity);
                    // Unique items reuse their native instance. Non-unique restores get a plain
                    // record of quantity 1.
                    transfer.Restored = selected.Native != null
                        ? new ItemRecord(key, plain)
                        : new ItemRecord(key, selected.Id, 1);
                    DeathRequire(transfer.Restored.CaptureIdentity(), "Restored native identity could not be retained.");
                    transfer.Command = DeathFrame(key, key, selected.Id, 1, totalBefore,
                        PlayerInventoryMessage.GrantPrepare, PlayerInventoryWire.HashModules(modules));
                    // The attempt is recorded before Take, so a throw inside Take still counts as
                    // a debit attempt.
                    transfer.BagDebitAttempted = true;
                    transfer.Bag.Take(selected.Id, selected.Native);
                    BoltEntity live;
                    DeathRequire(selected.Current() && Current(out live), "Bag debit changed item identity or actor lifetime.");
                    // One unit leaves the bag per restore step. BagTaken is checked when the grant
                    // receipt arrives.
                    selected.Remaining--; transfer.BagTaken = true;
                    _grant = new PendingGrant(transfer.Command, transfer.Restored, plain, modules, transfer.Equipment);
                    transfer.State = InventoryDeathState.Restoring;
                }
                // Awaiting is set before queueing, so the next pump reads this command's receipt
                // rather than queueing another.
                transfer.Awaiting = true;
                MutationEnforcement.QueueMutation(in transfer.Command);
                SetDeathReceipt(transfer, "One exact death custody command queued; only its authenticated native receipt advances this transfer.");
            }
            catch (Exception exception) { FailDeath(transfer, "Death custody is unconfirmed: " + exception.Message); }
            finally { _busy = false; }
        }

        public bool TryReadDeathReceipt(ulong transaction, out InventoryDeathReceipt receipt)
        {
            receipt = default(InventoryDeathReceipt);
            if (Environment.CurrentManagedThreadId != _thread) return false;
            // Reading the receipt is also where a transfer left active by a disposed or faulted
            // authority gets failed.
            if (_nativeDeath != null && (IsDisposed || IsFaulted) && _nativeDeath.State != InventoryDeathState.Unconfirmed)
                FailDeath(_nativeDeath, "Actor retired or faulted while death custody was unresolved.");
            if (!_nativeDeathReceipt.HasValue || _nativeDeathReceipt.Value.Transaction != transaction) return false;
            receipt = _nativeDeathReceipt.Value;
            return true;
        }

        public InventoryDeathRestoredItem[] GetDeathRestoredItems(ulong transaction)
        {
            if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Read death custody on its owning thread.");
            // Returns a copy of the restored key mappings, and only for a restoring receipt of the
            // same transaction; otherwise returns an empty array.
            return _nativeDeathReceipt.HasValue && _nativeDeathReceipt.Value.Restoring && _nativeDeathReceipt.Value.Transaction == transaction
                ? _nativeDeathRestored.ToArray() : Array.Empty<InventoryDeathRestoredItem>();
        }

        public bool TryReleaseDeathBag(InventoryDeathBag bag, out string detail)
        {
            detail = "A current empty bag with no unresolved transfer is required.";
            BoltEntity target;
            // The bag can be released only when it has no retained contents and no transfer is
            // active, so no bag entry loses its record.
            if (!DeathReady(out target) || bag == null || !ReferenceEquals(bag, _nativeDeathBag) || _nativeDeathContents.Count != 0) return false;
            // The bag reference is cleared only after Release returns without throwing.
            try { bag.Release(this); _nativeDeathBag = null; detail = "Empty bag world fence released; no native player lifecycle was invoked."; return true; }
            catch (Exception exception) { detail = "Bag release refused: " + exception.Message; return false; }
        }

        // Never sends a speculative Remove/GrantPrepare. Any unresolved
        // transfer faults so returned items cannot be duplicated; already
        // settled reductions are not credited back to the server inventory.
        internal void RetireDeathInventory()
        {
            if (_nativeDeath != null) FailDeath(_nativeDeath, "Inventory retired with unresolved death custody; no replay or refund.");
        }

        private PlayerInventoryFrame DeathFrame(ulong transaction, ulong key, int id, int quantity, int before,
            PlayerInventoryMessage kind, string modules = null)
        {
            // Every death frame carries the current plan id, generation, network id and accepted
            // baseline fingerprint, with the non-death fields left at default values.
            return new PlayerInventoryFrame(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
                AcceptedBaselineFingerprint, transaction, key, id, quantity, before, kind, modules, null, 0, 0F, false, 0);
        }

        private void SetDeathReceipt(NativeDeathTransfer transfer, string detail)
        {
            Detail = detail;
            // A missing bag is reported as network id 0.
            _nativeDeathReceipt = new InventoryDeathReceipt(transfer.Transaction, transfer.Life, transfer.Bag?.NetworkId ?? 0UL,
                transfer.Restoring, transfer.State, transfer.Completed, transfer.Items.Length, transfer.Last, detail);
        }

        private void FailDeath(NativeDeathTransfer transfer, string detail)
        {
            // Unconfirmed is terminal: the pump ignores the transfer afterwards, the authority
            // faults, and the mutation channel is told that the death mutation failed.
            transfer.State = InventoryDeathState.Unconfirmed;
            SetDeathReceipt(transfer, detail);
            Fault(detail);
            if (MutationEnforcement != null) MutationEnforcement.FailDeathMutation(detail);
        }

        private static void DeathRequire(bool condition, string detail)
        {
            // Throws so that the calling try/catch turns any failed rule into a refusal or a death
            // fault.
            if (!condition) throw new InvalidOperationException(detail);
        }

        public bool HasPendingNativePowerProjection { get { return _powerProjection != null; } }
    }
}
