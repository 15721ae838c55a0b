using System.Numerics;
using BepInEx.Unity.IL2CPP;
using Bolt;
using HarmonyLib;
using Dortelio.Loader;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Observes Bolt replicated-state reads without parsing persistent colony values.
/// A receipt means the native reader processed a delivered network state. It does
/// not mean the state was validated for a colony, persisted, or successfully
/// applied to an entity or simulation tick.
/// </summary>
public static class BoltStates
{
    /// <summary>Public service key for replicated-state observation and support status.</summary>
    public const string ServiceKey = "solmerel.sons.boltStates";

    /// <summary>
    /// Starts as NotAttempted so readers of State see a defined status before any install attempt.
    /// </summary>
    private static BoltStateHookState _state = new(
        BoltStateHookStatus.NotAttempted,
        "The replicated-state observation hook has not been registered."
    );

    /// <summary>
    /// A replicated-state packet read after its native entity and format lookups
    /// succeeded, including whether that read changed local state and queued
    /// observed commands. Queued commands can still be rejected by native
    /// simulation checks. All
    /// packet and frame fields are observation data; the payload format is
    /// intentionally opaque. Optional connections are absent for local input.
    /// Reader-detected anomalies before this event are logged by the native game.
    /// </summary>
    public static event Action<BoltStateReceived> Received;

    /// <summary>
    /// Current registration or disabled status. Disabled means the independently
    /// versioned Bolt boundary was unavailable for the detected build. Live
    /// qualification and native validation remain independent of this diagnostic.
    /// </summary>
    public static BoltStateHookState State => Volatile.Read(ref _state);

    /// <summary>
    /// Only the first caller proceeds, even under concurrent calls. Every later call returns
    /// without touching state, so a Disabled or Failed result lasts for the process.
    /// </summary>
    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> warning
    )
    {
        // This is deliberately one-shot. If the Unity main thread observes or
        // hooks while a game session is ending, there is no retry storm and the
        // boundary remains disabled for the process instead of risking another
        // native transition.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        // Stays null until the Harmony instance exists, so the catch only unpatches when there may
        // be something to undo.
        Harmony harmony = null;
        try
        {
            // Build identity is not permission to mutate the core colony's native
            // Bolt transport. The specific patch below remains independently
            // versioned and must still be qualified against live serialized bytes.
            if (
                support?.SafeForHarmonyPatches != true
                || !GameBuild.SupportsServerCore
            )
            {
                SetState(
                    BoltStateHookStatus.Disabled,
                    "Replicated-state observation requires safe Harmony support and a recognized game build."
                );
                return;
            }

            // Callbacks act only on this thread. Reads arriving on any other thread pass through
            // unobserved, which keeps handlers and the thread-static guard on one thread.
            _ownerThread = Environment.CurrentManagedThreadId;
            SetState(
                BoltStateHookStatus.Installing,
                "Registering replicated-state observation."
            );

            // The exact parameter list is required. A missing or renamed reader throws into the
            // catch, ending in Failed instead of patching a different overload.
            var method = AccessTools.DeclaredMethod(
                typeof(NetworkState),
                "Bolt_IEntitySerializer_Read",
                [typeof(BoltConnection), typeof(UdpPacket), typeof(int)]
            ) ?? throw new MissingMethodException(
                "Bolt.NetworkState.Bolt_IEntitySerializer_Read(BoltConnection,UdpPacket,int)"
            );
            // Reusing the original native signature is the Harmony contract. Do
            // not hand-define fictional interface overrides for BoltEntity.
            if (method.ReturnType != typeof(void))
            {
                throw new InvalidOperationException(
                    "The replicated-state reader signature is unsupported."
                );
            }

            harmony = new Harmony(
                "com.solmerel.sotf.endnightloader.sons-bolt-states"
            );
            // The prefix runs last, so __runOriginal reflects every other prefix's decision. The
            // postfix runs first, so it reads Ptr and the frame count before other postfixes can
            // touch them.
            harmony.Patch(
                method,
                prefix: new HarmonyMethod(typeof(BoltStates), nameof(BeforeRead)) { priority = Priority.Last },
                postfix: new HarmonyMethod(typeof(BoltStates), nameof(AfterRead)) { priority = Priority.First }
            );
            SetState(
                BoltStateHookStatus.Installed,
                "Replicated-state observation registered; decoded/applied-or-queued, not completed simulation or validated payloads. Live receipt remains unverified."
            );
        }
        catch (Exception error)
        {
            SetState(
                BoltStateHookStatus.Failed,
                "Replicated-state observation registration failed; callbacks are inactive."
            );
            try
            {
                harmony?.UnpatchSelf();
            }
            catch (Exception rollbackError)
            {
                // Replaces the plain Failed detail so State shows that the patch may still be
                // partly applied.
                SetState(
                    BoltStateHookStatus.Failed,
                    "Replicated-state observation registration and rollback failed; callbacks are inactive, native patch state is uncertain."
                );
                Warn(
                    warning,
                    "Replicated-state observation rollback failed: " + rollbackError
                );
            }

            // The warning is sent after State is already Failed, so a warning handler that reads
            // State sees the final status.
            Warn(
                warning,
                "Replicated-state observation registration failed: " + error
            );
        }
    }

    /// <summary>
    /// Carried from prefix to postfix as Harmony state. A default value, with Handlers null, tells
    /// the postfix to do nothing.
    /// </summary>
    private struct ReadSnapshot
    {
        internal Action<BoltStateReceived> Handlers;
        internal uint? SourceConnectionId;
        internal ulong EntityNetworkId;
        internal int EntityPrefabId;
        internal bool IsLocallyOwned;
        internal uint? EntitySourceConnectionId;
        internal uint? EntityControllerConnectionId;
        internal int StateTypeId;
        internal int WireFrame;
        internal int PacketBitPosition;
        internal int? NativeFrameCount;
    }

    private static void BeforeRead(
        NetworkState __instance,
        BoltConnection __0,
        UdpPacket __1,
        int __2,
        bool __runOriginal,
        out ReadSnapshot __state
    )
    {
        // The out parameter must be assigned on every return path. Default means "not observed".
        __state = default;
        // The subscriber list is captured once. The postfix invokes this same list, so handlers
        // added during the read are not called for it.
        var handlers = Received;
        if (
            handlers is null
            || _observing
            || !__runOriginal
            || State.Status != BoltStateHookStatus.Installed
        )
        {
            return;
        }

        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            return;
        }

        // Blocks nested observation on this thread if a property read below re-enters the hooked
        // reader.
        _observing = true;
        try
        {
            if (__instance is null || __1 is null)
            {
                return;
            }

            var entity = __instance.Entity;
            var meta = __instance.Meta;
            // Without an entity or meta there is no snapshot. The read still runs, just
            // unobserved.
            if (entity == null || meta is null)
            {
                return;
            }

            __state = new ReadSnapshot
            {
                Handlers = handlers,
                SourceConnectionId = __0?.ConnectionId,
                EntityNetworkId = entity.NetworkId.PackedValue,
                EntityPrefabId = entity.PrefabId.Value,
                IsLocallyOwned = entity.IsOwner,
                EntitySourceConnectionId = entity.Source?.ConnectionId,
                EntityControllerConnectionId = entity.Controller?.ConnectionId,
                StateTypeId = meta.TypeId.Value,
                WireFrame = __2,
                PacketBitPosition = __1.Ptr,
                NativeFrameCount = __instance.Frames?._count,
            };
        }
        catch (Exception error)
        {
            // Discards any partly filled snapshot so the postfix never reports half-captured data.
            __state = default;
            ReportFailure(error);
        }
        finally
        {
            _observing = false;
        }
    }

    private static void AfterRead(
        NetworkState __instance,
        UdpPacket __1,
        bool __runOriginal,
        ReadSnapshot __state
    )
    {
        // Status is checked again because it may have left Installed after the prefix ran.
        // Received being null means every subscriber left during the read.
        if (
            __state.Handlers is null
            || Received is null
            || _observing
            || !__runOriginal
            || State.Status != BoltStateHookStatus.Installed
        )
        {
            return;
        }

        if (Environment.CurrentManagedThreadId != _ownerThread)
        {
            return;
        }

        _observing = true;
        try
        {
            var observation = new BoltStateReceived(
                __state.SourceConnectionId,
                __state.EntityNetworkId,
                __state.EntityPrefabId,
                __state.IsLocallyOwned,
                __state.EntitySourceConnectionId,
                __state.EntityControllerConnectionId,
                __state.StateTypeId,
                __state.WireFrame,
                __state.PacketBitPosition,
                __1.Ptr,
                __state.NativeFrameCount,
                __instance.Frames?._count
            );

            // Each handler is invoked separately, so one that throws does not stop the rest from
            // receiving the observation.
            foreach (var handler in Delegate.EnumerateInvocationList(__state.Handlers))
            {
                try
                {
                    handler(observation);
                }
                catch (Exception error)
                {
                    ReportFailure(error);
                }
            }
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
        finally
        {
            _observing = false;
        }
    }

    private static void SetState(BoltStateHookStatus status, string detail)
    {
        var observed = new BoltStateHookState(status, detail);
        // The field is written before publishing, so State is correct even if the service call
        // throws.
        Volatile.Write(ref _state, observed);
        try
        {
            Modding.SetService(ServiceKey, observed);
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
    }

    private static void Warn(Action<string> warning, string detail)
    {
        try
        {
            warning?.Invoke(detail);
        }
        catch (Exception)
        {
            // Reporting must not extend into the native replicated-state reader.
        }
    }

    private static int _installationAttempted;
    private static int _ownerThread;
    /// <summary>
    /// Set to 1 by the first ReportFailure. Later failures are dropped without logging.
    /// </summary>
    private static int _reportedFailure;
    [ThreadStatic] private static bool _observing;

    /// <summary>
    /// Only the exception type is logged, never its message, and only once per process.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        // Do not let an observer or logging defect become a native exception.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Replicated-state observation failed (" + error.GetType().FullName
                    + "). Native work is unchanged; further observation failures will not be logged."
            );
        }
        catch (Exception)
        {
            // Logging is best effort; a dependency failure must remain isolated.
        }
    }
}

/// <summary>
/// Observability state for the experimental replicated-state read hook.
/// </summary>
public sealed record BoltStateHookState(BoltStateHookStatus Status, string Detail);

/// <summary>
/// One replicated-state packet that has been read by the native reader.
/// Packet and frame positions are for correlation/qualification only. They are
/// not complete packet length, peer identity verification, or persisted-state
/// meaning. Missing optional connections do not grant control or simulation
/// permission.
/// </summary>
public sealed record BoltStateReceived
{
    /// <summary>
    /// Internal, so observations are only created by this hook.
    /// </summary>
    internal BoltStateReceived(
        uint? sourceConnectionId,
        ulong entityNetworkId,
        int entityPrefabId,
        bool isLocallyOwned,
        uint? entitySourceConnectionId,
        uint? entityControllerConnectionId,
        int stateTypeId,
        int wireFrame,
        int packetBitPositionBefore,
        int packetBitPositionAfter,
        int? nativeFrameCountBefore,
        int? nativeFrameCountAfter)
    {
        SourceConnectionId = sourceConnectionId;
        EntityNetworkId = entityNetworkId;
        EntityPrefabId = entityPrefabId;
        IsLocallyOwned = isLocallyOwned;
        EntitySourceConnectionId = entitySourceConnectionId;
        EntityControllerConnectionId = entityControllerConnectionId;
        StateTypeId = stateTypeId;
        WireFrame = wireFrame;
        PacketBitPositionBefore = packetBitPositionBefore;
        PacketBitPositionAfter = packetBitPositionAfter;
        NativeFrameCountBefore = nativeFrameCountBefore;
        NativeFrameCountAfter = nativeFrameCountAfter;
    }

    public uint? SourceConnectionId { get; }

    public ulong EntityNetworkId { get; }

    public int EntityPrefabId { get; }

    public bool IsLocallyOwned { get; }

    public uint? EntitySourceConnectionId { get; }

    public uint? EntityControllerConnectionId { get; }

    public int StateTypeId { get; }

    public int WireFrame { get; }

    public int PacketBitPositionBefore { get; }

    public int PacketBitPositionAfter { get; }

    /// <summary>Bits consumed by this one native read, including any metadata
    /// already present in the packet. This is not total wire payload size.</summary>
    public long ConsumedBits =>
        (long)PacketBitPositionAfter - PacketBitPositionBefore;

    public int? NativeFrameCountBefore { get; }

    public int? NativeFrameCountAfter { get; }
}
