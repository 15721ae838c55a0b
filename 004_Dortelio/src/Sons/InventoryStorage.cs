using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Bolt;
using Crest;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PathologicalGames;
using RedLoader;
using Sons.Crafting.Structures;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.Items.Utils;
using UnityEngine;

namespace Dortelio.Sons;

// Exact identity, one native action, or no action; never try-dispatch, compensate, or reinterpret an event.
internal sealed class InventoryStorage
{
    /// <summary>
    /// Withdrawal and Pickup move one unit from the world to the player and settle on grant
    /// receipts. Deposit and Drop move one unit from the player to the world and settle on removal
    /// receipts. GrantReceipt and RemovalReceipt split the kinds along this line.
    /// </summary>
    internal enum TransferKind
    {
        Withdrawal, Deposit, Pickup, Drop
    }

    /// <summary>
    /// Grant kinds go Reserved, TakingSource, SourceRetiring (pickups only), SourceTaken,
    /// SendAttempted, Committed. Removal kinds go Reserved, RemovalRequested, ApplyingDestination,
    /// WorldApplied, Committed. Cancelled is reachable only from Reserved. Uncertain sets
    /// Unconfirmed at any step and, unlike Committed and Cancelled, does not call Close, so the
    /// transfer keeps its Pending entry, its manager hold and its cursor slot.
    /// </summary>
    internal enum TransferState
    {
        Reserved, RemovalRequested, TakingSource, SourceRetiring, SourceTaken, SendAttempted,
        ApplyingDestination, WorldApplied, Committed, Cancelled, Unconfirmed
    }

    /// <summary>
    /// Route returns Unrelated for events outside the five world event types and Rejected for every
    /// recognised one. Only its detail output tells the rejection reasons apart.
    /// </summary>
    internal enum RequestDisposition
    {
        Unrelated, Rejected, Reserved
    }

    /// <summary>
    /// There is one cursor per authority. LastTransaction records the last registered transaction,
    /// and every new reservation must exceed it, so a transaction number can reserve only once,
    /// even if it is later cancelled. Active is the single unresolved transfer and Router the
    /// single bound router; TryBindRequests refuses while either is set.
    /// </summary>
    private sealed class Cursor
    {
        internal ulong LastTransaction;
        internal InventoryStorage? Active;
        internal RequestRouter? Router;
    }

    /// <summary>
    /// Camera pose captured for one actor in one frame. TryReadInteractionFrame accepts it only
    /// when Actor equals the actor's packed network id, Frame is the current Time.frameCount and
    /// Revision is nonzero. CheckInteraction compares two reads by record equality to detect any
    /// change during its query.
    /// </summary>
    internal readonly record struct InteractionPose(
        ulong Actor,
        int Frame,
        ulong Revision,
        UnityEngine.Vector3 CameraPosition,
        UnityEngine.Quaternion CameraRotation);

    internal delegate bool ReadInteractionPose(out InteractionPose pose);

    /// <summary>
    /// Server-side gate for one actor's world interactions, created only by TryBindRequests. Its
    /// constructor arguments are copied into readonly fields together with the creating thread, the
    /// save-load counter and the instance ids of actor and body. Current() re-checks all of them
    /// before every answer.
    /// </summary>
    internal sealed class RequestRouter(
        PlayerBridge bridge,
        PlayerInventoryAuthority authority,
        BoltEntity actor,
        CapsuleCollider body,
        PlayerCarrierProfile profile,
        ReadInteractionPose readInteractionPose,
        float maximumReach,
        float clearanceRadius,
        int obstructionLayers) : IDisposable
    {
        /// <summary>
        /// A query that fills all 64 slots might have missed further colliders, so CheckClearance
        /// treats count &gt;= 64 as blocked.
        /// </summary>
        private const int MaximumOverlaps = 64;
        /// <summary>
        /// TryDropRadius rejects any prefab carrying more than this many colliders, counting
        /// triggers and disabled ones.
        /// </summary>
        private const int MaximumPrefabColliders = 32;

        /// <summary>
        /// Created on the first clearance check and reused afterwards; CheckClearance nulls the
        /// slots it used in its finally block.
        /// </summary>
        private Il2CppReferenceArray<Collider>? _overlaps;
        /// <summary>
        /// Shared reentrancy flag for CheckClearance and CheckInteraction; a call that arrives
        /// while either is running returns false.
        /// </summary>
        private bool _checking;
        private readonly PlayerCarrierProfile _interactionProfile = profile;
        private readonly ReadInteractionPose _readInteractionPose = readInteractionPose;
        /// <summary>
        /// Inactive, hidden object that is never saved. Its disabled trigger BoxCollider only
        /// supplies a shape for Physics.ComputePenetration, and Overlaps resizes it for each box.
        /// </summary>
        private GameObject? _interactionQueryObject;
        private BoxCollider? _interactionQuery;
        private readonly PlayerBridge _bridge = bridge;
        private readonly PlayerInventoryAuthority _authority = authority;
        private readonly BoltEntity _actor = actor;
        /// <summary>
        /// Instance ids are recorded so that Current() fails when the actor or body reached through
        /// the bridge is a different object instance.
        /// </summary>
        private readonly int _actorInstanceId = actor.GetInstanceID();
        private readonly CapsuleCollider _body = body;
        private readonly int _bodyInstanceId = body.GetInstanceID();
        private readonly float _maximumReach = maximumReach;
        private readonly float _clearanceRadius = clearanceRadius;
        private readonly int _obstructionLayers = obstructionLayers;
        /// <summary>
        /// A call from any other thread, or after SaveLifecycle's BeforeLoadCount has moved on from
        /// the value captured here, makes Current() false for good.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
        /// <summary>
        /// _routing is raised while the authority queues an intent. CanRouteWorldIntent and Route
        /// refuse while it is set, so queuing cannot re-enter routing. Dispose sets _disposed once.
        /// </summary>
        private bool _disposed, _routing;

        /// <summary>
        /// The sweep uses the larger of the prefab's own bounding radius and the configured
        /// clearance. For example, a prefab radius of 0.3 with a clearance of 0.5 sweeps 0.5, while
        /// a prefab radius of 0.8 sweeps 0.8. A prefab without a usable radius fails before any
        /// physics query.
        /// </summary>
        internal bool CheckDrop(Transform prefab, Vector3 position)
        {
            return TryDropRadius(prefab, out var vanilla) && CheckClearance(position, Math.Max(vanilla, _clearanceRadius));
        }

        /// <summary>
        /// Sweeps from the centre of the actor's body bounds to the destination. It succeeds only
        /// when every solid collider hit on the obstruction layers belongs to the actor's own
        /// BoltEntity. It fails for a radius that is not positive, not finite or larger than the
        /// maximum reach, and for a destination beyond reach.
        /// </summary>
        private bool CheckClearance(Vector3 destination, float radius)
        {
            if (_checking || !Current() || !Finite(destination) || !float.IsFinite(radius) || radius <= 0f || radius > _maximumReach) return false;
            _checking = true;
            var count = 0;
            try
            {
                var scene = Physics.defaultPhysicsScene;
                if (!scene.IsValid()) return false;
                // With automatic sync off, transforms moved earlier this frame would otherwise be
                // stale in the physics scene the query reads.
                if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
                if (!_body.enabled || !_body.gameObject.activeInHierarchy) return false;
                var bounds = _body.bounds;
                var origin = bounds.center;
                if (!Finite(origin) || !Finite(bounds.extents) || bounds.extents.x <= 0f || bounds.extents.y <= 0f ||
                    bounds.extents.z <= 0f || !WithinReach(origin, destination)) return false;
                _overlaps ??= new Il2CppReferenceArray<Collider>(MaximumOverlaps);
                // Equal endpoints would give a zero-length capsule, so a sphere at the destination
                // is used instead.
                count = origin.Equals(destination)
                    ? Physics.OverlapSphereNonAlloc(destination, radius, _overlaps, _obstructionLayers, QueryTriggerInteraction.Ignore)
                    : Physics.OverlapCapsuleNonAlloc(origin, destination, radius, _overlaps, _obstructionLayers, QueryTriggerInteraction.Ignore);
                if (count < 0 || count >= MaximumOverlaps) return false;
                for (var index = 0; index < count; index++)
                {
                    var collider = _overlaps![index];
                    // The query already ignores triggers, so a trigger, disabled or inactive
                    // result here means the collider changed state. The whole check then fails
                    // rather than skipping that collider.
                    if (!Live(collider) || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) return false;
                    // Only the actor's own colliders are tolerated. Any other hit, including one
                    // with no BoltEntity parent, counts as an obstruction.
                    if (!Same(collider.GetComponentInParent<BoltEntity>(true), _actor)) return false;
                }
                // The body must not have moved during the query; a changed bounds centre fails the
                // check even when the path was clear.
                return Current() && origin.Equals(_body.bounds.center);
            }
            finally
            {
                if (_overlaps != null)
                {
                    // The loop bound clamps count to 0..64, so a negative or overfull result still
                    // keeps indexing in range and leaves no collider from this query in the
                    // buffer.
                    for (var index = 0; index < Math.Min(Math.Max(count, 0), MaximumOverlaps); index++) _overlaps[index] = null!;
                }
                _checking = false;
            }
        }

        /// <summary>
        /// Squares in double so that large coordinates cannot overflow float. With reach 3, a delta
        /// of (1, 2, 2) gives 9 &lt;= 9 and passes; a delta of (1, 2, 2.01) does not.
        /// </summary>
        private bool WithinReach(Vector3 origin, Vector3 destination)
        {
            var x = (double)origin.x - destination.x;
            var y = (double)origin.y - destination.y;
            var z = (double)origin.z - destination.z;
            return x * x + y * y + z * z <= (double)_maximumReach * _maximumReach;
        }

        /// <summary>
        /// Computes a radius around the prefab root that covers every enabled solid collider. Each
        /// collider contributes the distance from the root to its world centre plus the sum of its
        /// three world-scaled half-extent axes, which is never less than the box half-diagonal. For
        /// a unit-scale box 0.2 to the right of the root with extents (0.2, 0.1, 0.1), the
        /// candidate is 0.2 + 0.4 = 0.6. The prefab must be a root object; triggers and disabled
        /// colliders are skipped, and any dead or unsupported collider fails the whole computation.
        /// </summary>
        private static bool TryDropRadius(Transform prefab, out float radius)
        {
            radius = 0f;
            if (!Live(prefab) || prefab.parent != null || !Finite(prefab.position)) return false;
            var colliders = prefab.GetComponentsInChildren<Collider>(true);
            if (colliders == null || colliders.WasCollected || colliders.Length == 0 || colliders.Length > MaximumPrefabColliders) return false;
            var dropCenter = prefab.position;
            for (var index = 0; index < colliders.Length; index++)
            {
                var collider = colliders[index];
                if (!Live(collider)) return false;
                if (!collider.enabled || collider.isTrigger) continue;
                if (!TryLocalBounds(collider, out var bounds)) return false;
                var center = bounds.center;
                var extents = bounds.extents;
                if (!Finite(center) || !Finite(extents) || extents.x < 0f || extents.y < 0f || extents.z < 0f) return false;
                var transform = collider.transform;
                if (!Live(transform)) return false;
                var world = transform.TransformPoint(center);
                if (!Finite(world)) return false;
                var localRadius = transform.TransformVector(Vector3.right * extents.x).magnitude +
                    transform.TransformVector(Vector3.up * extents.y).magnitude +
                    transform.TransformVector(Vector3.forward * extents.z).magnitude;
                var candidate = (world - dropCenter).magnitude + localRadius;
                if (!float.IsFinite(candidate)) return false;
                radius = Math.Max(radius, candidate);
            }
            // If every collider was skipped, the radius stays 0 and the prefab is rejected.
            return float.IsFinite(radius) && radius > 0f;
        }

        /// <summary>
        /// Gives a local-space box for each collider type. Box colliders are used as authored, and
        /// spheres become a cube of side 2r. Capsules become a cube of side 2r stretched along
        /// their direction (0 x, 1 y, 2 z) to the larger of height and diameter, and mesh colliders
        /// use their shared mesh bounds. A capsule with radius 0.25 and height 0.3 on y becomes a
        /// 0.5 cube, because its height is below its diameter. Any other collider type returns
        /// false.
        /// </summary>
        private static bool TryLocalBounds(Collider collider, out Bounds bounds)
        {
            bounds = default;
            if (collider.TryCast<BoxCollider>() is { } box) { bounds = new(box.center, box.size); return true; }
            if (collider.TryCast<SphereCollider>() is { } sphere)
            {
                if (!float.IsFinite(sphere.radius) || sphere.radius <= 0f) return false;
                bounds = new(sphere.center, Vector3.one * (sphere.radius * 2f)); return true;
            }
            if (collider.TryCast<CapsuleCollider>() is { } capsule)
            {
                if (!float.IsFinite(capsule.radius) || capsule.radius <= 0f || !float.IsFinite(capsule.height) || capsule.height <= 0f ||
                    capsule.direction is < 0 or > 2) return false;
                var size = Vector3.one * (capsule.radius * 2f);
                var length = Math.Max(capsule.height, capsule.radius * 2f);
                if (capsule.direction == 0) size.x = length;
                else if (capsule.direction == 1) size.y = length;
                else size.z = length;
                bounds = new(capsule.center, size); return true;
            }
            if (collider.TryCast<MeshCollider>() is { } mesh && Live(mesh.sharedMesh)) { bounds = mesh.sharedMesh.bounds; return true; }
            return false;
        }

        /// <summary>
        /// Layer that every interaction trigger must be on, taken from the bound carrier profile.
        /// </summary>
        internal int InteractionTargetLayer => _interactionProfile.Interaction.TargetLayer;

        /// <summary>
        /// Allocates the query object only after the router is current and a valid pose exists for
        /// this frame. The object stays inactive and its collider disabled; CheckInteraction relies
        /// on this and re-checks it. Exceptions are reported by type name only.
        /// </summary>
        internal bool PrepareInteractionQuery(out string detail)
        {
            detail = "The approved compound grabber and current authoritative camera frame are required.";
            try
            {
                if (!Current() || !TryReadInteractionFrame(out _)) return false;
                _interactionQueryObject = new GameObject("OpenACAI Interaction Query");
                _interactionQueryObject.SetActive(false);
                _interactionQueryObject.hideFlags = HideFlags.HideAndDontSave;
                _interactionQuery = _interactionQueryObject.AddComponent<BoxCollider>();
                _interactionQuery.enabled = false;
                _interactionQuery.isTrigger = true;
                _interactionQuery.center = Vector3.zero;
                detail = "Compound interaction query prepared without enabling a scene collider.";
                return Live(_interactionQuery) && Current();
            }
            catch (Exception ex)
            {
                detail = $"Interaction query preparation failed ({ex.GetType().Name}).";
                return false;
            }
        }

        /// <summary>
        /// Succeeds only when the delegate returns a pose for this actor's packed network id, in
        /// the current frame, with a nonzero revision, a finite camera position and a unit
        /// rotation. A pose from an earlier frame fails.
        /// </summary>
        private bool TryReadInteractionFrame(out InteractionPose pose)
        {
            pose = default;
            if (_readInteractionPose == null || !_readInteractionPose(out pose)) return false;
            return pose.Actor == _actor.networkId.PackedValue && pose.Frame == Time.frameCount &&
                pose.Revision != 0 && Finite(pose.CameraPosition) && UnitRotation(pose.CameraRotation);
        }

        /// <summary>
        /// Checks that the actor's camera-relative interaction boxes touch one of the given
        /// triggers. When the group requires facing, the angle between the group's forward axis and
        /// the reverse of the actor's forward must not exceed the threshold; an actor facing
        /// straight into the group gives 0 degrees and passes any threshold. The first target hit
        /// by either box decides the result. That result holds only if the actor, the target and
        /// the pose are all unchanged after the query.
        /// </summary>
        internal bool CheckInteraction(Collider[] targets, InWorldLayoutItemGroup? group)
        {
            if (_checking || !Current() || !Live(_interactionQuery) || !Live(_interactionQueryObject) || _interactionQuery!.enabled ||
                _interactionQueryObject!.activeSelf) return false;
            _checking = true;
            try
            {
                if (!TryReadInteractionFrame(out var pose) || !Current()) return false;
                var actorTransform = _actor.transform;
                var actorPosition = actorTransform.position;
                var actorRotation = actorTransform.rotation;
                if (!Finite(actorPosition) || !UnitRotation(actorRotation)) return false;
                // A null or dead group means there is no facing rule. When facing is required,
                // disabled colliders are still considered below.
                var requiresFacing = Live(group) && group!._mustBeFacingInteraction;
                if (requiresFacing)
                {
                    var angle = group!._facingThreshold;
                    var groupForward = group.transform.forward;
                    // A threshold outside 0..180, or a group forward shorter than about unit
                    // length, fails the check outright.
                    if (!float.IsFinite(angle) || angle < 0f || angle > 180f || !Finite(groupForward) || groupForward.sqrMagnitude < 0.99f ||
                        Vector3.Angle(groupForward, -(actorRotation * Vector3.forward)) > angle) return false;
                }
                for (var index = 0; index < targets.Length; index++)
                {
                    var collider = targets[index];
                    // Candidates that do not match are skipped, but a matching target with an
                    // invalid transform below fails the whole check.
                    if (!Live(collider) || !collider.gameObject.activeInHierarchy || !collider.isTrigger ||
                        collider.gameObject.layer != InteractionTargetLayer || (!requiresFacing && !collider.enabled)) continue;
                    var targetTransform = collider.transform;
                    var targetPosition = targetTransform.position;
                    var targetRotation = targetTransform.rotation;
                    if (!Finite(targetPosition) || !UnitRotation(targetRotation)) return false;
                    var interaction = _interactionProfile.Interaction;
                    if (Overlaps(interaction.FirstBox.Center, interaction.FirstBox.HalfExtents, interaction.FirstBox.Rotation,
                            pose, collider, targetPosition, targetRotation) ||
                        Overlaps(interaction.SecondBox.Center, interaction.SecondBox.HalfExtents, interaction.SecondBox.Rotation,
                            pose, collider, targetPosition, targetRotation))
                    {
                        // Re-reads every pose involved, so a move or a new pose revision during
                        // ComputePenetration turns the hit into false.
                        return Current() && actorTransform.position.Equals(actorPosition) && actorTransform.rotation.Equals(actorRotation) &&
                            Live(collider) && targetTransform.position.Equals(targetPosition) && targetTransform.rotation.Equals(targetRotation) &&
                            TryReadInteractionFrame(out var fresh) && fresh == pose;
                    }
                }
                return false;
            }
            finally { _checking = false; }
        }

        /// <summary>
        /// Sizes the query box to twice the half extents and places it at the camera position plus
        /// the camera rotation applied to the box centre. It is oriented by camera rotation times
        /// box rotation, and ComputePenetration then reports whether it overlaps the target at its
        /// captured pose.
        /// </summary>
        private bool Overlaps(Vector3 center, Vector3 halfExtents, Quaternion rotation, in InteractionPose pose,
            Collider target, Vector3 targetPosition, Quaternion targetRotation)
        {
            _interactionQuery!.size = halfExtents * 2f;
            return Physics.ComputePenetration(_interactionQuery, pose.CameraPosition + pose.CameraRotation * center,
                pose.CameraRotation * rotation, target, targetPosition, targetRotation,
                out var direction, out var distance) && Finite(direction) && float.IsFinite(distance) && distance >= 0f;
        }

        /// <summary>
        /// Accepts a squared norm within 0.0001 of 1. This is stricter than Finite(Quaternion),
        /// which allows 0.001.
        /// </summary>
        private static bool UnitRotation(Quaternion value)
        {
            return Finite(value) && MathF.Abs(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w - 1f) < .0001f;
        }

        /// <summary>
        /// Destroys the hidden query object if it is still live and drops both references, so later
        /// CheckInteraction calls fail their Live checks.
        /// </summary>
        private void ReleaseInteractionQuery()
        {
            if (Live(_interactionQueryObject)) UnityEngine.Object.Destroy(_interactionQueryObject);
            _interactionQuery = null;
            _interactionQueryObject = null;
        }

        /// <summary>
        /// Entry point for plain intents. The peer and frame are validated first. The authority's
        /// queuing then runs with _routing raised, so nothing it triggers can route again or pass
        /// Route.
        /// </summary>
        internal bool RouteIntent(
            ControlPeer peer,
            in PlayerWorldFrame request,
            out InventoryStorage? transfer,
            out string detail)
        {
            transfer = null;
            detail = "World intent does not identify the current authenticated peer and actor.";
            if (!CanRouteWorldIntent(peer, request)) return false;
            _routing = true;
            try { return _authority.TryQueueNativeWorldIntent(request, out transfer, out detail); }
            finally { _routing = false; }
        }

        /// <summary>
        /// The request must come from the bridge's current peer and be a Request frame that has not
        /// yet been assigned a transaction (0). It must also match the bridge plan's id and
        /// generation, the bridge network id and the authority's accepted baseline fingerprint.
        /// </summary>
        private bool CanRouteWorldIntent(ControlPeer peer, in PlayerWorldFrame request)
        {
            return Current() && !_routing && ReferenceEquals(peer, _bridge.Peer) &&
                request.Kind == PlayerWorldMessage.Request && request.Transaction == 0 &&
                request.MigrationId == _bridge.Plan.Id && request.Generation == _bridge.Plan.Generation &&
                request.NetworkId == _bridge.NetworkId && request.Fingerprint == _authority.AcceptedBaselineFingerprint;
        }

        /// <summary>
        /// Places the drop ahead of the actor: body centre plus forward times the sum of the larger
        /// horizontal body extent, the prefab radius and the clearance. With horizontal extents of
        /// 0.3, a prefab radius of 0.4 and a clearance of 0.5, the point lies 1.2 in front.
        /// CheckDrop then sweeps there from the body centre, so with those numbers a maximum reach
        /// below 1.2 rejects the pose.
        /// </summary>
        internal bool TryGetDropPose(Transform prefab, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;
            if (!Current() || !TryDropRadius(prefab, out var radius)) return false;
            var forward = _actor.transform.forward;
            var bounds = _body.bounds;
            if (!Finite(forward) || !Finite(bounds.center)) return false;
            // Start outside the final body radius, not merely at the prefab's origin.
            var distance = Math.Max(bounds.extents.x, bounds.extents.z) + radius + _clearanceRadius;
            position = bounds.center + forward * distance;
            rotation = _actor.transform.rotation;
            return Finite(rotation) && CheckDrop(prefab, position);
        }

        /// <summary>
        /// Classifies a native Bolt event before any vanilla effect. Events of other types return
        /// Unrelated. Each of the five world event types returns Rejected in every case: wrong
        /// peer, held custody, or the right peer with nothing held. An exception also yields
        /// Rejected, and the detail string is the only difference between these outcomes.
        /// </summary>
        internal RequestDisposition Route(Bolt.Event request, ulong serverItemKey, out string detail)
        {
            detail = "Unrelated native event.";
            if (request == null || request.WasCollected) return RequestDisposition.Unrelated;
            try
            {
                var destroy = request.TryCast<DestroyPickUp>();
                var drop = request.TryCast<DropItem>();
                var add = request.TryCast<ItemStorageAddItemEvent>();
                var remove = request.TryCast<ItemStorageRemoveItemEvent>();
                var disable = request.TryCast<DisablePickup>();
                if (destroy == null && drop == null && add == null && remove == null && disable == null) return RequestDisposition.Unrelated;
                detail = "Native world request is not authorized for this exact current peer and actor.";
                if (!Current() || _routing || !Same(request.RaisedBy, ControlTransport.Resolve(_bridge.Peer))) return RequestDisposition.Rejected;
                if (RejectCompetingWorldRequest(request, out var conflict)) { detail = conflict ?? detail; return RequestDisposition.Rejected; }
                detail = "Native world cleanup cannot authorize another debit or grant; an earlier typed intent is required.";
                return RequestDisposition.Rejected;
            }
            catch (Exception ex)
            {
                detail = "Native world intent failed without permission to resume vanilla: " + ex.Message;
                return RequestDisposition.Rejected;
            }
        }

        /// <summary>
        /// Router-wide validity check: same thread, not disposed and no save load since binding.
        /// Bolt must be running as server, the bridge active with its peer current, and the
        /// authority armed with enforcement bound to the bridge plan. The bridge's current target
        /// must still be the same attached, owned actor instance, with the same body instance under
        /// it.
        /// </summary>
        internal bool Current()
        {
            return Environment.CurrentManagedThreadId == _thread && !_disposed && _load == SaveLifecycle.State.BeforeLoadCount &&
                BoltNetwork.isRunning && BoltNetwork.isServer && !_bridge.IsDisposed && _bridge.IsServer && _bridge.IsGameplayActive &&
                _bridge.Peer.IsCurrent && !_authority.IsDisposed && !_authority.IsFaulted && _authority.HasAcceptedBaseline &&
                _authority.MutationEnforcement?.IsArmed == true && !_authority.MutationEnforcement.IsDisposed &&
                !_authority.MutationEnforcement.IsFaulted && _authority.MutationEnforcement.Baseline.Plan == _bridge.Plan &&
                _bridge.TryReadCurrentTarget(out var current) && Same(current, _actor) && Live(current) && current!.isAttached &&
                current.isOwner && current.GetInstanceID() == _actorInstanceId && Live(_body) && _body.GetInstanceID() == _bodyInstanceId &&
                Same(_body.GetComponentInParent<BoltEntity>(true), current) && ControlTransport.Resolve(_bridge.Peer) != null;
        }

        /// <summary>
        /// Must run on the game thread and is idempotent. If this router is the cursor's, any
        /// active transfer is passed to HoldUnconfirmed, which either cancels an idle reservation
        /// or marks the transfer Unconfirmed, and in both cases faults enforcement. An Unconfirmed
        /// transfer stays Active, so no new router can bind for this authority afterwards.
        /// </summary>
        public void Dispose()
        {
            if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Release native world routing on its game thread.");
            if (_disposed) return;
            _disposed = true;
            ReleaseInteractionQuery();
            if (Cursors.TryGetValue(_authority, out var cursor) && ReferenceEquals(cursor.Router, this))
            {
                cursor.Active?.HoldUnconfirmed("Native world routing retired with unresolved custody.");
                cursor.Router = null;
            }
        }

        // Never expose enough storage state to resume a second native withdrawal or deposit.
        internal bool RouteWorldIntent(ControlPeer peer, in PlayerWorldFrame request, out InventoryStorage? transfer, out string detail)
        {
            // Drop intents use the plain queue. Withdrawal, pickup and deposit intents go to the
            // authority's variant queue under the same peer checks and _routing guard.
            if (request.Intent.Action == TransferKind.Drop) return RouteIntent(peer, request, out transfer, out detail);
            transfer = null;
            detail = "World variant does not identify the authenticated current actor.";
            if (!CanRouteWorldIntent(peer, request)) return false;
            _routing = true;
            try { return _authority.TryQueueNativeWorldVariantIntent(request, out transfer, out detail); }
            finally { _routing = false; }
        }
    }

    // A selected exact jar donor is retained while its module surface is immutable; base pickup custody owns
    // retirement and grant. Only the token for the exact pickup interaction contains this snapshot.
    internal sealed class WorldItemSnapshot
    {
        /// <summary>
        /// Native is the captured world instance. _data, the native pointer of its module list and
        /// the module objects record its identity, so Current can detect a changed data reference,
        /// a replaced list or a swapped module. Modules and ModuleState hold the full captured
        /// contents that Matches compares.
        /// </summary>
        internal readonly ItemInstance Native;
        internal readonly string Modules;
        internal readonly PlayerInventoryModuleState ModuleState;
        private readonly ItemData _data;
        private readonly nint _list;
        private readonly ItemInstanceModule[] _modules;

        /// <summary>
        /// Throws when the item is not storable or when a module is missing or repeated by native
        /// pointer. Each module is also passed to enforcement validation before it is kept.
        /// </summary>
        internal WorldItemSnapshot(ItemInstance item)
        {
            if (!StorableWorldItem(item)) throw new InvalidOperationException("World donor has no complete native custody.");
            Native = item; _data = item.Data; _list = item._modules.Pointer; _modules = new ItemInstanceModule[item._modules.Count];
            var identities = new HashSet<nint>();
            for (var index = 0; index < _modules.Length; index++)
            {
                var module = item._modules[index];
                if (module == null || module.WasCollected || !identities.Add(module.Pointer)) throw new InvalidOperationException("World donor has an unavailable or duplicate module.");
                PlayerInventoryEnforcement.ValidateWorldModule(module);
                _modules[index] = module;
            }
            // Complete persistence/checkpoint state, not only the checkpoint projection, is world custody.
            Modules = PlayerInventoryBaseline.CaptureModules(item); ModuleState = PlayerInventoryBaseline.CaptureModuleState(item);
        }

        /// <summary>
        /// Identity check: the same native object with the same data, module list and module
        /// objects in order, and contents that still match the capture.
        /// </summary>
        internal bool Current()
        {
            if (!StorableWorldItem(Native) || !Same(Native.Data, _data) || Native._modules.Pointer != _list || Native._modules.Count != _modules.Length) return false;
            for (var index = 0; index < _modules.Length; index++) if (!Same(Native._modules[index], _modules[index])) return false;
            return Matches(Native);
        }

        /// <summary>
        /// Content check that also accepts a different instance: same item id, data, module state
        /// and module JSON as the capture. TryReserveWorldVariant and the escrow checks use it to
        /// compare copies.
        /// </summary>
        internal bool Matches(ItemInstance item)
        {
            return StorableWorldItem(item) && item._itemID == Native._itemID && Same(item.Data, _data) &&
                ModuleState == PlayerInventoryBaseline.CaptureModuleState(item) &&
                PlayerInventoryBaseline.JsonEqual(Modules, PlayerInventoryBaseline.CaptureModules(item));
        }

        /// <summary>
        /// Builds a new quantity-1 instance from the captured item id, modules and module state
        /// through the baseline restore. TryValidateWorldVariantPlacement uses it as the
        /// destination for unique deposits.
        /// </summary>
        internal ItemInstance CreateDetached(out ItemInstance allocated)
        {
            return PlayerInventoryBaseline.RestoreInstance(new PlayerInventoryBaseline.Entry
                { ItemId = Native._itemID, Quantity = 1, Modules = Modules, ModuleState = ModuleState }, out allocated);
        }
    }

    /// <summary>
    /// Extra custody state for module-bearing transfers. Donor is the world-side source and Escrow
    /// the instance carried in the transaction. The captured placement callback, add and remove
    /// events, arrow flag and unique list with its prior order let VariantStorageCurrent demand
    /// that only the expected one-item change occurred. The permit flags and depths mirror
    /// _managerPermit for the exact-instance hooks.
    /// </summary>
    private sealed class WorldVariant(WorldItemSnapshot donor, WorldItemSnapshot escrow, InWorldLayoutItemGroup group)
    {
        internal readonly WorldItemSnapshot Donor = donor;
        internal readonly WorldItemSnapshot Escrow = escrow;
        internal readonly InWorldLayoutItemGroup Group = group;
        internal Il2CppSystem.Collections.Generic.List<ItemInstance>? UniqueList;
        internal ItemInstance[]? UniqueBefore;
        internal Il2CppSystem.Func<ItemInstance, bool>? Placement;
        internal Il2CppSystem.Action<int, int>? Added, Removed;
        internal ItemInstance? DestinationItem;
        internal WorldItemSnapshot? Destination;
        internal bool ArrowMatching, PlacementAttempted, PlacementAccepted, RemovePermit, AddPermit;
        internal int RemoveDepth, AddDepth;
    }

    /// <summary>
    /// Keyed by native manager pointer, so the hook side can find the transfer that owns a storage
    /// manager. Register may replace entries from an earlier load.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, InventoryStorage> ManagerHolds = new();
    /// <summary>
    /// Every registered transfer not yet closed, Unconfirmed ones included; PendingFull drops
    /// entries from earlier loads.
    /// </summary>
    private static readonly HashSet<InventoryStorage> Pending = new();
    /// <summary>
    /// Weakly keyed by authority, so a cursor lives only as long as its authority is reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerInventoryAuthority, Cursor> Cursors = new();
    private readonly PlayerBridge _bridge;
    private readonly PlayerInventoryAuthority _authority;
    private readonly BoltEntity _actor;
    private readonly int _actorInstanceId;
    private readonly Cursor _cursor;
    private readonly RequestRouter? _router;
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
    /// <summary>
    /// Captured at reservation together with their instance ids; InteractionCurrent requires the
    /// same colliders every time access is re-checked.
    /// </summary>
    private UnityEngine.Collider[]? _interactionTargets;
    private int[]? _interactionTargetIds;
    private InWorldLayoutItemGroup? _interactionGroup;
    /// <summary>
    /// Set by each public step for its duration. It blocks reentry into other steps, and every
    /// permit check requires it, so hooks allow writes only inside this transfer's own call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// One-shot permit raised around a manager call and consumed by PermitManagerWrite. The
    /// recorded depth means only a write exactly one WorldWriterDepth level deeper than the caller
    /// can use it.
    /// </summary>
    private bool _managerPermit;
    private int _managerPermitDepth;
    /// <summary>
    /// -1 marks whole-object custody (pickups and drops). IsWorldHeld treats a negative slot on
    /// either side as matching every slot.
    /// </summary>
    private int _slotIndex = -1;
    private BoltEntity? _world;
    private GameObject? _worldObject;
    /// <summary>
    /// A nonzero _worldId is what makes this transfer count as holding world custody.
    /// </summary>
    private ulong _worldId;
    private int _worldInstanceId;
    private bool _grantSendAttempted;
    private StructureStorage? _slot;
    private ItemInstanceManager? _manager;
    private ItemInstanceManager.Items? _entry;
    private Il2CppSystem.Collections.Generic.Dictionary<int, ItemInstanceManager.Items>? _map;
    private Il2CppSystem.Collections.Generic.List<StructureStorage>? _slots;
    private Component? _storage;
    private IScrewStructureWithStorageState? _storageState;
    private Il2CppSystem.Action<int>? _contentsChanged;
    /// <summary>
    /// Bucket count and capacity read at reservation. Storage checks later demand exactly
    /// _beforeCount, _beforeCount - 1 after a withdrawal, or _beforeCount + 1 after a deposit.
    /// </summary>
    private int _beforeCount, _maximumCount;
    private PickUp? _pickup;
    private CoopDynamicPickUp? _dynamicPickup;
    private ItemInstance? _pickupItem;
    private const int MaximumPending = 64;
    /// <summary>
    /// Drop pose fixed at reservation; AccessCurrent re-runs the router's clearance check against
    /// it before removal and spawn.
    /// </summary>
    private Vector3 _dropPosition;
    private Quaternion _dropRotation;
    private Transform? _dropPrefab;
    private WorldVariant? _variant;

    internal TransferKind Kind { get; }
    internal TransferState State { get; private set; }
    internal PlayerInventoryFrame Action { get; }
    internal ItemInstance Item { get; }
    internal string Modules { get; }
    internal string Detail { get; private set; }
    internal ulong WorldNetworkId => _worldId;
    internal bool GrantSendAttempted => _grantSendAttempted;

    /// <summary>
    /// Only TryPrepare and TryReserveWorldVariant construct transfers. The router is copied from
    /// the cursor here, and Current() later requires that router to still be current.
    /// </summary>
    private InventoryStorage(PlayerBridge bridge, PlayerInventoryAuthority authority, in PlayerInventoryFrame action,
        TransferKind kind, BoltEntity actor, ItemInstance item, string modules, Cursor cursor)
    {
        _bridge = bridge; _authority = authority; _actor = actor; _actorInstanceId = actor.GetInstanceID(); _cursor = cursor;
        _router = cursor.Router; Action = action; Kind = kind; Item = item; Modules = modules;
        Detail = "Reserved action; no native custody mutation has been attempted.";
    }

    /// <summary>
    /// Binds one router per authority. Every bridge, authority, body and profile condition must
    /// hold. The profile must describe the plan's old network id, prefab and state type, and the
    /// clearance must be positive and no larger than the reach. No router may already be bound and
    /// no transfer may be active; a router that fails its first Current() or its query preparation
    /// is disposed before returning false.
    /// </summary>
    internal static bool TryBindRequests(PlayerBridge bridge, PlayerInventoryAuthority authority, CapsuleCollider body, PlayerCarrierProfile profile,
        ReadInteractionPose readInteractionPose, float maximumReach, float clearanceRadius, int obstructionLayers,
        out RequestRouter? router, out string detail)
    {
        router = null;
        detail = "World requests require active exact server custody and an approved actor-local physics body.";
        if (bridge == null || authority == null || !bridge.IsServer || bridge.IsDisposed || !bridge.IsGameplayActive ||
            !authority.TryReadGuardedInventoryReadiness(out detail) || !bridge.TryReadCurrentTarget(out var actor) || !Live(actor) ||
            !Live(body) || !Same(body.GetComponentInParent<BoltEntity>(true), actor) || !PlayerCarrierProfile.ValidateProfile(profile, out detail) ||
            profile.SourceNetworkId != bridge.Plan.OldNetworkId || profile.PrefabId != bridge.Plan.PrefabId ||
            profile.StateTypeId != bridge.Plan.StateTypeId || readInteractionPose == null || !float.IsFinite(maximumReach) ||
            maximumReach <= 0f || !float.IsFinite(clearanceRadius) || clearanceRadius <= 0f || clearanceRadius > maximumReach ||
            obstructionLayers == 0) return false;
        var cursor = Cursors.GetValue(authority, _ => new Cursor());
        if (cursor.Router != null || cursor.Active != null) return false;
        var created = new RequestRouter(bridge, authority, actor!, body, profile, readInteractionPose, maximumReach, clearanceRadius, obstructionLayers);
        if (!created.Current() || !created.PrepareInteractionQuery(out detail))
        {
            created.Dispose();
            return false;
        }
        cursor.Router = created; router = created;
        detail = "Exact world-request route bound; native ingress must call Route once before any vanilla effect.";
        return true;
    }

    /// <summary>
    /// Recognises the five native world event types that Route and RejectCompetingWorldRequest
    /// handle.
    /// </summary>
    internal static bool IsLegacyWorldRequest(Bolt.Event? request)
    {
        return request != null && !request.WasCollected && (request.TryCast<DestroyPickUp>() != null || request.TryCast<DisablePickup>() != null ||
            request.TryCast<DropItem>() != null || request.TryCast<ItemStorageAddItemEvent>() != null ||
            request.TryCast<ItemStorageRemoveItemEvent>() != null);
    }

    /// <summary>
    /// Reads the event's target network id, plus the slot index for storage add and remove events.
    /// It returns true when a pending transfer of the current load holds that target, and a drop's
    /// pre-spawned id of 0 is never held. An exception returns true with its message, so a check
    /// that cannot complete rejects the event.
    /// </summary>
    internal static bool RejectCompetingWorldRequest(Bolt.Event? request, out string? detail)
    {
        detail = null;
        if (request == null || request.WasCollected) return false;
        try
        {
            ulong world;
            var slotIndex = -1;
            var destroy = request.TryCast<DestroyPickUp>();
            var disable = request.TryCast<DisablePickup>();
            var add = request.TryCast<ItemStorageAddItemEvent>();
            var remove = request.TryCast<ItemStorageRemoveItemEvent>();
            var drop = request.TryCast<DropItem>();
            if (destroy != null) world = destroy.GetPickUpEntityNetworkIdValue().PackedValue;
            else if (disable != null) world = disable.GetEntityNetworkIdValue().PackedValue;
            else if (add != null) { world = add.GetTargetNetworkIdValue().PackedValue; slotIndex = add.StorageSlotIndex; }
            else if (remove != null) { world = remove.GetTargetNetworkIdValue().PackedValue; slotIndex = remove.StorageSlotIndex; }
            else if (drop != null) world = drop.GetPreSpawnedNetworkIdValue().PackedValue;
            else return false;
            if (!IsWorldHeld(world, slotIndex)) return false;
            detail = "Exact world object or storage slot is held by an unresolved inventory transfer.";
            return true;
        }
        catch (Exception ex)
        {
            detail = "World custody could not be checked: " + ex.Message;
            return true;
        }
    }

    /// <summary>
    /// Shared admission for every plain reservation; it builds a transfer but does not register it.
    /// The frame must be the authority's latest transaction, above the cursor's last, for quantity
    /// 1. Grant kinds need a GrantPrepare frame keyed by its own transaction, with a module
    /// fingerprint equal to a fresh plain item's; removal kinds need a Remove frame with at least
    /// one unit before. Item is a new ItemInstance from TryPlainItem, not an object taken from the
    /// world.
    /// </summary>
    private static bool TryPrepare(PlayerBridge bridge, PlayerInventoryAuthority authority, in PlayerInventoryFrame action,
        TransferKind kind, out InventoryStorage? transfer, out string detail)
    {
        transfer = null;
        detail = "A reserved, armed server action for one plain item and a current remote actor is required.";
        if (bridge == null || authority == null || !bridge.IsServer || bridge.IsDisposed || authority.IsDisposed || authority.IsFaulted ||
            !authority.HasAcceptedBaseline || authority.MutationEnforcement?.IsArmed != true || authority.MutationEnforcement.IsDisposed ||
            authority.MutationEnforcement.IsFaulted || authority.MutationEnforcement.Baseline.Plan != bridge.Plan ||
            authority.LastTransaction != action.Transaction || action.Transaction == 0 || action.Key == 0 ||
            action.MigrationId != bridge.Plan.Id || action.Generation != bridge.Plan.Generation || action.NetworkId != bridge.NetworkId ||
            action.Fingerprint != authority.AcceptedBaselineFingerprint || action.Quantity != 1 || PendingFull() ||
            !bridge.TryReadCurrentTarget(out var actor) || !Live(actor) || !BoltNetwork.isRunning || !BoltNetwork.isServer ||
            ControlTransport.Resolve(bridge.Peer) == null) return false;
        var plainDestination = kind is TransferKind.Withdrawal or TransferKind.Pickup;
        var valid = plainDestination
            ? action.Kind == PlayerInventoryMessage.GrantPrepare && action.Key == action.Transaction && action.BeforeQuantity >= 0
            : action.Kind == PlayerInventoryMessage.Remove && action.BeforeQuantity >= 1;
        if (!valid) return false;
        var cursor = Cursors.GetValue(authority, _ => new Cursor());
        // The router must be bound and current, so no reservation can happen before
        // TryBindRequests.
        if (cursor.Active != null || action.Transaction <= cursor.LastTransaction || cursor.Router?.Current() != true) return false;
        if (!TryPlainItem(action.ItemId, out var item, out var modules)) return false;
        if (plainDestination && action.ModuleFingerprint != PlayerInventoryWire.HashModules(modules!)) return false;
        transfer = new InventoryStorage(bridge, authority, action, kind, actor!, item!, modules!, cursor);
        return true;
    }

    internal static bool TryReserveIntent(PlayerBridge bridge, PlayerInventoryAuthority authority, in PlayerInventoryFrame action,
        in PlayerWorldIntent intent, out InventoryStorage? transfer, out string detail)
    {
        transfer = null;
        detail = "Only one exact plain world transfer is supported.";
        // The intent must name the same item as the frame and carry the fingerprint of the fresh
        // item's modules.
        if (!TryPrepare(bridge, authority, action, intent.Action, out var route, out detail) || intent.ItemId != action.ItemId ||
            PlayerInventoryWire.HashModules(route!.Modules) != intent.ModuleFingerprint) return false;
        bool ready;
        switch (intent.Action)
        {
            case TransferKind.Pickup:
                // Pickups carry no key or slot and must capture an owned pickup entity together
                // with its interaction triggers.
                ready = intent.Key == 0 && intent.Slot == -1 &&
                    route.CaptureWorld(BoltNetwork.FindEntity(new Bolt.NetworkId(intent.World))) && route.CapturePickup();
                break;
            case TransferKind.Withdrawal:
            case TransferKind.Deposit:
                // Withdrawals need stock and key 0. Deposits need the frame's key, spare capacity
                // and no placement callback on the slot.
                ready = route.CaptureStorage(intent.World, intent.Slot) && (intent.Action == TransferKind.Withdrawal
                    ? intent.Key == 0 && route._beforeCount > 0
                    : intent.Key == action.Key && route._beforeCount < route._maximumCount && route._slot!.ValidateItemPlacementCallback == null);
                break;
            case TransferKind.Drop:
            {
                var prefab = route.Item.Data.PickupPrefab;
                // Drops name no world object or slot. They require a live prefab valid in this
                // game mode, a live PickUps pool, a BoltEntity, a dynamic pickup and a plain
                // pickup shape for the item.
                ready = intent.World == 0 && intent.Slot == -1 && intent.Key == action.Key && Live(prefab) &&
                    ItemUtils.IsValidForCurrentGameMode(route.Item.Data) && PoolManager.Pools != null && !PoolManager.Pools.WasCollected &&
                    PoolManager.Pools.TryGetValue("PickUps", out var pool) && Live(pool) && Live(prefab.GetComponent<BoltEntity>()) &&
                    Live(prefab.GetComponent<CoopDynamicPickUp>()) && PlainPickupShape(prefab.GetComponentInChildren<PickUp>(), intent.ItemId);
                if (!ready) return false;
                route._dropPrefab = prefab;
                // Here the router chooses the pose itself, whereas TryReserveDrop takes it from
                // the native request.
                ready = route._router!.TryGetDropPose(prefab, out route._dropPosition, out route._dropRotation);
                break;
            }
            default:
                return false;
        }
        // Access is re-checked right before Register, so the physical checks and the custody claim
        // happen in the same call.
        if (!ready || !route.AccessCurrent() || !route.Register()) return false;
        transfer = route;
        detail = "Exact typed world intent reserved; native source/destination receipts remain required.";
        return true;
    }

    /// <summary>
    /// Returns the fingerprint a fresh plain instance of the id would carry, or false for ids that
    /// TryPlainItem rejects.
    /// </summary>
    internal static bool TryDescribePlain(int id, out string? fingerprint)
    {
        fingerprint = null;
        if (!TryPlainItem(id, out _, out var modules)) return false;
        fingerprint = PlayerInventoryWire.HashModules(modules!);
        return true;
    }

    /// <summary>
    /// Describes a live, untouched, unpooled plain pickup whose entity is attached but not owned
    /// locally. It returns the pickup's packed network id and the fingerprint of its item's
    /// modules.
    /// </summary>
    internal static bool TryDescribeSourcePickup(PickUp? pickup, out ulong world, out string? fingerprint)
    {
        world = 0; fingerprint = null;
        if (!Live(pickup) || !PlainPickupShape(pickup, pickup!._itemId) || !pickup.gameObject.activeInHierarchy ||
            pickup._forceDisabled || pickup._isCollected || pickup._isBeingDestroyed || pickup._pendingDestroyThroughBolt ||
            pickup._Used_k__BackingField || pickup._remainingItemCountNotCollected != 0 || !IsUnpooledPickup(pickup)) return false;
        var entity = pickup.GetComponent<BoltEntity>();
        var dynamicPickup = pickup.GetComponent<CoopDynamicPickUp>();
        var item = pickup._ItemInstance_k__BackingField;
        if (!Live(entity) || !entity!.isAttached || entity.isOwner || entity.networkId.PackedValue == 0 ||
            !Same(entity.gameObject, pickup.gameObject) || !Same(pickup._destroyTarget, pickup.gameObject) ||
            !Same(BoltNetwork.FindEntity(entity.networkId), entity) || !Live(dynamicPickup) ||
            !Same(dynamicPickup!.entity, entity) || dynamicPickup._bundleCount is < 0 or > 1 || !Plain(item, pickup._itemId)) return false;
        world = entity.networkId.PackedValue;
        fingerprint = PlayerInventoryWire.HashModules(PlayerInventoryBaseline.CaptureModules(item));
        return true;
    }

    /// <summary>
    /// True only when a transfer registered in the current load holds this manager.
    /// </summary>
    internal static bool IsManagerHeld(ItemInstanceManager? manager)
    {
        return manager != null && !manager.WasCollected && ManagerHolds.TryGetValue(manager.Pointer, out var held) &&
            held._load == SaveLifecycle.State.BeforeLoadCount;
    }

    /// <summary>
    /// Hook-side check for a native manager write, passing at most once. The holding transfer must
    /// be busy on its own thread with the permit raised, and the write must be exactly one
    /// WorldWriterDepth level below the caller, with a matching id, a count of 1 and callbacks not
    /// suppressed. Additions also need ApplyingDestination and the exact reserved Item; removals
    /// need TakingSource and no instance. Clearing the permit is what tells the caller the hook
    /// ran.
    /// </summary>
    internal static bool PermitManagerWrite(ItemInstanceManager? manager, int id, int count, ItemInstance? instance, bool addition, bool suppressCallback)
    {
        if (manager == null || manager.WasCollected || !ManagerHolds.TryGetValue(manager.Pointer, out var held) ||
            held._load != SaveLifecycle.State.BeforeLoadCount || !held._managerPermit || !held._busy ||
            Environment.CurrentManagedThreadId != held._thread || PlayerInventoryEnforcement.WorldWriterDepth != held._managerPermitDepth + 1 ||
            id != held.Action.ItemId || count != 1 || suppressCallback ||
            (addition ? held.State != TransferState.ApplyingDestination || !Same(instance, held.Item)
                : held.State != TransferState.TakingSource || instance is not null)) return false;
        held._managerPermit = false; return true;
    }

    /// <summary>
    /// Returns the removed count only if the hook consumed the permit. If RemoveItems reports 1 but
    /// the permit is still raised, the result is 0 and TakeStorage turns Uncertain.
    /// </summary>
    private int RemoveReservedStorageItem()
    {
        _managerPermit = true; _managerPermitDepth = PlayerInventoryEnforcement.WorldWriterDepth;
        try
        {
            var removed = _manager!.RemoveItems(Action.ItemId, 1, false);
            return _managerPermit ? 0 : removed;
        }
        finally { _managerPermit = false; }
    }

    /// <summary>
    /// Same pattern as the removal: success needs both a true result from TryAddItem and a consumed
    /// permit.
    /// </summary>
    private bool AddReservedStorageItem()
    {
        _managerPermit = true; _managerPermitDepth = PlayerInventoryEnforcement.WorldWriterDepth;
        try
        {
            var added = _manager!.TryAddItem(Item, false);
            return added && !_managerPermit;
        }
        finally { _managerPermit = false; }
    }

    /// <summary>
    /// Registers in a fixed order: the transfer must be current, no transfer may be active, the
    /// transaction must be above the cursor's, Pending must have room and no competing custody may
    /// exist in this load. The manager hold is taken next, and only then are the cursor and Pending
    /// updated, so a refused registration leaves them untouched.
    /// </summary>
    private bool Register()
    {
        if (!Current() || _cursor.Active != null || Action.Transaction <= _cursor.LastTransaction || PendingFull()) return false;
        if (HasCompetingCustody()) return false;
        // A save load revokes the old marker; never intercept old C# but an old instance remains unconfirmed.
        if (_manager != null && !ManagerHolds.TryAdd(_manager.Pointer, this))
        {
            // An existing hold can be taken over only when it belongs to an earlier load. A hold
            // from the same load, or one that changes in the meantime, refuses registration.
            if (!ManagerHolds.TryGetValue(_manager.Pointer, out var existing) || existing._load == _load || !ManagerHolds.TryUpdate(_manager.Pointer, this, existing)) return false;
        }
        _cursor.LastTransaction = Action.Transaction; _cursor.Active = this; Pending.Add(this);
        return true;
    }

    private static bool PendingFull()
    {
        // A fenced, unrepaired save-load transfer has no safe native cleanup; bounded new work is safer than a hook leak.
        Pending.RemoveWhere(pending => pending._load != SaveLifecycle.State.BeforeLoadCount);
        // While 64 transfers of the current load are pending, new reservations are refused until
        // some of them close.
        return Pending.Count >= MaximumPending;
    }

    // Included by the native world-mutation route, which is also fenced by SaveLifecycle.
    internal static bool IsWorldHeld(BoltEntity? world, int slotIndex = -1)
    {
        // HasWorldCustody short-circuits before the entity is touched when nothing holds world
        // custody.
        return HasWorldCustody && Live(world) && world!.isAttached && IsWorldHeld(world.networkId.PackedValue, slotIndex);
    }

    /// <summary>
    /// True when any pending transfer of the current load has a world id.
    /// </summary>
    internal static bool HasWorldCustody
    {
        // The native movement route is hot; register/close HashSet content is the exact live-collection version.
        get
        {
            if (Pending.Count == 0) return false;
            foreach (var transfer in Pending)
            {
                if (transfer.HasCurrentWorldCustody) return true;
            }
            return false;
        }
    }

    private bool HasCurrentWorldCustody => _worldId != 0 && _load == SaveLifecycle.State.BeforeLoadCount;

    /// <summary>
    /// Looks for a pending transfer of the current load with the same world id. Slots conflict when
    /// either side is negative or when they are equal: a transfer on slot 2 holds queries for slot
    /// 2 and for -1, but not for slot 3.
    /// </summary>
    internal static bool IsWorldHeld(ulong networkId, int slotIndex = -1)
    {
        if (networkId == 0) return false;
        foreach (var transfer in Pending)
        {
            if (!transfer.HasCurrentWorldCustody || transfer._worldId != networkId) continue;
            if (slotIndex < 0 || transfer._slotIndex < 0 || transfer._slotIndex == slotIndex) return true;
        }
        return false;
    }

    // One native world object/manager/slot has at most one final native result.
    private bool HasCompetingCustody()
    {
        // Only transfers of the same load compete, either on the same world id with overlapping
        // slots or on the same storage manager. Same is false when either manager is null, so two
        // transfers without managers do not conflict through that test.
        foreach (var other in Pending)
        {
            if (ReferenceEquals(other, this) || other._load != _load) continue;
            if (_worldId != 0 && other._worldId == _worldId && (_slotIndex < 0 || other._slotIndex < 0 || _slotIndex == other._slotIndex)) return true;
            if (Same(_manager, other._manager)) return true;
        }
        return false;
    }

    /// <summary>
    /// First step for plain grant kinds. It needs the GrantReady receipt for exactly this action
    /// and takes the world source once. Deposits and drops return false, and any exception after
    /// _busy is set becomes Uncertain.
    /// </summary>
    internal bool TryTakeSource(in PlayerInventoryFrame ready, out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.Reserved || !GrantReceipt(ready, PlayerInventoryMessage.GrantReady)) return false;
        _busy = true;
        try
        {
            if (!Current() || !ItemCurrent()) return false;
            if (Kind == TransferKind.Pickup) return TakePickup(out detail);
            if (Kind != TransferKind.Withdrawal) return false;
            return TakeStorage(out detail);
        }
        catch (Exception ex) { return Uncertain("Source transfer failed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Builds a reliable ordered PlayerAddItem for the peer's connection, carrying the token of
    /// Item, after checking that the token's instance is plain and module-equal. State and the
    /// recorded flag are set before Send. The finally block frees event storage only when no send
    /// was recorded.
    /// </summary>
    internal bool TrySendGrant(out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.SourceTaken ||
            Kind is not (TransferKind.Withdrawal or TransferKind.Pickup)) return false;
        _busy = true;
        PlayerAddItem? send = null;
        var sendRecorded = false;
        try
        {
            if (!Current() || !ItemCurrent()) return Uncertain("Grant destination or escrow identity changed.", out detail);
            var connection = ControlTransport.Resolve(_bridge.Peer);
            if (connection == null) return Uncertain("Grant connection ended after source removal.", out detail);
            var token = Item.GetBoltDataToken();
            if (token == null || token.WasCollected || !Plain(token.ItemInstance, Action.ItemId) ||
                !PlayerInventoryBaseline.JsonEqual(Modules, PlayerInventoryBaseline.CaptureModules(token.ItemInstance)))
                return Uncertain("Exact escrow token is unavailable.", out detail);
            send = PlayerAddItem.Create(connection, ReliabilityModes.ReliableOrdered);
            send.Player = _actor; send.ItemId = Action.ItemId; send.Amount = 1;
            send.ItemInstance = token.Cast<Bolt.IProtocolToken>();
            if (!Current() || !ItemCurrent()) return Uncertain("Grant identity changed before send.", out detail);
            // Send failure is deliberately "possibly sent": escrow custody, not re-grant, is the recovery path.
            State = TransferState.SendAttempted; _grantSendAttempted = sendRecorded = true; send.Send();
            if (!Current()) return Uncertain("Actor retired during grant send.", out detail);
            Detail = detail = "Source removed and exact native grant send attempted once; applied receipt is pending.";
            return true;
        }
        catch (Exception ex) { return Uncertain("Grant delivery is unconfirmed: " + ex.Message, out detail); }
        finally
        {
            // If the instance is retired or waiting before the native call, the returned Event is not transferred.
            if (send != null && !sendRecorded)
            {
                try { send.FreeStorage(); }
                catch (Exception) { Uncertain("Unsent grant event storage could not be released.", out detail); }
            }
            _busy = false;
        }
    }

    /// <summary>
    /// Settles on the GrantApplied receipt only when the authority's ledger holds the item under
    /// the action key at quantity 1 and not consumed.
    /// </summary>
    internal bool TryCompleteGrant(in PlayerInventoryFrame applied, out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.SendAttempted ||
            !GrantReceipt(applied, PlayerInventoryMessage.GrantApplied)) return false;
        _busy = true;
        try
        {
            if (!Current() || !ItemCurrent()) return Uncertain("Grant receipt arrived for a changed actor or escrow.", out detail);
            if (!_authority.TryReadItem(Action.Key, out var committed) || committed.ItemId != Action.ItemId ||
                committed.Quantity != 1 || committed.Consumed) return Uncertain("Grant receipt has no matching committed inventory record.", out detail);
            Close(TransferState.Committed);
            Detail = detail = "Exact applied grant receipt settled world custody; no second grant was issued.";
            return true;
        }
        catch (Exception ex) { return Uncertain("Grant settlement failed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Only a Reserved, idle transfer can be cancelled. Close leaves the cursor's LastTransaction
    /// in place, so this transaction number cannot be reserved again.
    /// </summary>
    internal bool TryCancelBeforeMutation(out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.Reserved) return false;
        // A cancelled jar donor remains world-backed and is never a detached copy or native-state rebase.
        Close(TransferState.Cancelled); Detail = detail = "Unused world reservation cancelled; transaction remains consumed."; return true;
    }

    /// <summary>
    /// Does nothing on another thread or after Committed or Cancelled. An idle Reserved transfer is
    /// cancelled and enforcement is faulted. Anything else goes through Uncertain, which also
    /// faults enforcement and keeps custody.
    /// </summary>
    internal void HoldUnconfirmed(string reason)
    {
        if (Environment.CurrentManagedThreadId != _thread || State is TransferState.Committed or TransferState.Cancelled) return;
        if (State == TransferState.Reserved && !_busy && (IsWorldVariant ? TryCancelWorldVariantBeforeMutation(out _) : TryCancelBeforeMutation(out _)))
        { _authority.FaultEnforcement(reason + " The unused world reservation was released."); return; }
        Uncertain(reason, out _);
    }

    // Called only by a successful native Player removal dispatch.
    internal bool TryBeginRemoval(out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.Reserved ||
            Kind is not (TransferKind.Deposit or TransferKind.Drop)) return false;
        _busy = true;
        try
        {
            // Deposits must still see the slot at the reserved count, and drops must still pass
            // the clearance check. After RemovalRequested, cancellation is no longer possible,
            // because it requires Reserved.
            if (!Current() || !ItemCurrent() || !AccessCurrent() || (Kind == TransferKind.Deposit && !StorageCurrent(_beforeCount))) return false;
            State = TransferState.RemovalRequested;
            Detail = detail = "Player removal dispatch reserved; cancellation and duplicate native removal are forbidden.";
            return true;
        }
        catch (Exception ex) { detail = "Removal dispatch preparation failed: " + ex.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Compares the whole frame with the action by record equality, changing only Kind; any other
    /// differing field, such as the key or the quantity, fails.
    /// </summary>
    private bool GrantReceipt(in PlayerInventoryFrame receipt, PlayerInventoryMessage kind)
    {
        return Kind is TransferKind.Withdrawal or TransferKind.Pickup && receipt.Kind == kind &&
            receipt == (Action with { Kind = kind });
    }

    /// <summary>
    /// Removal kinds accept only an Applied frame that equals the reserved action in every other
    /// field.
    /// </summary>
    private bool RemovalReceipt(in PlayerInventoryFrame receipt)
    {
        return Kind is TransferKind.Deposit or TransferKind.Drop && receipt.Kind == PlayerInventoryMessage.Applied &&
            receipt == (Action with { Kind = PlayerInventoryMessage.Applied });
    }

    /// <summary>
    /// Transfer-wide validity check: same thread and load, and the router still current. The
    /// authority must still be at this transaction and fingerprint, with armed enforcement on the
    /// bridge plan. The same attached, owned actor instance must still be reachable over a live
    /// connection.
    /// </summary>
    private bool Current()
    {
        if (Environment.CurrentManagedThreadId != _thread || _bridge.IsDisposed || !_bridge.IsServer || !_bridge.IsGameplayActive || _router?.Current() != true ||
            _load != SaveLifecycle.State.BeforeLoadCount || _authority.IsDisposed || _authority.IsFaulted ||
            _authority.MutationEnforcement?.IsDisposed != false || _authority.MutationEnforcement.IsFaulted ||
            _authority.MutationEnforcement.IsArmed != true || _authority.MutationEnforcement.Baseline.Plan != _bridge.Plan ||
            _authority.LastTransaction != Action.Transaction || _authority.AcceptedBaselineFingerprint != Action.Fingerprint ||
            !_bridge.TryReadCurrentTarget(out var actor) || !Same(actor, _actor) || !Live(actor) || actor!.GetInstanceID() != _actorInstanceId ||
            !actor.isAttached || !actor.isOwner ||
            !BoltNetwork.isRunning || !BoltNetwork.isServer || ControlTransport.Resolve(_bridge.Peer) == null) return false;
        return true;
    }

    /// <summary>
    /// Item must still be plain for the action's id, with module JSON equal to the reserved
    /// capture.
    /// </summary>
    private bool ItemCurrent()
    {
        return Plain(Item, Action.ItemId) && PlayerInventoryBaseline.JsonEqual(Modules, PlayerInventoryBaseline.CaptureModules(Item));
    }

    /// <summary>
    /// Always returns false. It records the reason, marks the transfer Unconfirmed and faults
    /// enforcement, but does not Close, so the world object, the manager and the cursor stay held.
    /// </summary>
    private bool Uncertain(string reason, out string detail)
    {
        State = TransferState.Unconfirmed;
        Detail = detail = reason + " Custody is held; do not retry, refund, or resume the original event.";
        _authority.FaultEnforcement(Detail);
        return false;
    }

    // Terminal cleanup makes no presentation or backend world call.
    private void Close(TransferState state)
    {
        // Removes the transfer from Pending. The manager hold is released only if this transfer
        // still owns it, since a later-load transfer may have replaced it, and the cursor's Active
        // is cleared only if it points here.
        State = state; Pending.Remove(this);
        if (_manager != null && ManagerHolds.TryGetValue(_manager.Pointer, out var held) && ReferenceEquals(held, this)) ManagerHolds.TryRemove(_manager.Pointer, out _);
        if (ReferenceEquals(_cursor.Active, this)) _cursor.Active = null;
    }

    /// <summary>
    /// Only server-owned, attached entities with a nonzero id are captured; WorldCurrent then also
    /// rejects competing custody.
    /// </summary>
    private bool CaptureWorld(BoltEntity? entity)
    {
        if (!Live(entity) || !entity!.isAttached || !entity.isOwner || entity.networkId.PackedValue == 0) return false;
        _world = entity; _worldObject = entity.gameObject; _worldId = entity.networkId.PackedValue; _worldInstanceId = entity.GetInstanceID();
        return WorldCurrent();
    }

    /// <summary>
    /// Beyond identity, Bolt's lookup by the recorded id must return the same entity, so a reused
    /// network id fails.
    /// </summary>
    private bool WorldCurrent()
    {
        return Live(_world) && Live(_worldObject) && _world!.GetInstanceID() == _worldInstanceId &&
            !HasCompetingCustody() &&
            Same(_world.gameObject, _worldObject) && _world.isAttached && _world.isOwner && _world.networkId.PackedValue == _worldId &&
            Same(BoltNetwork.FindEntity(new Bolt.NetworkId(_worldId)), _world);
    }

    /// <summary>
    /// The event must have been raised by the connection resolved for the bridge's current peer.
    /// </summary>
    private bool SourceMatches(Bolt.Event? request) { return request != null && !request.WasCollected && Same(request.RaisedBy, ControlTransport.Resolve(_bridge.Peer)); }

    /// <summary>
    /// Accepts ids within 1..MaxItemId whose data exists for that id, is not unique per instance,
    /// is storable and allows at least 1. The returned instance is freshly created and must have no
    /// modules.
    /// </summary>
    private static bool TryPlainItem(int id, out ItemInstance? item, out string? modules)
    {
        item = null; modules = null;
        if (id is < 1 or > ServerInventory.MaxItemId) return false;
        var data = ItemDatabaseManager.ItemById(id);
        if (!Live(data) || data.Id != id || data._eachInstanceIsUnique || data._canNotBeStored || data._maxAmount < 1) return false;
        item = new ItemInstance(id);
        if (!Plain(item, id)) return false;
        modules = PlayerInventoryBaseline.CaptureModules(item);
        return modules != null;
    }

    /// <summary>
    /// A plain instance matches its id and has live data for that id that is neither unique per
    /// instance nor unstorable. Its module list must be live and empty.
    /// </summary>
    private static bool Plain(ItemInstance? item, int id)
    {
        return item != null && !(item as Il2CppObjectBase)!.WasCollected && item!._itemID == id && Live(item.Data) &&
            item.Data.Id == id && !item.Data._eachInstanceIsUnique && !item.Data._canNotBeStored && item._modules != null &&
            !item._modules.WasCollected && item._modules.Count == 0;
    }

    /// <summary>
    /// Live combines the wrapper check with Unity's destroyed-object test. Same compares native
    /// pointers and is false whenever either side is null or collected.
    /// </summary>
    private static bool Live(UnityEngine.Object? value) { return value != null && !(value as Il2CppObjectBase)!.WasCollected && (bool)value!; }
    private static bool Same(Il2CppObjectBase? a, Il2CppObjectBase? b) { return a != null && b != null && !a.WasCollected && !b.WasCollected && a.Pointer == b.Pointer; }

    /// <summary>
    /// Reserves a plain withdrawal from a native remove event. It requires the same peer, a count
    /// of 1, a plain token instance for the item, a captured slot with stock, current access and a
    /// successful registration. Exceptions report failure.
    /// </summary>
    internal static bool TryReserveWithdrawal(PlayerBridge bridge, PlayerInventoryAuthority authority, in PlayerInventoryFrame reservedGrant,
        ItemStorageRemoveItemEvent request, out InventoryStorage? transfer, out string detail)
    {
        transfer = null; detail = "Only a single plain counted withdrawal from the exact current server slot is supported.";
        try
        {
            if (!TryPrepare(bridge, authority, reservedGrant, TransferKind.Withdrawal, out var route, out detail) || !route!.SourceMatches(request) ||
                request.Count != 1 || request.ItemId != reservedGrant.ItemId ||
                !Plain(request.ItemInstance?.TryCast<ItemInstanceBoltDataToken>()?.ItemInstance, reservedGrant.ItemId) ||
                !route.CaptureStorage(request.GetTargetNetworkIdValue().PackedValue, request.StorageSlotIndex) ||
                route._beforeCount < 1 || !route.AccessCurrent() || !route.Register()) return false;
            transfer = route; detail = route.Detail; return true;
        }
        catch (Exception ex) { detail = "Storage withdrawal reservation failed: " + ex.Message; return false; }
    }

    /// <summary>
    /// Reserves a plain deposit from a native add event. It applies the same checks as a
    /// withdrawal, plus no placement callback on the slot and spare capacity.
    /// </summary>
    internal static bool TryReserveDeposit(PlayerBridge bridge, PlayerInventoryAuthority authority, in PlayerInventoryFrame reservedRemoval,
        ItemStorageAddItemEvent request, out InventoryStorage? transfer, out string detail)
    {
        transfer = null; detail = "Only one plain counted deposit without a placement callback is supported.";
        try
        {
            if (!TryPrepare(bridge, authority, reservedRemoval, TransferKind.Deposit, out var route, out detail) || !route!.SourceMatches(request) ||
                request.Count != 1 || request.ItemId != reservedRemoval.ItemId ||
                !Plain(request.ItemInstance?.TryCast<ItemInstanceBoltDataToken>()?.ItemInstance, reservedRemoval.ItemId) ||
                !route.CaptureStorage(request.GetTargetNetworkIdValue().PackedValue, request.StorageSlotIndex) ||
                route._slot!.ValidateItemPlacementCallback != null || route._beforeCount >= route._maximumCount ||
                !route.AccessCurrent() || !route.Register()) return false;
            transfer = route; detail = route.Detail; return true;
        }
        catch (Exception ex) { detail = "Storage deposit reservation failed: " + ex.Message; return false; }
    }

    /// <summary>
    /// Walks from the entity to its storage component (fixed or mobile, not busy, on this entity),
    /// the slot list, the networked state's slot array, the slot, its manager and the bucket for
    /// the item. Plain transfers need a bucket without unique instances, while variants capture
    /// their extra state. It ends by checking storage at the captured count and capturing the
    /// single interaction group.
    /// </summary>
    private bool CaptureStorage(ulong networkId, int slotIndex)
    {
        if (slotIndex < 0 || networkId == 0 || !CaptureWorld(BoltNetwork.FindEntity(new Bolt.NetworkId(networkId)))) return false;
        _slotIndex = slotIndex;
        var interface_ = _world!.GetComponentInChildren<IScrewStructureWithStorageBase>();
        if (interface_ == null || interface_.WasCollected) return false;
        if (interface_.TryCast<ScrewStructureWithStorage>() is { } fixedStorage)
        {
            if (fixedStorage._isBusy || !Same(fixedStorage.entity, _world)) return false;
            _storage = fixedStorage; _slots = fixedStorage._storageSlots;
        }
        else if (interface_.TryCast<ScrewStructureWithStorageMobile>() is { } mobileStorage)
        {
            if (mobileStorage._isBusy || !Same(mobileStorage.entity, _world)) return false;
            _storage = mobileStorage; _slots = mobileStorage._storageSlots;
        }
        else return false;
        if (_slots == null || _slots.WasCollected || slotIndex >= _slots.Count || !_world.StateIs<IScrewStructureWithStorageState>()) return false;
        _storageState = _world.GetState<IScrewStructureWithStorageState>();
        if (_storageState == null || _storageState.WasCollected || _storageState.StorageSlots == null || _storageState.StorageSlots.WasCollected ||
            slotIndex >= _storageState.StorageSlots.Length) return false;
        _slot = _slots[slotIndex];
        if (!Live(_slot) || !Same(_slot._boltEntity, _world) || _slot.StorageSlotIndex != slotIndex) return false;
        _manager = _slot._itemInstanceManager;
        if (!Live(_manager)) return false;
        _map = _manager!._itemsMap;
        // The bucket's capacity must be at least 1 and its count must not be negative.
        if (_map == null || _map.WasCollected || !_map.TryGetValue(Action.ItemId, out _entry!) || _entry == null || _entry.WasCollected ||
            _entry.Count < 0 || _entry.MaxCount < 1 || (!IsWorldVariant && !NoUniqueItems(_entry))) return false;
        _beforeCount = _entry.Count; _maximumCount = _entry.MaxCount;
        _contentsChanged = _slot.OnStorageContentsChanged;
        if (IsWorldVariant && !CaptureVariantStorage()) return false;
        return StorageCurrent(_beforeCount) && CaptureStorageInteraction();
    }

    /// <summary>
    /// Re-walks the whole capture and demands the same objects and a bucket count equal to count.
    /// Capacity must be unchanged, and the contents-changed callback must be the same one, or
    /// absent when none was captured.
    /// </summary>
    private bool StorageCurrent(int count)
    {
        if (!WorldCurrent() || !Live(_storage) || !Live(_slot) || !Live(_manager) ||
            !Same(_world!.GetComponentInChildren<IScrewStructureWithStorageBase>(), _storage!) ||
            !Same(_slot!._boltEntity, _world) || _slot.StorageSlotIndex != _slotIndex ||
            !Same(_slot._itemInstanceManager, _manager) || !Same(_manager!._itemsMap, _map) || _slots == null ||
            _slots.WasCollected || _slotIndex >= _slots.Count || !Same(_slots[_slotIndex], _slot) || !_world.StateIs<IScrewStructureWithStorageState>() ||
            !Same(_world.GetState<IScrewStructureWithStorageState>(), _storageState) || _storageState!.StorageSlots == null ||
            _storageState.StorageSlots.WasCollected || _slotIndex >= _storageState.StorageSlots.Length) return false;
        if (_storage!.TryCast<ScrewStructureWithStorage>() is { } fixedStorage)
        {
            if (fixedStorage._isBusy || !Same(fixedStorage.entity, _world) || !Same(fixedStorage._storageSlots, _slots)) return false;
        }
        else if (_storage.TryCast<ScrewStructureWithStorageMobile>() is { } mobileStorage)
        {
            if (mobileStorage._isBusy || !Same(mobileStorage.entity, _world) || !Same(mobileStorage._storageSlots, _slots)) return false;
        }
        else return false;
        if (!_map!.TryGetValue(Action.ItemId, out var now) || !Same(now, _entry) || now.Count != count || now.MaxCount != _maximumCount ||
            (IsWorldVariant ? !VariantStorageCurrent(count) : !NoUniqueItems(now))) return false;
        var callback = _slot.OnStorageContentsChanged;
        return (_contentsChanged is null ? callback is null : Same(callback, _contentsChanged));
    }

    /// <summary>
    /// True when the bucket has no unique-instance list or an empty one.
    /// </summary>
    private static bool NoUniqueItems(ItemInstanceManager.Items entry)
    {
        return entry.UniqueInstances == null || (!entry.UniqueInstances.WasCollected && entry.UniqueInstances.Count == 0);
    }

    // Registration is identical, but native direction changes both the remove target and the final add target.
    private bool TakeStorage(out string detail)
    {
        detail = Detail;
        if (!StorageCurrent(_beforeCount) || !AccessCurrent()) return false;
        // TakingSource must be set before the native call, because PermitManagerWrite and
        // PermitWorldVariantRemoval allow removals only in that state.
        State = TransferState.TakingSource;
        // Unique variant items are removed as the exact donor instance, everything else by counted
        // removal. Either way the call must report one unit and leave the bucket one lower, for
        // example 5 becoming 4.
        if ((IsWorldVariant && Item.Data._eachInstanceIsUnique ? RemoveVariantStorageItem() : RemoveReservedStorageItem()) != 1 ||
            !Current() || !StorageCurrent(_beforeCount - 1)) return Uncertain("The exact storage debit was not confirmed.", out detail);
        // Entity re-read and ItemsRemoved are native synchronization, not an extra count change.
        _contentsChanged?.Invoke(Action.ItemId);
        // After publication, the bucket must still show the lowered count and the same objects.
        if (!Current() || !StorageCurrent(_beforeCount - 1)) return Uncertain("Storage identity changed during native contents publication.", out detail);
        State = TransferState.SourceTaken;
        Detail = detail = "One native storage unit removed and published; reserved grant remains unsent.";
        return true;
    }

    // The safe variant deposits the player removal receipt's exact detached destination copy, never a source donor.
    internal bool TryApplyDeposit(in PlayerInventoryFrame removalApplied, out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || Kind != TransferKind.Deposit ||
            State != TransferState.RemovalRequested || !RemovalReceipt(removalApplied)) return false;
        _busy = true;
        try
        {
            // Plain deposits must still have no placement callback, variant deposits need the
            // earlier accepted placement, and the slot must still have room.
            if (!Current() || !WorldItemCurrent() || !AccessCurrent() || !StorageCurrent(_beforeCount) ||
                (IsWorldVariant ? !_variant!.PlacementAccepted : _slot!.ValidateItemPlacementCallback != null) || _beforeCount >= _maximumCount)
                return Uncertain("Deposit destination changed after the native player removal.", out detail);
            // ApplyingDestination must be set before the add, because both addition permits
            // require it.
            State = TransferState.ApplyingDestination;
            // The add must go through the hook and leave the bucket one higher, for example 3
            // becoming 4.
            if (!(IsWorldVariant && Item.Data._eachInstanceIsUnique ? AddVariantStorageItem() : AddReservedStorageItem()) ||
                !Current() || !StorageCurrent(_beforeCount + 1)) return Uncertain("The exact storage addition was not confirmed.", out detail);
            _contentsChanged?.Invoke(Action.ItemId);
            if (!Current() || !StorageCurrent(_beforeCount + 1)) return Uncertain("Deposit publication changed its native destination.", out detail);
            State = TransferState.WorldApplied;
            Detail = detail = "One native storage unit deposited after its exact player removal receipt.";
            return true;
        }
        catch (Exception ex) { return Uncertain("Deposit is unconfirmed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Settles a deposit or drop after WorldApplied, on the same removal receipt. The ledger record
    /// must show quantity BeforeQuantity - 1 and be consumed exactly when that quantity is 0. From
    /// 1 the item ends at 0 and consumed; from 3 it ends at 2 and not consumed.
    /// </summary>
    internal bool TryCompleteRemoval(in PlayerInventoryFrame removalApplied, out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.WorldApplied || !RemovalReceipt(removalApplied)) return false;
        _busy = true;
        try
        {
            if (!Current()) return Uncertain("Actor changed before world transfer settlement.", out detail);
            // Deposits must still show the raised count, and drops must still see the spawned
            // pickup intact.
            if (Kind == TransferKind.Deposit ? !StorageCurrent(_beforeCount + 1) : !PickupCurrent()) return Uncertain("Native destination changed before world transfer settlement.", out detail);
            if (!_authority.TryReadItem(Action.Key, out var committed) || committed.ItemId != Action.ItemId ||
                committed.Quantity != Action.BeforeQuantity - 1 || committed.Consumed != (committed.Quantity == 0))
                return Uncertain("World receipt has no matching committed inventory debit.", out detail);
            // The aggregate success is committed; release only its detached collection containment. The shared
            // donor, pickup, and deposit source retain native containment if settlement or revocation fails.
            if (IsWorldVariant) _authority.MutationEnforcement!.ReleaseDetachedModules(Item);
            Close(TransferState.Committed);
            Detail = detail = "Player debit and native destination receipt settled; no second debit or spawn was issued.";
            return true;
        }
        catch (Exception ex) { return Uncertain("World transfer settlement failed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Reserves a plain drop from a native DropItem event. The event must ask for one item that is
    /// not pre-spawned and not kinematic, without impact avoidance, with despawning on, at rest,
    /// with a finite pose and a plain token. Its prefab id must match the item's pickup prefab. The
    /// request's own pose is kept, and AccessCurrent runs the clearance check on it before
    /// registration.
    /// </summary>
    internal static bool TryReserveDrop(PlayerBridge bridge, PlayerInventoryAuthority authority, in PlayerInventoryFrame reservedRemoval,
        DropItem request, out InventoryStorage? transfer, out string detail)
    {
        transfer = null; detail = "Only one plain inventory item dropped through its native pickup prefab is supported.";
        try
        {
            if (!TryPrepare(bridge, authority, reservedRemoval, TransferKind.Drop, out var route, out detail) || !route!.SourceMatches(request) ||
                request.ItemCount != 1 || request.GetPreSpawnedNetworkIdValue().PackedValue != 0 || request.PreSpawned != null ||
                request.IsKinematic || request.AvoidImpacts || !request.ShouldDespawn || !request.Velocity.Equals(Vector3.zero) ||
                !request.Torque.Equals(Vector3.zero) || !Finite(request.Position) || !Finite(request.Rotation) ||
                !Plain(request.ItemInstance?.TryCast<ItemInstanceBoltDataToken>()?.ItemInstance, reservedRemoval.ItemId)) return false;
            var prefab = route.Item.Data.PickupPrefab;
            if (!Live(prefab) || !ItemUtils.IsValidForCurrentGameMode(route.Item.Data) || PoolManager.Pools == null ||
                PoolManager.Pools.WasCollected || !PoolManager.Pools.TryGetValue("PickUps", out var pool) || !Live(pool)) return false;
            // Reject close-but-invalid native regions at the bridge, including overlap mode, rather than letting
            // the authoritative factory return a pickup after its own clearance workload.
            var entity = prefab.GetComponent<BoltEntity>();
            var pickup = prefab.GetComponentInChildren<PickUp>();
            var dynamicPickup = prefab.GetComponent<CoopDynamicPickUp>();
            if (!Live(entity) || entity.prefabId.Value != request.PrefabId.Value || !Live(dynamicPickup) ||
                !PlainPickupShape(pickup, reservedRemoval.ItemId)) return false;
            route._dropPrefab = prefab; route._dropPosition = request.Position; route._dropRotation = request.Rotation;
            if (!route.AccessCurrent() || !route.Register()) return false;
            transfer = route; detail = route.Detail; return true;
        }
        catch (Exception ex) { detail = "Drop reservation failed: " + ex.Message; return false; }
    }

    /// <summary>
    /// Reads the pickup and the dynamic pickup from the captured entity. Drops skip interaction
    /// capture, because the actor never touched the object that gets spawned.
    /// </summary>
    private bool CapturePickup()
    {
        _pickup = _world!.GetComponentInChildren<PickUp>();
        _dynamicPickup = _world.GetComponent<CoopDynamicPickUp>();
        if (!PlainPickupShape(_pickup, Action.ItemId) || !Live(_dynamicPickup)) return false;
        _pickupItem = _pickup!._ItemInstance_k__BackingField;
        return PickupCurrent() && (Kind == TransferKind.Drop || CapturePickupInteraction());
    }

    /// <summary>
    /// Drops are re-checked by clearance at the recorded pose; every other kind by world identity
    /// and interaction overlap.
    /// </summary>
    private bool AccessCurrent()
    {
        if (_router?.Current() != true) return false;
        if (Kind == TransferKind.Drop) return Live(_dropPrefab) && Finite(_dropRotation) && _router!.CheckDrop(_dropPrefab!, _dropPosition);
        return WorldCurrent() && InteractionCurrent();
    }

    // The native collider remains a mutable Unity/physics target. Each use therefore re-bounds its identity,
    // shape, trigger state, and activation before any physical probing or native touch/grab/request dispatch.
    private bool CapturePickupInteraction()
    {
        if (!Live(_pickup) || _router == null) return false;
        var candidates = _pickup!.GetComponentsInChildren<Collider>(true);
        // Counts qualifying triggers first, then fills arrays of exactly that size in a second
        // pass, so the arrays hold no gaps. Between 1 and 32 candidate colliders are accepted.
        if (candidates == null || candidates.WasCollected || candidates.Length is < 1 or > 32) return false;
        var count = 0;
        for (var index = 0; index < candidates.Length; index++) if (PickupTriggerCurrent(candidates[index])) count++;
        if (count == 0) return false;
        _interactionTargets = new Collider[count]; _interactionTargetIds = new int[count];
        for (int index = 0, stored = 0; index < candidates.Length; index++)
        {
            var collider = candidates[index];
            if (!PickupTriggerCurrent(collider)) continue;
            _interactionTargets[stored] = collider;
            _interactionTargetIds[stored++] = collider.GetInstanceID();
        }
        return true;
    }

    /// <summary>
    /// Requires exactly one interaction group for this item bound to the captured slot; a second
    /// match fails. The group's collider becomes the only interaction target, and variants also
    /// require it to be the reserved group.
    /// </summary>
    private bool CaptureStorageInteraction()
    {
        if (!Live(_slot) || !Live(_world) || _router == null) return false;
        InWorldLayoutItemGroup? owner = null;
        var groups = _world!.GetComponentsInChildren<InWorldLayoutItemGroup>(true);
        if (groups == null || groups.WasCollected || groups.Length is < 1 or > 128) return false;
        for (var index = 0; index < groups.Length; index++)
        {
            var group = groups[index];
            if (!Live(group) || group._itemId != Action.ItemId || !Same(group._storage, _slot)) continue;
            if (owner != null) return false;
            owner = group;
        }
        if (!WorldGroupCurrent(owner, Kind == TransferKind.Deposit) || !owner!.isActiveAndEnabled || (IsWorldVariant && !Same(owner, _variant!.Group))) return false;
        var collider = owner._interactionCollider;
        if (!InteractionTriggerCurrent(collider)) return false;
        _interactionGroup = owner; _interactionTargets = [collider]; _interactionTargetIds = [collider.GetInstanceID()];
        return true;
    }

    /// <summary>
    /// The collider must be a trigger on the interaction layer, active in the hierarchy and under
    /// the captured world entity. Being enabled is not required here.
    /// </summary>
    private bool InteractionTriggerCurrent(Collider? collider)
    {
        return Live(collider) && collider!.isTrigger && collider.gameObject.activeInHierarchy &&
            collider.gameObject.layer == _router!.InteractionTargetLayer && Same(collider.GetComponentInParent<BoltEntity>(true), _world);
    }

    /// <summary>
    /// Pickup targets must also be enabled and belong to the captured PickUp.
    /// </summary>
    private bool PickupTriggerCurrent(Collider? collider)
    {
        return InteractionTriggerCurrent(collider) && collider!.enabled &&
            Same(collider.GetComponentInParent<PickUp>(true), _pickup);
    }

    /// <summary>
    /// Re-validates the captured targets by instance id and, for storage, the group's binding to
    /// slot, item and collider. The router then checks the physical overlap; only storage groups
    /// are passed, so only their facing rule applies.
    /// </summary>
    private bool InteractionCurrent()
    {
        if (_interactionTargets == null || _interactionTargetIds == null || _interactionTargets.Length == 0 ||
            _interactionTargets.Length != _interactionTargetIds.Length) return false;
        var pickup = Kind == TransferKind.Pickup;
        if (!pickup && (!WorldGroupCurrent(_interactionGroup, Kind == TransferKind.Deposit) || !Same(_interactionGroup!._storage, _slot) ||
            !_interactionGroup!.isActiveAndEnabled || _interactionGroup._itemId != Action.ItemId ||
            !Same(_interactionGroup._interactionCollider, _interactionTargets[0]) || (IsWorldVariant && !Same(_interactionGroup, _variant!.Group)))) return false;
        for (var index = 0; index < _interactionTargets.Length; index++)
        {
            var collider = _interactionTargets[index];
            if (!InteractionTriggerCurrent(collider) || collider.GetInstanceID() != _interactionTargetIds[index] ||
                (pickup && !Same(collider.GetComponentInParent<PickUp>(true), _pickup))) return false;
        }
        return _router!.CheckInteraction(_interactionTargets, pickup ? null : _interactionGroup);
    }

    /// <summary>
    /// Checks everything about the pickup that TakePickup and settlement rely on. Entity, object,
    /// pickup and dynamic pickup must keep their identity, with no pending or finished collection
    /// or destruction, a bundle count of 0 or 1, no pooling, and the same item instance with
    /// modules that still match the reservation. Variants require the donor snapshot's instance to
    /// be current; plain transfers require a plain item.
    /// </summary>
    private bool PickupCurrent()
    {
        return WorldCurrent() && PlainPickupShape(_pickup, Action.ItemId) && Live(_dynamicPickup) &&
            Same(_world!.GetComponentInChildren<PickUp>(), _pickup) && Same(_world.GetComponent<CoopDynamicPickUp>(), _dynamicPickup) &&
            Same(_pickup!.gameObject, _worldObject) &&
            _worldObject!.activeInHierarchy && !_pickup._forceDisabled && Same(_pickup._destroyTarget, _worldObject) &&
            (_pickup._cachedBoltEntity is null || Same(_pickup._cachedBoltEntity, _world)) && Same(_dynamicPickup!.entity, _world) &&
            _dynamicPickup._bundleCount is >= 0 and <= 1 &&
            IsUnpooledPickup(_pickup) && !_pickup._pendingDestroyThroughBolt &&
            !_pickup._isBeingDestroyed && !_pickup._isCollected && !_pickup._Used_k__BackingField && _pickup._remainingItemCountNotCollected == 0 &&
            Same(_pickup._ItemInstance_k__BackingField, _pickupItem) &&
            (IsWorldVariant ? Same(_variant!.Donor.Native, _pickupItem) && _variant.Donor.Current() : Plain(_pickupItem, Action.ItemId)) &&
            PlayerInventoryBaseline.JsonEqual(Modules, PlayerInventoryBaseline.CaptureModules(_pickupItem));
    }

    /// <summary>
    /// Matches the exact runtime type name, so subclasses fail. It rejects every special pickup
    /// behaviour, any amount range other than exactly 1, extra items, and a destroy target other
    /// than the pickup's own object.
    /// </summary>
    private static bool PlainPickupShape(PickUp? pickup, int id)
    {
        if (!Live(pickup) || pickup!.GetIl2CppType().FullName != "Sons.Gameplay.PickUp" || pickup._itemId != id || pickup._infinite ||
            pickup._disableInsteadOfDestroy ||
            pickup._destroyIfAlreadyOwned || pickup._destroyIfFull || pickup._forceAutoEquip || pickup._needsFullBodyInteraction ||
            pickup._poolManagerDespawnCreature || pickup._spawnSpiders || pickup._spawnOnPickup != null ||
            pickup._spawnAfterPickupPrefab != null || pickup._spawnAfterPickupPrefab2 != null ||
            pickup._spawnAfterPickupTr != null ||
            (pickup._destroyTarget != null && !Same(pickup._destroyTarget, pickup.gameObject)) ||
            pickup._amount == null || pickup._amount.WasCollected || pickup._amount._min != 1 || pickup._amount._max != 1) return false;
        var extras = pickup._additionalItems;
        return extras == null || (!extras.WasCollected && extras.Count == 0);
    }

    /// <summary>
    /// The pickup's destroy target must be live and must not currently be spawned from the PickUps
    /// pool.
    /// </summary>
    private static bool IsUnpooledPickup(PickUp pickup)
    {
        var pools = PoolManager.Pools;
        return pools != null && !pools.WasCollected && pools.TryGetValue("PickUps", out var pool) && Live(pool) &&
            Live(pickup._destroyTarget) && !pool.IsSpawned(pickup._destroyTarget.transform);
    }

    // The vanilla destroy path raises its server-owned respawn timer. It remains one native request.
    private bool TakePickup(out string detail)
    {
        detail = Detail;
        if (!PickupCurrent() || !AccessCurrent()) return false;
        State = TransferState.TakingSource;
        // Destruction is requested through Bolt once. The state moves to SourceRetiring straight
        // after, and neither TryTakeSource nor TryTakeWorldSource runs outside Reserved, so
        // destruction cannot be requested again.
        BoltNetwork.Destroy(_worldObject);
        State = TransferState.SourceRetiring; Detail = detail = "Pickup retirement requested once; grant waits for exact source destruction.";
        // If the destruction is not yet visible, the call returns false and
        // TryObservePickupRetirement must be polled.
        return ObservePickupRetirement(out detail);
    }

    /// <summary>
    /// Polling step for a pickup in SourceRetiring. A false result means either still waiting or
    /// Uncertain, which State and Detail tell apart.
    /// </summary>
    internal bool TryObservePickupRetirement(out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || Kind != TransferKind.Pickup || State != TransferState.SourceRetiring) return false;
        _busy = true;
        try { return ObservePickupRetirement(out detail); }
        catch (Exception ex) { return Uncertain("Pickup retirement is unconfirmed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Returns false and waits while Bolt still finds the same live entity, or while the Unity
    /// object is not yet destroyed. A different live entity under the id, or a collected wrapper,
    /// becomes Uncertain. Only when no live entity is found and the object reports destroyed does
    /// the source count as taken.
    /// </summary>
    private bool ObservePickupRetirement(out string detail)
    {
        detail = Detail;
        if (!Current()) return Uncertain("Actor retired while its pickup source was being destroyed.", out detail);
        var current = BoltNetwork.FindEntity(new Bolt.NetworkId(_worldId));
        if (current != null && !current.WasCollected && current) return !Same(current, _world) && Uncertain("Pickup network identity was reused.", out detail);
        // A vanilla pool may retain a deactivated object; only its Bolt entity is authoritative source removal.
        if (_worldObject == null || _worldObject.WasCollected) return Uncertain("Pickup wrapper ended before source destruction could be observed.", out detail);
        if (_worldObject) return false;
        State = TransferState.SourceTaken;
        Detail = detail = "Exact pickup source destroyed; one reserved native grant may now be sent.";
        return true;
    }

    /// <summary>
    /// After the Applied removal receipt, spawns one pickup with the reserved item, its prefab data
    /// and the drop pose. The returned object's entity becomes the world custody and must form a
    /// plain pickup for the item. The transfer then waits in WorldApplied for settlement.
    /// </summary>
    internal bool TryApplyDrop(in PlayerInventoryFrame removalApplied, out string detail)
    {
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || Kind != TransferKind.Drop ||
            State != TransferState.RemovalRequested || !RemovalReceipt(removalApplied)) return false;
        _busy = true;
        try
        {
            if (!Current() || !ItemCurrent() || !AccessCurrent() || !Live(_dropPrefab) ||
                !Same(Item.Data.PickupPrefab, _dropPrefab) || !ItemUtils.IsValidForCurrentGameMode(Item.Data))
                return Uncertain("Drop definition or actor changed after the native player removal.", out detail);
            State = TransferState.ApplyingDestination;
            var zero = new Il2CppSystem.Nullable<Vector3>();
            var terminal = new Il2CppSystem.Nullable<Vector3>();
            var dropped = ItemUtils.SpawnItemPickup(Item.Data, _dropPosition, _dropRotation, Vector3.zero,
                false, true, true, false, Item, null, 1, zero, terminal, true, false);
            if (!Live(dropped)) return Uncertain("Native drop factory returned no live object.", out detail);
            // CaptureWorld overwrites _worldObject with the entity's object, so comparing it with
            // dropped afterwards confirms that the entity sits on the returned object itself.
            _worldObject = dropped;
            var entity = dropped.GetComponent<BoltEntity>();
            if (!CaptureWorld(entity) || !Same(dropped, _worldObject) || !CapturePickup() || !Current())
                return Uncertain("Native drop return did not establish one exact plain pickup.", out detail);
            State = TransferState.WorldApplied;
            Detail = detail = "One native pickup created after the exact player removal receipt; ledger settlement is pending.";
            return true;
        }
        catch (Exception ex) { return Uncertain("World drop is unconfirmed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Rejects NaN and infinite components.
    /// </summary>
    private static bool Finite(Vector3 value) { return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z); }
    /// <summary>
    /// Quaternion.Dot of a quaternion with itself is its squared norm, so this also demands a
    /// rotation within 0.001 of unit length.
    /// </summary>
    private static bool Finite(Quaternion value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z) && float.IsFinite(value.w) &&
            MathF.Abs(Quaternion.Dot(value, value) - 1f) < .001f;
    }

    // ------- world-variant module custody support -------

    internal bool IsWorldVariant => _variant != null;

    /// <summary>
    /// Wider than Plain: items that are unique per instance may carry up to 32 modules, while all
    /// other items must still have none.
    /// </summary>
    internal static bool StorableWorldItem(ItemInstance? item)
    {
        return item is { WasCollected: false } && item._itemID is > 0 and <= ServerInventory.MaxItemId && Live(item.Data) && item.Data.Id == item._itemID &&
            !item.Data._canNotBeStored && item.Data._maxAmount > 0 && item._modules is { WasCollected: false } && item._modules.Count >= 0 && item._modules.Count <= 32 &&
            (item.Data._eachInstanceIsUnique || item._modules.Count == 0);
    }

    /// <summary>
    /// server selects the expected ownership: true requires a locally owned entity, false one owned
    /// elsewhere. The liveness and shape checks are the same as in TryDescribeSourcePickup, and the
    /// snapshot constructor can throw on a bad module.
    /// </summary>
    internal static bool TryDescribeVariantPickup(PickUp? pickup, bool server, out ulong world, out WorldItemSnapshot? donor)
    {
        world = 0; donor = null;
        if (!Live(pickup) || !PlainPickupShape(pickup, pickup!._itemId) || !pickup.gameObject.activeInHierarchy ||
            pickup._forceDisabled || pickup._isCollected || pickup._isBeingDestroyed || pickup._pendingDestroyThroughBolt ||
            pickup._Used_k__BackingField || pickup._remainingItemCountNotCollected != 0 || !IsUnpooledPickup(pickup)) return false;
        var entity = pickup.GetComponent<BoltEntity>();
        var dynamicPickup = pickup.GetComponent<CoopDynamicPickUp>();
        if (!Live(entity) || !entity!.isAttached || entity.isOwner != server || entity.networkId.PackedValue == 0 ||
            !Same(entity.gameObject, pickup.gameObject) || !Same(pickup._destroyTarget, pickup.gameObject) ||
            !Same(BoltNetwork.FindEntity(entity.networkId), entity) || !Live(dynamicPickup) ||
            !Same(dynamicPickup!.entity, entity) || dynamicPickup._bundleCount is < 0 or > 1 ||
            !StorableWorldItem(pickup._ItemInstance_k__BackingField) || pickup._ItemInstance_k__BackingField._itemID != pickup._itemId) return false;
        donor = new WorldItemSnapshot(pickup._ItemInstance_k__BackingField); world = entity.networkId.PackedValue;
        return true;
    }

    /// <summary>
    /// The group must be active, of the exact runtime type, with interaction enabled, no inventory
    /// bypass or forced equip, a transfer amount of 1, and live storage and manager. Deposits also
    /// need add interaction to be unblocked.
    /// </summary>
    internal static bool WorldGroupCurrent(InWorldLayoutItemGroup? group, bool deposit)
    {
        return Live(group) && group!.gameObject.activeInHierarchy &&
            group.GetIl2CppType().FullName == "Sons.Inventory.InWorldLayoutItemGroup" && !group._disableInteraction && !group._bypassPlayerInventoryUpdate &&
            !group._forceEquip && group._transferAmount == 1 && (!deposit || !group._blockAddItemInteraction) && Live(group._storage) && Live(group._storage._itemInstanceManager);
    }

    /// <summary>
    /// Reads a bucket whose count lies within 0..MaxCount, for storable data. Items that are not
    /// unique per instance need no unique instances; unique items need one instance per counted
    /// unit and at most 4096 units.
    /// </summary>
    internal static bool TryReadWorldBucket(ItemInstanceManager? manager, int id, out ItemInstanceManager.Items? bucket)
    {
        bucket = null;
        if (!Live(manager) || manager!._itemsMap == null || manager._itemsMap.WasCollected || !manager._itemsMap.TryGetValue(id, out bucket) ||
            bucket == null || bucket.WasCollected || bucket.Count < 0 || bucket.MaxCount < 1 || bucket.Count > bucket.MaxCount) return false;
        var data = ItemDatabaseManager.ItemById(id);
        if (!Live(data) || data.Id != id || data._canNotBeStored) return false;
        if (!data._eachInstanceIsUnique) return NoUniqueItems(bucket);
        // A fixed managed read bound protects the native transfer; storage disk format may legitimately exceed it.
        return bucket.UniqueInstances != null && !bucket.UniqueInstances.WasCollected && bucket.UniqueInstances.Count == bucket.Count && bucket.Count <= 4096;
    }

    /// <summary>
    /// Picks the instance a group transfer would move. For deposits the source is the group storage
    /// and the player's bucket supplies the donor; for withdrawals both are the group storage. An
    /// arrow-validating deposit into non-empty storage takes the first player instance whose arrow
    /// type equals that of the first stored instance, failing when none does. Otherwise it uses the
    /// last retained unique instance, or a fresh plain item when there are none.
    /// </summary>
    internal static bool TrySelectWorldDonor(InWorldLayoutItemGroup? group, ItemInstanceManager? player, bool deposit,
        out ItemInstance? donor)
    {
        donor = null;
        if (!WorldGroupCurrent(group, deposit) || !TryReadWorldBucket(group!._storage._itemInstanceManager, group._itemId, out var source)) return false;
        // A deposit's ordered preflight needs the read-only current player bucket before escrow registration.
        if (!TryReadWorldBucket(deposit ? player : group._storage._itemInstanceManager, group._itemId, out var destination) || destination!.Count == 0 ||
            (deposit && source!.Count >= source.MaxCount)) return false;
        // A native group destroys while reading LastInStock, including when its previous InteractionEnabled
        // value was false. Never dereference a plain jar, and never perform a group/slot ownership mutation here.
        if (deposit && group._validateArrowType && source!.Count > 0)
        {
            if (source.UniqueInstances == null || source.UniqueInstances.Count == 0 ||
                destination!.UniqueInstances == null || destination.UniqueInstances.WasCollected ||
                !TryReadArrowType(source.UniqueInstances[0], out var expected)) return false;
            for (var index = 0; index < destination.UniqueInstances.Count; index++)
            {
                var candidate = destination.UniqueInstances[index];
                if (TryReadArrowType(candidate, out var type) && type == expected) { donor = candidate; break; }
            }
        }
        else if (destination!.UniqueInstances is { Count: > 0 } retained) donor = retained[^1];
        else if (!TryPlainItem(group._itemId, out donor, out _)) return false;
        return StorableWorldItem(donor) && donor!._itemID == group._itemId;
    }

    /// <summary>
    /// Reads the arrow type from a storable item's arrow upgrade module; returns false when the
    /// module or its data is absent.
    /// </summary>
    private static bool TryReadArrowType(ItemInstance item, out ArrowUpgradeItemData.Type type)
    {
        type = default;
        if (!StorableWorldItem(item) || !item.TryGetModule<ArrowUpgradeItemInstanceModule>(out var module) ||
            module == null || module.WasCollected || module._data == null || module._data.WasCollected) return false;
        type = module._data.Type; return true;
    }

    /// <summary>
    /// Resolves the donor for a variant intent against a server-owned world object that no transfer
    /// holds. Pickups use the pickup's own item. Storage needs exactly one group for the item on
    /// the intent's slot of this entity. Deposits take the player's donor, which must match the
    /// stored arrow type; withdrawals take a selected stored instance, and for arrow items the
    /// first stored one whose type equals the selected one's. The donor's module fingerprint must
    /// equal the intent's.
    /// </summary>
    internal static bool TryResolveWorldVariant(in PlayerWorldIntent intent, ItemInstance? playerDonor, out WorldItemSnapshot? donor,
        out InWorldLayoutItemGroup? group)
    {
        donor = null; group = null;
        if (intent.Action == TransferKind.Drop) return false;
        var world = BoltNetwork.FindEntity(new Bolt.NetworkId(intent.World));
        if (!Live(world) || !world!.isAttached || !world.isOwner || IsWorldHeld(world, -1)) return false;
        if (intent.Action == TransferKind.Pickup)
        {
            return TryDescribeVariantPickup(world.GetComponentInChildren<PickUp>(), true, out var pickupWorld, out donor) &&
                pickupWorld == intent.World && donor!.Native._itemID == intent.ItemId &&
                PlayerInventoryWire.HashModules(donor.Modules) == intent.ModuleFingerprint;
        }
        var groups = world.GetComponentsInChildren<InWorldLayoutItemGroup>(true);
        if (groups == null || groups.Length > 128) return false;
        foreach (var candidate in groups)
        {
            if (Live(candidate) && candidate._itemId == intent.ItemId && Live(candidate._storage) && candidate._storage.StorageSlotIndex == intent.Slot && Same(candidate._storage._boltEntity, world))
            { if (group != null) return false; group = candidate; }
        }
        var deposit = intent.Action == TransferKind.Deposit;
        if (!WorldGroupCurrent(group, deposit) || !TryReadWorldBucket(group!._storage._itemInstanceManager, intent.ItemId, out var bucket)) return false;
        ItemInstance? selected;
        if (deposit)
        {
            if (!StorableWorldItem(playerDonor) || bucket!.Count >= bucket.MaxCount) return false;
            selected = playerDonor;
            if (group!._validateArrowType && bucket.Count > 0 && (bucket.UniqueInstances == null || bucket.UniqueInstances.Count == 0 ||
                !TryReadArrowType(bucket.UniqueInstances[0], out var expected) || !TryReadArrowType(selected!, out var candidateType) || expected != candidateType)) return false;
        }
        else
        {
            // A mandatory destination gate prevents donor detachment until the merged client bucket can receive it.
            if (!TrySelectWorldDonor(group!, null, false, out selected)) return false;
            if (selected!.TryGetModule<ArrowUpgradeItemInstanceModule>(out _))
            {
                if (!TryReadArrowType(selected!, out var selectedType) || bucket!.UniqueInstances == null) return false;
                selected = null;
                for (var index = 0; index < bucket.UniqueInstances.Count; index++)
                {
                    var candidate = bucket.UniqueInstances[index];
                    if (TryReadArrowType(candidate, out var candidateType) && candidateType == selectedType) { selected = candidate; break; }
                }
                if (selected == null) return false;
            }
        }
        donor = new WorldItemSnapshot(selected!);
        return selected!._itemID == intent.ItemId && PlayerInventoryWire.HashModules(donor.Modules) == intent.ModuleFingerprint;
    }

    /// <summary>
    /// Reserves a module-bearing transfer without TryPrepare, checking the same frame fields
    /// directly. Item is the escrow instance rather than a fresh one, and the donor must be current
    /// and match it by content. Grant intents need a GrantPrepare frame keyed by its own
    /// transaction with the intent's fingerprint, and removal intents need a Remove frame keyed by
    /// the intent key. Capture, access and registration then follow as in the plain path.
    /// </summary>
    internal static bool TryReserveWorldVariant(PlayerBridge bridge, PlayerInventoryAuthority authority, in PlayerInventoryFrame action,
        in PlayerWorldIntent intent, WorldItemSnapshot? donor, ItemInstance? escrow, InWorldLayoutItemGroup? group,
        out InventoryStorage? transfer, out string detail)
    {
        transfer = null; detail = "Exact world donor and reserved module-bearing transaction are required.";
        if (bridge == null || authority == null || !Cursors.TryGetValue(authority, out var cursor) ||
            cursor.Router?.Current() != true || cursor.Active != null || action.Transaction <= cursor.LastTransaction ||
            authority.LastTransaction != action.Transaction || action.Transaction == 0 ||
            action.Quantity != 1 || action.ItemId != intent.ItemId || action.MigrationId != bridge.Plan.Id ||
            action.Generation != bridge.Plan.Generation || action.NetworkId != bridge.NetworkId ||
            action.Fingerprint != authority.AcceptedBaselineFingerprint || !bridge.TryReadCurrentTarget(out var actor) ||
            !Live(actor) || donor == null || !donor.Current() || !donor.Matches(escrow!) ||
            PlayerInventoryWire.HashModules(donor.Modules) != intent.ModuleFingerprint ||
            (intent.IsGrant ? action.Kind != PlayerInventoryMessage.GrantPrepare || action.Key != action.Transaction ||
                action.ModuleFingerprint != intent.ModuleFingerprint :
                action.Kind != PlayerInventoryMessage.Remove || action.Key != intent.Key)) return false;
        var route = new InventoryStorage(bridge, authority, action, intent.Action, actor!, escrow!, donor.Modules, cursor)
        {
            _variant = new WorldVariant(donor, new WorldItemSnapshot(escrow!), group!)
        };
        if (!(intent.Action == TransferKind.Pickup ? route.CaptureWorld(BoltNetwork.FindEntity(new Bolt.NetworkId(intent.World))) && route.CapturePickup()
            : route.CaptureStorage(intent.World, intent.Slot)) || !route.AccessCurrent() || !route.Register()) return false;
        transfer = route;
        detail = "Exact native donor/modules reserved; no player or world mutation has occurred."; return true;
    }

    /// <summary>
    /// Variants track the identity of the escrow snapshot; plain transfers track the plain contents
    /// of the reserved item.
    /// </summary>
    private bool WorldItemCurrent()
    {
        return IsWorldVariant ? _variant!.Escrow.Current() : ItemCurrent();
    }

    /// <summary>
    /// Records the group's placement callback, the manager's add and remove events, the arrow flag,
    /// and the unique list with its order. It rejects entries that are not storable, have the wrong
    /// id or appear twice. For unique items, a withdrawal's donor must already be in the list and a
    /// deposit's must not; other items pass.
    /// </summary>
    private bool CaptureVariantStorage()
    {
        if (!WorldGroupCurrent(_variant!.Group, Kind == TransferKind.Deposit) || _variant.Group._itemId != Action.ItemId ||
            !Same(_variant.Group._storage, _slot) || !TryReadWorldBucket(_manager, Action.ItemId, out var bucket) || !Same(bucket, _entry)) return false;
        // Direct/nullable access must not divert the only safe handlers into a shared getter's fresh write list.
        _variant.Placement = _slot!.ValidateItemPlacementCallback;
        _variant.Added = _manager!.ItemsAddedEvent; _variant.Removed = _manager.ItemsRemovedEvent;
        _variant.ArrowMatching = _variant.Group._validateArrowType;
        var list = _entry!.UniqueInstances; _variant.UniqueList = list;
        _variant.UniqueBefore = new ItemInstance[list?.Count ?? 0];
        var identities = new HashSet<nint>(); var donorBefore = false;
        for (var index = 0; index < _variant.UniqueBefore.Length; index++)
        {
            var item = list![index];
            if (!StorableWorldItem(item) || item._itemID != Action.ItemId || !identities.Add(item.Pointer)) return false;
            _variant.UniqueBefore[index] = item;
            if (Same(item, _variant.Donor.Native)) donorBefore = true;
        }
        return Item.Data._eachInstanceIsUnique ? Kind != TransferKind.Withdrawal ? !donorBefore : donorBefore : true;
    }

    /// <summary>
    /// Equal when both are null, or when both point to the same native object.
    /// </summary>
    private static bool SameOptional(Il2CppObjectBase? a, Il2CppObjectBase? b)
    {
        return a != null ? Same(a, b) : b == null;
    }

    // The stock bucket mutation can create/remove the instance list even for a plain item, or swap it wholesale
    // for a unique item. Admit exactly one replacement/removal of the exact pre-existing donor or escrow.
    private bool VariantStorageCurrent(int count)
    {
        // Handlers, group flags and the escrow must all be as captured, and any existing
        // destination must still match the escrow by content.
        if (!_variant!.Escrow.Current() || !WorldGroupCurrent(_variant.Group, Kind == TransferKind.Deposit) ||
            _variant.Group._itemId != Action.ItemId || !Same(_variant.Group._storage, _slot) || _variant.Group._validateArrowType != _variant.ArrowMatching ||
            !SameOptional(_slot!.ValidateItemPlacementCallback, _variant.Placement) ||
            !SameOptional(_manager!.ItemsAddedEvent, _variant.Added) || !SameOptional(_manager.ItemsRemovedEvent, _variant.Removed)) return false;
        if (_variant.Destination != null && (!_variant.Destination.Current() || !_variant.Escrow.Matches(_variant.Destination.Native))) return false;
        // An arrow-matching deposit into non-empty storage must still agree with the escrow's
        // arrow type.
        if (Kind == TransferKind.Deposit && _variant.ArrowMatching && _beforeCount > 0 && (_entry!.UniqueInstances == null ||
            _entry.UniqueInstances.Count == 0 || !TryReadArrowType(_entry.UniqueInstances[0], out var expected) ||
            !TryReadArrowType(Item, out var escrowType) || expected != escrowType)) return false;
        if (!Item.Data._eachInstanceIsUnique) return NoUniqueItems(_entry!);
        var current = _entry!.UniqueInstances;
        if (current == null || current.WasCollected || !Same(current, _variant.UniqueList) || current.Count != count || _variant.UniqueBefore == null) return false;
        // The count may equal the reserved count or differ from it by one in the kind's direction.
        // For a withdrawal from [A, D, B] with donor D, the list at count 2 must read [A, B]. For
        // a deposit from [A, B], the list at count 3 must read [A, B, X], with X the destination
        // instance appended last.
        var deltaValue = count - _beforeCount;
        if (deltaValue != 0 && deltaValue != (Kind == TransferKind.Withdrawal ? -1 : 1)) return false;
        var cursor = 0;
        foreach (var before in _variant.UniqueBefore)
        {
            if (deltaValue == -1 && Same(before, _variant.Donor.Native)) continue;
            if (cursor >= current.Count || !Same(current[cursor++], before)) return false;
        }
        if (deltaValue == 1)
        {
            if (_variant.Destination == null || !_variant.Destination.Current() || !_variant.Escrow.Matches(_variant.Destination.Native) ||
                cursor >= current.Count || !Same(current[cursor++], _variant.Destination.Native)) return false;
        }
        return cursor == current.Count && (Kind != TransferKind.Withdrawal || _variant.Donor.Current());
    }

    /// <summary>
    /// Runs the slot's placement callback once for a Reserved variant deposit. Unique items first
    /// get a detached destination, built from the escrow and then snapshotted. Because the callback
    /// may change state, custody is re-checked after it returns. A decline returns false and leaves
    /// the transfer Reserved, and only a stored acceptance lets TryBeginWorldRemoval and
    /// TryApplyDeposit continue.
    /// </summary>
    internal bool TryValidateWorldVariantPlacement(out string detail)
    {
        detail = Detail;
        if (!IsWorldVariant || Kind != TransferKind.Deposit || Environment.CurrentManagedThreadId != _thread || _busy ||
            State != TransferState.Reserved || _variant!.PlacementAttempted) return false;
        _busy = true;
        try
        {
            if (!Current() || !WorldItemCurrent() || !AccessCurrent() || !StorageCurrent(_beforeCount)) return false;
            _variant.PlacementAttempted = true;
            if (Item.Data._eachInstanceIsUnique)
            {
                // A unique destination is fresh and serialized, so validate that exact detached candidate
                // before the player debit. The source donor remains intact until that final native add.
                _variant.Escrow.CreateDetached(out var candidate);
                _variant.DestinationItem = candidate; _variant.Destination = new WorldItemSnapshot(candidate);
            }
            var accepted = _slot!.ValidateItemPlacement(_variant.Destination?.Native ?? Item);
            if (!Current() || !WorldItemCurrent() || !StorageCurrent(_beforeCount))
                return Uncertain("Native placement callback changed reserved custody.", out detail);
            _variant.PlacementAccepted = accepted;
            Detail = detail = accepted ? "Native placement callback accepted the exact retained modules."
                : "Native placement callback declined before any player debit.";
            return accepted;
        }
        catch (Exception ex) { return Uncertain("Native placement callback is unconfirmed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Removal permit for variants: works like PermitManagerWrite, but is matched by the exact
    /// donor instance rather than by id and count.
    /// </summary>
    internal static bool PermitWorldVariantRemoval(ItemInstanceManager? manager, ItemInstance? item)
    {
        if (manager == null || manager.WasCollected || !ManagerHolds.TryGetValue(manager.Pointer, out var held) ||
            held._load != SaveLifecycle.State.BeforeLoadCount || !held.IsWorldVariant || !held._busy || Environment.CurrentManagedThreadId != held._thread ||
            !held._variant!.RemovePermit || held.State != TransferState.TakingSource ||
            PlayerInventoryEnforcement.WorldWriterDepth != held._variant.RemoveDepth + 1 || !Same(item, held._variant.Donor.Native)) return false;
        held._variant.RemovePermit = false; return true;
    }

    /// <summary>
    /// Reports 1 only when TryRemoveItem succeeded and the hook consumed the permit.
    /// </summary>
    private int RemoveVariantStorageItem()
    {
        _variant!.RemovePermit = true; _variant.RemoveDepth = PlayerInventoryEnforcement.WorldWriterDepth;
        try { return _manager!.TryRemoveItem(_variant.Donor.Native) && !_variant.RemovePermit ? 1 : 0; }
        finally { _variant.RemovePermit = false; }
    }

    /// <summary>
    /// Addition permit for variants, matched by the exact destination instance and requiring
    /// ApplyingDestination.
    /// </summary>
    internal static bool PermitWorldVariantAddition(ItemInstanceManager? manager, ItemInstance? item, bool suppressCallback)
    {
        if (manager == null || manager.WasCollected || !ManagerHolds.TryGetValue(manager.Pointer, out var held) ||
            held._load != SaveLifecycle.State.BeforeLoadCount || !held.IsWorldVariant ||
            !held._busy || Environment.CurrentManagedThreadId != held._thread || suppressCallback || !held._variant!.AddPermit ||
            held.State != TransferState.ApplyingDestination || PlayerInventoryEnforcement.WorldWriterDepth != held._variant.AddDepth + 1 ||
            held._variant.Destination == null || !Same(item, held._variant.Destination.Native)) return false;
        held._variant.AddPermit = false; return true;
    }

    /// <summary>
    /// The destination must still be current and match the escrow by content before it is added
    /// natively.
    /// </summary>
    private bool AddVariantStorageItem()
    {
        if (_variant!.Destination == null || !_variant.Destination.Current() || !_variant.Escrow.Matches(_variant.Destination.Native)) return false;
        var destination = _variant.Destination.Native;
        _variant.AddPermit = true; _variant.AddDepth = PlayerInventoryEnforcement.WorldWriterDepth;
        try { return _manager!.TryAddItem(destination, false) && !_variant.AddPermit; }
        finally { _variant.AddPermit = false; }
    }

    /// <summary>
    /// Cancels a Reserved variant. A detached destination created by placement validation is passed
    /// to enforcement's retain and release calls before Close, and an exception during that cleanup
    /// becomes Uncertain.
    /// </summary>
    internal bool TryCancelWorldVariantBeforeMutation(out string detail)
    {
        detail = Detail;
        if (!IsWorldVariant || Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.Reserved) return false;
        _busy = true;
        try
        {
            if (_variant!.DestinationItem != null)
            {
                _authority.MutationEnforcement!.RetainPausedModules(_variant.DestinationItem);
                _authority.MutationEnforcement.ReleaseDetachedModules(_variant.DestinationItem);
            }
            Close(TransferState.Cancelled);
            Detail = detail = "Unused world reservation cancelled and its unattached destination modules released.";
            return true;
        }
        catch (Exception ex) { return Uncertain("Unused world destination cleanup failed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Plain transfers use TryTakeSource. Variants also require the donor snapshot to be current
    /// before a pickup or storage source is taken.
    /// </summary>
    internal bool TryTakeWorldSource(in PlayerInventoryFrame ready, out string detail)
    {
        if (!IsWorldVariant) return TryTakeSource(ready, out detail);
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.Reserved || !GrantReceipt(ready, PlayerInventoryMessage.GrantReady)) return false;
        _busy = true;
        try
        {
            if (!Current() || !WorldItemCurrent() || !_variant!.Donor.Current()) return false;
            return Kind == TransferKind.Pickup ? TakePickup(out detail) : TakeStorage(out detail);
        }
        catch (Exception ex) { return Uncertain("Exact world donor retirement failed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Among variants only deposits qualify, since TryResolveWorldVariant rejects drops, and the
    /// placement must have been accepted beforehand.
    /// </summary>
    internal bool TryBeginWorldRemoval(out string detail)
    {
        if (!IsWorldVariant) return TryBeginRemoval(out detail);
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.Reserved || Kind != TransferKind.Deposit) return false;
        _busy = true;
        try
        {
            if (!Current() || !WorldItemCurrent() || !_variant!.Donor.Current() || !AccessCurrent() || !_variant.PlacementAccepted || !StorageCurrent(_beforeCount)) return false;
            State = TransferState.RemovalRequested;
            Detail = detail = "Exact module-bearing removal dispatch reserved; no second source debit is permitted.";
            return true;
        }
        catch (Exception ex) { detail = "World removal preparation failed: " + ex.Message; return false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Variant counterpart of TrySendGrant. The token's instance is compared with the escrow by
    /// content rather than being required to be plain.
    /// </summary>
    internal bool TrySendWorldGrant(out string detail)
    {
        if (!IsWorldVariant) return TrySendGrant(out detail);
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.SourceTaken ||
            Kind is not (TransferKind.Withdrawal or TransferKind.Pickup)) return false;
        _busy = true;
        PlayerAddItem? send = null;
        var sendRecorded = false;
        try
        {
            if (!Current() || !WorldItemCurrent()) return Uncertain("World escrow changed before grant.", out detail);
            // Token creation copies from the detached collections held by root world state. The
            // restoration barrier pairs that copy and exact-order snapshot under one recursive pause, while a
            // vanilla contents fence remains native until this reliable event is consumed.
            _authority.MutationEnforcement!.RetainPausedModules(_variant!.Donor.Native);
            _authority.MutationEnforcement.ReleaseDetachedModules(_variant.Donor.Native);
            var connection = ControlTransport.Resolve(_bridge.Peer);
            if (connection == null) return Uncertain("World grant connection ended.", out detail);
            var token = Item.GetBoltDataToken();
            if (token == null || token.WasCollected || !_variant.Escrow.Matches(token.ItemInstance))
                return Uncertain("Native token lost the reserved donor modules.", out detail);
            send = PlayerAddItem.Create(connection, ReliabilityModes.ReliableOrdered);
            send.Player = _actor; send.ItemId = Action.ItemId; send.Amount = 1;
            send.ItemInstance = token.Cast<Bolt.IProtocolToken>();
            if (!Current() || !WorldItemCurrent()) return Uncertain("World grant changed before send.", out detail);
            State = TransferState.SendAttempted; _grantSendAttempted = sendRecorded = true; send.Send();
            if (!Current()) return Uncertain("Actor retired during world grant send.", out detail);
            Detail = detail = "Exact donor token sent once after native source retirement; receipt pending."; return true;
        }
        catch (Exception ex) { return Uncertain("World grant is unconfirmed: " + ex.Message, out detail); }
        finally
        {
            if (send != null && !sendRecorded)
            {
                try { send.FreeStorage(); }
                catch (Exception) { Uncertain("Unsent world grant storage could not be freed.", out detail); }
            }
            _busy = false;
        }
    }

    /// <summary>
    /// Settlement is delegated to the authority's exact ledger match for the action and the escrow
    /// item.
    /// </summary>
    internal bool TryCompleteWorldGrant(in PlayerInventoryFrame applied, out string detail)
    {
        if (!IsWorldVariant) return TryCompleteGrant(applied, out detail);
        detail = Detail;
        if (Environment.CurrentManagedThreadId != _thread || _busy || State != TransferState.SendAttempted ||
            !GrantReceipt(applied, PlayerInventoryMessage.GrantApplied)) return false;
        _busy = true;
        try
        {
            if (!Current() || !WorldItemCurrent() || !_authority.WorldVariantGrantMatches(Action, Item))
                return Uncertain("World grant has no matching exact ledger instance receipt.", out detail);
            Close(TransferState.Committed); Detail = detail = "Exact world donor and module-bearing inventory grant settled once.";
            return true;
        }
        catch (Exception ex) { return Uncertain("World grant settlement failed: " + ex.Message, out detail); }
        finally { _busy = false; }
    }
}
