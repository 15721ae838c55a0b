/*
 * Carries ordered life commands, their committed value snapshots, burning receipts and forced-drop
 * handshakes between one server endpoint and one source endpoint over datagrams, resending
 * outstanding frames on a quarter-second timer. A route is built by TryPrepareServer or
 * TryPrepareSource before gameplay starts. After that it is driven from its creating thread by
 * TryPump, while Receive only validates incoming frames and records them in fields that the next
 * pump acts on. The server reads each next command from its authority, sends the values frame
 * before the command, and acknowledges to the authority only once the source's acknowledgement
 * arrives. The source accepts only the sequence right after its last completed one, runs it
 * through its presentation and acknowledges on completion. Any exception becomes a FailureReason
 * that is kept once set and blocks further pumping and receiving.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>Owns the exact ordered life, grants, and burning route without deciding Sons health.</summary>
    internal sealed class PlayerLifeRoute : IDisposable
    {
        private readonly PlayerBridge _bridge;
        private readonly PlayerLifeAuthority _server;
        private readonly PlayerLifePresentation _source;
        /// <summary>
        /// The command in flight. On the server it is the command being delivered; on the source it
        /// is the received command waiting for or running in the presentation.
        /// </summary>
        private PlayerLifeFrame _command;
        private PlayerLifeFrame _acknowledgement;
        /// <summary>
        /// Last command the source completed, with its snapshot and burning receipt kept beside it.
        /// A resent frame with the same sequence must match these exactly, or the route fails. A
        /// Sequence of 0 means nothing has completed yet.
        /// </summary>
        private PlayerLifeFrame _completed;
        private PlayerLifeValuesFrame _values;
        private PlayerLifeValuesFrame _completedValues;
        private PlayerLifeBurnFrame _burnReceipt;
        private PlayerLifeBurnFrame _completedBurnReceipt;
        private bool _hasBurnReceipt;
        private bool _hasValues;
        private bool _hasCommand;
        private bool _begun;
        private bool _hasAcknowledgement;
        /// <summary>
        /// Set on the source when the completed command still needs its acknowledgement queued. A
        /// retried command or burning commit for the completed sequence sets it again, so the
        /// acknowledgement is resent.
        /// </summary>
        private bool _ackDue;
        private bool _registered;
        /// <summary>
        /// Guards against re-entry: TryPump sets it for the whole pump, and TrySettleForcedDrop
        /// refuses to run while it is set.
        /// </summary>
        private bool _pumping;
        /// <summary>
        /// Stopwatch timestamp of the last queued command send. 0 forces the next server pump to
        /// send right away.
        /// </summary>
        private long _sentAt;
        private PlayerLifeDropFrame _drop;
        private PlayerLifeDropFrame _completedDrop;
        /// <summary>
        /// Highest forced-drop message kind received for the pending drop, and the kind this
        /// endpoint will send next. Both are compared by enum order in the handshake.
        /// </summary>
        private PlayerLifeDropMessage _dropReceived;
        private PlayerLifeDropMessage _dropReply;
        private bool _dropPending;
        private bool _dropLocalSettled;
        private bool _dropReleased;
        private bool _dropReleaseRequested;
        /// <summary>
        /// Set on the source when a retried Prepare, Execute or Release arrives for an already
        /// completed drop. The next pump answers it with Released.
        /// </summary>
        private bool _completedDropReply;
        private long _dropSentAt;
        /// <summary>
        /// High-water transition numbers per drop kind. Any transition at or below these is treated
        /// as already consumed.
        /// </summary>
        private ulong _completedKnockDownDrop;
        private ulong _completedSwimmingDrop;

        internal bool IsDisposed { get; private set; }
        internal string FailureReason { get; private set; }
        internal PlayerLifePresentation Source => _source;
        /// <summary>
        /// True only on the creating thread, while neither disposed nor failed, and when both
        /// arguments are the very instances this route was built with.
        /// </summary>
        internal bool MatchesWaterOwner(PlayerBridge bridge, PlayerLifeAuthority server) =>
            Environment.CurrentManagedThreadId == _thread && IsDisposed == false &&
            FailureReason == null && ReferenceEquals(bridge, _bridge) && ReferenceEquals(server, _server) &&
            (server != null || _source != null);

        /// <summary>
        /// Chooses the inventory enforcement of whichever side this route serves: the source
        /// presentation when there is no server authority, otherwise the authority.
        /// </summary>
        private PlayerInventoryEnforcement ForcedInventory =>
            _server == null ? _source.ForcedInventory : _server.ForcedInventory;
        /// <summary>
        /// Captured when the constructor runs. Receive, TryPump and the forced-drop methods check
        /// it, and Dispose throws off this thread.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private PlayerLifeRoute(PlayerBridge bridge, PlayerLifeAuthority server, PlayerLifePresentation source)
        {
            _bridge = bridge;
            _server = server;
            _source = source;
        }

        /// <summary>
        /// Builds the server-side route only for a live server bridge whose gameplay has not
        /// started yet. It binds the route into the authority and the projection into the life
        /// owner, and subscribes to callbacks only after both bindings succeed.
        /// </summary>
        internal static bool TryPrepareServer(PlayerBridge bridge, PlayerLifeAuthority authority,
            PlayerStatProjection projection, out PlayerLifeRoute route, out string detail)
        {
            route = null;
            detail = "Life routing requires this bridge's exact prepared life and stat owners.";
            if (bridge?.IsServer != true || bridge.IsDisposed || bridge.IsGameplayActive ||
                authority == null || projection == null)
            {
                return false;
            }
            var next = new PlayerLifeRoute(bridge, authority, null);
            // If either binding is refused, the new route is disposed before Register runs. No
            // handlers have been attached at that point, so Dispose only marks it disposed.
            if (!authority.BindSourceRoute(bridge, next, projection) || !projection.BindLife(bridge, authority))
            {
                next.Dispose();
                return false;
            }
            next.Register();
            route = next;
            detail = "Exact server life route prepared without callbacks or publication.";
            return true;
        }

        /// <summary>
        /// Builds the source-side route for a non-server bridge before gameplay. The presentation
        /// is prepared first and becomes owned by the route, which disposes it. On success, detail
        /// keeps the text TryPrepare wrote.
        /// </summary>
        internal static bool TryPrepareSource(PlayerBridge bridge, PlayerInventoryEnforcement inventory,
            PlayerStatProjection projection, out PlayerLifeRoute route, out string detail)
        {
            route = null;
            detail = "Source life routing requires the exact retained actor and inventory owner.";
            if (bridge == null || bridge.IsServer || bridge.IsDisposed || bridge.IsGameplayActive ||
                !PlayerLifePresentation.TryPrepare(bridge, inventory, projection, out var source, out detail))
            {
                return false;
            }
            var next = new PlayerLifeRoute(bridge, null, source);
            next.Register();
            route = next;
            return true;
        }

        /// <summary>
        /// Subscribes Receive to incoming datagrams and Dispose to the bridge's retirement, so a
        /// retired bridge tears the route down. Dispose removes both handlers.
        /// </summary>
        private void Register()
        {
            Datagrams.Received += Receive;
            _bridge.Retired += Dispose;
            _registered = true;
        }

        /// <summary>
        /// Runs one step of delivery on the creating thread during a normal frame. It returns false
        /// with the failure text once the route has failed. It also returns false and does nothing
        /// when disposed, re-entered, inside a fixed-timestep callback, or before gameplay is
        /// active.
        /// </summary>
        internal bool TryPump(out string detail)
        {
            detail = FailureReason ?? "Life route is not active.";
            if (IsDisposed || FailureReason != null || _pumping || Environment.CurrentManagedThreadId != _thread ||
                !_bridge.IsGameplayActive || Time.inFixedTimeStep)
            {
                return false;
            }
            _pumping = true;
            try
            {
                RequireCurrent();
                // The forced-drop handshake is pumped before life delivery on both sides. A
                // StartDeath on the source can then release a knock-down drop that is already
                // settled.
                PumpForcedDrop();
                if (_bridge.IsServer)
                {
                    if (_hasBurnReceipt)
                    {
                        // A burning acknowledgement from the source is handed to the authority
                        // here. It reaches this field only after Receive matched it against the
                        // current command and the authority's commit. A refusal now is treated as
                        // fatal.
                        if (!_server.TryAcknowledgeBurning(this, in _burnReceipt))
                        {
                            throw new InvalidOperationException("Burning acknowledgement lost its exact server commit.");
                        }
                        _hasBurnReceipt = false;
                    }
                    if (_hasAcknowledgement)
                    {
                        // The authority may decline the acknowledgement for now. The stored
                        // acknowledgement is then kept and retried next pump, unless the authority
                        // itself has failed. On success the command slot clears, so the next
                        // command can be read.
                        if (_server.TryAcknowledgeSourceCommand(this, in _acknowledgement, out detail)) { _hasAcknowledgement = false; _hasCommand = false; _sentAt = 0; }
                        else if (_server.FailureReason != null) throw new InvalidOperationException(_server.FailureReason);
                    }
                    // A new command is read only when none is outstanding, and its committed
                    // values must be readable with it. This way each command always travels with
                    // the snapshot it was committed from.
                    if (!_hasCommand && _server.TryReadSourceCommand(out var fresh))
                    {
                        if (!_server.TryReadSourceValues(in fresh, out _values))
                        {
                            throw new InvalidOperationException("The exact committed life snapshot is unavailable.");
                        }
                        _command = fresh; _hasCommand = true;
                    }
                    // Sends on the first pump after a command is read, then again whenever
                    // RetryTicks have passed since the last queued command send.
                    if (_hasCommand && (_sentAt == 0 || Stopwatch.GetTimestamp() - _sentAt >= RetryTicks))
                    {
                        SendValues(in _values, out long valuesSentAt);
                        // The command is queued only if the values frame was queued first. When
                        // the values send hits a full window, _sentAt keeps its old value and the
                        // pair is tried again on a later pump.
                        if (valuesSentAt != 0) Send(in _command, out _sentAt);
                        // Any burning commit tied to this command is resent with every command
                        // retry. Its own send result is ignored.
                        if (_server.TryReadBurningCommit(in _command, out var burning))
                        {
                            SendBurning(in burning, out _);
                        }
                    }
                }
                else
                {
                    // The source starts a command only once both the command and its values
                    // snapshot have arrived, and only once per command. A snapshot that does not
                    // match the command is fatal.
                    if (_hasCommand && _hasValues && !_begun)
                    {
                        if (!_values.MatchesCommand(in _command))
                        {
                            throw new InvalidOperationException("Life command and committed snapshot disagree.");
                        }
                        _begun = _source.TryBegin(in _command, in _values, out detail);
                        if (_source.FailureReason != null) throw new InvalidOperationException(_source.FailureReason);
                        // Starting a death also releases the knock-down drop whose transition
                        // number equals this command's sequence. If that drop cannot be released,
                        // the route fails.
                        if (_begun && _command.Action == PlayerLifeSourceAction.StartDeath && !TryReleaseForcedDrop(
                            PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop, _command.Sequence, out detail))
                        {
                            throw new InvalidOperationException(detail);
                        }
                    }
                    // A burning commit is passed on only after the command has begun. It is
                    // offered again on every pump until the command completes.
                    if (_begun && _hasBurnReceipt && !_source.TryAcceptBurning(in _burnReceipt, out detail))
                    {
                        throw new InvalidOperationException(_source.FailureReason ?? detail);
                    }
                    if (!_source.TryPump(out detail))
                    {
                        throw new InvalidOperationException(_source.FailureReason ?? detail);
                    }
                    // Completion is noticed when the presentation's CompletedSequence reaches this
                    // command. The command, values and any burning completion are then copied into
                    // the completed slots. The working slots are cleared so the next sequence can
                    // be accepted.
                    if (_hasCommand && _begun && _source.CompletedSequence == _command.Sequence)
                    {
                        _completed = _command;
                        _completedValues = _values;
                        _completedBurnReceipt = _source.TryReadBurningCompletion(out var done) ? done : default;
                        _hasBurnReceipt = false;
                        _hasCommand = false;
                        _hasValues = false;
                        _begun = false;
                        _ackDue = true;
                    }
                    if (_ackDue)
                    {
                        // The burning receipt must be queued before the acknowledgement. If its
                        // window is full, the pump ends early with success and both are tried
                        // again next pump.
                        if (_completedBurnReceipt.IsValid)
                        {
                            SendBurning(in _completedBurnReceipt, out long receiptSentAt);
                            if (receiptSentAt == 0) return true;
                        }
                        var acknowledgement = _completed;
                        acknowledgement = acknowledgement with { Kind = PlayerLifeMessage.Acknowledgement };
                        Send(in acknowledgement, out long sentAt);
                        // _ackDue clears only when the acknowledgement was queued, so a full
                        // window leaves it set for the next pump.
                        if (sentAt != 0) _ackDue = false;
                    }
                }
                detail = "Ordered life delivery retained; only native completion advances its acknowledgement.";
                return true;
            }
            catch (Exception exception) { if (FailureReason == null) FailureReason = exception.Message; detail = FailureReason; return false; }
            finally { _pumping = false; }
        }

        /// <summary>
        /// Serializes the frame into a stack buffer of the frame's fixed length and queues it.
        /// sentAt is 0 when the window was full.
        /// </summary>
        private void Send(in PlayerLifeFrame frame, out long sentAt)
        {
            sentAt = 0;
            Span<byte> payload = stackalloc byte[PlayerLifeFrame.Length];
            frame.Write(payload);
            sentAt = SendPayload(payload, "Life transport unavailable: ");
        }

        private void SendValues(in PlayerLifeValuesFrame values, out long sentAt)
        {
            sentAt = 0;
            Span<byte> payload = stackalloc byte[PlayerLifeValuesFrame.Length];
            values.Write(payload);
            sentAt = SendPayload(payload, "Life snapshot transport unavailable: ");
        }

        private void SendBurning(in PlayerLifeBurnFrame receipt, out long sentAt)
        {
            sentAt = 0;
            Span<byte> payload = stackalloc byte[PlayerLifeBurnFrame.Length];
            receipt.Write(payload);
            sentAt = SendPayload(payload, "Burning receipt transport unavailable: ");
        }

        /// <summary>
        /// Returns 0 when the transport window is full, so the caller retries later. Any other
        /// result except Queued throws, which fails the route. On success it returns the current
        /// Stopwatch timestamp, used for retry spacing.
        /// </summary>
        private long SendPayload(ReadOnlySpan<byte> bytes, string failureMessage)
        {
            var result = Datagrams.Send(_bridge.Peer, bytes);
            if (result == DatagramSendResult.WindowFull) return 0;
            if (result != DatagramSendResult.Queued) throw new InvalidOperationException(failureMessage + result);
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Handles every datagram raised by the transport. Anything off-thread, from another peer,
        /// before gameplay is active, or after failure or disposal is ignored. Frames of none of
        /// the four life shapes are also ignored.
        /// </summary>
        private void Receive(Datagram datagram)
        {
            if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
                datagram == null || !ReferenceEquals(datagram.Peer, _bridge.Peer) || !_bridge.IsGameplayActive)
            {
                return;
            }
            bool isValues = PlayerLifeValuesFrame.Matches(datagram.Payload.Span);
            bool isBurning = PlayerLifeBurnFrame.Matches(datagram.Payload.Span);
            bool isForcedDrop = PlayerLifeDropFrame.Matches(datagram.Payload.Span);
            if (!isValues && !isBurning && !isForcedDrop && !PlayerLifeFrame.Matches(datagram.Payload.Span))
            {
                return;
            }
            try
            {
                // From here on, a stale route or actor throws. The catch turns that into
                // FailureReason rather than letting it escape the transport callback.
                RequireCurrent();
                if (isForcedDrop)
                {
                    ReceiveForcedDrop(datagram.Payload.Span);
                    return;
                }
                if (isBurning)
                {
                    // Each frame kind must carry this bridge's plan id, plan generation and
                    // network id; frames from any other migration or actor are dropped silently.
                    if (!PlayerLifeBurnFrame.TryRead(datagram.Payload.Span, out var receipt) ||
                        receipt.MigrationId != _bridge.Plan.Id || receipt.Generation != _bridge.Plan.Generation ||
                        receipt.NetworkId != _bridge.NetworkId)
                    {
                        return;
                    }
                    if (_bridge.IsServer)
                    {
                        // The server keeps a burning acknowledgement only when it matches the
                        // outstanding command and the same commit the authority still reports.
                        if (receipt.Kind != PlayerLifeBurnMessage.Acknowledgement || !_hasCommand ||
                            !receipt.MatchesCommand(in _command) || !_server.TryReadBurningCommit(in _command, out var committed) ||
                            !committed.SameCommit(in receipt))
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (receipt.Kind != PlayerLifeBurnMessage.Commit) return;
                        // A commit for the already completed sequence must equal the stored
                        // completed receipt. If it does, it re-arms the acknowledgement, because
                        // the server evidently did not see it.
                        if (_completed.Sequence != 0 && receipt.Sequence == _completed.Sequence)
                        {
                            if (!_completedBurnReceipt.IsValid || !_completedBurnReceipt.SameCommit(in receipt))
                            {
                                throw new InvalidOperationException("A completed burning receipt changed on retry.");
                            }
                            _ackDue = true;
                            return;
                        }
                        // Only the next sequence is accepted. For example, with CompletedSequence
                        // 4, a commit for 5 is kept and one for 6 is dropped until 5 completes.
                        if (receipt.Sequence != _source.CompletedSequence + 1) return;
                    }
                    // Resending an outstanding receipt with different content is fatal, while an
                    // identical resend is harmless.
                    if (_hasBurnReceipt && _burnReceipt != receipt)
                    {
                        throw new InvalidOperationException("An unfinished burning receipt changed on retry.");
                    }
                    _burnReceipt = receipt; _hasBurnReceipt = true;
                    return;
                }
                if (isValues)
                {
                    // Value snapshots flow only from server to source, so a server route ignores
                    // them.
                    if (_bridge.IsServer || !PlayerLifeValuesFrame.TryRead(datagram.Payload.Span, out var values) ||
                        values.MigrationId != _bridge.Plan.Id || values.Generation != _bridge.Plan.Generation ||
                        values.NetworkId != _bridge.NetworkId)
                    {
                        return;
                    }
                    // A resent snapshot for the completed sequence must be identical to the one
                    // kept. It needs no reply because the command retry re-arms the
                    // acknowledgement.
                    if (values.Sequence == _completed.Sequence && _completed.Sequence != 0)
                    {
                        if (values != _completedValues)
                        {
                            throw new InvalidOperationException("A completed life snapshot changed on retry.");
                        }
                        return;
                    }
                    if (values.Sequence != _source.CompletedSequence + 1)
                    {
                        return;
                    }
                    if (_hasValues && values != _values)
                    {
                        throw new InvalidOperationException("An unfinished life snapshot changed on retry.");
                    }
                    _values = values;
                    _hasValues = true;
                    return;
                }
                if (!PlayerLifeFrame.TryRead(datagram.Payload.Span, out var frame) ||
                    frame.MigrationId != _bridge.Plan.Id || frame.Generation != _bridge.Plan.Generation ||
                    frame.NetworkId != _bridge.NetworkId) return;
                if (_bridge.IsServer)
                {
                    // The server keeps an acknowledgement only when it is for exactly the
                    // outstanding command. TryPump then reports it to the authority.
                    if (frame.Kind != PlayerLifeMessage.Acknowledgement || !_hasCommand || !_command.SameCommand(in frame)) return;
                    _acknowledgement = frame; _hasAcknowledgement = true; return;
                }
                if (frame.Kind != PlayerLifeMessage.Command) return;
                // A resent command for the completed sequence must match the completed one. It
                // re-arms the acknowledgement so the server can stop retrying.
                if (frame.Sequence == _completed.Sequence && _completed.Sequence != 0)
                {
                    if (!_completed.SameCommand(in frame)) throw new InvalidOperationException("A completed life command changed on retry.");
                    _ackDue = true; return;
                }
                // Same next-sequence rule as snapshots and burning. A different command under the
                // current pending sequence is fatal.
                if (frame.Sequence != _source.CompletedSequence + 1) return;
                if (_hasCommand && !_command.SameCommand(in frame)) throw new InvalidOperationException("An unfinished life command changed on retry.");
                _command = frame; _hasCommand = true;
            }
            catch (Exception exception) { if (FailureReason == null) FailureReason = exception.Message; }
        }

        /// <summary>
        /// Throws unless the bridge is alive, still resolves a current target, and this side's
        /// owner, the authority or the presentation, is neither disposed nor failed.
        /// </summary>
        private void RequireCurrent()
        {
            if (_bridge.IsDisposed || !_bridge.TryReadCurrentTarget(out _) ||
                (_bridge.IsServer ? _server.IsDisposed || _server.FailureReason != null :
                    _source.IsDisposed || _source.FailureReason != null))
            {
                throw new InvalidOperationException("The exact life route or actor retired.");
            }
        }

        /// <summary>
        /// Callable only on the creating thread and idempotent. It detaches both handlers if they
        /// were attached and disposes the owned presentation. The server authority is left as it
        /// is.
        /// </summary>
        public void Dispose()
        {
            if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Dispose life routing on the game thread.");
            if (IsDisposed) return;
            IsDisposed = true;
            if (_registered) { Datagrams.Received -= Receive; _bridge.Retired -= Dispose; _registered = false; }
            _source?.Dispose();
        }

        internal bool HasPendingForcedTransition => _dropPending;
        /// <summary>
        /// True while a forced drop of the knock-down kind is still in its handshake.
        /// </summary>
        internal bool HasPendingDowningDrop => _dropPending &&
            _drop.DropKind == PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop;

        /// <summary>
        /// Server-only entry for a forced drop. The first call for a new transition asks the
        /// inventory's held-only route for admission and a request, then arms the handshake. Later
        /// calls return true only once the source reported Settled, this side settled locally, no
        /// release has started, and the inventory confirms the settlement.
        /// </summary>
        internal bool TrySettleForcedDrop(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            detail = FailureReason ?? "Forced transition awaits both endpoint receipts and the real world route.";
            // A transition number of 0 is never accepted. The same holds for kinds that
            // PlayerHeldOnlyAuthority.IsForcedDrop rejects, and for calls made during a pump.
            if (_server == null || IsDisposed || FailureReason != null || _pumping ||
                Environment.CurrentManagedThreadId != _thread || !_bridge.IsGameplayActive ||
                !PlayerHeldOnlyAuthority.IsForcedDrop(kind) || transition == 0)
            {
                return false;
            }
            RequireCurrent();
            // Built with kind Prepare only so it can be compared by SameTransition;
            // BeginForcedDrop sets the stored kind itself.
            var candidate = new PlayerLifeDropFrame(PlayerLifeDropMessage.Prepare, _bridge.Plan.Id,
                _bridge.Plan.Generation, _bridge.NetworkId, _server.LifeGeneration, transition, kind);
            if (!_dropPending)
            {
                // A transition that was already completed must drain without
                // admitting a second life mutation.
                if (transition <= (kind == PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop
                    ? _completedKnockDownDrop : _completedSwimmingDrop))
                {
                    detail = "This forced transition was already consumed; it cannot authorize another mutation.";
                    return false;
                }
                var route = ForcedInventory?.HeldOnlyRoute;
                // Ask the exact source route for admission before the first
                // prepare; a reject must not arm or complete the mutation.
                if (route == null || !route.TryReadForcedDropAdmission(out detail) ||
                    !route.TryRequestForcedDrop(kind, transition, out detail)) return false;
                BeginForcedDrop(in candidate);
            }
            // A different transition while one is pending is refused rather than replacing it. The
            // caller must wait for the pending drop to finish.
            if (!_drop.SameTransition(in candidate) || _dropReleaseRequested || _dropReleased ||
                _dropReceived < PlayerLifeDropMessage.Settled ||
                !_dropLocalSettled) return false;
            return ForcedInventory.TryReadHeldOnlyForcedDropSettlement(kind, transition, out detail);
        }

        /// <summary>
        /// Releases the settled drop exactly once through the held-only route, then resets the send
        /// timer so the next pump reacts at once. The server also needs the source's Settled
        /// receipt first and then starts sending Release; the source waits for that Release before
        /// replying Released.
        /// </summary>
        internal bool TryReleaseForcedDrop(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            detail = FailureReason ?? "Release requires the exact settled forced transition and its owning commit.";
            if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
                !_dropPending || _drop.DropKind != kind || _drop.Transition != transition ||
                !_dropLocalSettled || (_server != null &&
                    _dropReceived < PlayerLifeDropMessage.Settled)) return false;
            RequireCurrent();
            // A repeated call after a successful release skips the inventory call and succeeds
            // again.
            if (!_dropReleased && !ForcedInventory.HeldOnlyRoute.TryReleaseForcedDrop(
                kind, transition, out detail)) return false;
            _dropReleased = true;
            if (_server != null) _dropReleaseRequested = true;
            _dropSentAt = 0;
            return true;
        }

        /// <summary>
        /// Source-only check that the given drop is pending, settled locally, not yet released, and
        /// confirmed settled by the inventory.
        /// </summary>
        internal bool HasSettledForcedDrop(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition) =>
            _source != null && !IsDisposed && FailureReason == null &&
            Environment.CurrentManagedThreadId == _thread && _dropPending && !_dropReleased &&
            _drop.DropKind == kind && _drop.Transition == transition && _dropLocalSettled &&
            ForcedInventory.TryReadHeldOnlyForcedDropSettlement(kind, transition, out _);

        /// <summary>
        /// Starts a fresh handshake for one transition: both message slots are cleared, the timer
        /// is reset, and the presentation is told forced work is pending.
        /// </summary>
        private void BeginForcedDrop(in PlayerLifeDropFrame request)
        {
            _drop = request; _drop = _drop with { Kind = PlayerLifeDropMessage.Prepare };
            _dropPending = true;
            _dropReceived = _dropReply = default(PlayerLifeDropMessage);
            _dropLocalSettled = _dropReleased = _dropReleaseRequested = false;
            _dropSentAt = 0;
            if (_source != null) _source.HasPendingForcedWork = true;
        }

        /// <summary>
        /// Advances the pending forced drop by one step. If the inventory endpoint is gone or
        /// faulted, it throws. It first answers any retried message for a completed drop, then
        /// picks this side's next message from what was last received. It sends that message when
        /// nothing was sent yet, when a new message arrived, or when RetryTicks have passed.
        /// </summary>
        private void PumpForcedDrop()
        {
            var inventory = ForcedInventory;
            var route = inventory?.HeldOnlyRoute;
            if (_dropPending && (route == null || inventory.IsDisposed || inventory.IsFaulted ||
                route.ForcedFailure != null))
            {
                throw new InvalidOperationException(route?.ForcedFailure ??
                    "Forced transition lost its exact inventory endpoint.");
            }
            // The Released reply for a completed drop is resent until one send is queued.
            if (_completedDropReply)
            {
                var reply = _completedDrop;
                reply = reply with { Kind = PlayerLifeDropMessage.Released };
                SendForcedDrop(in reply, out long releaseSentAt);
                if (releaseSentAt != 0) _completedDropReply = false;
            }
            if (!_dropPending) return;
            if (_server != null)
            {
                // Once release is requested, the server keeps sending Release until the source's
                // Released arrives, and that arrival completes the drop.
                if (_dropReleaseRequested)
                {
                    if (_dropReceived == PlayerLifeDropMessage.Released)
                    {
                        CompleteForcedDrop();
                        return;
                    }
                    _dropReply = PlayerLifeDropMessage.Release;
                }
                else if (_dropReceived >= PlayerLifeDropMessage.Prepared &&
                    route.TryArmForcedDrop(_drop.DropKind, _drop.Transition, out _))
                {
                    // Local settlement is read fresh on each pump after arming;
                    // TrySettleForcedDrop needs it true together with the source's Settled.
                    _dropLocalSettled = route.TryReadForcedDropSettlement(
                        _drop.DropKind, _drop.Transition, out _);
                    _dropReply = PlayerLifeDropMessage.Execute;
                }
                else _dropReply = PlayerLifeDropMessage.Prepare;
            }
            else
            {
                // After a release, the source waits for the server's Release. It completes its
                // side only when its Released reply was queued, and later retries are answered
                // from _completedDrop.
                if (_dropReleased)
                {
                    if (_dropReceived != PlayerLifeDropMessage.Release) return;
                    var done = _drop; done = done with { Kind = PlayerLifeDropMessage.Released };
                    SendForcedDrop(in done, out long sentAt);
                    if (sentAt != 0) CompleteForcedDrop();
                    return;
                }
                // The source renews its held-route request on every pump; a refusal means the
                // endpoint can no longer carry this transition and fails the route.
                if (!route.TryRequestForcedDrop(_drop.DropKind, _drop.Transition, out string requestDetail))
                {
                    throw new InvalidOperationException(requestDetail);
                }
                // After Execute the source arms locally and reports Settled once the settlement
                // reads true, reporting Prepared until then.
                if (_dropReceived >= PlayerLifeDropMessage.Execute)
                {
                    if (!route.TryArmForcedDrop(_drop.DropKind, _drop.Transition, out _)) return;
                    _dropLocalSettled = route.TryReadForcedDropSettlement(_drop.DropKind, _drop.Transition, out _);
                    _dropReply = _dropLocalSettled ? PlayerLifeDropMessage.Settled : PlayerLifeDropMessage.Prepared;
                }
                else if (route.TryReadForcedDropPrepared(_drop.DropKind, _drop.Transition, out _))
                {
                    _dropReply = PlayerLifeDropMessage.Prepared;
                }
            }
            // Nothing goes out while no reply is chosen. A chosen reply is resent only after
            // RetryTicks, and ReceiveForcedDrop clears the timer when a higher message arrives.
            if (_dropReply == default(PlayerLifeDropMessage) || (_dropSentAt != 0 &&
                Stopwatch.GetTimestamp() - _dropSentAt < RetryTicks)) return;
            var frame = _drop; frame = frame with { Kind = _dropReply };
            SendForcedDrop(in frame, out _dropSentAt);
        }

        /// <summary>
        /// Closes the handshake. The finished frame is kept for answering retries, and its
        /// transition becomes the new high-water mark for its kind, so that transition and any
        /// earlier one are refused.
        /// </summary>
        private void CompleteForcedDrop()
        {
            _completedDrop = _drop;
            _dropPending = false;
            _dropSentAt = 0;
            if (_drop.DropKind == PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop)
                _completedKnockDownDrop = _drop.Transition;
            else
                _completedSwimmingDrop = _drop.Transition;
            if (_source != null) _source.HasPendingForcedWork = false;
        }

        /// <summary>
        /// Records an incoming forced-drop message after checking its identity fields. The server
        /// accepts only Prepared, Settled and Released for the pending transition. Settled counts
        /// only after it sent Execute, and Released only after it requested release.
        /// </summary>
        private void ReceiveForcedDrop(ReadOnlySpan<byte> bytes)
        {
            if (!PlayerLifeDropFrame.TryRead(bytes, out var frame) ||
                frame.MigrationId != _bridge.Plan.Id || frame.Generation != _bridge.Plan.Generation ||
                frame.NetworkId != _bridge.NetworkId)
            {
                return;
            }
            if (_server != null)
            {
                if (!_dropPending || !_drop.SameTransition(in frame) ||
                    frame.Kind is not (PlayerLifeDropMessage.Prepared or
                        PlayerLifeDropMessage.Settled or PlayerLifeDropMessage.Released) ||
                    ((frame.Kind == PlayerLifeDropMessage.Settled &&
                        _dropReply < PlayerLifeDropMessage.Execute)) ||
                    ((frame.Kind == PlayerLifeDropMessage.Released && !_dropReleaseRequested)))
                {
                    return;
                }
            }
            else
            {
                switch (frame.Kind)
                {
                case PlayerLifeDropMessage.Prepare:
                case PlayerLifeDropMessage.Execute:
                case PlayerLifeDropMessage.Release:
                    // A retried server message for the drop just completed is answered again with
                    // Released on the next pump.
                    if (_completedDrop.IsValid && _completedDrop.SameTransition(in frame))
                    {
                        _completedDropReply = true;
                        return;
                    }
                    // Transitions at or below the completed high-water mark for their kind are
                    // stale and ignored.
                    if (frame.Transition <= (frame.DropKind ==
                        PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop
                            ? _completedKnockDownDrop : _completedSwimmingDrop))
                    {
                        return;
                    }
                    if (!_dropPending)
                    {
                        // Only a Prepare that the presentation allows for its life generation,
                        // kind and transition can open a new drop. Execute or Release with nothing
                        // pending are ignored.
                        if (frame.Kind != PlayerLifeDropMessage.Prepare ||
                            !_source.CanPrepareForcedDrop(frame.LifeGeneration,
                                frame.DropKind, frame.Transition)) return;
                        // Start the exact source wrapper here; the next pump
                        // admits and settles it locally.
                        if (ForcedInventory.HeldOnlyRoute == null ||
                            !ForcedInventory.HeldOnlyRoute.TryRequestForcedDrop(
                                frame.DropKind, frame.Transition, out string requestDetail))
                        {
                            throw new InvalidOperationException(
                                "The ordered forced transition lost its source held endpoint.");
                        }
                        BeginForcedDrop(in frame);
                    }
                    // Once a drop is pending, any message for another transition is fatal rather
                    // than ignored.
                    if (!_drop.SameTransition(in frame))
                    {
                        throw new InvalidOperationException(
                            "An unfinished forced transition cannot be replaced by another life/water edge.");
                    }
                    // A Release that arrives before local settlement is not recorded, so the
                    // server keeps resending it until the source can act on it.
                    if (frame.Kind == PlayerLifeDropMessage.Release && !_dropLocalSettled) return;
                    break;
                default:
                    return;
                }
            }
            // The received kind only moves forward in enum order, so late duplicates cannot step
            // the handshake back. A step forward clears the timer so the reply goes out on the
            // next pump.
            if (frame.Kind > _dropReceived)
            {
                _dropReceived = frame.Kind;
                _dropSentAt = 0;
            }
        }

        private void SendForcedDrop(in PlayerLifeDropFrame frame, out long sentAt)
        {
            sentAt = 0;
            Span<byte> payload = stackalloc byte[PlayerLifeDropFrame.Length];
            frame.Write(payload);
            sentAt = SendPayload(payload, "Forced life/water transport unavailable: ");
        }
        /// <summary>
        /// A quarter of a second in Stopwatch ticks. The Max keeps it at least one tick when
        /// Stopwatch.Frequency is below 4.
        /// </summary>
        private static readonly long RetryTicks = Math.Max(1, Stopwatch.Frequency / 4);
    }
}
