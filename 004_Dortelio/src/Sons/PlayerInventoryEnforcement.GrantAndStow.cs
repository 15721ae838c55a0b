/*
 * Runs the handshakes for three inventory operations between a source peer that holds the native
 * inventory and a server that keeps the authoritative ledger: granting one unit of an item,
 * stowing a held item, and equipping one. Frames are matched by comparing every field except Kind,
 * so a retried frame of the same transaction is answered from cached state (`_lastReply`,
 * `_incomingGrant`, `_pending`) and the operation does not run again. On the source,
 * ReceiveSourceGrant prepares a grant, AcceptNativeGrant performs the single permitted native
 * AddItem when the native add event arrives, and FinishSourceGrant records the outcome. The stow
 * path runs ReceiveSourceStow, then ApplyStow, then PumpStow. On the server, the ReceiveServer
 * methods move the one pending frame forward and call into `_authority`. Every path records
 * `_lastReceived` so it only rises, and on failure it faults rather than retrying.
 */
using System;
using System.Diagnostics;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using RedLoader;
using TheForest.Items;
using TheForest.Items.Inventory;
using TheForest.Items.Utils;
using Sons.Ai.Vail;
using Sons.Inventory;
using Sons.Items;
using Sons.Items.Core;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable
{
    /// <summary>
    /// Returns true for every GrantPrepare or GrantPoll, including ones it ignores, so the caller
    /// stops dispatching them. It returns false for any other kind. A retry is answered from cached
    /// state before any new-grant checks run.
    /// </summary>
    private bool ReceiveSourceGrant(in PlayerInventoryFrame frame,
        PlayerInventoryModuleState moduleState)
    {
        switch (frame.Kind)
        {
            case PlayerInventoryMessage.GrantPrepare:
            case PlayerInventoryMessage.GrantPoll:
                // A grant without module state cannot be prepared or retried, so this case faults
                // and sends no reply.
                if (moduleState == null)
                {
                    Fail("Grant omitted authoritative supplemental module custody.");
                    return true;
                }
                // This also matches a GrantPoll against a stored GrantPrepare, because `with {
                // Kind = frame.Kind }` leaves only the kind different. A retry of the open grant,
                // or of the last finished one, must carry the same module state that was recorded
                // at preparation.
                if ((_hasIncomingGrant &&
                     frame == _incomingGrant with { Kind = frame.Kind } ||
                     _lastReply.Kind is PlayerInventoryMessage.GrantApplied or
                         PlayerInventoryMessage.GrantRejected or
                         PlayerInventoryMessage.GrantUnconfirmed &&
                     frame == _lastReply with { Kind = frame.Kind }) &&
                    moduleState != _incomingGrantModuleState)
                {
                    Fail("Grant retry changed authoritative supplemental module custody.");
                    return true;
                }
                // A retry of a grant that has already finished gets the cached Applied, Rejected
                // or Unconfirmed reply again, and nothing is re-run.
                if (_lastReply.Kind is PlayerInventoryMessage.GrantApplied or
                    PlayerInventoryMessage.GrantRejected or
                    PlayerInventoryMessage.GrantUnconfirmed &&
                    frame == _lastReply with { Kind = frame.Kind })
                {
                    Send(in _lastReply, true);
                    return true;
                }
                // A retry of a grant that is still open gets GrantReady again. The native add has
                // not happened yet, so nothing else is done here.
                if (_hasIncomingGrant && frame == _incomingGrant with { Kind = frame.Kind })
                {
                    var ready = _incomingGrant with { Kind = PlayerInventoryMessage.GrantReady };
                    Send(in ready, true);
                    return true;
                }
                // Only a fresh GrantPrepare whose transaction number is above the last one
                // received can start a grant. Polls for unknown transactions, old or out-of-order
                // prepares, and prepares that arrive while an intake, grant, stow or equip is open
                // are dropped silently.
                if (frame.Kind != PlayerInventoryMessage.GrantPrepare ||
                    IsFaulted || !IsArmed || _intakePending || _hasIncomingGrant ||
                    SourceStowPending ||
                    SourceEquipPending ||
                    frame.Transaction <= _lastReceived)
                    return true;
                // The transaction number is used up before any check can fail. The reply is set to
                // Unconfirmed first, so a failure from here on resends Unconfirmed and never
                // leaves an empty reply.
                _lastReceived = frame.Transaction;
                _incomingGrantModuleState = moduleState;
                _lastReply = frame with { Kind = PlayerInventoryMessage.GrantUnconfirmed };
                if (!Unchanged())
                {
                    Fail("Source inventory changed before grant preparation.");
                    Send(in _lastReply, true);
                    return true;
                }
                // When intake is fenced or there is no capacity, the grant is refused cleanly. It
                // counts as completed with a receipt that is not applied, and retries get this
                // Rejected reply.
                if (PlayerLifecycle.IsInventoryIngressFenced(
                        _inventory, out _) ||
                    !GrantCapacity(in frame, out _))
                {
                    _lastReply = frame with
                    {
                        Kind = PlayerInventoryMessage.GrantRejected
                    };
                    LastCompletedTransaction = frame.Transaction;
                    LastReceipt = new(frame.Transaction, frame.Key, frame.ItemId,
                        frame.Quantity, true, false);
                    Send(in _lastReply, true);
                    return true;
                }
                // `_lastReply` is cleared so that retries go to the open-grant branch above and
                // not to the reply of an earlier transaction.
                _incomingGrant = frame;
                _hasIncomingGrant = true;
                _lastReply = default;
                _started = Stopwatch.GetTimestamp();
                var grantReady = frame with { Kind = PlayerInventoryMessage.GrantReady };
                Send(in grantReady, true);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Succeeds only if exactly one more unit of the frame's item can be stored. The tracked
    /// ledger, `frame.BeforeQuantity` and the native bucket must all agree, and the key must not be
    /// tracked already. `unique` has meaning only when this returns true.
    /// </summary>
    private bool GrantCapacity(in PlayerInventoryFrame frame, out bool unique)
    {
        unique = false;
        // The item id must be in the range 1..MaxItemId, and fewer than 8192 items may be tracked.
        if (frame.ItemId <= 0 || frame.ItemId > ServerInventory.MaxItemId || _sourceItems.Count >= 8192)
            return false;
        var data = ItemDatabaseManager.ItemById(frame.ItemId);
        // `!data` uses Unity's object truth test. The record must also really be for the requested
        // id, be storable, and allow at least one unit.
        if (data == null || data.WasCollected || !data ||
            data.Id != frame.ItemId  ||
            data._canNotBeStored || data._maxAmount < 1)
            return false;

        // Totals are summed as long, so adding up many tracked quantities cannot overflow.
        long quantity = 0, stowed = 0;
        foreach (var item in _sourceItems)
        {
            // Keys are the server ledger's identities; repeated local objects are invalid.
            if (item.Entry.Key == frame.Key) return false;
            if (item.Quantity == 0 || item.Entry.ItemId != frame.ItemId)
                continue;
            quantity += item.Quantity;
            if (Stowed(item.Entry)) stowed += item.Quantity;
        }
        // Example: BeforeQuantity 3, tracked stowed 3, _maxAmount 5. A tracked total of 4 passes,
        // and a total of 5 fails. The native AmountOf must also be below 5.
        if (stowed != frame.BeforeQuantity || quantity >= data._maxAmount ||
            _inventory.AmountOf(frame.ItemId, true, true) >= data._maxAmount)
            return false;
        if (!TryReadCraftPhysicalStoredCount(
                frame.ItemId, stowed, out long physicalStored))
            return false;
        // The native bucket count must equal the physical count exactly. A count of int.MaxValue
        // would overflow when one is added, and a negative MaxCount skips the cap check.
        if (_manager._itemsMap.TryGetValue(frame.ItemId, out var target))
        {
            if (target == null || target.WasCollected ||
                target.Count != physicalStored ||
                target.Count == int.MaxValue ||
                target.MaxCount >= 0 && stowed >= target.MaxCount)
                return false;
        }
        else if (physicalStored != 0)
            return false;

        unique = data._eachInstanceIsUnique;
        return true;
    }

    /// <summary>
    /// The stowed units of an id that still sit in the native bucket: the tracked stowed count less
    /// every undebited mat item and result of that id, which crafting took out of storage onto the
    /// mat. A count that would go negative is refused.
    /// </summary>
    private bool TryReadCraftPhysicalStoredCount(int itemId, long stowed, out long physicalStored)
    {
        // Example: stowed 4, with one undebited stowed mat item and one undebited stowed result of
        // this id, gives 2. Each match takes off one unit, whatever its quantity.
        physicalStored = stowed;
        foreach (var item in _craftMat)
            if (!item.Debited && item.Source.Entry.ItemId == itemId && Stowed(item.Source.Entry)) physicalStored--;
        foreach (var item in _craftResults)
            if (!item.Debited && item.Source.Entry.ItemId == itemId && Stowed(item.Source.Entry)) physicalStored--;
        return physicalStored >= 0;
    }

    /// <summary>
    /// Acts only on the native add event for the open grant, and only at writer depth exactly 1 on
    /// the owning thread. Any event that fails the guards or the sender check returns with no state
    /// changed.
    /// </summary>
    private void AcceptNativeGrant(PlayerAddItem message)
    {
        if (!OnThread || _writerDepth != 1 || _busy || IsDisposed || IsFaulted ||
            !IsArmed || !_hasIncomingGrant || !Current()) return;
        // The event must be raised by the same native connection as the bridge peer. This is
        // checked by comparing pointers.
        var connection = ControlTransport.Resolve(_bridge.Peer);
        if (connection == null || message.RaisedBy == null ||
            message.RaisedBy.Pointer != connection.Pointer) return;

        // `_busy` makes any nested call during the AddItem below return at the first guard.
        _busy = true;
        var frame = _incomingGrant;
        try
        {
            var token = message.ItemInstance;
            // Exactly one unit is allowed. The token's runtime class must be exactly
            // ItemInstanceBoltDataToken, compared by native class pointer, before it is cast.
            if (message.ItemId != frame.ItemId || message.Amount != 1 || token == null ||
                token.WasCollected ||
                IL2CPP.il2cpp_object_get_class(token.Pointer) !=
                    Il2CppClassPointerStore<ItemInstanceBoltDataToken>.NativeClassPtr)
                throw new InvalidOperationException(
                    "Native grant does not match its prepared server transaction.");
            var cast = token.Cast<ItemInstanceBoltDataToken>();
            var instance = cast.ItemInstance;
            if (instance == null || instance.WasCollected ||
                instance._itemID != frame.ItemId)
                throw new InvalidOperationException(
                    "Native grant instance is unavailable.");
            // The modules on the incoming instance must hash to the fingerprint that was agreed at
            // preparation.
            string modules = PlayerInventoryBaseline.CaptureModules(instance);
            if (PlayerInventoryWire.HashModules(modules) != frame.ModuleFingerprint ||
                !Unchanged())
                throw new InvalidOperationException(
                    "Native grant modules or retained inventory differ from preparation.");
            if (InventoryFrozen)
            {
                FinishSourceGrant(in frame, PlayerInventoryMessage.GrantRejected,
                    "Prepared grant refused before addition because inventory lifecycle is frozen.");
                return;
            }
            // Capacity is checked again because native state may have moved since GrantPrepare.
            // This check also decides whether the item is unique.
            if (!GrantCapacity(in frame, out bool unique))
            {
                FinishSourceGrant(in frame, PlayerInventoryMessage.GrantRejected,
                    "Grant refused before addition because native capacity is unavailable.");
                return;
            }

            // A new instance is rebuilt from the captured modules and the module state stored at
            // preparation. The incoming instance itself is not added.
            var granted = PlayerInventoryBaseline.RestoreInstance(
                new PlayerInventoryBaseline.Entry
                {
                    ItemId = frame.ItemId, Modules = modules,
                    ModuleState = _incomingGrantModuleState
                });
            if (!unique && granted._modules.Count != 0)
                throw new InvalidOperationException(
                    "Nonunique native storage cannot retain grant modules.");
            bool hadNativeBucket = _manager._itemsMap.ContainsKey(frame.ItemId);
            _grantNative = granted;
            _grantUnique = unique;
            _grantDepth = _writerDepth;
            // Both permits are set to true, and the authorized writer path is expected to clear
            // them during AddItem. If either is still true afterward, the add did not go through
            // that path, and the code throws.
            _inventoryAddPermit = _managerAddPermit = true;
            if (!_inventory.AddItem(frame.ItemId, 1, true, false, granted) ||
                _inventoryAddPermit || _managerAddPermit || !Current())
                throw new InvalidOperationException(
                    "Native grant did not complete its exact authorized writer path.");

            // The retained inventory is captured again to find the added entry: by instance
            // position for a unique item, otherwise the first stowed entry of the id.
            var next = PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);
            int addedIndex = FindStoredEntry(next, frame.ItemId,
                unique ? granted : null);
            // Zero when the bucket already existed, otherwise the pointer of the bucket the add
            // created. It is passed to ConfirmsRemoval together with the added index and a count
            // of one.
            nint expectedBucket = hadNativeBucket ? IntPtr.Zero : _manager._itemsMap[frame.ItemId]
                .Pointer;
            if (addedIndex < 0 ||
                unique && (!PlayerInventoryBaseline.JsonEqual(
                               modules, next.Entries[addedIndex].Modules) ||
                           next.Entries[addedIndex].ModuleState !=
                               _incomingGrantModuleState) ||
                !next.ConfirmsRemoval(_currentSnapshot, addedIndex, 1,
                    unique ? granted : null, expectedBucket))
                throw new InvalidOperationException(
                    "Native grant changed custody beyond the one authorized addition.");
            if (unique) RetainPausedModules(granted);

            // The new unit is tracked under the server ledger key. Modules and module state are
            // kept only for unique items, to match native storage.
            _sourceItems.Add(new SourceItem(new PlayerInventoryBaseline.Entry
            {
                Key = frame.Key, ItemId = frame.ItemId, Quantity = 1,
                Modules = unique ? modules : null,
                ModuleState = unique ? PlayerInventoryBaseline.CaptureModuleState(granted) : null
            }, unique ? granted : null));
            // The new snapshot becomes the baseline for the next Unchanged() and custody check.
            _currentSnapshot = next;
            FinishSourceGrant(in frame, PlayerInventoryMessage.GrantApplied,
                "Exact native grant applied; all prior instances, stacks, modules and equipment preserved.");
        }
        catch (Exception ex)
        {
            // After any exception the addition may or may not have happened, so the reply is
            // Unconfirmed rather than Rejected, and the enforcement faults.
            FinishSourceGrant(in frame, PlayerInventoryMessage.GrantUnconfirmed,
                "Native grant is unconfirmed: " + ex.Message);
            Fail(Detail);
        }
        finally
        {
            // These run on every exit, so permits that were not consumed cannot authorize a later
            // native add.
            _inventoryAddPermit = _managerAddPermit = false;
            _grantNative = null;
            _busy = false;
        }
    }

    /// <summary>
    /// Closes the open grant and caches its reply so retries resend it. The reply is only queued
    /// here, not sent. An Unconfirmed outcome is never recorded as a completed transaction or
    /// receipt.
    /// </summary>
    private void FinishSourceGrant(in PlayerInventoryFrame frame,
        PlayerInventoryMessage kind, string detail)
    {
        _hasIncomingGrant = false;
        _lastReply = frame with { Kind = kind };
        _grantReplyQueued = true;
        if (kind != PlayerInventoryMessage.GrantUnconfirmed)
        {
            LastCompletedTransaction = frame.Transaction;
            LastReceipt = new(frame.Transaction, frame.Key, frame.ItemId,
                frame.Quantity, true, kind == PlayerInventoryMessage.GrantApplied);
        }
        Detail = detail;
    }

    /// <summary>
    /// Returns the snapshot index of a stowed entry for `id`, or -1. For a unique instance it finds
    /// the instance's position in the native bucket's UniqueInstances and picks the stowed entry at
    /// that same position. Example: instance at position 2, stowed entries at 5, 7 and 9, returns
    /// 9.
    /// </summary>
    private int FindStoredEntry(PlayerInventoryBaseline snapshot, int id,
        ItemInstance instance)
    {
        var target = 0;
        if (instance != null)
        {
            if (instance.WasCollected ||
                !_manager._itemsMap.TryGetValue(id, out var items) || items == null)
                return -1;
            target = -1;
            for (int i = 0; i < items.UniqueInstances.Count; i++)
            {
                var candidate = items.UniqueInstances[i];
                if (candidate?.Pointer == instance.Pointer)
                {
                    target = i;
                    break;
                }
            }
            if (target < 0) return -1;
        }
        for (int i = 0; i < snapshot.Entries.Count; i++)
        {
            var entry = snapshot.Entries[i];
            if (entry.ItemId != id || !Stowed(entry)) continue;
            // Any stowed entry of the id that is reached and whose module presence does not match
            // the search (unique with modules, or nonunique without) ends the search with -1.
            if (instance == null != (entry.Modules == null)) return -1;
            // Post-decrement: `target` counts down past earlier stowed entries, so position 0
            // returns the first one.
            if (target-- == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// A stow is pending from the moment its native apply starts until the server commit settles.
    /// </summary>
    private bool SourceStowPending =>
        _sourceStowExecuting || _sourceStowAwaitingCommit;
    private bool SourceEquipPending => _sourceEquipExecuting ||
                                        _sourceEquipAwaitingCommit;

    // Only natively stowable solitary storage items with no native first-stow side effects
    // and rejection-neutral focus/RID identity are authority wire candidates.
    internal static bool SupportsHeldStow(ItemData data) =>
        data != null && !data.WasCollected && data &&
        data._eachInstanceIsUnique && !data._canNotBeStored &&
        !data._alwaysDropOnUnequip && data._maxAmount > 0 &&
        data._equippedStatEffect != null && data._equippedStatEffect.Length == 0;

    /// <summary>
    /// Runs on the requesting side. Applied commits with the authority and sends Committed, and a
    /// repeated Applied resends Committed. Settled finishes only after Committed. Frames that
    /// differ from the pending one are ignored.
    /// </summary>
    /// <summary>
    /// Handles the source's grant replies on the server. The first Ready delivers the reserved
    /// native instance once and moves the pending frame on to GrantPoll; Applied or Rejected
    /// completes the grant, and Unconfirmed faults. It returns false only for kinds that belong
    /// elsewhere.
    /// </summary>
    private bool ReceiveServerGrant(in PlayerInventoryFrame frame)
    {
        if (frame.Kind is not PlayerInventoryMessage.GrantReady
            and not PlayerInventoryMessage.GrantApplied
            and not PlayerInventoryMessage.GrantRejected
            and not PlayerInventoryMessage.GrantUnconfirmed)
            return false;
        // Frames that do not match the one pending grant transaction are consumed without effect,
        // so stale or foreign replies cannot move it.
        if (IsFaulted || !IsArmed || !_hasPending ||
            _pending.Kind is not PlayerInventoryMessage.GrantPrepare
                          and not PlayerInventoryMessage.GrantPoll ||
            frame != _pending with { Kind = frame.Kind }) return true;

        if (frame.Kind == PlayerInventoryMessage.GrantUnconfirmed)
        {
            Fail("Native grant is unconfirmed; no retry or credit is authorized.");
            return true;
        }
        if (frame.Kind == PlayerInventoryMessage.GrantReady)
        {
            // A repeated Ready only polls again; the native instance goes out once.
            if (_pending.Kind == PlayerInventoryMessage.GrantPrepare)
            {
                // The native instance is delivered only when moving from Prepare to Poll. A Ready
                // that arrives after that only resends the poll.
                if (!_authority.DeliverEnforcedGrant(out string delivered))
                {
                    Fail(delivered);
                    return true;
                }
                _pending = frame with { Kind = PlayerInventoryMessage.GrantPoll };
                Detail = delivered;
            }
            Send(in _pending, true);
            return true;
        }
        // Only Applied or Rejected reach this point, and the authority completes the ledger side
        // for either one.
        if (!_authority.CompleteEnforcedGrant(in frame, out string detail))
        {
            Fail(detail);
            return true;
        }
        LastCompletedTransaction = frame.Transaction;
        LastReceipt = new(frame.Transaction, frame.Key, frame.ItemId,
            frame.Quantity, true, frame.Kind == PlayerInventoryMessage.GrantApplied);
        _hasPending = false;
        Detail = detail;
        return true;
    }

    /// <summary>
    /// Server side of a held stow. Applied completes the ledger move once and switches the pending
    /// frame to StowCommitted. A repeated Applied only resends it, and Settled finishes only after
    /// that commit.
    /// </summary>
    private bool ReceiveServerStow(in PlayerInventoryFrame frame)
    {
        if (frame.Kind is not PlayerInventoryMessage.StowApplied
            and not PlayerInventoryMessage.StowUnconfirmed
            and not PlayerInventoryMessage.StowSettled)
            return false;
        if (IsFaulted || !IsArmed || !_hasPending ||
            _pending.Kind is not PlayerInventoryMessage.StowHeld
                          and not PlayerInventoryMessage.StowCommitted ||
            frame != _pending with { Kind = frame.Kind }) return true;

        if (frame.Kind == PlayerInventoryMessage.StowUnconfirmed)
        {
            Fail("Native held stow is unconfirmed; no retry or ledger relocation is authorized.");
            return true;
        }
        if (frame.Kind == PlayerInventoryMessage.StowApplied)
        {
            if (_pending.Kind == PlayerInventoryMessage.StowHeld)
            {
                if (!_authority.CompleteEnforcedStow(in frame, out string committed))
                {
                    Fail(committed);
                    return true;
                }
                _pending = frame with { Kind = PlayerInventoryMessage.StowCommitted };
                Detail = committed;
            }
            Send(in _pending, true);
            return true;
        }
        // A Settled that arrives before the commit was sent is ignored.
        if (_pending.Kind != PlayerInventoryMessage.StowCommitted)
            return true;
        if (!_authority.ConfirmEnforcedStow(in frame))
        {
            Fail("Server custody changed before the source confirmed stow publication.");
            return true;
        }
        LastCompletedTransaction = frame.Transaction;
        LastReceipt = new(frame.Transaction, frame.Key, frame.ItemId, 1, false, true)
        {
            IsEquipmentStow = true
        };
        _hasPending = false;
        Detail = "Native held stow and server equipment publication agree on both peers.";
        return true;
    }

    /// <summary>
    /// Source side of a held stow. It answers StowCommitted from the server and starts new StowHeld
    /// requests. Both retries are answered from `_lastReply`, so the native stow runs at most once
    /// for each transaction.
    /// </summary>
    private bool ReceiveSourceStow(in PlayerInventoryFrame frame)
    {
        if (frame.Kind == PlayerInventoryMessage.StowCommitted)
        {
            // A commit for a stow that has already settled gets Settled again.
            if (_lastReply.Kind == PlayerInventoryMessage.StowSettled &&
                frame == _lastReply with { Kind = PlayerInventoryMessage.StowCommitted })
            {
                Send(in _lastReply, true);
                return true;
            }
            // The commit is accepted only when it matches the Applied reply that is waiting.
            // PumpStow then does the final stage.
            if (!IsFaulted && IsArmed && _sourceStowAwaitingCommit &&
                frame == _lastReply with { Kind = PlayerInventoryMessage.StowCommitted })
            {
                _sourceStowCommitted = true;
                PumpStow();
            }
            return true;
        }
        if (frame.Kind != PlayerInventoryMessage.StowHeld)
            return false;
        if ((_lastReply.Kind == PlayerInventoryMessage.StowApplied ||
             _lastReply.Kind == PlayerInventoryMessage.StowUnconfirmed) &&
            frame == _lastReply with { Kind = PlayerInventoryMessage.StowHeld })
        {
            Send(in _lastReply, true);
            return true;
        }
        // While the stow is running, duplicates are dropped. Once it is waiting for the commit,
        // they get Applied again.
        if (SourceStowPending && frame == _sourceStowFrame)
        {
            if (_sourceStowAwaitingCommit) Send(in _lastReply, true);
            return true;
        }
        if (IsFaulted || !IsArmed || _intakePending || _hasIncomingGrant ||
            SourceStowPending || SourceEquipPending || frame.Transaction <= _lastReceived)
            return true;
        // A frozen inventory drops the request without using up its transaction number.
        if (InventoryFrozen) return true;

        if (_requestingStow && frame.Key == _nativeStowRequest.Key &&
            frame.ItemId == _nativeStowRequest.ItemId &&
            frame.BeforeQuantity == _nativeStowRequest.BeforeQuantity &&
            frame.ModuleFingerprint == _nativeStowRequest.ModuleFingerprint)
        {
            // The native payload adds no fields, so this exact echo owns its writer path.
            _requestingStow = false;
            _nativeStowReserved = true;
        }
        // As with grants, the transaction number is used up and the reply is set to Unconfirmed
        // before the native apply, so any failure reports Unconfirmed.
        _lastReceived = frame.Transaction;
        _sourceStowFrame = frame;
        _lastReply = frame with { Kind = PlayerInventoryMessage.StowUnconfirmed };
        _sourceStowExecuting = true;
        _sourceStowCommitted = false;
        _started = Stopwatch.GetTimestamp();
        if (ApplyStow(in frame)) { PumpStow(); return true; }
        Fail("Native held stow could not be reconciled with exact custody; writers remain guarded.");
        Send(in _lastReply, true);
        return true;
    }

    /// <summary>
    /// Moves the source stow forward in two stages and is safe to call again. First it waits for
    /// native readback and sends Applied. Then it waits for the server commit and a matching
    /// equipment publication, and sends Settled. Each stage that is still waiting returns with
    /// nothing changed.
    /// </summary>
    private void PumpStow()
    {
        if (!SourceStowPending || _nativeEquip == null) return;
        if (_sourceStowExecuting)
        {
            var readback = _nativeEquip.Readback(out string detail);
            if (readback == EquipmentTransfer.Stage.Unconfirmed)
            {
                Fail(detail);
                Send(in _lastReply, true);
                return;
            }
            // Any stage other than ReadBack or Unconfirmed means the native transfer is still in
            // progress. A later pump tries again.
            if (readback != EquipmentTransfer.Stage.ReadBack)
                return;
            ulong key = _sourceStowFrame.Key;
            int index = _sourceItems.FindIndex(item => item.Entry.Key == key);
            if (index < 0)
            {
                Fail("Reserved stow instance is no longer tracked.");
                Send(in _lastReply, true);
                return;
            }
            var item = _sourceItems[index];
            // In stow frames `BeforeQuantity` carries the hand slot that the item is stowed from,
            // not an item count.
            var next = _currentSnapshot.CaptureAfterHeldStow(
                    _sourceStowFrame.BeforeQuantity);
            int entry = FindStoredEntry(next, item.Entry.ItemId, item.Instance);
            // This is the opposite of the grant case: zero when the bucket already existed,
            // otherwise the pointer of the bucket the stow created.
            nint expectedBucket = _stowCreatedBucket ? _manager._itemsMap[item.Entry.ItemId].Pointer :
                IntPtr.Zero;
            if (!PlayerInventoryBaseline.MatchesInstance(item.Entry, item.Instance) ||
                !_currentSnapshot.ConfirmsHeldStow(
                    next, _sourceStowFrame.BeforeQuantity, entry, item.Instance,
                    expectedBucket))
            {
                Fail("Native stow readback changed exact inventory/module custody.");
                Send(in _lastReply, true);
                return;
            }
            // The tracked entry is rebuilt from its key, id, modules and module state.
            // EquipmentSlot is not copied, so it takes the value a new Entry starts with.
            _sourceItems[index] = new SourceItem(new PlayerInventoryBaseline.Entry
            {
                Key = item.Entry.Key, ItemId = item.Entry.ItemId, Quantity = 1,
                Modules = item.Entry.Modules, ModuleState = item.Entry.ModuleState
            }, item.Instance);
            _currentSnapshot = next;
            // Applied is sent here. The commit can only be accepted after this flag is set, so
            // this same call returns at the next check, and the commit's arrival pumps again.
            _sourceStowAwaitingCommit = true;
            _sourceStowExecuting = false;
            _started = Stopwatch.GetTimestamp();
            _lastReply = _sourceStowFrame with
            {
                Kind = PlayerInventoryMessage.StowApplied
            };
            Send(in _lastReply, true);
        }
        if (!_sourceStowAwaitingCommit || !_sourceStowCommitted ||
            !_currentSnapshot.ReplicatedEquipmentMatches())
            return;
        if (!Unchanged())
        {
            Fail("Native custody changed while stow publication was pending.");
            return;
        }
        var source = _sourceStowFrame with { Kind = PlayerInventoryMessage.StowCommitted };
        // Example: if the server commit arrives while the transfer is still at ReadBack, this
        // returns early. The transaction stays open, and a later pump completes it.
        if (!_nativeEquip.TryApplyAuthoritativeResult(in source, out string diagnostic))
        {
            // The atomic server pair may arrive before the bounded native replication
            // band is closed. Retain the scoped transaction until it has both ends.
            if (_nativeEquip.State == EquipmentTransfer.Stage.ReadBack)
                return;
            Fail(diagnostic);
            Send(in _lastReply, true);
            return;
        }
        // The reservation and native transfer are released only after both ends agree. The cached
        // reply becomes Settled for later commit retries.
        _sourceStowAwaitingCommit = false;
        _nativeStowReserved = false;
        _nativeEquip = null;
        _lastReply = _lastReply with { Kind = PlayerInventoryMessage.StowSettled };
        LastCompletedTransaction = _lastReply.Transaction;
        LastReceipt = new(_lastReply.Transaction, _lastReply.Key, _lastReply.ItemId,
            1, false, true) { IsEquipmentStow = true };
        RefreshEquipmentIntent();
        Detail = "Native stow and authenticated server equipment publication agree.";
        Send(in _lastReply, true);
    }

    /// <summary>
    /// Checks that the frame's key names exactly one tracked unit sitting in the named hand slot
    /// with matching modules. It then captures, admits, reserves and applies the native transfer in
    /// that order. Any step that fails stops the chain and returns false.
    /// </summary>
    private bool ApplyStow(in PlayerInventoryFrame frame)
    {
        if (InventoryFrozen || !Unchanged() || !NativeHandSlot(frame.BeforeQuantity)) return false;
        ulong key = frame.Key;
        int index = _sourceItems.FindIndex(item => item.Entry.Key == key);
        if (index < 0) return false;
        var item = _sourceItems[index];

        var native = item.Instance;
        // Native Unhand reads the slot value while the entry itself is the
        // selected object. Build the same reservation here; one exact held
        // instance is never split or reported as partially stowed.
        if (item.Quantity != 1 || item.Entry.ItemId != frame.ItemId ||
            item.Entry.EquipmentSlot != frame.BeforeQuantity || native == null ||
            native.WasCollected ||
            _inventory._equipmentSlots[frame.BeforeQuantity]?.Pointer != native.Pointer ||
            !SupportsHeldStow(native.Data) ||
            !PlayerInventoryBaseline.MatchesInstance(item.Entry, native) ||
            PlayerInventoryWire.HashModules(item.Entry.Modules) != frame.ModuleFingerprint)
            return false;

        // This is recorded before the apply, so PumpStow knows whether a new native bucket is
        // expected.
        _stowCreatedBucket = !_manager._itemsMap.ContainsKey(frame.ItemId);
        return EquipmentTransfer.TryCapture(_bridge, _inventory, native, frame.Key,
                   item.Entry.Modules, out _nativeEquip, out _) &&
               _nativeEquip.TryAdmit(EquipmentTransfer.Operation.StowHeld, out _) &&
               _nativeEquip.TryReserve(in frame, _baseline.Fingerprint,
                   NativeEquipReservationCurrent, out _) &&
               _nativeEquip.TryApply(out _);
    }

    /// <summary>
    /// Only slots 0 and 1 are hands.
    /// </summary>
    private static bool NativeHandSlot(int slot) => slot is 0 or 1;

    // Mirrors source-native constraints. Same-slot replacement and two-hand
    // items are intentionally excluded.
    private bool TryReadNativeEquipSlot(
        ItemInstance item, int requestedSlot, out int slot)
    {
        // A negative `requestedSlot` accepts the item's own slot. Example: an item for slot 1 with
        // slot 1 empty and a live one-handed item in slot 0 returns true with slot 1. The same
        // item fails if either item needs both hands.
        slot = -1;
        if (item == null || item.WasCollected || !SupportsHeldStow(item.Data)) return false;
        slot = (int)item.Data._equipmentSlot;
        if (!NativeHandSlot(slot) || requestedSlot >= 0 && requestedSlot != slot ||
            _inventory._equipmentSlots[slot] != null) return false;
        var other = _inventory._equipmentSlots[slot == 0 ? 1 : 0];
        if (other != null && (other.WasCollected || other.Data == null ||
            other.Data.WasCollected || item.Data._requiresBothHands ||
            item.Data._firstLookRequiresBothHands || other.Data._requiresBothHands))
            return false;
        return true;
    }

    /// <summary>
    /// Server side of a held equip. It follows the same order as stow, and adds Rejected, which is
    /// accepted only while the server reservation is still EquipHeld.
    /// </summary>
    private bool ReceiveServerEquip(in PlayerInventoryFrame frame)
    {
        if (frame.Kind is not PlayerInventoryMessage.EquipApplied
            and not PlayerInventoryMessage.EquipUnconfirmed
            and not PlayerInventoryMessage.EquipRejected
            and not PlayerInventoryMessage.EquipSettled)
            return false;
        if (IsFaulted || !IsArmed || !_hasPending ||
            _pending.Kind is not PlayerInventoryMessage.EquipHeld
                          and not PlayerInventoryMessage.EquipCommitted ||
            frame != _pending with { Kind = frame.Kind }) return true;

        if (frame.Kind == PlayerInventoryMessage.EquipUnconfirmed)
        {
            Fail("Native equip custody is uncertain; no replay, replacement or ledger commit is authorized.");
            return true;
        }
        if (frame.Kind == PlayerInventoryMessage.EquipRejected)
        {
            if (_pending.Kind != PlayerInventoryMessage.EquipHeld ||
                !_authority.RejectEnforcedHeldEquip(in frame, out string rejected))
            {
                Fail("Native equip rejection no longer matches a wholly unwritten server reservation.");
                return true;
            }
            // Normal native failure keeps the item in inventory with no slot write.
            _hasPending = false;
            LastCompletedTransaction = frame.Transaction;
            LastReceipt = new(frame.Transaction, frame.Key, frame.ItemId,
                1, false, false) { IsEquipmentEquip = true };
            Detail = rejected;
            return true;
        }
        if (frame.Kind == PlayerInventoryMessage.EquipApplied)
        {
            if (_pending.Kind == PlayerInventoryMessage.EquipHeld)
            {
                if (!_authority.CompleteEnforcedHeldEquip(in frame, out string committed))
                {
                    Fail(committed);
                    return true;
                }
                _pending = frame with { Kind = PlayerInventoryMessage.EquipCommitted };
                Detail = committed;
            }
            Send(in _pending, true);
            return true;
        }
        // Settled finishes only after the commit has been sent. A Settled that arrives earlier is
        // ignored.
        if (_pending.Kind != PlayerInventoryMessage.EquipCommitted)
            return true;
        if (!_authority.ConfirmEnforcedHeldEquip(in frame))
        {
            Fail("Server equip custody changed before source publication readback.");
            return true;
        }
        LastCompletedTransaction = frame.Transaction;
        LastReceipt = new(frame.Transaction, frame.Key, frame.ItemId,
            1, false, true) { IsEquipmentEquip = true };
        _hasPending = false;
        Detail = "Exact native equip, server custody and replicated equipment publication agree.";
        return true;
    }
}
