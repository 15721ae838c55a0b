/*
 * Harmony hooks that sit on the game's world pickup, world storage and static item-drop methods,
 * plus the craft exchange between a source endpoint and a server authority. Each world hook first
 * raises a shared static writer depth through EnterWriter. It then checks InventoryStorage world
 * custody and ProtectsInventory, and either lets the game method run, skips it, or hands the
 * intent to the active guard. Crafting runs as a datagram dialogue: the source sends request
 * fragments, the server assembles them, reserves a native transaction range and reports Reserved,
 * the source answers Ready, the server reports Applied, and the source checks it and answers
 * Settled. Ambiguous custody always ends in Fail rather than a retry or refund, and
 * QualifyWorldHooks verifies every target method before it returns the method and patch-name
 * pairs.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TheForest.Items;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using InventoryLayout = TheForest.Items.Inventory.PlayerInventory;
using Dortelio.Loader;

namespace Dortelio.Sons
{
    // ------------------------------------------------------------------
    // Live native custody guard.
    // ------------------------------------------------------------------

    public sealed partial class PlayerInventoryEnforcement : IDisposable
    {
        /// <summary>
        /// Prefix for the static DropItemInternal. With a StoredDrop active, the game may spawn
        /// only if the original would run and PermitSpawn accepts these arguments at the current
        /// writer depth. In that case the drop is carried into state so AfterWorldDrop can report
        /// the outcome. Without a stored drop, an unprotected inventory drops normally and a
        /// protected one is skipped. Every skipped path clears the out GameObject.
        /// </summary>
        private static bool BlockWorldDropInternal(int __0, global::Sons.Inventory.ItemInstance __1, bool __2, ref GameObject __3, int __4,
            bool __runOriginal, out DropWriterState __state)
        {
            // State starts without a drop, so the finalizer only unwinds the writer depth unless a
            // spawn is permitted below.
            EnterWriter(out bool entered);
            __state = new DropWriterState(entered, null);
            Inventory.StoredDrop stored = Inventory.StoredDrop.Active;
            if (stored != null)
            {
                // Typed issuance and the authenticated carrier have already
                // committed source custody. Suppress physical actors only.
                if (__runOriginal && stored.PermitSpawn(__0, __1, __2, __4, _writerDepth))
                {
                    __state = new DropWriterState(entered, stored);
                    return true;
                }
                // The skipped original never assigns the out actor, so it is cleared here and
                // callers see that nothing was spawned.
                __3 = null;
                return false;
            }
            if (!ProtectsInventory(LocalPlayer.Inventory)) return true;
            __3 = null;
            return false;
        }

        /// <summary>
        /// Finalizer paired with BlockWorldDropInternal. It returns the incoming exception
        /// unchanged, so a failure in the original still propagates after the stored drop has
        /// observed it.
        /// </summary>
        private static Exception AfterWorldDrop(DropWriterState __state, bool __runOriginal, Exception __exception)
        {
            try
            {
                Inventory.StoredDrop stored = __state.Drop;
                if (stored != null)
                {
                    stored.ObserveSpawn(__runOriginal, __exception);
                }
            }
            finally
            {
                // Runs in finally so the depth raised by EnterWriter is released even if
                // ObserveSpawn throws; a leaked depth would keep LocalDropReady false.
                if (__state.Entered)
                {
                    _writerDepth--;
                }
            }

            return __exception;
        }

        public bool HasPendingNativeWorldIntent => _worldSourcePending || _worldServerPending;
        public ulong LastNativeWorldIntentRequest => _worldNextRequest;
        /// <summary>
        /// &amp;&amp; binds tighter than ||: pending armour source custody always blocks, while a
        /// pending world intent blocks only when no reservation is in progress.
        /// </summary>
        internal bool BlocksNativeWorldMutation =>
            HasPendingArmourSourceCustody || HasPendingNativeWorldIntent && !_worldReserving;

        /// <summary>
        /// Server-side filter for incoming legacy world events; true means the caller should drop
        /// the event. Competing requests are rejected outright. Otherwise the event goes to the
        /// enforcement whose bridge peer matches the raising connection by server session, native
        /// pointer and connection id. A disposed or faulted match rejects everything, and a live
        /// match rejects any event its router does not classify as Unrelated. No match leaves the
        /// event alone.
        /// </summary>
        internal static bool RejectNativeWorldRequest(Bolt.Event request)
        {
            if (!BoltNetwork.isServer || !InventoryStorage.IsLegacyWorldRequest(request)) return false;
            if (InventoryStorage.RejectCompetingWorldRequest(request, out _)) return true;
            BoltConnection connection = request.RaisedBy;
            // A collected or missing connection, or a session that is not current, cannot be tied
            // to an endpoint, so the event is left to native handling.
            if (connection == null || connection.WasCollected) return false;
            ServerSession session = ServerSessions.ResolveSource(connection);
            if (session?.IsCurrent != true) return false;
            foreach (PlayerInventoryEnforcement item in Active)
            {
                ControlPeer peer = item._bridge?.Peer;
                if (item._authority != null && peer != null && peer.IsCurrent && ReferenceEquals(peer.ServerSession, session)
                    && peer.ConnectionPointer == connection.Pointer && peer.ConnectionId == connection.ConnectionId)
                {
                    if (item.IsDisposed || item.IsFaulted) return true;
                    return item.RouteNativeWorldRequest(request, out _) != InventoryStorage.RequestDisposition.Unrelated;
                }
            }
            return false;
        }

        /// <summary>
        /// Before TryBindNativeWorldRequests has stored a router, legacy world requests are
        /// rejected and all others are reported as Unrelated.
        /// </summary>
        internal InventoryStorage.RequestDisposition RouteNativeWorldRequest(Bolt.Event request, out string detail)
        {
            if (_worldRouter != null) return _worldRouter.Route(request, 0, out detail);
            detail = "Native cleanup cannot authorize inventory; the typed world route is not bound.";
            return InventoryStorage.IsLegacyWorldRequest(request)
                ? InventoryStorage.RequestDisposition.Rejected
                : InventoryStorage.RequestDisposition.Unrelated;
        }

        /// <summary>
        /// Binds the typed world router once. It must be called on the owning thread while idle,
        /// with a server authority present and no router bound, and only before world handling is
        /// retired. On success TryBindRequests writes the router straight into _worldRouter.
        /// </summary>
        internal bool TryBindNativeWorldRequests(CapsuleCollider approvedBody,
            PlayerCarrierProfile approvedProfile,
            InventoryStorage.ReadInteractionPose readInteractionPose,
            float maximumReach,
            float clearanceRadius,
            int obstructionLayers,
            out string detail)
        {
            // Preset so each early false return carries this explanation; TryBindRequests replaces
            // it once it runs.
            detail = "An idle active server inventory endpoint and approved physics policy are required.";
            if (!OnThread || _busy || _authority == null || _worldRouter != null || _worldRetired) return false;
            return InventoryStorage.TryBindRequests(_bridge, _authority, approvedBody, approvedProfile,
                readInteractionPose, maximumReach, clearanceRadius, obstructionLayers, out _worldRouter, out detail);
        }

        /// <summary>
        /// Returns a receipt only for the latest stored request id; older or unknown ids return
        /// false.
        /// </summary>
        public bool TryReadNativeWorldIntentReceipt(ulong request, out NativeWorldIntentReceipt receipt)
        {
            receipt = default;
            if (!OnThread || _worldIntentReceipt is not NativeWorldIntentReceipt value || request != value.Request)
            {
                return false;
            }

            // A source intent that is still pending can no longer settle once the endpoint is
            // disposed, faulted or retired. The copy returned is therefore marked Unconfirmed with
            // the current Detail, while the stored receipt is left as it was.
            if (_worldSourcePending && (IsDisposed || IsFaulted || _worldRetired))
            {
                value = value with
                {
                    State = NativeWorldIntentState.Unconfirmed,
                    Detail = Detail
                };
            }

            receipt = value;
            return true;
        }

        /// <summary>
        /// Server-side craft driver, called repeatedly. Phase one waits until every selection row
        /// has arrived and the queue can accept work. It then checks the fingerprint and asks the
        /// authority to reserve, ending in a clean rejection, a Fail for uncertainty, or a Reserved
        /// reply carrying the native range. Phase two polls the receipt keyed one below the first
        /// reserved transaction. For example, a range of 101..105 reads receipt 100.
        /// </summary>
        private void ProcessCraftRequest()
        {
            if (_authority == null || !_craftServerPending || _craftServerApplied) return;
            CraftReceipt receipt;
            if (!_craftServerReserved)
            {
                // _craftReceivedRows counts distinct row indexes, so equality with the array
                // length means every slot was filled exactly once.
                if (_craftReceivedRows != _craftServerRows.Length || !CanQueue) return;
                if (PlayerCraftWire.HashSelections(_craftServerRows) != _craftServerRequest.SelectionFingerprint)
                {
                    RejectCraftRequest("Craft selection fragments disagree with their complete fingerprint.");
                    return;
                }
                bool reserved = _authority.TryAuthorizeCraftRequest(in _craftServerRequest, _craftServerRows,
                    out receipt, out string detail);
                // A native authorizer may conservatively enter its
                // cross-tick pending state even without reserving a batch
                // (for example, when an exact pre-read drifts). With no
                // reserved range there is no native mutation, so this is a
                // normal reservation-free rejection, not ambiguous custody.
                if (!reserved && receipt.Transaction == 0 && !_authority.HasNativeCraftReservation)
                {
                    RejectCraftRequest(detail);
                    return;
                }
                // A failed reservation that left a transaction or a native reservation behind, or
                // a reservation reported Unconfirmed, may already have touched inventory. It
                // cannot be rejected as if nothing happened.
                if (!reserved || receipt.State == CraftState.Unconfirmed)
                {
                    Fail("Native craft reservation is uncertain: " + detail);
                    return;
                }
                _craftServerReserved = true;
                _craftStarted = Stopwatch.GetTimestamp();
                // Baseline for PumpCraftRequest, which restarts the timeout whenever completed
                // transactions advance past this value.
                _craftProgress = LastCompletedTransaction;
                _craftServerReply = _craftServerRequest with
                {
                    Kind = PlayerCraftMessage.Reserved,
                    FirstTransaction = receipt.FirstNativeTransaction,
                    LastTransaction = receipt.LastNativeTransaction
                };
                // Zero makes the next pump send the reply immediately instead of waiting out
                // RetryTicks.
                _craftSent = 0;
            }

            if (!_authority.TryReadCraftReceipt(_craftServerReply.FirstTransaction - 1, out receipt))
            {
                Fail("Reserved native craft lost its exact server receipt.");
                return;
            }
            // Any receipt state other than Unconfirmed or Applied falls through with no change, so
            // the next call polls again.
            if (receipt.State == CraftState.Unconfirmed)
            {
                _craftServerReply = _craftServerReply with { Kind = PlayerCraftMessage.Unconfirmed };
                SendCraft(in _craftServerReply);
                Fail(receipt.Detail);
                return;
            }

            if (receipt.State == CraftState.Applied)
            {
                // Applied must line up exactly: the last completed transaction equals the
                // receipt's, nothing else is pending, each selection row was removed and
                // confirmed, and at least one result was produced and confirmed.
                if (LastCompletedTransaction != receipt.LastNativeTransaction || _hasPending ||
                    receipt.ConfirmedIngredientRemovals != _craftServerRows.Length ||
                    receipt.ConfirmedIngredientRemovals != receipt.IngredientRemovals ||
                    receipt.ConfirmedResults != receipt.Results || receipt.Results <= 0)
                {
                    Fail("Craft terminal receipt does not match every exact native mutation.");
                    return;
                }

                // The flag makes later ProcessCraftRequest calls return at once. The pump keeps
                // resending Applied until the source answers Settled.
                _craftServerApplied = true;
                _craftServerReply = _craftServerReply with { Kind = PlayerCraftMessage.Applied };
                _craftStarted = Stopwatch.GetTimestamp();
                _craftSent = 0;
                Detail = "All craft mutations committed; exact source settlement is pending.";
            }
        }

        /// <summary>
        /// Clears the pending request without resetting _lastCraftRequest, so the same id cannot be
        /// reopened. A repeated Request frame matches the stored reply and gets this rejection
        /// resent.
        /// </summary>
        private void RejectCraftRequest(string detail)
        {
            _craftServerReply = _craftServerRequest with { Kind = PlayerCraftMessage.Rejected };
            _craftServerPending = false;
            Detail = detail;
            SendCraft(in _craftServerReply);
        }

        /// <summary>
        /// Periodic craft driver for both roles. Any change in progress (completed transactions on
        /// the server, received transactions on the source) restarts the timeout. Sends are
        /// throttled to one burst per RetryTicks. The source sends at most 8 fragments of up to 7
        /// rows per burst. For example, 10 rows go out as offset 0 with 7 rows and offset 7 with 3
        /// rows, and then the offset returns to 0 so the next retry starts over.
        /// </summary>
        private void PumpCraftRequest()
        {
            if (!HasPendingNativeCraftRequest) return;
            long now = Stopwatch.GetTimestamp();
            ulong progress = _authority == null ? _lastReceived : LastCompletedTransaction;
            if (progress != _craftProgress)
            {
                _craftProgress = progress;
                _craftStarted = now;
            }
            if (now - _craftStarted >= TimeoutTicks)
            {
                // Only a server that has not reserved can still decline safely; every other expiry
                // leaves custody unknown.
                if (_authority != null && !_craftServerReserved)
                {
                    RejectCraftRequest("Incomplete craft request expired before any recipe reservation or native write.");
                }
                else
                {
                    Fail("Native craft acknowledgement timed out; custody is uncertain and cannot be repeated or refunded.");
                }
                return;
            }
            if (_craftSent != 0 && now - _craftSent < RetryTicks) return;
            _craftSent = now;
            if (_authority != null)
            {
                // The server resends only the Reserved or Applied reply; before reservation it
                // stays silent and waits for fragments.
                if (_craftServerReserved) SendCraft(in _craftServerReply);
                return;
            }
            // Once reserved, the source keeps repeating Ready instead of fragments until Applied
            // or a failure arrives.
            if (_craftSourceReply.Kind == PlayerCraftMessage.Reserved)
            {
                PlayerCraftFrame ready = _craftSourceReply with { Kind = PlayerCraftMessage.Ready };
                SendCraft(in ready);
                return;
            }
            for (int item = 0; item < 8; item++)
            {
                int count = Math.Min(7, _craftSourceRows.Length - _craftSendOffset);
                var chunk = new CraftIngredient[count];
                Array.Copy(_craftSourceRows, _craftSendOffset, chunk, 0, count);
                PlayerCraftFrame fragment = _craftSourceRequest with { Offset = _craftSendOffset, Rows = chunk };
                // On a refused send the offset is kept, so the next burst resumes at the first
                // fragment that did not go out.
                if (!SendCraft(in fragment)) return;
                _craftSendOffset += count;
                if (_craftSendOffset == _craftSourceRows.Length)
                {
                    _craftSendOffset = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Serializes the frame into a fixed-length stack buffer. Returns true only when the
        /// datagram is queued. WindowFull and an inactive bridge return false without faulting so
        /// callers retry later, while any other send result faults the endpoint.
        /// </summary>
        private bool SendCraft(in PlayerCraftFrame frame)
        {
            if (_bridge?.IsGameplayActive != true) return false;
            Span<byte> payload = stackalloc byte[PlayerCraftWire.Length];
            PlayerCraftWire.Write(in frame, payload);
            DatagramSendResult result = Datagrams.Send(_bridge.Peer, payload);
            if (result == DatagramSendResult.Queued) return true;
            if (result != DatagramSendResult.WindowFull)
            {
                Fail("Native craft transport unavailable; existing custody remains held.");
            }
            return false;
        }

        /// <summary>
        /// Returns false only for datagrams that are not craft frames, so other handlers can claim
        /// them. Any craft frame is consumed, and it is dropped silently unless it comes from the
        /// bridge peer and matches the baseline plan id, generation, network id and fingerprint. A
        /// source endpoint also ignores frames while a world writer is active.
        /// </summary>
        private bool ReceiveCraft(Datagram message)
        {
            if (message == null || !PlayerCraftWire.IsFrame(message.Payload.Span)) return false;
            if (!OnThread || IsDisposed || _busy || _bridge?.IsGameplayActive != true || !IsArmed ||
                _authority == null && _writerDepth != 0 || !ReferenceEquals(message.Peer, _bridge.Peer) ||
                !PlayerCraftWire.TryRead(message.Payload.Span, out PlayerCraftFrame frame) ||
                frame.MigrationId != _baseline.Plan.Id || frame.Generation != _baseline.Plan.Generation ||
                frame.NetworkId != _bridge.NetworkId || frame.BaselineFingerprint != _baseline.Fingerprint) return true;
            // _busy blocks reentry from nested game callbacks while a frame is applied, and any
            // exception becomes a Fail.
            _busy = true;
            try
            {
                if (!Current())
                {
                    Fail("Native craft endpoint lost its exact bridge lifetime.");
                    return true;
                }
                if (_authority != null) ReceiveServerCraft(in frame);
                else ReceiveSourceCraft(in frame);
            }
            catch (Exception error)
            {
                Fail("Native craft receive failed: " + error.Message);
            }
            finally
            {
                _busy = false;
            }
            return true;
        }

        /// <summary>
        /// Server-side frame handling. Ready counts only for the exact reserved reply range and
        /// restarts the timer on first arrival. Settled ends the request only after Applied. A
        /// Request that repeats the current reply gets that reply resent. A new request opens only
        /// when idle, with a strictly higher id and no other inventory custody. Its fragments then
        /// fill the row slots.
        /// </summary>
        private void ReceiveServerCraft(in PlayerCraftFrame frame)
        {
            if (frame.Kind == PlayerCraftMessage.Ready)
            {
                if (_craftServerPending && _craftServerReserved && frame.SameRequest(in _craftServerReply) &&
                    frame.FirstTransaction == _craftServerReply.FirstTransaction &&
                    frame.LastTransaction == _craftServerReply.LastTransaction)
                {
                    if (!_craftServerReady) _craftStarted = Stopwatch.GetTimestamp();
                    _craftServerReady = true;
                }
                return;
            }
            if (frame.Kind == PlayerCraftMessage.Settled)
            {
                if (_craftServerApplied && _craftServerPending && frame.SameRequest(in _craftServerReply) &&
                    frame.FirstTransaction == _craftServerReply.FirstTransaction &&
                    frame.LastTransaction == _craftServerReply.LastTransaction)
                {
                    _craftServerPending = false;
                    Detail = "Craft custody settled by both exact peers.";
                }
                return;
            }
            if (frame.Kind != PlayerCraftMessage.Request) return;
            if (frame.SameRequest(in _craftServerReply))
            {
                SendCraft(in _craftServerReply);
                return;
            }
            if (!_craftServerPending)
            {
                if (IsFaulted || frame.Request <= _lastCraftRequest || _hasPending || _intakePending ||
                    HasNativePowerCustody || _receivedStowRequest || _receivedEquipRequest ||
                    _receivedIntakeRequest || _authority.HasNativeCraftReservation ||
                    _authority.HasNativeConsumptionReservation) return;
                _lastCraftRequest = frame.Request;
                // The header is kept without rows; later fragments are matched against it with
                // SameRequest.
                _craftServerRequest = frame with { Offset = 0, Rows = null };
                _craftServerRows = new CraftIngredient[frame.SelectionCount];
                _craftServerReceived = new bool[frame.SelectionCount];
                _craftReceivedRows = 0;
                _craftServerReserved = _craftServerApplied = _craftServerReady = false;
                _craftServerReply = default;
                _craftServerPending = true;
                _craftStarted = Stopwatch.GetTimestamp();
                _craftSent = 0;
                _craftProgress = LastCompletedTransaction;
            }

            if (!frame.SameRequest(in _craftServerRequest)) return;
            for (int item = 0; item < frame.Rows.Length; item++)
            {
                int row = frame.Offset + item;
                // A row may arrive again on a retry, but it must be identical to the first copy,
                // or the whole request is rejected.
                if (_craftServerReceived[row])
                {
                    if (_craftServerRows[row] != frame.Rows[item])
                    {
                        RejectCraftRequest("Craft request changed an already received ingredient selection.");
                        return;
                    }
                    continue;
                }
                _craftServerRows[row] = frame.Rows[item];
                _craftServerReceived[row] = true;
                _craftReceivedRows++;
                _craftStarted = Stopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// Source-side frame handling. Echoes of the source's own Request, Ready or Settled frames
        /// are ignored. After settlement, only a repeated Applied for the same range is answered,
        /// by resending Settled. While pending, a Rejected frame is accepted only before any
        /// reservation and with inventory untouched. Every later frame must keep the reserved
        /// range, and the range must be large enough.
        /// </summary>
        private void ReceiveSourceCraft(in PlayerCraftFrame frame)
        {
            if (frame.SameRequest(in _craftSourceRequest) && (frame.Kind == PlayerCraftMessage.Request ||
                frame.Kind == PlayerCraftMessage.Ready || frame.Kind == PlayerCraftMessage.Settled)) return;
            if (!_craftSourcePending)
            {
                if (_craftSourceReply.Kind == PlayerCraftMessage.Settled && frame.Kind == PlayerCraftMessage.Applied &&
                    frame.FirstTransaction == _craftSourceReply.FirstTransaction &&
                    frame.LastTransaction == _craftSourceReply.LastTransaction)
                {
                    SendCraft(in _craftSourceReply);
                }
                return;
            }
            if (frame.Kind == PlayerCraftMessage.Rejected)
            {
                if (_craftSourceReply.Kind != PlayerCraftMessage.Request || !Unchanged() ||
                    !CraftInputsMatch(false))
                {
                    Fail("Rejected craft no longer has wholly unmodified source custody.");
                    return;
                }

                _craftSourcePending = false;
                Detail = "Server declined this craft before reserving or changing inventory.";
                _craftRequestReceipt = new NativeCraftRequestReceipt(frame.Request,
                    NativeCraftRequestState.Rejected, 0, 0, 0, Detail);
                return;
            }
            // After the first reservation, the server may never move the transaction range.
            if (_craftSourceReply.Kind != PlayerCraftMessage.Request &&
                (frame.FirstTransaction != _craftSourceReply.FirstTransaction ||
                frame.LastTransaction != _craftSourceReply.LastTransaction))
            {
                Fail("Craft response changed its reserved native transaction range.");
                return;
            }
            // The span must exceed the ingredient count, so at least one result transaction
            // exists. With 3 rows, First 41 needs Last of at least 44.
            if (frame.LastTransaction - frame.FirstTransaction < (ulong)_craftSourceRows.Length)
            {
                Fail("Craft response has no complete ingredient and result transaction range.");
                return;
            }
            if (frame.Kind == PlayerCraftMessage.Unconfirmed)
            {
                Fail("Server reports uncertain native craft custody; no local retry or refund is authorized.");
                return;
            }
            if (frame.Kind == PlayerCraftMessage.Reserved)
            {
                if (_craftSourceReply.Kind == PlayerCraftMessage.Request)
                {
                    // On first reservation, the range must start above _craftSourceFloor and hold
                    // exactly one transaction per ingredient row plus one per recipe result. With
                    // 3 rows and 2 results starting at 41, Last must be 45. Inputs and the mat
                    // must also still be unchanged.
                    if (frame.FirstTransaction <= _craftSourceFloor || _craftSourceRecipe == null ||
                        frame.LastTransaction - frame.FirstTransaction + 1 !=
                            (ulong)(_craftSourceRows.Length + _craftSourceRecipe.Results.Length) ||
                        !CraftInputsMatch(false) || !CraftMatCurrent() || !Unchanged())
                    {
                        Fail("Craft reservation differs from the exact untouched mat selection.");
                        return;
                    }
                    _craftStarted = Stopwatch.GetTimestamp();
                }

                _craftSourceReply = frame;
                _craftRequestReceipt = new NativeCraftRequestReceipt(frame.Request, NativeCraftRequestState.Reserved,
                    frame.FirstTransaction - 1, frame.FirstTransaction, frame.LastTransaction,
                    "Exact server recipe reserved; native mutations and final settlement are pending.");
                PlayerCraftFrame ready = frame with { Kind = PlayerCraftMessage.Ready };
                SendCraft(in ready);
                return;
            }
            if (frame.Kind != PlayerCraftMessage.Applied) return;
            // Completion is accepted only with no grant, equip or stow in flight, with received
            // and completed transactions both at Last, and with each ingredient debited by its row
            // quantity.
            if (_hasIncomingGrant || _grantReplyQueued || SourceEquipPending || SourceStowPending ||
                _lastReceived != frame.LastTransaction || LastCompletedTransaction != frame.LastTransaction ||
                !Unchanged() || !CraftInputsMatch(true))
            {
                Fail("Craft completion does not match all retained native ingredient/result receipts.");
                return;
            }
            _craftSourcePending = false;
            _craftSourceReply = frame with { Kind = PlayerCraftMessage.Settled };
            Detail = "Native craft ingredient debits and result custody agree with the authenticated server receipt.";
            _craftRequestReceipt = new NativeCraftRequestReceipt(frame.Request, NativeCraftRequestState.Applied,
                frame.FirstTransaction - 1, frame.FirstTransaction, frame.LastTransaction, Detail);
            SendCraft(in _craftSourceReply);
        }

        /// <summary>
        /// For each selected row, finds the source item by instance key; it must still be stowed,
        /// and its quantity must equal the recorded before-value, minus the row quantity when
        /// applied is true. For example, before 5 and row quantity 2 expects 5 unapplied or 3
        /// applied. A missing item fails the match.
        /// </summary>
        private bool CraftInputsMatch(bool applied)
        {
            for (int item = 0; item < _craftSourceRows.Length; item++)
            {
                SourceItem source = null;
                foreach (SourceItem candidate in _sourceItems)
                {
                    if (candidate.Entry.Key == _craftSourceRows[item].InstanceKey)
                    {
                        source = candidate;
                        break;
                    }
                }
                if (source == null || !Stowed(source.Entry) || source.Quantity !=
                    _craftSourceBefore[item] - (applied ? _craftSourceRows[item].Quantity : 0)) return false;
            }
            return true;
        }

        internal static int WorldWriterDepth => _writerDepth;

        /// <summary>
        /// True only after hooks are installed, on the thread that installed them, and outside any
        /// hooked writer call.
        /// </summary>
        internal static bool LocalDropReady => _hooksInstalled && Environment.CurrentManagedThreadId == _hookThread && _writerDepth == 0;

        /// <summary>
        /// Carried from BlockWorldDropInternal to AfterWorldDrop through Harmony's __state: whether
        /// the depth was raised and which stored drop, if any, was permitted to spawn.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private readonly struct DropWriterState
        {
            public readonly bool Entered;
            public readonly Inventory.StoredDrop Drop;

            public DropWriterState(bool entered, Inventory.StoredDrop drop)
            {
                Entered = entered;
                Drop = drop;
            }
        }

        /// <summary>
        /// Builds the hook list. Each table entry names a target method, its prefix, two numbers
        /// and a SHA-256 hex digest, and every entry goes to QualifyBoundary with a void return
        /// type. The static drop method is checked inline against its signature, its entry address
        /// and a digest of its body. Any mismatch throws, so no partial list is returned.
        /// </summary>
        private static (MethodInfo method, string patch)[] QualifyWorldHooks()
        {
            Type pickupType = typeof(global::Sons.Gameplay.PickUp);
            Type groupType = typeof(global::Sons.Inventory.InWorldLayoutItemGroup);
            Type structureType = typeof(global::Sons.Inventory.StructureStorage);
            Type[] inputArguments = { typeof(InputAction.CallbackContext) };
            Type[] requestArguments = { typeof(int), typeof(int), typeof(global::Sons.Inventory.ItemInstance) };
            var hooks = new (MethodInfo method, string patch, int field, int size, string hash)[]
            {
                (AccessTools.Method(pickupType, "Collect", Type.EmptyTypes), nameof(BeforeWorldPickup),
                    0x033561B0, 0x290, "F655409E39256D77C0DAA4DECAF88DAEB27A5B7F4FFDC2AEBAFF3504191B003C"),
                (AccessTools.Method(typeof(global::Sons.Gameplay.ClothingPickUp), "Collect", Type.EmptyTypes), nameof(BeforeWorldPickup),
                    0x0334B3C0, 0xC0, "FA6B5138FFBD72D5E2114BEBB8688B02B834A38AA63C7FBC80952482B9C0E6A3"),
                (AccessTools.Method(typeof(global::Sons.Gameplay.GatherablePickup), "Collect", Type.EmptyTypes), nameof(BeforeWorldPickup),
                    0x03350EE0, 0x20, "DB0C467CD0A8044A0130AB134E5C916EBCC903C9112CB0096DC4C8D5D69CD649"),
                (AccessTools.Method(typeof(global::Sons.Gameplay.ZiplinePickup), "Collect", Type.EmptyTypes), nameof(BeforeWorldPickup),
                    0x03362E50, 0x100, "2144BE07F610E7FF12CBABD8138ECE6B269F1D937905905DB9E31E449C42CFD1"),
                (AccessTools.Method(groupType, "AddItem", inputArguments), nameof(BeforeWorldStorageAdd),
                    0x031DD570, 0x400, "4F37A14DDDC1AC2F4F541A7AF5771CEC3289F123882D5D2221B6826C9576853B"),
                (AccessTools.Method(groupType, "RemoveItem", inputArguments), nameof(BeforeWorldStorageRemove),
                    0x031DDAC0, 0x120, "506A1C5BD2F91E41D9DC5695C81CC54404F8DAAB4E2206764138F07F476ADF4B"),
                (AccessTools.Method(groupType, "RemoveItem", new[] { typeof(bool) }),
                    nameof(BeforeWorldStorageRemoveExplicit), 0x031DD970, 0x150,
                    "F77D8E472019C8B4EC974FAC7EFF9C874EFF340572E3621F9DDE02696ACFB4F9"),
                (AccessTools.Method(structureType, "ClientRequestAddItems", requestArguments),
                    nameof(BlockWorldStorageRequest), 0x031F0420, 0x4C0,
                    "46855C23ADEBF8206E33E491C0F916628A8BB57B8AA6CBC919952613D3BC067E"),
                (AccessTools.Method(structureType, "ClientRequestRemoveItems", requestArguments),
                    nameof(BlockWorldStorageRequest), 0x031F08E0, 0x460,
                    "8BEEF6104499C0C69D0C9B7B44BE54C251668E421811B528DD5E22806F16AA68")
            };
            // One extra slot is kept at the end for the drop boundary, which is checked separately
            // below.
            var qualified = new (MethodInfo method, string patch)[hooks.Length + 1];
            for (int item = 0; item < hooks.Length; item++)
            {
                (MethodInfo method, string patch, int field, int size, string hash) = hooks[item];
                QualifyBoundary(method, (typeof(void), field, size, hash), false);
                qualified[item] = (method, patch);
            }
            MethodInfo drop = AccessTools.Method(typeof(TheForest.Items.Inventory.PlayerInventory), nameof(TheForest.Items.Inventory.PlayerInventory.DropItemInternal),
                new[] { typeof(int), typeof(global::Sons.Inventory.ItemInstance), typeof(bool), typeof(GameObject).MakeByRefType(), typeof(int) });
            // The prefix writes parameter 3 as an out value, so the target must be static, return
            // void and have that parameter marked out.
            if (drop == null || !drop.IsStatic || drop.ReturnType != typeof(void) ||
                !drop.GetParameters()[3].IsOut)
            {
                throw new MissingMethodException("Static native drop boundary differs.");
            }
            object pointer = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(drop)?.GetValue(null);
            if (pointer is not nint nativeAddress || nativeAddress == 0)
            {
                throw new InvalidOperationException("Static native drop metadata unavailable.");
            }
            // Reads the first pointer-sized value at the method-info address as the entry point,
            // which must equal the module base plus a fixed offset and hash to a fixed digest.
            nint entry = (nint)BitConverter.ToInt64(ReadNativeMemory(nativeAddress, nint.Size), 0);
            nint game = GetModuleHandle("GameAssembly.dll");
            if (game == 0 || entry != game + 0x30E7370 || Convert.ToHexString(
                SHA256.HashData(ReadNativeMemory(entry, 0x810))) !=
                "6E80C7F2D07EBBE9D5628E3321B035B185B8B3483EE8B126D9F17E788933250F")
            {
                throw new InvalidOperationException("Static native drop body differs or is already patched.");
            }
            qualified[qualified.Length - 1] = (drop, nameof(BlockWorldDropInternal));
            return qualified;
        }

        /// <summary>
        /// Prefix for the Collect methods. A pickup whose Bolt entity is world-held is always
        /// skipped. Unprotected inventories collect normally. A protected inventory never runs the
        /// original: the pickup goes to the guard only if the original would have run and the
        /// native inventory lifecycle is not held. Exceptions fail closed and still skip.
        /// </summary>
        private static bool BeforeWorldPickup(global::Sons.Gameplay.PickUp __instance, bool __runOriginal, out bool __state)
        {
            EnterWriter(out __state);
            try
            {
                if (InventoryStorage.HasWorldCustody && __instance != null && !__instance.WasCollected &&
                    __instance && InventoryStorage.IsWorldHeld(__instance.GetComponent<BoltEntity>(), -1))
                {
                    return false;
                }
                if (!ProtectsInventory(LocalPlayer.Inventory)) return true;
                if (__runOriginal && !IsNativeInventoryLifecycleHeld(LocalPlayer.Inventory))
                    _guard?.RequestWorldPickup(__instance);
            }
            catch (Exception error)
            {
                FailWorldBoundary("Pickup", error);
            }
            // Never evaluate the original for a live protected pickup.
            return false;
        }

        private static bool BeforeWorldStorageAdd(global::Sons.Inventory.InWorldLayoutItemGroup __instance, bool __runOriginal, out bool __state)
        {
            EnterWriter(out __state);
            return CaptureWorldStorage(__instance, true, __runOriginal);
        }

        private static bool BeforeWorldStorageRemove(global::Sons.Inventory.InWorldLayoutItemGroup __instance, bool __runOriginal, out bool __state)
        {
            // RemoveItem forwards explicit-false removals to the Boolean
            // overload. Capture that hook only, never both overloads for one
            // native call, and suppress any internal duplicate.
            EnterWriter(out __state);
            return CaptureWorldStorage(__instance, false, __runOriginal);
        }

        /// <summary>
        /// Passing runOriginal &amp;&amp; !__0 means a true argument is never forwarded to the
        /// guard, but the call is still skipped when the inventory is protected.
        /// </summary>
        private static bool BeforeWorldStorageRemoveExplicit(
            global::Sons.Inventory.InWorldLayoutItemGroup __instance, bool __0, bool __runOriginal, out bool __state)
        {
            // RemoveItem(Boolean) is an exact alias of RemoveItem(): the
            // native setter only asserts when this Boolean is true. Keep the
            // wire primitive proven without emplacing acquired equipment.
            EnterWriter(out __state);
            return CaptureWorldStorage(__instance, false, __runOriginal && !__0);
        }

        /// <summary>
        /// Shared storage prefix body, keyed by the storage's Bolt entity and slot index. A
        /// world-held slot is always skipped. An unprotected inventory runs the game code. A
        /// protected one forwards a deposit or removal to the guard when allowed and always skips
        /// the original, including after an exception.
        /// </summary>
        private static bool CaptureWorldStorage(global::Sons.Inventory.InWorldLayoutItemGroup group, bool deposit, bool runOriginal)
        {
            try
            {
                if (InventoryStorage.HasWorldCustody && group != null && !group.WasCollected && group &&
                    group._storage != null && InventoryStorage.IsWorldHeld(group._storage._boltEntity, group._storage.StorageSlotIndex))
                {
                    return false;
                }
                if (!ProtectsInventory(LocalPlayer.Inventory)) return true;
                // AddItem/RemoveItem are final storage boundaries; leave
                // every non-inventory storage group outside the loader.
                if (runOriginal && !IsNativeInventoryLifecycleHeld(LocalPlayer.Inventory))
                    _guard?.RequestWorldStorage(group, deposit);
            }
            catch (Exception error)
            {
                FailWorldBoundary("Storage", error);
            }
            return false;
        }

        /// <summary>
        /// Prefix for whole-storage client requests. A protected inventory always skips them.
        /// Otherwise the request runs unless world custody holds that entity and slot, and an
        /// exception skips it after failing the boundary.
        /// </summary>
        private static bool BlockWorldStorageRequest(global::Sons.Inventory.StructureStorage __instance, out bool __state)
        {
            EnterWriter(out __state);
            if (ProtectsInventory(LocalPlayer.Inventory)) return false;
            // Do not intercept the container's other slot kinds. Once this
            // crossing is installed, no new whole-storage crossing may
            // synchronously mutate live candidate/native inventory.
            try
            {
                return !InventoryStorage.HasWorldCustody || __instance == null || __instance.WasCollected ||
                    !__instance || !InventoryStorage.IsWorldHeld(__instance._boltEntity, __instance.StorageSlotIndex);
            }
            catch (Exception error)
            {
                FailWorldBoundary("Storage request", error);
                return false;
            }
        }

        /// <summary>
        /// Logs at most one warning for each BeforeLoadCount value, so repeated failures in one
        /// loaded world do not flood the log. The guard is still told about every failure. Logging
        /// errors are swallowed so that notification always happens.
        /// </summary>
        private static void FailWorldBoundary(string boundary, Exception error)
        {
            string detail = boundary + " boundary failed closed: " + error.Message;
            int load = SaveLifecycle.State.BeforeLoadCount;
            if (_worldBoundaryFailureLoad != load)
            {
                _worldBoundaryFailureLoad = load;
                try
                {
                    RuntimeEntryPoint.LogSource?.LogWarning(detail + " (" + error.GetType().FullName +
                        "). Further world boundary failures will not be logged for this world generation.");
                }
                catch (Exception)
                {
                }
            }
            _guard?.FailWorldIntent(detail);
        }
    }
}
