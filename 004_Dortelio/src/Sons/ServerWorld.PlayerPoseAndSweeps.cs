/*
 * Reads a player's animation state and transform pose as snapshots, runs sphere, capsule and box
 * sweeps against Unity physics, and finds a damage node's id by name. The player reads take each
 * value once, validate the binding again, then re-fetch the native objects and require the same
 * pointers, lengths, current world and frame before building a snapshot. The sweeps share one
 * sequence: collision context, query validation, ReserveCollisionRead, a one-time transform sync,
 * a cast into one shared hit buffer, then TryCaptureCollisionSweep, with _collisionReading held
 * true from the reservation to the end of the call.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using Il2CppSystem.Linq;
using RedLoader;
using Sons.Weapon;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    /// <summary>
    /// Looks up the id whose row name matches the node's name ordinally, scanning the map's id list
    /// in order so the first matching row wins. id stays -1 and Success is still returned when the
    /// map is not live or no row matches, so callers must read Success with -1 as "no id" rather
    /// than as an error.
    /// </summary>
    private static NpcStateReadStatus ReadDamageNodeId(DamageNode node, out int id)
    {
        id = -1;
        var map = node._nodeMap;
        if (!NpcStateLive(map)) return NpcStateReadStatus.Success;

        var ids = map._ids;
        // A non-native id list or a negative count means the map exists but cannot be read, which
        // is reported differently from an absent map.
        if (!NpcStateNative(ids)) return NpcStateReadStatus.DamageNodeUnavailable;
        var count = ids.Count;
        if (count < 0) return NpcStateReadStatus.DamageNodeUnavailable;
        // Caps the scan so an oversized list fails with LookupLimitExceeded before any row is
        // read.
        if (count > MaximumNpcStateLookupEntries) return NpcStateReadStatus.LookupLimitExceeded;

        var name = node._name;
        for (var index = 0; index < count; index++)
        {
            var row = ids[index];
            // One unreadable row aborts the whole lookup instead of being skipped, so a partial
            // scan never yields an id.
            if (!NpcStateNative(row)) return NpcStateReadStatus.DamageNodeUnavailable;
            if (!string.Equals(row._name, name, StringComparison.Ordinal)) continue;

            id = row._id;
            return NpcStateReadStatus.Success;
        }

        return NpcStateReadStatus.Success;
    }

    /// <summary>
    /// Takes a consistent snapshot of a player's animation state by reading every field once, then
    /// validating the binding again and re-fetching the state and equipment arrays to confirm they
    /// are the same native objects, with the same lengths, in the same world and frame. Any
    /// mismatch discards the reads with ContextChanged; a true return carries either Success or
    /// Truncated.
    /// </summary>
    public static bool TryReadPlayerAnimation(
        PlayerHandle binding,
        out PlayerAnimationSnapshot snapshot,
        out PlayerAnimationReadStatus status)
    {
        snapshot = null;

        try
        {
            if (!TryValidatePlayerBinding(binding, out var worldStatus))
            {
                status = PlayerAnimationStatus(worldStatus);
                return false;
            }

            // The current world record is captured here so the later IsCurrent check can tell
            // whether the world changed during the read.
            if (!WorldRecords.TryGetCurrent(out var world, out _))
            {
                status = PlayerAnimationReadStatus.WorldUnavailable;
                return false;
            }

            // The frame number is taken before any field is read and compared at the end; a
            // different frame means the values may come from two updates.
            var frame = Time.frameCount;
            var player = binding.Player;
            var firstStateObject = player.GetState<IPlayerState>();
            if (firstStateObject == null || firstStateObject.WasCollected)
            {
                status = PlayerAnimationReadStatus.PlayerStateUnavailable;
                return false;
            }

            var firstClothing = firstStateObject.PlayerClothingIds;
            var firstArmour = firstStateObject.PlayerArmourIds;
            if (firstClothing == null || firstClothing.WasCollected ||
                firstArmour == null || firstArmour.WasCollected)
            {
                status = PlayerAnimationReadStatus.EquipmentUnavailable;
                return false;
            }

            // Upper bound on the ids copied from each equipment array, limiting allocation
            // whatever the native length is.
            const int maxCopiedSlots = 32;
            var firstClothingCount = firstClothing.Length;
            var firstArmourCount = firstArmour.Length;
            // Negative lengths are rejected before they can reach the array sizes below.
            if (firstClothingCount < 0 || firstArmourCount < 0)
            {
                status = PlayerAnimationReadStatus.EquipmentUnavailable;
                return false;
            }

            // Example: a clothing array of length 40 yields a 32-element copy while the full count
            // 40 is still passed to the snapshot; a length of 0 uses the shared empty array
            // without allocating.
            var firstClothingIds = firstClothingCount == 0
                ? System.Array.Empty<int>()
                : new int[Math.Min(firstClothingCount, maxCopiedSlots)];
            var firstArmourIds = firstArmourCount == 0
                ? System.Array.Empty<int>()
                : new int[Math.Min(firstArmourCount, maxCopiedSlots)];
            for (var index = 0; index < firstClothingIds.Length; index++)
                firstClothingIds[index] = firstClothing[index];
            for (var index = 0; index < firstArmourIds.Length; index++)
                firstArmourIds[index] = firstArmour[index];

            // The scalar fields are read into locals now, so the second validation below covers
            // the same moment they were taken from.
            var spineBlendX = firstStateObject.spineBlendX;
            var clampSpine = firstStateObject.clampSpine;
            var tiredFloat = firstStateObject.tiredFloat;
            var coldFloat = firstStateObject.coldFloat;
            var treeHeightBlend = firstStateObject.treeHeightBlend;
            var expression = firstStateObject.Expression;
            var rightHandHeldItemIdFloat = firstStateObject.RightHandHeldItemIdFloat;
            var rightHandActive = firstStateObject.rightHandActive;
            var rightHandItemIsLit = firstStateObject.RightHandItemIsLit;
            var leftHandItemIsInactive = firstStateObject.LeftHandItemIsInactive;
            var hasBackpack = firstStateObject.HasBackpack;
            var rightHandVisualVariantNum = firstStateObject.RightHandVisualVariantNum;
            var rightHandItemPlatingState = firstStateObject.RightHandItemPlatingState;
            var isGoldArmorPlated = firstStateObject.IsGoldArmorPlated;

            // Second validation: the binding may have ended while the fields were being read.
            if (!TryValidatePlayerBinding(binding, out worldStatus))
            {
                status = PlayerAnimationStatus(worldStatus);
                return false;
            }

            var secondStateObject = binding.Player.GetState<IPlayerState>();
            // Comparing Pointer rather than wrapper identity detects that the player now has a
            // different native state object even when both wrappers are live.
            if (firstStateObject.WasCollected || secondStateObject == null ||
                secondStateObject.WasCollected ||
                secondStateObject.Pointer != firstStateObject.Pointer)
            {
                status = PlayerAnimationReadStatus.PlayerStateUnavailable;
                return false;
            }
            var secondClothing = secondStateObject.PlayerClothingIds;
            var secondArmour = secondStateObject.PlayerArmourIds;
            // The first arrays are checked again because they may have been collected between the
            // two passes.
            if (firstClothing.WasCollected || firstArmour.WasCollected ||
                secondClothing == null || secondClothing.WasCollected ||
                secondArmour == null || secondArmour.WasCollected)
            {
                status = PlayerAnimationReadStatus.EquipmentUnavailable;
                return false;
            }
            // Same pointers and same lengths mean the copied ids came from arrays that still
            // describe this player; the world must also still be current and the frame unchanged.
            if (secondClothing.Pointer != firstClothing.Pointer ||
                secondClothing.Length != firstClothingCount ||
                secondArmour.Pointer != firstArmour.Pointer ||
                secondArmour.Length != firstArmourCount ||
                !world.IsCurrent || Time.frameCount != frame)
            {
                status = PlayerAnimationReadStatus.ContextChanged;
                return false;
            }

            // Only these five float fields are checked for NaN or infinity; the remaining fields
            // are passed through as read.
            if (!float.IsFinite(spineBlendX) || !float.IsFinite(tiredFloat) ||
                !float.IsFinite(coldFloat) || !float.IsFinite(treeHeightBlend) ||
                !float.IsFinite(rightHandHeldItemIdFloat))
            {
                status = PlayerAnimationReadStatus.NonFiniteValues;
                return false;
            }

            snapshot = new PlayerAnimationSnapshot(
                binding,
                world,
                frame,
                spineBlendX,
                clampSpine,
                tiredFloat,
                coldFloat,
                treeHeightBlend,
                expression,
                rightHandHeldItemIdFloat,
                rightHandActive,
                rightHandItemIsLit,
                leftHandItemIsInactive,
                hasBackpack,
                rightHandVisualVariantNum,
                rightHandItemPlatingState,
                isGoldArmorPlated,
                firstClothingCount,
                firstClothingIds,
                firstArmourCount,
                firstArmourIds);
            // The snapshot's own Truncated flag picks the status; both outcomes return true with
            // the snapshot set.
            status = snapshot.Truncated
                ? PlayerAnimationReadStatus.Truncated
                : PlayerAnimationReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            // RetireEndedPlayerBinding is given the binding before the failure is reported; the
            // caller sees Failed with a null snapshot.
            RetireEndedPlayerBinding(binding);
            status = PlayerAnimationReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }
    }

    /// <summary>
    /// Translates a failed binding validation into the animation status type; any WorldReadStatus
    /// without a case here falls back to Unavailable.
    /// </summary>
    private static PlayerAnimationReadStatus PlayerAnimationStatus(WorldReadStatus status) => status switch
    {
        WorldReadStatus.Success => PlayerAnimationReadStatus.Success,
        WorldReadStatus.WrongThread => PlayerAnimationReadStatus.WrongThread,
        WorldReadStatus.NotServer => PlayerAnimationReadStatus.NotServer,
        WorldReadStatus.BindingChanged => PlayerAnimationReadStatus.BindingChanged,
        WorldReadStatus.Failed => PlayerAnimationReadStatus.Failed,
        _ => PlayerAnimationReadStatus.Unavailable
    };

    /// <summary>
    /// Reads a player's transform position and rotation together with Bolt frame data from the
    /// entity attachment, using the same read, validate again, re-read pattern as
    /// TryReadPlayerAnimation. The Unity vector and quaternion are copied into System.Numerics
    /// types for the snapshot.
    /// </summary>
    public static bool TryReadPlayerPose(
        PlayerHandle binding,
        out PlayerPoseSnapshot snapshot,
        out PlayerPoseReadStatus status)
    {
        snapshot = null;

        try
        {
            if (!TryValidatePlayerBinding(binding, out var worldStatus))
            {
                status = PlayerPoseStatus(worldStatus);
                return false;
            }

            // The current world record is captured so the final IsCurrent check can detect a world
            // change during the read.
            if (!WorldRecords.TryGetCurrent(out var world, out _))
            {
                status = PlayerPoseReadStatus.WorldUnavailable;
                return false;
            }

            var frame = Time.frameCount;
            var player = binding.Player;
            var attachment = binding.Attachment;
            var transform = player.transform;
            // The implicit bool test on the transform uses Unity's object check, which also
            // catches a destroyed transform whose wrapper has not been collected.
            if (attachment == null || attachment.WasCollected ||
                transform == null || transform.WasCollected ||
                !transform)
            {
                status = PlayerPoseReadStatus.EntityUnavailable;
                return false;
            }

            var position = transform.position;
            var rotation = transform.rotation;
            // The BoltNetwork frames are read in the same pass as the attachment values so they
            // all describe the same moment.
            var localFrame = BoltNetwork.frame;
            var serverFrame = BoltNetwork.serverFrame;
            var lastFrameReceived = attachment.LastFrameReceived;
            var isFrozen = attachment.IsFrozen;
            var updateRate = attachment.UpdateRate;
            var isOwner = attachment.IsOwner;
            var sourceObject = player.source;
            // remoteFrame is null when the player has no live source object, so the snapshot can
            // tell "no source" apart from any frame value.
            int? remoteFrame = sourceObject != null && !sourceObject.WasCollected
                ? sourceObject.RemoteFrame
                : null;

            if (!TryValidatePlayerBinding(binding, out worldStatus))
            {
                status = PlayerPoseStatus(worldStatus);
                return false;
            }

            // The transform and source are fetched from the player again so their native pointers
            // can be compared with the first pass.
            var secondTransform = player.transform;
            var secondSource = player.source;
            // The source clause counts two different wrappers as unchanged when they point to the
            // same native object, and as changed when only one is null or the pointers differ; a
            // source that was null on both reads passes.
            if (attachment.WasCollected || transform.WasCollected ||
                secondTransform == null ||
                secondTransform.WasCollected ||
                secondTransform.Pointer != transform.Pointer ||
                secondSource != sourceObject && (
                    secondSource == null || sourceObject == null ||
                    secondSource.Pointer != sourceObject.Pointer) ||
                !world.IsCurrent || Time.frameCount != frame)
            {
                status = PlayerPoseReadStatus.ContextChanged;
                return false;
            }

            // Position and all four quaternion components must be finite; the quaternion is not
            // checked for unit length here.
            if (!float.IsFinite(position.x) || !float.IsFinite(position.y) ||
                !float.IsFinite(position.z) || !float.IsFinite(rotation.x) ||
                !float.IsFinite(rotation.y) || !float.IsFinite(rotation.z) ||
                !float.IsFinite(rotation.w))
            {
                status = PlayerPoseReadStatus.NonFiniteValues;
                return false;
            }

            snapshot = new PlayerPoseSnapshot(
                binding,
                world,
                frame,
                new System.Numerics.Vector3(position.x, position.y, position.z),
                new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w),
                localFrame,
                serverFrame,
                lastFrameReceived,
                remoteFrame,
                isFrozen,
                updateRate,
                isOwner);
            status = PlayerPoseReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            RetireEndedPlayerBinding(binding);
            status = PlayerPoseReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }
    }

    /// <summary>
    /// Same mapping as PlayerAnimationStatus, for the pose status type.
    /// </summary>
    private static PlayerPoseReadStatus PlayerPoseStatus(WorldReadStatus status) => status switch
    {
        WorldReadStatus.Success => PlayerPoseReadStatus.Success,
        WorldReadStatus.WrongThread => PlayerPoseReadStatus.WrongThread,
        WorldReadStatus.NotServer => PlayerPoseReadStatus.NotServer,
        WorldReadStatus.BindingChanged => PlayerPoseReadStatus.BindingChanged,
        WorldReadStatus.Failed => PlayerPoseReadStatus.Failed,
        _ => PlayerPoseReadStatus.Unavailable
    };

    /// <summary>
    /// Casts a sphere from origin toward end and returns every hit along the segment. The query
    /// shape is validated before any physics work, then a collision read is reserved, transforms
    /// are synced once, and the shared hit buffer is filled and handed to TryCaptureCollisionSweep
    /// for re-checking.
    /// </summary>
    public static bool TrySweepSphere(
        System.Numerics.Vector3 origin,
        System.Numerics.Vector3 end,
        float radius,
        int layerMask,
        CollisionTriggers triggers,
        out SphereSweep snapshot,
        out CollisionReadStatus status)
    {
        snapshot = null;
        status = CollisionReadStatus.Unavailable;
        // reading records whether this call set _collisionReading, so the finally block clears the
        // flag only for the call that raised it.
        var reading = false;

        try
        {
            if (!TryCollisionContext(out var world, out var worldId, out status)) return false;

            // TrySegment supplies the direction and length used for the cast; radius must be
            // finite and positive, the mask must select at least one layer, and only the Ignore
            // and Collide trigger modes are accepted.
            if (!TrySegment(origin, end, out var direction, out var distance) || !float.IsFinite(radius) ||
                radius <= 0f || layerMask == 0 ||
                (triggers != CollisionTriggers.Ignore && triggers != CollisionTriggers.Collide))
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }

            // A malformed query has already returned InvalidQuery, so ReserveCollisionRead is only
            // called for a query that can be cast.
            if (!ReserveCollisionRead(world, worldId, out status)) return false;
            _collisionReading = reading = true;

            // Transforms are synced at most once while _collisionSynced stays true, and not at all
            // when Unity already syncs them automatically, so the cast does not see stale collider
            // positions.
            if (!_collisionSynced)
            {
                if (!Physics.autoSyncTransforms)
                    Physics.SyncTransforms();
                _collisionSynced = true;
            }

            var physicsScene = Physics.defaultPhysicsScene;
            // An invalid default physics scene ends the call through CollisionUnavailable after
            // the flag is set; the finally block still clears it.
            if (!physicsScene.IsValid()) return CollisionUnavailable(out status);

            // The RaycastHit buffer is allocated on first use and reused by all three sweep kinds,
            // so its capacity bounds how many hits any single cast can report.
            var buffer = _collisionSweepHits
                ?? (_collisionSweepHits = new Il2CppStructArray<RaycastHit>(MaximumCollisionSweepHitsPerQuery));
            var count = physicsScene.SphereCast(
                new UnityEngine.Vector3(origin.X, origin.Y, origin.Z),
                radius,
                direction,
                buffer,
                distance,
                layerMask,
                triggers == CollisionTriggers.Collide
                    ? UnityEngine.QueryTriggerInteraction.Collide
                    : UnityEngine.QueryTriggerInteraction.Ignore);

            // The world context and id taken at the start are passed in so capture can reject the
            // hits if the world changed during the cast.
            if (!TryCaptureCollisionSweep(
                    world, worldId, origin, end, distance, buffer, count,
                    layerMask, triggers, out var hits, out status))
                return false;

            // A count equal to the sphere limit is treated as a possibly incomplete result: the
            // snapshot is still built and status is LimitReached, but the method returns false.
            var truncated = count == MaximumSphereSweepHitsPerQuery;
            snapshot = new SphereSweep(world, worldId, origin, end, radius, layerMask, triggers, hits, truncated);
            status = truncated
                ? CollisionReadStatus.LimitReached
                : count == 0 ? CollisionReadStatus.Miss : CollisionReadStatus.Success;
            // Miss returns true: an empty sweep is a valid answer.
            return !truncated;
        }
        catch (Exception exception)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }
        finally
        {
            if (reading) _collisionReading = false;
        }
    }

    /// <summary>
    /// Turns raw RaycastHit entries into CollisionHit values and accepts them only while they still
    /// agree with the query and the world; the frame parameter receives the world id from the
    /// callers. Each hit is built after a fresh ReserveCollisionRead and checked against the layer
    /// mask and trigger mode, then every hit is rechecked with SameCollision and the world context
    /// is checked a last time; any failure returns false with hits null.
    /// </summary>
    private static bool TryCaptureCollisionSweep(
        WorldRecordContext world,
        int frame,
        System.Numerics.Vector3 origin,
        System.Numerics.Vector3 end,
        float distance,
        Il2CppStructArray<RaycastHit> buffer,
        int count,
        int layerMask,
        CollisionTriggers triggers,
        out CollisionHit[] hits,
        out CollisionReadStatus status)
    {
        hits = null;
        if (!CollisionContextCurrent(world, frame))
        {
            status = CollisionReadStatus.StaleHit;
            return false;
        }

        // count comes straight from Unity, so it is bounded against the buffer capacity before any
        // indexing.
        if (count < 0 || count > MaximumCollisionSweepHitsPerQuery)
        {
            status = CollisionReadStatus.Failed;
            return false;
        }

        var captured = count == 0
            ? Array.Empty<CollisionHit>()
            : new CollisionHit[count];
        for (var index = 0; index < count; index++)
        {
            if (!ReserveCollisionRead(world, frame, out status)) return false;
            if (!TryCreateCollisionHit(
                    world,
                    frame,
                    origin,
                    end,
                    layerMask,
                    triggers,
                    buffer[index],
                    distance,
                    out var hit,
                    out status))
                return false;
            // Example: with layerMask 256 (only layer 8), a hit on layer 9 gives 256 & 512 == 0
            // and is rejected; a layer outside 0..31 is rejected before the shift, since 1 << 32
            // wraps to 1 in C#. A trigger hit under Ignore is also treated as changed state rather
            // than kept.
            if (hit.ColliderLayer < 0 || hit.ColliderLayer >= 32 ||
                (layerMask & (1 << hit.ColliderLayer)) == 0 ||
                triggers == CollisionTriggers.Ignore && hit.IsTrigger)
                return CollisionChanged(out status);
            captured[index] = hit;
        }

        // The second pass runs after all hits are built so that a collider that changed while
        // later hits were read is still caught.
        for (var index = 0; index < count; index++)
        {
            if (!SameCollision(captured[index]))
                return CollisionChanged(out status);
        }

        // The final context check confirms the world did not change during both passes; only then
        // are the hits published.
        if (!CollisionContextCurrent(world, frame))
        {
            status = CollisionReadStatus.StaleHit;
            return false;
        }

        hits = captured;
        status = CollisionReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Sweeps a capsule between point0 and point1 along direction for maxDistance. The direction is
    /// normalized and the far positions of both end points and of the centre must be finite floats;
    /// the centre and its far point are what TryCaptureCollisionSweep receives as origin and end,
    /// and a capsule whose two points are equal is cast as a sphere.
    /// </summary>
    public static bool TrySweepCapsule(
        System.Numerics.Vector3 point0,
        System.Numerics.Vector3 point1,
        float radius,
        System.Numerics.Vector3 direction,
        float maxDistance,
        int layerMask,
        CollisionTriggers triggers,
        out CapsuleSweep snapshot,
        out CollisionReadStatus status)
    {
        snapshot = null;
        status = CollisionReadStatus.Unavailable;
        var reading = false;

        try
        {
            if (!TryCollisionContext(out var world, out var worldId, out status)) return false;

            // direction is overwritten with its normalized form, which is also the value stored in
            // the snapshot.
            if (!ValidCollisionCapsule(point0, point1, radius) ||
                !TryCollisionSweepDirection(direction, maxDistance, out direction) ||
                !TryCollisionSweepEnd(point0, direction, maxDistance, out _) ||
                !TryCollisionSweepEnd(point1, direction, maxDistance, out _) ||
                layerMask == 0 ||
                triggers != CollisionTriggers.Ignore && triggers != CollisionTriggers.Collide)
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }

            // The midpoint is summed in double so two large coordinates cannot overflow: X values
            // of 3e38 and 3e38 would give infinity in float, but in double the sum 6e38 halves to
            // 3e38, which fits.
            var capsuleCenter = new System.Numerics.Vector3(
                (float)(((double)point0.X + point1.X) * 0.5),
                (float)(((double)point0.Y + point1.Y) * 0.5),
                (float)(((double)point0.Z + point1.Z) * 0.5));
            if (!TryCollisionSweepEnd(capsuleCenter, direction, maxDistance, out var end))
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }

            if (!ReserveCollisionRead(world, worldId, out status)) return false;
            _collisionReading = reading = true;

            if (!_collisionSynced)
            {
                if (!Physics.autoSyncTransforms)
                    Physics.SyncTransforms();
                _collisionSynced = true;
            }

            var physicsScene = Physics.defaultPhysicsScene;
            if (!physicsScene.IsValid()) return CollisionUnavailable(out status);
            var buffer = _collisionSweepHits
                ?? (_collisionSweepHits = new Il2CppStructArray<RaycastHit>(MaximumCollisionSweepHitsPerQuery));
            var first = new UnityEngine.Vector3(point0.X, point0.Y, point0.Z);
            var second = new UnityEngine.Vector3(point1.X, point1.Y, point1.Z);
            var castDirection = new UnityEngine.Vector3(direction.X, direction.Y, direction.Z);
            var interaction = triggers == CollisionTriggers.Collide
                ? UnityEngine.QueryTriggerInteraction.Collide
                : UnityEngine.QueryTriggerInteraction.Ignore;
            // A capsule with equal points uses the scene's SphereCast centred on point0; otherwise
            // Physics.CapsuleCastNonAlloc fills the same shared buffer.
            var count = point0.Equals(point1)
                ? physicsScene.SphereCast(
                    first,
                    radius,
                    castDirection,
                    buffer,
                    maxDistance,
                    layerMask,
                    interaction)
                : Physics.CapsuleCastNonAlloc(
                    first,
                    second,
                    radius,
                    castDirection,
                    buffer,
                    maxDistance,
                    layerMask,
                    interaction);

            if (!TryCaptureCollisionSweep(
                    world,
                    worldId,
                    capsuleCenter,
                    end,
                    maxDistance,
                    buffer,
                    count,
                    layerMask,
                    triggers,
                    out var hits,
                    out status))
                return false;

            // Truncation is judged against the capsule limit, not against the buffer capacity.
            var truncated = count == MaximumCapsuleSweepHitsPerQuery;
            snapshot = new CapsuleSweep(
                world,
                worldId,
                point0,
                point1,
                radius,
                direction,
                maxDistance,
                layerMask,
                triggers,
                hits,
                truncated);
            status = truncated
                ? CollisionReadStatus.LimitReached
                : count == 0 ? CollisionReadStatus.Miss : CollisionReadStatus.Success;
            return !truncated;
        }
        catch (Exception exception)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }
        finally
        {
            if (reading) _collisionReading = false;
        }
    }

    /// <summary>
    /// Sweeps an oriented box. TryCollisionBox validates the box and replaces orientation with its
    /// own output, direction is normalized, and the centre's far point must be finite. The box is
    /// cast with Physics.BoxCastNonAlloc into the shared buffer, then processed like the other
    /// sweeps.
    /// </summary>
    public static bool TrySweepBox(
        System.Numerics.Vector3 center,
        System.Numerics.Vector3 halfExtents,
        System.Numerics.Quaternion orientation,
        System.Numerics.Vector3 direction,
        float maxDistance,
        int layerMask,
        CollisionTriggers triggers,
        out BoxSweep snapshot,
        out CollisionReadStatus status)
    {
        snapshot = null;
        status = CollisionReadStatus.Unavailable;
        var reading = false;

        try
        {
            if (!TryCollisionContext(out var world, out var worldId, out status)) return false;

            if (!TryCollisionBox(center, halfExtents, orientation, out orientation) ||
                !TryCollisionSweepDirection(direction, maxDistance, out direction) ||
                !TryCollisionSweepEnd(center, direction, maxDistance, out var end) ||
                layerMask == 0 ||
                triggers != CollisionTriggers.Ignore && triggers != CollisionTriggers.Collide)
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }

            if (!ReserveCollisionRead(world, worldId, out status)) return false;
            _collisionReading = reading = true;

            if (!_collisionSynced)
            {
                if (!Physics.autoSyncTransforms)
                    Physics.SyncTransforms();
                _collisionSynced = true;
            }

            var physicsScene = Physics.defaultPhysicsScene;
            if (!physicsScene.IsValid()) return CollisionUnavailable(out status);
            var buffer = _collisionSweepHits
                ?? (_collisionSweepHits = new Il2CppStructArray<RaycastHit>(MaximumCollisionSweepHitsPerQuery));
            // Each System.Numerics value is copied component by component into its Unity
            // counterpart; the quaternion keeps X, Y, Z, W order.
            var unityCenter = new UnityEngine.Vector3(center.X, center.Y, center.Z);
            var unityHalfExtents = new UnityEngine.Vector3(halfExtents.X, halfExtents.Y, halfExtents.Z);
            var unityOrientation = new UnityEngine.Quaternion(
                orientation.X,
                orientation.Y,
                orientation.Z,
                orientation.W);
            var unityDirection = new UnityEngine.Vector3(direction.X, direction.Y, direction.Z);
            var interaction = triggers == CollisionTriggers.Collide
                ? UnityEngine.QueryTriggerInteraction.Collide
                : UnityEngine.QueryTriggerInteraction.Ignore;
            // Unity's BoxCastNonAlloc takes the direction and result buffer before the
            // orientation, unlike the order of this method's parameters.
            var count = Physics.BoxCastNonAlloc(
                unityCenter,
                unityHalfExtents,
                unityDirection,
                buffer,
                unityOrientation,
                maxDistance,
                layerMask,
                interaction);

            if (!TryCaptureCollisionSweep(
                    world,
                    worldId,
                    center,
                    end,
                    maxDistance,
                    buffer,
                    count,
                    layerMask,
                    triggers,
                    out var hits,
                    out status))
                return false;

            var truncated = count == MaximumBoxSweepHitsPerQuery;
            snapshot = new BoxSweep(
                world,
                worldId,
                center,
                halfExtents,
                orientation,
                direction,
                maxDistance,
                layerMask,
                triggers,
                hits,
                truncated);
            status = truncated
                ? CollisionReadStatus.LimitReached
                : count == 0 ? CollisionReadStatus.Miss : CollisionReadStatus.Success;
            return !truncated;
        }
        catch (Exception exception)
        {
            status = CollisionReadStatus.Failed;
            ReportFailure(exception);
            return false;
        }
        finally
        {
            if (reading) _collisionReading = false;
        }
    }

    /// <summary>
    /// Normalizes direction using a double-precision length, failing when maxDistance is not a
    /// finite positive number or the vector is non-finite or zero. Example: (3, 4, 0) has length 5
    /// and becomes (0.6, 0.8, 0).
    /// </summary>
    private static bool TryCollisionSweepDirection(
        System.Numerics.Vector3 direction,
        float maxDistance,
        out System.Numerics.Vector3 normalizedDirection)
    {
        normalizedDirection = default;
        if (!Finite(direction) || !float.IsFinite(maxDistance) || maxDistance <= 0f)
            return false;

        // Squaring in double keeps tiny and huge components usable: 1e-30 squared is 1e-60, which
        // underflows to zero in float but not in double, and 1e30 squared overflows float but not
        // double.
        var length = Math.Sqrt(
            (double)direction.X * direction.X +
            (double)direction.Y * direction.Y +
            (double)direction.Z * direction.Z);
        // Only an exact zero length is rejected; very short non-zero vectors are still scaled to
        // unit length.
        if (length == 0d) return false;

        normalizedDirection = new System.Numerics.Vector3(
            (float)(direction.X / length),
            (float)(direction.Y / length),
            (float)(direction.Z / length));
        return true;
    }

    /// <summary>
    /// Computes origin + direction * maxDistance in double and reports whether the float result is
    /// finite. Example: origin (1, 2, 3), direction (0, 0, 1) and maxDistance 10 give (1, 2, 13); a
    /// sum beyond float range casts to infinity and the call returns false, though end is still
    /// written.
    /// </summary>
    private static bool TryCollisionSweepEnd(
        System.Numerics.Vector3 origin,
        System.Numerics.Vector3 direction,
        float maxDistance,
        out System.Numerics.Vector3 end)
    {
        end = new System.Numerics.Vector3(
            (float)(origin.X + (double)direction.X * maxDistance),
            (float)(origin.Y + (double)direction.Y * maxDistance),
            (float)(origin.Z + (double)direction.Z * maxDistance));
        return Finite(end);
    }
}
