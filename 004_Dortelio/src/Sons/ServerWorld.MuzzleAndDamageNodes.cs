/*
 * Checks collision and damage queries against players in a networked world. It reads Unity physics
 * and IL2CPP game objects twice around each query and rejects the result if anything differs
 * between the two reads. TryCheckPlayerMuzzleClearance finds a remote player's body capsule,
 * overlaps from that body to the muzzle and from the muzzle to the origin, and reports whether
 * every overlapping collider routes damage to that same player. Damage-node snapshots are captured
 * from a ray hit or a melee request, and are later rechecked by rebuilding them and comparing
 * route and observation. Reads share the static _collisionReading, _collisionSynced and
 * _muzzleOverlaps, and each reserves through ReserveCollisionRead inside a captured world and
 * frame.
 */
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Sons.Item;
using Sons.Multiplayer.Client;
using Sons.Physics;
using Sons.Save;
using Sons.StatSystem;
using Sons.Weapon;
using TheForest.Utils;
using UdpKit;
using UnityEngine;
using JsonFormatting = Newtonsoft.Json.Formatting;
using Object = UnityEngine.Object;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    /// <summary>
    /// Returns true only when the whole check completed; clear then says whether both overlaps
    /// found nothing but this player's own damage routing. On any other path the return is false,
    /// status names the stage that failed, and clear stays false. The player's body and pose are
    /// read at the start and again at the end, and any exact difference gives CollisionChanged.
    /// Local players are refused because the body lookup searches for CoopPlayerRemoteSetup
    /// components.
    /// </summary>
    public static bool TryCheckPlayerMuzzleClearance(
        PlayerHandle binding,
        System.Numerics.Vector3 muzzle,
        System.Numerics.Vector3 origin,
        float radius,
        float maximumDistance,
        int layerMask,
        CollisionTriggers triggers,
        out bool clear,
        out CollisionReadStatus status)
    {
        // Defaults are set first so every early return, including the exception path, leaves clear
        // false.
        clear = false;
        status = CollisionReadStatus.Unavailable;
        // Records whether this call raised _collisionReading, so the finally block only lowers a
        // flag this call set.
        var reading = false;
        try
        {
            // The captured world and frame are the reference for every later currency check in
            // this method.
            if (!TryCollisionContext(
                    out var capturedWorld, out var capturedFrame, out status))
                return false;
            // && binds tighter than ||, so the last two comparisons form one clause: triggers must
            // be Ignore or Collide. Radius must be positive and no larger than maximumDistance,
            // for example radius 0.5 with maximum 3 passes and radius 4 with maximum 3 fails.
            if (binding == null || !Finite(muzzle) || !Finite(origin)
                || !float.IsFinite(radius) || !float.IsFinite(maximumDistance)
                || radius <= 0f || maximumDistance <= 0f || radius > maximumDistance
                || layerMask == 0
                || triggers != CollisionTriggers.Ignore
                && triggers != CollisionTriggers.Collide)
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }
            if (binding.IsLocalPlayer)
            {
                status = CollisionReadStatus.UnsupportedProfile;
                return false;
            }
            // The reservation must succeed before the flag is raised; otherwise the finally block
            // would not reset it.
            if (!ReserveCollisionRead(capturedWorld, capturedFrame, out status))
                return false;
            reading = _collisionReading = true;

            // First pose snapshot; its position and rotation are compared exactly with a second
            // read near the end.
            if (!TryReadPlayerBinding(binding, out var firstPlayer,
                    out var playerStatus))
                return CollisionBindingFailed(playerStatus, out status);
            // When Unity does not auto-sync transforms, one explicit sync is made while
            // _collisionSynced is false, so the overlaps use current collider positions.
            if (!_collisionSynced)
            {
                if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
                _collisionSynced = true;
            }
            if (!Physics.defaultPhysicsScene.IsValid())
                return CollisionUnavailable(out status);
            // First body read; its setup, collider and bounds centre are compared with a second
            // read after the overlaps.
            if (!TryMuzzleBody(binding, out var firstSetup,
                    out var firstBody, out var firstCenter, out status))
                return false;
            // The player position, muzzle and origin must all lie within maximumDistance of the
            // body centre. Example: centre (0,1,0), muzzle (0,1,2.5), maximum 3 gives 6.25 <= 9
            // and passes.
            if (!MuzzleWithinDistance(firstCenter, firstPlayer.Position,
                    maximumDistance)
                || !MuzzleWithinDistance(firstCenter, muzzle, maximumDistance)
                || !MuzzleWithinDistance(firstCenter, origin, maximumDistance))
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }
            // The shared overlap buffer is created once and reused by every later call.
            _muzzleOverlaps ??= new Il2CppReferenceArray<Collider>(MaximumMuzzleOverlaps);
            var first = new Vector3(muzzle.X, muzzle.Y, muzzle.Z);
            var ray = new Vector3(origin.X, origin.Y, origin.Z);
            // The first overlap sweeps from the body centre to the muzzle. It becomes a sphere
            // when the two points are equal.
            if (!ReadMuzzleOverlap(firstCenter, first, radius, layerMask,
                    triggers, binding, firstBody, out var firstClear,
                    out status)) return false;
            // Defaults to true, so when muzzle equals origin the first overlap alone decides
            // clear.
            var rayClear = true;
            // The second sweep from muzzle to origin is a separate physics read, so the context is
            // checked again and a new reservation is taken first.
            if (!muzzle.Equals(origin))
            {
                if (!CollisionContextCurrent(capturedWorld, capturedFrame))
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }
                if (!ReserveCollisionRead(capturedWorld, capturedFrame,
                        out status)) return false;
                if (!ReadMuzzleOverlap(first, ray, radius, layerMask, triggers,
                        binding, firstBody, out rayClear, out status))
                    return false;
            }
            // Second body read; a different setup, collider or even a slightly moved centre counts
            // as a change.
            if (!TryMuzzleBody(binding, out var lastSetup, out var lastBody,
                    out var lastCenter, out status)) return false;
            if (!SameBallisticObject(firstSetup, lastSetup)
                || !SameBallisticObject(firstBody, lastBody)
                || !firstCenter.Equals(lastCenter))
                return CollisionChanged(out status);
            if (!TryReadPlayerBinding(binding, out var lastPlayer,
                    out playerStatus))
                return CollisionBindingFailed(playerStatus, out status);
            if (!firstPlayer.Position.Equals(lastPlayer.Position)
                || !firstPlayer.Rotation.Equals(lastPlayer.Rotation))
                return CollisionChanged(out status);
            if (!CollisionContextCurrent(capturedWorld, capturedFrame))
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }

            // Both overlaps must be clear.
            clear = firstClear && rayClear;
            status = CollisionReadStatus.Success;
            return true;
        }
        catch (Exception ex)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(ex);
            return false;
        }
        finally { if (reading) _collisionReading = false; }
    }

    /// <summary>
    /// Finds the body capsule of a remote player and outputs its world bounds centre. Status is
    /// BindingChanged if the binding no longer matches its player object, and UnsupportedProfile
    /// for the later failures. Exactly one CoopPlayerRemoteSetup under the player may match the
    /// binding's entity.
    /// </summary>
    private static bool TryMuzzleBody(
        PlayerHandle binding,
        out CoopPlayerRemoteSetup setup,
        out CapsuleCollider body,
        out Vector3 center,
        out CollisionReadStatus status)
    {
        setup = null; body = null; center = default;
        status = CollisionReadStatus.BindingChanged;
        if (!MatchesPlayerAttachment(binding, binding.Player)) return false;
        status = CollisionReadStatus.UnsupportedProfile;
        // Inactive children are included. More than 32 results are refused with LimitReached
        // before any are examined.
        var setups = binding.Player.GetComponentsInChildren<CoopPlayerRemoteSetup>(true);
        if (setups == null || setups.WasCollected) return false;
        if (setups.Length > 32)
        {
            status = CollisionReadStatus.LimitReached;
            return false;
        }
        for (var index = 0; index < setups.Length; index++)
        {
            var candidate = setups[index];
            // A dead candidate aborts the whole lookup instead of being skipped. A second matching
            // setup also fails, because the body would be ambiguous.
            if (!LiveBallisticObject(candidate)) return false;
            if (!MatchesPlayerAttachment(binding, candidate._entity)) continue;
            if (setup != null) return false;
            setup = candidate;
        }
        if (setup == null) return false;
        body = setup._bodyDamageCollider
            ?.TryCast<CapsuleCollider>();
        // The capsule must itself sit under the binding's entity, not only its setup.
        if (!LiveCollider(body) || !MatchesPlayerAttachment(
                binding, CollisionAncestor(body))) return false;
        var bounds = body.bounds;
        var extents = bounds.extents;
        center = bounds.center;
        // Degenerate bodies are refused: every bounds extent, the radius and the height must be
        // finite and above zero.
        return Finite(center) && Finite(extents) && extents.x > 0f
               && extents.y > 0f && extents.z > 0f && float.IsFinite(body.radius)
               && body.radius > 0f && float.IsFinite(body.height)
               && body.height > 0f;
    }

    /// <summary>
    /// Squared distance is computed in double, so large coordinates cannot overflow float before
    /// the comparison. The boundary is inclusive. A non-finite point fails; the centre is not
    /// rechecked here.
    /// </summary>
    private static bool MuzzleWithinDistance(
        Vector3 center, System.Numerics.Vector3 point, float maximum)
    {
        if (!Finite(point)) return false;
        var dx = (double)center.x - point.X;
        var dy = (double)center.y - point.Y;
        var dz = (double)center.z - point.Z;
        return dx * dx + dy * dy + dz * dz
               <= (double)maximum * maximum;
    }

    /// <summary>
    /// Runs one overlap, a sphere when start equals end and a capsule otherwise, then classifies
    /// every collider it returns. Colliders that are not this player's, or that lack a matching
    /// damage route, set clear to false but scanning goes on. The player's own body capsule is
    /// skipped. Any collider or receiver that changes while being read ends the call with false
    /// instead.
    /// </summary>
    private static bool ReadMuzzleOverlap(
        Vector3 start,
        Vector3 end,
        float radius,
        int layerMask,
        CollisionTriggers triggers,
        PlayerHandle binding,
        CapsuleCollider body,
        out bool clear,
        out CollisionReadStatus status)
    {
        clear = false;
        // Failed remains the status if Unity reports a negative count.
        status = CollisionReadStatus.Failed;
        var trigger = triggers == CollisionTriggers.Collide
            ? QueryTriggerInteraction.Collide
            : QueryTriggerInteraction.Ignore;
        var count = start.Equals(end)
            ? Physics.OverlapSphereNonAlloc(
                start, radius, _muzzleOverlaps, layerMask, trigger)
            : Physics.OverlapCapsuleNonAlloc(
                start, end, radius, _muzzleOverlaps, layerMask, trigger);
        if (count < 0) return false;
        // A full buffer may have dropped colliders, so a count equal to its length is refused
        // rather than trusted.
        if (count >= MaximumMuzzleOverlaps)
        {
            status = CollisionReadStatus.BufferFull;
            return false;
        }
        var result = true;
        for (var index = 0; index < count; index++)
        {
            var collider = _muzzleOverlaps[index];
            // Each returned collider must still be live, on a layer in the mask, and a trigger
            // only when triggers are allowed.
            if (!MuzzleColliderCurrent(collider, layerMask, triggers))
                return CollisionChanged(out status);
            // A collider attached to another entity makes the path not clear. The loop continues
            // so later colliders still get their change checks.
            if (!MatchesPlayerAttachment(
                    binding, CollisionAncestor(collider)))
            {
                result = false;
                continue;
            }
            if (SameBallisticObject(collider, body)) continue;

            // Receivers are looked up on the attached rigidbody's transform when it is live, and
            // on the collider's own transform otherwise.
            var rigidbody = collider.attachedRigidbody;
            var transform = LiveBallisticObject(rigidbody)
                ? rigidbody.transform
                : collider.transform;
            if (!LiveBallisticObject(transform))
                return CollisionChanged(out status);
            // Exactly one IImpactReceiver is required; zero or several leaves receiver null and
            // the path not clear.
            var receivers = transform.GetComponents<IImpactReceiver>();
            var receiver = receivers != null && !receivers.WasCollected
                           && receivers.Length == 1 ? receivers[0] : null;
            // The receiver must route to this player, and the route's DirectNode must own this
            // exact collider.
            if (receiver == null || receiver.WasCollected
                || !TryReadPlayerImpactRoute(receiver, binding,
                    out var route, out _) || !LiveBallisticObject(route.DirectNode)
                || !SameBallisticObject(route.DirectNode._collider, collider))
            {
                result = false;
                continue;
            }

            // Everything is read a second time. A difference here is a mid-read change and aborts
            // with ReceiverChanged, rather than only marking the path not clear.
            var currentReceivers = transform.GetComponents<IImpactReceiver>();
            var currentRigidbody = collider.attachedRigidbody;
            var currentTransform = LiveBallisticObject(currentRigidbody)
                ? currentRigidbody.transform
                : collider.transform;
            var currentReceiver = SameBallisticObject(
                                      transform, currentTransform)
                                  && currentReceivers != null
                                  && !currentReceivers.WasCollected
                                  && currentReceivers.Length == 1
                ? currentReceivers[0] : null;
            if (currentReceiver == null || currentReceiver.WasCollected
                || !TryReadPlayerImpactRoute(currentReceiver, binding,
                    out var current, out _) || !route.Matches(current)
                || !LiveBallisticObject(current.DirectNode)
                || !SameBallisticObject(current.DirectNode._collider, collider)
                || !MuzzleColliderCurrent(collider, layerMask, triggers)
                || !MatchesPlayerAttachment(binding, CollisionAncestor(collider)))
            {
                status = CollisionReadStatus.ReceiverChanged;
                return false;
            }
        }
        clear = result;
        status = CollisionReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Example: a collider on layer 9 passes a mask of 0x200 because bit 9 is set. A trigger
    /// collider passes only when triggers is Collide.
    /// </summary>
    private static bool MuzzleColliderCurrent(
        Collider collider, int layerMask, CollisionTriggers triggers)
    {
        if (!LiveCollider(collider)) return false;
        var layer = collider.gameObject.layer;
        return layer >= 0 && layer < 32
               && (layerMask & (1 << layer)) != 0
               && (triggers == CollisionTriggers.Collide
                   || !collider.isTrigger);
    }

    /// <summary>
    /// Resolves the route from a hit's surface transform. Zero receivers gives ReceiverUnavailable
    /// and more than one gives ReceiverAmbiguous.
    /// </summary>
    private static bool TryReadPlayerImpactRoute(
        CollisionHit hit,
        PlayerHandle binding,
        out PlayerImpactRoute route,
        out CollisionReadStatus status)
    {
        route = default;
        status = CollisionReadStatus.ReceiverUnavailable;
        var receivers = hit.SurfaceTransform
            .GetComponents<IImpactReceiver>();
        if (receivers == null || receivers.WasCollected) return false;
        var surfaceNodes = receivers.Length;
        if (surfaceNodes == 0) return false;
        if (surfaceNodes != 1)
        {
            status = CollisionReadStatus.ReceiverAmbiguous;
            return false;
        }
        var receiver = receivers[0];
        return receiver != null && !receiver.WasCollected
               && TryReadPlayerImpactRoute(
                   receiver, binding, out route, out status);
    }

    /// <summary>
    /// Two receiver shapes are accepted. In the first, a DamageNode's single impact callback is
    /// DamageController.OnImpact and its target is the controller. In the second, the receiver is
    /// the DamageController itself and no node callback exists. The controller's single callback
    /// must then be PlayerStats.OnImpact on LocalPlayer.Stats for a local binding, or
    /// BoltPlayerSetup.SendPlayerHit on a setup whose entity matches the binding. Both delegates go
    /// into the route so PlayerImpactRoute.Matches can compare them later.
    /// </summary>
    private static bool TryReadPlayerImpactRoute(
        IImpactReceiver receiver,
        PlayerHandle binding,
        out PlayerImpactRoute route,
        out CollisionReadStatus status)
    {
        route = default;
        status = CollisionReadStatus.ReceiverUnsupported;

        DamageCallbackMono node;
        DamageController controller;
        Il2CppSystem.Delegate nodeCallback = null;
        var directNode = receiver.TryCast<DamageNode>();
        if (directNode != null)
        {
            node = directNode;
            if (!LiveBallisticObject(directNode) || !TryReadImpactCallback(
                    directNode, out nodeCallback, out status)) return false;
            if (!IsImpactMethod<DamageController>(nodeCallback, "OnImpact"))
            {
                status = CollisionReadStatus.ReceiverUnsupported;
                return false;
            }
            controller = nodeCallback.Target?.TryCast<DamageController>();
        }
        else
        {
            // A receiver that is neither shape gives a null controller here, which the liveness
            // check below turns into ReceiverUnsupported.
            controller = receiver.TryCast<DamageController>();
            node = controller;
        }
        if (!LiveBallisticObject(controller))
        {
            status = CollisionReadStatus.ReceiverUnsupported;
            return false;
        }
        if (!TryReadImpactCallback(controller, out var callback, out status))
            return false;

        Object playerOwner;
        if (binding.IsLocalPlayer)
        {
            if (!IsImpactMethod<PlayerStats>(callback, "OnImpact"))
            {
                status = CollisionReadStatus.ReceiverUnsupported;
                return false;
            }
            var stats = callback.Target?.TryCast<PlayerStats>();
            // The stats must be the local player's own and must point back at this same
            // controller, otherwise the hit belongs to someone else.
            if (!SameBallisticObject(stats, LocalPlayer.Stats)
                || !SameBallisticObject(stats._damageController,
                    controller))
            {
                status = CollisionReadStatus.PlayerMismatch;
                return false;
            }
            playerOwner = stats;
        }
        else
        {
            if (!IsImpactMethod<BoltPlayerSetup>(
                    callback, "SendPlayerHit"))
            {
                status = CollisionReadStatus.ReceiverUnsupported;
                return false;
            }
            var setup = callback.Target?.TryCast<BoltPlayerSetup>();
            if (!LiveBallisticObject(setup)
                || !SameBallisticObject(setup._damageController, controller)
                || !MatchesPlayerAttachment(binding, setup._entity))
            {
                status = CollisionReadStatus.PlayerMismatch;
                return false;
            }
            playerOwner = setup;
        }
        route = new PlayerImpactRoute(
            node, controller, playerOwner, nodeCallback, callback);
        status = CollisionReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Reads the single delegate in _impactReceivers. When its delegates list is null, it is one
    /// plain delegate and is returned as is. Otherwise the list must hold exactly one entry: zero
    /// gives ReceiverUnavailable, more gives ReceiverAmbiguous. That entry must not carry a nested
    /// invocation list of its own.
    /// </summary>
    private static bool TryReadImpactCallback(
        DamageCallbackMono source,
        out Il2CppSystem.Delegate callback,
        out CollisionReadStatus status)
    {
        callback = null;
        status = CollisionReadStatus.ReceiverUnavailable;
        var callbacks = source._impactReceivers;
        if (callbacks == null || callbacks.WasCollected) return false;
        var callbackList = callbacks.delegates;
        if (callbackList == null)
        {
            callback = callbacks;
            status = CollisionReadStatus.Success;
            return true;
        }
        if (callbackList.WasCollected) return false;
        var slots = callbackList.Length;
        if (slots == 0) return false;
        if (slots != 1)
        {
            status = CollisionReadStatus.ReceiverAmbiguous;
            return false;
        }
        callback = callbackList[0];
        if (callback == null || callback.WasCollected) return false;
        var multicast = callback.TryCast<Il2CppSystem.MulticastDelegate>();
        if (multicast != null && multicast.delegates != null)
        {
            status = CollisionReadStatus.ReceiverUnsupported;
            return false;
        }
        status = CollisionReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Matches by method name and by the declaring type's IL2CPP class pointer, compared with
    /// Il2CppType.Of&lt;T&gt;. Overloads sharing the name on T are not told apart.
    /// </summary>
    private static bool IsImpactMethod<T>(
        Il2CppSystem.Delegate callback, string name)
        where T : Il2CppObjectBase
    {
        var method = callback.Method;
        if (method == null || method.WasCollected || method.Name != name)
            return false;
        var declaringType = method.DeclaringType;
        return declaringType != null && !declaringType.WasCollected
               && declaringType.Pointer
               == Il2CppType.Of<T>().Pointer;
    }

    /// <summary>
    /// Two nulls count as the same. Otherwise both must be alive and point to the same native
    /// delegate.
    /// </summary>
    private static bool SameImpactDelegate(
        Il2CppSystem.Delegate first, Il2CppSystem.Delegate second)
    {
        return first == null
            ? second == null
            : second != null && !first.WasCollected && !second.WasCollected
                             && first.Pointer == second.Pointer;
    }

    /// <summary>
    /// Captures a snapshot from a ray hit; the status comes from TryMatchHitPlayerCore on failure.
    /// </summary>
    public static bool TryReadHitPlayerDamageNode(
        CollisionHit hit,
        PlayerHandle binding,
        out PlayerDamageNodeSnapshot snapshot,
        out CollisionReadStatus status)
    {
        snapshot = null;
        if (!TryMatchHitPlayerCore(hit, binding, true, true,
                out _, out var observation,
                out var route, out status)) return false;
        snapshot = new PlayerDamageNodeSnapshot(observation, route);
        return true;
    }

    /// <summary>
    /// Status is set before each stage so a false return names the stage. The current snapshot must
    /// still be current, and its node identity and route must equal the original's. Staleness is
    /// judged by the current snapshot's own world and frame.
    /// </summary>
    public static bool IsSamePlayerDamageNode(
        PlayerDamageNodeSnapshot original,
        PlayerDamageNodeSnapshot current,
        out CollisionReadStatus status)
    {
        status = CollisionReadStatus.InvalidQuery;
        if (original == null || current == null) return false;
        try
        {
            if (!IsCurrentPlayerDamageNodeSnapshot(current, out status))
                return false;
            status = CollisionReadStatus.ReceiverChanged;
            if (!original.Observation.HasSameNodeIdentity(
                    current.Observation) || !original.Route.Matches(current.Route))
                return false;
            status = CollisionReadStatus.StaleHit;
            if (!CollisionContextCurrent(current.Observation.World,
                    current.Frame)) return false;
            status = CollisionReadStatus.Success;
            return true;
        }
        catch (Exception ex)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Melee snapshots are rechecked on the melee path. Hit snapshots are rebuilt from their stored
    /// hit and binding, and the fresh route and observation must equal the stored ones.
    /// </summary>
    public static bool IsCurrentPlayerDamageNodeSnapshot(
        PlayerDamageNodeSnapshot snapshot, out CollisionReadStatus status)
    {
        status = CollisionReadStatus.InvalidQuery;
        if (snapshot == null) return false;
        try
        {
            var observation = snapshot.Observation;
            if (observation.MeleeRequest != null)
                return IsCurrentMeleePlayerDamageNodeSnapshot(snapshot, out status);
            if (!TryMatchHitPlayerCore(observation.Hit, observation.Binding,
                    true, true, out _, out var fresh,
                    out var route, out status)) return false;
            status = CollisionReadStatus.ReceiverChanged;
            if (!snapshot.Route.Matches(route)
                || !observation.Matches(fresh)) return false;
            status = CollisionReadStatus.StaleHit;
            if (!CollisionContextCurrent(observation.Hit.World,
                    observation.Frame)) return false;
            status = CollisionReadStatus.Success;
            return true;
        }
        catch (Exception ex)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(ex);
            return false;
        }
    }

    internal static BoltEntity GetMeleeContactEntity(Collider collider)
    {
        return CollisionAncestor(collider);
    }

    /// <summary>
    /// The request's world and frame must equal the captured context. The route is read before and
    /// after TryCaptureMelee and the two reads must match. The binding is validated at both ends,
    /// and the request collider must still sit under the bound player. The snapshot keeps the first
    /// route.
    /// </summary>
    internal static bool TryReadMeleePlayerDamageNode(
        MeleeImpactRequest request,
        PlayerHandle binding,
        out PlayerDamageNodeSnapshot snapshot,
        out CollisionReadStatus status)
    {
        snapshot = null;
        status = CollisionReadStatus.Unavailable;
        var reading = false;
        try
        {
            if (!TryCollisionContext(out var capturedWorld,
                    out var capturedFrame, out status)) return false;
            if (request == null || capturedWorld != request.World
                || capturedFrame != request.Frame || !request.IsCurrent())
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }
            if (!ReserveCollisionRead(capturedWorld, capturedFrame,
                    out status)) return false;
            reading = _collisionReading = true;
            if (!TryValidatePlayerBinding(binding, out var playerStatus))
                return CollisionBindingFailed(playerStatus, out status);
            if (!TryReadMeleePlayerImpactRoute(request, binding, out var first,
                    out status)) return false;
            if (!DamageNodeObservation.TryCaptureMelee(request, binding,
                    first.DirectNode, out var observation, out status))
                return false;
            if (!TryReadMeleePlayerImpactRoute(request, binding, out var last,
                    out status)) return false;
            if (!first.Matches(last) || !observation.IsCurrent(last.DirectNode))
            {
                status = CollisionReadStatus.ReceiverChanged;
                return false;
            }
            if (!TryValidatePlayerBinding(binding, out playerStatus))
                return CollisionBindingFailed(playerStatus, out status);
            if (!LiveCollider(request.Collider) || !MatchesPlayerAttachment(
                    binding, CollisionAncestor(request.Collider)))
            {
                status = CollisionReadStatus.PlayerMismatch;
                return false;
            }
            if (!CollisionContextCurrent(capturedWorld, capturedFrame)
                || !request.IsCurrent())
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }
            snapshot = new PlayerDamageNodeSnapshot(observation, first);
            status = CollisionReadStatus.Success;
            return true;
        }
        catch (Exception ex)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(ex);
            return false;
        }
        finally { if (reading) _collisionReading = false; }
    }

    /// <summary>
    /// The receiver is searched on the request collider's own GameObject, not a rigidbody
    /// transform. The resolved DirectNode must be the node the request names, otherwise
    /// ReceiverChanged.
    /// </summary>
    private static bool TryReadMeleePlayerImpactRoute(
        MeleeImpactRequest request,
        PlayerHandle binding,
        out PlayerImpactRoute route,
        out CollisionReadStatus status)
    {
        route = default;
        status = CollisionReadStatus.StaleHit;
        if (!request.IsCurrent()) return false;
        status = CollisionReadStatus.PlayerMismatch;
        var collider = request.Collider;
        if (!LiveCollider(collider) || !MatchesPlayerAttachment(
                binding, CollisionAncestor(collider))) return false;
        status = CollisionReadStatus.ReceiverUnavailable;
        var receivers = collider.gameObject
            .GetComponents<IImpactReceiver>();
        if (receivers == null || receivers.WasCollected) return false;
        var directNodes = receivers.Length;
        if (directNodes == 0) return false;
        if (directNodes != 1)
        {
            status = CollisionReadStatus.ReceiverAmbiguous;
            return false;
        }
        var receiver = receivers[0];
        if (receiver == null || receiver.WasCollected) return false;
        if (!TryReadPlayerImpactRoute(
                receiver, binding, out route, out status)) return false;
        status = CollisionReadStatus.ReceiverChanged;
        if (!SameBallisticObject(route.DirectNode, request.Node))
            return false;
        status = CollisionReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Re-runs the full melee read, which also reserves a collision read, then compares the fresh
    /// route and observation with the stored ones.
    /// </summary>
    private static bool IsCurrentMeleePlayerDamageNodeSnapshot(
        PlayerDamageNodeSnapshot snapshot, out CollisionReadStatus status)
    {
        var observation = snapshot.Observation;
        if (!TryReadMeleePlayerDamageNode(observation.MeleeRequest,
                observation.Binding, out var fresh, out status))
            return false;
        status = CollisionReadStatus.ReceiverChanged;
        if (!snapshot.Route.Matches(fresh.Route)
            || !observation.Matches(fresh.Observation)) return false;
        status = CollisionReadStatus.StaleHit;
        if (!CollisionContextCurrent(observation.World, observation.Frame)
            || !observation.MeleeRequest.IsCurrent()) return false;
        status = CollisionReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Walks node to controller to BoltPlayerSetup to entity to Bolt entity, accepting only
    /// entities this peer does not own, and takes the entity's Source connection. Every link is
    /// then read again and compared by pointer, together with the packed network id. Any difference
    /// returns false with connection null.
    /// </summary>
    internal static bool TryReadRemoteMeleeTarget(
        DamageNode node, out BoltConnection connection)
    {
        connection = null;
        if (!LiveBallisticObject(node)
            || !TryReadImpactCallback(node, out var nodeCallback, out _)
            || !IsImpactMethod<DamageController>(nodeCallback, "OnImpact"))
            return false;
        var controller = nodeCallback.Target?.TryCast<DamageController>();
        if (!LiveBallisticObject(controller)
            || !TryReadImpactCallback(
                controller, out var playerCallback, out _)
            || !IsImpactMethod<BoltPlayerSetup>(playerCallback, "SendPlayerHit"))
            return false;
        var setup = playerCallback.Target?.TryCast<BoltPlayerSetup>();
        if (!LiveBallisticObject(setup)
            || !SameBallisticObject(setup._damageController, controller))
            return false;
        var entity = setup._entity;
        if (!LiveBallisticObject(entity) || !entity.isAttached) return false;
        var boltEntity = entity._entity;
        if (boltEntity == null || boltEntity.WasCollected
            || boltEntity.Pointer == IntPtr.Zero || boltEntity.IsOwner
            || !SameBallisticObject(boltEntity.UnityObject, entity))
            return false;
        var remote = boltEntity.Source;
        if (remote == null || remote.WasCollected
            || remote.Pointer == IntPtr.Zero) return false;
        // The packed network id is kept so the second pass can detect an entity that was
        // reassigned.
        var packedNetworkId = boltEntity.NetworkId.PackedValue;

        if (!TryReadImpactCallback(node, out var endNodeCallback, out _)
            || !SameImpactDelegate(nodeCallback, endNodeCallback)
            || !TryReadImpactCallback(
                controller, out var endPlayerCallback, out _)
            || !SameImpactDelegate(playerCallback, endPlayerCallback)
            || !SameMeleeTargetObject(
                nodeCallback.Target, controller)
            || !SameMeleeTargetObject(playerCallback.Target, setup)
            || !LiveBallisticObject(node)
            || !LiveBallisticObject(controller)
            || !LiveBallisticObject(setup)
            || !SameBallisticObject(setup._damageController, controller)
            || !SameBallisticObject(setup._entity, entity)
            || !entity.isAttached
            || !SameMeleeTargetObject(entity._entity, boltEntity)
            || boltEntity.IsOwner
            || !SameBallisticObject(boltEntity.UnityObject, entity)
            || boltEntity.NetworkId.PackedValue != packedNetworkId
            || !SameMeleeTargetObject(boltEntity.Source, remote))
            return false;
        connection = remote;
        return true;
    }

    /// <summary>
    /// Unlike SameImpactDelegate, two nulls are not equal here, and a zero pointer never matches.
    /// </summary>
    private static bool SameMeleeTargetObject(
        Il2CppObjectBase left, Il2CppObjectBase right)
    {
        return left != null && right != null && !left.WasCollected
               && !right.WasCollected
               && left.Pointer != IntPtr.Zero
               && left.Pointer == right.Pointer;
    }
}
