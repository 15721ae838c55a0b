/*
 * Coordinates a server-side migration handshake across a fixed cohort of control peers: TryCreate
 * captures a snapshot, the current peers and the server session list, and later calls recheck that
 * the live transport, sessions, enrollments and Bolt client connections still match that cohort
 * exactly. Ready and Repaired receipts from each peer, plus the local side's own receipts, are
 * recorded until IsReady or IsRepaired hold. TryGetReadyReceipt or TryGetRepairReceipt then build
 * the outgoing receipt. All state sits behind one lock, and recording only succeeds on the thread
 * that created the barrier. A mismatch, an exception while probing, an Aborted receipt or Dispose
 * leaves the barrier permanently unusable.
 */
using System;
using System.Collections.Generic;
using Endnight.Extensions;
using Dortelio.Loader;

namespace Dortelio.Sons
{
    public sealed class BoltMigrationBarrier : IDisposable
    {
        private readonly object _gate = new();
        /// <summary>
        /// Thread that ran the constructor; from any other thread, recording fails and IsCurrent
        /// returns false without marking the barrier invalid.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private readonly List<Participant> _participants = new();
        /// <summary>
        /// Nullable only because Dispose clears it; while not disposed it holds the snapshot passed
        /// to TryCreate.
        /// </summary>
        private BoltMigrationSnapshot? _snapshot;
        private IReadOnlyList<ServerSession>? _sessions;
        private bool _localReady, _localRepaired;
        /// <summary>
        /// Replacement network id set by the first accepted Repaired receipt; 0 means none is
        /// recorded yet, so 0 is never accepted as a real id.
        /// </summary>
        private ulong _newNetworkId;
        /// <summary>
        /// Nothing resets _invalid, so a barrier that failed once stays failed and a new one has to
        /// be created.
        /// </summary>
        private bool _invalid, _disposed;

        private BoltMigrationBarrier(
            BoltMigrationSnapshot snapshot, IReadOnlyList<ControlPeer> peers,
            IReadOnlyList<ServerSession> sessions)
        {
            _snapshot = snapshot;
            _sessions = sessions;
            // One participant per captured peer, in capture order; MatchesCurrent uses the first
            // one's RunId and SocketPointer as the reference for all peers.
            foreach (var peer in peers) _participants.Add(new(peer));
        }

        public BoltMigrationSnapshot? Snapshot
        {
            get { lock (_gate) return _snapshot; }
        }

        public static bool TryCreate(
            BoltMigrationSnapshot? snapshot,
            out BoltMigrationBarrier? barrier,
            out string detail)
        {
            barrier = null;
            detail = "A valid migration snapshot is required.";
            if (snapshot == null || !snapshot.Plan.IsValid) return false;
            var peers = ControlTransport.GetPeers();
            if (peers.Count == 0)
            {
                detail = "No current control peers establish the game owner thread and transport run.";
                return false;
            }
            var candidate = new BoltMigrationBarrier(
                snapshot, peers, ServerSessions.Sessions);
            // The cohort is checked at once, so a barrier is never returned for state that already
            // differs; the rejected candidate is disposed.
            if (!candidate.IsCurrent())
            {
                candidate.Dispose();
                detail = "Migration requires a supported running server and the exact complete, enrolled client cohort.";
                return false;
            }
            barrier = candidate;
            detail = "Captured the complete enrolled migration cohort; local readiness must be recorded explicitly.";
            return true;
        }

        public bool IsReady
        {
            get
            {
                lock (_gate)
                {
                    // Example: with two peers, local ready and only one peer Ready, the loop finds
                    // the other unmarked and returns false.
                    if (_disposed || _invalid || !_localReady) return false;
                    foreach (var participant in _participants)
                        if (!participant.Ready) return false;
                    return true;
                }
            }
        }

        public bool IsRepaired(ulong newId)
        {
            lock (_gate)
            {
                // The id asked about must equal the one stored by RecordReplacement, so a
                // different id or 0 reports false even when every receipt is in.
                if (_disposed || _invalid || !_localRepaired ||
                    newId == 0UL || _newNetworkId != newId) return false;
                foreach (var participant in _participants)
                    if (!participant.Repaired) return false;
                return true;
            }
        }

        public bool TryRecord(
            ControlPeer? peer, BoltMigrationReceipt? receipt)
        {
            lock (_gate)
            {
                // Peers are matched by reference, so a ControlPeer object that is not one of the
                // captured instances is rejected.
                if (!OnThread || !Accepts(receipt)) return false;
                Participant? exact = null;
                foreach (var participant in _participants)
                    if (ReferenceEquals(participant.Peer, peer))
                        { exact = participant; break; }
                if (exact == null || !IsCurrent()) return false;
                // An abort from any participant invalidates the whole barrier yet still reports
                // the receipt as recorded.
                if (receipt!.Kind == BoltMigrationReceiptKind.Aborted)
                {
                    _invalid = true;
                    return true;
                }
                if (receipt.Kind == BoltMigrationReceiptKind.Ready)
                {
                    exact.Ready = true;
                }
                else
                {
                    // A Repaired receipt with a conflicting id invalidates the barrier and leaves
                    // this participant unmarked.
                    if (!RecordReplacement(receipt.NewNetworkId)) return false;
                    exact.Repaired = true;
                }
                return true;
            }
        }

        public bool RecordLocal(BoltMigrationReceipt? receipt)
        {
            lock (_gate)
            {
                // Same rules as TryRecord, but the flags set are the local side's own rather than
                // a participant's.
                if (!OnThread || !Accepts(receipt) || !IsCurrent()) return false;
                if (receipt!.Kind == BoltMigrationReceiptKind.Aborted)
                    _invalid = true;
                else if (receipt.Kind == BoltMigrationReceiptKind.Ready)
                    _localReady = true;
                else
                {
                    if (!RecordReplacement(receipt.NewNetworkId)) return false;
                    _localRepaired = true;
                }
                return true;
            }
        }

        public bool TryGetReadyReceipt(out BoltMigrationReceipt? receipt)
        {
            lock (_gate)
            {
                receipt = null;
                // The lock is reentrant, so IsCurrent and IsReady can take it again here;
                // IsCurrent runs first so a stale cohort is invalidated before any receipt is
                // built.
                if (!IsCurrent() || !IsReady) return false;
                receipt = BoltMigrationReceipt.Create(
                    _snapshot!, BoltMigrationReceiptKind.Ready, 0UL);
                return true;
            }
        }

        public bool TryGetRepairReceipt(
            ulong newId, out BoltMigrationReceipt? receipt)
        {
            lock (_gate)
            {
                receipt = null;
                if (!IsCurrent() || !IsRepaired(newId)) return false;
                receipt = BoltMigrationReceipt.Create(
                    _snapshot!, BoltMigrationReceiptKind.Repaired, newId);
                return true;
            }
        }

        public bool IsCurrent()
        {
            lock (_gate)
            {
                if (!OnThread || _disposed || _invalid) return false;
                // An exception while probing live state counts the same as a mismatch and
                // invalidates the barrier.
                try { if (MatchesCurrent()) return true; } catch (Exception) { }
                _invalid = true;
                return false;
            }
        }

        private bool MatchesCurrent()
        {
            var peers = ControlTransport.GetPeers();
            // Cheap checks first: peer and session counts must equal the cohort size, and the
            // session list must be the very object captured at creation.
            if (peers.Count != _participants.Count || peers.Count == 0 ||
                !ServerSessions.HooksInstalled ||
                ControlTransport.State != ControlState.Active ||
                !ReferenceEquals(_sessions, ServerSessions.Sessions) ||
                _sessions!.Count != _participants.Count) return false;
            var peerExact = new HashSet<ControlPeer>(
                System.Collections.Generic.ReferenceEqualityComparer.Instance);
            var sessionExact = new HashSet<ServerSession>(
                System.Collections.Generic.ReferenceEqualityComparer.Instance);
            var run = _participants[0].Peer.RunId;
            var socket = _participants[0].Peer.SocketPointer;
            foreach (var peer in peers)
            {
                // Each live peer must be distinct, current, from the same run and socket as the
                // first participant, and own a current session no other peer shares.
                if (peer == null || !peerExact.Add(peer) || !peer.IsCurrent ||
                    peer.RunId != run || peer.SocketPointer != socket ||
                    peer.ServerSession == null || !peer.ServerSession.IsCurrent ||
                    !sessionExact.Add(peer.ServerSession)) return false;
                var found = false;
                foreach (var participant in _participants)
                    if (ReferenceEquals(participant.Peer, peer))
                        { found = true; break; }
                if (!found) return false;
            }
            // Removing each captured session proves the captured list and the live peers' sessions
            // are the same set of objects, with nothing extra on either side.
            foreach (var session in _sessions)
                if (session == null || !sessionExact.Remove(session)) return false;
            if (sessionExact.Count != 0 || HarmonySupport.CreateState()?.SafeForHarmonyPatches != true ||
                !GameBuild.IsRecognized || !BoltNetwork.isRunning || !BoltNetwork.isServer) return false;
            var connections = new HashSet<nint>();
            foreach (var participant in _participants)
            {
                var peer = participant.Peer;
                // The enrollment must belong to this exact peer, be Enrolled, and have the 32768
                // bit set in both the required and offered capability masks.
                if (ClientEnrollment.TryRead(peer, out var enrollment) !=
                        EnrollmentReadStatus.Success ||
                    !ReferenceEquals(enrollment.Peer, peer) ||
                    enrollment.State != EnrollmentState.Enrolled ||
                    (enrollment.RequiredCapabilities & 32768UL) == 0UL ||
                    (enrollment.OfferedCapabilities & 32768UL) == 0UL) return false;
                // Each participant must resolve to its own connection pointer whose observed
                // session is the peer's; the pointers are gathered for the Bolt client pass.
                var connection = ControlTransport.Resolve(peer);
                if (connection == null || connection.WasCollected ||
                    !connections.Add(connection.Pointer) ||
                    !ReferenceEquals(peer.ServerSession, ServerSessions.ResolveObserved(connection)))
                    return false;
            }
            var complete = true;
            // ForEach cannot stop early, so a failure is kept in complete; each Bolt client must
            // check off one gathered pointer and bind to a participant by pointer, connection id
            // and observed session.
            ListExtensions.ForEach(BoltNetwork.clients, new Action<BoltConnection>(connection =>
            {
                if (connection == null || connection.WasCollected ||
                    !connections.Remove(connection.Pointer))
                { complete = false; return; }
                var bound = false;
                foreach (var participant in _participants)
                {
                    var peer = participant.Peer;
                    if (peer.ConnectionPointer != connection.Pointer ||
                        peer.ConnectionId != connection.ConnectionId ||
                        !ReferenceEquals(
                            peer.ServerSession,
                            ServerSessions.ResolveObserved(connection)))
                        continue;
                    bound = true;
                    break;
                }
                if (!bound) complete = false;
            }));
            // An empty set means every participant connection was matched by a Bolt client;
            // session list identity and transport state are checked again since the probes above
            // ran in between.
            return complete && connections.Count == 0 &&
                ReferenceEquals(_sessions, ServerSessions.Sessions) &&
                ControlTransport.State == ControlState.Active;
        }

        private bool OnThread => Environment.CurrentManagedThreadId == _thread;

        private bool Accepts(BoltMigrationReceipt? receipt) =>
            !_disposed && !_invalid && receipt != null &&
            receipt.Matches(_snapshot!) && (receipt.Kind ==
                    BoltMigrationReceiptKind.Ready ||
                receipt.Kind == BoltMigrationReceiptKind.Repaired ||
                receipt.Kind == BoltMigrationReceiptKind.Aborted);

        private bool RecordReplacement(ulong newId)
        {
            // Example: with old id 7, a first Repaired receipt carrying 9 stores 9, a later 9 is
            // accepted, while 10, 7 or 0 invalidates the barrier.
            if (newId == 0UL || newId == _snapshot!.Plan.OldNetworkId ||
                (_newNetworkId != 0UL && _newNetworkId != newId))
            { _invalid = true; return false; }
            _newNetworkId = newId;
            return true;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Every query and recording path checks _disposed, so after this all of them
                // return false.
                _disposed = true;
                _snapshot = null;
                _sessions = null;
                _participants.Clear();
            }
        }

        /// <summary>
        /// Per-peer receipt state; Ready and Repaired are set only by TryRecord and are never
        /// cleared.
        /// </summary>
        private sealed class Participant
        {
            internal readonly ControlPeer Peer;
            internal bool Ready, Repaired;
            internal Participant(ControlPeer peer) => Peer = peer;
        }
    }
}
