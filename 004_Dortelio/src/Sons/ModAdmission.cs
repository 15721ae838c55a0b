/*
 * Runs a mod-compatibility handshake over the control transport before a peer is admitted, all on
 * the one thread recorded by Initialize. When selected, each transport peer gets an Admission
 * entry. The side whose peer has a ServerSession sends its requirements document. The other side
 * parses it, compares it with its own native mod report and sends that report back, and the first
 * side then compares the report and sends Accepted. Both streams move in windows of four chunks
 * that the receiver acknowledges, while Tick prunes stale peers, enforces deadlines and shares a
 * fixed per-tick frame budget round-robin. Every state change goes into a bounded,
 * sequence-ordered history that readers get newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Dortelio.Loader;
using RedLoader;

namespace Dortelio.Sons;

/// <summary>
/// Result record carrying a network id, an outcome, detail text, whether native code was invoked
/// and an exception type name.
/// </summary>
public sealed record EntityControlResult(
    ulong NetworkId,
    EntityControlOutcome Outcome,
    string Detail,
    bool NativeInvoked,
    string ExceptionType);

public static class ModAdmission
{
    /// <summary>
    /// Top bit of the 64-bit capability mask; SelectForNextStart ORs it into both the local and the
    /// required client capabilities when admission is selected.
    /// </summary>
    public const ulong ProtocolCapability = 0x8000_0000_0000_0000UL;
    public const int MaxDocumentBytes = 65536;
    public const int MaxRecentObservations = 32;
    /// <summary>
    /// Number of MaxData-sized chunks a sender may have unacknowledged, and the span a receiver
    /// accepts ahead of its window start.
    /// </summary>
    private const int WindowChunks = 4;
    /// <summary>
    /// Frame budget for one Tick, shared by all entries rather than granted to each.
    /// </summary>
    private const int DataFramesPerTick = 32;
    /// <summary>
    /// Seconds a Pending entry has from its creation before Refresh rejects it as Expired.
    /// </summary>
    private const double AdmissionSeconds = 120;

    /// <summary>
    /// Live handshakes keyed by PeerId; Observe caps it at 128 entries.
    /// </summary>
    private static readonly Dictionary<Guid, Admission> Entries = new();
    /// <summary>
    /// Peers recorded as HostNotParticipating, with the Recent key their observation was stored
    /// under so HostParticipating can remove it.
    /// </summary>
    private static readonly Dictionary<Guid, (ControlPeer Peer, long Sequence)> Released = new();
    /// <summary>
    /// History keyed by observation sequence, so the first key is always the oldest kept record.
    /// </summary>
    private static readonly SortedDictionary<long, ModAdmissionObservation> Recent = new();
    /// <summary>
    /// Strict UTF-8 with no BOM: invalid bytes in a received requirements document throw instead of
    /// being replaced, and Receive's handler turns that into an Unavailable rejection.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// _ownerThreadId stays 0 until Initialize runs, and the public readers report Unavailable
    /// while it is 0; _reportedFailure limits logging to one warning.
    /// </summary>
    private static int _ownerThreadId, _reportedFailure;
    private static bool _selected;
    private static Guid _selectionRevision;
    private static long _observationSequence;

    internal static bool Selected => _selected;
    private static bool OnOwnerThread => Environment.CurrentManagedThreadId == _ownerThreadId;
    private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    internal static void Initialize()
    {
        // CompareExchange against 0 means the first caller's thread becomes the owner, and later
        // calls from any thread leave it unchanged.
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);
    }

    public static ControlResult SelectForNextStart(
        bool selected,
        ModRequirementsDocument? serverRequirements = null,
        ulong localCapabilities = 0,
        ulong requiredClientCapabilities = 0)
    {
        if (_ownerThreadId == 0) return ControlResult.Unavailable;
        if (!OnOwnerThread) return ControlResult.WrongThread;
        // The protocol bit is added to both masks only when selecting, so deselecting passes the
        // caller's masks through untouched.
        var capabilities = selected ? localCapabilities | ProtocolCapability : localCapabilities;
        var requirements = selected ? requiredClientCapabilities | ProtocolCapability : requiredClientCapabilities;
        var result = ClientEnrollment.SelectGatedForNextStart(
            selected,
            capabilities,
            requirements);
        // State here changes only after the enrollment gate accepts the new selection, so a
        // refused call leaves the previous selection and revision in place.
        if (result != ControlResult.Success) return result;
        _selected = selected;
        _requirements = selected ? serverRequirements : null;
        // A fresh revision on each successful change lets snapshot readers detect that the
        // selection moved.
        _selectionRevision = Guid.NewGuid();
        return result;
    }

    public static ControlResult TryReadSelection(out ModAdmissionSelectionSnapshot? snapshot)
    {
        snapshot = null;
        if (_ownerThreadId == 0) return ControlResult.Unavailable;
        if (!OnOwnerThread) return ControlResult.WrongThread;
        try
        {
            var socket = BoltCore._udpSocket;
            // Changes count as safe only when Bolt is not running and its UDP socket is absent,
            // collected or shut down; this becomes CanChangeForNextStart.
            var stopped = !BoltNetwork.isRunning &&
                (socket is null || socket.WasCollected || socket.State == UdpKit.UdpSocketState.Shutdown);
            snapshot = new ModAdmissionSelectionSnapshot(_selectionRevision, _selected, ClientEnrollment.GameplayGateSelected,
                ControlTransport.State, _requirements, stopped);
            return ControlResult.Success;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return ControlResult.Failed;
        }
    }

    internal static void ClearSelection()
    {
        _selected = false;
        _requirements = null;
        _selectionRevision = Guid.NewGuid();
        ResetForStart();
    }

    internal static void ResetForStart()
    {
        // Outstanding entries are written to history as connection-ended before being dropped, so
        // a reset still leaves a trace of each peer.
        foreach (var entry in Entries.Values) RecordObservation(entry, true);
        Entries.Clear();
        foreach (var entry in Released.Values) RecordRelease(entry.Peer, entry.Sequence, true);
        Released.Clear();
        _sendCursor = 0;
    }

    internal static void HostNotParticipating(ControlPeer? peer)
    {
        // A peer already being admitted or already released is ignored, so each PeerId gets at
        // most one release record.
        if (!_selected || !OnOwnerThread || peer is null || Entries.ContainsKey(peer.PeerId) ||
            Released.ContainsKey(peer.PeerId)) return;
        var sequence = ++_observationSequence;
        Released.Add(peer.PeerId, (peer, sequence));
        RecordRelease(peer, sequence, false);
    }

    internal static void HostParticipating(ControlPeer? peer)
    {
        // Undoes HostNotParticipating: the release and its history record are both removed, as if
        // the host had never been marked.
        if (!OnOwnerThread || peer is null || !Released.Remove(peer.PeerId, out var entry)) return;
        Recent.Remove(entry.Sequence);
    }

    private static void RecordRelease(ControlPeer peer, long sequence, bool connectionEnded)
    {
        // When the history is full, a record older than everything kept is dropped instead of
        // evicting a newer one. With keys 10..41, sequence 5 is discarded, while sequence 42 is
        // inserted and then key 10 is evicted.
        if (Recent.Count == MaxRecentObservations && sequence < Recent.Keys.First()) return;
        Recent[sequence] = new(peer.PeerId, true, ModAdmissionState.Admitted,
            nameof(EnrollmentState.HostNotParticipating), null, [], connectionEnded);
        if (Recent.Count > MaxRecentObservations) Recent.Remove(Recent.Keys.First());
    }

    public static ModAdmissionReadStatus TryReadRecent(out IReadOnlyList<ModAdmissionObservation> observations)
    {
        observations = [];
        if (_ownerThreadId == 0) return ModAdmissionReadStatus.Unavailable;
        if (!OnOwnerThread) return ModAdmissionReadStatus.WrongThread;
        // Recent is ascending by sequence, so reversing it returns newest first; the array copy
        // keeps the result stable after later changes.
        observations = Recent.Values.Reverse().ToArray().AsReadOnly();
        return ModAdmissionReadStatus.Success;
    }

    private static void RecordObservation(Admission entry, bool connectionEnded = false)
    {
        // Same bounded insert as RecordRelease; a repeat call for the same entry overwrites its
        // record in place, because the key is the entry's fixed Sequence.
        if (Recent.Count == MaxRecentObservations && entry.Sequence < Recent.Keys.First()) return;
        Recent[entry.Sequence] = new(entry.Peer.PeerId, entry.Peer.ServerSession is null,
            entry.State, entry.Reason, entry.Requirements?.Name, entry.Results, connectionEnded);
        if (Recent.Count > MaxRecentObservations) Recent.Remove(Recent.Keys.First());
    }

    public static ModAdmissionReadStatus TryRead(ControlPeer? peer, out ModAdmissionSnapshot? snapshot)
    {
        snapshot = null;
        if (_ownerThreadId == 0 || !_selected) return ModAdmissionReadStatus.Unavailable;
        if (!OnOwnerThread) return ModAdmissionReadStatus.WrongThread;
        // A reused PeerId held by a different peer object is treated as unknown rather than
        // returning the old peer's entry.
        if (peer is null || !Entries.TryGetValue(peer.PeerId, out var entry) || !ReferenceEquals(peer, entry.Peer))
            return ModAdmissionReadStatus.PeerUnavailable;
        try { Refresh(entry); }
        catch (Exception) { Reject(entry, ModAdmissionRejection.Unavailable, false); return ModAdmissionReadStatus.Failed; }
        snapshot = new ModAdmissionSnapshot(peer, entry.State, entry.Reason, entry.Requirements?.Name,
            entry.Results, entry.Report?.Entries);
        return ModAdmissionReadStatus.Success;
    }

    public static ModAdmissionReadStatus TryRead(ServerSession? session, out ModAdmissionSnapshot? snapshot)
    {
        snapshot = null;
        if (_ownerThreadId == 0 || !_selected) return ModAdmissionReadStatus.Unavailable;
        if (!OnOwnerThread) return ModAdmissionReadStatus.WrongThread;
        if (session is null) return ModAdmissionReadStatus.PeerUnavailable;
        // Linear scan matching the session by reference; the match is then read through the peer
        // overload so refresh and identity checks apply.
        foreach (var entry in Entries.Values)
        {
            if (!ReferenceEquals(session, entry.Peer.ServerSession)) continue;
            return TryRead(entry.Peer, out snapshot);
        }
        return ModAdmissionReadStatus.PeerUnavailable;
    }

    internal static void Enrolled(ControlPeer peer) => Observe(peer);

    /// <summary>
    /// Returns the existing entry or creates one lazily. Null means not selected, wrong thread, a
    /// peer object that differs from the stored one, the 128-entry cap, no admission nonce, or a
    /// transport budget that could not be enabled.
    /// </summary>
    private static Admission? Observe(ControlPeer? peer)
    {
        if (!_selected || !OnOwnerThread || peer is null) return null;
        if (Entries.TryGetValue(peer.PeerId, out var entry))
            return ReferenceEquals(entry.Peer, peer) ? entry : null;
        if (Entries.Count >= 128 ||
            !ClientEnrollment.TryGetModAdmissionNonce(peer, out var nonce) ||
            !ControlTransport.EnableModAdmissionBudget(peer))
            return null;
        entry = new Admission(peer, nonce!, Now + AdmissionSeconds);
        Entries.Add(peer.PeerId, entry);
        // Only the side whose peer has a ServerSession starts sending. Without a requirements
        // document it rejects at once without notifying; otherwise it queues the canonical UTF-8
        // document as the outgoing Requirements stream.
        if (peer.ServerSession is not null)
        {
            entry.Requirements = _requirements;
            if (_requirements is null)
                Reject(entry, ModAdmissionRejection.Unavailable, false);
            else
                entry.Outgoing = new(ModAdmissionStream.Requirements, _requirements.GetCanonicalUtf8());
        }
        RecordObservation(entry);
        return entry;
    }

    internal static ModAdmissionState ReadGate(ControlPeer? peer)
    {
        // With admission deselected every peer passes, but a call off the owner thread or for a
        // peer that cannot be observed fails closed as Rejected.
        if (!_selected) return ModAdmissionState.Admitted;
        if (!OnOwnerThread) return ModAdmissionState.Rejected;
        var entry = Observe(peer);
        if (entry is null) return ModAdmissionState.Rejected;
        Refresh(entry);
        return entry.State;
    }

    internal static void Tick()
    {
        if (!_selected || !OnOwnerThread) return;
        // Closed ids are collected first and removed afterwards, because a Dictionary cannot be
        // modified while it is being enumerated.
        var closed = TickClosed;
        closed.Clear();
        foreach (var pair in Entries) if (!pair.Value.Peer.IsCurrent) closed.Add(pair.Key);
        foreach (var id in closed)
        {
            RecordObservation(Entries[id], true);
            Entries.Remove(id);
        }
        closed.Clear();
        foreach (var pair in Released) if (!pair.Value.Peer.IsCurrent) closed.Add(pair.Key);
        foreach (var id in closed)
        {
            RecordRelease(Released[id].Peer, Released[id].Sequence, true);
            Released.Remove(id);
        }
        // Creates entries for transport peers that have not been seen yet, so the handshake starts
        // without waiting for an incoming frame.
        foreach (var peer in ControlTransport.GetPeers()) Observe(peer);
        var entries = TickEntries;
        entries.Clear();
        // Copied into a list to give index access for the round-robin below.
        entries.AddRange(Entries.Values);
        foreach (var entry in entries)
        {
            // One entry's failure rejects only that entry and lets the rest of the tick continue.
            try { Refresh(entry); }
            catch (Exception error)
            {
                Reject(entry, ModAdmissionRejection.Unavailable, false);
                ReportFailure(error);
            }
        }
        var remaining = DataFramesPerTick;
        // Round-robin start point. With 3 entries and a cursor of 5, start is 2 and the order is
        // 2, 0, 1. The cursor moves past each entry visited, so the next tick begins after the
        // last entry that got a turn.
        var start = entries.Count == 0 ? 0 : _sendCursor % entries.Count;
        for (var step = 0; step < entries.Count && remaining > 0; step++)
        {
            var index = (start + step) % entries.Count;
            SendWindow(entries[index], ref remaining);
            _sendCursor = index + 1;
        }
        entries.Clear();
    }

    private static void Refresh(Admission entry)
    {
        // Rejected is terminal here. A nonce that no longer matches the enrollment rejects
        // quietly, and a Pending entry past its deadline is rejected with notice.
        if (entry.State == ModAdmissionState.Rejected) return;
        if (!ClientEnrollment.ModAdmissionNonceMatches(entry.Peer, entry.Nonce))
            Reject(entry, ModAdmissionRejection.Unavailable, false);
        else if (entry.State == ModAdmissionState.Pending && Now >= entry.Deadline)
            Reject(entry, ModAdmissionRejection.Expired, true);
    }

    /// <summary>
    /// Returns false only when the payload is not handled by admission (deselected, off-thread, or
    /// no entry); every other path consumes it and returns true.
    /// </summary>
    internal static bool Receive(ControlPeer peer, ReadOnlySpan<byte> payload)
    {
        if (!_selected || !OnOwnerThread) return false;
        var entry = Observe(peer);
        if (entry is null) return false;
        try
        {
            Refresh(entry);
            if (entry.State == ModAdmissionState.Rejected) return true;
            // The nonce is compared in fixed time. A parse failure or a nonce mismatch rejects the
            // entry and notifies the peer.
            if (!ModAdmissionWire.TryRead(payload, out var frame) ||
                !CryptographicOperations.FixedTimeEquals(entry.Nonce, frame.Nonce))
            {
                Reject(entry, ModAdmissionRejection.InvalidMessage, true);
                return true;
            }
            switch (frame.Kind)
            {
                // A rejection from the peer is recorded without sending one back.
                case ModAdmissionKind.Rejected:
                    Reject(entry, frame.Rejection, false);
                    break;
                case ModAdmissionKind.Data:
                    ReceiveData(entry, frame);
                    break;
                case ModAdmissionKind.Ack:
                    ReceiveAck(entry, frame);
                    break;
                case ModAdmissionKind.Accepted:
                    ReceiveAccepted(entry);
                    break;
            }
            return true;
        }
        catch (Exception error)
        {
            Reject(entry, ModAdmissionRejection.Unavailable, false);
            ReportFailure(error);
            return true;
        }
    }

    private static void ReceiveData(Admission entry, ModAdmissionFrame frame)
    {
        // The side with a ServerSession expects the Report stream and the other side expects
        // Requirements. The first side also accepts report data only after its own requirements
        // were fully sent.
        var expected = entry.Peer.ServerSession is not null
            ? ModAdmissionStream.Report
            : ModAdmissionStream.Requirements;
        if (frame.Stream != expected || entry.Peer.ServerSession is not null &&
            (entry.Outgoing is null || entry.Outgoing.SentThrough != entry.Outgoing.Bytes.Length))
        {
            Reject(entry, ModAdmissionRejection.InvalidMessage, true);
            return;
        }
        // The receive buffer is sized by the first data frame's Total; every later frame must
        // repeat the same total.
        var incoming = entry.Incoming ??= new(frame.Total);
        var chunk = frame.Offset / ModAdmissionWire.MaxData;
        // Frames beyond the window are rejected. A chunk index below WindowStart is not rejected
        // here, because its slot is already marked and it is handled as a duplicate.
        if (frame.Total != incoming.Bytes.Length || chunk >= incoming.WindowStart + WindowChunks)
        {
            Reject(entry, ModAdmissionRejection.InvalidMessage, true);
            return;
        }
        if (incoming.Received[chunk])
        {
            // A duplicate chunk must match the stored bytes exactly; identical resends are
            // ignored.
            if (!frame.Data.SequenceEqual(incoming.Bytes.AsSpan(frame.Offset, frame.Data.Length)))
                Reject(entry, ModAdmissionRejection.InvalidMessage, true);
            return;
        }
        frame.Data.CopyTo(incoming.Bytes.AsSpan(frame.Offset));
        incoming.Received[chunk] = true;
        // The window advances only once every chunk in it is present. With 10 chunks and
        // WindowStart 8, nextStart is min(12, 10) = 10, the ack covers min(10 × MaxData, Total) =
        // Total, and the stream is complete.
        var nextStart = Math.Min(incoming.WindowStart + WindowChunks, incoming.Received.Length);
        for (var index = incoming.WindowStart; index < nextStart; index++)
        {
            if (!incoming.Received[index]) return;
        }
        incoming.WindowStart = nextStart;
        var acknowledged = Math.Min(nextStart * ModAdmissionWire.MaxData, frame.Total);
        // A failed ack send has already rejected the entry through Send, so the stream is not
        // completed.
        if (!Send(entry, ModAdmissionWire.WriteAck(entry.Nonce, expected, acknowledged, frame.Total))) return;
        if (acknowledged == frame.Total) CompleteIncoming(entry);
    }

    private static void CompleteIncoming(Admission entry)
    {
        if (entry.Peer.ServerSession is null)
        {
            // Non-ServerSession side: parse the requirements, capture the local mod report,
            // compare, and queue the report's exact bytes for sending. Admission still waits for
            // Accepted.
            if (!ModRequirements.TryParse(Utf8.GetString(entry.Incoming!.Bytes), out var requirements, out _) ||
                !NativeModReport.TryCapture(out var reportUtf8, out var report, out _))
            {
                Reject(entry, ModAdmissionRejection.Unavailable, true);
                return;
            }
            entry.Requirements = requirements;
            entry.Report = report;
            entry.Results = Compare(requirements!, report!);
            entry.Outgoing = new(ModAdmissionStream.Report, reportUtf8!);
            RecordObservation(entry);
        }
        else
        {
            if (!NativeModReport.TryRead(entry.Incoming!.Bytes, out var report, out _))
            {
                Reject(entry, ModAdmissionRejection.InvalidMessage, true);
                return;
            }
            entry.Report = report;
            entry.Results = Compare(entry.Requirements!, report!);
            // All packages must be Matched for this side to send Accepted; it marks itself
            // Admitted only when that send succeeds.
            if (entry.Results.Any(result => result.Status != NativeRequirementStatus.Matched))
            {
                Reject(entry, ModAdmissionRejection.IncompatibleRequirements, true);
            }
            else if (Send(entry, ModAdmissionWire.WriteAccepted(entry.Nonce)))
            {
                entry.State = ModAdmissionState.Admitted;
                RecordObservation(entry);
            }
        }
    }

    /// <summary>
    /// One result per required package, in document order; the status comes from the report's own
    /// native requirement check.
    /// </summary>
    private static IReadOnlyList<ModRequirementResult> Compare(ModRequirementsDocument requirements, LoadedModsSnapshot report) =>
        requirements.Packages.Select(package => new ModRequirementResult(
            package.Id,
            package.Version,
            report.CheckNativeRequirement(package.Id, package.Version))).ToArray().AsReadOnly();

    private static void ReceiveAck(Admission entry, ModAdmissionFrame frame)
    {
        var outgoing = entry.Outgoing;
        // Ack offsets are cumulative byte counts. A valid forward ack must land exactly on
        // WindowEnd: with length 10·MaxData and Acknowledged 0, only 4·MaxData advances it. An
        // offset at or below Acknowledged is a stale repeat and is ignored.
        if (outgoing is null || frame.Stream != outgoing.Stream || frame.Total != outgoing.Bytes.Length ||
            frame.Offset > outgoing.SentThrough ||
            frame.Offset > outgoing.Acknowledged && frame.Offset != outgoing.WindowEnd)
        {
            Reject(entry, ModAdmissionRejection.InvalidMessage, true);
        }
        else if (frame.Offset > outgoing.Acknowledged)
        {
            outgoing.Acknowledged = frame.Offset;
        }
    }

    private static void ReceiveAccepted(Admission entry)
    {
        // Accepted is valid only on the non-ServerSession side, after the whole report was sent
        // and every non-empty result matched; anything else is treated as a protocol violation.
        if (entry.Peer.ServerSession is not null || entry.Outgoing?.Stream != ModAdmissionStream.Report ||
            entry.Outgoing.SentThrough != entry.Outgoing.Bytes.Length || entry.Results.Count == 0 ||
            entry.Results.Any(result => result.Status != NativeRequirementStatus.Matched))
        {
            Reject(entry, ModAdmissionRejection.InvalidMessage, true);
        }
        else if (entry.State != ModAdmissionState.Admitted)
        {
            // The report is captured again and compared byte-for-byte with what was sent, so mods
            // that changed during the handshake are rejected instead of admitted.
            if (!NativeModReport.TryCapture(out var currentUtf8, out _, out _) ||
                !currentUtf8.AsSpan().SequenceEqual(entry.Outgoing.Bytes.AsSpan()))
            {
                Reject(entry, ModAdmissionRejection.LocalModsChanged, true);
            }
            else
            {
                entry.State = ModAdmissionState.Admitted;
                RecordObservation(entry);
            }
        }
    }

    private static void SendWindow(Admission entry, ref int remaining)
    {
        var outgoing = entry.Outgoing;
        // Sends only while Pending and while bytes remain unacknowledged. Sending stops at
        // WindowEnd until an ack moves it forward.
        if (entry.State != ModAdmissionState.Pending || outgoing is null ||
            outgoing.Acknowledged == outgoing.Bytes.Length) return;
        var windowEnd = outgoing.WindowEnd;
        while (remaining > 0 && outgoing.SentThrough < windowEnd)
        {
            // The budget is spent before the send, so a failed send still counts against this
            // tick.
            remaining--;
            var offset = outgoing.SentThrough;
            if (!Send(entry, ModAdmissionWire.WriteData(entry.Nonce, outgoing.Stream, offset, outgoing.Bytes)))
                return;
            // The last chunk may be short; a 2.5·MaxData stream advances by MaxData, MaxData, then
            // 0.5·MaxData.
            outgoing.SentThrough += Math.Min(ModAdmissionWire.MaxData, outgoing.Bytes.Length - offset);
        }
    }

    private static bool Send(Admission entry, byte[] payload)
    {
        // A transport failure rejects without notifying, since the same transport would carry the
        // notice.
        if (ControlTransport.SendModAdmission(entry.Peer, payload) == ControlResult.Success) return true;
        Reject(entry, ModAdmissionRejection.Unavailable, false);
        return false;
    }

    private static void Reject(Admission entry, ModAdmissionRejection reason, bool notify)
    {
        // Only the first rejection is kept, so its reason is the one recorded and sent; the
        // notice's send result is ignored.
        if (entry.State == ModAdmissionState.Rejected) return;
        entry.State = ModAdmissionState.Rejected;
        entry.Reason = reason.ToString();
        RecordObservation(entry);
        if (notify) ControlTransport.SendModAdmission(entry.Peer, ModAdmissionWire.WriteRejected(entry.Nonce, reason));
    }

    private static int _sendCursor;
    private static ModRequirementsDocument? _requirements;

    private static void ReportFailure(Exception error)
    {
        // The flag is never cleared, so only the first failure in the process is logged, and only
        // its exception type name.
        if (Interlocked.Exchange(ref _reportedFailure, 1) == 0)
        {
            // Logging failures are swallowed so that reporting cannot raise a new error from
            // inside a handler.
            try { RuntimeEntryPoint.LogSource?.LogWarning($"Dortelio mod admission failed ({error.GetType().FullName})."); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Reused on every Tick to avoid allocating new lists each frame.
    /// </summary>
    private static readonly List<Guid> TickClosed = new();
    private static readonly List<Admission> TickEntries = new();

    private sealed class Admission(ControlPeer peer, byte[] nonce, double deadline)
    {
        internal readonly ControlPeer Peer = peer;
        internal readonly byte[] Nonce = nonce;
        /// <summary>
        /// Drawn from the same counter as release records, so entries and releases share one
        /// ordering in Recent.
        /// </summary>
        internal readonly long Sequence = ++_observationSequence;
        internal readonly double Deadline = deadline;
        /// <summary>
        /// Reason stays empty until Reject fills it; Results stays empty until a report has been
        /// compared.
        /// </summary>
        internal ModAdmissionState State;
        internal string Reason = "";
        internal ModRequirementsDocument? Requirements;
        internal IReadOnlyList<ModRequirementResult> Results = [];
        internal LoadedModsSnapshot? Report;
        internal Outgoing? Outgoing;
        internal Incoming? Incoming;
    }

    private sealed class Outgoing(ModAdmissionStream stream, byte[] bytes)
    {
        internal readonly ModAdmissionStream Stream = stream;
        internal readonly byte[] Bytes = bytes;
        internal int SentThrough;
        internal int Acknowledged;
        /// <summary>
        /// Exclusive end of the bytes that may be in flight: four chunks past the last ack, clipped
        /// to the stream length.
        /// </summary>
        internal int WindowEnd => Math.Min(
            Bytes.Length,
            Acknowledged + ModAdmissionWire.MaxData * WindowChunks);
    }

    private sealed class Incoming
    {
        internal readonly byte[] Bytes;
        internal readonly bool[] Received;
        /// <summary>
        /// Index of the first chunk in the current receive window; every chunk before it has
        /// arrived and been acknowledged.
        /// </summary>
        internal int WindowStart;

        internal Incoming(int total)
        {
            Bytes = new byte[total];
            // Ceiling division gives one slot per chunk, so a 2.5·MaxData total gets 3 slots.
            Received = new bool[(total + ModAdmissionWire.MaxData - 1) / ModAdmissionWire.MaxData];
        }
    }
}

public sealed class ModAdmissionObservation
{
    internal ModAdmissionObservation(Guid peerId, bool joiningClient, ModAdmissionState state, string? reason,
        string? requirementsName, IReadOnlyList<ModRequirementResult> requirements, bool connectionEnded)
    {
        PeerId = peerId;
        IsJoiningClient = joiningClient;
        State = state;
        // Null reason and requirements name become empty strings, and the results are copied, so
        // later changes to the entry do not alter a recorded observation.
        EndReason = reason ?? "";
        RequirementsName = requirementsName ?? "";
        Requirements = requirements.ToArray().AsReadOnly();
        ConnectionEnded = connectionEnded;
        // Stamped when the record is built, so rewriting a record in Recent also refreshes its
        // time.
        ObservedAtUtc = DateTimeOffset.UtcNow;
    }
    public Guid PeerId { get; }
    public bool IsJoiningClient { get; }
    public ModAdmissionState State { get; }
    public string EndReason { get; }
    public string RequirementsName { get; }
    public IReadOnlyList<ModRequirementResult> Requirements { get; }
    public bool ConnectionEnded { get; }
    public DateTimeOffset ObservedAtUtc { get; }
}

public sealed class ModAdmissionSelectionSnapshot
{
    internal ModAdmissionSelectionSnapshot(Guid revision, bool selected, bool gateSelected, ControlState transportState,
        ModRequirementsDocument? requirements, bool canChange)
    {
        Revision = revision;
        Selected = selected;
        GameplayGateSelected = gateSelected;
        TransportState = transportState;
        ServerRequirements = requirements;
        // True only when the network was found stopped at snapshot time.
        CanChangeForNextStart = canChange;
    }
    public Guid Revision { get; }
    public bool Selected { get; }
    public bool GameplayGateSelected { get; }
    public ControlState TransportState { get; }
    public ModRequirementsDocument? ServerRequirements { get; }
    public bool CanChangeForNextStart { get; }
}

public sealed class ModRequirementResult
{
    internal ModRequirementResult(string id, string version, NativeRequirementStatus status)
    {
        Id = id;
        RequiredVersion = version;
        Status = status;
    }
    public string Id { get; }
    public string RequiredVersion { get; }
    public NativeRequirementStatus Status { get; }
}
