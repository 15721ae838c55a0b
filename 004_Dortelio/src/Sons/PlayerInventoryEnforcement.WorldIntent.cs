/*
 * Runs a two-endpoint handshake for world item actions (pickup, drop, storage deposit or
 * withdrawal), and also carries consumption frames in hashed fragments and starts consumption
 * presentation. The source side captures an intent before any native mutation and records it as a
 * Request frame. The server side (where _authority is set) accepts that request, routes it through
 * _worldRouter to reserve a transfer, and answers Reserved, then Applied or Rejected once the
 * transfer ends. The source answers Settled after checking its own receipts and quantities, and
 * the server answers Closed. PumpNativeWorldIntent drives routing, timeouts and resends on each
 * call, ReceiveNativeWorldIntent dispatches incoming frames by role, and any disagreement goes to
 * FailWorldIntent, which holds custody unconfirmed and faults the enforcement.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Sons.Inventory;
using Sons.Save;
using UnityEngine;
using VInventory = global::Sons.Inventory.Inventory;

namespace Dortelio.Sons
{
    public sealed partial class PlayerInventoryEnforcement : IDisposable
    {
        /// <summary>
        /// Advances whichever side of the world handshake this endpoint holds. It returns at once
        /// off the owning thread, while a receive is running (_busy), after retirement, or when
        /// nothing is pending; a disposed or faulted endpoint retires the intent instead of
        /// progressing it.
        /// </summary>
        internal void PumpNativeWorldIntent()
        {
            if (!OnThread || _busy || _worldRetired || !HasPendingNativeWorldIntent) return;
            if (IsDisposed || IsFaulted)
            {
                RetireNativeWorldIntent();
                return;
            }

            try
            {
                // Losing the armed, active, current actor mid-handshake is a failure, not a
                // rejection, because a reservation may already exist.
                if (!IsArmed || _bridge?.IsGameplayActive != true || !Current())
                {
                    FailWorldIntent("World intent lost its exact active actor lifetime.");
                    return;
                }
                // Server role with a request accepted but not yet routed: the reply still has the
                // Request kind that ReceiveWorldServer left it with.
                if (_authority != null && _worldServerReply.Kind == PlayerWorldMessage.Request)
                {
                    // Routing waits while armour custody is pending. This return also skips the
                    // timeout check below, so that wait is not counted against TimeoutTicks.
                    if (_authority.HasPendingArmourCustody)
                        return;
                    if (_worldRouter == null)
                    {
                        RejectWorldIntent("No approved server reach/clearance route is bound.");
                    }
                    else
                    {
                        // _worldReserving is raised only for the RouteWorldIntent call, and the
                        // finally clears it even if routing throws.
                        _worldReserving = true;
                        bool accepted;
                        try
                        {
                            accepted = _worldRouter.RouteWorldIntent(
                                _bridge.Peer, _worldServerRequest, out _worldIntentTransfer, out string detail);
                            // A clean decline has no fault and no transfer object, so it becomes a
                            // Rejected reply that is sent below because _worldSent is reset.
                            if (!accepted && !_authority.IsFaulted && _worldIntentTransfer == null)
                                RejectWorldIntent(detail);
                        }
                        finally { _worldReserving = false; }
                        // A decline that still left a transfer or faulted the authority has an
                        // unknown outcome. It fails instead of rejecting, so the source never sees
                        // a Rejected it could act on a second time.
                        if (!accepted && (_authority.IsFaulted || _worldIntentTransfer != null))
                        {
                            FailWorldIntent("World reservation is uncertain; no second source action is allowed.");
                            return;
                        }
                        if (accepted)
                        {
                            // The Reserved reply carries the transfer's transaction. Resetting the
                            // clock and _worldSent makes the retry step below send it in this same
                            // call.
                            _worldServerReply = _worldServerRequest with
                            {
                                Kind = PlayerWorldMessage.Reserved,
                                Transaction = _worldIntentTransfer.Action.Transaction
                            };
                            _worldStarted = Stopwatch.GetTimestamp();
                            _worldSent = 0;
                        }
                    }
                }
                if (_authority != null &&
                    _worldServerReply.Kind == PlayerWorldMessage.Reserved)
                {
                    // Once reserved, the server polls the transfer each pump; Pending-like states
                    // fall through to the timeout and resend logic.
                    InventoryStorage.TransferState state = _worldIntentTransfer.State;
                    if (state == InventoryStorage.TransferState.Unconfirmed)
                    {
                        FailWorldIntent(_worldIntentTransfer.Detail);
                        return;
                    }
                    if (state == InventoryStorage.TransferState.Committed ||
                        state == InventoryStorage.TransferState.Cancelled)
                    {
                        bool committed = state == InventoryStorage.TransferState.Committed;
                        // A terminal transfer is reported only if no inventory operation is
                        // pending, the last completed transaction is the reserved one, and the
                        // last receipt describes exactly this one-unit action.
                        if (_hasPending ||
                            LastCompletedTransaction != _worldServerReply.Transaction ||
                            !WorldMutationReceiptMatches(in _worldServerReply, committed))
                        {
                            FailWorldIntent("World terminal state has no matching inventory receipt.");
                            return;
                        }
                        // Applied carries the transfer's world network id as ResultWorld, while
                        // Rejected carries 0. The fresh clock and zero _worldSent send it at once.
                        _worldServerReply = _worldServerReply with
                        {
                            Kind = committed
                                ? PlayerWorldMessage.Applied
                                : PlayerWorldMessage.Rejected,
                            ResultWorld = committed ? _worldIntentTransfer.WorldNetworkId : 0
                        };
                        _worldStarted = Stopwatch.GetTimestamp();
                        _worldSent = 0;
                    }
                }
                // Source role: a terminal server reply is held until local custody confirms it,
                // and TrySettleWorldSource may return without acting and be retried next pump.
                if (_authority == null &&
                    (_worldSourceReply.Kind == PlayerWorldMessage.Applied ||
                     _worldSourceReply.Kind == PlayerWorldMessage.Rejected))
                {
                    TrySettleWorldSource();
                }
                // The steps above can fail the intent or finish it, so the watchdog runs only if
                // something is still pending.
                if (!HasPendingNativeWorldIntent) return;

                long now = Stopwatch.GetTimestamp();
                // Any newly completed inventory transaction counts as progress and restarts the
                // timeout, so TimeoutTicks measures time without progress rather than total
                // handshake time.
                ulong progress = LastCompletedTransaction;
                if (progress != _worldProgress)
                {
                    _worldProgress = progress;
                    _worldStarted = now;
                }
                if (now - _worldStarted >= TimeoutTicks)
                {
                    FailWorldIntent(
                        "World intent acknowledgement timed out; custody is held without replay or refund.");
                    return;
                }
                // A zero _worldSent means a new state to announce, which is sent now; otherwise
                // the current frame is repeated every RetryTicks.
                if (_worldSent == 0 || now - _worldSent >= RetryTicks)
                {
                    _worldSent = now;
                    // The server repeats its current reply. Once settled, the source repeats
                    // Settled; otherwise it falls back to its request frame.
                    PlayerWorldFrame retry = _authority != null
                        ? _worldServerReply
                        : _worldSourceReply.Kind == PlayerWorldMessage.Settled
                            ? _worldSourceReply
                            : _worldSourceRequest;
                    // Frames still of Request kind are not transmitted from this step.
                    if (retry.Kind != PlayerWorldMessage.Request) SendWorld(in retry);
                }
            }
            catch (Exception error)
            {
                // Any exception while progressing leaves custody held as unconfirmed rather than
                // replaying or refunding.
                FailWorldIntent("World intent progression failed: " + error.Message);
            }
        }

        /// <summary>
        /// Builds the Rejected reply from the stored request and zeroes _worldSent so the next
        /// retry step sends it. _worldServerPending stays set until the source's Settled frame
        /// arrives.
        /// </summary>
        private void RejectWorldIntent(string detail)
        {
            _worldServerReply = _worldServerRequest with { Kind = PlayerWorldMessage.Rejected };
            _worldSent = 0;
            Detail = detail;
        }

        /// <summary>
        /// Returns false only when the datagram is not a world frame, so other handlers may take
        /// it. Every world frame returns true, including those dropped for a wrong peer, migration
        /// plan, generation, network id, fingerprint, or while a source write is open.
        /// </summary>
        internal bool ReceiveNativeWorldIntent(Datagram message)
        {
            if (message == null || !PlayerWorldWire.IsFrame(message.Payload.Span))
                return false;
            if (!OnThread || IsDisposed || _busy || _worldRetired ||
                _bridge?.IsGameplayActive != true || !IsArmed ||
                (_authority == null && _writerDepth != 0) ||
                !ReferenceEquals(message.Peer, _bridge.Peer) ||
                !PlayerWorldWire.TryRead(message.Payload.Span, out PlayerWorldFrame frame) ||
                frame.MigrationId != _baseline.Plan.Id ||
                frame.Generation != _baseline.Plan.Generation ||
                frame.NetworkId != _bridge.NetworkId ||
                frame.Fingerprint != _baseline.Fingerprint)
                return true;

            // _busy blocks reentry from this receive and makes PumpNativeWorldIntent skip while a
            // frame is being handled.
            _busy = true;
            try
            {
                if (!Current())
                {
                    FailWorldIntent("World endpoint lost its exact bridge identity.");
                    return true;
                }
                if (_authority != null) ReceiveWorldServer(in frame);
                else ReceiveWorldSource(in frame);
            }
            catch (Exception error)
            {
                FailWorldIntent("World intent receive failed: " + error.Message);
            }
            finally { _busy = false; }
            return true;
        }

        /// <summary>
        /// Server side of an incoming frame, handling only Settled and Request kinds.
        /// </summary>
        private void ReceiveWorldServer(in PlayerWorldFrame frame)
        {
            if (frame.Kind == PlayerWorldMessage.Settled)
            {
                if (_worldServerReply.Kind == PlayerWorldMessage.Applied ||
                    _worldServerReply.Kind == PlayerWorldMessage.Rejected)
                {
                    // Settled closes the action only if it equals the server's terminal reply in
                    // every field but Kind. The reply is kept afterwards, so a repeated Settled
                    // sends Closed again.
                    var sourceCanClose = frame with { Kind = _worldServerReply.Kind };
                    if (sourceCanClose == _worldServerReply)
                    {
                        _worldServerPending = false;
                        _worldIntentTransfer = null;
                        Detail = "Exact world action settled by both inventory endpoints.";
                        PlayerWorldFrame closed = frame with { Kind = PlayerWorldMessage.Closed };
                        SendWorld(in closed);
                    }
                }
                return;
            }
            if (frame.Kind != PlayerWorldMessage.Request || IsFaulted) return;

            // A resend of the last accepted request number must select exactly the same action. If
            // it does, the server repeats whatever reply it has already produced.
            if (frame.Request == _worldLastRequest)
            {
                if (!frame.SameRequest(in _worldServerRequest))
                {
                    FailWorldIntent("World request retry changed its immutable selection.");
                    return;
                }
                if (_worldServerReply.Kind != PlayerWorldMessage.Request)
                    SendWorld(in _worldServerReply);
                return;
            }
            // Older request numbers and any new request while one is open are ignored.
            if (frame.Request < _worldLastRequest || _worldServerPending) return;
            // While any other custody work is open the request is dropped without reply.
            // _worldLastRequest is not advanced, so the same number can still be accepted later.
            if (_hasPending || HasPendingIntake ||
                HasPendingNativeCraftRequest || HasPendingNativeCraftPresentation ||
                HasNativePowerCustody ||
                _receivedStowRequest || _receivedEquipRequest ||
                _authority.HasNativeCraftReservation ||
                _authority.HasNativeConsumptionReservation || _authority.HasNativeDeathTransfer)
                return;
            // Accepting only records the request; routing happens on the next
            // PumpNativeWorldIntent, starting from an empty reply, no transfer and a fresh
            // progress baseline.
            _worldLastRequest = frame.Request;
            _worldServerRequest = frame;
            _worldServerReply = default;
            _worldServerPending = true;
            _worldIntentTransfer = null;
            _worldStarted = Stopwatch.GetTimestamp();
            _worldProgress = LastCompletedTransaction;
            _worldSent = 0;
        }

        /// <summary>
        /// Source side: only server-kind frames that echo its own request selection are considered.
        /// </summary>
        private void ReceiveWorldSource(in PlayerWorldFrame frame)
        {
            if (!frame.SameRequest(in _worldSourceRequest) ||
                frame.Kind == PlayerWorldMessage.Request ||
                frame.Kind == PlayerWorldMessage.Settled)
                return;
            // Closed ends the source's custody only after it has settled and only if the frame
            // matches its Settled frame except for Kind.
            if (frame.Kind == PlayerWorldMessage.Closed)
            {
                if (_worldSourceReply.Kind == PlayerWorldMessage.Settled &&
                    frame == _worldSourceReply with { Kind = PlayerWorldMessage.Closed })
                    _worldSourcePending = false;
                return;
            }
            // After settling, a repeated terminal reply with the same transaction and result means
            // Settled was lost, so it is sent again.
            if (_worldSourceReply.Kind == PlayerWorldMessage.Settled)
            {
                if ((frame.Kind == PlayerWorldMessage.Applied ||
                     frame.Kind == PlayerWorldMessage.Rejected) &&
                    frame.Transaction == _worldSourceReply.Transaction &&
                    frame.ResultWorld == _worldSourceReply.ResultWorld)
                    SendWorld(in _worldSourceReply);
                return;
            }
            if (!_worldSourcePending) return;
            // Once a transaction has been reserved, a reply naming another transaction is treated
            // as a failure.
            if (_worldSourceReply.Kind != PlayerWorldMessage.Request &&
                frame.Transaction != _worldSourceReply.Transaction)
            {
                FailWorldIntent("World reply changed its reserved transaction.");
                return;
            }
            if (frame.Kind == PlayerWorldMessage.Unconfirmed)
            {
                FailWorldIntent(
                    "Server reports unresolved world custody; native action remains fenced.");
                return;
            }
            // With a terminal result already recorded, a late duplicate Reserved is ignored, and
            // any other frame that differs fails.
            if (_worldSourceReply.Kind is PlayerWorldMessage.Applied
                or PlayerWorldMessage.Rejected)
            {
                if (frame.Kind != PlayerWorldMessage.Reserved && frame != _worldSourceReply)
                    FailWorldIntent("World reply changed its terminal result.");
                return;
            }
            // The first server reply of any kind restarts the timeout clock.
            if (_worldSourceReply.Kind == PlayerWorldMessage.Request)
                _worldStarted = Stopwatch.GetTimestamp();
            _worldSourceReply = frame;
            if (frame.Kind == PlayerWorldMessage.Reserved)
                _worldIntentReceipt = new NativeWorldIntentReceipt(
                    frame.Request, NativeWorldIntentState.Reserved, frame.Transaction,
                    frame.Intent.World,
                    "Exact server reservation pending native custody receipts.");
        }

        /// <summary>
        /// Settles the source once the server's Applied or Rejected can be checked locally. It
        /// waits while grants, grant replies, stow or equip are pending. For example, with reply
        /// transaction 7 it waits while LastCompletedTransaction is 6, checks the receipt at 7, and
        /// fails at 8. Transaction 0 skips the receipt checks but still needs matching quantities.
        /// </summary>
        private void TrySettleWorldSource()
        {
            PlayerWorldFrame reply = _worldSourceReply;
            bool applied = reply.Kind == PlayerWorldMessage.Applied;
            if (_hasIncomingGrant || _grantReplyQueued ||
                SourceStowPending || SourceEquipPending) return;
            if (reply.Transaction != 0 &&
                LastCompletedTransaction < reply.Transaction) return;
            if (!Unchanged() || (reply.Transaction != 0 &&
                (LastCompletedTransaction != reply.Transaction ||
                 !WorldMutationReceiptMatches(in reply, applied))) ||
                !WorldSourceQuantityMatches(in reply, applied))
            {
                FailWorldIntent(
                    "World completion disagrees with exact retained source custody.");
                return;
            }
            // Settled reuses every field of the server reply, which is what the server's Settled
            // check and the Closed comparison rely on.
            _worldSourceReply = reply with { Kind = PlayerWorldMessage.Settled };
            _worldStarted = Stopwatch.GetTimestamp();
            _worldSent = 0;
            Detail = applied
                ? "World source/destination and native inventory receipts agree."
                : "World action declined before mutation; source custody is unchanged.";
            _worldIntentReceipt = new NativeWorldIntentReceipt(
                reply.Request,
                applied
                    ? NativeWorldIntentState.Applied
                    : NativeWorldIntentState.Rejected,
                reply.Transaction, reply.ResultWorld, Detail);
            SendWorld(in _worldSourceReply);
        }

        /// <summary>
        /// The last receipt must be for this transaction and exactly one unit of the intent's item,
        /// with the same grant flag and outcome, and none of the stow, equip, consumption or
        /// passive kinds. Grants are keyed by the transaction number, and other actions by the
        /// intent's key.
        /// </summary>
        private bool WorldMutationReceiptMatches(
            in PlayerWorldFrame frame, bool applied)
        {
            if (!LastReceipt.HasValue) return false;
            PlayerInventoryReceipt receipt = LastReceipt.Value;
            return receipt.Transaction == frame.Transaction &&
                receipt.InstanceKey == (frame.Intent.IsGrant
                    ? frame.Transaction
                    : frame.Intent.Key) &&
                receipt.ItemId == frame.Intent.ItemId &&
                receipt.Quantity == 1 &&
                receipt.IsGrant == frame.Intent.IsGrant &&
                receipt.Applied == applied &&
                !receipt.IsEquipmentStow && !receipt.IsEquipmentEquip &&
                !receipt.IsConsumption && !receipt.IsPassiveProgression;
        }

        /// <summary>
        /// Grants sum every stowed entry of the item id. Other actions read the single entry with
        /// the intent's key, which must still hold the same item and be stowed. The total must
        /// equal BeforeQuantity plus 1 for an applied grant, minus 1 for another applied action, or
        /// unchanged if rejected. For example, an applied drop with before 5 expects 4. If the
        /// keyed entry is gone, the total stays 0, which matches only an applied drop of the last
        /// unit (before 1).
        /// </summary>
        private bool WorldSourceQuantityMatches(
            in PlayerWorldFrame frame, bool applied)
        {
            long expected = 0;
            foreach (SourceItem item in _sourceItems)
            {
                if (frame.Intent.IsGrant)
                {
                    if (item.Entry.ItemId == frame.Intent.ItemId && Stowed(item.Entry))
                        expected += item.Quantity;
                    continue;
                }
                if (item.Entry.Key != frame.Intent.Key) continue;
                if (item.Entry.ItemId != frame.Intent.ItemId || !Stowed(item.Entry))
                    return false;
                expected = item.Quantity;
            }
            return expected == (long)frame.Intent.BeforeQuantity +
                (applied ? frame.Intent.IsGrant ? 1 : -1 : 0);
        }

        /// <summary>
        /// WindowFull counts as success because the retry timer repeats the frame. Any other
        /// non-queued result fails the intent.
        /// </summary>
        private void SendWorld(in PlayerWorldFrame frame)
        {
            if (_bridge?.IsGameplayActive != true || _worldRetired) return;
            Span<byte> bytes = stackalloc byte[PlayerWorldWire.Length];
            PlayerWorldWire.Write(in frame, bytes);
            switch (Datagrams.Send(_bridge.Peer, bytes))
            {
                case DatagramSendResult.Queued:
                case DatagramSendResult.WindowFull:
                    return;
                default:
                    FailWorldIntent("World intent transport unavailable; custody remains held.");
                    return;
            }
        }

        /// <summary>
        /// Holds the transfer unconfirmed. On the server it sends one Unconfirmed reply, and the
        /// kind check keeps later calls from sending again. On the source it records an Unconfirmed
        /// receipt, and then it faults the whole enforcement.
        /// </summary>
        private void FailWorldIntent(string reason)
        {
            _worldIntentTransfer?.HoldUnconfirmed(reason);
            if (_worldServerPending &&
                _worldServerReply.Kind != PlayerWorldMessage.Unconfirmed)
            {
                _worldServerReply = _worldServerRequest with
                {
                    Kind = PlayerWorldMessage.Unconfirmed,
                    Transaction = _worldIntentTransfer?.Action.Transaction ??
                        _worldServerReply.Transaction
                };
                // This sends directly and ignores the result, so a transport error here does not
                // start another failure pass through SendWorld.
                if (!_worldRetired && _bridge?.IsGameplayActive == true)
                {
                    try
                    {
                        Span<byte> bytes = stackalloc byte[PlayerWorldWire.Length];
                        PlayerWorldWire.Write(in _worldServerReply, bytes);
                        Datagrams.Send(_bridge.Peer, bytes);
                    }
                    catch { }
                }
            }
            if (_worldSourcePending)
                _worldIntentReceipt = new NativeWorldIntentReceipt(
                    _worldSourceRequest.Request, NativeWorldIntentState.Unconfirmed,
                    _worldSourceReply.Transaction, _worldSourceRequest.Intent.World, reason);
            Fail(reason);
        }

        /// <summary>
        /// The retired flag is set before failing, so the failure skips its Unconfirmed send. A
        /// second call returns early.
        /// </summary>
        internal void RetireNativeWorldIntent()
        {
            if (!OnThread || _worldRetired) return;
            _worldRetired = true;
            if (HasPendingNativeWorldIntent)
                FailWorldIntent("World intent endpoint retired with unconfirmed settlement.");
            _worldRouter?.Dispose();
        }

        internal static void ValidateWorldModule(ItemInstanceModule module) =>
            RequireKnownModule(module);

        /// <summary>
        /// Public drop request, which needs writer depth 0. It takes the first plain stored entry
        /// with the given key and passes its full quantity as the before count, and it returns
        /// false with the preset detail when no entry qualifies.
        /// </summary>
        public bool TryRequestNativeWorldDrop(
            ulong instanceKey, out ulong request, out string detail)
        {
            request = 0;
            detail = "Quiet drop requires an idle guarded source and one exact plain stored key.";
            if (!WorldSourceReady(0)) return false;
            try
            {
                foreach (SourceItem item in _sourceItems)
                    if (item.Entry.Key == instanceKey && WorldPlainStored(item) &&
                        InventoryStorage.TryDescribePlain(item.Entry.ItemId, out string modules))
                    {
                        PlayerWorldIntent intent = new(
                            InventoryStorage.TransferKind.Drop, 0, instanceKey,
                            item.Entry.ItemId, item.Quantity, -1, modules);
                        return StartWorldIntent(intent, out request, out detail);
                    }
                return false;
            }
            catch (Exception error)
            {
                detail = "Quiet drop intent declined: " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// The Request methods below pass depth 1 and the public drop passes 0, so each runs only
        /// at its expected writer nesting. The bound on _worldNextRequest keeps the increment in
        /// StartWorldIntent from wrapping to 0.
        /// </summary>
        private bool WorldSourceReady(int depth) =>
            OnThread && _writerDepth == depth && !_busy && !IsDisposed && !IsFaulted &&
            !_worldRetired && IsArmed && _authority == null && !SourceActionInputHeld &&
            _bridge?.IsGameplayActive == true && !HasPendingCustody &&
            !HasPendingNativeWorldIntent && !HasPendingNativeCraftPresentation &&
            _worldNextRequest < ulong.MaxValue;

        /// <summary>
        /// Plain means a positive stowed quantity with no live instance object and no module data.
        /// </summary>
        private static bool WorldPlainStored(SourceItem item) =>
            item.Quantity > 0 && Stowed(item.Entry) &&
            item.Instance is null && item.Entry.Modules == null;

        private SourceItem WorldStoredById(int id)
        {
            foreach (SourceItem item in _sourceItems)
                if (item.Entry.ItemId == id && WorldPlainStored(item))
                    return item;
            return null;
        }

        /// <summary>
        /// Adds the quantities in a long and returns -1 if the total exceeds int.MaxValue; every
        /// caller aborts on a negative count.
        /// </summary>
        private int WorldStoredCount(int id)
        {
            long count = 0;
            foreach (SourceItem item in _sourceItems)
                if (item.Entry.ItemId == id && Stowed(item.Entry))
                    count += item.Quantity;
            return count > int.MaxValue ? -1 : (int)count;
        }

        /// <summary>
        /// Re-checks lifecycle fencing and custody before numbering. Request numbers start at 1,
        /// and the frame begins with Request kind, transaction 0 and result world 0.
        /// </summary>
        private bool StartWorldIntent(
            in PlayerWorldIntent intent, out ulong request, out string detail)
        {
            request = 0;
            detail = "Source custody changed or its lifecycle is fenced.";
            if (PlayerLifecycle.IsInventoryIngressFenced(_inventory, out _) ||
                !Current() || !Unchanged())
                return false;
            request = ++_worldNextRequest;
            _worldSourceRequest = new PlayerWorldFrame(
                _baseline.Plan.Id, _baseline.Plan.Generation, _bridge.NetworkId,
                _baseline.Fingerprint, request, intent, PlayerWorldMessage.Request, 0, 0);
            _worldSourceReply = default;
            _worldSourcePending = true;
            _worldStarted = Stopwatch.GetTimestamp();
            _worldProgress = LastCompletedTransaction;
            _worldSent = 0;
            detail = Detail =
                "World action captured before mutation; exact server reservation is pending.";
            _worldIntentReceipt = new NativeWorldIntentReceipt(
                request, NativeWorldIntentState.Pending, 0, intent.World, detail);
            return true;
        }

        /// <summary>
        /// Pickup intents carry the world id of the pickup and key 0, and use the total stored
        /// count of the item id as the before quantity.
        /// </summary>
        private void RequestWorldPickup(global::Sons.Gameplay.PickUp pickup)
        {
            if (!WorldSourceReady(1)) return;
            try
            {
                if (!InventoryStorage.TryDescribeVariantPickup(
                        pickup, false, out ulong world,
                        out InventoryStorage.WorldItemSnapshot snapshot))
                {
                    Detail = "Pickup shape, modules or native effects are not qualified for world authority.";
                    return;
                }
                int before = WorldStoredCount(pickup._itemId);
                if (before < 0) return;
                PlayerWorldIntent intent = new(
                    InventoryStorage.TransferKind.Pickup, world, 0,
                    pickup._itemId, before, -1,
                    PlayerInventoryWire.HashModules(snapshot.Modules));
                StartWorldIntent(intent, out _, out _);
            }
            catch (Exception error)
            {
                Detail = "Pickup intent declined before native mutation: " + error.Message;
            }
        }

        /// <summary>
        /// A stored drop picks the first plain stored entry of the id and needs a plain module
        /// description of that id.
        /// </summary>
        private void RequestWorldStoredDrop(int id)
        {
            if (!WorldSourceReady(1)) return;
            try
            {
                SourceItem item = WorldStoredById(id);
                if (item == null || !InventoryStorage.TryDescribePlain(id, out string modules))
                    return;
                PlayerWorldIntent intent = new(
                    InventoryStorage.TransferKind.Drop, 0, item.Entry.Key,
                    id, item.Quantity, -1, modules);
                StartWorldIntent(intent, out _, out _);
            }
            catch (Exception error)
            {
                Detail = "Stored drop intent declined before spawning: " + error.Message;
            }
        }

        /// <summary>
        /// Storage intents need a live group and storage, a slot from 0 to 11, and an attached
        /// remote entity with a non-zero id that the network lookup resolves to the same native
        /// object.
        /// </summary>
        private void RequestWorldStorage(InWorldLayoutItemGroup group, bool deposit)
        {
            if (!WorldSourceReady(1)) return;
            try
            {
                if (!InventoryStorage.WorldGroupCurrent(group, deposit)) return;
                StructureStorage storage = group._storage;
                if (storage == null || storage.WasCollected || !storage) return;
                int slot = storage.StorageSlotIndex;
                if (slot < 0 || slot > 11) return;

                BoltEntity entity = storage._boltEntity;
                if (entity == null || entity.WasCollected || !entity ||
                    !entity.isAttached || entity.isOwner ||
                    entity.networkId.PackedValue == 0)
                    return;
                if (BoltNetwork.FindEntity(entity.networkId)?.Pointer != entity.Pointer) return;

                int itemId = group._itemId;
                if (!InventoryStorage.TrySelectWorldDonor(
                        group, _manager, deposit, out ItemInstance donor))
                    return;
                SourceItem source = null;
                // A deposit needs a source entry. For items whose instances are unique, that means
                // the exact donor instance; otherwise any plain stored entry of the id.
                if (deposit)
                {
                    foreach (SourceItem item in _sourceItems)
                        if (item.Entry.ItemId == itemId && item.Quantity >= 1 &&
                            Stowed(item.Entry) &&
                            (donor.Data._eachInstanceIsUnique
                                ? item.Instance is not null && !item.Instance.WasCollected &&
                                  item.Instance.Pointer == donor.Pointer
                                : WorldPlainStored(item)))
                        {
                            source = item;
                            break;
                        }
                    if (source == null) return;
                }
                string modules = PlayerInventoryWire.HashModules(
                    PlayerInventoryBaseline.CaptureModules(donor));
                // A deposit counts only its chosen entry, while a withdrawal has no entry (key 0)
                // and counts everything stored of the id.
                int before = deposit ? source.Quantity : WorldStoredCount(itemId);
                if (before < 0) return;
                PlayerWorldIntent intent = new(
                    deposit
                        ? InventoryStorage.TransferKind.Deposit
                        : InventoryStorage.TransferKind.Withdrawal,
                    entity.networkId.PackedValue,
                    source != null ? source.Entry.Key : 0,
                    itemId, before, storage.StorageSlotIndex, modules);
                StartWorldIntent(intent, out _, out _);
            }
            catch (Exception error)
            {
                Detail = "Storage intent declined before native mutation: " + error.Message;
            }
        }

        /// <summary>Two fragments fill _intakeSendBytes exactly.</summary>
        private const int IntakeFragmentLength = 240;
        /// <summary>
        /// Two 176-byte bodies carry the 348-byte consumption encoding; the header before each
        /// body ends at byte 64, after the kind at byte 56.
        /// </summary>
        private const int IntakeFragmentBody = 176, IntakeFragmentHeader = IntakeFragmentLength - IntakeFragmentBody;
        // Gap: no use fixes this value; it only has to differ from the other datagram magics.
        private const uint IntakeFragmentMagic = 0x4649504D; // "MPIF"

        /// <summary>
        /// Encodes a frame only when it differs from the cached one. Each 240-byte fragment holds a
        /// version of 1 at byte 4 and the fragment index at byte 5, the SHA-256 of the whole
        /// encoding at bytes 8 to 39, then request, transaction and kind, with the body from byte
        /// 64. With a 348-byte encoding, fragment 1 gets 172 body bytes and 4 zero bytes of
        /// padding.
        /// </summary>
        private void SendIntakeFragments(in PlayerConsumptionFrame frame)
        {
            if (frame != _intakeEncodedFrame)
            {
                Span<byte> encoded = stackalloc byte[PlayerConsumptionWire.Length];
                PlayerConsumptionWire.Write(in frame, encoded);
                Span<byte> hash = stackalloc byte[32];
                SHA256.HashData(encoded, hash);
                for (int fragment = 0; fragment < 2; fragment++)
                {
                    Span<byte> bytes = _intakeSendBytes.AsSpan(
                        fragment * IntakeFragmentLength, IntakeFragmentLength);
                    bytes.Clear();
                    BinaryPrimitives.WriteUInt32LittleEndian(bytes, IntakeFragmentMagic);
                    bytes[4] = 1;
                    bytes[5] = (byte)fragment;
                    hash.CopyTo(bytes.Slice(8, 32));
                    BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(40), frame.Request);
                    BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(48), frame.Action.Transaction);
                    bytes[56] = (byte)frame.Action.Kind;
                    int offset = fragment * IntakeFragmentBody;
                    encoded.Slice(offset, Math.Min(IntakeFragmentBody, encoded.Length - offset))
                        .CopyTo(bytes.Slice(IntakeFragmentHeader));
                }
                _intakeEncodedFrame = frame;
                _intakeSendFragment = 0;
            }
            // Sends up to the two remaining fragments, resuming at _intakeSendFragment. WindowFull
            // stops and keeps the index for the next call, and after both halves are queued the
            // index wraps to 0 so a later call resends the pair.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                DatagramSendResult result = Datagrams.Send(_bridge.Peer,
                    _intakeSendBytes.AsSpan(
                        _intakeSendFragment * IntakeFragmentLength, IntakeFragmentLength));
                if (result == DatagramSendResult.WindowFull) return;
                if (result != DatagramSendResult.Queued)
                {
                    Fail("Consumption transport unavailable; partial custody remains held.");
                    return;
                }
                _intakeSendFragment++;
                if (_intakeSendFragment == 2)
                {
                    _intakeSendFragment = 0;
                    return;
                }
            }
        }

        private static bool IsIntakeFragment(ReadOnlySpan<byte> bytes) =>
            bytes.Length == IntakeFragmentLength &&
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) == IntakeFragmentMagic;

        /// <summary>
        /// Bit 0 and bit 1 record which halves have arrived under the current assembly digest; 3
        /// means both.
        /// </summary>
        int _intakeAssemblyMask;

        /// <summary>
        /// Joins the two halves SendIntakeFragments cuts. A fragment whose digest differs from the
        /// open assembly starts a new one; a repeated half must be byte-identical. The whole frame
        /// is read only once both halves hash to the digest and repeat its request, transaction
        /// and kind. The last whole frame stays, so a lone resent half yields it again.
        /// </summary>
        private bool TryAssembleIntake(ReadOnlySpan<byte> bytes, out PlayerConsumptionFrame frame)
        {
            frame = default;
            // Rejects fragments whose version is not 1, whose index is above 1, or whose reserved
            // bytes 6 and 7 are not zero.
            if (!IsIntakeFragment(bytes) || bytes[4] != 1 || bytes[5] > 1 || bytes[6] != 0 || bytes[7] != 0) return false;
            int fragment = bytes[5], offset = fragment * IntakeFragmentBody;
            // Bytes 57 to 63 and any tail padding after the body must also be zero.
            for (int i = 57; i < IntakeFragmentHeader; i++) if (bytes[i] != 0) return false;
            int length = Math.Min(IntakeFragmentBody, _intakeAssembly.Length - offset);
            ReadOnlySpan<byte> body = bytes.Slice(IntakeFragmentHeader, length), hash = bytes.Slice(8, 32);
            for (int i = IntakeFragmentHeader + length; i < IntakeFragmentLength; i++) if (bytes[i] != 0) return false;
            // A half that repeats the last completed frame byte for byte re-reads that frame
            // without touching the open assembly.
            if (hash.SequenceEqual(_intakeLastHash) && body.SequenceEqual(_intakeLastBytes.AsSpan(offset, length)))
                return ReadIntake(bytes, _intakeLastBytes, out frame);
            // A new digest discards whatever half was collected under the previous one.
            if (!hash.SequenceEqual(_intakeAssemblyHash)) { hash.CopyTo(_intakeAssemblyHash); _intakeAssemblyMask = 0; }
            if ((_intakeAssemblyMask & (1 << fragment)) != 0)
                return false;
            body.CopyTo(_intakeAssembly.AsSpan(offset));
            _intakeAssemblyMask |= 1 << fragment;
            // Both halves must be present and the assembled bytes must hash to the carried digest.
            // The mask is cleared before reading, so a failed read restarts assembly.
            if (_intakeAssemblyMask != 3 || !SHA256.HashData(_intakeAssembly).AsSpan().SequenceEqual(hash)) return false;
            _intakeAssemblyMask = 0;
            if (!ReadIntake(bytes, _intakeAssembly, out frame)) return false;
            _intakeAssembly.CopyTo(_intakeLastBytes); hash.CopyTo(_intakeLastHash);
            return true;
        }

        /// <summary>
        /// Besides decoding, it checks that the fragment header's request, transaction and kind
        /// agree with the decoded frame.
        /// </summary>
        private static bool ReadIntake(ReadOnlySpan<byte> fragment, byte[] encoded, out PlayerConsumptionFrame frame) =>
            PlayerConsumptionWire.TryRead(encoded, out frame) &&
            BinaryPrimitives.ReadUInt64LittleEndian(fragment.Slice(40)) == frame.Request &&
            BinaryPrimitives.ReadUInt64LittleEndian(fragment.Slice(48)) == frame.Action.Transaction &&
            fragment[56] == (byte)frame.Action.Kind;

        /// <summary>
        /// Presentation is pending from its start until the intake reply reaches ConsumeApplied.
        /// </summary>
        internal bool HasPendingConsumptionPresentation =>
            _presentationStarted && _intakePending &&
            _intakeReply.Action.Kind != PlayerInventoryMessage.ConsumeApplied;

        /// <summary>
        /// Captures native presentation only when the hooks are installed, nothing is already
        /// started, the selected entry is stowed, and the stat projection is live and unfailed.
        /// </summary>
        private bool PrepareConsumptionPresentation(
            InventoryEdibleItem edible, ItemInstance item, SourceItem selected)
        {
            if (!_consumptionPresentationHooksInstalled || _presentationStarted ||
                selected == null || !Stowed(selected.Entry) ||
                _statProjection == null || _statProjection.IsDisposed ||
                _statProjection.FailureReason != null)
                return false;
            return InventoryConsumption.Presentation.TryCapture(
                _inventory, edible, item, out _consumptionPresentation);
        }

        /// <summary>
        /// The captured presentation must target the same native item and edible as the intake,
        /// debit from storage rather than a held slot (HeldSlot below 0), and use volume exactly
        /// when the capture has one.
        /// </summary>
        private bool ConsumptionPresentationReady(in PlayerConsumptionFrame frame) =>
            !_presentationStarted && _consumptionPresentation != null &&
            _consumptionPresentation.CanStart() &&
            _consumptionPresentation.Item.Pointer == _intakeItem?.Pointer &&
            _consumptionPresentation.Edible.Pointer == _intakeEdible?.Pointer &&
            frame.Debit.IsValid && frame.Debit.HeldSlot < 0 &&
            frame.Debit.UsesVolume == (_consumptionPresentation.Volume is not null);

        /// <summary>
        /// A frame that matches the one already started makes it resend the intake reply. Otherwise
        /// it needs a ConsumeProject frame on the source with ConsumeRemoved already replied and
        /// the same reservation.
        /// </summary>
        private void BeginConsumptionPresentation(in PlayerConsumptionFrame frame)
        {
            if (_presentationStarted)
            {
                if (frame == _presentationFrame) SendIntake(in _intakeReply);
                return;
            }
            if (frame.Action.Kind != PlayerInventoryMessage.ConsumeProject ||
                _authority != null || !_intakePending ||
                _intakeReply.Action.Kind != PlayerInventoryMessage.ConsumeRemoved ||
                !_intakeCommand.SameReservation(in frame))
                return;
            _intakeCommand = frame;
            // The started flag is set before the checks, so a later duplicate of this frame takes
            // the resend branch instead of a second attempt, even after a failure.
            _presentationStarted = true;
            _presentationFrame = frame;
            try
            {
                if (!PresentationLifetime() || InventoryFrozen || _writerDepth != 0 ||
                    !_consumptionPresentation.CanStart() || !Unchanged() ||
                    !IntakeSourceCurrent(frame.Before) ||
                    _intakeCounters.GetConsumed(frame.Action.ItemId) != _intakeCount)
                    throw new InvalidOperationException(
                        "Consumption projection or retained native presentation is unavailable.");
                if (!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(_bridge, out string hold))
                    throw new InvalidOperationException(
                        "Accepted consumption could not yield the source body hold: " + hold);
                if (!ProjectConsumedStats(in frame))
                    throw new InvalidOperationException(
                        "Authoritative consumption stat projection failed.");
                // The permit is raised only around Invoke, and native ConsumeItem is expected to
                // clear it. If it is still set afterwards, the native call never entered, and the
                // finally clears it in every case.
                _presentationEntryPermit = true;
                _consumptionPresentation.Invoke();
                if (_presentationEntryPermit || IsFaulted)
                    throw new InvalidOperationException(
                        "Native ConsumeItem did not enter its exact receipt permit.");
                Detail = "Authoritative intake projected; native animation and callbacks are pending.";
            }
            catch (Exception error)
            {
                // After a failure the current intake reply is resent so the server sees this
                // endpoint's state.
                FailConsumptionPresentation(error.Message);
                SendIntake(in _intakeReply);
            }
            finally { _presentationEntryPermit = false; }
        }
    }
}
