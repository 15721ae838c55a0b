/*
 * Reads networked world state and changes entity control on the server, but only on the thread
 * recorded by Initialize and only while Bolt runs as a server with dedicated state. Player reads
 * resolve a ServerSession to a live BoltConnection through ServerSessions, find the player's
 * BoltEntity, and copy its id, prefab, position, rotation, ownership and sessions into an
 * EntityObservation that becomes an EntitySnapshot. Control revocation and assignment validate the
 * session, attachment and ownership, check them again just before and after the native call, and
 * report Unconfirmed whenever the state after the call cannot be matched. Read methods turn
 * exceptions into a Failed status, and ReportFailure logs only when it is the caller that sets a
 * shared flag. The static fields hold reentrancy flags, per-frame read state and reusable native
 * buffers shared with other parts of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime;
using TheForest.Utils;
using UdpKit;
using UnityEngine;
using Dortelio.Loader;
using Dortelio.Sons;
using DortelioNetworkId = ulong;
using NativeNetworkId = Bolt.NetworkId;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    /// <summary>
    /// Reentrancy guard set by TryRevokeEntityControl and TryAssignEntityControl around their
    /// native calls, so a second control operation started during one is rejected instead of
    /// interleaved with it.
    /// </summary>
    private static bool _changingEntityControl;

    /// <summary>
    /// Cap on the ids TryReadEntities reads; ids past this index are not read, and the batch keeps
    /// the requested count so the snapshot can report truncation.
    /// </summary>
    public const int MaximumEntityBatchEntries = 128;
    /// <summary>
    /// Managed thread id recorded by Initialize. Zero means Initialize has not run, and
    /// CheckContext then answers Unavailable for every read.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Zero until ReportFailure first swaps it to one; every later failure skips logging.
    /// </summary>
    private static int _reportedFailure;
    private static bool _playerIdentityHooksInstalled;
    private static bool _changingPlayerIdentity;
    private static int _playerIdentityInstallAttempted;
    /// <summary>
    /// Weapon observation state: a per-frame read cap with the world, frame, read count and
    /// in-progress flag that go with it.
    /// </summary>
    private const int MaximumWeaponObservationsPerFrame = 64;
    private static WorldRecordContext _weaponObservationWorld;
    private static int _weaponObservationFrame;
    private static int _weaponObservationReads;
    private static bool _weaponObservationReading;
    /// <summary>
    /// Collision read state: the per-frame read cap and per-query overlap cap, with the world,
    /// frame, count and in-progress flag TryReadMovementOceanVelocity works with.
    /// </summary>
    public const int MaximumCollisionReadsPerFrame = 256;
    public const int MaximumCollisionOverlapsPerQuery = 64;
    private const int MaximumCollisionAncestors = 32;
    private static WorldRecordContext _collisionWorld;
    private static int _collisionFrame;
    private static int _collisionReads;
    private static bool _collisionSynced;
    private static bool _collisionReading;
    /// <summary>
    /// Reusable native arrays are kept in static fields so repeated physics queries need not
    /// allocate a new Il2Cpp array each time.
    /// </summary>
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> _collisionOverlapBuffer;
    public const float MaximumWaterSearchRadius = 4f;
    private const int MaximumWaterColliders = 32;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> _waterOverlaps;
    private static Il2CppSystem.Collections.Generic.List<Collider> _waterColumns;
    public const int MaximumOceanWaveComponents = 1024;
    public const int MaximumTerrainCandidates = 64;
    public const int MaximumTerrainHeightSamples = 64;
    private const int MaximumMuzzleOverlaps = 32;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> _muzzleOverlaps;
    public const int MaximumBallisticReadsPerFrame = 32;
    private const int MaximumWeaponComponents = 16;
    private static WorldRecordContext _ballisticWorld;
    private static int _ballisticFrame;
    private static int _ballisticReads;
    private static bool _ballisticReading;
    public const int MaximumRetainedBallisticSurfaces = 16;
    public const int MaximumBallisticExitHits = 32;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> _ballisticExitHits;
    public const int MaximumBlueprintRequirementEntries = 512;
    public const int MaximumPickupHierarchyEntries = 64;
    public const int MaximumActiveNpcEntries = 256;
    public const int MaximumNpcStateLookupEntries = 256;
    public const int MaximumNpcStateNameLength = 128;
    public const int MaximumPlayerPresentationEntries = 32;
    private const int MaximumCollisionSweepHitsPerQuery = 64;
    public const int MaximumSphereSweepHitsPerQuery = 64;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> _collisionSweepHits;
    public const int MaximumCapsuleSweepHitsPerQuery = 64;
    public const int MaximumBoxSweepHitsPerQuery = 64;
    public const int MaximumFreeFormStructureLinkEntries = 64;
    public const int MaximumTerrainSurfaceSamples = 64;
    public const int MaximumGolfCartOccupantSlots = 32;

    /// <summary>
    /// Reads the ocean surface velocity at a previously sampled OceanHeight. It fails unless that
    /// height came from the current collision world and frame, and unless the ocean's flow provider
    /// is the null provider.
    /// </summary>
    internal static bool TryReadMovementOceanVelocity(
        OceanHeight height,
        out Vector3 velocity,
        out CollisionReadStatus status)
    {
        velocity = default;
        var reading = false;
        try
        {
            // TryCollisionContext supplies the world and frame. A height from another world object
            // or an earlier frame gives StaleHit, so old samples are never re-queried.
            if (!TryCollisionContext(out var world, out var frame, out status))
                return false;
            if (height == null || !ReferenceEquals(height.Observation.World, world) ||
                height.Frame != frame)
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }
            // ReserveCollisionRead must succeed before any native ocean data is touched; on
            // refusal its status is passed straight back.
            if (!ReserveCollisionRead(world, frame, out status))
                return false;

            // The local copy records that this call set the shared flag, so the finally block
            // clears it only for reads that actually started.
            _collisionReading = reading = true;
            // The observation can go stale between producing the height and this call;
            // CollisionChanged fills in the status for that case.
            if (!height.Observation.IsCurrent())
                return CollisionChanged(out status);

            var oceanRenderer = global::Crest.OceanRenderer._Instance_k__BackingField;
            var flow = oceanRenderer._FlowProvider_k__BackingField;
            // The live flow object's native class pointer must equal that of FlowProviderNull. Any
            // other provider class, or a collected or zero pointer, gives UnsupportedProfile.
            if (flow == null || flow.WasCollected || flow.Pointer == IntPtr.Zero ||
                IL2CPP.il2cpp_object_get_class(flow.Pointer) !=
                    Il2CppClassPointerStore<global::Crest.FlowProviderNull>.NativeClassPtr)
            {
                status = CollisionReadStatus.UnsupportedProfile;
                return false;
            }

            var surfacePosition = new Vector3(
                height.Position.X,
                height.Position.Y,
                height.Position.Z);
            // GetSurfaceVelocity takes the position by ref. This copy lets the code detect a call
            // that moved the position and treat that as changed state rather than trusting the
            // velocity.
            var notTestedResult = surfacePosition;
            var samplingSucceeded = height.Observation.Provider.GetSurfaceVelocity(
                ref surfacePosition,
                height.MinimumSpatialLength,
                ref velocity);
            // Checks again after the native call: the observation must still be current, the
            // position untouched, and the renderer must still hold the same flow provider pointer.
            if (!height.Observation.IsCurrent() ||
                surfacePosition != notTestedResult ||
                oceanRenderer._FlowProvider_k__BackingField?.Pointer != flow.Pointer)
            {
                return CollisionChanged(out status);
            }
            // A false return, or any NaN or infinite component, zeroes the velocity and gives
            // SurfaceUnavailable instead of passing the bad vector on.
            if (!samplingSucceeded || !float.IsFinite(velocity.x) ||
                !float.IsFinite(velocity.y) || !float.IsFinite(velocity.z))
            {
                velocity = default;
                status = CollisionReadStatus.SurfaceUnavailable;
                return false;
            }
            status = CollisionReadStatus.Success;
            return true;
        }
        catch (Exception error)
        {
            velocity = default;
            status = CollisionReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
        finally
        {
            // Clears the flag only when this call set it, even on early returns and exceptions
            // after that point.
            if (reading)
                _collisionReading = false;
        }
    }

    /// <summary>
    /// Removes remote control from a server-owned entity, but only when its controller is the live
    /// connection of the expected session. Returns true for Revoked and NoChange, and false for
    /// Rejected and Unconfirmed.
    /// </summary>
    public static bool TryRevokeEntityControl(
        DortelioNetworkId networkId,
        ServerSession expectedControllerSession,
        out EntityControlResult result)
    {
        BoltEntity retained = null;
        Entity target = null;
        BoltConnection requestedController = null;
        var invoked = false;
        var reading = false;

        // Default result is Rejected with invoked false. Each early return below uses a with
        // expression, so only Detail changes.
        result = new EntityControlResult(networkId, EntityControlOutcome.Rejected, "Unavailable", false, null);
        try
        {
            var context = CheckContext();
            if (context != WorldReadStatus.Success)
            {
                // The context status name, such as WrongThread or NotServer, becomes the Detail
                // text.
                result = result with { Detail = context.ToString() };
                return false;
            }
            if (_changingEntityControl)
            {
                result = result with { Detail = "Entity control operation is already in progress." };
                return false;
            }
            var support = HarmonySupport.CreateState();
            if (support == null || !support.SafeForHarmonyPatches ||
                !GameBuild.SupportsServerCore)
            {
                result = result with { Detail = "Recognized native build and safe Harmony support are required." };
                return false;
            }

            requestedController = ServerSessions.ResolveCurrent(expectedControllerSession);
            if (requestedController == null || requestedController.WasCollected)
            {
                result = result with { Detail = "Expected controller session is unavailable." };
                return false;
            }
            // The packed ulong is wrapped back into a Bolt NetworkId. The negated Unity check
            // catches a destroyed native object whose managed wrapper is still non-null.
            retained = BoltNetwork.FindEntity(new NativeNetworkId(networkId));
            if (retained == null || retained.WasCollected || !retained || !retained.isAttached)
            {
                result = result with { Detail = "Entity is unavailable or detached." };
                return false;
            }
            // _entity is the inner Entity whose Controller, IsOwner and RevokeControl the rest of
            // the method uses.
            target = retained._entity;
            if (!MatchesEntityControlAttachment(retained, target, networkId))
            {
                result = result with { Detail = "Entity attachment changed." };
                return false;
            }
            if (!retained.isOwner || !target.IsOwner)
            {
                result = result with { Detail = "Entity is not locally owned by the server." };
                return false;
            }
            // A second full pass just before the native call, because ownership, attachment or the
            // session could change between the first checks and now.
            if (!expectedControllerSession.IsCurrent ||
                requestedController.WasCollected ||
                CheckContext() != WorldReadStatus.Success ||
                !MatchesEntityControlAttachment(retained, target, networkId) ||
                !retained.isOwner || !target.IsOwner)
            {
                result = result with
                {
                    Detail = "Server, session, ownership or attachment changed before invocation."
                };
                return false;
            }
            // The controller is matched by native pointer and connection id, not by wrapper
            // identity. A null controller passes this check and leads to NoChange below.
            var nativeController = target.Controller;
            if (!expectedControllerSession.IsCurrent ||
                requestedController.WasCollected ||
                nativeController != null &&
                (nativeController.WasCollected ||
                 nativeController.Pointer != requestedController.Pointer ||
                 nativeController.ConnectionId != requestedController.ConnectionId))
            {
                result = result with
                {
                    Detail = "Current controller does not match the expected live session."
                };
                return false;
            }
            if (nativeController == null)
            {
                result = result with
                {
                    Outcome = EntityControlOutcome.NoChange,
                    Detail = "No remote controller is assigned; native revocation was not invoked."
                };
                return true;
            }

            // Flags are set before the call, so any exception from here on is reported as
            // Unconfirmed with invoked true.
            _changingEntityControl = true;
            reading = true;
            invoked = true;
            target.RevokeControl(null);

            // After the call, the same owned attachment and live session must still hold;
            // otherwise the effect cannot be attributed and is reported as Unconfirmed.
            if (CheckContext() != WorldReadStatus.Success ||
                !expectedControllerSession.IsCurrent ||
                requestedController.WasCollected ||
                !MatchesEntityControlAttachment(retained, target, networkId) ||
                !retained.isOwner || !target.IsOwner)
            {
                result = new EntityControlResult(
                    networkId,
                    EntityControlOutcome.Unconfirmed,
                    "Server, session, ownership or attachment changed during invocation.",
                    true,
                    null);
                return false;
            }
            if (target.Controller != null)
            {
                result = new EntityControlResult(
                    networkId,
                    EntityControlOutcome.Unconfirmed,
                    "Native revocation returned but a remote controller is still assigned.",
                    true,
                    null);
                return false;
            }

            result = new EntityControlResult(
                networkId,
                EntityControlOutcome.Revoked,
                "Native revocation returned and the same owned attachment has no remote controller.",
                true,
                null);
            return true;
        }
        catch (Exception error)
        {
            // The outcome depends on whether the native call had been reached: Rejected before it,
            // Unconfirmed after it. Only the exception's type name is kept.
            result = new EntityControlResult(
                networkId,
                invoked ? EntityControlOutcome.Unconfirmed : EntityControlOutcome.Rejected,
                invoked
                    ? "Invocation or post-call observation faulted; native effects may be partial."
                    : "Pre-call validation faulted; native revocation was not invoked.",
                invoked,
                error.GetType().FullName);
            return false;
        }
        finally
        {
            if (reading)
                _changingEntityControl = false;
            // Keeps the managed wrappers reachable until the method ends, so they cannot be
            // collected while native code may still use them.
            GC.KeepAlive(retained);
            GC.KeepAlive(target);
            GC.KeepAlive(requestedController);
        }
    }

    /// <summary>
    /// Hands control of a server-owned entity to the recipient session. A null expected controller
    /// means the entity must have no controller now; otherwise its current controller must be that
    /// session's connection. An existing controller is revoked before the assignment.
    /// </summary>
    public static bool TryAssignEntityControl(
        DortelioNetworkId networkId,
        ServerSession expectedControllerSession,
        ServerSession recipientSession,
        out EntityControlResult result)
    {
        BoltEntity retained = null;
        Entity target = null;
        BoltConnection expectedController = null;
        BoltConnection recipient = null;
        var invoked = false;
        var reading = false;

        result = new EntityControlResult(networkId, EntityControlOutcome.Rejected, "Unavailable", false, null);
        try
        {
            var context = CheckContext();
            if (context != WorldReadStatus.Success)
            {
                result = result with { Detail = context.ToString() };
                return false;
            }
            if (_changingEntityControl)
            {
                result = result with { Detail = "Entity control operation is already in progress." };
                return false;
            }
            var support = HarmonySupport.CreateState();
            if (support == null || !support.SafeForHarmonyPatches ||
                !GameBuild.SupportsServerCore)
            {
                result = result with { Detail = "Recognized native build and safe Harmony support are required." };
                return false;
            }

            recipient = ServerSessions.ResolveCurrent(recipientSession);
            if (!MatchesEntityControlSession(recipient, recipientSession))
            {
                result = result with { Detail = "Recipient session is unavailable." };
                return false;
            }
            if (expectedControllerSession != null)
            {
                // When both sessions are the same object, the resolved recipient connection is
                // reused instead of resolving the session twice.
                expectedController = ReferenceEquals(expectedControllerSession, recipientSession)
                    ? recipient
                    : ServerSessions.ResolveCurrent(expectedControllerSession);
                if (!MatchesEntityControlSession(expectedController, expectedControllerSession))
                {
                    result = result with { Detail = "Expected controller session is unavailable." };
                    return false;
                }
            }

            retained = BoltNetwork.FindEntity(new NativeNetworkId(networkId));
            if (retained == null || retained.WasCollected || !retained || !retained.isAttached)
            {
                result = result with { Detail = "Entity is unavailable or detached." };
                return false;
            }
            target = retained._entity;
            // The owned check also requires a null Source, so entities that came from a remote
            // connection are refused.
            if (!MatchesOwnedControlAttachment(retained, target, networkId))
            {
                result = result with { Detail = "Entity is not the same attached server-owned entity." };
                return false;
            }
            var current = target.Controller;
            // Example: expected null with current null goes on; expected set with current null, or
            // with current on another connection, is rejected.
            if (expectedController == null ? current != null : !SameControlConnection(current, expectedController))
            {
                result = result with { Detail = "Current controller does not match the expected session." };
                return false;
            }
            if (CheckContext() != WorldReadStatus.Success ||
                !MatchesEntityControlSession(recipient, recipientSession) ||
                (expectedController != null &&
                 !MatchesEntityControlSession(expectedController, expectedControllerSession)))
            {
                result = result with { Detail = "Server or session changed before invocation." };
                return false;
            }
            // Example: the expected and recipient sessions are the same and already in control, so
            // nothing is invoked and NoChange returns true.
            if (SameControlConnection(current, recipient))
            {
                result = result with
                {
                    Outcome = EntityControlOutcome.NoChange,
                    Detail = "The expected live recipient already controls this attachment; native assignment was not invoked."
                };
                return true;
            }

            _changingEntityControl = true;
            reading = true;
            // Two native steps. The revoke has to leave Controller null, and everything is checked
            // again, before the assignment is tried.
            if (current != null)
            {
                invoked = true;
                target.RevokeControl(null);
                // expectedController is non-null here, because a non-null current controller only
                // passed the earlier check by matching it.
                if (CheckContext() != WorldReadStatus.Success ||
                    !MatchesOwnedControlAttachment(retained, target, networkId) ||
                    !MatchesEntityControlSession(expectedController, expectedControllerSession) ||
                    !MatchesEntityControlSession(recipient, recipientSession) ||
                    target.Controller != null)
                {
                    result = new EntityControlResult(
                        networkId,
                        EntityControlOutcome.Unconfirmed,
                        "Handoff stopped after revocation because the entity, controller or sessions changed; assignment was not attempted.",
                        true,
                        null);
                    return false;
                }
            }
            // Set again so an exception thrown by the assignment is reported as Unconfirmed even
            // when no revocation happened.
            invoked = true;
            target.AssignControl(recipient, null);

            // Success needs the same owned attachment, the recipient session still live, and the
            // entity's controller resolving to the recipient's connection.
            if (CheckContext() != WorldReadStatus.Success ||
                !MatchesOwnedControlAttachment(retained, target, networkId) ||
                !MatchesEntityControlSession(recipient, recipientSession) ||
                !SameControlConnection(target.Controller, recipient))
            {
                result = new EntityControlResult(
                    networkId,
                    EntityControlOutcome.Unconfirmed,
                    "Assignment returned but the same owned attachment and requested live controller could not be confirmed.",
                    true,
                    null);
                return false;
            }
            result = new EntityControlResult(
                networkId,
                EntityControlOutcome.Assigned,
                "Native assignment returned and the same server-owned attachment has the requested live controller.",
                true,
                null);
            return true;
        }
        catch (Exception error)
        {
            result = new EntityControlResult(
                networkId,
                invoked ? EntityControlOutcome.Unconfirmed : EntityControlOutcome.Rejected,
                invoked
                    ? "Control handoff or post-call observation faulted; native effects may be partial."
                    : "Pre-call validation faulted; native control was not changed.",
                invoked,
                error.GetType().FullName);
            return false;
        }
        finally
        {
            if (reading)
                _changingEntityControl = false;
            GC.KeepAlive(retained);
            GC.KeepAlive(target);
            GC.KeepAlive(expectedController);
            GC.KeepAlive(recipient);
        }
    }

    /// <summary>
    /// True only when both sides are non-null and alive and share a native pointer and connection
    /// id; a null on either side is false.
    /// </summary>
    private static bool SameControlConnection(BoltConnection left, BoltConnection right) =>
        left != null && right != null && !left.WasCollected && !right.WasCollected &&
        left.Pointer == right.Pointer && left.ConnectionId == right.ConnectionId;

    /// <summary>
    /// The connection must map back to the very same session object, and its UDP connection must be
    /// Connected with the same connection id.
    /// </summary>
    private static bool MatchesEntityControlSession(BoltConnection connection, ServerSession session)
    {
        if (session == null || connection == null || connection.WasCollected ||
            !ReferenceEquals(ServerSessions.ResolveObserved(connection), session))
        {
            return false;
        }
        var udpConnection = connection._udp;
        return udpConnection != null && !udpConnection.WasCollected &&
            udpConnection.ConnectionId == connection.ConnectionId &&
            udpConnection.State == UdpConnectionState.Connected;
    }

    /// <summary>
    /// Adds server ownership on both wrappers and a null Source to the attachment match.
    /// </summary>
    private static bool MatchesOwnedControlAttachment(
        BoltEntity entity,
        Entity attachment,
        DortelioNetworkId networkId) =>
        MatchesEntityControlAttachment(entity, attachment, networkId) &&
        entity.isOwner && attachment.IsOwner && attachment.Source == null;

    /// <summary>
    /// Checks the retained wrappers, then looks the id up again and requires the same native
    /// BoltEntity and inner Entity pointers. This catches an id that now resolves to a different
    /// entity.
    /// </summary>
    private static bool MatchesEntityControlAttachment(
        BoltEntity retained,
        Entity attachment,
        DortelioNetworkId networkId)
    {
        if (retained == null || retained.WasCollected || !retained || !retained.isAttached ||
            attachment == null || attachment.WasCollected || !attachment.IsAttached ||
            retained.networkId.PackedValue != networkId ||
            attachment.NetworkId.PackedValue != networkId)
        {
            return false;
        }
        var current = BoltNetwork.FindEntity(new NativeNetworkId(networkId));
        if (current == null || current.WasCollected || !current || !current.isAttached ||
            current.Pointer != retained.Pointer || current.networkId.PackedValue != networkId)
        {
            return false;
        }
        Entity currentAttachment = current._entity;
        return currentAttachment != null && !currentAttachment.WasCollected &&
            currentAttachment.Pointer == attachment.Pointer;
    }

    /// <summary>
    /// The first caller's thread becomes the owner. Once the field is non-zero, later calls change
    /// nothing.
    /// </summary>
    internal static void Initialize()
    {
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);
    }

    public static bool IsServerActive =>
        BoltNetwork.isRunning && BoltNetwork.isServer &&
        global::Sons.Multiplayer.GameServerManager.HasDedicatedState;

    /// <summary>
    /// Reads the player entity for a live session. The session match is checked both before and
    /// after capture, so a snapshot whose binding changed meanwhile is discarded.
    /// </summary>
    public static bool TryReadPlayer(
        ServerSession session,
        out EntitySnapshot snapshot,
        out WorldReadStatus status)
    {
        snapshot = null;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            if (!ServerSessions.HooksInstalled)
            {
                status = WorldReadStatus.Unavailable;
                return false;
            }
            var connection = ServerSessions.ResolveCurrent(session);
            if (connection == null)
            {
                // Hooks were installed just above, so this is SessionUnavailable unless the hooks
                // were removed in between.
                status = ServerSessions.HooksInstalled
                    ? WorldReadStatus.SessionUnavailable
                    : WorldReadStatus.Unavailable;
                return false;
            }
            var entity = global::Sons.Multiplayer.MultiplayerUtilities.GetEntityFromBoltConnectionForServer(connection);
            // Capture runs only when the entity belongs to this session; otherwise captured stays
            // null and the result is EntityUnavailable.
            var captured = MatchesPlayerSession(entity, connection, session) ? Capture(entity) : null;
            if (!ServerSessions.HooksInstalled)
            {
                status = WorldReadStatus.Unavailable;
                return false;
            }
            if (captured == null)
            {
                status = WorldReadStatus.EntityUnavailable;
                return false;
            }
            if (!MatchesPlayerSession(entity, connection, session))
            {
                status = WorldReadStatus.SessionUnavailable;
                return false;
            }
            snapshot = captured;
            status = WorldReadStatus.Success;
            return true;
        }
        catch (Exception error) { status = WorldReadStatus.Failed; ReportFailure(error); return false; }
    }

    /// <summary>
    /// Passing the id to Capture makes it reject an entity whose own packed id differs from the
    /// requested one.
    /// </summary>
    public static bool TryReadEntity(
        ulong networkId,
        out EntitySnapshot snapshot,
        out WorldReadStatus status)
    {
        snapshot = null;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            var entity = BoltNetwork.FindEntity(new NativeNetworkId(networkId));
            snapshot = Capture(entity, networkId);
            status = snapshot == null ? WorldReadStatus.EntityUnavailable : WorldReadStatus.Success;
            return snapshot != null;
        }
        catch (Exception error) { status = WorldReadStatus.Failed; ReportFailure(error); return false; }
    }

    /// <summary>
    /// Returns true as soon as the context passes, whatever the lookup found; the description holds
    /// what InteractionDescription.Capture produced, and status stays Success.
    /// </summary>
    public static bool TryDescribeEntity(
        ulong networkId,
        out InteractionDescription description,
        out WorldReadStatus status)
    {
        description = InteractionDescription.Unread;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            var entity = BoltNetwork.FindEntity(new NativeNetworkId(networkId));
            description = InteractionDescription.Capture(entity);
            return true;
        }
        catch (Exception error)
        {
            status = WorldReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Reads up to MaximumEntityBatchEntries ids, one by one. Failures of single ids are kept in
    /// each item's status, and the batch itself still returns true.
    /// </summary>
    public static bool TryReadEntities(
        IReadOnlyList<ulong> networkIds,
        out EntityBatchSnapshot snapshot,
        out WorldReadStatus status)
    {
        snapshot = null;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            if (networkIds == null)
            {
                status = WorldReadStatus.InvalidQuery;
                return false;
            }
            var requested = networkIds.Count;
            // Example: 200 ids gives read 128 and requested 200, so the snapshot can report that
            // it was truncated.
            var read = Math.Min(requested, MaximumEntityBatchEntries);
            var copy = new ulong[read];
            // The ids are copied before any entity is read, so each list element is read exactly
            // once.
            for (var index = 0; index < read; index++) copy[index] = networkIds[index];
            var results = new EntityReadResult[read];
            for (var index = 0; index < read; index++)
            {
                TryReadEntity(copy[index], out var entity, out var itemStatus);
                results[index] = new EntityReadResult(copy[index], entity, itemStatus);
            }
            snapshot = new EntityBatchSnapshot(requested, results);
            status = snapshot.Truncated ? WorldReadStatus.Truncated : WorldReadStatus.Success;
            return true;
        }
        catch (Exception error) { status = WorldReadStatus.Failed; ReportFailure(error); return false; }
    }

    /// <summary>
    /// Checks run in a fixed order: not initialized gives Unavailable, another thread gives
    /// WrongThread, and no active server gives NotServer.
    /// </summary>
    private static WorldReadStatus CheckContext()
    {
        var owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0) return WorldReadStatus.Unavailable;
        if (Environment.CurrentManagedThreadId != owner) return WorldReadStatus.WrongThread;
        if (!IsServerActive) return WorldReadStatus.NotServer;
        return WorldReadStatus.Success;
    }

    private static EntitySnapshot Capture(
        BoltEntity entity, ulong? expectedNetworkId = null,
        BoltConnection expectedSource = null)
    {
        return TryCapture(entity, expectedNetworkId, expectedSource, out var observation)
            ? observation.ToSnapshot() : null;
    }

    /// <summary>
    /// Fills an observation only for an attached live entity with a live transform. An expected id
    /// or source, when given, must match, and a source is matched by pointer and connection id.
    /// </summary>
    private static bool TryCapture(
        BoltEntity entity,
        ulong? expectedNetworkId,
        BoltConnection expectedSource,
        out EntityObservation observation)
    {
        observation = default;
        if (entity == null || entity.WasCollected || !entity || !entity.isAttached) return false;
        var networkId = entity.networkId.PackedValue;
        if (expectedNetworkId is { } expected && networkId != expected) return false;
        var source = entity.source;
        if (expectedSource != null &&
            (source == null || source.Pointer != expectedSource.Pointer ||
             source.ConnectionId != expectedSource.ConnectionId)) return false;
        var transform = entity.transform;
        if (transform == null || transform.WasCollected || !transform) return false;
        var controller = entity.controller;
        var sourceConnectionId = source?.ConnectionId;
        var controllerConnectionId = controller?.ConnectionId;
        var position = transform.position;
        var rotation = transform.rotation;
        var prefabId = entity.prefabId.Value;
        var isServerOwned = entity.isOwner;
        // Connection ids stay null when there is no source or controller connection.
        var sourceSession = ServerSessions.ResolveSource(source);
        // Reuse the source session when source and controller are the same
        // native connection object.
        var controllerSession = source != null && controller != null &&
                                source.Pointer == controller.Pointer
            ? sourceSession
            : ServerSessions.ResolveSource(controller);
        observation = new EntityObservation(
            networkId,
            prefabId,
            new System.Numerics.Vector3(position.x, position.y, position.z),
            new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w),
            isServerOwned,
            sourceConnectionId,
            controllerConnectionId,
            sourceSession,
            controllerSession);
        return true;
    }

    /// <summary>
    /// Exchange returns the previous value, so only the call that changes it from 0 to 1 writes the
    /// warning. The warning names only the exception type.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server world read failed (" + error.GetType().FullName +
                "). Further read failures will not be logged.");
        }
        catch (Exception)
        {
            // Native logging can be unavailable during shutdown or remote peer removal.
        }
    }

    /// <summary>
    /// Resolves the session's player entity and passes it to CapturePlayerBinding as a remote
    /// binding, which is the false argument.
    /// </summary>
    public static bool TryCapturePlayerBinding(
        ServerSession session,
        out PlayerHandle binding,
        out WorldReadStatus status)
    {
        binding = null;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            if (!ServerSessions.HooksInstalled)
            {
                status = WorldReadStatus.Unavailable;
                return false;
            }
            var connection = ServerSessions.ResolveCurrent(session);
            if (connection == null)
            {
                status = WorldReadStatus.SessionUnavailable;
                return false;
            }
            var entity = global::Sons.Multiplayer.MultiplayerUtilities
                .GetEntityFromBoltConnectionForServer(connection);
            return CapturePlayerBinding(
                entity, connection, session, false, out binding, out status);
        }
        catch (Exception error) { status = WorldReadStatus.Failed; ReportFailure(error); return false; }
    }

    public static bool TryCaptureLocalPlayerBinding(
        out PlayerHandle binding,
        out WorldReadStatus status)
    {
        binding = null;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success) return false;
            // A dedicated server has no local player, so no binding can be made.
            if (global::Sons.Multiplayer.GameServerManager.IsDedicatedServer)
            {
                status = WorldReadStatus.EntityUnavailable;
                return false;
            }
            return CapturePlayerBinding(
                LocalPlayer.Entity, null, null, true, out binding, out status);
        }
        catch (Exception error) { status = WorldReadStatus.Failed; ReportFailure(error); return false; }
    }

    public static bool TryReadPlayerBinding(
        PlayerHandle binding,
        out EntitySnapshot snapshot,
        out WorldReadStatus status)
    {
        return TryReadPlayerBindingCore(binding, true, out snapshot, out status);
    }

    /// <summary>
    /// Runs the same checks as TryReadPlayerBinding but does not build a snapshot.
    /// </summary>
    public static bool TryValidatePlayerBinding(
        PlayerHandle binding,
        out WorldReadStatus status)
    {
        return TryReadPlayerBindingCore(binding, false, out _, out status);
    }

    /// <summary>
    /// Checks that a binding still refers to the same attached player and session. A binding that
    /// can no longer match is retired, and a binding whose session is missing right now is
    /// rejected.
    /// </summary>
    private static bool TryReadPlayerBindingCore(
        PlayerHandle binding,
        bool includeSnapshot,
        out EntitySnapshot snapshot,
        out WorldReadStatus status)
    {
        snapshot = null;
        try
        {
            status = CheckContext();
            if (status != WorldReadStatus.Success)
            {
                // Called on every context failure before returning, so RetireAfterBoltStop sees
                // the failed status.
                RetireAfterBoltStop(binding, status);
                return false;
            }
            // A null or already retired binding answers BindingChanged and nothing is read.
            if (binding == null || binding.IsRetired)
            {
                status = WorldReadStatus.BindingChanged;
                return false;
            }

            BoltConnection connection = null;
            BoltEntity entity;
            if (binding.IsLocalPlayer)
            {
                if (global::Sons.Multiplayer.GameServerManager.IsDedicatedServer)
                    return RetirePlayerBinding(binding, out status);
                entity = LocalPlayer.Entity;
            }
            else
            {
                if (!ServerSessions.HooksInstalled)
                    return RejectPlayerBinding(
                        binding, WorldReadStatus.Unavailable, out status);
                connection = ServerSessions.ResolveCurrent(binding.PlayerSession);
                if (connection == null)
                    return RejectPlayerBinding(
                        binding, WorldReadStatus.SessionUnavailable, out status);
                entity = global::Sons.Multiplayer.MultiplayerUtilities
                    .GetEntityFromBoltConnectionForServer(connection);
            }
            // The attachment and session checks run here and again after capture, so a change
            // while the fields were being read is not reported as Success.
            if (!MatchesPlayerAttachment(binding, entity))
                return RejectPlayerAttachment(binding, entity, out status);
            if (!binding.IsLocalPlayer &&
                !MatchesPlayerSession(entity, connection, binding.PlayerSession))
                return RejectPlayerSession(binding, out status);
            // The binding is a structural key; the current position and
            // rotation are read fresh rather than compared against it.
            if (!TryCapture(entity, binding.NetworkId, null, out var observation) ||
                (binding.IsLocalPlayer &&
                 (!observation.IsServerOwned || observation.SourceConnectionId.HasValue)))
            {
                return RetirePlayerBinding(binding, out status);
            }
            EntitySnapshot captured = includeSnapshot
                ? observation.ToSnapshot()
                : null;
            // A different non-null source session means another player now owns the entity, so the
            // binding is retired. A null source session is only rejected with SessionUnavailable.
            if (!ReferenceEquals(observation.SourceSession, binding.SourceSession))
            {
                return observation.SourceSession != null
                    ? RetirePlayerBinding(binding, out status)
                    : RejectPlayerBinding(
                        binding, WorldReadStatus.SessionUnavailable, out status);
            }
            if (!MatchesPlayerAttachment(binding, entity))
                return RejectPlayerAttachment(binding, entity, out status);
            if (!binding.IsLocalPlayer &&
                !MatchesPlayerSession(entity, connection, binding.PlayerSession))
                return RejectPlayerSession(binding, out status);
            snapshot = captured;
            status = WorldReadStatus.Success;
            return true;
        }
        catch (Exception error)
        {
            // An exception retires the binding through RetireEndedPlayerBinding before Failed is
            // reported.
            RetireEndedPlayerBinding(binding);
            status = WorldReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }
}
