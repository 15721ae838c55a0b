/*
 * Server-side enforcement of a player's hand equip, stow settlement and item grants, each held as
 * a single reservation that native receipts move forward in a fixed order. An equip is reserved by
 * TryQueueEnforcedHeldEquip, marked source-confirmed and published by CompleteEnforcedHeldEquip on
 * EquipApplied, and cleared by ConfirmEnforcedHeldEquip on EquipSettled, or by
 * RejectEnforcedHeldEquip on EquipRejected if nothing was attempted. A grant is reserved by
 * TryQueueEnforcedGrant, sent once by DeliverEnforcedGrant (or by PumpWorldGrant for world
 * pickups), and committed or released by CompleteEnforcedGrant. The handlers share _thread, _busy
 * and _suspended guards, and the _pending, _stow, _equip and _grant slots; an occupied slot blocks
 * new requests. The nested types hold snapshots for death, power, consumption and craft
 * transactions.
 */
using System.Runtime.CompilerServices;
using Bolt;
using UdpKit;
using Sons;
using Sons.Ai.Vail;
using Sons.Atmosphere;
using Sons.Areas;
using Sons.Environment;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items;
using Sons.Items.Core;
using Sons.Physics;
using UnityEngine;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryAuthority : IDisposable
    {
        /// <summary>
        /// Settles a stow on its StowSettled receipt. It needs a stow reservation that is
        /// source-confirmed and published, with no equipment change still pending, and an item now
        /// back in plain storage (quantity 1, no hand, clothing or armour slot). The item's current
        /// equipment and module snapshots must also still equal the ones recorded. On any mismatch
        /// it returns false and leaves _stow in place.
        /// </summary>
        internal bool ConfirmEnforcedStow(in PlayerInventoryFrame receipt)
        {
            // The `with` expression copies the reserved frame and swaps only Kind for StowSettled.
            // Every other field of the receipt must therefore equal the reservation exactly: plan,
            // generation, network id, transaction, key and module hash.
            if (Environment.CurrentManagedThreadId == _thread &&
                !_busy &&
                !_suspended &&
                Current(out var target) &&
                _stow is { SourceConfirmed: true, Published: not null } &&
                _pending is null &&
                receipt == _stow.Frame with
                {
                    Kind = PlayerInventoryMessage.StowSettled
                } &&
                _items.TryGetValue(receipt.Key, out var item) &&
                !item.Consumed &&
                item.Quantity == 1 &&
                item.HeldSlot == -1 &&
                !item.Clothing &&
                item.ArmourSlot == -1 &&
                item.IdentityCurrent() &&
                _stow.Published.Matches(
                    EquipmentState.Capture(target.GetState<IPlayerState>())) &&
                _stow.ModuleState == PlayerInventoryBaseline.CaptureModuleState(item.Item!) &&
                PlayerInventoryBaseline.JsonEqual(
                    _stow.Modules,
                    PlayerInventoryBaseline.CaptureModules(item.Item!)))
            {
                // Clearing _stow is what lets the next equip or stow request get past the
                // TryAuthorizeNative checks and TryQueueEnforcedHeldEquip.
                _stow = null;
                return true;
            }
            return false;
        }

        private bool TryQueueEnforcedHeldEquip(
            ulong transaction,
            ulong key,
            in PlayerEquipmentChange change,
            int slot,
            byte options,
            out string detail)
        {
            // Every early return below hands back this default text. ValidateTransition or
            // PlayerEquipment.Preflight overwrite it when they are the step that fails.
            detail = "Only an exact unique, effect-free stored instance and vacant native hand can be reserved.";
            // Only one reservation may exist at a time: any of _pending, _stow, _equip or an
            // unsent _equipNotification blocks it. Options must be zero and the change must be
            // HeldInitialized. The item must be a single live stored instance, not held or worn,
            // whose Id equals change.Value and whose identity is still current.
            if (!Ready(out var target) ||
                MutationEnforcement is not { CanQueue: true } ||
                !Fresh(transaction) ||
                _pending is not null ||
                _stow is not null ||
                _equip is not null ||
                _equipNotification.HasValue ||
                !HandSlot(slot) ||
                options != 0 ||
                !change.IsValid ||
                change.Kind != PlayerEquipmentKind.HeldInitialized ||
                !_items.TryGetValue(key, out var item) ||
                item.Consumed ||
                item.Item is null ||
                item.Quantity != 1 ||
                item.HeldSlot >= 0 ||
                item.Clothing ||
                item.ArmourSlot >= 0 ||
                item.Id != change.Value ||
                !item.IdentityCurrent())
            {
                return false;
            }
            // The receipt handlers in this file refuse to run while _busy is set. The finally
            // block clears it on every exit, including a return from inside the try and a thrown
            // exception.
            _busy = true;
            try
            {
                // The item type must allow a held stow, and its native equipment slot must be
                // exactly the hand slot that was requested.
                if (!PlayerInventoryEnforcement.SupportsHeldStow(item.Item.Data) ||
                    (int)item.Item.Data._equipmentSlot != slot)
                {
                    return false;
                }
                // This scan looks only at live held items. It refuses if the requested hand is
                // already taken, if a held item sits outside a hand slot, if a held item's
                // instance is missing or stale, or if either the new item or a held item needs
                // both hands. The new item's two-hand flags are tested inside the loop, so they
                // only take effect when at least one other item is held.
                foreach (var other in _items.Values)
                {
                    if (other.Consumed ||
                        other.HeldSlot < 0)
                    {
                        continue;
                    }
                    if (other.HeldSlot == slot ||
                        !HandSlot(other.HeldSlot) ||
                        other.Item is null ||
                        !other.IdentityCurrent() ||
                        item.Item.Data._requiresBothHands ||
                        item.Item.Data._firstLookRequiresBothHands ||
                        other.Item.Data._requiresBothHands)
                    {
                        return false;
                    }
                }
                var state = target.GetState<IPlayerState>();
                // The before snapshot is stored in PendingEquipment. RejectEnforcedHeldEquip later
                // requires the live equipment to still match it. A null capture ends the
                // reservation here.
                var before = EquipmentState.Capture(state);
                if (before is null ||
                    !ValidateTransition(item, in change, slot, before, out detail) ||
                    !PlayerEquipment.Preflight(
                        state,
                        in change,
                        item.Item!,
                        out detail))
                {
                    return false;
                }
                var modules = PlayerInventoryBaseline.CaptureModules(item.Item);
                // The current player entity is read again after the module capture and must have
                // the same native pointer as the one validated above. This keeps the reservation
                // from binding to an entity that was replaced during these checks.
                if (!Current(out var immediatelyBefore) ||
                    immediatelyBefore.Pointer != target.Pointer)
                {
                    return false;
                }
                // The positional arguments carry quantity 1 and then the hand slot, in the field
                // that ConfirmEnforcedHeldEquip reads back as BeforeQuantity. The last argument is
                // the options byte, which is always zero here.
                var frame = new PlayerInventoryFrame(
                    _bridge.Plan.Id,
                    _bridge.Plan.Generation,
                    _bridge.NetworkId,
                    AcceptedBaselineFingerprint,
                    transaction,
                    key,
                    item.Id,
                    1,
                    slot,
                    PlayerInventoryMessage.EquipHeld,
                    PlayerInventoryWire.HashModules(modules),
                    null,
                    0,
                    0,
                    false,
                    options);
                // The pending change, the equip reservation with its module snapshot and module
                // state, the notification and _lastTransaction are all assigned before the frame
                // is queued. A receipt for this frame can therefore find its reservation.
                _pending = new PendingEquipment(item, change, slot, before);
                _equip = new PendingHeldEquip(
                    frame,
                    modules,
                    PlayerInventoryBaseline.CaptureModuleState(item.Item));
                _equipNotification = change;
                _lastTransaction = transaction;
                // If QueueMutation throws, the reservation fields assigned just above stay set,
                // and the catch below only reports the message.
                MutationEnforcement.QueueMutation(in frame);
                Detail = detail = "Exact native equip reserved; coroutine completion and full custody readback are pending.";
                return true;
            }
            catch (Exception ex)
            {
                detail = "Native equip reservation failed: " + ex.Message;
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Handles the EquipApplied receipt. It checks that the item's modules and module state are
        /// unchanged since reservation, then publishes the equipment command and snapshots the
        /// result into _equip.Published.
        /// </summary>
        internal bool CompleteEnforcedHeldEquip(
            in PlayerInventoryFrame receipt,
            out string detail)
        {
            detail = "No exact native equip reservation matches this completion receipt.";
            if (Environment.CurrentManagedThreadId != _thread ||
                _busy ||
                _suspended ||
                !Current(out var target) ||
                _equip is not { SourceConfirmed: false } ||
                _pending is null ||
                receipt != _equip.Frame with
                {
                    Kind = PlayerInventoryMessage.EquipApplied
                })
            {
                return false;
            }
            try
            {
                if (_pending.Item is null ||
                    !_pending.Item.IdentityCurrent() ||
                    _equip.ModuleState != PlayerInventoryBaseline.CaptureModuleState(_pending.Item.Item!) ||
                    !PlayerInventoryBaseline.JsonEqual(
                        _equip.Modules,
                        PlayerInventoryBaseline.CaptureModules(_pending.Item.Item!)))
                {
                    return false;
                }
                // SourceConfirmed is set before publishing. From here on RejectEnforcedHeldEquip
                // and a repeat of this method both refuse this reservation, even if publication
                // below fails.
                _equip.SourceConfirmed = true;
                if (Equipment.PublishInventoryCommand(
                    in _pending.Change,
                    out detail) != PlayerEquipmentReceipt.Applied ||
                    !Current(out var currentTarget))
                {
                    return false;
                }
                // ConfirmEnforcedHeldEquip later requires live equipment to match this snapshot.
                // If the capture is null, Published stays null and confirmation cannot succeed.
                _equip.Published = EquipmentState.Capture(currentTarget.GetState<IPlayerState>());
                if (_equip.Published is null)
                {
                    return false;
                }
                Detail = detail = "Native equip custody confirmed and server equipment publication applied; source readback is pending.";
                return true;
            }
            catch (Exception ex)
            {
                detail = "Native equip publication is unconfirmed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Settles an equip on its EquipSettled receipt. The item's HeldSlot must equal the hand
        /// slot carried in the frame's BeforeQuantity field. The published equipment snapshot,
        /// module state and modules JSON must all still match. It also requires _pending to be
        /// null; nothing in this file clears _pending on the success path.
        /// </summary>
        internal bool ConfirmEnforcedHeldEquip(in PlayerInventoryFrame receipt)
        {
            if (Environment.CurrentManagedThreadId == _thread &&
                !_busy &&
                !_suspended &&
                Current(out var target) &&
                _equip is { SourceConfirmed: true, Published: not null } &&
                _pending is null &&
                receipt == _equip.Frame with
                {
                    Kind = PlayerInventoryMessage.EquipSettled
                } &&
                _items.TryGetValue(receipt.Key, out var item) &&
                !item.Consumed &&
                item.Quantity == 1 &&
                item.HeldSlot == receipt.BeforeQuantity &&
                !item.Clothing &&
                item.ArmourSlot < 0 &&
                item.IdentityCurrent() &&
                _equip.Published.Matches(
                    EquipmentState.Capture(target.GetState<IPlayerState>())) &&
                _equip.ModuleState == PlayerInventoryBaseline.CaptureModuleState(item.Item!) &&
                PlayerInventoryBaseline.JsonEqual(
                    _equip.Modules,
                    PlayerInventoryBaseline.CaptureModules(item.Item!)))
            {
                _equip = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Undoes a reservation only when nothing has been written yet. The source must be
        /// unconfirmed and the pending change not attempted, live equipment must still equal the
        /// before snapshot, and the item's modules must be unchanged. It then clears all three
        /// reservation fields, so new requests are accepted again.
        /// </summary>
        internal bool RejectEnforcedHeldEquip(
            in PlayerInventoryFrame receipt,
            out string detail)
        {
            detail = "No wholly unwritten equip reservation matches this rejection.";
            if (Environment.CurrentManagedThreadId != _thread ||
                _busy ||
                _suspended ||
                !Current(out var target) ||
                _equip is not { SourceConfirmed: false } ||
                _pending is not { Attempted: false } ||
                receipt != _equip.Frame with
                {
                    Kind = PlayerInventoryMessage.EquipRejected
                } ||
                !_pending.Before.Matches(EquipmentState.Capture(target.GetState<IPlayerState>())) ||
                !_pending.Item.IdentityCurrent() ||
                _equip.ModuleState != PlayerInventoryBaseline.CaptureModuleState(_pending.Item.Item!) ||
                !PlayerInventoryBaseline.JsonEqual(
                    _equip.Modules,
                    PlayerInventoryBaseline.CaptureModules(_pending.Item.Item!)))
            {
                return false;
            }
            _pending = null;
            _equip = null;
            _equipNotification = null;
            Detail = detail = "Native equip declined before any mutation; server custody is unchanged.";
            return true;
        }

        /// <summary>
        /// Passes the native instance of every record in _items to the endpoint. Consumed records
        /// and records whose Item is null are included, because no filter is applied.
        /// </summary>
        internal void RetainLedgerModules(PlayerInventoryEnforcement endpoint)
        {
            foreach (var item in _items.Values)
            {
                endpoint.RetainPausedModules(item.Item);
            }
        }

        internal bool TryAuthorizeNativeIntake(
            in PlayerConsumptionFrame request,
            out PlayerConsumptionFrame prepared,
            out string detail)
        {
            return TryAuthorizeNativeDefinedIntake(in request, out prepared, out detail);
        }

        /// <summary>
        /// settled stays false while another transaction, or an unqueueable enforcer, blocks the
        /// request. It becomes true once the request itself is being judged, so a later false then
        /// means the request was refused on its own merits.
        /// </summary>
        internal bool TryAuthorizeNativeEquip(
            in PlayerInventoryFrame request,
            out bool settled,
            out string detail)
        {
            settled = false;
            detail = "The current inventory transaction must settle before equip authorization.";
            if (!Ready(out var target) ||
                _pending is not null ||
                _stow is not null ||
                _equip is not null ||
                MutationEnforcement is not { CanQueue: true })
            {
                return false;
            }
            settled = true;
            detail = "Equip intent does not match exact server-owned stored custody.";
            // The hand slot arrives in BeforeQuantity. EquipmentOptions may only use its two low
            // bits, so values 0 to 3 pass. The MaxValue check keeps _lastTransaction + 1 from
            // wrapping to zero.
            if (!HandSlot(request.BeforeQuantity) ||
                request.Quantity != 1 ||
                request.EquipmentOptions > 3 ||
                !_items.TryGetValue(request.Key, out var item) ||
                item.Consumed ||
                item.Item is null ||
                item.Id != request.ItemId ||
                item.Quantity != 1 ||
                item.HeldSlot >= 0 ||
                item.Clothing ||
                item.ArmourSlot >= 0 ||
                _lastTransaction == ulong.MaxValue)
            {
                return false;
            }
            try
            {
                // The request's module fingerprint must equal a fresh hash of the stored
                // instance's modules. An instance whose modules changed after the client built the
                // request is refused.
                if (!item.IdentityCurrent() ||
                    PlayerInventoryWire.HashModules(
                        PlayerInventoryBaseline.CaptureModules(item.Item)) !=
                    request.ModuleFingerprint)
                {
                    return false;
                }
                // Options bit 1 and bit 2 become the two flags. For example, options 3 sets both
                // to true, and options 2 sets only the second.
                return TryEquipHeldItem(
                    _lastTransaction + 1UL,
                    item.Key,
                    request.BeforeQuantity,
                    out detail,
                    (request.EquipmentOptions & 1) != 0,
                    (request.EquipmentOptions & 2) != 0);
            }
            catch (Exception ex)
            {
                detail = "Server equip authorization rejected: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Works like TryAuthorizeNativeEquip, but the item must currently sit in the requested
        /// hand: its HeldSlot must equal BeforeQuantity. The blocking check covers _pending and
        /// _stow but not _equip.
        /// </summary>
        internal bool TryAuthorizeNativeStow(
            in PlayerInventoryFrame request,
            out bool settled,
            out string detail)
        {
            settled = false;
            detail = "Existing server inventory transaction must settle before stow authorization.";
            if (!Ready(out var target) ||
                _pending is not null ||
                _stow is not null ||
                MutationEnforcement is not { CanQueue: true })
            {
                return false;
            }
            settled = true;
            detail = "The requested stow does not match an exact server-owned hand instance.";
            if (!HandSlot(request.BeforeQuantity) ||
                request.Quantity != 1 ||
                !_items.TryGetValue(request.Key, out var item) ||
                item.Consumed ||
                item.Item is null ||
                item.Id != request.ItemId ||
                item.Quantity != 1 ||
                item.HeldSlot != request.BeforeQuantity ||
                _lastTransaction == ulong.MaxValue)
            {
                return false;
            }
            try
            {
                if (!item.IdentityCurrent() ||
                    PlayerInventoryWire.HashModules(
                        PlayerInventoryBaseline.CaptureModules(item.Item)) !=
                    request.ModuleFingerprint)
                {
                    return false;
                }
                return TryStowHeldItem(
                    _lastTransaction + 1UL,
                    item.Key,
                    out detail);
            }
            catch (Exception ex)
            {
                detail = "Server stow authorization rejected: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Compares the frame with the grant frame using the incoming frame's own Kind, so any
        /// receipt kind matches. It returns the reserved module state only if the native instance's
        /// current state still equals it. The result is true only when that state is non-null.
        /// </summary>
        internal bool TryReadEnforcedGrantModuleState(
            in PlayerInventoryFrame frame,
            out PlayerInventoryModuleState? state)
        {
            state = null;
            if (_grant is null ||
                frame != _grant.Frame with
                {
                    Kind = frame.Kind
                } ||
                _grant.ModuleState != PlayerInventoryBaseline.CaptureModuleState(_grant.Native))
            {
                return false;
            }
            state = _grant.ModuleState;
            return state != null;
        }

        /// <summary>
        /// Reserves one unit of item id for delivery. The transaction number also becomes the item
        /// key, so a transaction already present as a key in _items is refused. Ids must fall
        /// within 1 to ServerInventory.MaxItemId, and the ledger must hold fewer than
        /// MaximumIssuedItems records.
        /// </summary>
        private bool TryQueueEnforcedGrant(
            ulong transaction,
            int id,
            out string detail)
        {
            detail = "Grant requires a fresh trusted server decision, an armed source, and bounded native storage capacity.";
            if (!Ready(out var target) ||
                MutationEnforcement is not { CanQueue: true } ||
                !Fresh(transaction) ||
                _pending is not null ||
                _grant is not null ||
                _items.ContainsKey(transaction) ||
                _items.Count >= MaximumIssuedItems ||
                id <= 0 ||
                id > ServerInventory.MaxItemId)
            {
                return false;
            }

            _busy = true;
            try
            {
                var data = ItemDatabaseManager.ItemById(id);
                // Besides null and WasCollected, `!data` applies Unity's destroyed-object test.
                // The definition's Id must equal id, the item must be storable, and its max amount
                // must be at least 1.
                if (data == null ||
                    data.WasCollected ||
                    !data ||
                    data.Id != id ||
                    data._canNotBeStored ||
                    data._maxAmount < 1)
                {
                    return false;
                }

                // total counts every live unit of this id, including held and worn ones; direct
                // counts only stored units. Example: with _maxAmount 5, a stored record of 3 and a
                // held record of 2 give total 5, which is refused. direct becomes the frame's
                // before-quantity, and the int.MaxValue test keeps its later int cast in range.
                long total = 0;
                long direct = 0;
                foreach (var item in _items.Values)
                {
                    if (item.Consumed || item.Id != id)
                    {
                        continue;
                    }
                    total += item.Quantity;
                    if (item.HeldSlot < 0 &&
                        !item.Clothing &&
                        item.ArmourSlot < 0)
                    {
                        direct += item.Quantity;
                    }
                }
                if (total >= data._maxAmount || direct >= int.MaxValue)
                {
                    return false;
                }

                // This snapshot must match the equipment the ledger owns. It is kept in
                // PendingGrant, and GrantCurrent compares it against live state before every later
                // step.
                var equipment = EquipmentState.Capture(target.GetState<IPlayerState>());
                if (equipment is null || !OwnedEquipmentMatches(equipment))
                {
                    return false;
                }
                var native = new ItemInstance(id);
                PlayerInventoryEnforcement.InitializeGrantModules(native);
                var modules = PlayerInventoryBaseline.CaptureModules(native);
                var hash = PlayerInventoryWire.HashModules(modules);
                // A non-unique item is recorded only as an id and a count. A fresh instance of it
                // that already carries modules could not be represented by that record, so it is
                // refused.
                if (!data._eachInstanceIsUnique && native._modules.Count != 0)
                {
                    return false;
                }
                var record = data._eachInstanceIsUnique ?
                    new ItemRecord(transaction, native) :
                    new ItemRecord(transaction, id, 1);
                // CaptureIdentity must succeed, and the player entity is re-read and its pointer
                // compared, before anything is retained or queued.
                if (!record.CaptureIdentity() ||
                    !Current(out var immediatelyBefore) ||
                    immediatelyBefore.Pointer != target.Pointer)
                {
                    return false;
                }

                // The modules are retained before the frame is queued. The rejection path of
                // CompleteEnforcedGrant releases them through ReleaseDetachedModules.
                MutationEnforcement.RetainPausedModules(native);
                // Transaction is passed twice, once as transaction and once as item key, then the
                // id, quantity 1 and the stored count before the grant.
                var frame = new PlayerInventoryFrame(
                    _bridge.Plan.Id,
                    _bridge.Plan.Generation,
                    _bridge.NetworkId,
                    AcceptedBaselineFingerprint,
                    transaction,
                    transaction,
                    id,
                    1,
                    (int)direct,
                    PlayerInventoryMessage.GrantPrepare,
                    hash,
                    null);
                _grant = new PendingGrant(
                    frame,
                    record,
                    native,
                    modules,
                    equipment);
                _lastTransaction = transaction;
                MutationEnforcement.QueueMutation(in frame);
                Detail = detail = "Server grant reserved; waiting for source capacity before one exact native-token delivery.";
                return true;
            }
            catch (Exception e)
            {
                detail = "Grant reservation failed: " + e.Message;
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Sends the reserved grant at most once, guarded by SendAttempted. A world-pickup grant
        /// goes through _worldTransfer. Otherwise a PlayerAddItem event carrying the instance's
        /// Bolt token is sent over the peer's connection.
        /// </summary>
        internal bool DeliverEnforcedGrant(out string detail)
        {
            detail = "No current prepared server grant is available for delivery.";
            if (Environment.CurrentManagedThreadId != _thread ||
                _busy ||
                _suspended ||
                _grant is not { SendAttempted: false } ||
                !Current(out var target))
            {
                return false;
            }

            _busy = true;
            PlayerAddItem? message = null;
            var queued = false;
            try
            {
                var pending = _grant;
                if (!GrantCurrent(pending, target))
                {
                    return false;
                }
                if (_worldTransfer is not null)
                {
                    // If the world source cannot be taken yet, true is returned only while the
                    // transfer is in SourceRetiring, so PumpWorldGrant can continue it. Any other
                    // state returns false.
                    if (!_worldTransfer.TryTakeWorldSource(
                        pending.Frame with { Kind = PlayerInventoryMessage.GrantReady },
                        out detail))
                    {
                        return _worldTransfer.State == InventoryStorage.TransferState.SourceRetiring;
                    }
                    var ok = _worldTransfer.TrySendWorldGrant(out detail);
                    // SendAttempted is copied from the transfer whether or not the send succeeded.
                    pending.SendAttempted = _worldTransfer.GrantSendAttempted;
                    return ok;
                }
                var connection = ControlTransport.Resolve(_bridge.Peer);
                if (connection is null)
                {
                    return false;
                }
                var native = pending.Native.GetBoltDataToken();
                // The Bolt token must wrap a live instance with the reserved item id and the same
                // modules JSON as at reservation.
                if (native is null ||
                    native.WasCollected ||
                    native.ItemInstance is null ||
                    native.ItemInstance.WasCollected ||
                    native.ItemInstance._itemID != pending.Frame.ItemId ||
                    !PlayerInventoryBaseline.JsonEqual(
                        pending.Modules,
                        PlayerInventoryBaseline.CaptureModules(native.ItemInstance)))
                {
                    return false;
                }
                message = PlayerAddItem.Create(connection, ReliabilityModes.ReliableOrdered);
                message.Player = target;
                message.ItemId = pending.Frame.ItemId;
                message.Amount = 1;
                message.ItemInstance = native.Cast<IProtocolToken>();
                // The entity and grant are checked once more just before sending. A false return
                // here leaves queued false, so the finally block frees the unsent message.
                if (!Current(out var immediatelyBefore) ||
                    immediatelyBefore.Pointer != target.Pointer ||
                    !GrantCurrent(pending, target))
                {
                    return false;
                }
                // SendAttempted and queued are set before Send. If Send throws, the grant still
                // counts as attempted and the finally block does not free the message.
                pending.SendAttempted = true;
                queued = true;
                message.Send();
                // After sending, a player entity that is no longer current makes this return
                // false, while SendAttempted stays true.
                if (!Current(out var postSend))
                {
                    return false;
                }
                detail = "Exact native grant queued once; only its matching source receipt can commit custody.";
                return true;
            }
            catch (Exception e)
            {
                detail = "Native grant delivery is uncertain: " + e.Message;
                return false;
            }
            finally
            {
                // Storage is freed only for a message that was created but never handed to Send. A
                // failure to free it is reported through Fault.
                if (message is not null &&
                    !queued)
                {
                    try
                    {
                        message.FreeStorage();
                    }
                    catch (Exception)
                    {
                        Fault("Unsent native grant storage could not be released.");
                    }
                }
                _busy = false;
            }
        }

        internal bool PumpWorldGrant(out string detail)
        {
            detail = Detail;
            // A null transfer also makes this comparison true. In every state other than
            // SourceRetiring there is nothing to pump, so the method returns true with the last
            // Detail.
            if (_worldTransfer?.State != InventoryStorage.TransferState.SourceRetiring)
            {
                return true;
            }
            if (Environment.CurrentManagedThreadId != _thread ||
                _busy ||
                _suspended ||
                _grant is not { SendAttempted: false } ||
                !Current(out var target))
            {
                return false;
            }
            _busy = true;
            try
            {
                if (!GrantCurrent(_grant, target))
                {
                    return false;
                }
                // The pickup must be seen as retired before the grant is sent. While retirement is
                // still in progress the method returns true, so the caller keeps pumping.
                if (!_worldTransfer.TryObservePickupRetirement(out detail))
                {
                    return _worldTransfer.State == InventoryStorage.TransferState.SourceRetiring;
                }
                var ok = _worldTransfer.TrySendWorldGrant(out detail);
                _grant.SendAttempted = _worldTransfer.GrantSendAttempted;
                return ok;
            }
            catch (Exception e)
            {
                detail = "Pickup retirement/delivery is uncertain: " + e.Message;
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Accepts only GrantApplied or GrantRejected receipts whose other fields match the
        /// reservation. Both successful outcomes clear _grant and _worldTransfer.
        /// </summary>
        internal bool CompleteEnforcedGrant(in PlayerInventoryFrame receipt, out string detail)
        {
            detail = "No exact pending server grant matches this receipt.";
            if (Environment.CurrentManagedThreadId != _thread ||
                _busy ||
                _suspended ||
                _grant is null ||
                !Current(out var target) ||
                receipt != _grant.Frame with { Kind = receipt.Kind } ||
                receipt.Kind is not (PlayerInventoryMessage.GrantApplied
                    or PlayerInventoryMessage.GrantRejected))
            {
                return false;
            }

            _busy = true;
            try
            {
                var pending = _grant;
                // The record key must not already be in _items. A receipt for a key that has
                // already been committed is refused.
                if (!GrantCurrent(pending, target) || _items.ContainsKey(pending.Record.Key))
                {
                    return false;
                }
                if (receipt.Kind == PlayerInventoryMessage.GrantApplied)
                {
                    // GrantApplied is honoured only after a send was attempted. The record is
                    // added to _items before any world transfer is completed.
                    if (!pending.SendAttempted)
                    {
                        return false;
                    }
                    _items.Add(pending.Record.Key, pending.Record);
                    if (_worldTransfer is not null &&
                        !_worldTransfer.TryCompleteWorldGrant(receipt, out detail))
                    {
                        return false;
                    }
                    Detail = detail = "Exact native grant acknowledged; server instance key committed to custody.";
                }
                else
                {
                    // For a world grant, rejection counts as clean only if nothing was sent and
                    // the transfer can still be cancelled before any mutation. Otherwise the
                    // transfer is held unconfirmed and the grant is kept.
                    if (_worldTransfer is not null &&
                        (pending.SendAttempted || !_worldTransfer.TryCancelBeforeMutation(out detail)))
                    {
                        _worldTransfer.HoldUnconfirmed("Native storage grant was rejected after source mutation may have occurred.");
                        detail = _worldTransfer.Detail;
                        return false;
                    }
                    // Only on a clean rejection are the modules retained at reservation released.
                    MutationEnforcement.ReleaseDetachedModules(pending.Native);
                    Detail = detail = "Grant refused before native addition; transaction consumed, no item credited or delivery retried.";
                }
                _grant = null;
                _worldTransfer = null;
                return true;
            }
            catch (Exception e)
            {
                detail = "Grant receipt could not be reconciled: " + e.Message;
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// A grant is current only if its record identity holds, its native instance is alive with
        /// the same item id, and its modules JSON and module state are unchanged. The player's live
        /// equipment must also still match the snapshot taken at reservation.
        /// </summary>
        private bool GrantCurrent(PendingGrant pending, BoltEntity target)
        {
            return pending.Record.IdentityCurrent() &&
                   pending.Native is not null &&
                   !pending.Native.WasCollected &&
                   pending.Native._itemID == pending.Frame.ItemId &&
                   PlayerInventoryBaseline.JsonEqual(
                       pending.Modules,
                       PlayerInventoryBaseline.CaptureModules(pending.Native)) &&
                   pending.ModuleState ==
                   PlayerInventoryBaseline.CaptureModuleState(pending.Native) &&
                   pending.Equipment.Matches(
                       EquipmentState.Capture(target.GetState<IPlayerState>()));
        }

        /// <summary>
        /// A positional record. Its generated equality compares Counters by array reference, not
        /// element by element.
        /// </summary>
        private sealed record NativeCraftEffects(
            CraftCounter[] Counters,
            string NewRecipeKey,
            bool RecipeWasNew);

        /// <summary>
        /// A snapshot of a ledger record taken at construction. Key, id and quantity are copied as
        /// values, and Remaining starts at the full quantity. Modules is null for records that have
        /// no native instance.
        /// </summary>
        private sealed class NativeDeathItem
        {
            internal readonly ItemRecord Original;
            internal readonly ulong OriginalKey;
            internal readonly int Id;
            internal readonly int Quantity;
            internal int Remaining;
            internal readonly ItemInstance? Native;
            internal readonly string? Modules;

            public NativeDeathItem(ItemRecord record)
            {
                Original = record;
                OriginalKey = record.Key;
                Id = record.Id;
                Quantity = record.Quantity;
                Remaining = record.Quantity;
                Native = record.Item;
                Modules = record.Item is null ?
                    null :
                    PlayerInventoryBaseline.CaptureModules(record.Item);
            }

            internal bool Current()
            {
                // Current requires the original record's identity to hold. For an instance-backed
                // item it also requires the modules JSON to equal the snapshot; a plain record
                // needs only the identity check.
                return Original.IdentityCurrent() &&
                       (Native is null ||
                        PlayerInventoryBaseline.JsonEqual(
                            Modules,
                            PlayerInventoryBaseline.CaptureModules(Native)));
            }
        }

        private sealed class NativeDeathTransfer
        {
            internal readonly ulong Transaction;
            internal readonly ulong Life;
            internal readonly ulong Last;
            internal readonly InventoryDeathBag Bag;
            internal readonly NativeDeathItem[] Items;
            internal readonly bool Restoring;
            internal readonly EquipmentState Equipment;
            /// <summary>
            /// State, Completed and the flags start at their defaults (first enum value, zero,
            /// false), Restored and PlainGrant start null, and Command starts as a default frame.
            /// Only the readonly fields are set by the constructor.
            /// </summary>
            internal InventoryDeathState State;
            internal int Completed;
            internal bool Awaiting;
            internal bool BagTaken;
            internal bool BagDebitAttempted;
            internal ItemRecord? Restored;
            internal ItemInstance? PlainGrant;
            internal PlayerInventoryFrame Command;

            public NativeDeathTransfer(
                ulong transaction,
                ulong life,
                InventoryDeathBag bag,
                NativeDeathItem[] items,
                bool restoring,
                EquipmentState equipment,
                ulong last)
            {
                Transaction = transaction;
                Life = life;
                Last = last;
                Bag = bag;
                Items = items;
                Restoring = restoring;
                Equipment = equipment;
            }
        }

        private sealed class PendingPowerProjection(
            PowerFrame frame,
            FlashlightPower power,
            EquipmentState equipment,
            PlayerInventoryModuleState moduleState)
        {
            internal readonly PowerFrame Frame = frame;
            internal readonly FlashlightPower Power = power;
            internal readonly EquipmentState Equipment = equipment;
            internal readonly PlayerInventoryModuleState ModuleState = moduleState;
        }

        /// <summary>
        /// Committed starts false and Projection starts as a default frame until they are assigned.
        /// </summary>
        private sealed class PendingPlainConsumption(
            PlayerConsumptionFrame frame,
            ConsumptionDebit debit,
            ItemRecord item,
            EquipmentState equipment)
        {
            internal readonly PlayerConsumptionFrame Frame = frame;
            internal readonly ConsumptionDebit Debit = debit;
            internal readonly ItemRecord Item = item;
            internal readonly EquipmentState Equipment = equipment;
            internal bool Committed;
            internal PlayerConsumptionFrame Projection;
        }

        private sealed class NativeCraftInput
        {
            internal readonly ItemRecord Record;
            internal readonly int Quantity;
            internal readonly int BeforeQuantity;
            internal readonly string Modules;

            /// <summary>
            /// BeforeQuantity is read from the record at construction. It keeps the quantity held
            /// before the craft even if the record changes later.
            /// </summary>
            public NativeCraftInput(ItemRecord record, int quantity, string modules)
            {
                Record = record;
                Quantity = quantity;
                BeforeQuantity = record.Quantity;
                Modules = modules;
            }
        }

        /// <summary>
        /// Record, Modules and ModuleHash stay null until they are filled in after the output
        /// instance exists.
        /// </summary>
        private sealed class NativeCraftOutput
        {
            internal readonly ItemInstance Native;
            internal ItemRecord? Record;
            internal string? Modules;
            internal string? ModuleHash;

            public NativeCraftOutput(ItemInstance native)
            {
                Native = native;
            }
        }

        private sealed partial class NativeCraftReservation
        {
            internal readonly ulong Transaction;
            internal readonly ulong LastTransaction;
            internal readonly InventoryCraftRecipe Recipe;
            internal readonly NativeCraftInput[] Inputs;
            internal readonly EquipmentState Equipment;
            internal readonly List<NativeCraftOutput> Outputs;
            /// <summary>
            /// A new reservation always starts at Reserved.
            /// </summary>
            internal CraftState State = CraftState.Reserved;
            /// <summary>
            /// Removed and Delivered count progress from zero, and Effects stays null until it is
            /// set.
            /// </summary>
            internal int Removed;
            internal int Delivered;
            internal bool Awaiting;
            internal NativeCraftEffects? Effects;
            internal bool EffectsAttempted;
            internal bool EffectsApplied;
            internal PlayerInventoryFrame Command;
        }
    }
}
