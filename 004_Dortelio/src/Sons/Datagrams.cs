/*
 * Carries small application payloads between a Bolt server and its clients as raw UdpKit packets
 * that start with a marker and carry a registered event id, alongside Bolt's own event traffic.
 * SelectForNextStart runs on the owner thread that Initialize fixes, before Bolt starts; it claims
 * the event id in RegisteredEvents and installs Harmony prefixes once. Send builds a packet and
 * records a SendTicket under SendGate, counting it against global and per-peer windows until
 * BeforeCompletion sees it delivered or lost. BeforeDatagram recognises incoming packets and
 * copies their payload into Incoming within per-tick limits, and Tick later hands each queued
 * Datagram to Received handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using SonsSdk.Networking;
using static SonsSdk.Networking.Packets;
using UdpKit;

namespace Dortelio.Sons;

public static class Datagrams
{
    /// <summary>
    /// Payloads must be 1 to this many bytes, checked both when sending and when receiving.
    /// </summary>
    public const int MaxPayloadBytes = 256;
    /// <summary>
    /// Global cap on sends that are queued but not yet reported delivered or lost; one more send
    /// returns WindowFull.
    /// </summary>
    public const int MaxOutstandingSends = 256;
    /// <summary>
    /// The same window per peer id, counted in PeerSends.
    /// </summary>
    public const int MaxOutstandingSendsPerPeer = 8;
    /// <summary>
    /// Receive caps since the last Tick; BeforeDatagram drops packets beyond the total or per-peer
    /// count, and also when Incoming already holds the total.
    /// </summary>
    private const int MaxReceivesPerTick = 256;
    private const int MaxReceivesPerPeerPerTick = 8;
    /// <summary>
    /// Every datagram starts with these two bytes; a mismatch leaves the packet to Bolt.
    /// </summary>
    private const ushort PacketMarker = 0x1B39;
    /// <summary>
    /// Written after the header and registered in RegisteredEvents; a received packet with a
    /// different value is left to Bolt.
    /// </summary>
    internal const int EventId = 0x4D534447;

    /// <summary>
    /// Guards Pending, PeerSends and _outstandingSends, which BeforeCompletion changes as well as
    /// Send.
    /// </summary>
    private static readonly object SendGate = new object();
    /// <summary>
    /// Sent packets keyed by their native pointer until their delivered or lost callback arrives.
    /// </summary>
    private static readonly Dictionary<nint, SendTicket> Pending = new Dictionary<nint, SendTicket>();
    private static readonly Dictionary<Guid, int> PeerSends = new Dictionary<Guid, int>();
    /// <summary>
    /// Filled by BeforeDatagram and drained by Tick; both act only on the owner thread.
    /// </summary>
    private static readonly Queue<Datagram> Incoming = new Queue<Datagram>();
    private static readonly Dictionary<Guid, int> PeerReceives = new Dictionary<Guid, int>();
    private static HarmonySupportSnapshot _support;
    private static NetRegistration _registration;
    /// <summary>
    /// Thread id of the first Initialize caller; zero means not initialized, and Send,
    /// SelectForNextStart, Tick and the receive path act only on this thread.
    /// </summary>
    private static int _ownerThreadId;
    private static int _outstandingSends;
    private static int _receivedThisTick;
    /// <summary>
    /// Set to 1 by the first ReportFailure and never reset, so only one failure is ever logged.
    /// </summary>
    private static int _reportedFailure;
    private static bool _patchAttempted;
    private static bool _hooksInstalled;
    private static bool _ticking;
    private static volatile bool _selected;

    /// <summary>
    /// Raised only from Tick on the owner thread, one datagram at a time; a throwing handler is
    /// logged and the next handler still runs.
    /// </summary>
    public static event Action<Datagram> Received;

    /// <summary>
    /// Read under SendGate because BeforeCompletion lowers the count.
    /// </summary>
    public static int OutstandingSends
    {
        get
        {
            lock (SendGate)
            {
                return _outstandingSends;
            }
        }
    }

    /// <summary>
    /// The first call claims the calling thread as owner and stores support; later calls change
    /// nothing, even from the same thread.
    /// </summary>
    internal static void Initialize(HarmonySupportSnapshot support)
    {
        if (Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0) == 0)
        {
            _support = support;
        }
    }

    /// <summary>
    /// Allowed only while Bolt is not running and its socket is absent, collected or shut down, so
    /// the choice takes effect at the next start. Selecting needs the gameplay gate, the event id
    /// and the hooks. Deselecting only clears the flag and keeps any registration.
    /// </summary>
    public static ControlResult SelectForNextStart(bool selected)
    {
        if (_ownerThreadId == 0)
        {
            return ControlResult.Unavailable;
        }
        if (!OnOwnerThread)
        {
            return ControlResult.WrongThread;
        }
        try
        {
            UdpSocket socket = BoltCore._udpSocket;
            if (BoltNetwork.isRunning
                || (socket != null && !socket.WasCollected && socket.State != UdpSocketState.Shutdown))
            {
                return ControlResult.AlreadyStarting;
            }
            if (selected)
            {
                if (!ClientEnrollment.GameplayGateSelected || !ReserveEvent())
                {
                    return ControlResult.Unavailable;
                }
                // If the hooks fail, the event id is removed only while this class still owns it,
                // and the stored registration is dropped so the next ReserveEvent creates a new
                // one.
                if (!InstallHooks())
                {
                    if (OwnsEvent())
                    {
                        RegisteredEvents.Remove(EventId);
                    }
                    _registration = null;
                    return ControlResult.Unavailable;
                }
            }
            _selected = selected;
            // Datagrams queued under the previous selection are discarded.
            ClearIncoming();
            return ControlResult.Success;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return ControlResult.Failed;
        }
    }

    /// <summary>
    /// Checks thread, length and selection, then the peer's connection and pipe configuration,
    /// before it reserves a window slot. Returns Queued once the packet is handed to the
    /// connection, and the slot stays held until BeforeCompletion handles that packet.
    /// </summary>
    public static DatagramSendResult Send(ControlPeer peer, ReadOnlySpan<byte> payload)
    {
        if (_ownerThreadId == 0)
        {
            return DatagramSendResult.Unavailable;
        }
        if (!OnOwnerThread)
        {
            return DatagramSendResult.WrongThread;
        }
        if (payload.Length < 1 || payload.Length > MaxPayloadBytes)
        {
            return DatagramSendResult.InvalidPayload;
        }
        if (!_selected || !_hooksInstalled || !OwnsEvent())
        {
            return DatagramSendResult.Unavailable;
        }
        SendTicket ticket = null;
        bool slotReserved = false;
        bool pendingAdded = false;
        bool queued = false;
        try
        {
            BoltConnection userConnection = ControlTransport.Resolve(peer);
            if (userConnection == null)
            {
                return DatagramSendResult.PeerUnavailable;
            }
            if (!ClientEnrollment.AllowsGameTraffic(peer))
            {
                return DatagramSendResult.NotEnrolled;
            }
            UdpConnection connection = userConnection._udp;
            bool server = BoltNetwork.isServer;
            if (!server && !BoltNetwork.isClient)
            {
                return DatagramSendResult.Unavailable;
            }
            // Header bytes are marker (2) and direction (1), then on the server a connection id
            // (4), then the event id (4), giving 11 or 7. A 100-byte payload from the server needs
            // 111 bytes.
            int requiredBits = payload.Length + (server ? 11 : 7);
            UdpPipe pipe = connection.PacketPipe;
            UdpSocket socket = connection.Socket;
            if (pipe == null || pipe.WasCollected || socket == null || socket.WasCollected)
            {
                return DatagramSendResult.Unavailable;
            }
            UdpPipeConfig config = pipe.Config;
            Il2CppStructArray<byte> bolt = socket.sendBuffer;
            if (bolt == null || bolt.WasCollected || config.SequenceBytes < 0
                || config.AckBytes < 0 || config.DatagramSize <= 0)
            {
                return DatagramSendResult.Unavailable;
            }
            // The pipe's header size must match this formula, and header plus packet must fit both
            // the configured datagram size and the socket's send buffer; otherwise InvalidPayload
            // is returned.
            long headerBits = 2L * config.SequenceBytes + config.AckBytes + 3L;
            if (headerBits != config.HeaderSize
                || headerBits + requiredBits > config.DatagramSize
                || headerBits + requiredBits > bolt.Length)
            {
                return DatagramSendResult.InvalidPayload;
            }
            // Both counts are checked and raised in one locked step; from here the catch must undo
            // the reservation.
            lock (SendGate)
            {
                PeerSends.TryGetValue(peer.PeerId, out int peerCount);
                if (_outstandingSends >= MaxOutstandingSends || peerCount >= MaxOutstandingSendsPerPeer)
                {
                    return DatagramSendResult.WindowFull;
                }
                _outstandingSends++;
                PeerSends[peer.PeerId] = peerCount + 1;
                slotReserved = true;
            }
            Il2CppStructArray<byte> data = new Il2CppStructArray<byte>(requiredBits);
            UdpPacket packet = new UdpPacket(data);
            packet.WriteUShort(PacketMarker);
            // Direction byte is 0 from the server and 6 from a client; BeforeDatagram accepts only
            // the other side's value.
            packet.WriteByte(server ? (byte)0 : (byte)6);
            if (server)
            {
                packet.WriteUInt(userConnection.ConnectionId);
            }
            packet.WriteInt(EventId);
            // The payload fills the tail after the header, and the write position then moves to
            // the end: 111 bytes gives 888 bits.
            payload.CopyTo(data.AsSpan().Slice(requiredBits - payload.Length));
            packet.Ptr = requiredBits * 8;
            GC.KeepAlive(data);
            // The ticket keeps the packet wrapper referenced and records which connection it was
            // sent on.
            ticket = new SendTicket(peer.PeerId, connection.Pointer, packet);
            lock (SendGate)
            {
                Pending.Add(packet.Pointer, ticket);
                pendingAdded = true;
            }
            // Set before Send, so an exception thrown by Send itself does not roll back the ticket
            // and slot in the catch.
            queued = true;
            connection.Send(packet);
            return DatagramSendResult.Queued;
        }
        catch (Exception error)
        {
            // Rollback applies only to failures between reservation and queueing: the ticket is
            // removed if it was added, and the slot is released.
            if (slotReserved && !queued)
            {
                lock (SendGate)
                {
                    if (pendingAdded)
                    {
                        Pending.Remove(ticket.Packet.Pointer);
                    }
                    ReleaseSlot(peer.PeerId);
                }
            }
            ReportFailure(error);
            return DatagramSendResult.Failed;
        }
    }

    private static bool OnOwnerThread
    {
        get
        {
            return Environment.CurrentManagedThreadId == _ownerThreadId;
        }
    }

    /// <summary>
    /// Reuses an existing registration only while it is still the current entry. Otherwise it adds
    /// a new one, and fails when another registration already holds the id.
    /// </summary>
    private static bool ReserveEvent()
    {
        if (_registration != null)
        {
            return OwnsEvent();
        }
        NetRegistration registration = new NetRegistration(EventId, IgnoreLegacyDispatch);
        if (!RegisteredEvents.TryAdd(EventId, registration))
        {
            return false;
        }
        _registration = registration;
        return true;
    }

    /// <summary>
    /// True only while RegisteredEvents maps the id to this class's own registration object,
    /// compared with ==.
    /// </summary>
    private static bool OwnsEvent()
    {
        return _registration != null && RegisteredEvents.TryGetValue(EventId, out NetRegistration current)
            && current == _registration;
    }

    /// <summary>
    /// Handler given to the registration; it does nothing with the packet, because BeforeDatagram
    /// consumes every matching packet while the id is owned.
    /// </summary>
    private static void IgnoreLegacyDispatch(UdpPacket packet, BoltConnection connection)
    {
    }

    /// <summary>
    /// Harmony prefix on BoltConnection.PacketReceived; returning false skips the original. A
    /// packet that fails the size, marker or event id checks goes on to Bolt with its read position
    /// restored. A packet carrying the event id is consumed and disposed even when it is dropped.
    /// </summary>
    private static bool BeforeDatagram(BoltConnection __instance, UdpPacket __0, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }
        if (__0 == null || __0.WasCollected)
        {
            return true;
        }
        bool ownsPacket = false;
        int originalPosition = 0;
        bool positionCaptured = false;
        try
        {
            if (!OwnsEvent())
            {
                return true;
            }
            Il2CppStructArray<byte> data = __0.Data;
            int bits = __0.Size;
            // 56 bits is the 7-byte client header, the smallest possible datagram.
            if (data == null || data.WasCollected || bits < 56 || bits > data.Length * 8L)
            {
                return true;
            }
            originalPosition = __0.Position;
            positionCaptured = true;
            __0.Position = 0;
            if (__0.ReadUShort() != PacketMarker)
            {
                return true;
            }
            byte direction = __0.ReadByte();
            // Header length in bytes, as in Send: 11 when the server sent it with a connection id,
            // 7 otherwise.
            int headerBits = direction == 0 ? 11 : 7;
            if (bits < headerBits * 8)
            {
                return true;
            }
            if (direction == 0)
            {
                __0.ReadUInt();
            }
            if (__0.ReadInt() != EventId)
            {
                return true;
            }
            // From here the packet never reaches Bolt; the checks that follow only decide whether
            // it is queued.
            ownsPacket = true;
            if (!OnOwnerThread || !_selected || !_hooksInstalled || !BoltNetwork.isRunning)
            {
                return false;
            }
            // A server accepts only direction 6 and a client only direction 0, so neither side
            // queues a packet shaped like its own outgoing ones.
            if (BoltNetwork.isServer ? direction != 6 : !BoltNetwork.isClient || direction != 0)
            {
                return false;
            }
            // Size must be whole bytes. 888 bits with direction 0 gives 111 - 11 = 100 payload
            // bytes.
            int byteCount = (bits / 8) - headerBits;
            if ((bits & 7) != 0 || byteCount < 1 || byteCount > MaxPayloadBytes)
            {
                return false;
            }
            // Excess packets are dropped, not kept for a later tick.
            if (_receivedThisTick >= MaxReceivesPerTick || Incoming.Count >= MaxReceivesPerTick)
            {
                return false;
            }
            ControlPeer peer = ControlTransport.FindPeer(__instance);
            if (peer == null || !ClientEnrollment.AllowsGameTraffic(peer))
            {
                return false;
            }
            PeerReceives.TryGetValue(peer.PeerId, out int receivedByPeer);
            if (receivedByPeer >= MaxReceivesPerPeerPerTick)
            {
                return false;
            }
            _receivedThisTick++;
            PeerReceives[peer.PeerId] = receivedByPeer + 1;
            // Copied into a managed array so the Datagram outlives the packet disposed below.
            byte[] payload = data.AsSpan().Slice(headerBits, byteCount).ToArray();
            GC.KeepAlive(data);
            Incoming.Enqueue(new Datagram(peer, payload));
            return false;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            // A packet already identified by the event id stays blocked from Bolt even on error.
            return !ownsPacket;
        }
        finally
        {
            try
            {
                // Owned packets are disposed unless they are pooled; other packets get their read
                // position back for Bolt's own parsing.
                if (ownsPacket)
                {
                    if (!__0.WasCollected && !__0.IsPooled)
                    {
                        __0.Dispose();
                    }
                }
                else if (positionCaptured)
                {
                    __0.Position = originalPosition;
                }
            }
            catch (Exception error)
            {
                ReportFailure(error);
            }
        }
    }

    /// <summary>
    /// Prefix on both the delivered and lost callbacks, so either outcome frees the send slot. A
    /// packet found in Pending is always kept from Bolt. If the event names a different connection
    /// than the ticket, the ticket and slot stay in place.
    /// </summary>
    private static bool BeforeCompletion(UdpEvent __0, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }
        bool ownsPacket = false;
        try
        {
            UdpPacket packet = __0.Object1?.TryCast<UdpPacket>();
            if (packet == null || packet.WasCollected)
            {
                return true;
            }
            lock (SendGate)
            {
                if (!Pending.TryGetValue(packet.Pointer, out SendTicket ticket))
                {
                    return true;
                }
                ownsPacket = true;
                UdpConnection connection = __0.Object0?.TryCast<UdpConnection>();
                if (connection == null || connection.WasCollected
                    || connection.Pointer != ticket.ConnectionPointer)
                {
                    return false;
                }
                Pending.Remove(packet.Pointer);
                ReleaseSlot(ticket.PeerId);
                GC.KeepAlive(ticket.Packet);
                return false;
            }
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return !ownsPacket;
        }
    }

    /// <summary>
    /// Caller must hold SendGate. The per-peer entry is removed at zero, so PeerSends holds only
    /// peers with sends in flight.
    /// </summary>
    private static void ReleaseSlot(Guid peerId)
    {
        _outstandingSends--;
        int remaining = PeerSends[peerId] - 1;
        if (remaining == 0)
        {
            PeerSends.Remove(peerId);
        }
        else
        {
            PeerSends[peerId] = remaining;
        }
    }

    /// <summary>
    /// Skips calls made while a Tick is already running. Only datagrams queued at the start are
    /// delivered. Before each handler it checks again the selection, event ownership and peer
    /// enrollment; if any of these fails, the remaining handlers skip that datagram. The finally
    /// resets the receive counts, so the receive limits apply between Tick calls.
    /// </summary>
    internal static void Tick()
    {
        if (!OnOwnerThread || _ticking)
        {
            return;
        }
        _ticking = true;
        try
        {
            // When inactive, queued datagrams are discarded, not kept for later.
            if (!_selected || !_hooksInstalled || !OwnsEvent())
            {
                ClearIncoming();
                return;
            }
            int count = Incoming.Count;
            for (int index = 0; index < count && Incoming.Count != 0; index++)
            {
                Datagram datagram = Incoming.Dequeue();
                if (ClientEnrollment.AllowsGameTraffic(datagram.Peer))
                {
                    Action<Datagram> handlers = Received;
                    if (handlers != null)
                    {
                        foreach (Action<Datagram> handler in Delegate.EnumerateInvocationList(handlers))
                        {
                            if (!_selected || !OwnsEvent() || !ClientEnrollment.AllowsGameTraffic(datagram.Peer))
                            {
                                break;
                            }
                            try
                            {
                                handler(datagram);
                            }
                            catch (Exception error)
                            {
                                ReportFailure(error);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception error)
        {
            // An unexpected error drops the rest of the queue.
            ClearIncoming();
            ReportFailure(error);
        }
        finally
        {
            _receivedThisTick = 0;
            PeerReceives.Clear();
            _ticking = false;
        }
    }

    private static void ClearIncoming()
    {
        Incoming.Clear();
        PeerReceives.Clear();
        _receivedThisTick = 0;
    }

    /// <summary>
    /// Logs only the exception type, and only for the first failure; later failures are ignored, as
    /// are errors from logging itself.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }
        try
        {
            global::Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Dortelio gameplay datagram failed (" + error.GetType().FullName + "). Further failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs at most once, and later calls return the first result, so a refused or failed patch is
    /// never retried. It refuses unless the support snapshot marks Harmony patching safe. A missing
    /// target method is thrown, then reported as a failure.
    /// </summary>
    private static bool InstallHooks()
    {
        if (_patchAttempted)
        {
            return _hooksInstalled;
        }
        _patchAttempted = true;
        if (_support == null || !_support.SafeForHarmonyPatches)
        {
            return false;
        }
        try
        {
            MethodInfo packetReceived = AccessTools.Method(typeof(BoltConnection), "PacketReceived", new[] { typeof(UdpPacket) });
            MethodInfo delivered = AccessTools.Method(typeof(BoltCore), "Udp_PacketDelivered", new[] { typeof(UdpEvent) });
            MethodInfo lost = AccessTools.Method(typeof(BoltCore), "Udp_PacketLost", new[] { typeof(UdpEvent) });
            if (packetReceived == null || delivered == null || lost == null)
            {
                throw new MissingMethodException("A datagram packet hook is unavailable.");
            }
            Harmony harmony = new Harmony("com.example.sotf.endnightloader.sons-datagrams");
            // These priorities place the prefixes ahead of normal ones. Each prefix also checks
            // __runOriginal and stands aside when an earlier prefix already skipped the original.
            harmony.Patch(packetReceived, prefix: new HarmonyMethod(typeof(Datagrams), "BeforeDatagram") { priority = Priority.High });
            harmony.Patch(delivered, prefix: new HarmonyMethod(typeof(Datagrams), "BeforeCompletion") { priority = Priority.VeryHigh });
            harmony.Patch(lost, prefix: new HarmonyMethod(typeof(Datagrams), "BeforeCompletion") { priority = Priority.VeryHigh });
            _hooksInstalled = true;
            return true;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Per-send record kept under SendGate: the peer whose slot it holds, the connection pointer
    /// checked on completion, and the packet kept referenced until then.
    /// </summary>
    private sealed class SendTicket
    {
        internal readonly Guid PeerId;
        internal readonly nint ConnectionPointer;
        internal readonly UdpPacket Packet;

        internal SendTicket(Guid peerId, nint connectionPointer, UdpPacket packet)
        {
            PeerId = peerId;
            ConnectionPointer = connectionPointer;
            Packet = packet;
        }
    }
}
