/*
 * Lets registered handlers inspect and reject incoming Bolt datagrams on the server before
 * BoltConnection.PacketReceived processes them. InstallHarmonyPatches patches that method once
 * with a prefix and a finalizer. The prefix builds a BoltPacketRequest and runs each Receiving
 * handler in turn; it skips the original when a handler rejects, a context check fails, or an
 * error occurs after tracking starts. The finalizer disposes packets that were not admitted and
 * removes them from a per-thread set of packets in flight, which is how re-entrant receipt of the
 * same packet is recognized. A request records pointers when it is created and refuses to act once
 * closed, when used off its creating thread, or when the packet or connection no longer match.
 */
using HarmonyLib;
using Dortelio.Loader;
using RedLoader;
using UdpKit;

namespace Dortelio.Sons;

/// <summary>Whole-datagram admission before serialized datagram or Bolt event work.</summary>
public sealed record BoltPacketHookState(BoltEventHookStatus Status, string Detail);

/// <summary>Read-only packet facts and an explicit rejection request.</summary>
public sealed class BoltPacketRequest
{
    private BoltConnection? _source;
    private UdpPacket? _packet;
    private readonly int _thread;
    /// <summary>
    /// These pointers, captured at construction, let later checks detect wrappers that now point to
    /// different native objects.
    /// </summary>
    private readonly nint _transport, _socket, _data;
    /// <summary>
    /// The source session is resolved at most once per request and then cached.
    /// </summary>
    private bool _sessionResolved;
    private ServerSession? _session;

    internal BoltPacketRequest(BoltConnection source, UdpPacket packet)
    {
        _thread = Environment.CurrentManagedThreadId;
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _packet = packet;
        var transport = source._udp ?? throw new InvalidOperationException("Packet source has no transport.");
        _transport = transport.Pointer;
        _socket = transport.Socket?.Pointer ?? IntPtr.Zero;
        _data = packet.Data?.Pointer ?? IntPtr.Zero;
        SourceConnectionId = source.ConnectionId;
        SizeBits = packet.Size;
        InitialBitPosition = packet.Position;
    }

    public uint SourceConnectionId { get; }
    public int SizeBits { get; }
    public int InitialBitPosition { get; }
    /// <summary>
    /// For example, 21 bits give 2 readable bytes, and a negative size gives 0.
    /// </summary>
    public int ReadableByteCount => Math.Max(0, SizeBits / 8);
    public bool IsRejected { get; private set; }

    /// <summary>
    /// Returns false after Close or on another thread, leaving IsRejected unchanged.
    /// </summary>
    public bool Reject()
    {
        if (!IsOpen) return false;
        IsRejected = true;
        return true;
    }

    public bool TryGetSourceSession(out ServerSession? session)
    {
        session = null;
        try
        {
            if (!MatchesCurrentContext()) return false;
            if (!_sessionResolved)
            {
                _session = ServerSessions.ResolveSource(_source!);
                _sessionResolved = true;
            }
            session = _session;
            // The cached session is still handed out when it is no longer current, but the result
            // is then false.
            return session is not null && session.IsCurrent;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool TryCopyBytes(int byteOffset, Span<byte> destination)
    {
        try
        {
            // Bounds example: with 10 readable bytes and offset 8, a 3-byte destination fails
            // because only 2 remain, while offset 10 with an empty destination succeeds.
            if (!IsOpen || byteOffset < 0 || byteOffset > ReadableByteCount ||
                destination.Length > ReadableByteCount - byteOffset || !MatchesPacket())
            {
                return false;
            }
            var source = _packet!.Data!.AsSpan();
            source.Slice(byteOffset, destination.Length).CopyTo(destination);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Close nulls both references, so every member that checks IsOpen fails once the prefix has
    /// finished.
    /// </summary>
    private bool IsOpen => _packet is not null && _source is not null && Environment.CurrentManagedThreadId == _thread;

    private bool MatchesPacket()
    {
        // The packet must still be unread at its starting position, unpooled, and the same size,
        // with the same backing array large enough to hold SizeBits.
        if (_packet!.WasCollected || _packet.IsPooled || _packet.Size != SizeBits ||
            _packet.Position != InitialBitPosition || SizeBits < 0 || InitialBitPosition < 0 ||
            InitialBitPosition > SizeBits) return false;
        var data = _packet.Data;
        return data is not null && data.Pointer == _data && SizeBits <= data.Length * 8L;
    }

    internal bool MatchesCurrentContext()
    {
        // Also requires a running server, an unchanged connection id, a connected transport whose
        // user token points back to this connection, the same socket as BoltCore, and any resolved
        // session still current and still the one resolved for this source.
        if (!IsOpen || !BoltNetwork.isRunning || !BoltNetwork.isServer || _source!.WasCollected ||
            _source.ConnectionId != SourceConnectionId || !MatchesPacket()) return false;
        var connection = _source._udp;
        var socket = BoltCore._udpSocket;
        return connection is not null && !connection.WasCollected && connection.Pointer == _transport &&
               connection.ConnectionId == SourceConnectionId && connection.State == UdpConnectionState.Connected &&
               connection.UserToken?.Pointer == _source.Pointer && _socket != IntPtr.Zero && socket is not null &&
               !socket.WasCollected && socket.Pointer == _socket && connection.Socket?.Pointer == _socket &&
               (_session is null || (_session.IsCurrent && ReferenceEquals(_session, ServerSessions.ResolveSource(_source))));
    }

    internal void Close()
    {
        _source = null;
        _packet = null;
    }
}

public static class BoltPackets
{
    public const string ServiceKey = "solmerel.sons.boltPackets";
    /// <summary>
    /// _installationAttempted makes installation one-shot, _ownerThread is the only thread the
    /// prefix accepts, and _reportedFailure limits logging to a single warning.
    /// </summary>
    private static int _installationAttempted, _ownerThread, _reportedFailure;
    private static BoltPacketHookState _state = new(BoltEventHookStatus.NotAttempted, "Game-packet admission has not been registered.");
    [ThreadStatic]
    private static HashSet<nint>? _active;
    /// <summary>
    /// Set while handlers run on this thread; a packet arriving during that time is skipped and
    /// later disposed.
    /// </summary>
    [ThreadStatic]
    private static bool _callingPolicy;
    public static event Action<BoltPacketRequest>? Receiving;

    public static BoltPacketHookState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot? support, Action<string>? warning)
    {
        // Only the first call proceeds, even if that attempt failed.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        Harmony? probe = null;
        try
        {
            if (support is null || !support.SafeForHarmonyPatches || !GameBuild.SupportsServerCore)
            {
                SetState(BoltEventHookStatus.Disabled, "Game-packet admission requires safe Harmony support and a recognized game build.");
                return;
            }
            _ownerThread = Environment.CurrentManagedThreadId;
            var method = AccessTools.DeclaredMethod(typeof(BoltConnection), nameof(BoltConnection.PacketReceived), [typeof(UdpPacket)]) ??
                throw new MissingMethodException("BoltConnection.PacketReceived(UdpPacket)");
            probe = new Harmony("com.solmerel.sotf.endnightloader.sons-bolt-packets");
            // The finalizer runs after the original whether it ran, was skipped, or threw, so
            // scope cleanup always happens.
            probe.Patch(method,
                prefix: new HarmonyMethod(typeof(BoltPackets), nameof(BeforeReceive)) { priority = Priority.Normal, before = ["sonssdk_harmony"], after = ["com.solmerel.sotf.endnightloader.sons-enrollment-gate", "com.solmerel.sotf.endnightloader.sons-datagrams"] },
                finalizer: new HarmonyMethod(typeof(BoltPackets), nameof(FinishReceive)));
            SetState(BoltEventHookStatus.Installed, "Whole game-packet admission registered; transport parsing and live multiplayer behavior are not qualified by registration.");
        }
        catch (Exception error)
        {
            SetState(BoltEventHookStatus.Failed, "Game-packet admission registration failed; callbacks are inactive.");
            try
            {
                // Removes whatever this Harmony id managed to patch before the failure.
                probe?.UnpatchSelf();
            }
            catch (Exception rollback)
            {
                Warn(warning, "Game-packet rollback failed: " + rollback);
            }
            Warn(warning, "Game-packet admission registration failed: " + error);
        }
    }

    private sealed class PacketScope
    {
        internal readonly UdpPacket Packet;
        internal readonly nint Pointer;
        internal readonly HashSet<nint> Active;
        internal bool Rejected;

        public PacketScope(UdpPacket packet, HashSet<nint> active)
        {
            // Rejected starts true, so the packet is disposed unless admission explicitly clears
            // the flag.
            Packet = packet; Pointer = packet.Pointer; Active = active; Rejected = true;
        }
    }

    private static bool BeforeReceive(BoltConnection __instance, UdpPacket __0, bool __runOriginal, out PacketScope? __state)
    {
        __state = null;
        // When an earlier prefix already skipped the original, this one also skips and creates no
        // state.
        if (!__runOriginal) return false;
        // A packet already in flight on this thread is skipped without new state; the outer call's
        // finalizer disposes it and removes it from the set.
        if (__0 is not null && (_active?.Contains(__0.Pointer) ?? false)) return false;
        var handlers = Receiving;
        // With no handlers or no installed hook, packets pass through untracked.
        if (handlers is null || State.Status != BoltEventHookStatus.Installed) return true;
        BoltPacketRequest? request = null;
        var callingPolicy = false;
        try
        {
            // Off the server, or with a null packet, the original runs without tracking.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer || __0 is null)
            {
                return true;
            }
            var active = _active ??= [];
            __state = new(__0, active);
            active.Add(__state.Pointer);
            if (_callingPolicy) return false;
            if (Environment.CurrentManagedThreadId != _ownerThread) throw new InvalidOperationException("Game-packet admission requires the game thread.");
            request = new(__instance, __0);
            if (!request.MatchesCurrentContext()) return false;
            _callingPolicy = callingPolicy = true;
            // Handlers run in subscription order, and the first rejection stops the rest.
            foreach (var handler in Delegate.EnumerateInvocationList(handlers))
            {
                handler(request);
                if (request.IsRejected) return false;
            }
            // Rechecked because a handler may have changed the packet, connection or session.
            if (!request.MatchesCurrentContext()) return false;
            __state.Rejected = false;
            return true;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            // Errors before tracking let the packet through; errors after it skip the original,
            // and the finalizer disposes the packet.
            return __state is null;
        }
        finally
        {
            // Closing makes any request a handler kept unusable once the prefix returns.
            request?.Close();
            if (callingPolicy) _callingPolicy = false;
        }
    }

    private static void FinishReceive(PacketScope? __state)
    {
        if (__state is null) return;
        try
        {
            // Only packets not yet collected or returned to the pool are disposed.
            if (__state.Rejected && !__state.Packet.WasCollected && !__state.Packet.IsPooled)
            {
                __state.Packet.Dispose();
            }
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
        finally
        {
            // Removal always happens, so a failed disposal never leaves the pointer blocking later
            // packets.
            __state.Active.Remove(__state.Pointer);
        }
    }

    private static void SetState(BoltEventHookStatus status, string detail)
    {
        var next = new BoltPacketHookState(status, detail);
        Volatile.Write(ref _state, next);
        // Publishes each state change as a service under ServiceKey.
        try { Modding.SetService(ServiceKey, next); }
        catch (Exception error) { ReportFailure(error); }
    }

    private static void Warn(Action<string>? warning, string message)
    {
        try { warning?.Invoke(message); }
        catch (Exception) { }
    }

    private static void ReportFailure(Exception error)
    {
        // Only the first failure of the whole process is logged.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        try { RuntimeEntryPoint.LogSource?.LogWarning("Game-packet admission failed (" + error.GetType().FullName + "). Further failures will not be logged."); }
        catch (Exception) { }
    }
}
