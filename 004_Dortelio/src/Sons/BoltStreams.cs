/*
 * Hooks BOLT's stream dispatcher with one Harmony prefix that runs after other prefixes but before
 * the game's listeners. The prefix hands each received stream to server or client subscribers.
 * Observers run first, then rejection handlers, then internal policy observers. A rejection makes
 * the prefix return false, so the game's dispatch is skipped. Every handler gets its own
 * BoltStreamRequest, which shares one StreamScope that is checked again by native pointer identity
 * after each handler. Install status is kept in a volatile record and also published as a Modding
 * service under ServiceKey.
 */
using BoltInternal;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Reflection;
using System.Threading;
using UdpKit;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// <summary>Observes BOLT stream data before the game's listeners run; only opt-in rejection handlers may reject a stream.</summary>
public static class BoltStreams
{
    /// <summary>
    /// Key under which SetState publishes each new BoltStreamHookState through Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.boltStreams";
    /// <summary>
    /// Always replaced as a whole record through Volatile.Write, so readers never see a status
    /// paired with the wrong detail.
    /// </summary>
    private static BoltStreamHookState _state = new(BoltEventHookStatus.NotAttempted, "Stream observation and rejection have not been registered.");
    /// <summary>
    /// Set to 1 by the first install call. Later calls return at once, even if the first attempt
    /// failed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Thread that installed the patch. Dispatch on any other thread is passed through for
    /// observers and dropped when rejection handlers exist.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Set to 1 once ReportFailure has logged, so at most one failure is ever logged.
    /// </summary>
    private static int _reportedFailure;
    /// <summary>
    /// Per-thread flags. _receiving marks a dispatch already in progress on this thread. _enforcing
    /// marks one with rejection handlers, during which any nested stream is dropped.
    /// </summary>
    [ThreadStatic] private static bool _receiving; [ThreadStatic] private static bool _enforcing;

    /// <summary>
    /// Server-side observers. They cannot reject.
    /// </summary>
    public static event Action<BoltStreamRequest>? Receiving;
    /// <summary>
    /// Observers used instead of Receiving when this process is a client.
    /// </summary>
    public static event Action<BoltStreamRequest>? ClientReceiving;
    /// <summary>
    /// Runs in either role, and only after every rejection handler has accepted the stream.
    /// </summary>
    internal static event Action<BoltStreamRequest>? PolicyAccepted;
    public static event Action<BoltStreamRequest>? Rejection;
    /// <summary>
    /// Rejection handlers used instead of Rejection when this process is a client.
    /// </summary>
    public static event Action<BoltStreamRequest>? ClientRejection;
    public static BoltStreamHookState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? warning)
    {
        // The exchange returns the old value, so only the very first caller gets past this line.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        Harmony? harmony = null;
        try
        {
            if (support == null || !support.SafeForHarmonyPatches || !GameBuild.SupportsServerCore)
            {
                SetState(BoltEventHookStatus.Disabled, "Stream observation and rejection require safe Harmony support and a recognized game build.");
                return;
            }
            // Captured only when patching goes ahead. Before that it stays 0, and the Installed
            // check in BeforeReceive stops dispatch anyway.
            _ownerThread = Environment.CurrentManagedThreadId;
            // Looked up by exact parameter types. If it is missing, the throw lands in the catch
            // and the status becomes Failed.
            MethodInfo target = AccessTools.DeclaredMethod(typeof(GlobalEventListenerBase), "StreamDataReceivedInvoke", new[] { typeof(BoltConnection), typeof(UdpStreamData) })
                ?? throw new MissingMethodException("GlobalEventListenerBase.StreamDataReceivedInvoke(BoltConnection,UdpStreamData)");
            // BeforeReceive binds __0 and __1 to the first two parameters, so only a static void
            // dispatcher with this shape is accepted.
            if (!target.IsStatic || target.ReturnType != typeof(void)) throw new InvalidOperationException("The stream dispatcher signature is unsupported.");
            harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-bolt-streams");
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(BoltStreams), nameof(BeforeReceive)) { priority = Priority.Last });
            SetState(BoltEventHookStatus.Installed, "Pre-listener observation and opt-in rejection registered; live receipt and rejection remain unverified.");
        }
        catch (Exception caught)
        {
            SetState(BoltEventHookStatus.Failed, "Stream registration failed; callbacks are inactive.");
            // If unpatching throws, the state is overwritten to say the native patch may still be
            // applied.
            try { harmony?.UnpatchSelf(); } catch (Exception rollback) { SetState(BoltEventHookStatus.Failed, "Stream registration and rollback failed; callbacks are inactive, native patch state is uncertain."); Warn(warning, "Stream hook rollback failed: " + rollback); }
            Warn(warning, "Stream hook registration failed: " + caught);
        }
    }

    /// <summary>
    /// Returns true to let the game's listeners run and false to skip them.
    /// </summary>
    private static bool BeforeReceive(BoltConnection __0, UdpStreamData __1, bool __runOriginal)
    {
        // Another prefix has already skipped the original, so that choice is kept.
        if (!__runOriginal) return false;
        // A stream arriving from inside a rejection dispatch on this thread is dropped.
        if (_enforcing) return false;
        // Events are read once, so subscriptions changed during dispatch do not affect this
        // stream.
        Action<BoltStreamRequest>? observers = Receiving, rejections = Rejection;
        Action<BoltStreamRequest>? clientObservers = ClientReceiving, clientRejections = ClientRejection;
        Action<BoltStreamRequest>? policyObservers = PolicyAccepted;
        if (((observers == null && rejections == null && clientObservers == null && clientRejections == null && policyObservers == null)) || State.Status != BoltEventHookStatus.Installed) return true;
        // Both roles are counted here because the role is not known yet. This only decides whether
        // off-thread or nested calls may pass through early.
        bool exclusive = rejections != null || clientRejections != null;
        if (!exclusive && (_receiving || Environment.CurrentManagedThreadId != _ownerThread)) return true;
        bool reentered = false; StreamDecision? decision = null;
        try
        {
            if (!BoltNetwork.isRunning) return true;
            if (!BoltNetwork.isServer)
            {
                if (!BoltNetwork.isClient) return true;
                // In the client role, client lists replace the server ones. Policy observers are
                // kept for both roles.
                observers = clientObservers; rejections = clientRejections;
            }
            // Recomputed for the actual role. For example, a server with only ClientRejection
            // subscribed is not exclusive.
            exclusive = rejections != null;
            if (observers == null && rejections == null && policyObservers == null) return true;
            // Off-thread or nested dispatch is skipped for policy-covered streams and passed
            // through otherwise.
            if (_receiving || Environment.CurrentManagedThreadId != _ownerThread) return !exclusive;
            // reentered records that this frame set the flags, so only this frame clears them in
            // finally.
            _receiving = reentered = true;
            _enforcing = exclusive;
            if (__0 == null || __1 == null || __0.WasCollected || __1.WasCollected) return !exclusive;
            // One decision is shared by every request of this dispatch, and only when rejection
            // handlers exist.
            decision = exclusive ? new StreamDecision() : null;
            // The constructor throws on a missing transport, socket, payload or channel. The catch
            // then rejects and fails closed when exclusive.
            StreamScope scope = new(__0, __1, decision);
            if (!scope.MatchesCurrentContext())
            {
                decision?.Reject();
                return !exclusive;
            }
            // Observer exceptions are only logged. A context change after any observer stops the
            // dispatch.
            if (observers != null && !DispatchObservers(observers, scope))
            {
                decision?.Reject();
                return !exclusive;
            }
            if (rejections != null)
            {
                // Each handler gets a fresh request that is closed even if it throws. An exception
                // reaches the outer catch and drops the stream.
                foreach (Action<BoltStreamRequest> handler in Delegate.EnumerateInvocationList(rejections))
                {
                    BoltStreamRequest request = new(scope, canReject: true);
                    try { handler(request); }
                    finally { request.Close(); }
                    // decision is non-null here because rejections being set made exclusive true.
                    // The first rejection or context change ends the loop and skips the game's
                    // listeners.
                    if (decision!.IsRejected || !scope.MatchesCurrentContext()) { decision.Reject(); return false; }
                }
            }
            if (policyObservers != null && !DispatchObservers(policyObservers, scope))
            {
                decision?.Reject();
                return !exclusive;
            }
            return true;
        }
        catch (Exception error)
        {
            decision?.Reject();
            ReportFailure(error);
            return !exclusive;
        }
        finally
        {
            if (reentered) { _enforcing = false; _receiving = false; }
        }
    }

    /// <summary>
    /// Returns false as soon as the context stops matching after a handler; the remaining handlers
    /// do not run.
    /// </summary>
    private static bool DispatchObservers(Action<BoltStreamRequest> handlers, StreamScope scope)
    {
        foreach (Action<BoltStreamRequest> handler in Delegate.EnumerateInvocationList(handlers))
        {
            BoltStreamRequest request = new(scope, canReject: false);
            try { handler(request); }
            catch (Exception error) { ReportFailure(error); }
            finally { request.Close(); }
            if (!scope.MatchesCurrentContext()) return false;
        }
        return true;
    }

    private static void SetState(BoltEventHookStatus status, string detail)
    {
        BoltStreamHookState state = new(status, detail);
        Volatile.Write(ref _state, state);
        try { Modding.SetService(ServiceKey, state); }
        catch (Exception err) { ReportFailure(err); }
    }

    /// <summary>
    /// One-way flag. Once Reject is called, IsRejected stays true for every request sharing it.
    /// </summary>
    internal sealed class StreamDecision { private int _rejected; internal bool IsRejected => Volatile.Read(ref _rejected) != 0; internal void Reject() => Interlocked.Exchange(ref _rejected, 1); }

    /// <summary>
    /// Captures the source, transport, socket, payload and channel of one stream so later checks
    /// can see whether any of them changed. Session caches the source session for every request of
    /// the dispatch.
    /// </summary>
    internal sealed class StreamScope
    {
        internal readonly BoltConnection Source; internal readonly UdpStreamData Stream; internal readonly UdpConnection Transport;
        internal readonly UdpSocket Socket; internal readonly Il2CppStructArray<byte> Payload; internal readonly BoltStreamContext Context;
        internal readonly StreamDecision? Decision; private readonly bool _server; internal bool SessionResolved; internal ServerSession? Session;
        internal StreamScope(BoltConnection source, UdpStreamData stream, StreamDecision? decision)
        {
            // The role is recorded here, so a server-to-client switch during dispatch fails
            // MatchesCurrentContext.
            Source = source; Stream = stream; Decision = decision; _server = BoltNetwork.isServer;
            Transport = source._udp ?? throw new InvalidOperationException("Stream source has no transport.");
            if (Transport.WasCollected) throw new InvalidOperationException("Stream transport has expired.");
            Socket = Transport.Socket ?? throw new InvalidOperationException("Stream source has no socket.");
            Payload = stream.Data ?? throw new InvalidOperationException("Stream payload is unavailable.");
            UdpChannelName channel = stream.Channel ?? throw new InvalidOperationException("Stream channel is unavailable.");
            if (Socket.WasCollected || Payload.WasCollected || channel.WasCollected) throw new InvalidOperationException("Stream context has expired.");
            // A plain-value snapshot that later checks compare against.
            Context = new BoltStreamContext(source.ConnectionId, channel.Id, channel.Name, Payload.Length);
        }

        /// <summary>
        /// True only while every captured object is alive and still the same native object. For a
        /// client, the source must still be the current server connection.
        /// </summary>
        internal bool MatchesCurrentContext()
        {
            if (!BoltNetwork.isRunning || BoltNetwork.isServer != _server || Source.WasCollected || Stream.WasCollected ||
                Transport.WasCollected || Socket.WasCollected || Payload.WasCollected) return false;
            if (!_server)
            {
                BoltConnection server = BoltNetwork.server;
                if (!BoltNetwork.isClient || server == null || server.WasCollected || server.Pointer != Source.Pointer) return false;
            }
            UdpSocket? currentSocket = BoltCore._udpSocket; UdpConnection? currentTransport = Source._udp;
            // The socket must be BoltCore's current one and the transport the source's current
            // one, still connected. IDs and payload length must match the snapshot, and any cached
            // session must still be current.
            if (currentSocket == null || currentSocket.WasCollected || currentSocket.Pointer != Socket.Pointer ||
                currentTransport == null || currentTransport.WasCollected || currentTransport.Pointer != Transport.Pointer ||
                Source.ConnectionId != Context.SourceConnectionId || Transport.ConnectionId != Context.SourceConnectionId ||
                Transport.State != UdpConnectionState.Connected || Payload.Length != Context.PayloadByteCount ||
                (Session != null && !Session.IsCurrent)) return false;
            // The transport must still point back to this socket and carry the source as its user
            // token. The stream must still hold the same payload array and channel.
            UdpSocket? capturedSocket = Transport.Socket; Il2CppSystem.Object? capturedToken = Transport.UserToken;
            Il2CppStructArray<byte>? currentPayload = Stream.Data; UdpChannelName? currentChannel = Stream.Channel;
            return capturedSocket != null && !capturedSocket.WasCollected && capturedSocket.Pointer == Socket.Pointer &&
                capturedToken != null && !capturedToken.WasCollected && capturedToken.Pointer == Source.Pointer &&
                currentPayload != null && !currentPayload.WasCollected && currentPayload.Pointer == Payload.Pointer &&
                currentChannel != null && !currentChannel.WasCollected && currentChannel.Id == Context.ChannelId &&
                string.Equals(currentChannel.Name, Context.ChannelName, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Warning callback exceptions are swallowed, so a failing logger cannot break installation or
    /// rollback.
    /// </summary>
    private static void Warn(Action<string>? warning, string message) { try { warning?.Invoke(message); } catch (Exception) { } }
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        // The message logs only the exception type name, not the exception text.
        try { RuntimeEntryPoint.LogSource?.LogWarning("Stream hook callback or context failed (" + error.GetType().FullName + "). Policy-covered dispatch fails closed; observation alone does not reject. Further failures will not be logged."); }
        catch (Exception) { }
    }
}

public sealed record BoltStreamHookState(BoltEventHookStatus Status, string Detail)
{
    /// <summary>True only while this API's narrow pre-listener outcome is installed. Acceptance remains gameplay-specific.</summary>
    public bool CanReject => Status == BoltEventHookStatus.Installed;
}

/// <summary>
/// Holds only plain values, so it can be kept after the request is closed.
/// </summary>
public sealed record BoltStreamContext
{
    internal BoltStreamContext(uint sourceConnectionId, int channelId, string channelName, int payloadByteCount)
    {
        SourceConnectionId = sourceConnectionId;
        ChannelId = channelId;
        ChannelName = channelName;
        PayloadByteCount = payloadByteCount;
    }

    public uint SourceConnectionId { get; }
    public int ChannelId { get; }
    public string ChannelName { get; }
    public int PayloadByteCount { get; }
}

/// <summary>Scoped adapter for one observation/dispatch; never retains BOLT or Unity objects after callback exit.</summary>
public sealed class BoltStreamRequest
{
    /// <summary>
    /// Cleared by Close or Invalidate. After that, every accessor returns false.
    /// </summary>
    private BoltStreams.StreamScope? _scope;
    private readonly bool _canReject;
    private readonly BoltStreams.StreamDecision? _decision;
    /// <summary>
    /// Captured when the request is created on the dispatch thread. Calls from any other thread
    /// invalidate the request.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// 0 means open, 1 closed after the handler returned, and 2 invalidated by a failed check.
    /// </summary>
    private int _accessState;
    internal BoltStreamRequest(BoltStreams.StreamScope scope, bool canReject) { _scope = scope; _canReject = canReject; _decision = scope.Decision; Context = scope.Context; }
    public BoltStreamContext Context { get; }
    /// <summary>
    /// Reads the shared decision, so it turns true once any request of this dispatch has rejected.
    /// </summary>
    public bool IsRejected => _decision?.IsRejected ?? false;

    /// <summary>Opt-in outcome, honored only for rejection handlers while the stream context is still current. Observation alone does not reject.</summary>
    public bool Reject() { BoltStreams.StreamScope? scope = GetScope(); if (scope == null || !_canReject) return false; try { if (!scope.MatchesCurrentContext()) { Invalidate(); return false; } if (!ReferenceEquals(scope, GetScope())) return false; _decision!.Reject(); return true; } catch (Exception) { Invalidate(); return false; } }
    /// <summary>Copies a bounded slice only. Empty is valid at the final byte boundary.</summary>
    public bool TryCopyBytes(int byteOffset, Span<byte> destination)
    {
        BoltStreams.StreamScope? scope = GetScope();
        // Offset and length are bounded by the snapshot length. With 10 bytes, offset 10 and an
        // empty destination succeed, while offset 8 with 3 bytes fails because 3 > 10 - 8.
        if (scope == null || byteOffset < 0 || byteOffset > Context.PayloadByteCount || destination.Length > Context.PayloadByteCount - byteOffset) return false;
        // MatchesCurrentContext has just confirmed the payload length equals the snapshot, so the
        // slice stays in range.
        try { if (!scope.MatchesCurrentContext()) { Invalidate(); return false; } if (!ReferenceEquals(scope, GetScope())) return false; Span<byte> payload = scope.Payload.AsSpan(); payload.Slice(byteOffset, destination.Length).CopyTo(destination); return true; }
        catch (Exception) { Invalidate(); return false; }
    }

    /// <summary>Resolves the source's server session once per stream and revalidates the stream context afterwards.</summary>
    public bool TryGetSourceSession(out ServerSession? session)
    {
        session = null; BoltStreams.StreamScope? scope = GetScope(); if (scope == null) return false;
        // The session is resolved at most once per dispatch and cached in the scope. The context
        // is checked again after resolution. A null session returns false without invalidating.
        try { if (!scope.MatchesCurrentContext()) { Invalidate(); return false; } if (!scope.SessionResolved) { scope.Session = ServerSessions.ResolveSource(scope.Source); scope.SessionResolved = true; } if (!scope.MatchesCurrentContext()) { Invalidate(); return false; } if (!ReferenceEquals(scope, GetScope()) || scope.Session == null) return false; session = scope.Session; return true; }
        catch (Exception) { Invalidate(); return false; }
    }

    /// <summary>Resolves a pre-admission source through BOLT's source, transport and socket pointers rather than connection ID alone.</summary>
    public bool TryGetSourcePeer(out ControlPeer? peer)
    {
        peer = null; BoltStreams.StreamScope? scope = GetScope(); if (scope == null) return false;
        // The peer must match this source's connection, ID, transport and socket pointers and
        // still be current. A mismatch returns false without invalidating.
        try { if (!scope.MatchesCurrentContext()) { Invalidate(); return false; } ControlPeer? candidate = ControlTransport.FindPeer(scope.Source);
            if (candidate == null || candidate.ConnectionPointer != scope.Source.Pointer || candidate.ConnectionId != Context.SourceConnectionId || candidate.TransportPointer != scope.Transport.Pointer ||
                candidate.SocketPointer != scope.Socket.Pointer || !candidate.IsCurrent || !ReferenceEquals(scope, GetScope()) || !scope.MatchesCurrentContext()) return false;
            peer = candidate; return true; }
        catch (Exception) { Invalidate(); return false; }
    }

    /// <summary>
    /// Returns null after Close or Invalidate. A call from a foreign thread invalidates the
    /// request, which rejects the stream if the request can reject.
    /// </summary>
    private BoltStreams.StreamScope? GetScope()
    {
        if (Environment.CurrentManagedThreadId != _thread) { Invalidate(); return null; }
        return Volatile.Read(ref _accessState) == 0 ? Volatile.Read(ref _scope) : null;
    }

    /// <summary>Takes ownership of every live handle on the first invalid observation. Observers fail open and policy packets fail closed.</summary>
    private void Invalidate()
    {
        // Only the first move out of the open state acts. After Close the state is 1, so this does
        // nothing.
        if (Interlocked.CompareExchange(ref _accessState, 2, 0) != 0) return;
        // Policy-covered requests fail closed: any invalid access rejects the whole dispatch.
        if (_canReject) _decision!.Reject();
        Interlocked.Exchange(ref _scope, null);
    }
    /// <summary>
    /// Moves to closed and drops the scope. If the request was invalidated during the handler, the
    /// rejection is applied again for rejection requests.
    /// </summary>
    internal void Close() { if (Interlocked.Exchange(ref _accessState, 1) == 2 && _canReject) _decision!.Reject(); Interlocked.Exchange(ref _scope, null); }
}
