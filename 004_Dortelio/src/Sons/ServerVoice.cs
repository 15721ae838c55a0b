/*
 * Gates the game's native voice chat on a server with Harmony prefixes, asking subscribers to the
 * Routing event whether each voice packet may reach each listener. An incoming packet is checked
 * in StreamDataReceived and tracked through ReceiveVoiceData in a thread-static IncomingVoice
 * context. ForwardVoiceData is replaced by a loop that calls SendVoiceData once per captured
 * recipient under an OutgoingVoice context. Host playback is checked in DataReceived. Each send or
 * playback prefix lets the native call run only when its arguments match the current context and
 * Authorize finds no rejection.
 */
using HarmonyLib;
using Bolt;
using Endnight.Utilities;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Multiplayer;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>Atomically published voice hook status.</summary>
public sealed class ServerVoiceState
{
    internal ServerVoiceState(VoiceHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public VoiceHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>Native voice route trust boundary.</summary>
public static class ServerVoice
{
    public const int MaximumPayloadBytes = 1180;
    public const int MaximumCandidates = 256;
    /// <summary>
    /// Swapped whole by PublishState and read through Volatile, so a reader always sees a Status
    /// and Detail pair that were published together.
    /// </summary>
    private static ServerVoiceState _state = new(VoiceHookStatus.NotAttempted, "Server voice routing has not been installed.");
    /// <summary>
    /// Set to 1 by the first install call; every later call returns at once, even after a failed
    /// install.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Managed thread id recorded at install; while the policy is active, every hook denies calls
    /// made from any other thread.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Latches after the first reported failure so ReportFailure logs only once.
    /// </summary>
    private static int _reportedFailure;
    /// <summary>
    /// Innermost incoming packet on this thread; each IncomingVoice links to the one it replaced
    /// through Parent, forming a stack that FinishStream pops.
    /// </summary>
    [ThreadStatic] private static IncomingVoice? _incoming;
    /// <summary>
    /// Recipient-loop context of the forward in progress, saved and restored around each forward.
    /// </summary>
    [ThreadStatic] private static OutgoingVoice? _outgoing;
    /// <summary>
    /// True while Authorize runs handlers; every hook denies native voice calls made from inside a
    /// handler.
    /// </summary>
    [ThreadStatic] private static bool _publishing;
    /// <summary>
    /// True while BeforeForward runs its own send loop, so a nested forward is denied.
    /// </summary>
    [ThreadStatic] private static bool _forwarding;

    /// <summary>Synchronous handlers for packets that pass native preflight.</summary>
    public static event Action<VoiceDeliveryRequest>? Routing;

    public static ServerVoiceState State => Volatile.Read(ref _state);
    /// <summary>
    /// With no handler and no in-flight context, each hook returns true and the native method runs
    /// untouched; enforcement also needs the Installed status.
    /// </summary>
    private static bool PolicyActive
        => State.Status == VoiceHookStatus.Installed && (Routing is not null || _incoming is not null || _outgoing is not null);

    internal static void InstallHarmonyPatches(Dortelio.Loader.HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support is null || !support.SafeForHarmonyPatches)
        {
            PublishState(VoiceHookStatus.Disabled, support?.Detail ?? "Harmony support is unavailable.");
            return;
        }

        // Recorded before patching, so the owner thread is known before any hook can fire.
        _ownerThread = Environment.CurrentManagedThreadId;
        PublishState(VoiceHookStatus.Installing, "Registering native voice routing boundaries.");
        try
        {
            Harmony harmony = new("com.solmerel.sotf.endnightloader.sons-server-voice");
            // Resolves the exact overload by parameter types and throws if it is absent, so a
            // changed signature fails the whole install rather than patching another method.
            // Priority.Last makes these prefixes run after other prefixes, so they see
            // __runOriginal as those prefixes left it.
            static void Patch(Type type, string name, Type[] arguments, string prefix, string? finalizer, Harmony harmony)
            {
                MethodInfo original = AccessTools.Method(type, name, arguments, null)
                                    ?? throw new MissingMethodException(type.FullName, name);
                harmony.Patch(
                    original,
                    prefix: new HarmonyMethod(typeof(ServerVoice), prefix) { priority = Priority.Last },
                    finalizer: finalizer is null ? null : new HarmonyMethod(typeof(ServerVoice), finalizer) { priority = Priority.Last });
            }

            Patch(typeof(VoiceChatBoltListener), nameof(VoiceChatBoltListener.SendVoiceData),
                [typeof(Il2CppStructArray<byte>), typeof(int), typeof(BoltConnection), typeof(ulong), typeof(bool)], nameof(BeforeSend), null, harmony);
            Patch(typeof(CoopSteamVoicePlayer), nameof(CoopSteamVoicePlayer.DataReceived),
                [typeof(Il2CppStructArray<byte>), typeof(int), typeof(ulong), typeof(bool), typeof(Transform), typeof(IPlayerState), typeof(bool), typeof(float).MakeByRefType()], nameof(BeforePlayback), null, harmony);
            Patch(typeof(VoiceChatBoltListener), nameof(VoiceChatBoltListener.ForwardVoiceData),
                [typeof(Il2CppStructArray<byte>), typeof(int), typeof(NetworkId), typeof(bool)], nameof(BeforeForward), null, harmony);
            // The two methods that take a stream also get finalizers, which run even when the
            // original throws, so the Receiving flag and the incoming stack are always unwound.
            Patch(typeof(VoiceChatBoltListener), nameof(VoiceChatBoltListener.ReceiveVoiceData),
                [typeof(UdpStreamData)], nameof(BeforeReceive), nameof(FinishReceive), harmony);
            Patch(typeof(VoiceChatBoltListener), nameof(VoiceChatBoltListener.StreamDataReceived),
                [typeof(BoltConnection), typeof(UdpStreamData)], nameof(BeforeStream), nameof(FinishStream), harmony);
        }
        catch (Exception error)
        {
            // Hooks patched before the exception stay attached, but since Status is not Installed,
            // PolicyActive is false and each of them lets the original run.
            PublishState(VoiceHookStatus.Failed, "Voice registration failed; partial hooks remain inactive.");
            addStartupWarning?.Invoke("Server voice routing registration failed: " + error);
            return;
        }

        PublishState(VoiceHookStatus.Installed, "Voice boundaries registered. Native relay, playback and dedicated operation require multiplayer qualification.");
    }

    /// <summary>
    /// Entry point for client voice on the server. It parses and checks the raw packet, ties it to
    /// the sending connection's player, and pushes an IncomingVoice for the nested receive, forward
    /// and playback hooks. Returning false drops the packet.
    /// </summary>
    private static bool BeforeStream(VoiceChatBoltListener __instance, BoltConnection __0, UdpStreamData __1, bool __runOriginal, out IncomingVoice? __state)
    {
        __state = null;
        // Another prefix already skipped the original, so this hook keeps it skipped; the other
        // hooks follow the same rule.
        if (!__runOriginal)
        {
            return false;
        }

        if (!PolicyActive)
        {
            return true;
        }

        // A call off the owner thread is denied rather than run unchecked while enforcement is
        // active.
        if (!OnOwnerThread())
        {
            return false;
        }

        try
        {
            // Outside a running server session the hook does not interfere.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                return true;
            }

            // Voice arriving while a handler runs, or arriving with null arguments, is dropped.
            if (_publishing || __instance == null || __1 == null)
            {
                return false;
            }

            // The stream must be on the listener's voice channel, matched by both id and name.
            UdpChannelName channel = VoiceChatBoltListener._voiceChannel;
            if (channel.Name != "Voice" || __1.Channel.Id != channel.Id || __1.Channel.Name != channel.Name)
            {
                return false;
            }

            Il2CppStructArray<byte>? bytes = __1.Data;
            // Layout is an 8-byte network id, a 4-byte size and 1 flag byte, then the payload, so
            // 13 header bytes. The total must hold 1 to MaximumPayloadBytes payload bytes, that is
            // 14 to 1193 bytes.
            if (bytes == null || bytes.Length < 14 || bytes.Length > 13 + MaximumPayloadBytes)
            {
                return false;
            }

            // Little-endian: bytes 0 to 7 form the claimed sender network id, with byte 0 lowest.
            ulong packetNetworkId = 0;
            for (int index = 0; index < 8; index++)
            {
                packetNetworkId |= (ulong)bytes[index] << (index * 8);
            }

            uint declaredSize = (uint)bytes[8] | ((uint)bytes[9] << 8) | ((uint)bytes[10] << 16) | ((uint)bytes[11] << 24);
            // The declared size must equal the real payload length, and the flag must be 0 or 1.
            // Example: a 113-byte packet must declare 100; a flag of 1 marks positional voice.
            if (declaredSize == 0 || declaredSize > MaximumPayloadBytes || (ulong)declaredSize != (ulong)bytes.Length - 13 || bytes[12] > 1)
            {
                return false;
            }

            // The claimed id must belong to the player bound to the sending connection, so one
            // client cannot speak as another.
            VoiceParticipant? source = CaptureRemote(__0);
            if (source is null || source.NetworkId != packetNetworkId)
            {
                return false;
            }

            // Handlers are captured once here and reused by every later check of this packet, so
            // subscriptions that change mid-packet do not alter its outcome; with none, the packet
            // is dropped.
            System.Action<VoiceDeliveryRequest>? handlers = Routing;
            if (handlers is null)
            {
                return false;
            }

            // The stream pointer lets BeforeReceive confirm it is handed the same object. Linking
            // to the previous context lets nested streams restore it.
            __state = new IncomingVoice(_incoming, __instance, __1.Pointer, source, (int)declaredSize, bytes[12] == 1, handlers);
            _incoming = __state;
            return true;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Harmony finalizer: pops the context BeforeStream pushed and returns the exception unchanged,
    /// so the exception is still thrown.
    /// </summary>
    private static Exception? FinishStream(Exception? __exception, IncomingVoice? __state)
    {
        if (__state is not null)
        {
            _incoming = __state.Parent;
        }

        return __exception;
    }

    /// <summary>
    /// Admits ReceiveVoiceData only for the exact stream and listener that BeforeStream just
    /// validated, and only one receive at a time. On the server, any receive without such a context
    /// is denied.
    /// </summary>
    private static bool BeforeReceive(VoiceChatBoltListener __instance, UdpStreamData __0, bool __runOriginal, out IncomingVoice? __state)
    {
        __state = null;
        if (!__runOriginal)
        {
            return false;
        }

        if (!PolicyActive)
        {
            return true;
        }

        if (!OnOwnerThread())
        {
            return false;
        }

        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                return true;
            }

            IncomingVoice? incoming = _incoming;
            if (_publishing || incoming is null || incoming.Receiving || __0 == null || __instance == null
                || incoming.Stream != __0.Pointer || incoming.Listener.Pointer != __instance.Pointer || !incoming.Source.IsCurrent)
            {
                return false;
            }

            // BeforeForward and BeforePlayback require Receiving, so they accept only calls made
            // inside this receive.
            incoming.Receiving = true;
            __state = incoming;
            return true;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Clears Receiving even when ReceiveVoiceData throws, so a later call cannot reuse the
    /// context.
    /// </summary>
    private static Exception? FinishReceive(Exception? __exception, IncomingVoice? __state)
    {
        if (__state is not null)
        {
            __state.Receiving = false;
        }

        return __exception;
    }

    /// <summary>
    /// Maps a connection to its session and bound player; returns null when either is missing or
    /// the binding is not current.
    /// </summary>
    private static VoiceParticipant? CaptureRemote(BoltConnection connection)
    {
        ServerSession? session = ServerSessions.ResolveSource(connection);
        if (session is null || !ServerWorld.TryCapturePlayerBinding(session, out PlayerHandle? binding, out _))
        {
            return null;
        }

        VoiceParticipant participant = new(binding!, null);
        return participant.IsCurrent ? participant : null;
    }

    /// <summary>
    /// Builds the host participant with its HostPlayer, so IsCurrent also checks that player;
    /// returns null when the host has no player or binding.
    /// </summary>
    private static VoiceParticipant? CaptureHost()
    {
        if (!LocalHost.TryGetPlayer(out HostPlayer? localPlayer)
            || !ServerWorld.TryCaptureLocalPlayerBinding(out PlayerHandle? binding, out _))
        {
            return null;
        }

        VoiceParticipant participant = new(binding!, localPlayer);
        return participant.IsCurrent ? participant : null;
    }

    private static bool OnOwnerThread()
    {
        if (Environment.CurrentManagedThreadId == _ownerThread)
        {
            return true;
        }

        ReportFailure(new InvalidOperationException("Voice callback is outside the SDK game thread."));
        return false;
    }

    /// <summary>
    /// size is the payload length within the array; it must be 1 to MaximumPayloadBytes and fit
    /// inside the array.
    /// </summary>
    private static bool ValidBuffer(Il2CppStructArray<byte>? bytes, int size)
    {
        return bytes != null && size > 0 && size <= MaximumPayloadBytes && size <= bytes.Length;
    }

    private static void PublishState(VoiceHookStatus status, string detail) => Volatile.Write(ref _state, new ServerVoiceState(status, detail));
    /// <summary>
    /// Logs only the exception type, and only for the first failure; errors while logging are
    /// swallowed, so nothing is thrown from here.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Voice routing denied an operation (" + error.GetType().FullName + "). Further failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Replaces ForwardVoiceData on the server. It always returns false so the native forward never
    /// runs, and instead sends the packet itself to each captured recipient, with each send then
    /// passing BeforeSend. The packet is a client's when an incoming context exists, otherwise the
    /// host's own voice.
    /// </summary>
    private static bool BeforeForward(VoiceChatBoltListener __instance, Il2CppStructArray<byte> __0, int __1, NetworkId __2, bool __3, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        if (!PolicyActive)
        {
            return true;
        }

        if (!OnOwnerThread())
        {
            return false;
        }

        // Records whether this call set _forwarding, so the finally clears only a flag this call
        // owns.
        bool requestStarted = false;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                return true;
            }

            if (_publishing || _forwarding || __instance == null || !ValidBuffer(__0, __1))
            {
                return false;
            }

            IncomingVoice? incoming = _incoming;
            VoiceParticipant? source;
            System.Action<VoiceDeliveryRequest>? handlers;
            System.DateTimeOffset receivedAt;
            if (incoming is not null)
            {
                // Arguments must match the packet validated in BeforeStream, and each incoming
                // packet may be forwarded only once.
                if (!incoming.Receiving || incoming.Forwarded || incoming.Listener.Pointer != __instance.Pointer
                    || incoming.Source.NetworkId != __2.PackedValue || incoming.Size != __1 || incoming.Positional != __3)
                {
                    return false;
                }

                incoming.Forwarded = true;
                // Recorded so BeforePlayback can require this same buffer for host playback.
                incoming.CompressedBuffer = __0.Pointer;
                source = incoming.Source;
                handlers = incoming.Handlers;
                receivedAt = incoming.ReceivedAt;
            }
            else
            {
                // With no incoming packet this is host voice, and the network id must be the
                // host's own.
                source = CaptureHost();
                handlers = Routing;
                receivedAt = DateTimeOffset.UtcNow;
                if (source is null || source.NetworkId != __2.PackedValue)
                {
                    return false;
                }
            }

            if (handlers is null || !source.IsCurrent)
            {
                return false;
            }

            _forwarding = true;
            requestStarted = true;
            // This game call runs between checks, so the source is revalidated after it.
            __instance._talkingPlayers.UpdateTalkingPlayerInfo(__2);
            if (!source.IsCurrent)
            {
                return false;
            }

            float range = __instance._positionalVoiceAreaOfInterest;
            // Positional voice needs a finite, non-negative range for the area-of-interest query.
            if (__3 && (!float.IsFinite(range) || range < 0))
            {
                return false;
            }

            // Positional voice goes to players near the source; other voice goes to all player
            // locations.
            Il2CppSystem.Collections.Generic.IEnumerable<Endnight.Utilities.PlayerLocation>? candidateObjects = __3 ? VoiceChatBoltListener.GetOtherPlayersInAreaOfInterest(source.Binding.Player, range) : PlayerLocation.GetPlayers();
            List<VoiceParticipant>? recipients = CaptureRecipients(candidateObjects, source);
            // Null means the candidate list was missing or too long, and the packet goes to
            // nobody.
            if (recipients is null)
            {
                return false;
            }

            OutgoingVoice? previousOutgoing = _outgoing;
            // The previous context is restored in the finally, so this loop's context cannot leak
            // past it.
            OutgoingVoice outgoing = new(__instance, __0.Pointer, __1, __3, source, handlers, receivedAt);
            _outgoing = outgoing;
            try
            {
                foreach (VoiceParticipant recipient in recipients)
                {
                    // Once the source stops being current, the remaining recipients are skipped.
                    if (!source.IsCurrent)
                    {
                        break;
                    }

                    if (!recipient.IsCurrent)
                    {
                        continue;
                    }

                    // Recipients whose session has no current connection are skipped.
                    BoltConnection? connection = ServerSessions.ResolveCurrent(recipient.Session);
                    if (connection is null)
                    {
                        continue;
                    }

                    outgoing.Recipient = recipient;
                    outgoing.Connection = connection.Pointer;
                    // Reset for each recipient, so BeforeSend admits exactly one SendVoiceData
                    // call for this recipient and connection.
                    outgoing.SendEntered = false;
                    __instance.SendVoiceData(__0, __1, connection, source.NetworkId, __3);
                    outgoing.Recipient = null;
                }
            }
            finally
            {
                _outgoing = previousOutgoing;
            }
        }
        catch (Exception error)
        {
            // Errors are logged, and the native forward still does not run.
            ReportFailure(error);
        }
        finally
        {
            if (requestStarted)
            {
                _forwarding = false;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns the native candidate list into distinct remote participants, excluding the source's
    /// and the host's sessions. Returns null when candidates are missing or more than
    /// MaximumCandidates are seen; the caller treats null as no delivery.
    /// </summary>
    private static List<VoiceParticipant>? CaptureRecipients(Il2CppSystem.Collections.Generic.IEnumerable<PlayerLocation>? candidates, VoiceParticipant source)
    {
        if (candidates is null)
        {
            return null;
        }

        ServerSession? hostSession = null;
        // Recipients sharing the host player's controlling session are left out of the network
        // send loop.
        if (ServerWorld.TryCaptureLocalPlayerBinding(out PlayerHandle? hostBinding, out _)
            && ServerWorld.TryReadPlayerBinding(hostBinding!, out EntitySnapshot host, out _))
        {
            hostSession = host.ControllerSession;
        }

        List<VoiceParticipant> recipients = [];
        HashSet<Guid> sessions = [];
        int candidateCount = 0;
        Il2CppSystem.Collections.Generic.IEnumerator<PlayerLocation> enumerator = candidates.GetEnumerator();
        try
        {
            // MoveNext is called through the non-generic IL2CPP interface, while the generic
            // enumerator still supplies Current.
            Il2CppSystem.Collections.IEnumerator candidateEnumerator = enumerator.Cast<Il2CppSystem.Collections.IEnumerator>();
            while (candidateEnumerator.MoveNext())
            {
                // Entries are counted before filtering, so the work stops at MaximumCandidates
                // entries: the 257th entry fails the whole list.
                if (++candidateCount > MaximumCandidates)
                {
                    return null;
                }

                PlayerLocation? candidate = enumerator.Current;
                if (candidate == null || candidate.WasCollected || !candidate)
                {
                    continue;
                }

                // The BoltEntity is looked up in the parents first, then on the object itself.
                BoltEntity? entity = candidate.GetComponentInParent<BoltEntity>();
                if (entity == null || !entity)
                {
                    entity = candidate.GetComponent<BoltEntity>();
                }

                // Detached entities and the source's own entity are skipped.
                if (entity == null || entity.WasCollected || !entity || !entity.isAttached || entity.networkId.PackedValue == source.NetworkId)
                {
                    continue;
                }

                VoiceParticipant? recipient = CaptureRemote(entity.source);
                // The connection's bound player must be this very entity, so a connection cannot
                // collect voice through another player's avatar.
                if (recipient is null || recipient.Binding.Player.Pointer != entity.Pointer || recipient.Session == hostSession || recipient.Session == source.Session)
                {
                    continue;
                }

                // A session that appears twice receives one copy; the first candidate seen wins.
                if (sessions.Add(recipient.Session!.SessionId))
                {
                    recipients.Add(recipient);
                }
            }
        }
        finally
        {
            // The IL2CPP enumerator is disposed through its IDisposable cast, also on the early
            // null return.
            enumerator.Cast<Il2CppSystem.IDisposable>().Dispose();
        }

        return recipients;
    }

    /// <summary>
    /// Lets SendVoiceData run only as the single expected call from BeforeForward's loop. Every
    /// argument must equal the OutgoingVoice context and its current recipient, and Authorize must
    /// accept. Any other send is blocked while the policy is active on a server.
    /// </summary>
    private static bool BeforeSend(VoiceChatBoltListener __instance, Il2CppStructArray<byte> __0, int __1, BoltConnection __2, ulong __3, bool __4, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        if (!PolicyActive)
        {
            return true;
        }

        if (!OnOwnerThread())
        {
            return false;
        }

        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                return true;
            }

            OutgoingVoice? outgoing = _outgoing;
            if (_publishing || outgoing is null || outgoing.SendEntered || outgoing.Recipient is null
                || __instance == null || __2 == null || !ValidBuffer(__0, __1) || outgoing.Listener.Pointer != __instance.Pointer
                || outgoing.Buffer != __0.Pointer || outgoing.Size != __1 || outgoing.Connection != __2.Pointer
                || outgoing.Source.NetworkId != __3 || outgoing.Positional != __4)
            {
                return false;
            }

            // Set before the later checks, so even a denied attempt uses up this recipient's one
            // send.
            outgoing.SendEntered = true;
            ServerSession? expected = outgoing.Recipient.Session;
            // The connection must still resolve to the recipient's session.
            if (ServerSessions.ResolveSource(__2) != expected)
            {
                return false;
            }

            return Authorize(outgoing.Source, outgoing.Recipient, outgoing.Positional, outgoing.Size, outgoing.ReceivedAt, outgoing.Handlers);
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }

        return false;
    }

    /// <summary>
    /// Gates the host's local playback of a client's voice. The out float is zeroed so a skipped
    /// call leaves a defined value.
    /// </summary>
    private static bool BeforePlayback(CoopSteamVoicePlayer __instance, Il2CppStructArray<byte> __0, int __1, ulong __2, bool __3, Transform __4, bool __runOriginal, out float __7)
    {
        __7 = 0;
        if (!__runOriginal)
        {
            return false;
        }

        if (!PolicyActive)
        {
            return true;
        }

        if (!OnOwnerThread())
        {
            return false;
        }

        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                return true;
            }

            IncomingVoice? incoming = _incoming;
            if (incoming is null)
            {
                // Playback outside a routed incoming packet is left to the game.
                return true;
            }

            // CompressedBuffer is zero when the packet was not forwarded; otherwise playback must
            // use that same buffer. Each packet gets one playback attempt, on its listener's own
            // voice player.
            if (_publishing || !incoming.Receiving || incoming.PlaybackAttempted || __instance == null || !ValidBuffer(__0, __1)
                || incoming.Size != __1 || incoming.Source.NetworkId != __2 || incoming.Positional != __3
                || incoming.CompressedBuffer != IntPtr.Zero && incoming.CompressedBuffer != __0.Pointer
                || incoming.Listener._voicePlayer?.Pointer != __instance.Pointer || !incoming.Source.IsCurrent)
            {
                return false;
            }

            incoming.PlaybackAttempted = true;
            Transform? expectedTransform = incoming.Source.Binding.Player.transform;
            // The transform passed in must be the source player's, so the audio is not placed on
            // another avatar.
            if (expectedTransform == null || !expectedTransform || __4 == null || !__4 || expectedTransform.Pointer != __4.Pointer)
            {
                return false;
            }

            VoiceParticipant? host = CaptureHost();
            // The host is the recipient, and without a current host player nothing plays.
            return host is not null && Authorize(incoming.Source, host, __3, __1, incoming.ReceivedAt, incoming.Handlers);
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }

        return false;
    }

    /// <summary>
    /// Runs each subscribed handler in order against one request. The first rejection stops the
    /// remaining handlers and denies delivery. Acceptance also requires both participants to still
    /// be current after the handlers have run.
    /// </summary>
    private static bool Authorize(
        VoiceParticipant source,
        VoiceParticipant recipient,
        bool positional,
        int size,
        DateTimeOffset receivedAt,
        Action<VoiceDeliveryRequest> handlers)
    {
        // _publishing blocks re-entrant authorization from inside a handler.
        if (_publishing || !source.IsCurrent || !recipient.IsCurrent)
        {
            return false;
        }

        VoiceDeliveryRequest request = new(source, recipient, positional, size, receivedAt);
        _publishing = true;
        try
        {
            foreach (Action<VoiceDeliveryRequest> handler in Delegate.EnumerateInvocationList(handlers))
            {
                handler(request);
                if (request.IsRejected)
                {
                    return false;
                }
            }

            return source.IsCurrent && recipient.IsCurrent;
        }
        catch (Exception error)
        {
            // A throwing handler denies delivery.
            ReportFailure(error);
            return false;
        }
        finally
        {
            // After closing, a later Reject on this request returns false.
            request.Close();
            _publishing = false;
        }
    }

    /// <summary>
    /// Per-packet context created in BeforeStream. Its identity fields are fixed, and its flags are
    /// advanced by the receive, forward and playback hooks, the forward and playback flags at most
    /// once each.
    /// </summary>
    private sealed class IncomingVoice
    {
        internal readonly IncomingVoice? Parent;
        internal readonly VoiceChatBoltListener Listener;
        internal readonly IntPtr Stream;
        internal readonly VoiceParticipant Source;
        internal readonly int Size;
        internal readonly bool Positional;
        internal readonly Action<VoiceDeliveryRequest> Handlers;
        /// <summary>
        /// Stamped when the packet passes BeforeStream and handed to handlers as ReceivedAt.
        /// </summary>
        internal readonly DateTimeOffset ReceivedAt = DateTimeOffset.UtcNow;
        internal bool Receiving;
        internal bool Forwarded;
        internal bool PlaybackAttempted;
        internal IntPtr CompressedBuffer;
        internal IncomingVoice(
            IncomingVoice? parent,
            VoiceChatBoltListener listener,
            IntPtr stream,
            VoiceParticipant source,
            int size,
            bool positional,
            Action<VoiceDeliveryRequest> handlers)
        {
            Parent = parent;
            Listener = listener;
            Stream = stream;
            Source = source;
            Size = size;
            Positional = positional;
            Handlers = handlers;
        }
    }

    /// <summary>
    /// Context of one forward loop: Recipient, Connection and SendEntered change for each
    /// recipient, while the rest stays fixed.
    /// </summary>
    private sealed class OutgoingVoice
    {
        internal readonly VoiceChatBoltListener Listener;
        internal readonly IntPtr Buffer;
        internal readonly int Size;
        internal readonly bool Positional;
        internal readonly VoiceParticipant Source;
        internal readonly Action<VoiceDeliveryRequest> Handlers;
        internal readonly DateTimeOffset ReceivedAt;
        internal VoiceParticipant? Recipient;
        internal IntPtr Connection;
        internal bool SendEntered;
        internal OutgoingVoice(
            VoiceChatBoltListener listener,
            IntPtr buffer,
            int size,
            bool positional,
            VoiceParticipant source,
            Action<VoiceDeliveryRequest> handlers,
            DateTimeOffset receivedAt)
        {
            Listener = listener;
            Buffer = buffer;
            Size = size;
            Positional = positional;
            Source = source;
            Handlers = handlers;
            ReceivedAt = receivedAt;
        }
    }
}
