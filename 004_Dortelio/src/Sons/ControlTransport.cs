/*
 * Runs a dedicated reliable stream channel on the Bolt transport for small control payloads
 * between peers, using Harmony patches on Bolt's start, connect, disconnect, shutdown,
 * block-receive and poll-update methods. SelectForNextStart installs the hooks, and the
 * start-event hook creates the channel and a Run. The connected hook binds connections into
 * PeerRecords and queues Opened events. The block hook takes incoming frames off the channel,
 * checks them and queues them, and the poll hook (Tick) hands queued events and frames to
 * subscribers. Shared state is guarded by Gate, and most entry points act only on the thread that
 * first called Initialize.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using UdpKit;
using UnityEngine;
using HarmonyX = HarmonyLib.Harmony;

namespace Dortelio.Sons;

public static partial class ControlTransport
{
    /// <summary>
    /// Payloads must be 1 to 256 bytes inclusive; SendCore rejects anything outside that range
    /// before any lookup.
    /// </summary>
    public const int MaxPayloadBytes = 256;
    /// <summary>
    /// Caps both bound peers and deferred connections: Bind fails the whole run when a new
    /// transport pointer would exceed it, while Defer just drops the extra entry.
    /// </summary>
    public const int MaxPeers = 128;
    /// <summary>
    /// Per-record counters that only ever grow, so a peer's budget lasts for the lifetime of its
    /// PeerRecord and is renewed only when Bind replaces the record.
    /// </summary>
    public const int MaxSendsPerPeer = 32;
    public const int MaxReceivesPerPeer = 64;
    /// <summary>
    /// Used instead of the ordinary budgets only for frames carrying the admission magic, and only
    /// after EnableModAdmissionBudget has opted the record in.
    /// </summary>
    internal const int MaxModAdmissionFramesPerPeer = 512;
    /// <summary>
    /// BeforeBlock compares incoming channel names to this ordinally to decide which blocks it
    /// consumes.
    /// </summary>
    private const string ChannelName = "Dortelio.ClientNegotiation.v1";
    /// <summary>
    /// Backlog limits: a peer with 8 undelivered frames, or a total queue of 256 frames, has that
    /// peer retired. A full event queue fails the run in Bind but silently drops the Closed event
    /// in Retire.
    /// </summary>
    private const int MaxPendingPerPeer = 8;
    private const int MaxPendingFrames = 256;
    private const int MaxPendingEvents = 256;

    /// <summary>
    /// Read under Gate, so any thread sees a consistent value.
    /// </summary>
    public static ControlState State { get { lock (Gate) return _state; } }
    /// <summary>
    /// Opened, Closed and Received are raised only from Tick, on the owner thread.
    /// </summary>
    public static event Action<ControlPeer>? Opened;
    public static event Action<ControlPeer>? Closed;
    public static event Action<ControlMessage>? Received;

    /// <summary>
    /// The first caller becomes the owner thread and its support snapshot and warning callback are
    /// kept; later calls from any thread change nothing.
    /// </summary>
    internal static void Initialize(HarmonySupportSnapshot? support, Action<string>? warning)
    {
        if (Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0) == 0)
        {
            _support = support;
            _warning = warning;
        }
    }

    public static ControlResult SelectForNextStart(bool selected)
    {
        // An owner id of zero means Initialize has not run yet.
        if (_ownerThreadId == 0) return ControlResult.Unavailable;
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return ControlResult.WrongThread;
        try
        {
            var socket = BoltCore._udpSocket;
            // Selection may change only while Bolt is stopped and its socket is absent, collected
            // or shut down, so it takes effect at the next start.
            if (BoltNetwork.isRunning || (socket != null &&
                !socket.WasCollected && socket.State != UdpSocketState.Shutdown))
                return ControlResult.AlreadyStarting;
            // Deselecting never removes patches; it only makes CreateChannel skip the next start.
            if (selected && !InstallHooks()) return ControlResult.Unavailable;
            lock (Gate)
            {
                _selected = selected;
                _state = selected ? ControlState.Selected : ControlState.Disabled;
            }
            return ControlResult.Success;
        }
        catch (Exception error) { ReportFailure(error); return ControlResult.Failed; }
    }

    public static IReadOnlyList<ControlPeer> GetPeers()
    {
        // Callers on other threads get an empty list rather than an error.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return Array.Empty<ControlPeer>();
        lock (Gate)
        {
            if (_run == null || _run.Failed || _run.Peers.Count == 0)
                return Array.Empty<ControlPeer>();
            // The cached snapshot is cleared by Bind, Retire and PruneClosedPeers, so it is
            // rebuilt after any change to membership or open state.
            if (_run.PeerSnapshot != null) return _run.PeerSnapshot;
            var peers = new List<ControlPeer>(_run.Peers.Count);
            // Records that are retired but not yet pruned are skipped, so only open peers are
            // listed.
            foreach (var record in _run.Peers.Values)
                if (record.Open) peers.Add(record.Peer);
            return _run.PeerSnapshot = peers.AsReadOnly();
        }
    }

    public static ControlResult Send(ControlPeer? peer, ReadOnlySpan<byte> payload) =>
        SendCore(peer, payload, admission: false);

    /// <summary>
    /// Streams one payload to a current peer on the negotiation channel. Each record has a send
    /// budget; as on the receive side, an admission frame draws on the larger admission budget only
    /// once EnableModAdmissionBudget has run for the peer.
    /// </summary>
    private static ControlResult SendCore(ControlPeer? peer, ReadOnlySpan<byte> payload, bool admission)
    {
        if (_ownerThreadId == 0) return ControlResult.Unavailable;
        if (!OnOwnerThread) return ControlResult.WrongThread;
        // Example: an empty payload or one of 257 bytes returns InvalidPayload without touching
        // any budget.
        if (payload.Length < 1 || payload.Length > MaxPayloadBytes) return ControlResult.InvalidPayload;
        try
        {
            // Resolve reads engine objects and takes Gate itself, so it runs before the lock and the
            // record is checked again under it.
            var connection = Resolve(peer);
            if (connection == null) return ControlResult.PeerUnavailable;
            UdpChannelName channel;
            lock (Gate)
            {
                var record = Find(peer);
                if (record == null || !record.Open) return ControlResult.PeerUnavailable;
                // An admission frame from a peer that has not opted in counts against the ordinary
                // 32-send budget.
                bool admissionBudget = admission && record.ModAdmissionBudget;
                // Example: once a record has made 32 ordinary sends, the 33rd returns
                // SendLimitReached until a new record replaces it.
                if (admissionBudget ? record.ModAdmissionSends >= MaxModAdmissionFramesPerPeer
                    : record.Sends >= MaxSendsPerPeer) return ControlResult.SendLimitReached;
                if (admissionBudget) record.ModAdmissionSends++;
                else record.Sends++;
                // The channel is copied under the lock so that StreamBytes can run outside it.
                channel = _run!.Channel;
            }
            // The span is copied into a managed array and then into an Il2Cpp array for the engine
            // call.
            connection.StreamBytes(channel, new Il2CppStructArray<byte>(payload.ToArray()));
            return ControlResult.Success;
        }
        catch (Exception error) { ReportFailure(error); return ControlResult.Failed; }
    }

    internal static ControlResult SendModAdmission(
        ControlPeer? peer, ReadOnlySpan<byte> payload) =>
        ModAdmissionWire.MatchesMagic(payload)
            ? SendCore(peer, payload, admission: true) : ControlResult.InvalidPayload;

    internal static bool EnableModAdmissionBudget(ControlPeer? peer)
    {
        // The peer must resolve to a live connection before the flag is set. Once set, the flag
        // stays set for the lifetime of that record.
        if (!OnOwnerThread || Resolve(peer) == null) return false;
        lock (Gate)
        {
            var record = Find(peer);
            if (record == null || !record.Open) return false;
            record.ModAdmissionBudget = true;
            return true;
        }
    }

    /// <summary>Same-thread ordering read; never resolves transport objects.</summary>
    internal static bool IsCurrent(ControlPeer? peer)
    {
        lock (Gate)
        {
            var record = Find(peer);
            return record != null && record.Open;
        }
    }

    private static PeerRecord? Find(ControlPeer? peer)
    {
        // Matching the run id and requiring the same ControlPeer instance keeps a stale peer
        // object from an earlier run, or from a record that was replaced at the same transport
        // pointer, from being found.
        if (peer == null || _run == null || _run.Failed ||
            peer.RunId != _run.Id ||
            !_run.Peers.TryGetValue(peer.TransportPointer, out var record) ||
            !ReferenceEquals(record.Peer, peer)) return null;
        return record;
    }

    /// <summary>Canonical current peer registered by this run's CONNECTED hook.</summary>
    internal static ControlPeer? FindPeer(BoltConnection? connection)
    {
        if (!OnOwnerThread || connection == null || connection.WasCollected) return null;
        var udp = connection._udp;
        if (udp == null || udp.WasCollected) return null;
        ControlPeer? found;
        lock (Gate)
        {
            // The record must also match this BoltConnection's pointer and ConnectionId, so a
            // reused UDP pointer paired with a different Bolt connection is rejected.
            if (_run == null || _run.Failed ||
                !_run.Peers.TryGetValue(udp.Pointer, out var record) || !record.Open ||
                record.Peer.ConnectionPointer != connection.Pointer ||
                record.Peer.ConnectionId != connection.ConnectionId) return null;
            found = record.Peer;
        }
        // The live transport check runs outside the lock because Resolve takes Gate itself and
        // reads engine objects.
        return Resolve(found) == null ? null : found;
    }

    /// <summary>True while the run's hook has deferred this server-side CONNECTED.</summary>
    internal static bool AwaitsPeer(BoltConnection? connection)
    {
        if (!OnOwnerThread || connection == null || connection.WasCollected) return false;
        lock (Gate)
        {
            // Deferred maps a connection pointer to its ConnectionId; comparing the id stops a
            // reused pointer from matching a newer connection.
            return _run != null && !_run.Failed &&
                _run.Deferred.TryGetValue(connection.Pointer, out var id) &&
                id == connection.ConnectionId;
        }
    }

    internal static BoltConnection? Resolve(ControlPeer? peer) =>
        peer == null ? null : Resolve(peer, out _);

    internal static BoltConnection? Resolve(ControlPeer? peer, out bool held)
    {
        // held reports that a recovering session kept the connection. Tick then spares the peer
        // instead of retiring it.
        held = false;
        if (!IsCurrent(peer) || !BoltNetwork.isRunning) return null;
        var session = peer!.ServerSession;
        // On the server the peer's session locates the connection; on a client it is the Bolt
        // server connection; a server-side peer without a session resolves to nothing.
        var connection = session != null ? ServerSessions.ResolveCurrent(session) :
            BoltNetwork.isClient ? BoltNetwork.server : null;
        if (connection == null && session != null && ServerSessions.Recovering)
            connection = ServerSessions.ResolveRecovering(session, out held);
        // Each layer must still be the exact object captured at bind time: connection pointer and
        // id, UDP connection pointer, id and Connected state, its socket, and Bolt's current
        // socket.
        if (connection == null || connection.WasCollected ||
            connection.Pointer != peer.ConnectionPointer ||
            connection.ConnectionId != peer.ConnectionId) return null;
        var udp = connection._udp;
        if (udp == null || udp.WasCollected || udp.Pointer != peer.TransportPointer ||
            udp.ConnectionId != peer.ConnectionId ||
            udp.State != UdpConnectionState.Connected) return null;
        var socket = udp.Socket;
        if (socket == null || socket.WasCollected || socket.Pointer != peer.SocketPointer) return null;
        var current = BoltCore._udpSocket;
        if (current == null || current.WasCollected || current.Pointer != peer.SocketPointer) return null;
        // Checked again after the engine reads, so a record retired in the meantime yields null.
        return IsCurrent(peer) ? connection : null;
    }

    private static void ReportFailure(Exception error)
    {
        // Only the first failure in the process is reported; later ones are dropped.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        // Only the exception type name goes into the message.
        string message = "Dortelio connection negotiation failed (" +
            error.GetType().FullName + ").";
        try
        {
            // The owner thread uses the warning callback given to Initialize; other threads log
            // through the loader's log source. Errors raised while logging are swallowed.
            if (Environment.CurrentManagedThreadId == _ownerThreadId) _warning?.Invoke(message);
            else RuntimeEntryPoint.LogSource?.LogWarning(message);
        }
        catch (Exception) { }
    }

    private static bool InstallHooks()
    {
        // Patching is attempted only once; a failed attempt is cached and never retried.
        if (_patchAttempted) return _hooksInstalled;
        _patchAttempted = true;
        // Hooks are installed only when the support snapshot reports SafeForHarmonyPatches.
        if (_support is not { SafeForHarmonyPatches: true }) return false;
        try
        {
            var start = AccessTools.Method(typeof(BoltCore), nameof(BoltCore.BeginStart),
                new[] { typeof(ControlCommandStart) }, null);
            var startEvent = AccessTools.Method(typeof(BoltInternal.GlobalEventListenerBase),
                nameof(BoltInternal.GlobalEventListenerBase.BoltStartBeginInvoke), Type.EmptyTypes, null);
            var connected = AccessTools.Method(typeof(BoltInternal.GlobalEventListenerBase),
                nameof(BoltInternal.GlobalEventListenerBase.ConnectedInvoke), new[] { typeof(BoltConnection) }, null);
            var disconnected = AccessTools.Method(typeof(BoltInternal.GlobalEventListenerBase),
                nameof(BoltInternal.GlobalEventListenerBase.DisconnectedInvoke), new[] { typeof(BoltConnection) }, null);
            var shutdown = AccessTools.Method(typeof(BoltCore), nameof(BoltCore.BeginShutdown),
                new[] { typeof(ControlCommandShutdown) }, null);
            var forcedShutdown = AccessTools.Method(typeof(BoltCore),
                nameof(BoltCore.ShutdownImmediate), Type.EmptyTypes, null);
            // OnBlockReceived is looked up by string name, so a signature change surfaces as a
            // null here.
            var acknowledged = AccessTools.Method(typeof(UdpChannelStreamer), "OnBlockReceived",
                new[] { typeof(Il2CppStructArray<byte>), typeof(int), typeof(int) }, null);
            var update = AccessTools.Method(typeof(BoltPoll), nameof(BoltPoll.Update), Type.EmptyTypes, null);
            // All eight targets must be found before anything is patched; otherwise the throw is
            // reported and hooks stay uninstalled.
            if (start == null || startEvent == null || connected == null || disconnected == null ||
                shutdown == null || forcedShutdown == null ||
                acknowledged == null || update == null)
                throw new MissingMethodException("A connection negotiation hook is unavailable.");
            var harmony = new HarmonyX("com.example.sotf.endnightloader.sons-control-transport");
            harmony.Patch(start, prefix: Hook(nameof(BeforeStart)));
            harmony.Patch(startEvent, prefix: Hook(nameof(CreateChannel)));
            harmony.Patch(connected, postfix: Hook(nameof(AfterConnected)));
            harmony.Patch(disconnected, prefix: Hook(nameof(BeforeDisconnected)));
            harmony.Patch(shutdown, prefix: Hook(nameof(BeforeShutdown)));
            harmony.Patch(forcedShutdown, prefix: Hook(nameof(BeforeShutdown)));
            harmony.Patch(acknowledged, prefix: Hook(nameof(BeforeBlock)));
            harmony.Patch(update, postfix: Hook(nameof(Tick)));
            // Every hook returns early until this flag is set, so patches applied above stay inert
            // until all eight are in place.
            _hooksInstalled = true;
            return true;
        }
        catch (Exception error) { ReportFailure(error); return false; }
    }

    /// <summary>
    /// Priority 800 is above Harmony's normal priority, so these patches are ordered ahead of
    /// default-priority patches on the same methods.
    /// </summary>
    private static HarmonyMethod Hook(string name) => new(typeof(ControlTransport), name) { priority = 800 };
    private static bool OnOwnerThread => Environment.CurrentManagedThreadId == _ownerThreadId;

    private static void BeforeStart()
    {
        // Runs as a prefix of BeginStart on the owner thread.
        if (!_hooksInstalled || !OnOwnerThread) return;
        // Replace any run whose engine stopped without a normal shutdown prefix.
        BeforeShutdown();
    }

    private static void CreateChannel()
    {
        // Prefix of the start-begin event, which runs after BeginStart's prefix has cleared any
        // previous run.
        if (!_hooksInstalled || !OnOwnerThread || !_selected) return;
        try
        {
            var socket = BoltCore._udpSocket;
            // The socket must still be in the Created state; a later registration throws and fails
            // the run.
            if (socket == null || socket.WasCollected || socket.State != UdpSocketState.Created)
                throw new InvalidOperationException("The negotiation channel must be registered before Bolt starts.");
            lock (Gate)
            {
                // A run left over from the same start makes this a duplicate registration, which
                // the catch below turns into a failed run.
                if (_run != null)
                    throw new InvalidOperationException("The negotiation channel was already registered for this start.");
            }
            // The channel is created outside the lock because it is an engine call.
            var channel = BoltNetwork.CreateStreamChannel(ChannelName, UdpChannelMode.RELIABLE, 1);
            lock (Gate)
            {
                _run = new Run(socket.Pointer, channel);
                // The new channel must get id 1; any other id leaves a failed run and State
                // Failed.
                if (channel.Id != 1) FailRun();
                else _state = ControlState.Active;
            }
            // The migration transport registers only for an active run. If it throws, it is reset
            // and the failure reported, while the control run stays Active.
            if (State == ControlState.Active)
            {
                try { BoltMigrationTransport.RegisterForStart(); }
                catch (Exception error)
                {
                    BoltMigrationTransport.ResetForStart();
                    ReportFailure(error);
                }
            }
        }
        catch (Exception error)
        {
            lock (Gate) FailRun();
            ReportFailure(error);
        }
    }

    private static void AfterConnected(BoltConnection __0, bool __runOriginal)
    {
        // __runOriginal is false when an earlier prefix skipped ConnectedInvoke; such connections
        // are not bound.
        if (!_hooksInstalled || !OnOwnerThread || !__runOriginal || __0 == null) return;
        try
        {
            Run? run; lock (Gate) run = _run;
            if (run == null || run.Failed || !BoltNetwork.isRunning) return;
            ServerSession? session = null;
            if (BoltNetwork.isServer)
            {
                session = ServerSessions.ResolveSource(__0);
                // A server connection with no session is deferred only while sessions are
                // recovering; otherwise it is ignored.
                if (session == null) { if (ServerSessions.Recovering) Defer(run, __0); return; }
            }
            else
            {
                var server = BoltNetwork.isClient ? BoltNetwork.server : null;
                // On a client only the connection to the server is bound; any other connection is
                // ignored.
                if (server == null || server.Pointer != __0.Pointer ||
                    server.ConnectionId != __0.ConnectionId) return;
            }
            Bind(run, __0, session);
        }
        catch (Exception error)
        {
            lock (Gate) FailRun();
            ReportFailure(error);
        }
    }

    private static void Bind(Run run, BoltConnection connection, ServerSession? session)
    {
        var udp = connection._udp;
        // A UDP connection whose id differs from the Bolt connection's, or whose socket is not the
        // run's socket, belongs to something else and is not bound.
        if (udp == null || udp.WasCollected || udp.ConnectionId != connection.ConnectionId) return;
        var socket = udp.Socket;
        if (socket == null || socket.WasCollected || socket.Pointer != run.SocketPointer) return;
        lock (Gate)
        {
            // The run may have been replaced or failed since AfterConnected or BindDeferred read
            // it.
            if (!ReferenceEquals(run, _run) || run.Failed) return;
            run.Deferred.Remove(connection.Pointer);
            // Closed records are pruned first so they do not count toward MaxPeers.
            PruneClosedPeers();
            // A record already at this UDP pointer is retired (queuing Closed) and replaced with
            // fresh budgets. Example: with 128 open peers, a connection at a 129th pointer fails
            // the whole run.
            if (run.Peers.TryGetValue(udp.Pointer, out var previous)) Retire(run, previous);
            else if (run.Peers.Count >= MaxPeers) { FailRun(); return; }
            var peer = new ControlPeer(
                run.Id, connection.Pointer, udp.Pointer, socket.Pointer,
                connection.ConnectionId, session);
            run.Peers[udp.Pointer] = new PeerRecord(peer);
            run.PeerSnapshot = null;
            // If the Opened event cannot be queued, the run fails.
            if (!EnqueueEvent(peer, opened: true)) FailRun();
        }
    }

    private static void Defer(Run run, BoltConnection connection)
    {
        lock (Gate)
        {
            if (!ReferenceEquals(run, _run) || run.Failed) return;
            // An existing entry may be updated even at capacity; new entries beyond MaxPeers are
            // dropped.
            if (run.Deferred.ContainsKey(connection.Pointer) || run.Deferred.Count < MaxPeers)
                run.Deferred[connection.Pointer] = connection.ConnectionId;
        }
    }

    private static void BindDeferred(Run run)
    {
        Dictionary<nint, uint> deferred;
        lock (Gate)
        {
            if (run.Deferred.Count == 0) return;
            // Without ServerSessions hooks, deferred entries are kept while recovery is in
            // progress and discarded otherwise.
            if (!ServerSessions.HooksInstalled)
            {
                if (!ServerSessions.Recovering) run.Deferred.Clear();
                return;
            }
            // Entries are copied and cleared under the lock so that Bind, which takes Gate, runs
            // outside it.
            deferred = new Dictionary<nint, uint>(run.Deferred);
            run.Deferred.Clear();
        }
        // On a non-server the copied entries are simply discarded.
        if (!BoltNetwork.isServer) return;
        // Only entries matching a session's connection pointer and id are bound; the rest are
        // dropped this tick.
        foreach (var session in ServerSessions.Sessions)
            if (deferred.TryGetValue(session.ConnectionPointer, out uint id) &&
                id == session.ConnectionId)
            {
                var connection = ServerSessions.ResolveCurrent(session);
                if (connection != null) Bind(run, connection, session);
            }
    }

    private static void BeforeDisconnected(BoltConnection __0)
    {
        if (!_hooksInstalled || !OnOwnerThread || __0 == null) return;
        try
        {
            // ClientEnrollment is told about the disconnect before any peer is retired.
            ClientEnrollment.DisconnectingForGate(__0);
            lock (Gate)
            {
                if (_run == null) return;
                _run.Deferred.Remove(__0.Pointer);
                // Every record on this Bolt connection is closed, but it stays in Peers until
                // PruneClosedPeers runs.
                foreach (var record in _run.Peers.Values)
                    if (record.Peer.ConnectionPointer == __0.Pointer) Retire(_run, record);
            }
        }
        catch (Exception error) { ReportFailure(error); }
    }

    private static void BeforeShutdown()
    {
        if (!_hooksInstalled || !OnOwnerThread) return;
        lock (Gate)
        {
            // Retiring queues Closed events, and Events is not cleared, so Tick still publishes
            // those Closed events after the run is gone.
            if (_run != null) foreach (var record in _run.Peers.Values) Retire(_run, record);
            _run = null;
            // Undelivered frames are dropped, and State returns to Selected or Disabled.
            Incoming.Clear();
            _state = _selected ? ControlState.Selected : ControlState.Disabled;
        }
        // Each reset runs on its own, so one that throws does not stop the others.
        ResetForStart(ClientEnrollment.ResetForStart);
        ResetForStart(BoltMigrationTransport.ResetForStart);
        ResetForStart(PlayerBridge.ResetForStart);
        ResetForStart(PlayerRoles.ResetForStart);
    }

    private static void ResetForStart(Action reset)
    {
        // A failure is reported and swallowed.
        try { reset(); }
        catch (Exception error) { ReportFailure(error); }
    }

    /// <summary>
    /// Returning false skips the original OnBlockReceived, consuming the block; returning true
    /// passes it through. Blocks on other channels pass through unchanged.
    /// </summary>
    private static bool BeforeBlock(UdpChannelStreamer __instance, Il2CppStructArray<byte> __0, int __1, int __2)
    {
        if (!_hooksInstalled) return true;
        bool oursCandidate = false;
        try
        {
            var channel = __instance.Channel.Config.ChannelName;
            oursCandidate = string.Equals(channel.Name, ChannelName, StringComparison.Ordinal);
            if (!oursCandidate) return true;
            // Peers are keyed by UDP connection pointer, which is what the streamer's Connection
            // gives here.
            var connection = __instance.Connection;
            var socket = connection.Socket;
            Run? current;
            PeerRecord record;
            lock (Gate)
            {
                current = _run;
                // A block on our channel that does not fit the current run, the channel id, an
                // open record or a connected transport is swallowed rather than passed through.
                if (current == null || current.Failed || socket.Pointer != current.SocketPointer ||
                    channel.Id != current.Channel.Id ||
                    !current.Peers.TryGetValue(connection.Pointer, out record!) ||
                    !record.Open || connection.ConnectionId != record.Peer.ConnectionId ||
                    connection.State != UdpConnectionState.Connected) return false;
                // Backlog is checked before parsing, and an overflowing peer is retired.
                if (record.Pending >= MaxPendingPerPeer || Incoming.Count >= MaxPendingFrames)
                { Retire(current, record); return false; }
            }
            // Parsing runs outside the lock.
            bool valid = ControlWire.TryReadBlock(__0, __1, __2, out var payload);
            lock (Gate)
            {
                // The run and record are checked again because the lock was released during
                // parsing.
                if (!ReferenceEquals(current, _run) || Find(record.Peer) != record ||
                    !record.Open) return false;
                // A frame counts as admission only if it is valid, the record opted in and the
                // payload has the magic.
                bool admission = valid && record.ModAdmissionBudget &&
                    ModAdmissionWire.MatchesMagic(payload);
                bool limited = admission
                    ? record.ModAdmissionReceives >= MaxModAdmissionFramesPerPeer
                    : record.Receives >= MaxReceivesPerPeer;
                // A malformed frame or an exhausted budget retires the peer. Example: a peer's
                // 65th ordinary frame closes it.
                if (!valid || limited || record.Pending >= MaxPendingPerPeer ||
                    Incoming.Count >= MaxPendingFrames)
                {
                    Retire(current, record);
                    return false;
                }
                if (admission) record.ModAdmissionReceives++;
                else record.Receives++;
                // Pending is decremented when Tick dequeues the frame.
                record.Pending++;
                Incoming.Enqueue(new Frame(record.Peer, payload));
            }
            return false;
        }
        catch (Exception error)
        {
            // After an error on our channel, or whenever selected, the run fails and the block is
            // swallowed; otherwise the original still runs.
            if (oursCandidate || _selected)
            {
                lock (Gate) FailRun();
                ReportFailure(error);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Gate guards _run, _state, Incoming, Events and every field of Run and PeerRecord.
    /// </summary>
    private static readonly object Gate = new();
    private static HarmonySupportSnapshot? _support;
    private static Action<string>? _warning;
    private static Run? _run;
    private static ControlState _state;
    private static readonly Queue<Frame> Incoming = new();
    private static readonly Queue<PeerEvent> Events = new();
    private static int _ownerThreadId;
    private static int _reportedFailure;
    /// <summary>
    /// Hooks read these volatile flags without taking Gate.
    /// </summary>
    private static volatile bool _selected;
    /// <summary>
    /// Reentrancy guard that keeps Tick from running inside itself.
    /// </summary>
    private static bool _ticking;
    private static bool _patchAttempted;
    private static volatile bool _hooksInstalled;

    /// <summary>
    /// One Run per Bolt start. Its Id marks ControlPeers so that peers from earlier runs never
    /// match. A failed run stays in place but is ignored by lookups until shutdown or the next
    /// start clears it.
    /// </summary>
    private sealed class Run
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal readonly nint SocketPointer;
        internal readonly UdpChannelName Channel;
        /// <summary>
        /// Keyed by UDP connection pointer.
        /// </summary>
        internal readonly Dictionary<nint, PeerRecord> Peers = new();
        /// <summary>
        /// Maps a BoltConnection pointer to its ConnectionId while waiting for a server session.
        /// </summary>
        internal readonly Dictionary<nint, uint> Deferred = new();
        internal IReadOnlyList<ControlPeer>? PeerSnapshot;
        internal bool Failed;
        internal Run(nint socketPointer, UdpChannelName channel)
        { SocketPointer = socketPointer; Channel = channel; }
    }

    /// <summary>
    /// Sends and Receives only grow; Pending rises with each queued frame and falls with each
    /// dequeue. Open is cleared once, by Retire.
    /// </summary>
    private sealed class PeerRecord
    {
        internal readonly ControlPeer Peer;
        internal int Sends;
        internal int Receives;
        internal int Pending;
        internal bool ModAdmissionBudget;
        internal int ModAdmissionSends;
        internal int ModAdmissionReceives;
        internal bool Open = true;
        internal PeerRecord(ControlPeer peer) => Peer = peer;
    }

    private readonly record struct Frame(ControlPeer Peer, byte[] Payload);
    private readonly record struct PeerEvent(ControlPeer Peer, bool Opened);

    private static void Tick()
    {
        // Postfix of BoltPoll.Update; it does nothing off the owner thread or inside itself.
        if (!_hooksInstalled || !OnOwnerThread || _ticking) return;
        _ticking = true;
        try
        {
            Run? run; lock (Gate) run = _run;
            if (run != null)
            {
                var socket = BoltCore._udpSocket;
                // A socket that is gone, replaced or shut down without the shutdown hook firing
                // ends the run here.
                if (socket == null || socket.WasCollected || socket.Pointer != run.SocketPointer ||
                    socket.State == UdpSocketState.Shutdown) BeforeShutdown();
                else
                {
                    // Peers whose transport no longer resolves are retired, unless a recovering
                    // session is holding them.
                    foreach (var peer in GetPeers()) if (Resolve(peer, out var held) == null)
                    { if (!held) FailPeer(peer); }
                    BindDeferred(run);
                }
            }
            // Counts are taken up front, so items queued by handlers during this tick wait for the
            // next one.
            int events, frames; lock (Gate) { events = Events.Count; frames = Incoming.Count; }
            for (int i = 0; i < events; i++)
            {
                PeerEvent item; lock (Gate) { if (Events.Count == 0) break; item = Events.Dequeue(); }
                // Opened events go out only if the peer still resolves; Closed events always go
                // out.
                if (!item.Opened || Resolve(item.Peer) != null) PublishPeerEvent(item);
            }
            for (int i = 0; i < frames; i++)
            {
                Frame frame;
                lock (Gate)
                {
                    if (Incoming.Count == 0) break;
                    frame = Incoming.Dequeue();
                    // Pending is decremented whether or not the frame is delivered.
                    var record = Find(frame.Peer); if (record != null) record.Pending--;
                }
                if (Resolve(frame.Peer) != null) PublishMessage(frame);
            }
            // Closed records are pruned only after their events and frames have been handled.
            lock (Gate) PruneClosedPeers();
            // The other subsystems tick in this fixed order after delivery.
            ClientEnrollment.Tick();
            ModAdmission.Tick();
            ClientEnrollment.TickGate();
            Datagrams.Tick();
            ModuleStorage.Tick();
        }
        catch (Exception error)
        {
            // Any escaping exception fails the whole run.
            lock (Gate) FailRun();
            ReportFailure(error);
        }
        finally { _ticking = false; }
    }

    private static bool EnqueueEvent(ControlPeer peer, bool opened)
    {
        // Returns false when 256 events are queued; Retire ignores the result, so a Closed event
        // may be lost.
        if (Events.Count >= MaxPendingEvents) return false;
        Events.Enqueue(new PeerEvent(peer, opened));
        return true;
    }

    private static void Retire(Run run, PeerRecord record)
    {
        // Idempotent: a record is closed and announced at most once.
        if (!record.Open) return;
        record.Open = false;
        run.PeerSnapshot = null;
        EnqueueEvent(record.Peer, opened: false);
    }

    private static void FailPeer(ControlPeer peer)
    { lock (Gate) { var record = Find(peer); if (record != null) Retire(_run!, record); } }

    /// <summary>
    /// Callers hold Gate. State becomes Failed even when there is no run. Peers are retired once
    /// and queued frames dropped, while events are kept.
    /// </summary>
    private static void FailRun()
    {
        _state = ControlState.Failed;
        if (_run == null || _run.Failed) return;
        _run.Failed = true;
        foreach (var record in _run.Peers.Values) Retire(_run, record);
        Incoming.Clear();
    }

    private static void PruneClosedPeers()
    {
        if (_run == null) return;
        List<nint>? pointers = null;
        // Keys are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var item in _run.Peers)
            if (!item.Value.Open) (pointers ??= new List<nint>()).Add(item.Key);
        if (pointers == null) return;
        _run.PeerSnapshot = null;
        foreach (var pointer in pointers) _run.Peers.Remove(pointer);
    }

    private static void PublishPeerEvent(PeerEvent item)
    {
        var handlers = item.Opened ? Opened : Closed;
        if (handlers == null) return;
        // Handlers are called one at a time. For Opened, delivery stops once the peer no longer
        // resolves, for example after an earlier handler threw.
        foreach (Action<ControlPeer> handler in Delegate.EnumerateInvocationList(handlers))
        {
            if (item.Opened && Resolve(item.Peer) == null) break;
            try { handler(item.Peer); }
            catch (Exception error)
            {
                // Opened is subscriber confirmation that this peer can start.
                if (item.Opened) FailPeer(item.Peer);
                ReportFailure(error);
            }
        }
    }

    /// <summary>
    /// Delivery stops once the peer no longer resolves, and a throwing handler retires the peer, so
    /// the remaining handlers are skipped.
    /// </summary>
    private static void PublishMessage(Frame frame)
    {
        var handlers = Received; if (handlers == null) return;
        var message = new ControlMessage(frame.Peer, frame.Payload);
        foreach (Action<ControlMessage> handler in Delegate.EnumerateInvocationList(handlers))
        {
            if (Resolve(frame.Peer) == null) break;
            try { handler(message); }
            catch (Exception error) { FailPeer(frame.Peer); ReportFailure(error); }
        }
    }
}
