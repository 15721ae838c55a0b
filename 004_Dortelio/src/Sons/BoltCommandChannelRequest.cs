using Bolt;
using System.Reflection;
using UdpKit;
using Pkt = Bolt.Packet;

namespace Dortelio.Sons;
using CommandChannel = Bolt.EntityChannel.CommandChannel;

/// <summary>
/// Exposes a live command-channel request only on the thread and within the receive
/// context where Bolt supplied it. The references to Bolt objects are dropped on Close.
/// </summary>
public sealed class BoltCommandChannelRequest
{
    private CommandChannel? _channel;
    private Pkt? _packet;
    private BoltConnection? _source;
    private UdpPacket? _transportPacket;
    private readonly int _thread;
    private readonly int _position;
    private readonly int _size;
    private readonly IntPtr _data;
    private bool _sessionResolved;
    private ServerSession? _session;

    internal BoltCommandChannelRequest(CommandChannel channel, Pkt packet, BoltConnection source)
    {
        // IsOpen compares against this thread, so calls from any other thread see a closed
        // request.
        _thread = Environment.CurrentManagedThreadId;
        _channel = channel;
        _packet = packet;
        _source = source;
        _transportPacket = packet.UdpPacket ?? throw new InvalidOperationException(
            "Missing command-channel packet.");
        // The bytes are already at Bolt's current read position. These values let later
        // checks refuse to abort a buffer that is not provably the same transport packet.
        _position = _transportPacket.Position;
        _size = _transportPacket.Size;
        // A null data buffer records IntPtr.Zero, and MatchesCurrentContext then never succeeds.
        _data = _transportPacket.Data?.Pointer ?? IntPtr.Zero;
        SourceConnectionId = source.ConnectionId;
    }

    /// <summary>The source connection identity captured when the request was created.</summary>
    public uint SourceConnectionId { get; }
    public bool IsRejected { get; private set; }

    /// <summary>
    /// Rejects the request by aborting the current receive and disconnecting the
    /// source connection, provided the receive context is still the same one.
    /// </summary>
    public bool RejectAndDisconnect()
    {
        if (!IsOpen)
            return false;
        // A repeated reject returns true without aborting a second time.
        if (IsRejected)
            return true;
        if (!MatchesCurrentContext())
            return false;

        // IsRejected reflects whether the abort actually succeeded.
        IsRejected = TryAbortReceive();
        return IsRejected;
    }

    public bool TryGetSourceSession(out ServerSession? session)
    {
        session = null;
        try
        {
            if (!MatchesCurrentContext())
                return false;
            // The lookup runs at most once; even a null result is cached and never retried.
            if (!_sessionResolved)
            {
                _session = ServerSessions.ResolveSource(_source!);
                _sessionResolved = true;
            }
            session = _session;
            return session is not null && session.IsCurrent;
        }
        catch (Exception)
        {
            // Keep the receive path isolated from an unexpected current-connection race.
            return false;
        }
    }

    /// <summary>
    /// Becomes false after Close or when called off the creating thread.
    /// </summary>
    private bool IsOpen => _channel is not null &&
        _packet is not null && _source is not null &&
        _transportPacket is not null &&
        Environment.CurrentManagedThreadId == _thread;

    /// <summary>
    /// Confirms that Bolt still presents exactly the same current receive
    /// context. This is deliberately conservative: any mismatch means the
    /// packet is no longer current and no abort or disconnect should be done.
    /// </summary>
    internal bool MatchesCurrentContext()
    {
        if (!IsOpen || IsRejected || !BoltNetwork.isRunning || !BoltNetwork.isServer ||
            _channel!.WasCollected || _source!.WasCollected || _packet!.WasCollected ||
            _packet.Pooled || _transportPacket!.WasCollected || _transportPacket.IsPooled)
            return false;

        var transport = _packet.UdpPacket;
        if (transport?.Pointer != _transportPacket.Pointer ||
            _transportPacket.Position != _position || _transportPacket.Size != _size ||
            _transportPacket.Data?.Pointer != _data || _data == IntPtr.Zero)
            return false;
        // The channel must still belong to the captured connection, and the guard must still treat
        // this packet as the current abortable receive.
        if (_channel._cn?.Pointer != _source.Pointer ||
            _source.ConnectionId != SourceConnectionId ||
            !BoltCommands.CanRejectAndDisconnect ||
            BoltReceiveGuard.IsAborted(_packet) ||
            !BoltReceiveGuard.CanAbort(_transportPacket, _source) ||
            !BoltReceiveGuard.IsCurrent(_transportPacket, _source))
            return false;
        // A session cached by TryGetSourceSession must still be current and still be the one
        // resolved for the source; with none cached, this check is skipped.
        return _session is null || (_session.IsCurrent &&
            ReferenceEquals(_session, ServerSessions.ResolveSource(_source)));
    }

    /// <summary>
    /// Checks only IsOpen, not the receive context, so callers must confirm MatchesCurrentContext
    /// first.
    /// </summary>
    internal bool TryAbortReceive() => IsOpen &&
        BoltReceiveGuard.TryAbort(_transportPacket!, _source!);

    /// <summary>
    /// After this, IsOpen is false and every public call returns false; IsRejected keeps its value.
    /// </summary>
    internal void Close()
    {
        _channel = null;
        _packet = null;
        _source = null;
        _transportPacket = null;
        _session = null;
    }
}
