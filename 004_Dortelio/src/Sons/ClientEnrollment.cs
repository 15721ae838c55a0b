/*
 * Runs a per-peer enrollment handshake over the control transport and can also gate game traffic
 * on its outcome. On the host, each new peer gets a random 32-byte nonce and the required
 * capability mask, and is sent a Challenge. The client echoes the nonce and mask in a Response
 * with its offered capabilities, and the host answers Accepted, so both sides reach Enrolled;
 * either side may send Rejected instead. State lives in static fields and the Entries dictionary
 * behind owner-thread checks. Tick drives retries and expiry, OnReceived advances the handshake,
 * and when the gate is selected, Harmony prefixes on BoltConnection hold, drop or disconnect game
 * traffic according to ReadGate.
 */
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Dortelio.Loader;

namespace Dortelio.Sons;

public static class ClientEnrollment
{
    public const ushort ProtocolVersion = 1;
    /// <summary>
    /// Time a Pending entry has, counted from creation or from a late host reply, before Refresh
    /// expires it.
    /// </summary>
    private const double NegotiationSeconds = 15.0;
    /// <summary>
    /// Minimum gap between repeated sends of one outgoing message, so SendNext sets NextSend to now
    /// plus one second.
    /// </summary>
    private const double RetrySeconds = 1.0;
    /// <summary>
    /// Send cap per outgoing message. With 1 s retries and a 15 s deadline, the cap is reached
    /// first, for example after sends at t = 0 through 7.
    /// </summary>
    private const int MaxAttemptsPerMessage = 8;

    /// <summary>
    /// Managed thread id of the first Initialize caller. Zero means not initialized, and the public
    /// entry points compare the current thread against it.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Set to 1 by the first ReportFailure, so later failures are not logged.
    /// </summary>
    private static int _reportedFailure;
    private static bool _selected;
    /// <summary>
    /// Set when Tick throws. It makes the enrollment paths and ReadGate stop working until
    /// ResetForStart clears it.
    /// </summary>
    private static bool _faulted;
    private static ulong _localCapabilities;
    private static ulong _requiredClientCapabilities;
    private static HarmonySupportSnapshot? _gateSupport;
    private static bool _gatePatchAttempted;
    private static bool _gateHooksInstalled;
    /// <summary>
    /// Volatile because the Harmony prefixes read it before any owner-thread check, possibly from
    /// other threads.
    /// </summary>
    private static volatile bool _gateSelected;
    /// <summary>
    /// These four fields identify the client's current server connection by pointer and connection
    /// id. They let DisconnectClient fire at most once per connection generation.
    /// </summary>
    private static nint _disconnectClientPointer;
    private static uint _disconnectClientConnectionId;
    private static Guid _clientPeerId;
    private static bool _clientDisconnectAttempted;
    /// <summary>
    /// Keyed by peer id, but an entry belongs to one ControlPeer object. A different object with
    /// the same id is treated as unknown everywhere.
    /// </summary>
    private static readonly Dictionary<Guid, Enrollment> Entries = [];

    internal static void Initialize(HarmonySupportSnapshot support)
    {
        // The first caller becomes the owner thread. Later calls return without resubscribing, so
        // the handlers are attached once.
        if (Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0) != 0)
            return;
        _gateSupport = support;
        ControlTransport.Opened += OnOpened;
        ControlTransport.Closed += OnClosed;
        ControlTransport.Received += OnReceived;
    }

    public static ControlResult SelectForNextStart(
        bool selected,
        ulong localCapabilities,
        ulong requiredClientCapabilities)
    {
        if (_ownerThreadId == 0)
            return ControlResult.Unavailable;
        if (!OnOwnerThread)
            return ControlResult.WrongThread;

        // Local state is reset only after the transport accepts the selection; a failed selection
        // leaves entries and masks untouched.
        var result = ControlTransport.SelectForNextStart(selected);
        if (result != ControlResult.Success)
            return result;

        ResetForStart();
        ModAdmission.ClearSelection();
        // Gate selection is always cleared here; SelectGatedForNextStart sets it again only after
        // this returns Success.
        _gateSelected = false;
        _selected = selected;
        _localCapabilities = localCapabilities;
        _requiredClientCapabilities = requiredClientCapabilities;
        return result;
    }

    /// <summary>
    /// Calls Refresh first so the snapshot reflects expiry or transport loss. An exception here
    /// retires just this entry; unlike Tick, it does not fault the whole module.
    /// </summary>
    public static EnrollmentReadStatus TryRead(
        ControlPeer peer,
        out EnrollmentSnapshot? snapshot)
    {
        snapshot = null;
        if (_ownerThreadId == 0)
            return EnrollmentReadStatus.Unavailable;
        if (!OnOwnerThread)
            return EnrollmentReadStatus.WrongThread;
        if (!_selected || _faulted)
            return EnrollmentReadStatus.Unavailable;
        // A peer whose id is known but whose object differs from the stored one gets
        // PeerUnavailable rather than another peer's state.
        if (peer == null || !Entries.TryGetValue(peer.PeerId, out var entry) || !ReferenceEquals(entry.Peer, peer))
            return EnrollmentReadStatus.PeerUnavailable;

        try
        {
            Refresh(entry, Now);
            snapshot = new EnrollmentSnapshot(
                peer,
                entry.State,
                entry.Reason,
                entry.RequiredCapabilities,
                entry.OfferedCapabilities);
            return EnrollmentReadStatus.Success;
        }
        catch (Exception error)
        {
            Retire(entry, EnrollmentEndReason.TransportUnavailable);
            ReportFailure(error);
            return EnrollmentReadStatus.Failed;
        }
    }

    public static EnrollmentReadStatus TryRead(
        ServerSession session,
        out EnrollmentSnapshot? snapshot)
    {
        snapshot = null;
        if (_ownerThreadId == 0)
            return EnrollmentReadStatus.Unavailable;
        if (!OnOwnerThread)
            return EnrollmentReadStatus.WrongThread;
        if (!_selected || _faulted)
            return EnrollmentReadStatus.Unavailable;
        // Linear search by ServerSession reference; the match is delegated to the peer overload,
        // which repeats its checks.
        if (session != null)
            foreach (var entry in Entries.Values)
                if (ReferenceEquals(entry.Peer.ServerSession, session))
                    return TryRead(entry.Peer, out snapshot);
        return EnrollmentReadStatus.PeerUnavailable;
    }

    private static bool OnOwnerThread => Environment.CurrentManagedThreadId == _ownerThreadId;

    /// <summary>
    /// Monotonic seconds from Stopwatch, so deadlines and retries are unaffected by wall-clock
    /// changes.
    /// </summary>
    private static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    internal static bool TryGetModAdmissionNonce(ControlPeer peer, out byte[] nonce)
    {
        nonce = null!;
        var entry = FindModAdmissionEntry(peer);
        if (entry is null)
            return false;
        // Returns a copy, so callers cannot alter the stored nonce. FindModAdmissionEntry already
        // guarantees it is non-null.
        nonce = (byte[])entry.Nonce!.Clone();
        return true;
    }

    internal static bool ModAdmissionNonceMatches(
        ControlPeer peer,
        System.ReadOnlySpan<byte> nonce)
    {
        var entry = FindModAdmissionEntry(peer);
        // FixedTimeEquals returns false for a length mismatch, and its running time does not
        // depend on where the bytes differ.
        return entry is not null
               && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                   entry.Nonce,
                   nonce);
    }

    private static Enrollment? FindModAdmissionEntry(ControlPeer peer)
    {
        // Returns an entry only when it is Enrolled, still holds a nonce, and has bit 63 set in
        // both the required and the offered masks. The entry is refreshed first.
        if (!OnOwnerThread || !_selected || _faulted || peer == null
            || !Entries.TryGetValue(peer.PeerId, out var entry)
            || !ReferenceEquals(entry.Peer, peer))
            return null;
        Refresh(entry, Now);
        return entry.State == EnrollmentState.Enrolled
               && entry.Nonce != null
               && (entry.RequiredCapabilities & 0x8000_0000_0000_0000UL) != 0
               && (entry.OfferedCapabilities & 0x8000_0000_0000_0000UL) != 0
            ? entry
            : null;
    }

    internal static void ResetForStart()
    {
        if (!OnOwnerThread)
            return;
        // Entries are dropped, not retired, so no stale state or nonce survives into the next
        // start.
        Entries.Clear();
        ModAdmission.ResetForStart();
        _faulted = false;
        ResetGateConnection();
    }

    internal static void Tick()
    {
        if (!OnOwnerThread || !_selected || _faulted)
            return;
        try
        {
            // Stale ids are collected first, because the dictionary cannot be modified while its
            // values are being enumerated.
            List<Guid>? expired = null;
            foreach (var entry in Entries.Values)
            {
                // Peers that are no longer current are removed outright rather than retired.
                if (entry.Peer.IsCurrent)
                    continue;
                (expired ??= []).Add(entry.Peer.PeerId);
            }

            if (expired != null)
                foreach (var peerId in expired)
                    Entries.Remove(peerId);

            // Adopts peers the transport knows but no Entries record yet, subject to Observe's
            // checks and its 128-entry cap.
            foreach (var peer in ControlTransport.GetPeers())
                Observe(peer);

            var now = Now;
            foreach (var entry in Entries.Values)
            {
                Refresh(entry, now);
                SendNext(entry, now);
            }
        }
        catch (Exception error)
        {
            // Any exception faults the module; every entry is retired, and the enrollment and gate
            // paths stay inert until ResetForStart.
            _faulted = true;
            foreach (var entry in Entries.Values)
                Retire(entry, EnrollmentEndReason.TransportUnavailable);
            ReportFailure(error);
        }
    }

    private static Enrollment? Observe(ControlPeer? peer)
    {
        // Returns null when not selected, faulted, the transport is inactive, or the peer no
        // longer resolves.
        if (peer == null || !_selected || _faulted ||
            ControlTransport.State != ControlState.Active ||
            ControlTransport.Resolve(peer) == null)
            return null;
        // An id held by a different peer object yields null, so a reused id cannot take over an
        // existing entry.
        if (Entries.TryGetValue(peer.PeerId, out var existing))
            return ReferenceEquals(existing.Peer, peer) ? existing : null;
        // Caps tracking at 128 peers; further peers get no entry, and ReadGate holds or rejects
        // them.
        if (Entries.Count >= 128)
            return null;

        var entry = new Enrollment(peer, Now + NegotiationSeconds);
        // Only the host side, which has a ServerSession, creates a nonce and queues a Challenge. A
        // client entry waits with no nonce, so SendNext skips it until a Challenge arrives.
        if (peer.ServerSession != null)
        {
            entry.Nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            entry.RequiredCapabilities = _requiredClientCapabilities;
            entry.Outgoing = EnrollmentMessageKind.Challenge;
        }
        Entries.Add(peer.PeerId, entry);
        return entry;
    }

    private static void OnOpened(ControlPeer peer)
    {
        if (!OnOwnerThread || !_selected || _faulted)
            return;
        // Sends the host's first Challenge at once instead of waiting for the next Tick.
        if (Observe(peer) is { } entry)
            SendNext(entry, Now);
    }

    private static void OnClosed(ControlPeer peer)
    {
        if (OnOwnerThread && peer != null)
            Entries.Remove(peer.PeerId);
    }

    private static void Refresh(Enrollment entry, double now)
    {
        if (entry.State == EnrollmentState.Retired)
            return;
        // Checks run in order: transport loss retires; an unresolved peer retires unless the
        // transport reports it pending; only then is the deadline checked.
        if (ControlTransport.State != ControlState.Active)
        {
            Retire(entry, EnrollmentEndReason.TransportUnavailable);
            return;
        }

        var resolved = ControlTransport.Resolve(entry.Peer, out var pending);
        if (resolved == null)
        {
            if (!pending)
                Retire(entry, EnrollmentEndReason.TransportUnavailable);
            return;
        }

        if (entry.State == EnrollmentState.Pending && now >= entry.Deadline)
        {
            // A client whose deadline passes with no Challenge seen treats the host as not
            // participating and is let through. A host, or a client that got a Challenge, expires
            // instead.
            if (entry.Peer.ServerSession == null && entry.Nonce == null)
            {
                entry.State = EnrollmentState.HostNotParticipating;
                ModAdmission.HostNotParticipating(entry.Peer);
            }
            else
                Retire(entry, EnrollmentEndReason.Expired);
        }
    }

    private static void Retire(Enrollment entry, EnrollmentEndReason reason)
    {
        // Retirement is idempotent, so the first reason recorded is kept.
        if (entry.State == EnrollmentState.Retired)
            return;
        entry.State = EnrollmentState.Retired;
        entry.Reason = reason;
        // Clearing the nonce stops SendNext and makes MatchesChallenge fail for this entry from
        // now on.
        entry.Nonce = null;
    }

    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            return;
        try
        {
            // Logs only the exception type name, and any exception from logging is swallowed.
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Dortelio client enrollment failed ({error.GetType().FullName}).");
        }
        catch (Exception)
        {
        }
    }

    private static void OnReceived(ControlMessage message)
    {
        if (!OnOwnerThread || !_selected || _faulted)
            return;
        var entry = Observe(message.Peer);
        if (entry == null)
            return;
        var now = Now;
        Refresh(entry, now);
        if (entry.State == EnrollmentState.Retired)
            return;
        // A late message from a host that was marked non-participating revives the entry with a
        // new 15 s deadline. If the client already sent game traffic while released, the entry
        // retires with HostAnsweredLate instead.
        if (entry.State == EnrollmentState.HostNotParticipating)
        {
            ModAdmission.HostParticipating(entry.Peer);
            if (entry.SentWhileReleased)
            {
                Retire(entry, EnrollmentEndReason.HostAnsweredLate);
                return;
            }
            entry.State = EnrollmentState.Pending;
            entry.Deadline = now + NegotiationSeconds;
        }

        var payload = message.PayloadSpan;
        // Mod admission frames share the channel and are recognised by their magic before
        // enrollment parsing. If admission refuses a frame, the enrollment retires.
        if (ModAdmissionWire.MatchesMagic(payload))
        {
            if (!ModAdmission.Receive(message.Peer, payload))
                Retire(entry, EnrollmentEndReason.InvalidMessage);
            return;
        }
        if (!EnrollmentWire.TryRead(payload, out var frame))
        {
            Retire(entry, EnrollmentEndReason.InvalidMessage);
            return;
        }

        if (frame.Kind == EnrollmentMessageKind.Rejected)
        {
            // A Rejected frame counts as a remote rejection only if it echoes this entry's nonce
            // and mask; otherwise it is treated as invalid.
            Retire(
                entry,
                MatchesChallenge(entry, frame)
                    ? EnrollmentEndReason.RemoteRejected
                    : EnrollmentEndReason.InvalidMessage);
            return;
        }

        // Host-side entries expect Responses; client-side entries expect Challenge or Accepted.
        if (entry.Peer.ServerSession != null)
            ReceiveResponse(entry, frame, now);
        else
            ReceiveServerMessage(entry, frame, now);
    }

    private static void ReceiveResponse(
        Enrollment entry,
        EnrollmentFrame frame,
        double now)
    {
        if (frame.Kind != EnrollmentMessageKind.Response || !MatchesChallenge(entry, frame))
        {
            Retire(entry, EnrollmentEndReason.InvalidMessage);
            return;
        }

        // Every required bit must be offered. For example, required 0b101 and offered 0b100 give
        // 0b100, which is not 0b101, so the peer is rejected.
        if ((frame.OfferedCapabilities & entry.RequiredCapabilities) != entry.RequiredCapabilities)
        {
            RejectCapabilities(entry);
            return;
        }
        // A repeated Response from a retrying client is ignored if it offers the same mask; a
        // changed mask is invalid.
        if (entry.State == EnrollmentState.Enrolled)
        {
            if (frame.OfferedCapabilities != entry.OfferedCapabilities)
                Retire(entry, EnrollmentEndReason.InvalidMessage);
            return;
        }
        entry.OfferedCapabilities = frame.OfferedCapabilities;
        entry.State = EnrollmentState.Enrolled;
        ModAdmission.Enrolled(entry.Peer);
        // Switches the outgoing message to Accepted with a fresh attempt count and sends it
        // immediately, then retries until the cap or the deadline.
        entry.Outgoing = EnrollmentMessageKind.Accepted;
        entry.Attempts = 0;
        entry.NextSend = now;
        SendNext(entry, now);
    }

    private static void ReceiveServerMessage(
        Enrollment entry,
        EnrollmentFrame frame,
        double now)
    {
        if (frame.Kind == EnrollmentMessageKind.Challenge)
        {
            // Only the first Challenge is adopted; a repeat must match it exactly or the entry
            // retires.
            if (entry.Nonce != null)
            {
                if (!MatchesChallenge(entry, frame))
                    Retire(entry, EnrollmentEndReason.InvalidMessage);
                return;
            }
            // Copies the frame's nonce, since the span is not kept beyond this call.
            entry.Nonce = frame.Nonce.ToArray();
            entry.RequiredCapabilities = frame.RequiredCapabilities;
            // Checks the host's required mask against local capabilities before answering; the
            // nonce is already stored, so a Rejected frame can still echo it.
            if ((_localCapabilities & entry.RequiredCapabilities) != entry.RequiredCapabilities)
            {
                RejectCapabilities(entry);
                return;
            }
            entry.OfferedCapabilities = _localCapabilities;
            entry.Outgoing = EnrollmentMessageKind.Response;
            entry.NextSend = now;
            SendNext(entry, now);
            return;
        }

        // Accepted must echo the nonce, the mask and the exact offered capabilities this client
        // sent.
        if (frame.Kind != EnrollmentMessageKind.Accepted
            || !MatchesChallenge(entry, frame)
            || frame.OfferedCapabilities != entry.OfferedCapabilities)
        {
            Retire(entry, EnrollmentEndReason.InvalidMessage);
            return;
        }
        entry.State = EnrollmentState.Enrolled;
        ModAdmission.Enrolled(entry.Peer);
    }

    private static bool MatchesChallenge(Enrollment entry, EnrollmentFrame frame)
        => entry.Nonce != null
           && frame.RequiredCapabilities == entry.RequiredCapabilities
           && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
               entry.Nonce,
               frame.Nonce);

    private static void RejectCapabilities(Enrollment entry)
    {
        try
        {
            // Offers 0 capabilities. The send happens before Retire because Retire clears the
            // nonce the frame needs.
            var frame = EnrollmentWire.Write(
                EnrollmentMessageKind.Rejected,
                entry.Nonce!,
                entry.RequiredCapabilities,
                0,
                EnrollmentRejection.IncompatibleCapabilities);
            ControlTransport.Send(entry.Peer, frame);
        }
        finally
        {
            // The finally block retires the entry even if writing or sending the Rejected frame
            // throws.
            Retire(entry, EnrollmentEndReason.IncompatibleCapabilities);
        }
    }

    private static void SendNext(Enrollment entry, double now)
    {
        // Nothing is sent once the entry is retired or has no nonce, after the deadline, before
        // NextSend, after eight attempts, or by a client that is already Enrolled.
        if (entry.State == EnrollmentState.Retired || entry.Nonce == null
            || now >= entry.Deadline || now < entry.NextSend
            || entry.Attempts >= MaxAttemptsPerMessage
            || (entry.Peer.ServerSession == null && entry.State == EnrollmentState.Enrolled))
            return;
        // A client can complete enrollment before its admission lifecycle is
        // ready to send manifest bytes. In that case wait for the admission
        // state machine instead of consuming request attempts.
        if (entry.State == EnrollmentState.Enrolled
            && entry.Attempts > 0
            && ModAdmission.Selected)
            return;
        // The attempt counts and the next send is scheduled before the actual send, so a failing
        // transport still consumes attempts.
        entry.Attempts++;
        entry.NextSend = now + RetrySeconds;
        // Challenge frames always carry an offered mask of 0; later frames carry the entry's
        // recorded offer.
        var offered = entry.Outgoing == EnrollmentMessageKind.Challenge
            ? 0
            : entry.OfferedCapabilities;
        var frame = EnrollmentWire.Write(
            entry.Outgoing,
            entry.Nonce,
            entry.RequiredCapabilities,
            offered,
            EnrollmentRejection.None);
        // Any non-Success send result retires the entry with SendFailed.
        if (ControlTransport.Send(entry.Peer, frame) != ControlResult.Success)
            Retire(entry, EnrollmentEndReason.SendFailed);
    }

    internal static bool GameplayGateSelected => _gateSelected;

    internal static bool AllowsGameTraffic(ControlPeer peer)
    {
        if (!_gateSelected || !OnOwnerThread) return false;
        var current = ControlTransport.Resolve(peer);
        // Unlike ReadGate, this also requires Enrolled, so HostNotParticipating peers that the
        // gate allows still get false here.
        return current != null && ReadGate(current) == GateDecision.Allow
            && Entries.TryGetValue(peer.PeerId, out var entry)
            && entry.State == EnrollmentState.Enrolled;
    }

    public static ControlResult SelectGatedForNextStart(
        bool selected,
        ulong localCapabilities,
        ulong requiredClientCapabilities)
    {
        if (_ownerThreadId == 0)
            return ControlResult.Unavailable;
        if (!OnOwnerThread)
            return ControlResult.WrongThread;
        try
        {
            var socket = BoltCore._udpSocket;
            // Refuses while Bolt is running or its UDP socket exists and is not shut down, because
            // selection must precede start.
            if (BoltNetwork.isRunning || (socket != null && !socket.WasCollected
                && socket.State != UdpKit.UdpSocketState.Shutdown))
                return ControlResult.AlreadyStarting;
            if (selected)
            {
                if (!ServerSessions.HooksInstalled)
                    return ControlResult.Unavailable;
                // Hooks are installed before selection is committed; deselecting never removes
                // them.
                if (!InstallGateHooks())
                    return ControlResult.Unavailable;
            }
            var result = SelectForNextStart(selected, localCapabilities, requiredClientCapabilities);
            // Set after SelectForNextStart, which always clears the gate flag first.
            if (result == ControlResult.Success)
                _gateSelected = selected;
            return result;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return ControlResult.Failed;
        }
    }

    private static bool InstallGateHooks()
    {
        // Only one install attempt is made. Its result is cached, so a failure is permanent for
        // this process.
        if (_gatePatchAttempted)
            return _gateHooksInstalled;
        _gatePatchAttempted = true;
        // No hooks are installed unless the Harmony support snapshot reports patches as safe.
        if (_gateSupport == null || !_gateSupport.SafeForHarmonyPatches)
            return false;
        try
        {
            // Both targets are looked up by name and signature. If either is missing, the catch
            // block logs it and reports failure.
            var receive = AccessTools.Method(typeof(BoltConnection), "PacketReceived", new[] { typeof(UdpKit.UdpPacket) });
            var send = AccessTools.Method(typeof(BoltConnection), "Send", Type.EmptyTypes);
            if (receive == null || send == null)
                throw new MissingMethodException("A client enrollment packet hook is unavailable.");
            var harmony = new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-enrollment-gate");
            // Priority.First runs these prefixes ahead of other prefixes, which can still be seen
            // through __runOriginal.
            harmony.Patch(receive, prefix: new HarmonyLib.HarmonyMethod(typeof(ClientEnrollment), nameof(BeforeGamePacket)) { priority = HarmonyLib.Priority.First });
            harmony.Patch(send, prefix: new HarmonyLib.HarmonyMethod(typeof(ClientEnrollment), nameof(BeforeGameSend)) { priority = HarmonyLib.Priority.First });
            _gateHooksInstalled = true;
            return true;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Returning false skips BoltConnection.PacketReceived. A client lets every inbound packet
    /// through. A server lets one through only when the gate allows; Hold drops it silently, and
    /// Reject also disconnects the session.
    /// </summary>
    private static bool BeforeGamePacket(BoltConnection __instance, UdpKit.UdpPacket __0, bool __runOriginal)
    {
        // Honours an earlier prefix that has already cancelled the original.
        if (!__runOriginal)
            return false;
        if (!_gateSelected)
            return true;
        try
        {
            if (OnOwnerThread && BoltNetwork.isRunning && BoltNetwork.isClient)
                return true;
            if (OnOwnerThread && BoltNetwork.isRunning && BoltNetwork.isServer)
            {
                var decision = ReadGate(__instance);
                if (decision == GateDecision.Allow)
                    return true;
                if (decision == GateDecision.Reject)
                    DisconnectServerPeer(__instance);
            }
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
        try
        {
            // A dropped packet is disposed here unless it has been collected or already returned
            // to the pool.
            if (__0 != null && !__0.WasCollected && !__0.IsPooled)
                __0.Dispose();
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
        return false;
    }

    /// <summary>
    /// Server sends always pass. A client sends only to its current server and only on Allow; Hold
    /// suppresses the send, and Reject triggers one disconnect.
    /// </summary>
    private static bool BeforeGameSend(BoltConnection __instance, bool __runOriginal)
    {
        if (!__runOriginal)
            return false;
        if (!_gateSelected)
            return true;
        try
        {
            if (!OnOwnerThread || !BoltNetwork.isRunning)
                return false;
            if (BoltNetwork.isServer)
                return true;
            if (!BoltNetwork.isClient || !IsCurrentServer(__instance))
                return false;
            var peer = ControlTransport.FindPeer(__instance);
            if (peer == null)
                return false;
            ObserveClientGeneration(__instance, peer);
            var decision = ReadGate(__instance, peer);
            if (decision == GateDecision.Reject)
                DisconnectClient(__instance);
            else if (decision == GateDecision.Allow
                     && Entries.TryGetValue(peer.PeerId, out var entry)
                     && ReferenceEquals(entry.Peer, peer)
                     && entry.State == EnrollmentState.HostNotParticipating)
                entry.SentWhileReleased = true;
            return decision == GateDecision.Allow;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Enforces rejections periodically, even when no packets flow through the prefixes.
    /// </summary>
    internal static void TickGate()
    {
        if (!_gateSelected || !OnOwnerThread)
            return;
        try
        {
            if (!BoltNetwork.isRunning)
                return;
            if (BoltNetwork.isServer)
            {
                foreach (var session in ServerSessions.Sessions)
                {
                    var connection = ServerSessions.ResolveCurrent(session);
                    if (connection != null && ReadGate(connection) == GateDecision.Reject)
                        ServerSessions.Disconnect(session);
                }
            }
            else if (BoltNetwork.isClient && BoltNetwork.isConnected)
            {
                var connection = BoltNetwork.server;
                if (connection == null || connection.WasCollected)
                    return;
                var peer = ControlTransport.FindPeer(connection);
                ObserveClientGeneration(connection, peer);
                if (ReadGate(connection, peer) == GateDecision.Reject)
                    DisconnectClient(connection);
            }
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
    }

    private static GateDecision ReadGate(BoltConnection connection, ControlPeer? peer = null)
    {
        // Rejects unless the hooks are installed, enrollment is selected, the module is not
        // faulted and the transport is active.
        if (!_gateHooksInstalled || !_selected || _faulted || ControlTransport.State != ControlState.Active)
            return GateDecision.Reject;
        peer ??= ControlTransport.FindPeer(connection);
        // With no entry, a server holds while sessions are recovering or the transport still
        // awaits this connection's peer; otherwise it rejects.
        if (Observe(peer) is not { } entry)
            return BoltNetwork.isServer
                && (ServerSessions.Recovering || ControlTransport.AwaitsPeer(connection))
                    ? GateDecision.Hold
                    : GateDecision.Reject;
        // A server checks whether the session already has a disconnect attempt; a client checks
        // whether it already tried to disconnect this exact connection.
        if (peer!.ServerSession is { } session
            ? ServerSessions.HasDisconnectAttempt(session)
            : _clientDisconnectAttempted
              && _disconnectClientPointer == connection.Pointer
              && _disconnectClientConnectionId == connection.ConnectionId)
            return GateDecision.Reject;
        Refresh(entry, Now);
        // Pending holds, HostNotParticipating allows, and Enrolled defers to mod admission.
        // Retired and any other state reject.
        return entry.State switch
        {
            EnrollmentState.Pending => GateDecision.Hold,
            EnrollmentState.HostNotParticipating => GateDecision.Allow,
            EnrollmentState.Enrolled => ModAdmission.ReadGate(peer) switch
            {
                ModAdmissionState.Pending => GateDecision.Hold,
                ModAdmissionState.Admitted => GateDecision.Allow,
                _ => GateDecision.Reject,
            },
            _ => GateDecision.Reject,
        };
    }

    private enum GateDecision { Hold, Allow, Reject }

    private static void DisconnectServerPeer(BoltConnection connection)
    {
        if (ServerSessions.ResolveSource(connection) is { } session)
            ServerSessions.Disconnect(session);
    }

    /// <summary>
    /// Identifies connections by native pointer and connection id, not by object reference.
    /// </summary>
    private static bool IsCurrentServer(BoltConnection connection)
    {
        var current = BoltNetwork.server;
        return connection != null && !connection.WasCollected
               && current != null && !current.WasCollected
               && current.Pointer == connection.Pointer
               && current.ConnectionId == connection.ConnectionId;
    }

    private static void ObserveClientGeneration(BoltConnection connection, ControlPeer? peer)
    {
        // A new pointer, connection id or peer id starts a new generation and clears the
        // disconnect flag. A null peer never counts as a peer change.
        if (_disconnectClientPointer != connection.Pointer
            || _disconnectClientConnectionId != connection.ConnectionId
            || (peer != null && _clientPeerId != peer.PeerId))
        {
            _disconnectClientPointer = connection.Pointer;
            _disconnectClientConnectionId = connection.ConnectionId;
            _clientPeerId = peer?.PeerId ?? Guid.Empty;
            _clientDisconnectAttempted = false;
        }
    }

    private static void DisconnectClient(BoltConnection connection)
    {
        // At most one disconnect per generation, and only against the current server connection.
        if (_clientDisconnectAttempted || !IsCurrentServer(connection))
            return;
        _clientDisconnectAttempted = true;
        connection.Disconnect();
    }

    private static void ResetGateConnection()
    {
        _disconnectClientPointer = IntPtr.Zero;
        _disconnectClientConnectionId = 0;
        _clientPeerId = Guid.Empty;
        _clientDisconnectAttempted = false;
    }

    internal static void DisconnectingForGate(BoltConnection connection)
    {
        if (!_gateSelected || !OnOwnerThread || connection == null) return;
        // Once the exact tracked connection closes, its gate state is released.
        if (connection.Pointer == _disconnectClientPointer
            && connection.ConnectionId == _disconnectClientConnectionId)
            ResetGateConnection();
    }

    // Selects client module storage before Start(); a running session is
    // refused.
    internal static ControlResult RequireModuleStorageForNextStart()
    {
        if (_ownerThreadId == 0)
            return ControlResult.Unavailable;
        if (!OnOwnerThread)
            return ControlResult.WrongThread;
        try
        {
            var socket = BoltCore._udpSocket;
            if (BoltNetwork.isRunning || (socket != null && !socket.WasCollected
                && socket.State != UdpKit.UdpSocketState.Shutdown))
                return ControlResult.AlreadyStarting;

            const ulong moduleStorage = 0x4000_0000_0000_0000UL;
            // When nothing is selected yet, this performs a full gated selection with module
            // storage as both the local and the required capability.
            if (!_selected)
                return SelectGatedForNextStart(true, moduleStorage, moduleStorage);
            if (!ServerSessions.HooksInstalled || !InstallGateHooks())
                return ControlResult.Unavailable;

            // ORs the bit into masks that are already selected, without resetting entries;
            // existing host entries keep the RequiredCapabilities they copied earlier.
            _localCapabilities |= moduleStorage;
            _requiredClientCapabilities |= moduleStorage;
            _gateSelected = true;
            return ControlResult.Success;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return ControlResult.Failed;
        }
    }

    /// <summary>
    /// True only when enrollment and the gate are selected, the module is not faulted, and the
    /// module-storage bit is in both the local and the required masks.
    /// </summary>
    internal static bool ModuleStorageSelected
        => _selected && _gateSelected && !_faulted
           && (_localCapabilities & 0x4000_0000_0000_0000UL) != 0
           && (_requiredClientCapabilities & 0x4000_0000_0000_0000UL) != 0;

    /// <summary>
    /// Mutable per-peer handshake state, owned by Entries and changed only on the owner thread.
    /// </summary>
    private sealed class Enrollment(ControlPeer peer, double deadline)
    {
        internal readonly ControlPeer Peer = peer;
        /// <summary>
        /// Not readonly, because a late host reply pushes the deadline forward.
        /// </summary>
        internal double Deadline = deadline;
        internal EnrollmentState State = EnrollmentState.Pending;
        internal EnrollmentEndReason Reason;
        internal byte[]? Nonce;
        internal ulong RequiredCapabilities;
        internal ulong OfferedCapabilities;
        internal EnrollmentMessageKind Outgoing;
        /// <summary>
        /// Only ReceiveResponse resets this count, when the host switches to sending Accepted.
        /// </summary>
        internal int Attempts;
        internal double NextSend;
        internal bool SentWhileReleased;
    }
}

/// <summary>
/// Copies an entry's fields at read time, so later handshake progress does not change it.
/// ObservedAt is UTC wall-clock time, not the monotonic clock used for deadlines.
/// </summary>
public sealed class EnrollmentSnapshot
{
    internal EnrollmentSnapshot(
        ControlPeer peer,
        EnrollmentState state,
        EnrollmentEndReason reason,
        ulong requiredCapabilities,
        ulong offeredCapabilities)
    {
        Peer = peer;
        State = state;
        EndReason = reason;
        RequiredCapabilities = requiredCapabilities;
        OfferedCapabilities = offeredCapabilities;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ControlPeer Peer { get; }
    public EnrollmentState State { get; }
    public EnrollmentEndReason EndReason { get; }
    public ulong RequiredCapabilities { get; }
    public ulong OfferedCapabilities { get; }
    public DateTimeOffset ObservedAt { get; }
}
