/*
 * Hooks the server's Bolt receive path with Harmony so that subscribers can inspect and reject
 * entity-state updates before Bolt applies them. BoltReceiveGuard wraps each
 * BoltConnection.PacketReceived call in a ReceiveScope kept on a per-thread stack. Once that scope
 * is marked aborted, prefixes on each channel Read skip reading, and the finalizer pops the scope
 * and disconnects the source. BoltStateAdmission prefixes EntityChannel.ReadUpdate, peeks the
 * entity id from the raw bits, and hands a request to Receiving handlers, where a rejection aborts
 * the whole packet instead of undoing state. Observed subscribers get a read-only classification
 * of each update. The guard is installed first because admission registration requires IsReady.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Bolt;
using HarmonyLib;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

internal static class BoltReceiveGuard
{
    /// <summary>
    /// _attempted makes Install run once, _ownerThread is the installing thread and scopes are only
    /// opened there, and _reported limits Report to a single log line.
    /// </summary>
    private static int _attempted, _ready, _ownerThread, _reported;
    /// <summary>
    /// Innermost scope on this thread; nested PacketReceived calls chain through Parent, so each
    /// thread has its own stack.
    /// </summary>
    [ThreadStatic] private static ReceiveScope? _current;
    /// <summary>
    /// Native IL2CPP class pointers of the patched channel types; a packet is guarded only when
    /// every channel's exact class is in this set.
    /// </summary>
    private static readonly HashSet<nint> ChannelClasses = new();
    internal static bool IsReady => Volatile.Read(ref _ready) != 0;
    /// <summary>
    /// Returns without patching, leaving IsReady false, when the snapshot is null or unsafe or the
    /// build lacks server core support. Any failure unpatches this Harmony instance so no partial
    /// set of patches stays active.
    /// </summary>
    internal static void Install(Dortelio.Loader.HarmonySupportSnapshot support, Action<string>? warning)
    {
        if (Interlocked.Exchange(ref _attempted, 1) != 0) return;
        Harmony? harmony = null;
        try
        {
            if (support is null || !support.SafeForHarmonyPatches || !Dortelio.Loader.GameBuild.SupportsServerCore) return;
            _ownerThread = Environment.CurrentManagedThreadId;
            harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-bolt-receive-guard");
            Patch<SceneLoadChannel>(harmony);
            Patch<Bolt.EventChannel>(harmony);
            Patch<EntityChannel>(harmony);
            Patch<EntityChannel.CommandChannel>(harmony);
            MethodInfo packet = AccessTools.DeclaredMethod(typeof(BoltConnection), nameof(BoltConnection.PacketReceived), new[] { typeof(UdpKit.UdpPacket) }) ?? throw new MissingMethodException("BoltConnection.PacketReceived");
            // Priority.Last lets other prefixes run first, so __runOriginal reflects their
            // decision.
            harmony.Patch(packet, prefix: new HarmonyMethod(typeof(BoltReceiveGuard), nameof(BeforePacket)) { priority = Priority.Last },
                finalizer: new HarmonyMethod(typeof(BoltReceiveGuard), nameof(FinishPacket)));
            // Published only after every patch has succeeded.
            Volatile.Write(ref _ready, 1);
        }
        catch (Exception error)
        {
            Volatile.Write(ref _ready, 0);
            try { harmony?.UnpatchSelf(); }
            catch (Exception cleanup) { Report(cleanup); }
            try { warning?.Invoke("Bolt receive admission guard failed: " + error); }
            catch (Exception) { }
        }
    }
    private static void Patch<T>(Harmony harmony) where T : BoltChannel
    {
        // Forces the type's static initialization before its NativeClassPtr is read below.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
        MethodInfo read = AccessTools.DeclaredMethod(typeof(T), "Read", new[] { typeof(Packet) }) ?? throw new MissingMethodException(typeof(T).FullName, "Read");
        // Priority 900 is above Harmony's default, so this prefix runs ahead of default-priority
        // prefixes.
        harmony.Patch(read, prefix: new HarmonyMethod(typeof(BoltReceiveGuard), nameof(BeforeChannel)) { priority = 900 });
        ChannelClasses.Add(Il2CppInterop.Runtime.Il2CppClassPointerStore<T>.NativeClassPtr);
    }
    /// <summary>
    /// Returns true in nearly every case; it opens a scope only when ready, subscribed, on the
    /// owner thread, running as server, with all channels qualified and the source still matching.
    /// Errors are reported and the packet is processed unguarded.
    /// </summary>
    private static bool BeforePacket(BoltConnection __instance, UdpKit.UdpPacket? __0, bool __runOriginal, out ReceiveScope? __state)
    {
        __state = null;
        // Keeps the skip chosen by an earlier prefix.
        if (!__runOriginal) return false;
        // The same packet already on this thread's stack means it is being redelivered during its
        // own processing, so it is not read twice.
        for (ReceiveScope? scope = _current; scope is not null; scope = scope.Parent)
            if (__0 is not null && scope.Packet.Pointer == __0.Pointer) return false;
        if (!IsReady || (!Dortelio.Sons.BoltStateAdmission.HasPolicySubscribers && !Dortelio.Sons.BoltCommands.HasAdmissionSubscribers && !Dortelio.Sons.BoltProperties.HasSubscribers)
            || Environment.CurrentManagedThreadId != _ownerThread) return true;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer || __instance is null || __0 is null) return true;
            var channels = __instance._channels;
            if (channels is null) return true;
            // One unrecognised channel class leaves the whole packet unguarded rather than partly
            // gated.
            foreach (var channel in channels)
                if (channel is null || !ChannelClasses.Contains(Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(channel.Pointer)))
                {
                    Report(new InvalidOperationException("Unqualified channel layout; state/command admission is inactive for this packet."));
                    return true;
                }
            ReceiveScope scope = new(__instance, __0, _current);
            if (!scope.MatchesSource()) return true;
            // __state hands the scope to FinishPacket, and _current pushes it onto the stack.
            __state = scope; _current = scope;
        }
        catch (Exception error) { Report(error); }
        return true;
    }
    /// <summary>
    /// Skips a channel's Read once the current packet is aborted, otherwise honouring earlier
    /// prefixes.
    /// </summary>
    private static bool BeforeChannel(Packet? __0, bool __runOriginal) => __runOriginal && !IsAborted(__0);
    /// <summary>
    /// As a finalizer this runs even when PacketReceived throws, so the stack is always popped. It
    /// disconnects only if the connection is still the same live one.
    /// </summary>
    private static void FinishPacket(ReceiveScope? __state)
    {
        if (__state is null) return;
        _current = __state.Parent;
        if (!__state.Aborted) return;
        try { if (__state.MatchesSource()) __state.Source.Disconnect(); }
        catch (Exception error) { Report(error); }
    }
    /// <summary>
    /// True only when the innermost scope is aborted and belongs to this packet's UdpPacket.
    /// </summary>
    internal static bool IsAborted(Packet? packet) => _current?.Aborted == true && packet is not null && Match(packet.UdpPacket, null)?.Aborted == true;
    internal static bool CanAbort(Packet? packet, BoltConnection? source) => packet is not null && CanAbort(packet.UdpPacket, source);
    /// <summary>
    /// Only the innermost scope is considered; a null source matches any source.
    /// </summary>
    internal static bool CanAbort(UdpKit.UdpPacket? packet, BoltConnection? source) => IsReady && Match(packet, source) is not null;
    internal static bool IsCurrent(UdpKit.UdpPacket? packet, BoltConnection? source) => Match(packet, source)?.MatchesSource() == true;
    internal static bool TryAbort(Packet? packet, BoltConnection? source) => packet is not null && TryAbort(packet.UdpPacket, source);
    /// <summary>
    /// Marks the scope and every enclosing scope from the same connection, so outer reads for that
    /// connection stop too. Returns false when no matching scope exists, meaning the rejection
    /// could not be enforced.
    /// </summary>
    internal static bool TryAbort(UdpKit.UdpPacket? packet, BoltConnection? source)
    {
        ReceiveScope? scope = Match(packet, source);
        if (!IsReady || scope is null) return false;
        scope.Aborted = true;
        for (ReceiveScope? parent = scope.Parent; parent is not null; parent = parent.Parent)
            if (parent.Source.Pointer == scope.Source.Pointer) parent.Aborted = true;
        return true;
    }
    /// <summary>
    /// Identity is compared by native Pointer for both packet and connection.
    /// </summary>
    private static ReceiveScope? Match(UdpKit.UdpPacket? packet, BoltConnection? source)
    {
        var current = _current;
        if (current is null || packet is null || current.Packet.Pointer != packet.Pointer || (source is not null && source.Pointer != current.Source.Pointer)) return null;
        return current;
    }
    private static void Report(Exception error)
    {
        if (Interlocked.Exchange(ref _reported, 1) != 0) return;
        try { Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Bolt receive admission could not complete (" + error.GetType().FullName + "). Further guard failures will not be logged."); }
        catch (Exception) { }
    }

    /// <summary>
    /// Records the connection id and the transport and socket pointers at entry, so later checks
    /// can tell whether the connection was replaced or torn down.
    /// </summary>
    private sealed class ReceiveScope
    {
        internal readonly ReceiveScope? Parent;
        internal readonly BoltConnection Source;
        internal readonly UdpKit.UdpPacket Packet;
        private readonly nint _transport, _socket;
        private readonly uint _id;
        internal bool Aborted;
        internal ReceiveScope(BoltConnection source, UdpKit.UdpPacket packet, ReceiveScope? parent)
        {
            Source = source; Packet = packet; Parent = parent; _id = source.ConnectionId;
            UdpConnection transport = source._udp ?? throw new InvalidOperationException("Missing receive transport.");
            UdpSocket? socket = transport.Socket;
            _transport = transport.Pointer;
            // A missing socket is stored as zero, which MatchesSource never accepts.
            _socket = socket?.Pointer ?? nint.Zero;
        }
        internal bool MatchesSource()
        {
            // Every recorded fact must still hold: server running, same uncollected connection and
            // id, same Connected transport whose UserToken points back at it, and a socket equal
            // to both the recorded one and BoltCore's current one.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer || Source.WasCollected || Source.ConnectionId != _id) return false;
            UdpConnection? transport = Source._udp; UdpSocket? socket = BoltCore._udpSocket;
            return transport is not null && !transport.WasCollected && transport.Pointer == _transport && transport.ConnectionId == _id
                && transport.State == UdpConnectionState.Connected && transport.UserToken?.Pointer == Source.Pointer
                && _socket != nint.Zero && transport.Socket?.Pointer == _socket && socket is not null && !socket.WasCollected && socket.Pointer == _socket;
        }
    }
}

public static class BoltStateAdmission
{
    /// <summary>
    /// Key under which SetState publishes the latest status through Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.boltStateAdmission";
    private static BoltStateAdmissionStatus _state = new(BoltEventHookStatus.NotAttempted, "Replication admission has not been registered.");
    private static int _attempted, _reported;
    private static int _ownerThread;
    /// <summary>
    /// _deciding blocks nested admission and suppresses observation during a decision; _observing
    /// blocks nested observation.
    /// </summary>
    [ThreadStatic] private static bool _deciding;
    private static int _reportedObservation;
    [ThreadStatic] private static bool _observing;
    public static event Action<BoltStateAdmissionObservation>? Observed;

    public static event Action<BoltStateAdmissionRequest>? Receiving;
    /// <summary>
    /// Read by the guard to decide whether opening a scope is worthwhile.
    /// </summary>
    internal static bool HasPolicySubscribers => Receiving is not null && State.Status == BoltEventHookStatus.Installed;
    public static BoltStateAdmissionStatus State => Volatile.Read(ref _state);
    /// <summary>
    /// Publishes Disabled if the guard is not ready, Installed after patching, or Failed with an
    /// unpatch on error.
    /// </summary>
    internal static void InstallHarmonyPatches(Dortelio.Loader.HarmonySupportSnapshot support, Action<string>? warning)
    {
        if (Interlocked.Exchange(ref _attempted, 1) != 0) return;
        Harmony? harmony = null;
        try
        {
            _ownerThread = Environment.CurrentManagedThreadId;
            BoltReceiveGuard.Install(support, warning);
            if (!BoltReceiveGuard.IsReady) { SetState(BoltEventHookStatus.Disabled, "Replication admission requires the matched receive guard."); return; }
            MethodInfo original = AccessTools.DeclaredMethod(typeof(EntityChannel), nameof(EntityChannel.ReadUpdate), new[] { typeof(Packet) }) ?? throw new MissingMethodException("EntityChannel.ReadUpdate(Packet)");
            harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-bolt-state-admission");
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(BoltStateAdmission), nameof(BeforeUpdate)) { priority = 900 });
            SetState(BoltEventHookStatus.Installed, "Pre-header admission registered on guarded receive packets; rejection requires disconnect, not delta rollback. Runtime qualification pending.");
        }
        catch (Exception error)
        {
            SetState(BoltEventHookStatus.Failed, "Replication admission registration failed; policy is inactive.");
            try { harmony?.UnpatchSelf(); }
            catch (Exception cleanup) { Report(cleanup); }
            try { warning?.Invoke("Replication admission failed: " + error); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// An aborted packet is skipped with __result false. Without a policy, or when the packet
    /// cannot be aborted, updates are only observed and always pass, because rejection depends on
    /// disconnecting. __result is set false first so a rejected skip reports failure, and only
    /// accepted updates are observed.
    /// </summary>
    private static bool BeforeUpdate(EntityChannel __instance, Packet? __0, bool __runOriginal, ref bool __result)
    {
        if (!__runOriginal) return false;
        if (BoltReceiveGuard.IsAborted(__0)) { __result = false; return false; }
        var policy = Receiving; var observations = Observed;
        if ((policy is null && observations is null) || State.Status != BoltEventHookStatus.Installed) return true;
        var source = __instance._cn;
        bool guarded = BoltReceiveGuard.CanAbort(__0, source);
        if (policy is null || !guarded) { if (observations is not null) Observe(__instance, __0!, source, guarded, observations); return true; }
        __result = false;
        bool accepted = Admit(__instance, __0!, source!, policy);
        if (accepted && observations is not null) Observe(__instance, __0!, source, guarded, observations);
        return accepted;
    }
    /// <summary>
    /// The return value decides whether ReadUpdate runs. Abort yields false when TryAbort recorded
    /// the abort, but true when it could not, and then the update is read normally.
    /// </summary>
    private static bool Admit(EntityChannel channel, Packet update, BoltConnection source, Action<BoltStateAdmissionRequest> handlers)
    {
        bool Abort() => !BoltReceiveGuard.TryAbort(update, source);
        // A reentrant admission while handlers run is rejected outright.
        if (_deciding) return Abort();
        BoltStateAdmissionRequest? request = null;
        _deciding = true;
        try
        {
            var packet = update.UdpPacket;
            // An unreadable header is aborted; an update without the entity flag passes without
            // consulting handlers.
            if (!PeekId(packet, out var hasUpdate, out var connection, out var entity)) return Abort();
            if (!hasUpdate) return true;
            var networkId = new NetworkId(connection, entity);
            BoltEntitySnapshot? snapshot = null;
            EntityProxy? proxy = null;
            var items = channel._incommingDict;
            // Proxy and snapshot stay null for ids the channel does not know.
            if (items is not null && items.TryGetValue(networkId, out proxy))
                if (proxy?.Entity is { } native) snapshot = Snapshot(native);
            request = new(source, packet, channel, networkId, proxy, snapshot);
            // Handlers run one at a time, so the first rejection stops the rest; a throwing
            // handler aborts through the catch below.
            foreach (var consumer in Delegate.EnumerateInvocationList(handlers))
            {
                consumer(request);
                if (request.IsRejected) return Abort();
            }
            // After every handler accepts, a request that no longer matches its context is still
            // aborted.
            return request.MatchesContext() || Abort();
        }
        catch (Exception error) { Report(error); return Abort(); }
        finally { request?.Close(); _deciding = false; }
    }
    private static BoltEntitySnapshot Snapshot(Entity native) => new(
        native.NetworkId.PackedValue, native.PrefabId.Value, native.IsOwner, native.HasControl,
        native.IsAttached, native.Controller?.ConnectionId, native.Source?.ConnectionId);
    /// <summary>
    /// Works on a local copy of Position, so the packet is not advanced. The layout is one flag bit
    /// followed by two variable-length ids. Bounds are in bits, and the long cast keeps Length * 8
    /// from overflowing.
    /// </summary>
    private static bool PeekId(UdpKit.UdpPacket packet, out bool hasUpdate, out uint connection, out uint entity)
    {
        hasUpdate = false; entity = connection = 0;
        int bit = packet.Position, end = packet.Size;
        var data = packet.Data;
        if (data is null || bit < 0 || end < bit || end > (long)data.Length * 8) return false;
        var bytes = data.AsSpan();
        if (!ReadBits(bytes, ref bit, end, 1, out uint any)) return false;
        if (any == 0) return true;
        hasUpdate = true;
        return ReadVarUInt(bytes, ref bit, end, out connection) && ReadVarUInt(bytes, ref bit, end, out entity);
    }
    /// <summary>
    /// Seven value bits per byte, low group first, with the high bit meaning another byte follows,
    /// for at most five bytes. The fifth may carry only four bits so the value fits in 32. Example:
    /// 0xAC then 0x02 gives 0x2C | (0x02 &lt;&lt; 7) = 300.
    /// </summary>
    private static bool ReadVarUInt(ReadOnlySpan<byte> bytes, ref int bit, int end, out uint value)
    {
        value = 0;
        for (int shift = 0; shift <= 28; shift += 7)
        {
            if (!ReadBits(bytes, ref bit, end, 8, out uint part) || (shift == 28 && part > 15)) return false;
            value |= (part & 0x7fU) << shift;
            if ((part & 0x80) == 0) return true;
        }
        return false;
    }
    /// <summary>
    /// Bits are taken least significant first within each byte, and the first bit read becomes bit
    /// 0 of value. Example: count 8 at bit 4 takes the upper half of byte 0, then the lower half of
    /// byte 1.
    /// </summary>
    private static bool ReadBits(ReadOnlySpan<byte> bytes, ref int bit, int end, int count, out uint value)
    {
        value = 0;
        if (count > end - bit) return false;
        for (int i = 0; i < count; ++i, ++bit) value |= (uint)((bytes[bit >> 3] >> (bit & 7) & 1) << i);
        return true;
    }
    /// <summary>
    /// The field is updated even if publishing the service fails.
    /// </summary>
    private static void SetState(BoltEventHookStatus status, string detail)
    {
        BoltStateAdmissionStatus state = new(status, detail);
        Volatile.Write(ref _state, state);
        try { Dortelio.Loader.Modding.SetService(ServiceKey, state); }
        catch (Exception error) { Report(error); }
    }
    private static void Report(Exception error)
    {
        if (Interlocked.Exchange(ref _reported, 1) != 0) return;
        try { Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Replication admission failed (" + error.GetType().FullName + "). Further failures will not be logged."); }
        catch (Exception) { }
    }

    /// <summary>
    /// Skipped when nested, during Admit, or off the installing thread. The claim moves from
    /// Unparsed to NoUpdate, then to KnownIncoming or UnknownIncoming, and to
    /// ClaimsLocallyOwnedEntity when the id names an attached entity this server owns.
    /// </summary>
    private static void Observe(EntityChannel channel, Packet update, BoltConnection source, bool guarded, Action<BoltStateAdmissionObservation> observers)
    {
        if (_observing || _deciding || Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThread)) return;
        BoltStateAdmissionObservation? observation = null;
        _observing = true;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer || source is null || source.WasCollected || update is null) return;
            BoltStateClaimStatus claim = BoltStateClaimStatus.Unparsed;
            ulong? rawNetworkId = null;
            BoltEntitySnapshot? incoming = null;
            BoltEntitySnapshot? local = null;
            var packet = update.UdpPacket;
            if (packet is not null && !packet.WasCollected && PeekId(packet, out var hasUpdate, out var connection, out var entity))
            {
                claim = BoltStateClaimStatus.NoUpdate;
                if (hasUpdate)
                {
                    var networkId = new NetworkId(connection, entity);
                    rawNetworkId = networkId.PackedValue;
                    EntityProxy? proxy = null;
                    var items = channel._incommingDict;
                    if (items is not null && items.TryGetValue(networkId, out proxy) && proxy?.Entity is { } incomingEntity)
                    { incoming = Snapshot(incomingEntity); claim = BoltStateClaimStatus.KnownIncoming; }
                    else
                    {
                        claim = BoltStateClaimStatus.UnknownIncoming;
                        var owner = BoltNetwork.FindEntity(networkId);
                        // The !owner test uses Unity's object truth operator, which is false for
                        // destroyed objects.
                        var localEntity = owner is null || owner.WasCollected || !owner ? null : owner._entity;
                        if (localEntity is not null && !localEntity.WasCollected && localEntity.IsAttached && localEntity.IsOwner
                            && localEntity.NetworkId.PackedValue == networkId.PackedValue) { local = Snapshot(localEntity); claim = BoltStateClaimStatus.ClaimsLocallyOwnedEntity; }
                    }
                }
            }
            observation = new(source, claim, rawNetworkId, incoming, local, guarded);
            // Each observer is isolated, so one that throws does not stop the others.
            foreach (var observer in Delegate.EnumerateInvocationList(observers))
            {
                try { observer(observation); }
                catch (Exception error) { ReportObservation(error); }
            }
        }
        catch (Exception error) { ReportObservation(error); }
        finally { observation?.Close(); _observing = false; }
    }
    /// <summary>
    /// Has its own once-only flag, separate from Report.
    /// </summary>
    private static void ReportObservation(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedObservation, 1) != 0) return;
        try { Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Replication observation failed (" + error.GetType().FullName + "). Further observation failures will not be logged."); }
        catch (Exception) { }
    }
}
