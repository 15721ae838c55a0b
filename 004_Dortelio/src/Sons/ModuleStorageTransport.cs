/*
 * Provides ordered, acknowledged delivery of byte payloads of up to 2 MiB to each peer over
 * Datagrams, splitting every payload into 224-byte fragments behind a 32-byte header. TrySend
 * queues a copy of the payload per peer. Tick, which must run on the constructing thread, checks
 * deadlines, hands fully received messages to the received callback, then round-robins Pump over
 * peers to emit acks, completion frames and data fragments within per-tick send budgets.
 * OnReceived parses incoming frames and routes data to ReceiveData and acks or completions to
 * ReceiveAck, which slide per-message windows of 32 fragments. Protocol violations, deadlines and
 * most send failures stop the peer, free its memory budget and report the reason once through the
 * failed callback, unless Forget or Dispose caused the stop.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Dortelio.Sons;

internal sealed partial class ModuleStorageTransport : IDisposable
{
    /// <summary>
    /// Largest accepted payload, 2 MiB; at 224 bytes per fragment it spans 9,363 fragments.
    /// </summary>
    internal const int MaxPayloadBytes = 2097152;
    /// <summary>
    /// Cap on _retainedBytes, the estimated memory held by queued, partly received and recently
    /// completed messages across all peers.
    /// </summary>
    internal const int MaxRetainedBytes = 16777216;
    /// <summary>
    /// Limits both _peers and RetiredPeers, and sizes the per-tick snapshot array.
    /// </summary>
    internal const int MaxPeers = 128;
    /// <summary>
    /// Only the head of each queue is transmitted, so at most three messages wait per peer and they
    /// go out one at a time in order.
    /// </summary>
    internal const int MaxQueuedMessagesPerPeer = 3;
    /// <summary>
    /// Sliding-window width in fragments for both sending and receiving; also the bit width of an
    /// ack mask.
    /// </summary>
    const int WindowFragments = 32;
    /// <summary>
    /// Sends per fragment, or per final-fragment probe, after which the peer is stopped.
    /// </summary>
    const int MaxAttempts = 16;
    const long RetryMilliseconds = 1000;
    /// <summary>
    /// Lifetime of a message in either direction, and how long a completion record is kept to
    /// recognise repeated frames.
    /// </summary>
    const long DeadlineMilliseconds = 120000;
    /// <summary>
    /// Completion records remembered per direction; the oldest is evicted when a fifth arrives.
    /// </summary>
    const int MaxCompletionsPerDirection = 4;
    /// <summary>
    /// Per-tick budgets: each peer gets at most four Pump calls, and all peers together at most 32
    /// send attempts.
    /// </summary>
    const int MaxSendsPerPeerPerTick = 4;
    const int MaxSendsPerTick = 32;
    /// <summary>
    /// Baseline charged to _retainedBytes from the start, leaving 15 MiB for messages.
    /// </summary>
    const int FixedRetainedBytes = 1048576;
    /// <summary>
    /// Bookkeeping estimates added to each message's charge; 256 also equals the largest valid
    /// frame, header plus one fragment, which TryReadHeader uses as its size limit.
    /// </summary>
    const int OutboundOverheadBytes = 1024;
    const int InboundOverheadBytes = 256;
    /// <summary>
    /// Static so peers retired by one instance stay refused by the next; entries are pruned once a
    /// peer is no longer current.
    /// </summary>
    static readonly HashSet<ControlPeer> RetiredPeers = new();
    /// <summary>
    /// The live instance; the constructor refuses a second one until Dispose, or the tick it ran
    /// inside, clears this.
    /// </summary>
    static ModuleStorageTransport _owner;
    readonly Dictionary<ControlPeer, PeerState> _peers = new();
    readonly Action<ControlPeer, byte[]> _received;
    readonly Action<ControlPeer, string> _failed;
    readonly int _threadId;
    readonly Queue<(ControlPeer, string)> _rejected = new();
    /// <summary>
    /// Snapshot of peers for Tick so callbacks and removals cannot disturb enumeration of _peers;
    /// GetPeer keeps the count within MaxPeers.
    /// </summary>
    readonly PeerState[] _tickPeers = new PeerState[MaxPeers];
    /// <summary>
    /// Round-robin cursor into the snapshot, so a tick that runs out of budget resumes with the
    /// next peer.
    /// </summary>
    int _nextPeer;
    int _retainedBytes = FixedRetainedBytes;
    /// <summary>
    /// Reentrancy flags: Tick does nothing while a receive is in progress, and OnReceived ignores
    /// nested datagrams.
    /// </summary>
    bool _ticking;
    bool _receiving;
    bool _disposed;
    /// <summary>
    /// Every frame starts with this value in little-endian order; other datagrams are ignored.
    /// </summary>
    const uint Magic = 0x544D534D;
    const byte Version = 1;
    /// <summary>
    /// Header plus the largest fragment is 256 bytes.
    /// </summary>
    const int HeaderBytes = 32;
    const int FragmentBytes = 224;
    const int FingerprintBytes = 32;

    /// <summary>
    /// Data carries one fragment; Ack reports receive progress; Complete tells the sender the whole
    /// message reached the received callback.
    /// </summary>
    enum FrameKind : byte
    {
        Data = 1,
        Ack = 2,
        Complete = 3,
    }

    /// <summary>
    /// Everything kept for one peer. Once Stopped it stays so, refusing sends and traffic, until it
    /// is removed after the peer stops being current.
    /// </summary>
    sealed class PeerState(ControlPeer peer)
    {
        internal readonly ControlPeer Peer = peer;
        internal readonly Queue<Outbound> Outgoing = new(MaxQueuedMessagesPerPeer);
        /// <summary>
        /// Message being assembled; only one at a time.
        /// </summary>
        internal Inbound Incoming;
        internal readonly List<Completion> ReceivedCompletions = new(MaxCompletionsPerDirection);
        internal readonly List<Completion> SentCompletions = new(MaxCompletionsPerDirection);
        /// <summary>
        /// Id of the last queued message; ids start at 1 because 0 is rejected on the wire.
        /// </summary>
        internal ulong NextSendId;
        /// <summary>
        /// Id of the last dispatched message; the next inbound message must use the following id.
        /// </summary>
        internal ulong LastReceivedId;
        internal bool Stopped;
        /// <summary>
        /// Set by Stop and cleared when the failure is reported or deliberately suppressed.
        /// </summary>
        internal bool FailurePending;
        internal string Failure;
    }

    /// <summary>
    /// Sender-side state of one queued message. Fragments below Base are acknowledged, Base..Next-1
    /// are in flight, and the per-fragment arrays are rings indexed by fragment % 32, which works
    /// because Next never exceeds Base + 32.
    /// </summary>
    sealed class Outbound
    {
        internal readonly ulong Id;
        internal readonly byte[] Bytes;
        internal readonly long Deadline;
        /// <summary>
        /// Bytes charged to _retainedBytes, released on completion or Stop.
        /// </summary>
        internal readonly int Retained;
        internal readonly int Count;
        internal int Base;
        internal int Next;
        /// <summary>
        /// Resend count of the last fragment once every fragment is acknowledged but no Complete
        /// has arrived.
        /// </summary>
        internal int LastAttempts;
        internal long LastSent;
        internal readonly long[] SentAt = new long[WindowFragments];
        internal readonly byte[] Attempts = new byte[WindowFragments];
        internal readonly bool[] Acked = new bool[WindowFragments];

        internal Outbound(ulong id, byte[] bytes, long deadline, int retained)
        {
            Id = id;
            Bytes = bytes;
            Deadline = deadline;
            Retained = retained;
            Count = FragmentCount(bytes.Length);
        }
    }

    /// <summary>
    /// Receiver-side state of one message: Base is the first fragment not yet seen, and
    /// Fingerprints holds a SHA-256 digest per fragment that outlives delivery inside a Completion.
    /// </summary>
    sealed class Inbound
    {
        internal readonly ulong Id;
        internal readonly long Deadline;
        internal readonly int Retained;
        internal readonly int Count;
        internal readonly byte[] Bytes;
        internal readonly bool[] Seen;
        internal readonly byte[] Fingerprints;
        internal int Base;
        /// <summary>
        /// Set by every data frame, duplicates included, so Pump answers with a fresh ack.
        /// </summary>
        internal bool AckPending;

        internal Inbound(Header header, long deadline, int retained)
        {
            Id = header.Id;
            Deadline = deadline;
            Retained = retained;
            Count = header.Count;
            Bytes = new byte[header.Length];
            Seen = new bool[Count];
            Fingerprints = new byte[Count * FingerprintBytes];
        }
    }

    /// <summary>
    /// Record of a finished message in one direction, used to answer late or repeated frames;
    /// received records keep the fragment fingerprints, sent ones have none. Pending means a
    /// Complete frame is owed to the peer.
    /// </summary>
    sealed class Completion(ulong id, int length, long expires, byte[] fingerprints)
    {
        internal readonly ulong Id = id;
        internal readonly int Length = length;
        internal readonly long Expires = expires;
        internal readonly byte[] Fingerprints = fingerprints;
        internal bool Pending;
    }

    /// <summary>
    /// Decoded frame header. For Data, Index is the fragment; for Ack it is the first fragment not
    /// yet received and Mask bit b marks Index + b as received; for Complete it equals the fragment
    /// count.
    /// </summary>
    readonly record struct Header(FrameKind Kind, ulong Id, int Length, int Index, uint Mask)
    {
        internal int Count => FragmentCount(Length);
    }

    internal ModuleStorageTransport(Action<ControlPeer, byte[]> received, Action<ControlPeer, string> failed)
    {
        ArgumentNullException.ThrowIfNull(received);
        ArgumentNullException.ThrowIfNull(failed);
        // Only one instance may hold the static owner slot.
        if (_owner != null)
        {
            throw new InvalidOperationException("Module storage transport already has an owner.");
        }
        // Tick, Forget and Dispose throw on other threads; TrySend and OnReceived refuse quietly.
        _threadId = Environment.CurrentManagedThreadId;
        _received = received;
        _failed = failed;
        RetiredPeers.RemoveWhere(peer => !peer.IsCurrent);
        _owner = this;
        // Frames arrive through this handler until Dispose unsubscribes it.
        Datagrams.Received += OnReceived;
    }

    /// <summary>
    /// Queues a copy of payload for peer and returns true, or returns false with a reason in
    /// detail; true only means queued, not delivered. Some failures stop the peer, after which
    /// every later call returns its stored failure.
    /// </summary>
    internal bool TrySend(ControlPeer peer, byte[] payload, out string detail)
    {
        if (!OnOwnerThread)
        {
            detail = "WrongThread";
            return false;
        }
        if (_disposed)
        {
            detail = "Disposed";
            return false;
        }
        if (!IsEnrolled(peer))
        {
            // A known peer that lost enrollment is stopped so its failure gets reported.
            if (peer != null && _peers.TryGetValue(peer, out var offline))
            {
                Stop(offline, "PeerUnavailable");
            }
            detail = "PeerUnavailable";
            return false;
        }
        // Creates state on first use; null means the peer is retired or the peer limit is full.
        var state = GetPeer(peer);
        if (state == null)
        {
            detail = "PeerStoppedOrLimitReached";
            return false;
        }
        if (state.Stopped)
        {
            detail = state.Failure;
            return false;
        }
        // An empty or oversized payload stops the peer, not just this call.
        if (payload is not { Length: >= 1 and <= MaxPayloadBytes })
        {
            detail = "InvalidPayload";
            Stop(state, detail);
            return false;
        }
        long now = Environment.TickCount64;
        ExpireCompletions(state, now);
        // A full queue is a temporary refusal; the peer keeps running.
        if (state.Outgoing.Count >= MaxQueuedMessagesPerPeer)
        {
            detail = "QueueWindowFull";
            return false;
        }
        // Ids cannot wrap, since the receiver requires each id to be exactly one more than the
        // last.
        if (state.NextSendId == ulong.MaxValue)
        {
            detail = "MessageIdLimitReached";
            Stop(state, detail);
            return false;
        }
        // Example: a 1,000-byte payload charges 2,024 bytes until the message completes or the
        // peer stops.
        var retained = payload.Length + OutboundOverheadBytes;
        if (!Reserve(retained))
        {
            detail = "QueueWindowFull";
            return false;
        }
        try
        {
            // Cloned so later changes by the caller do not alter fragments still to be sent.
            var outbound = new Outbound(
                state.NextSendId + 1,
                (byte[])payload.Clone(),
                now + DeadlineMilliseconds,
                retained);
            state.Outgoing.Enqueue(outbound);
            state.NextSendId = outbound.Id;
            detail = "Queued; delivery and application commit are pending";
            return true;
        }
        catch (Exception ex)
        {
            // Undo the reservation so the budget stays balanced.
            Release(retained);
            detail = "QueueFailed: " + ex.GetType().Name;
            Stop(state, detail);
            return false;
        }
    }

    /// <summary>
    /// Drives the transport: first checks every peer's enrollment and deadlines and dispatches
    /// finished messages, then sends within the budgets, then reports peers rejected by GetPeer.
    /// Skipped when disposed, already ticking, or inside a receive.
    /// </summary>
    internal void Tick()
    {
        RequireOwnerThread();
        if (_disposed || _ticking || _receiving)
        {
            return;
        }
        _ticking = true;
        var active = 0;
        try
        {
            RetiredPeers.RemoveWhere(peer => !peer.IsCurrent);
            // Copy to the snapshot so callbacks that add or remove peers cannot break this
            // enumeration.
            foreach (var state in _peers.Values)
            {
                _tickPeers[active++] = state;
            }
            for (var activeIndex = 0; activeIndex < active && !_disposed; activeIndex++)
            {
                var state = _tickPeers[activeIndex];
                if (!state.Stopped && !IsEnrolled(state.Peer))
                {
                    Stop(state, "PeerUnavailable");
                }
                var now = Environment.TickCount64;
                ExpireCompletions(state, now);
                if (!state.Stopped)
                {
                    // Any queued message past its deadline, not only the head, stops the peer.
                    foreach (var outbound in state.Outgoing)
                    {
                        if (now >= outbound.Deadline)
                        {
                            Stop(state, "SendDeadlineExceeded");
                            break;
                        }
                    }
                    if (!state.Stopped && state.Incoming != null && now >= state.Incoming.Deadline)
                    {
                        Stop(state, "ReceiveDeadlineExceeded");
                    }
                    // Base equal to Count means every fragment has arrived.
                    if (!state.Stopped && state.Incoming != null
                        && state.Incoming.Base == state.Incoming.Count)
                    {
                        // Dispatch hands the message to the received callback and clears Incoming.
                        Dispatch(state, now);
                    }
                }
                // Also reports stops made earlier, for example during a receive.
                NotifyFailure(state);
                // Only peers that are no longer current are removed; stopped current peers stay so
                // TrySend keeps returning their failure.
                if (!state.Peer.IsCurrent)
                {
                    _peers.Remove(state.Peer);
                }
            }
            // Example: with 10 peers and _nextPeer 7, visiting starts at 7; if the budget runs out
            // at peer 2, the next tick starts at 3.
            int sendAttempts = MaxSendsPerTick;
            int start = active == 0 ? 0 : _nextPeer % active;
            for (var offset = 0; offset < active && sendAttempts > 0 && !_disposed; offset++)
            {
                var index = (start + offset) % active;
                var state = _tickPeers[index];
                _nextPeer = (index + 1) % active;
                if (state.Stopped)
                {
                    continue;
                }
                if (!IsEnrolled(state.Peer))
                {
                    Stop(state, "PeerUnavailable");
                    NotifyFailure(state);
                    continue;
                }
                // Shared across this peer's Pump calls so that, once no fragment is due, later
                // calls only send acks or completions.
                var awaitingAck = false;
                for (var peerAttempts = 0;
                     peerAttempts < MaxSendsPerPeerPerTick && sendAttempts > 0 && !state.Stopped;
                     peerAttempts++)
                {
                    // Pump returns false when nothing more is due or a send failed, ending this
                    // peer's turn.
                    if (!Pump(state, Environment.TickCount64, ref awaitingAck, ref sendAttempts))
                    {
                        break;
                    }
                }
                NotifyFailure(state);
            }
            // Only failures queued before this point are reported; any added by callbacks wait for
            // the next tick.
            var reported = _rejected.Count;
            for (var index = 0; index < reported && !_disposed; index++)
            {
                var (peer, detail) = _rejected.Dequeue();
                PublishFailure(peer, detail);
            }
        }
        finally
        {
            Array.Clear(_tickPeers, 0, active);
            _ticking = false;
            // Dispose called from a callback during this tick leaves clearing the owner to here.
            if (_disposed)
            {
                _owner = null;
            }
        }
    }

    /// <summary>
    /// Stops peer without reporting a failure. A current peer stays blocked afterwards: as a
    /// stopped record if known, or through RetiredPeers if not.
    /// </summary>
    internal void Forget(ControlPeer peer)
    {
        RequireOwnerThread();
        if (_disposed || peer == null)
        {
            return;
        }
        if (_peers.TryGetValue(peer, out var state))
        {
            Stop(state, "PeerForgotten");
            // Suppress the failed callback for a deliberate forget.
            state.FailurePending = false;
            if (!peer.IsCurrent)
            {
                _peers.Remove(peer);
            }
        }
        else if (peer.IsCurrent)
        {
            Retire(peer);
        }
    }

    /// <summary>
    /// Stops all peers silently, retires those still current so a later instance refuses them, and
    /// releases ownership, deferred to Tick's finally when called during a tick.
    /// </summary>
    public void Dispose()
    {
        RequireOwnerThread();
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Datagrams.Received -= OnReceived;
        RetiredPeers.RemoveWhere(peer => !peer.IsCurrent);
        foreach (var state in _peers.Values)
        {
            Stop(state, "Disposed");
            state.FailurePending = false;
            if (state.Peer.IsCurrent)
            {
                Retire(state.Peer);
            }
        }
        _peers.Clear();
        _rejected.Clear();
        if (!_ticking)
        {
            _owner = null;
        }
    }

    bool OnOwnerThread => Environment.CurrentManagedThreadId == _threadId;

    void RequireOwnerThread()
    {
        if (!OnOwnerThread)
        {
            throw new InvalidOperationException("Module storage transport requires its game thread.");
        }
    }

    /// <summary>
    /// Null, non-current, disallowed, or a check that throws all count as not enrolled.
    /// </summary>
    static bool IsEnrolled(ControlPeer peer)
    {
        try
        {
            return peer != null && peer.IsCurrent && ClientEnrollment.AllowsGameTraffic(peer);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns existing state or creates it, or null for a retired peer or when 128 live records
    /// remain after evicting non-current peers. Evicted peers' pending failures and a first-time
    /// limit rejection are queued in _rejected for Tick to report.
    /// </summary>
    PeerState GetPeer(ControlPeer peer)
    {
        if (_peers.TryGetValue(peer, out var state))
        {
            return state;
        }
        if (RetiredPeers.Contains(peer))
        {
            return null;
        }
        if (_peers.Count >= MaxPeers)
        {
            var offline = new List<PeerState>();
            foreach (var candidate in _peers.Values)
            {
                if (!candidate.Peer.IsCurrent)
                {
                    Stop(candidate, "PeerUnavailable");
                    offline.Add(candidate);
                }
            }
            foreach (var candidate in offline)
            {
                if (candidate.FailurePending && _rejected.Count < MaxPeers)
                {
                    _rejected.Enqueue((candidate.Peer, candidate.Failure));
                    candidate.FailurePending = false;
                }
                _peers.Remove(candidate.Peer);
            }
            if (_peers.Count >= MaxPeers)
            {
                // Retire returns true only on first retirement, so each refused peer is reported
                // once.
                if (Retire(peer) && _rejected.Count < MaxPeers)
                {
                    _rejected.Enqueue((peer, "PeerLimitReached"));
                }
                return null;
            }
        }
        state = new PeerState(peer);
        _peers.Add(peer, state);
        return state;
    }

    /// <summary>
    /// Adds peer to RetiredPeers after pruning non-current entries; returns false if already
    /// present or the set is full.
    /// </summary>
    static bool Retire(ControlPeer peer)
    {
        if (RetiredPeers.Contains(peer))
        {
            return false;
        }
        RetiredPeers.RemoveWhere(old => !old.IsCurrent);
        if (RetiredPeers.Count >= MaxPeers)
        {
            return false;
        }
        return RetiredPeers.Add(peer);
    }

    /// <summary>
    /// Handles every datagram: ignores ones without the magic, arriving off-thread, after disposal,
    /// or during another receive; otherwise validates the header and routes Data frames to
    /// ReceiveData and Ack or Complete frames to ReceiveAck.
    /// </summary>
    void OnReceived(Datagram datagram)
    {
        if (_disposed || !OnOwnerThread || _receiving || datagram == null
            || !MatchesMagic(datagram.Payload.Span))
        {
            return;
        }
        var peer = datagram.Peer;
        if (!IsEnrolled(peer))
        {
            // No new state is created for unenrolled senders.
            if (peer != null && _peers.TryGetValue(peer, out var offline))
            {
                Stop(offline, "PeerUnavailable");
            }
            return;
        }
        // Also keeps Tick from running while this frame is processed.
        _receiving = true;
        PeerState state = null;
        try
        {
            state = GetPeer(peer);
            if (state == null || state.Stopped)
            {
                return;
            }
            var now = Environment.TickCount64;
            ExpireCompletions(state, now);
            // A malformed frame with the right magic stops the peer.
            if (!TryReadHeader(datagram.Payload.Span, out var header))
            {
                Stop(state, "InvalidModuleStorageFrame");
                return;
            }
            if (header.Kind == FrameKind.Data)
            {
                ReceiveData(state, header, datagram.Payload.Span[HeaderBytes..], now);
            }
            else
            {
                ReceiveAck(state, header, now);
            }
        }
        catch (Exception ex)
        {
            // Any exception while handling the frame stops the peer with the exception type as
            // detail.
            if (state != null)
            {
                Stop(state, "ReceiveFailed: " + ex.GetType().Name);
            }
        }
        finally
        {
            _receiving = false;
        }
    }

    /// <summary>
    /// Stores one fragment of the message being assembled, or answers a repeat of a recently
    /// completed one. Repeats must hash to the recorded fingerprint and only make the Complete
    /// frame owed again; a new message needs the next id in sequence, and each fragment must stay
    /// within 32 of Base.
    /// </summary>
    void ReceiveData(PeerState state, Header header, ReadOnlySpan<byte> data, long now)
    {
        Span<byte> digest = stackalloc byte[FingerprintBytes];
        foreach (var completion in state.ReceivedCompletions)
        {
            if (completion.Id != header.Id)
            {
                continue;
            }
            // Compared by digest because only fingerprints of a completed message are kept.
            SHA256.HashData(data, digest);
            if (completion.Length != header.Length
                || !digest.SequenceEqual(completion.Fingerprints.AsSpan(
                    header.Index * FingerprintBytes, FingerprintBytes)))
            {
                Stop(state, "ConflictingCompletedFragment");
            }
            else
            {
                // Owe the Complete frame again so the sender can finish.
                completion.Pending = true;
            }
            return;
        }
        var inbound = state.Incoming;
        if (inbound == null)
        {
            // Checking MaxValue first keeps the expected id from wrapping to 0.
            if (state.LastReceivedId == ulong.MaxValue || header.Id != state.LastReceivedId + 1)
            {
                Stop(state, "UnexpectedOrExpiredMessageId");
                return;
            }
            // A new message's Base is 0, so its first fragment must lie in 0..31; checked before
            // memory is reserved.
            if (header.Index >= WindowFragments)
            {
                Stop(state, "ReceiveWindowExceeded");
                return;
            }
            // Each fragment costs a 32-byte digest plus one Seen flag. Example: 1,000 bytes gives
            // 5 fragments and 1,000 + 165 + 256 = 1,421 bytes.
            var retained = header.Length + header.Count * (FingerprintBytes + 1)
                + InboundOverheadBytes;
            // Over budget: the fragment is dropped without stopping, and the sender retries it
            // after its retry interval.
            if (!Reserve(retained))
            {
                return;
            }
            try
            {
                inbound = new Inbound(header, now + DeadlineMilliseconds, retained);
                state.Incoming = inbound;
            }
            catch (Exception)
            {
                Release(retained);
                throw;
            }
        }
        if (inbound.Id != header.Id || inbound.Bytes.Length != header.Length)
        {
            Stop(state, "ConflictingMessageMetadata");
            return;
        }
        if (now >= inbound.Deadline)
        {
            Stop(state, "ReceiveDeadlineExceeded");
            return;
        }
        var start = header.Index * FragmentBytes;
        // A duplicate must match what was stored, or the peer is stopped.
        if (inbound.Seen[header.Index])
        {
            if (!data.SequenceEqual(inbound.Bytes.AsSpan(start, data.Length)))
            {
                Stop(state, "ConflictingDuplicateFragment");
                return;
            }
        }
        else
        {
            if (header.Index >= inbound.Base + WindowFragments)
            {
                Stop(state, "ReceiveWindowExceeded");
                return;
            }
            data.CopyTo(inbound.Bytes.AsSpan(start));
            SHA256.HashData(data, inbound.Fingerprints.AsSpan(
                header.Index * FingerprintBytes, FingerprintBytes));
            inbound.Seen[header.Index] = true;
            // Advance Base over the contiguous run of received fragments; with 0, 1 and 3 seen,
            // Base becomes 2.
            while (inbound.Base < inbound.Count && inbound.Seen[inbound.Base])
            {
                inbound.Base++;
            }
        }
        inbound.AckPending = true;
    }

    /// <summary>
    /// Applies an Ack or Complete to the head outbound message. Late frames for a recently
    /// completed message are ignored if their length matches; otherwise the frame must name the
    /// head message, cover only sent fragments, and arrive before its deadline.
    /// </summary>
    void ReceiveAck(PeerState state, Header header, long now)
    {
        foreach (var completion in state.SentCompletions)
        {
            if (completion.Id == header.Id)
            {
                if (completion.Length != header.Length)
                {
                    Stop(state, "ConflictingCompletedAck");
                }
                return;
            }
        }
        if (!state.Outgoing.TryPeek(out var outbound) || outbound.Id != header.Id)
        {
            Stop(state, "UnexpectedOrExpiredAckId");
            return;
        }
        if (outbound.Bytes.Length != header.Length)
        {
            Stop(state, "ConflictingAckMetadata");
            return;
        }
        if (now >= outbound.Deadline)
        {
            Stop(state, "SendDeadlineExceeded");
            return;
        }
        // Index cannot pass Next, since fragments from Next on were never sent.
        if (header.Index > outbound.Next)
        {
            Stop(state, "AckForUnsentFragment");
            return;
        }
        for (var bit = 0; bit < WindowFragments; bit++)
        {
            if ((header.Mask & (1u << bit)) != 0
                && header.Index + bit >= outbound.Next)
            {
                Stop(state, "AckForUnsentFragment");
                return;
            }
        }
        // TryReadHeader makes Index equal Count for Complete, so the check above also requires
        // every fragment to have been sent.
        if (header.Kind == FrameKind.Complete)
        {
            // The sent record lets late acks for this id be recognised instead of stopping the
            // peer.
            if (state.SentCompletions.Count == MaxCompletionsPerDirection)
            {
                state.SentCompletions.RemoveAt(0);
            }
            state.SentCompletions.Add(new Completion(
                header.Id, header.Length, now + DeadlineMilliseconds, null));
            state.Outgoing.Dequeue();
            Release(outbound.Retained);
            return;
        }
        // Index is cumulative: every fragment below it has arrived.
        for (var index = outbound.Base; index < header.Index; index++)
        {
            outbound.Acked[index % WindowFragments] = true;
        }
        for (var bit = 0; bit < WindowFragments; bit++)
        {
            var index = header.Index + bit;
            if ((header.Mask & (1u << bit)) != 0 && index >= outbound.Base)
            {
                outbound.Acked[index % WindowFragments] = true;
            }
        }
        // Slide Base over acknowledged fragments, clearing each ring slot for fragment Base + 32,
        // which reuses it.
        while (outbound.Base < outbound.Next && outbound.Acked[outbound.Base % WindowFragments])
        {
            outbound.Acked[outbound.Base % WindowFragments] = false;
            outbound.Base++;
        }
    }

    /// <summary>
    /// Records the finished message as a completion, advances LastReceivedId and passes the
    /// assembled bytes to the received callback. The Complete frame is owed only after the callback
    /// returns normally and the peer is still enrolled; a throwing callback stops the peer.
    /// </summary>
    void Dispatch(PeerState state, long now)
    {
        var inbound = state.Incoming;
        if (!IsEnrolled(state.Peer))
        {
            Stop(state, "PeerUnavailable");
            return;
        }
        if (state.ReceivedCompletions.Count == MaxCompletionsPerDirection)
        {
            // Evict the oldest record, releasing its fingerprint bytes.
            RemoveReceivedCompletion(state, 0);
        }
        var completion = new Completion(
            inbound.Id,
            inbound.Bytes.Length,
            now + DeadlineMilliseconds,
            inbound.Fingerprints);
        state.ReceivedCompletions.Add(completion);
        state.LastReceivedId = inbound.Id;
        // Cleared before the callback so a Stop inside it does not release this message's charge a
        // second time.
        state.Incoming = null;
        try
        {
            _received(state.Peer, inbound.Bytes);
            if (state.Stopped || _disposed)
            {
                return;
            }
            if (IsEnrolled(state.Peer))
            {
                completion.Pending = true;
            }
            else
            {
                Stop(state, "PeerUnavailable");
            }
        }
        catch (Exception ex)
        {
            Stop(state, "DeliveryCallbackFailed: " + ex.GetType().Name);
        }
        finally
        {
            // The fingerprint bytes stay charged to the completion until it expires, is evicted,
            // or the peer stops.
            Release(inbound.Retained - inbound.Fingerprints.Length);
        }
    }

    /// <summary>
    /// Sends at most one frame for the peer: a pending ack or completion first, then the head
    /// message's due fragment. Returns false when nothing more should be sent this tick.
    /// </summary>
    bool Pump(PeerState state, long now, ref bool awaitingAck, ref int sendAttempts)
    {
        if (state.Stopped || sendAttempts <= 0)
        {
            return false;
        }
        Span<byte> frame = stackalloc byte[HeaderBytes + FragmentBytes];
        var inbound = state.Incoming;
        // Mask bit b reports fragment Base + b; bit 0 is clear while Base < Count because Base
        // stops at the first unseen fragment.
        if (inbound != null && inbound.AckPending)
        {
            uint mask = 0;
            for (var bit = 0; bit < WindowFragments && inbound.Base + bit < inbound.Count; bit++)
            {
                if (inbound.Seen[inbound.Base + bit])
                {
                    mask |= 1u << bit;
                }
            }
            WriteHeader(frame, new Header(FrameKind.Ack, inbound.Id, inbound.Bytes.Length, inbound.Base, mask));
            // Ack and Complete frames are header only.
            if (!SendFrame(state, frame[..HeaderBytes], ref sendAttempts))
            {
                return false;
            }
            inbound.AckPending = false;
            return true;
        }
        foreach (var completion in state.ReceivedCompletions)
        {
            if (!completion.Pending)
            {
                continue;
            }
            // Index equal to the fragment count is what TryReadHeader requires of a Complete.
            WriteHeader(frame, new Header(FrameKind.Complete, completion.Id, completion.Length,
                FragmentCount(completion.Length), 0));
            if (!SendFrame(state, frame[..HeaderBytes], ref sendAttempts))
            {
                return false;
            }
            completion.Pending = false;
            return true;
        }
        // awaitingAck set by an earlier call this tick means no fragment is due.
        if (awaitingAck || !state.Outgoing.TryPeek(out var outbound))
        {
            return false;
        }
        var index = FindDueFragment(outbound, now);
        if (index < 0)
        {
            awaitingAck = true;
            return false;
        }
        // Everything is acknowledged, so FindDueFragment offered the last fragment as a probe that
        // makes the receiver owe its Complete again.
        var resend = outbound.Base == outbound.Count;
        if (!resend && index == outbound.Next)
        {
            // A new fragment reuses a ring slot, so its attempt count starts again.
            outbound.Attempts[index % WindowFragments] = 0;
        }
        var attempts = resend ? outbound.LastAttempts : outbound.Attempts[index % WindowFragments];
        // Example: a fragment sent 16 times without acknowledgement stops the peer at its next due
        // retry, at least 16 s after its first send.
        if (attempts >= MaxAttempts)
        {
            Stop(state, "SendAttemptsExceeded");
            return false;
        }
        var length = FragmentLength(outbound.Bytes.Length, index);
        WriteHeader(frame, new Header(FrameKind.Data, outbound.Id, outbound.Bytes.Length, index, 0));
        outbound.Bytes.AsSpan(index * FragmentBytes, length).CopyTo(frame[HeaderBytes..]);
        // On a failed send nothing is recorded, so the fragment stays due.
        if (!SendFrame(state, frame[..(HeaderBytes + length)], ref sendAttempts))
        {
            return false;
        }
        if (resend)
        {
            outbound.LastAttempts++;
        }
        else
        {
            outbound.SentAt[index % WindowFragments] = now;
            outbound.Attempts[index % WindowFragments]++;
            if (index == outbound.Next)
            {
                outbound.Next++;
            }
        }
        // Times the retry interval for the final-fragment probe.
        outbound.LastSent = now;
        return true;
    }

    /// <summary>
    /// Every attempt counts against the tick budget, even a failed one. A full datagram window ends
    /// the turn without stopping the peer; unavailability or any other result stops it.
    /// </summary>
    bool SendFrame(PeerState state, ReadOnlySpan<byte> frame, ref int sendAttempts)
    {
        sendAttempts--;
        var result = Datagrams.Send(state.Peer, frame);
        switch (result)
        {
            case DatagramSendResult.Queued:
                return true;
            case DatagramSendResult.WindowFull:
                return false;
            case DatagramSendResult.PeerUnavailable:
            case DatagramSendResult.NotEnrolled:
                Stop(state, "PeerUnavailable");
                return false;
            default:
                Stop(state, "SendFailed: " + result);
                return false;
        }
    }

    /// <summary>
    /// Picks the fragment to send now: the final-fragment probe once everything is acknowledged,
    /// else the oldest unacknowledged in-flight fragment whose retry interval has elapsed, else the
    /// next new fragment if the window has room (Base 10 allows up to fragment 41), else -1.
    /// </summary>
    static int FindDueFragment(Outbound outgoing, long now)
    {
        if (outgoing == null)
        {
            return -1;
        }
        if (outgoing.Base == outgoing.Count)
        {
            return now - outgoing.LastSent >= RetryMilliseconds
                ? outgoing.Count - 1
                : -1;
        }
        for (var index = outgoing.Base; index < outgoing.Next; index++)
        {
            if (!outgoing.Acked[index % WindowFragments]
                && now - outgoing.SentAt[index % WindowFragments] >= RetryMilliseconds)
            {
                return index;
            }
        }
        return outgoing.Next < outgoing.Count && outgoing.Next < outgoing.Base + WindowFragments
            ? outgoing.Next
            : -1;
    }

    /// <summary>
    /// Written as a subtraction so the sum cannot overflow; with 16,000,000 charged, a
    /// 1,000,000-byte request fails because only 777,216 remain.
    /// </summary>
    bool Reserve(int bytes)
    {
        if (bytes > MaxRetainedBytes - _retainedBytes)
        {
            return false;
        }
        _retainedBytes += bytes;
        return true;
    }

    void Release(int bytes)
    {
        _retainedBytes -= bytes;
    }

    /// <summary>
    /// Releases the fingerprint bytes that Dispatch left charged.
    /// </summary>
    void RemoveReceivedCompletion(PeerState state, int index)
    {
        Release(state.ReceivedCompletions[index].Fingerprints.Length);
        state.ReceivedCompletions.RemoveAt(index);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. Sent records hold no charged bytes, so
    /// they are simply removed.
    /// </summary>
    void ExpireCompletions(PeerState state, long now)
    {
        for (var index = state.ReceivedCompletions.Count - 1; index >= 0; index--)
        {
            if (now >= state.ReceivedCompletions[index].Expires)
            {
                RemoveReceivedCompletion(state, index);
            }
        }
        for (var index = state.SentCompletions.Count - 1; index >= 0; index--)
        {
            if (now >= state.SentCompletions[index].Expires)
            {
                state.SentCompletions.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Idempotent: the first reason wins. Frees every byte charged to the peer (queued messages,
    /// the partial message and completion fingerprints) and forgets its completion records, while
    /// the state itself stays in _peers.
    /// </summary>
    void Stop(PeerState state, string detail)
    {
        if (state.Stopped)
        {
            return;
        }
        state.Stopped = true;
        state.Failure = detail;
        state.FailurePending = true;
        while (state.Outgoing.TryDequeue(out var outbound))
        {
            Release(outbound.Retained);
        }
        if (state.Incoming != null)
        {
            Release(state.Incoming.Retained);
            state.Incoming = null;
        }
        while (state.ReceivedCompletions.Count > 0)
        {
            RemoveReceivedCompletion(state, state.ReceivedCompletions.Count - 1);
        }
        state.SentCompletions.Clear();
    }

    /// <summary>
    /// Reports a stop at most once; nothing is reported after Dispose.
    /// </summary>
    void NotifyFailure(PeerState state)
    {
        if (!state.FailurePending || _disposed)
        {
            return;
        }
        state.FailurePending = false;
        PublishFailure(state.Peer, state.Failure);
    }

    /// <summary>
    /// Exceptions from the failed callback are swallowed so they cannot interrupt Tick.
    /// </summary>
    void PublishFailure(ControlPeer peer, string detail)
    {
        try
        {
            _failed(peer, detail);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Ceiling division: 224 bytes is 1 fragment, 225 is 2.
    /// </summary>
    static int FragmentCount(int length) =>
        (length + FragmentBytes - 1) / FragmentBytes;

    /// <summary>
    /// Example: for 1,000 bytes, fragment 4 holds 1,000 - 896 = 104 bytes.
    /// </summary>
    static int FragmentLength(int length, int index) =>
        Math.Min(FragmentBytes, length - index * FragmentBytes);

    static bool MatchesMagic(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    /// <summary>
    /// Accepts a frame of at most 256 bytes whose 32-byte header has reserved bytes 6-7 and 28-31
    /// zero, with id at 8, length at 16, index at 20 and mask at 24, all little-endian. The id must
    /// be nonzero and the length 1..MaxPayloadBytes; each kind then has its own shape.
    /// </summary>
    static bool TryReadHeader(ReadOnlySpan<byte> bytes, out Header header)
    {
        header = default;
        if (bytes.Length < HeaderBytes || bytes.Length > InboundOverheadBytes
            || !MatchesMagic(bytes)
            || bytes[4] != Version
            || BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]) != 0
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes[28..]) != 0)
        {
            return false;
        }
        var kind = (FrameKind)bytes[5];
        var id = BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
        var length = BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]);
        var index = BinaryPrimitives.ReadInt32LittleEndian(bytes[20..]);
        var mask = BinaryPrimitives.ReadUInt32LittleEndian(bytes[24..]);
        if (id == 0 || length is < 1 || length > MaxPayloadBytes || index < 0)
        {
            return false;
        }
        var count = FragmentCount(length);
        switch (kind)
        {
            case FrameKind.Data:
                // A data frame carries exactly the fragment's bytes and no mask.
                if (index >= count || mask != 0
                    || bytes.Length != HeaderBytes + FragmentLength(length, index))
                {
                    return false;
                }
                break;
            case FrameKind.Ack:
                if (bytes.Length != HeaderBytes || index > count)
                {
                    return false;
                }
                // Mask bits past the last fragment are invalid; with 5 fragments and Index 3 only
                // bits 0 and 1 may be set.
                var remaining = count - index;
                if (remaining < WindowFragments && (mask >> remaining) != 0)
                {
                    return false;
                }
                break;
            case FrameKind.Complete:
                if (bytes.Length != HeaderBytes || index != count || mask != 0)
                {
                    return false;
                }
                break;
            default:
                return false;
        }
        header = new Header(kind, id, length, index, mask);
        return true;
    }

    /// <summary>
    /// Clears the header first so reserved bytes go out as zero, as TryReadHeader requires.
    /// </summary>
    static void WriteHeader(Span<byte> bytes, Header header)
    {
        bytes[..HeaderBytes].Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = Version;
        bytes[5] = (byte)header.Kind;
        BinaryPrimitives.WriteUInt64LittleEndian(bytes[8..], header.Id);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[16..], header.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[20..], header.Index);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[24..], header.Mask);
    }
}
