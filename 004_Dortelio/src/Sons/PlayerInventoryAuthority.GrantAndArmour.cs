/*
 * Acts as the server-side inventory authority for one player bridge. It keeps item records keyed
 * by the transaction that issued them and stages grants, hotbar changes, debits, native
 * world-variant transfers and armour reservations. Each mutating entry checks Ready and Fresh, so
 * transaction numbers only rise and a pending custody blocks new work. When MutationEnforcement
 * exists, grant, equipment and consume calls go to its queued variants instead. Failures after
 * delivery may have begun call Fault, which makes Current, and so Ready, fail from then on. Armour
 * custody runs in order: TryReserveArmour, TryBeginArmourSource, then TryAcknowledgeArmourSource,
 * and RetainUnconfirmedArmour faults on any unconfirmed step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Unity.IL2CPP.Utils;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using RedLoader;
using Sons;
using Sons.Gameplay.GameSetup;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Save;
using Sons.StatSystem;
using UnityEngine;

namespace Dortelio.Sons
{
	public sealed partial class PlayerInventoryAuthority : IDisposable
	{
		readonly List<NativeDeathItem> _nativeDeathContents = [];
		readonly List<InventoryDeathRestoredItem> _nativeDeathRestored = [];
		readonly Dictionary<ulong, FlashlightPower> _flashlightPower = [];
		public PlayerEquipment Equipment { get; private set; }
		public bool CoversVanillaInventory => false;
		public bool HasAcceptedBaseline { get; private set; }
		public string AcceptedBaselineFingerprint { get; private set; }
		public string AcceptanceReason { get; private set; }
		public string Detail { get; private set; } = "Empty server-issued scope; vanilla inventory is not authorized.";
		public bool IsDisposed { get; private set; }
		/// <summary>
		/// True if this object, its equipment or its mutation enforcement has faulted; because
		/// Current reads this, any one of them faulting closes every Ready-gated entry point here.
		/// </summary>
		public bool IsFaulted => _faulted || Equipment?.IsFaulted == true || MutationEnforcement?.IsFaulted == true;
		public ulong LastTransaction => _lastTransaction;
		/// <summary>
		/// Pending armour custody or power projection always blocks. A pending power supply blocks
		/// only once its transaction has been used: with supply transaction 7 and last transaction
		/// 5 queuing is allowed, and at 7 it is refused.
		/// </summary>
		internal bool CanQueueNativeMutation => !HasPendingArmourCustody && !HasPendingNativePowerProjection && (!HasPendingNativePowerSupply || _lastTransaction < _powerSupply.Transaction);
		/// <summary>
		/// Thread captured at construction; Ready, TryReadItem, Dispose and the armour methods
		/// compare against it, so all use must stay on this thread.
		/// </summary>
		readonly int _thread = Environment.CurrentManagedThreadId;
		readonly int _loadCount = SaveLifecycle.State.BeforeLoadCount;
		/// <summary>
		/// Server-issued records keyed by the transaction number that created them (see the Add in
		/// TryGrantItem and the issued key in the world-variant path).
		/// </summary>
		readonly Dictionary<ulong, ItemRecord> _items = [];
		readonly Dictionary<ulong, DecayClock> _decay = [];
		readonly HashSet<ulong> _decayInspected = [];
		int _decayFrame = -1;
		/// <summary>
		/// First timer projection is due one second after construction, since Stopwatch.Frequency
		/// is ticks per second.
		/// </summary>
		long _nextTimerProjection = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
		/// <summary>
		/// Private, so instances come only from TryCreateServer, which also wires equipment and
		/// event handlers.
		/// </summary>
		PlayerInventoryAuthority(PlayerBridge bridge) => _bridge = bridge;
		/// <summary>Creates an inventory authority. Semantic arbitration is reserved, not inferred by this constructor.</summary>
		public static bool TryCreateServer(PlayerBridge bridge, out PlayerInventoryAuthority authority, out string detail)
		{
			authority = null; detail = "A current exact server player bridge is required."; PlayerInventoryAuthority inventory;
			// Needs player roles, a server-side bridge and a readable current entity; otherwise
			// nothing is built and authority stays null.
			if (!PlayerRoles.IsAvailable || bridge == null || !bridge.IsServer || !bridge.TryReadCurrentTarget(out BoltEntity _)) return false;
			inventory = new(bridge);
			// Equipment receives this instance's Authorize as a callback; if equipment creation
			// fails the new inventory is dropped before any event is subscribed, so no handler
			// leaks.
			if (!PlayerEquipment.TryCreateServer(bridge, inventory.Authorize, out PlayerEquipment equipment, out detail)) return false;
			// Subscriptions happen only after success; Dispose removes both the Retired and
			// Lifecycle handlers added here.
			inventory.Equipment = equipment; equipment.BindInventoryAuthority(inventory); bridge.Retired += inventory.Dispose;
			SaveLifecycle.Lifecycle += inventory.OnSaveLifecycle; authority = inventory; detail = inventory.Detail; return true;
		}
		/// <summary>Grants one server item instance using an immediately captured game <c>ItemData</c> reference and its current New Game default module state.</summary>
		public bool TryGrantItem(ulong transaction, int itemId, out string detail)
		{
			// Enforced mode replaces the direct send path below with a queued grant.
			if (MutationEnforcement != null) return TryQueueEnforcedGrant(transaction, itemId, out detail);
			detail = "A fresh server grant/key and idle current account are required.";
			// The transaction must exceed the last one and be unused as a key, the id must lie in
			// 1..MaxItemId, no equipment change may be pending, and the record count must stay
			// under MaximumIssuedItems.
			if (!Ready(out BoltEntity target) || !Fresh(transaction) || _pending != null || itemId <= 0 || itemId > ServerInventory.MaxItemId ||
				_items.ContainsKey(transaction) || _items.Count >= MaximumIssuedItems) return false;
			// _busy makes Ready fail for any reentrant call while the native request is built and
			// sent.
			_busy = true; PlayerAddItem request = null; bool delivered = false;
			try
			{
				IPlayerState state = target.GetState<IPlayerState>();
				// Before a baseline is accepted, an id already present in held, clothing or armour
				// state is refused, since that copy has no server record; owned records must also
				// match the captured equipment.
				if (state == null || state.WasCollected || !TryReadIds(state.HeldItems, out int[] held) ||
					!TryReadIds(state.PlayerClothingIds, out int[] clothing) || !TryReadIds(state.PlayerArmourIds, out int[] armour) ||
					(!HasAcceptedBaseline && (System.Array.IndexOf(held, itemId) >= 0 || System.Array.IndexOf(clothing, itemId) >= 0 || System.Array.IndexOf(armour, itemId) >= 0)) ||
					!OwnedEquipmentMatches(EquipmentState.Capture(state)))
				{ detail = "Cannot issue an ID already represented by unowned equipment or unreadable state."; return false; }
				ItemData definition = ItemDatabaseManager.ItemById(itemId);
				// The definition must resolve to exactly this id; the bare bool test uses Unity's
				// destroyed-object check.
				if (definition == null || definition.WasCollected || !definition || definition.Id != itemId) return false;
				// The transaction is spent here, before delivery, so any later refusal still burns
				// this number and a retry needs a higher one.
				_lastTransaction = transaction;
				ItemRecord grant = new(transaction, new ItemInstance(itemId));
				if (!grant.CaptureIdentity()) { detail = "The new instance has unsupported or unavailable module identity; nothing was granted."; return false; }
				ItemInstanceBoltDataToken token = grant.Item.GetBoltDataToken();
				if (token == null || token.WasCollected || !grant.IdentityCurrent()) return false;
				BoltConnection connection = ControlTransport.Resolve(_bridge.Peer);
				// The player entity is re-read and compared by native pointer so the request
				// cannot target a replaced entity.
				if (connection == null || !Current(out BoltEntity enteredTarget) || enteredTarget.Pointer != target.Pointer) return false;
				request = PlayerAddItem.Create(connection, ReliabilityModes.ReliableOrdered);
				request.Player = target; request.ItemId = itemId; request.Amount = 1;
				request.ItemInstance = token.Cast<IProtocolToken>();
				if (!Current(out BoltEntity requestTarget) || requestTarget.Pointer != target.Pointer || !grant.IdentityCurrent()) return false;
				// The record is stored and delivered set before Send, so an exception from Send
				// counts as uncertain delivery and faults instead of allowing a retry.
				_items.Add(transaction, grant); delivered = true;
				request.Send();
				// Delivery already happened; if the player is gone now, the grant is faulted
				// rather than reported as sent.
				if (!Current(out BoltEntity sendTarget)) { Fault("Player lifetime ended during grant delivery; do not retry this grant."); detail = Detail; return false; }
				Detail = detail = "Server instance granted; exact-token delivery queued, client acceptance unknown.";
				return true;
			}
			catch (Exception exception) { detail = "Server grant failed (" + exception.GetType().Name + ").";
				if (delivered) { Fault(detail + " Delivery is uncertain; do not retry."); detail = Detail; }
				return false;
			}
			finally
			{
				// Native request storage is freed only when the request was never handed to Send;
				// a failure to free it faults the authority.
				if (request != null && !delivered) { try { request.FreeStorage(); } catch (Exception) { Fault("Unsent grant storage could not be released."); } }
				_busy = false;
			}
		}
		/// <summary>Validates and stages one canonical hotbar change. This never consumes or removes an item.</summary>
		public bool TryPrepareEquipment(ulong transaction, ulong instanceKey, in PlayerEquipmentChange change, out string detail, int heldSlot = -1)
		{
			// Enforced mode stages the change through the queued path instead of _pending.
			if (MutationEnforcement != null) return TryQueueEnforcedEquipment(transaction, instanceKey, change, heldSlot, out detail);
			detail = "A fresh server decision and idle current account are required.";
			if (!Ready(out BoltEntity target) || !Fresh(transaction) || _pending != null || !change.IsValid) return false;
			_busy = true;
			try
			{
				_items.TryGetValue(instanceKey, out ItemRecord record);
				// RaceChanged carries no item, so it must use key 0 and slot -1 and leaves record
				// null.
				if (change.Kind == PlayerEquipmentKind.RaceChanged)
				{
					if (instanceKey != 0UL || heldSlot != -1) return false;
				}
				else if (
				record == null ||
				record.Consumed || !record.IdentityCurrent() ||
				(change.Kind != PlayerEquipmentKind.RightHandLit && change.Value != record.Id)) { detail = "No live server-owned instance matches this transition."; return false; }
				IPlayerState state = target.GetState<IPlayerState>(); EquipmentState before = EquipmentState.Capture(state);
				// The transition is checked against a snapshot of current equipment, which is also
				// kept in the reservation.
				if (before == null || !ValidateTransition(record, change, heldSlot, before, out detail)) return false;
				if (!PlayerEquipment.Preflight(state, change, record?.Item, out detail)) return false;
				if (!Current(out BoltEntity enteredTarget) || enteredTarget.Pointer != target.Pointer) return false;
				_lastTransaction = transaction;
				// While _pending is set, grant, prepare and consume calls here all refuse, so only
				// one hotbar change is staged at a time.
				_pending = new(record, change, heldSlot, before);
				Detail = detail = "Server equipment transition reserved; awaiting its matching callback and native receipt.";
				return true;
			}
			catch (Exception exception) { detail = "Equipment reservation failed (" + exception.GetType().Name + ")."; return false; }
			finally { _busy = false; }
		}
		/// <summary>Debits one unequipped owned instance by exactly one.</summary>
		public bool TryConsumeItem(ulong transaction, ulong instanceKey, out string detail) =>
			TryConsumeItems(transaction, instanceKey, 1, out detail);
		/// <summary>Debits an unequipped owned instance by the requested quantity.</summary>
		public bool TryConsumeItems(ulong transaction, ulong instanceKey, int quantity,
			out string detail)
		{
			if (MutationEnforcement != null)
				return TryQueueEnforcedRemoval(transaction, instanceKey, quantity, out detail);
			detail = "Consumption needs a fresh server transaction and an unequipped owned instance.";
			// Only unequipped records may be debited, by 1..Quantity units: with Quantity 3, a
			// request of 3 is accepted and 4 is refused.
			if (!Ready(out BoltEntity target) || !Fresh(transaction) || _pending != null ||
				!_items.TryGetValue(instanceKey, out ItemRecord record) || record.Consumed ||
				quantity <= 0 || quantity > record.Quantity ||
				record.HeldSlot >= 0 || record.Clothing || record.ArmourSlot >= 0)
				return false;
			_busy = true;
			try
			{
				EquipmentState before = EquipmentState.Capture(target.GetState<IPlayerState>());
				if (before == null || !record.IdentityCurrent() || !OwnedEquipmentMatches(before) ||
					!Current(out BoltEntity enteredTarget) ||
					enteredTarget.Pointer != target.Pointer)
					return false;
				_lastTransaction = transaction;
				record.Quantity -= quantity;
				// The record stays in _items at zero; Consumed then blocks further debits,
				// equipment changes and world removals of it.
				record.Consumed = record.Quantity == 0;
				Detail = detail =
					"Server inventory debit committed; no client removal or consumption was inferred.";
				return true;
			}
			catch (Exception exception)
			{
				detail = "Server consumption could not be prepared (" + exception.GetType().Name + ").";
				return false;
			}
			finally { _busy = false; }
		}
		/// <summary>Reads an owned current item descriptor.</summary>
		public bool TryReadItem(ulong instanceKey, out PlayerInventoryItem item)
		{
			item = default;
			// Reads need the owning thread, no suspension and a current, unfaulted player; unknown
			// keys return false with a default item.
			if (Environment.CurrentManagedThreadId != _thread || _suspended || !Current(out BoltEntity _) || !_items.TryGetValue(instanceKey, out ItemRecord record)) return false;
			item = new(record.Key, record.Id, record.Consumed, record.HeldSlot, record.Clothing, record.ArmourSlot)
			{ Quantity = record.Quantity, ClothingSlots = record.ClothingSlots, ArmourPoints = record.ArmourPoints,
				HasNativeInstance = record.Item != null, FromAcceptedBaseline = record.FromAcceptedBaseline }; return true;
		}
		/// <summary>Describes the exact guarded inventory path without reporting vanilla gameplay as covered.</summary>
		public bool TryReadGuardedInventoryReadiness(out string detail)
		{
			detail = "Guarded gameplay inventory needs an active bridge, approved baseline and armed idle peer custody.";
			// Readiness needs an accepted baseline, no staged equipment, stow or equip work, no
			// pending power supply, and armed enforcement that can queue with no pending custody.
			if (!HasAcceptedBaseline || !Ready(out BoltEntity _) || _pending != null || _stow != null || _equip != null || HasPendingNativePowerSupply ||
				MutationEnforcement == null || !MutationEnforcement.CanQueue || MutationEnforcement.HasPendingCustody) return false;
			detail = "Approved-baseline guarded grant/remove and qualified stow are ready; unsupported native actions remain closed."; return true;
		}
		/// <summary>
		/// Reserves one native world transfer, either a grant into inventory or a removal of an
		/// owned record, as the next transaction; Drop is refused. It builds a detached escrow item
		/// from the world snapshot, records _grant or _removal, and queues the frame on
		/// MutationEnforcement.
		/// </summary>
		internal bool TryQueueNativeWorldVariantIntent(in PlayerWorldFrame request, out InventoryStorage transfer, out string detail)
		{
			transfer = null;
			detail = "World variant requires idle authoritative custody and an exact native donor.";
			PlayerWorldIntent intent = request.Intent;
			// A held unreleased escrow from a failed cleanup blocks every later reservation, and
			// MaxValue is refused because last + 1 would wrap to zero.
			if (!Ready(out BoltEntity target) || _worldTransfer != null || _lastTransaction == ulong.MaxValue || MutationEnforcement == null ||
				!MutationEnforcement.CanQueue || _pending != null || HasPendingNativePowerSupply || _unreleasedWorldEscrow != null ||
				intent.Action == InventoryStorage.TransferKind.Drop) return false;
			ItemRecord record = null; ItemInstance donor = null;
			if (!intent.IsGrant)
			{
				// A removal needs a live, unequipped record with a native identity path whose id
				// and quantity equal the intent's before-state.
				if (!_items.TryGetValue(intent.Key, out record) || record.Consumed || record.DefinitionOnly || record.Id != intent.ItemId ||
					record.Quantity != intent.BeforeQuantity || record.Quantity < 1 || record.HeldSlot >= 0 || record.Clothing ||
					record.ArmourSlot >= 0 || !record.IdentityCurrent()) return false;
				// Stack records without a native instance lend a fresh instance of the same id as
				// donor.
				donor = record.Item ?? new ItemInstance(record.Id);
			}
			if (!InventoryStorage.TryResolveWorldVariant(in intent, donor, out InventoryStorage.WorldItemSnapshot snapshot,
				out InWorldLayoutItemGroup layout)) return false;
			// Totals live quantities of this id: records of 2 unequipped and 3 held give owned 5
			// and unequipped 2, so a grant needs BeforeQuantity 2 and owned under the item's
			// maximum amount.
			long owned = 0L, unequipped = 0L;
			foreach (ItemRecord item in _items.Values)
			{
				if (item.Consumed || item.Id != intent.ItemId) continue;
				owned += item.Quantity;
				if (item.HeldSlot < 0 && !item.Clothing && item.ArmourSlot < 0) unequipped += item.Quantity;
			}
			if (intent.IsGrant && (intent.Key != 0UL || unequipped != intent.BeforeQuantity || unequipped >= int.MaxValue ||
				owned >= snapshot.Native.Data._maxAmount || _items.Count >= MaximumIssuedItems)) return false;
			// The transaction is derived here rather than passed in, so it is always exactly one
			// above the last.
			ulong transaction = _lastTransaction + 1UL;
			if (!Fresh(transaction) || _items.ContainsKey(transaction)) return false;
			_busy = true; ItemInstance escrow = null; bool queued = false;
			try
			{
				EquipmentState before = EquipmentState.Capture(target.GetState<IPlayerState>());
				if (before == null || !OwnedEquipmentMatches(before) || !snapshot.Current()) return false;
				// The escrow instance is detached from the world snapshot and must match it before
				// its modules are retained.
				snapshot.CreateDetached(out escrow);
				if (!snapshot.Matches(escrow)) return false;
				MutationEnforcement.RetainPausedModules(escrow);
				// Unique items get a record holding the escrow instance; other items get a record
				// of id and count 1 with no instance, which is what WorldVariantGrantMatches
				// expects.
				ItemRecord issued = intent.IsGrant
					? escrow.Data._eachInstanceIsUnique ? new ItemRecord(transaction, escrow) : new ItemRecord(transaction, intent.ItemId, 1)
					: record;
				if (intent.IsGrant ? !issued.CaptureIdentity() : !issued.IdentityCurrent()) return false;
				// Grants use the new transaction as the record key; removals name the existing
				// key.
				PlayerInventoryFrame action = new(_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId, AcceptedBaselineFingerprint,
					transaction, intent.IsGrant ? transaction : intent.Key, intent.ItemId, 1, intent.BeforeQuantity,
					intent.IsGrant ? PlayerInventoryMessage.GrantPrepare : PlayerInventoryMessage.Remove,
					intent.IsGrant ? intent.ModuleFingerprint : null, null, 0, 0f, false, 0);
				if (!Current(out BoltEntity enteredTarget) || enteredTarget.Pointer != target.Pointer || !snapshot.Current()) return false;
				// The transaction is spent before the transfer reservation, so a refused
				// reservation still consumes it.
				_lastTransaction = transaction;
				if (!InventoryStorage.TryReserveWorldVariant(_bridge, this, in action, in intent, snapshot, escrow, layout, out transfer, out detail)) return false;
				_worldTransfer = transfer;
				// A removal's placement is validated after reservation; the transfer is dropped
				// only if it never changed state and cancels cleanly, otherwise _worldTransfer
				// stays set and keeps blocking Ready.
				if (!intent.IsGrant && !transfer.TryValidateWorldVariantPlacement(out detail))
				{
					if (transfer.State == default && transfer.TryCancelWorldVariantBeforeMutation(out _))
					{
						_worldTransfer = null; transfer = null;
					}
					return false;
				}
				if (intent.IsGrant) _grant = new(action, issued, escrow, snapshot.Modules, before);
				else _removal = new(action, record, record.Item == null ? null : snapshot.Modules, before);
				MutationEnforcement.QueueMutation(in action);
				queued = true;
				Detail = detail = "Exact native world variant reserved with donor modules and one inventory transaction.";
				return true;
			}
			catch (Exception exception)
			{
				detail = "World variant reservation failed: " + exception.Message;
				// Any reserved transfer is held unconfirmed rather than released, since its native
				// state is unknown.
				transfer?.HoldUnconfirmed(detail);
				return false;
			}
			finally
			{
				try
				{
					// Escrow is released only when neither a queued frame nor a transfer took
					// ownership of it.
					if (!queued && transfer == null && escrow != null)
					{
						MutationEnforcement.RetainPausedModules(escrow);
						MutationEnforcement.ReleaseDetachedModules(escrow);
					}
				}
				catch (Exception exception)
				{
					// A failed release keeps the escrow referenced, which blocks further world
					// reservations, and faults the authority.
					_unreleasedWorldEscrow = escrow;
					Fault("Unused world escrow cleanup failed: " + exception.Message);
				}
				finally { _busy = false; }
			}
		}
		/// <summary>
		/// Checks that a queued world grant's record still matches: quantity 1, same id, live, and
		/// for unique items the very escrow instance by native pointer; non-unique grants must have
		/// no instance.
		/// </summary>
		internal bool WorldVariantGrantMatches(in PlayerInventoryFrame action, ItemInstance escrow)
		{
			if (!_items.TryGetValue(action.Key, out ItemRecord record) || record.Id != action.ItemId || record.Quantity != 1 ||
				record.Consumed || !record.IdentityCurrent()) return false;
			return escrow.Data._eachInstanceIsUnique
				? record.Item != null && record.Item.Pointer == escrow.Pointer
				: record.Item == null;
		}

		/// <summary>
		/// A transaction must be non-zero and strictly above the last; while a power supply is
		/// pending only that supply's own transaction counts as fresh.
		/// </summary>
		bool Fresh(ulong transaction) => _bridge.IsGameplayActive && transaction != 0UL && transaction > _lastTransaction &&
			!HasPendingArmourCustody && !HasPendingNativePowerProjection && (!HasPendingNativePowerSupply || transaction == _powerSupply.Transaction);
		/// <summary>
		/// Ready adds active gameplay to PreparedReady, which checks the thread, busy and
		/// suspension flags and every custody that blocks new work.
		/// </summary>
		bool Ready(out BoltEntity target) { target = null; return _bridge.IsGameplayActive && PreparedReady(out target); }
		bool PreparedReady(out BoltEntity target)
		{ target = null; return Environment.CurrentManagedThreadId == _thread && !_busy && !_suspended &&
				!HasNativeCraftReservation && !HasNativeConsumptionReservation && !HasNativeDeathTransfer && !HasPendingArmourCustody &&
				!HasPendingNativePowerProjection && _worldTransfer == null &&
				(_reservingCraftRequest || MutationEnforcement?.HasPendingNativeCraftRequest != true) &&
				MutationEnforcement?.BlocksNativeWorldMutation != true && _removal == null &&
				_grant == null && _passive == null && Current(out target); }
		/// <summary>
		/// Current requires both this object and its equipment to be live and unfaulted, a server
		/// bridge in the same world, and a readable target entity.
		/// </summary>
		bool Current(out BoltEntity target)
		{ target = null; return !IsDisposed && !IsFaulted && Equipment != null && !Equipment.IsDisposed && !Equipment.IsFaulted && _bridge.IsServer && SameWorld && _bridge.TryReadCurrentTarget(out target) && !IsDisposed; }
		/// <summary>
		/// Sets the flag read by IsFaulted, which makes Current and every check built on it fail.
		/// </summary>
		void Fault(string detail) { _faulted = true; Detail = detail; }
		/// <summary>
		/// Runs only on the owning thread and only once. It retires death, crafting, consumption
		/// and power state, holds any world transfer unconfirmed and unsubscribes handlers. The
		/// finally block clears all staged state and records even if disposing enforcement or
		/// equipment throws.
		/// </summary>
		public void Dispose()
		{
			if (Environment.CurrentManagedThreadId != _thread)
				throw new InvalidOperationException("Dispose inventory authority on its game thread.");
			if (IsDisposed) return;
			IsDisposed = true;
			RetireDeathInventory();
			RetireCrafting();
			_consumptionOwner?.Dispose();
			ClearPowerState();
			_worldTransfer?.HoldUnconfirmed("Inventory authority retired with unresolved native world custody.");
			_bridge.Retired -= Dispose; SaveLifecycle.Lifecycle -= OnSaveLifecycle;
			try { MutationEnforcement?.Dispose(); PlayerEquipment equipment = Equipment; equipment?.Dispose(); }
			finally { _pending = null; _removal = null; _grant = null; _stow = null; _equip = null; _equipNotification = null; _passive = null; _decay.Clear(); _decayInspected.Clear(); _items.Clear(); }
		}
		/// <summary>
		/// Armour custody is pending while a local reservation exists or the bound route reports
		/// pending custody.
		/// </summary>
		public bool HasPendingArmourCustody => _armour != null || _armourRoute?.HasPendingCustody == true;
		/// <summary>
		/// Pending armour custody counts as unconfirmed once it is flagged, this object is disposed
		/// or faulted, or the route reports a failure.
		/// </summary>
		public bool HasUnconfirmedArmourCustody => HasPendingArmourCustody && (_armour?.Unconfirmed == true || IsDisposed || IsFaulted || _armourRoute?.FailureReason != null);
		internal PlayerArmourAuthority.Calculation PendingArmourCalculation => _armour?.Calculation;
		internal bool MatchesArmourBridge(PlayerBridge bridge) => ReferenceEquals(bridge, _bridge);

		/// <summary>
		/// A route binds once, for this exact bridge, and only before gameplay becomes active.
		/// </summary>
		internal bool TryBindArmourRoute(PlayerArmourRoute route, PlayerBridge bridge)
		{
			if (route == null || _armourRoute != null || !ReferenceEquals(bridge, _bridge) ||
				bridge.IsGameplayActive || Environment.CurrentManagedThreadId != _thread ||
				!Current(out BoltEntity _)) return false;
			_armourRoute = route; return true;
		}
		/// <summary>
		/// Only the currently bound route can fault this authority; others are ignored.
		/// </summary>
		internal void RetainArmourRouteFailure(PlayerArmourRoute route, string detail)
		{
			if (Environment.CurrentManagedThreadId == _thread && ReferenceEquals(route, _armourRoute))
			{
				Fault("Armour route retains uncertain custody; no replay or refund. "+detail);
			}
		}
		/// <summary>
		/// Returns the current transaction as the base for an armour calculation; TryReserveArmour
		/// later requires BeforeInventoryTransaction to still equal it.
		/// </summary>
		internal bool TryReadArmourTransaction(PlayerBridge bridge, out ulong transaction)
		{
			transaction = 0UL;
			if (!MatchesArmourBridge(bridge) || !Ready(out BoltEntity _) || HasPendingArmourCustody ||
				!HasAcceptedBaseline || !ArmourOtherCustodyIdle(true) ||
				MutationEnforcement != null && !MutationEnforcement.CanQueue) return false;
			transaction = _lastTransaction; return true;
		}
		/// <summary>
		/// With includeQueuedIntents false, only server custody currently executing in enforcement
		/// blocks; with true, queued custody, held-only custody, craft presentation and
		/// world-mutation blocks are checked instead.
		/// </summary>
		bool ArmourOtherCustodyIdle(bool includeQueuedIntents)
		{
			if (_suspended || _pending != null || _stow != null || _equip != null ||
				_equipNotification.HasValue || _removal != null || _grant != null ||
				_passive != null || _worldTransfer != null || HasNativeCraftReservation ||
				HasNativeConsumptionReservation || HasNativeDeathTransfer ||
				HasPendingNativePowerSupply || HasPendingNativePowerProjection ||
				(MutationEnforcement != null && (MutationEnforcement.IsDisposed ||
				!MutationEnforcement.IsArmed || !includeQueuedIntents && MutationEnforcement.HasExecutingServerCustody ||
				includeQueuedIntents && (MutationEnforcement.HasPendingCustody || MutationEnforcement.HasPendingHeldOnlyCustody ||
				MutationEnforcement.HasPendingNativeCraftPresentation || MutationEnforcement.BlocksNativeWorldMutation)))) return false;
			return true;
		}

		internal bool TryReserveArmour(PlayerArmourAuthority.Calculation calculation, out string detail)
		{
			detail = "Armour reservation requires an exact calculation and idle canonical inventory.";
			if (Environment.CurrentManagedThreadId != _thread || _busy || calculation == null) return false;
			// Repeating the same calculation reports success without a new reservation unless
			// custody is unconfirmed; a different calculation is refused.
			if (_armour != null)
			{
				detail = "The existing armour reservation is retained; no source effects were dispatched by this call.";
				return ReferenceEquals(_armour.Calculation, calculation) && !HasUnconfirmedArmourCustody;
			}
			// Needs an accepted baseline, idle other custody, a calculation owned by this bridge,
			// a fresh transaction and an unchanged base transaction.
			if (!Ready(out BoltEntity target) || !HasAcceptedBaseline || !ArmourOtherCustodyIdle(true) ||
				MutationEnforcement != null && !MutationEnforcement.CanQueue ||
				!calculation.Owner.MatchesArmourCalculation(this, _bridge, calculation) || !Fresh(calculation.Transaction) ||
				_lastTransaction != calculation.BeforeInventoryTransaction) return false;
			_busy = true;
			try
			{
				IPlayerState state = target.GetState<IPlayerState>();
				EquipmentState before = EquipmentState.Capture(state);
				// The armour published in player state must match the calculation's before-state.
				if (before == null || !OwnedEquipmentMatches(before) ||
					!ArmourPublicationMatches(calculation.Before, before.Armour)) return false;
				ItemRecord[] records = CaptureArmourRecords(calculation.Before);
				if (records == null || !ValidateArmourChanges(calculation, records)) return false;
				ArmourReservation reservation = new(calculation, records, before, target, state,
					state.PlayerArmourIds, ArmourFingerprint(calculation));
				if (!ArmourReservationCurrent(reservation, false)) return false;
				// With _armour set and _busy cleared, Ready and CanQueueNativeMutation are probed;
				// both must now report false, showing pending armour blocks other mutations, or
				// the reservation is withdrawn.
				_armour = reservation; _busy = false;
				if (Ready(out BoltEntity _) || CanQueueNativeMutation)
				{
					_armour = null;
					detail = "Wire HasPendingArmourCustody into PreparedReady and CanQueueNativeMutation before reserving armour.";
					return false;
				}
				// The transaction advances only after that probe passes.
				_busy = true; _lastTransaction = calculation.Transaction;
				Detail = detail = "Exact armour item records reserved; source execution and its authenticated ACK are pending.";
				return true;
			}
			catch (Exception exception)
			{
				detail = "Armour reservation refused before dispatch: " + exception.Message;
				// The reservation is dropped only if the transaction was not yet advanced; after
				// that it is kept as custody.
				if (_lastTransaction == calculation.BeforeInventoryTransaction) _armour = null;
				return false;
			}
			finally { _busy = false; }
		}
		/// <summary>
		/// Marks a reservation's source as dispatched, once per reservation, and returns its
		/// fingerprint; a second call is refused.
		/// </summary>
		internal bool TryBeginArmourSource(PlayerArmourAuthority.Calculation calculation,
			out string fingerprint, out string detail)
		{
			fingerprint = null; detail = "No undispatched exact armour reservation is ready.";
			ArmourReservation reservation = _armour;
			if (Environment.CurrentManagedThreadId != _thread || _busy || reservation == null ||
				!ReferenceEquals(reservation.Calculation, calculation) || reservation.SourceDispatched ||
				HasUnconfirmedArmourCustody) return false;
			_busy = true;
			try
			{
				// Custody changes here throw so the catch marks the reservation unconfirmed and
				// faults.
				if (!ArmourReservationCurrent(reservation, true))
					throw new InvalidOperationException("Reserved armour custody changed before source dispatch.");
				reservation.SourceDispatched = true; fingerprint = reservation.Fingerprint;
				Detail = detail = "Source armour dispatch marked once; no numeric settlement is authorized before its ACK.";
				return true;
			}
			catch (Exception exception)
			{
				RetainUnconfirmedArmour(calculation, exception.Message); detail = Detail; return false;
			}
			finally { _busy = false; }
		}
		/// <summary>
		/// Accepts the source ACK only from the bound route and the bridge's current peer during
		/// gameplay.
		/// </summary>
		internal bool TryAcknowledgeArmourSource(PlayerArmourRoute route, ControlPeer authenticatedPeer,
			ulong transaction, string fingerprint, out string detail)
		{
			detail = "No exact dispatched armour command matches this authenticated source receipt.";
			if (Environment.CurrentManagedThreadId != _thread || _busy || !ReferenceEquals(route, _armourRoute) ||
				!ReferenceEquals(authenticatedPeer, _bridge.Peer) || authenticatedPeer?.IsCurrent != true ||
				!_bridge.IsGameplayActive || !Current(out BoltEntity _)) return false;
			ArmourReservation reservation = _armour;
			// With no reservation, a repeat of the last settled receipt with the same transaction
			// and fingerprint returns true without reapplying anything.
			if (reservation == null)
			{
				bool settled = _lastSettledArmour != null && transaction == _lastSettledArmour.Calculation.Transaction &&
					string.Equals(fingerprint, _lastSettledArmour.Fingerprint, StringComparison.Ordinal) &&
					_lastSettledArmour.Calculation.Owner.IsCurrentArmourOwner(this, _bridge) &&
					route?.ConfirmsSourceEffects(this, _lastSettledArmour.Calculation, fingerprint) == true;
				if (settled) detail = "Already-settled source armour receipt observed; nothing was reapplied.";
				return settled;
			}
			if (transaction != reservation.Calculation.Transaction || !reservation.SourceDispatched ||
				!string.Equals(fingerprint, reservation.Fingerprint, StringComparison.Ordinal) || HasUnconfirmedArmourCustody) return false;
			_busy = true;
			try
			{
				if (route?.ConfirmsSourceEffects(this, reservation.Calculation, fingerprint) != true ||
					!ArmourReservationCurrent(reservation, true))
					throw new InvalidOperationException("Source armour effects or reserved canonical custody are unconfirmed.");
				// The reservation stays in _armour with the ACK recorded, so armour custody
				// remains pending.
				reservation.SourceAcknowledged = true;
				Detail = detail = "Exact source armour ACK retained; canonical settlement is still pending."; return true;
			}
			catch (Exception exception) { RetainUnconfirmedArmour(reservation.Calculation, exception.Message); detail = Detail; return false; }
			finally { _busy = false; }
		}
		/// <summary>
		/// Acts only on the owning thread and for the matching reservation: it flags the
		/// reservation and faults the authority, leaving it in place.
		/// </summary>
		internal void RetainUnconfirmedArmour(PlayerArmourAuthority.Calculation calculation, string detail)
		{
			if (Environment.CurrentManagedThreadId != _thread || _armour == null || !ReferenceEquals(_armour.Calculation, calculation)) return;
			_armour.Unconfirmed = true;
			Fault("Armour custody is unconfirmed; retain the accepted hit, do not replay or refund. " + detail);
		}
	}
}
