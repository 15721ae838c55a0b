/*
 * Sends and receives ownership-migration messages (snapshots, receipts and prepare-source
 * requests) over a dedicated reliable Bolt stream channel, with every step gated to one owner
 * thread. SelectForNextStart records that thread, resets per-start state and subscribes Receive to
 * BoltStreams.PolicyAccepted; RegisterForStart then creates the channel on the still-disconnected
 * socket and stores a Run holding that socket pointer, channel and thread. Send serializes a
 * message into an exact-length buffer and streams it only after TryResolve confirms the peer is
 * enrolled on that run's socket and FitsNativeBlocks accepts the pipe sizes. Receive filters
 * blocks by channel and picks a reader by length, and Publish hands the decoded message to each
 * subscriber, revalidating the peer before every call. The _sending and _receiving flags block
 * reentry and keep selection from changing mid-dispatch.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Il2CppInterop.Runtime.Injection;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Supplies the separate Bolt stream transport for already admitted migration peers.
/// </summary>
/// <remarks>
/// The channel is selected on the owner thread before the next socket start and registered
/// once per start while the socket is still disconnected.
/// Sends are accepted only on the owner thread while the transport is available. Every native
/// send must fit its reliable stream and the sender's unreliable datagram blocks; larger
/// snapshots are rejected.
/// </remarks>
public static partial class BoltMigrationTransport
{
    private const string ChannelName = "Dortelio.OwnershipMigration.v1";
    private const int ChannelId = 2;
    private const int ChannelPriority = 1;
    /// <summary>
    /// Upper bound on both outgoing message length and incoming payload length; anything larger is
    /// rejected on send and dropped on receive.
    /// </summary>
    private const int MaxPacketBytes = 1048712;
    /// <summary>
    /// A snapshot's wire length is this header plus its payload, so a snapshot with a 1000-byte
    /// payload is sent as 1136 bytes.
    /// </summary>
    private const int SnapshotHeaderBytes = 136;
    private const int ReceiptBytes = 112;
    private const int PrepareSourceBytes = 80;
    /// <summary>
    /// Bit 15 as a mask, the capability 15 named in the selection detail; snapshots and receipts
    /// require it, while prepare requests carry their own mask.
    /// </summary>
    private const ulong RequiredCapabilities = 32768UL;

    /// <summary>
    /// Captures what one start registered, so later checks can tell whether a peer, socket and
    /// channel still belong to the current start and thread.
    /// </summary>
    private sealed class Run
    {
        internal readonly IntPtr Socket;
        internal readonly UdpChannelName Channel;
        internal readonly int Thread;

        internal Run(IntPtr Socket, UdpChannelName Channel, int Thread)
        {
            this.Socket = Socket;
            this.Channel = Channel;
            this.Thread = Thread;
        }
    }

    /// <summary>
    /// _ownerThread stays 0 until a selection succeeds, and while it is 0 OnOwnerThread is false,
    /// so registration, reset, send and receive all do nothing.
    /// </summary>
    private static volatile bool _selected;
    private static volatile int _ownerThread;
    private static volatile Run _run;
    /// <summary>
    /// Set at the first registration attempt of a start, even one that fails, so RegisterForStart
    /// does not retry until ResetForStart clears it.
    /// </summary>
    private static bool _registrationAttempted;
    private static bool _sending;
    private static bool _receiving;
    /// <summary>
    /// Used as a one-shot flag by ReportFailure through Interlocked.Exchange.
    /// </summary>
    private static int _reportedFailure;

    public static event Action<ControlPeer, BoltMigrationSnapshot> SnapshotReceived;

    public static event Action<ControlPeer, BoltMigrationReceipt> ReceiptReceived;

    public static event Action<ControlPeer, BoltMigrationPrepareSource> PrepareSourceReceived;

    public static bool IsSelected => _selected;

    /// <summary>
    /// Gets whether the migration channel is registered and the control transport and stream hooks are active.
    /// </summary>
    public static bool IsAvailable =>
        _selected && _run is not null &&
        ControlTransport.State == ControlState.Active &&
        BoltStreams.State.Status == BoltEventHookStatus.Installed;

    /// <summary>
    /// Selects the channel used by the next owner-thread Bolt startup.
    /// </summary>
    public static bool SelectForNextStart(bool selected, out string detail)
    {
        ControlResult status =
            ModAdmission.TryReadSelection(out ModAdmissionSelectionSnapshot selection);
        if (status != ControlResult.Success || selection is null)
        {
            detail = "Migration transport selection requires the initialized owner thread (" +
                status + ").";
            return false;
        }
        if (!selection.CanChangeForNextStart || _sending || _receiving)
        {
            detail = "Migration transport selection cannot change during Bolt startup or an active dispatch.";
            return false;
        }
        if (selected && BoltStreams.State.Status != BoltEventHookStatus.Installed)
        {
            detail = "The native Bolt stream observation hooks are unavailable.";
            return false;
        }

        // The owner thread must be stored before ResetForStart, which returns early off the owner
        // thread and would otherwise leave an old run in place on the first selection.
        _ownerThread = Environment.CurrentManagedThreadId;
        ResetForStart();
        // Subscribing only when the value changes keeps Receive from being attached twice or
        // detached when it was never attached.
        if (_selected != selected)
        {
            if (selected)
                BoltStreams.PolicyAccepted += Receive;
            else
                BoltStreams.PolicyAccepted -= Receive;
            _selected = selected;
        }
        detail = selected
            ? "Migration transport selected; both peers must separately enroll with capability 15 and matching stream registration order."
            : "Migration transport deselected; admission and enrollment selection are unchanged.";
        return true;
    }

    internal static void RegisterForStart()
    {
        if (!_selected || !OnOwnerThread || _registrationAttempted)
            return;

        // The attempt is marked before any check can return, so one start gets at most one
        // registration try.
        _registrationAttempted = true;
        _run = null;
        try
        {
            if (ControlTransport.State != ControlState.Active ||
                BoltStreams.State.Status != BoltEventHookStatus.Installed)
            {
                return;
            }

            // The channel must be created before the socket connects; a socket in any other state
            // leaves _run null and the transport unavailable for this start.
            UdpSocket socket = BoltCore._udpSocket;
            if (socket is null || socket.WasCollected || socket.State != UdpSocketState.DISCONNECTED)
                return;

            UdpChannelName name =
                BoltNetwork.CreateStreamChannel(ChannelName, UdpChannelMode.RELIABLE, ChannelPriority);
            // The socket is read again after channel creation and must be the same native socket,
            // still disconnected, with the channel carrying the expected id and name; otherwise no
            // run is recorded.
            UdpSocket currentSocket = BoltCore._udpSocket;
            if (!MatchesChannel(name) ||
                socket.WasCollected || socket.State != UdpSocketState.DISCONNECTED ||
                currentSocket is null || currentSocket.WasCollected ||
                currentSocket.Pointer != socket.Pointer)
            {
                return;
            }

            _run = new Run(socket.Pointer, name, Environment.CurrentManagedThreadId);
        }
        catch (Exception error)
        {
            // A failed registration leaves no run, so IsAvailable stays false until the next start
            // registers successfully.
            _run = null;
            ReportFailure("registration", error);
        }
    }

    internal static void ResetForStart()
    {
        if (!OnOwnerThread)
            return;

        _run = null;
        _registrationAttempted = false;
    }

    public static BoltMigrationSendResult SendSnapshot(
        ControlPeer peer, BoltMigrationSnapshot snapshot) =>
        Send(peer, snapshot, null);

    public static BoltMigrationSendResult SendReceipt(
        ControlPeer peer, BoltMigrationReceipt receipt) =>
        Send(peer, null, receipt);

    public static BoltMigrationSendResult SendPrepareSource(
        ControlPeer peer, BoltMigrationPrepareSource request) =>
        request.IsValid ? Send(peer, null, null, request) : BoltMigrationSendResult.Rejected;

    private static BoltMigrationSendResult Send(ControlPeer peer,
        BoltMigrationSnapshot snapshot, BoltMigrationReceipt receipt,
        BoltMigrationPrepareSource? prepare = null)
    {
        // Reentry is refused through _sending, and a call with no message at all is rejected
        // before any work.
        if (!OnOwnerThread || !IsAvailable || _sending ||
            (snapshot is null && receipt is null && prepare is null))
        {
            return BoltMigrationSendResult.Rejected;
        }

        _sending = true;
        bool attempted = false;
        try
        {
            Run run = _run;
            // Length selection: receipt 112 bytes, prepare request 80 bytes, snapshot 136 plus
            // payload length.
            long messageLength = snapshot is null
                ? prepare is null ? ReceiptBytes : PrepareSourceBytes
                : SnapshotHeaderBytes + snapshot.PayloadSpan.Length;
            ulong requiredCapabilities = prepare is {} request
                ? request.RequiredCapabilities
                : RequiredCapabilities;
            // This first resolve and size check decide whether building the buffer is worthwhile;
            // no bytes are written for a peer that cannot receive them.
            if (messageLength <= 0 || messageLength > MaxPacketBytes ||
                messageLength > int.MaxValue ||
                !TryResolve(run, peer, out BoltConnection preflightConnection,
                    requiredCapabilities) ||
                !FitsNativeBlocks(preflightConnection, (int)messageLength))
            {
                return BoltMigrationSendResult.Rejected;
            }

            byte[] buffer = new byte[(int)messageLength];
            bool wrote = snapshot is not null
                ? BoltMigrationProtocol.TryWriteSnapshot(snapshot, buffer, out int written)
                : prepare is {} validatedRequest
                    ? BoltMigrationProtocol.TryWritePrepareSource(validatedRequest, buffer, out written)
                    : BoltMigrationProtocol.TryWriteReceipt(receipt, buffer, out written);
            // The writer must fill the buffer exactly; a short write means the computed length and
            // the protocol disagree, so nothing is sent.
            if (!wrote || written != buffer.Length)
                return BoltMigrationSendResult.Rejected;

            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> nativeBuffer = new(buffer);
            // Resolution is repeated after the buffer is built so the connection handed to
            // StreamBytes is the one valid at the moment of sending, not the preflight one.
            if (!TryResolve(run, peer, out BoltConnection connection, requiredCapabilities) ||
                !FitsNativeBlocks(connection, buffer.Length))
            {
                return BoltMigrationSendResult.Rejected;
            }

            // From here on a failure cannot prove nothing was queued, so exceptions report
            // Unconfirmed instead of Rejected.
            attempted = true;
            connection.StreamBytes(run.Channel, nativeBuffer);
            // Queued means the peer still resolves after the native call; if it no longer does,
            // delivery is reported as Unconfirmed.
            return TryResolve(run, peer, out _, requiredCapabilities)
                ? BoltMigrationSendResult.Queued
                : BoltMigrationSendResult.Unconfirmed;
        }
        catch (Exception)
        {
            return attempted ? BoltMigrationSendResult.Unconfirmed : BoltMigrationSendResult.Rejected;
        }
        finally
        {
            // Cleared in finally so a thrown exception does not leave every later send rejected.
            _sending = false;
        }
    }

    /// <summary>
    /// Reads one policy-accepted block on this run's channel. A receipt and a prepare request have
    /// fixed lengths below the snapshot header, so the length picks the reader; a block that no
    /// reader accepts is dropped. Blocks on other channels are left to their own listeners.
    /// </summary>
    private static void Receive(BoltStreamRequest request)
    {
        Run run = _run;
        // The run is read once into a local so the whole dispatch uses one start's state even if
        // _run is replaced meanwhile.
        if (request is null || run is null || !OnOwnerThread || _receiving) return;
        BoltStreamContext context = request.Context;
        // Besides matching the run's channel, the block's own context must name the same channel
        // id and name, so blocks on other stream channels pass through untouched.
        if (context is null || !MatchesChannel(run.Channel) || context.ChannelId != run.Channel.Id ||
            !string.Equals(context.ChannelName, ChannelName, StringComparison.Ordinal))
            return;
        _receiving = true;
        try
        {
            int length = context.PayloadByteCount;
            // The sender must itself resolve as an enrolled peer on this run before any bytes are
            // copied.
            if (length <= 0 || length > MaxPacketBytes ||
                !request.TryGetSourcePeer(out ControlPeer peer) || peer is null ||
                !TryResolve(run, peer, out _))
                return;
            byte[] bytes = new byte[length];
            // A failed copy drops the block without publishing anything.
            if (!request.TryCopyBytes(0, bytes)) return;
            if (length == ReceiptBytes)
            {
                if (BoltMigrationProtocol.TryReadReceipt(bytes, out BoltMigrationReceipt receipt))
                    Publish(request, run, peer, receipt, ReceiptReceived);
            }
            else if (length == PrepareSourceBytes)
            {
                // A prepare request is published under the capability mask it carries, as it is
                // sent under it.
                if (BoltMigrationProtocol.TryReadPrepareSource(bytes, out BoltMigrationPrepareSource prepare))
                    Publish(request, run, peer, prepare, PrepareSourceReceived, prepare.RequiredCapabilities);
            }
            else if (BoltMigrationProtocol.TryReadSnapshot(bytes, out BoltMigrationSnapshot snapshot))
            {
                // Any length other than the two fixed sizes is tried as a snapshot; a snapshot
                // that fails to parse is dropped silently.
                Publish(request, run, peer, snapshot, SnapshotReceived);
            }
        }
        catch (Exception error) { ReportFailure("receive", error); }
        finally { _receiving = false; }
    }

    private static bool OnOwnerThread =>
        _ownerThread != 0 && Environment.CurrentManagedThreadId == _ownerThread;

    private static bool MatchesChannel(UdpChannelName channel) =>
        channel is not null && !channel.WasCollected &&
        channel.Id == ChannelId && string.Equals(channel.Name, ChannelName, StringComparison.Ordinal);

    /// <summary>
    /// Succeeds only if the run is still the current one on this thread, the peer sits on the run's
    /// socket and is enrolled with every bit of the mask both required and offered, and its
    /// connection's socket is connected with a matching reliable stream channel.
    /// </summary>
    private static bool TryResolve(Run run, ControlPeer peer, out BoltConnection connection,
        ulong capabilities = RequiredCapabilities)
    {
        connection = null;
        if (!OnOwnerThread || run is null || run.Thread != Environment.CurrentManagedThreadId ||
            !ReferenceEquals(run, _run) || !IsAvailable || peer is null ||
            peer.SocketPointer != run.Socket ||
            ClientEnrollment.TryRead(peer, out EnrollmentSnapshot enrollment) != EnrollmentReadStatus.Success ||
            enrollment is null ||
            !ReferenceEquals(enrollment.Peer, peer) ||
            enrollment.State != EnrollmentState.Enrolled ||
            (enrollment.RequiredCapabilities & capabilities) != capabilities ||
            (enrollment.OfferedCapabilities & capabilities) != capabilities)
        {
            return false;
        }
        BoltConnection control = ControlTransport.Resolve(peer);
        if (control is null || control.WasCollected || !MatchesChannel(run.Channel)) return false;

        UdpConnection udpConnection = control._udp;
        if (udpConnection is null || udpConnection.WasCollected) return false;
        UdpSocket socket = udpConnection.Socket;
        if (socket is null || socket.WasCollected || socket.Pointer != run.Socket ||
            socket.State != UdpSocketState.CONNECTED) return false;

        var streams = socket.streamChannels;
        if (streams is null || streams.WasCollected ||
            !streams.TryGetValue(run.Channel, out UdpStreamChannel stream) ||
            stream is null || stream.WasCollected)
        {
            return false;
        }
        UdpChannelConfig config = stream.Config;
        if (config is null || config.WasCollected || config.Mode != UdpChannelMode.RELIABLE ||
            config.Priority != ChannelPriority || !MatchesChannel(config.ChannelName) ||
            !ReferenceEquals(run, _run))
        {
            return false;
        }

        connection = control;
        return true;
    }

    /// <summary>
    /// Checks that both ends of the stream pipe agree on datagram, sequence and ack sizes, then
    /// sizes the message against the send buffer.
    /// </summary>
    private static bool FitsNativeBlocks(BoltConnection connection, int length)
    {
        UdpConnection udpConnection = connection._udp;
        if (udpConnection is null || udpConnection.WasCollected) return false;
        UdpSocket socket = udpConnection.Socket;
        UdpPipe pipe = udpConnection.StreamPipe;
        if (socket is null || socket.WasCollected || pipe is null || pipe.WasCollected) return false;

        UdpPipeConfig pipeConfig = pipe.Config;
        UdpPipeConfig localConfig = socket.StreamPipeConfig;
        var sendBuffer = socket.sendBuffer;
        if (sendBuffer is null || sendBuffer.WasCollected ||
            pipeConfig.SequenceBytes < 0 || pipeConfig.AckBytes < 0 ||
            localConfig.DatagramSize <= 0 || pipeConfig.DatagramSize != localConfig.DatagramSize ||
            pipeConfig.SequenceBytes != localConfig.SequenceBytes ||
            pipeConfig.AckBytes != localConfig.AckBytes)
        {
            return false;
        }

        // Example: SequenceBytes 2 and AckBytes 8 give a header of 2*2+8+3 = 15; this must equal
        // the pipe's own HeaderSize or the message is refused.
        long unreliableHeader = (2L * pipeConfig.SequenceBytes) + pipeConfig.AckBytes + 3L;
        long unreliablePayload = localConfig.DatagramSize - unreliableHeader;
        if (unreliableHeader != pipeConfig.HeaderSize ||
            unreliablePayload <= 0 || unreliablePayload > int.MaxValue) return false;

        // With DatagramSize 1024 the payload per datagram is 1024-15 = 1009, so a 2000-byte
        // message needs (2000+1008)/1009 = 2 datagrams.
        long finalDatagrams = (length + unreliablePayload - 1L) / unreliablePayload;
        // Continuing the example, the worst case is 15+24+min(1009,2000) = 1048 bytes, which must
        // fit within sendBuffer.Length.
        long worstCase = unreliableHeader + 24L + Math.Min(unreliablePayload, length);
        return finalDatagrams > 0 && finalDatagrams <= int.MaxValue &&
            worstCase <= sendBuffer.Length;
    }

    private static void Publish<T>(BoltStreamRequest request, Run run, ControlPeer peer,
        T message, Action<ControlPeer, T> handlers,
        ulong capabilities = RequiredCapabilities)
    {
        if (handlers is null)
            return;

        // Before each subscriber the source peer and its enrollment are checked again, because an
        // earlier subscriber may have changed them; once a check fails, no later subscriber is
        // called.
        foreach (Action<ControlPeer, T> handler in Delegate.EnumerateInvocationList(handlers))
        {
            if (!request.TryGetSourcePeer(out ControlPeer current) ||
                !ReferenceEquals(current, peer) ||
                !TryResolve(run, peer, out _, capabilities))
            {
                return;
            }
            // A subscriber's exception is reported and the loop moves on to the next subscriber.
            try { handler(peer, message); }
            catch (Exception error) { ReportFailure("subscriber", error); }
        }
    }

    private static void ReportFailure(string area, Exception error)
    {
        // The first call to flip the flag from 0 to 1 logs; later calls see 1 and return without
        // logging.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        try
        {
            Loader.RuntimeEntryPoint.LogSource?.LogWarning("Bolt migration transport " + area +
                " failed (" + error.GetType().FullName + "). Further failures will not be logged.");
        }
        catch (Exception) { }
    }
}
