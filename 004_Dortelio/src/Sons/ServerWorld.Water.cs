/*
 * Reads water, ocean, terrain and player-water state from the Unity physics scene into snapshots
 * tagged with the world context and frame they were taken in, and provides IsCurrent checks that
 * tell whether a snapshot still holds. Most direct reads follow the same pattern: validate the
 * inputs, get the context and frame from TryCollisionContext, call ReserveCollisionRead one or
 * more times, set the shared _collisionReading flag, and clear it in finally; exceptions become
 * Failed and go to ReportFailure. The collider reads share the lazily created _waterOverlaps and
 * _waterColumns buffers and empty them after use. The player reads run in the order player, other
 * reads, player again, and return StaleHit when the frames of the parts differ.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Physics;
using UnityEngine;
namespace Dortelio.Sons
{
    public static partial class ServerWorld
    {
        /// <summary>
        /// Finds water colliders that overlap a sphere around the position, keeps those that pass
        /// the volume filter, and runs WaterLevelSensor.RayCastWaterLevel over their combined
        /// vertical span. A WaterColumn is returned only if every kept collider, the hit and the
        /// context are unchanged after the ray cast. With requireVolume, ocean colliders, colliders
        /// with another tag and colliders that do not contain the point are dropped, and the hit
        /// collider must contain the point too.
        /// </summary>
        private static bool TryReadWaterColumnCore(
            System.Numerics.Vector3 position,
            float searchRadius,
            int waterLayerMask,
            int blockerLayerMask,
            bool requireVolume,
            string? requiredTag,
            out WaterColumn? snapshot,
            out CollisionReadStatus status)
        {
            // The outputs start as null and Unavailable so that every early return leaves defined
            // out values; TryCollisionContext overwrites status once it runs.
            snapshot = null;
            status = CollisionReadStatus.Unavailable;
            // Records whether this call set _collisionReading, so the finally block releases the
            // buffers and clears the flag only for calls that got past the reservations.
            var enteredCollisionRead = false;

            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                // Rejects a non-finite position, a radius outside (0, MaximumWaterSearchRadius],
                // an empty mask that could match no layer, and an empty tag string; a null tag
                // means no tag filter.
                if (!Finite(position) || !float.IsFinite(searchRadius) || searchRadius <= 0f ||
                    searchRadius > MaximumWaterSearchRadius ||
                    waterLayerMask == 0 || (requiredTag is not null && requiredTag.Length == 0))
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                // The read is refused when Physics.queriesHitTriggers is off, and the same setting
                // is checked again after the water-level routine runs.
                if (!Physics.queriesHitTriggers)
                {
                    status = CollisionReadStatus.UnsupportedProfile;
                    return false;
                }
                // Eight reservations are taken before any physics query; if one fails, the method
                // returns with the status that call set.
                for (var ticket = 0; ticket < 8; ticket++)
                {
                    if (!ReserveCollisionRead(world, frame, out status)) return false;
                }

                // The flag is set only after every reservation has succeeded; from here on the
                // finally block is responsible for clearing it.
                _collisionReading = enteredCollisionRead = true;
                // Transforms are synchronized at most once while _collisionSynced stays true, and
                // only when Unity does not sync them automatically, so the overlap query sees
                // colliders at their moved positions.
                if (!_collisionSynced)
                {
                    if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
                    _collisionSynced = true;
                }
                if (!Physics.defaultPhysicsScene.IsValid()) return CollisionUnavailable(out status);

                // The overlap array and the column list are created once and reused; both are
                // emptied in the finally block so they do not keep collider references between
                // calls.
                _waterOverlaps ??= new Il2CppReferenceArray<Collider>(MaximumWaterColliders);
                _waterColumns ??= new Il2CppSystem.Collections.Generic.List<Collider>(MaximumWaterColliders);

                var overlapPoint = new Vector3(position.X, position.Y, position.Z);
                var candidateCount = Physics.OverlapSphereNonAlloc(
                    overlapPoint, searchRadius, _waterOverlaps, waterLayerMask,
                    QueryTriggerInteraction.Collide);
                if (candidateCount < 0)
                {
                    status = CollisionReadStatus.Failed;
                    return false;
                }
                // A count equal to the buffer length means the results may have been cut off, so a
                // full buffer is reported as BufferFull rather than read as a partial set.
                if (candidateCount >= MaximumWaterColliders)
                {
                    status = CollisionReadStatus.BufferFull;
                    return false;
                }
                if (candidateCount == 0)
                {
                    status = CollisionReadStatus.SurfaceUnavailable;
                    return false;
                }

                // The span starts inverted, with the top at negative infinity and the bottom at
                // positive infinity, so the first kept collider sets both.
                var maximumColumnY = float.NegativeInfinity;
                var minimumColumnY = float.PositiveInfinity;
                var validCount = 0;
                for (var index = 0; index < candidateCount; index++)
                {
                    var collider = _waterOverlaps![index];
                    // A collider that has died or left the masked layers since the overlap means
                    // the scene changed during the read, which aborts the whole read instead of
                    // skipping that collider.
                    if (!WaterColliderCurrent(collider, waterLayerMask)) return CollisionChanged(out status);
                    if (requireVolume && !MatchesWaterVolume(collider, requiredTag)) continue;
                    var colliderBounds = collider.bounds;
                    var minimum = colliderBounds.min;
                    var maximum = colliderBounds.max;
                    // Non-finite or inverted bounds are treated as a changed scene as well.
                    if (!Finite(minimum) || !Finite(maximum) || minimum.x > maximum.x ||
                        minimum.y > maximum.y || minimum.z > maximum.z)
                    {
                        return CollisionChanged(out status);
                    }
                    if (requireVolume)
                    {
                        if (!TryWaterContainsPoint(collider, overlapPoint, world, frame, out var contains, out status)) return false;
                        if (!contains) continue;
                    }
                    // Kept colliders are packed to the front of _waterOverlaps, their bounds go
                    // into WaterBounds and the collider is appended to _waterColumns, so slot i in
                    // all three refers to the same collider. For example, candidates A, B, C with
                    // B filtered out give slot 0 = A and slot 1 = C everywhere. The recheck loop
                    // after the ray cast depends on this alignment.
                    _waterOverlaps[validCount] = collider;
                    WaterBounds[validCount++] = colliderBounds;
                    maximumColumnY = Math.Max(maximumColumnY, maximum.y);
                    minimumColumnY = Math.Min(minimumColumnY, minimum.y);
                    _waterColumns.Add(collider);
                }
                // From here candidateCount means kept colliders, which the list-size and recheck
                // comparisons below rely on.
                candidateCount = validCount;
                if (candidateCount == 0)
                {
                    status = CollisionReadStatus.SurfaceUnavailable;
                    return false;
                }

                // The ray starts one unit above the highest kept top and reaches down to the
                // lowest kept bottom. Tops 12 and 8 with bottoms 2 and 5 give rayStart 13 and
                // rayDistance 11. The rayStart <= maximumColumnY test catches heights where adding
                // 1 is lost to float rounding, as with 1e8 + 1, which equals 1e8 in single
                // precision.
                var rayStart = maximumColumnY + 1f;
                var rayDistance = rayStart - minimumColumnY;
                if (!float.IsFinite(rayStart) || rayStart <= maximumColumnY || !float.IsFinite(rayDistance) ||
                    rayDistance <= 0f)
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }

                // Use Sons' own water-level routine unchanged.
                var waterHeight = 0f;
                var surfaceDistance = 0f;
                var normal = default(Vector3);
                var hitDistance = 0f;
                Collider? hitCollider = null;
                // The routine fills the ref locals; their values are used only after the
                // consistency checks below pass.
                var foundSurface =
                    WaterLevelSensor.RayCastWaterLevel(
                        overlapPoint, _waterColumns,
                        waterLayerMask, blockerLayerMask,
                        ref waterHeight, ref surfaceDistance, ref normal,
                        ref hitDistance, ref hitCollider);
                // After the routine, the context, the trigger setting and the size of the column
                // list must still match what was prepared; any difference is reported through
                // CollisionChanged.
                if (!CollisionContextCurrent(world, frame) || !Physics.queriesHitTriggers ||
                    _waterColumns!.Count != candidateCount)
                {
                    return CollisionChanged(out status);
                }
                // Each kept collider is rechecked in slot order against its entry in _waterColumns
                // and its recorded bounds, so a collider that moved, died, changed layer or lost
                // its volume match during the ray cast aborts the read.
                for (var index = 0; index < candidateCount; index++)
                {
                    var current = _waterOverlaps![index];
                    if (!WaterColliderCurrent(current, waterLayerMask) || !SameBallisticObject(current, _waterColumns[index]) ||
                        !current.bounds.Equals(WaterBounds[index]) ||
                        requireVolume && !MatchesWaterVolume(current, requiredTag))
                    {
                        return CollisionChanged(out status);
                    }
                }
                // This test comes after the consistency checks, so a scene change is reported as
                // such even when no surface was found.
                if (!foundSurface) { status = CollisionReadStatus.SurfaceUnavailable; return false; }
                // The hit must come from a live listed collider, with finite non-negative
                // distances, a non-zero normal and a height inside the column span, and
                // hitDistance must equal rayDistance exactly; anything else is reported as a
                // changed scene.
                if (!WaterColliderCurrent(hitCollider, waterLayerMask) ||
                    !_waterColumns!.Contains(hitCollider) ||
                    !float.IsFinite(waterHeight) || !float.IsFinite(surfaceDistance) || surfaceDistance < 0f ||
                    !float.IsFinite(hitDistance) || !Finite(normal) || normal.sqrMagnitude <= 0f ||
                    waterHeight < minimumColumnY || waterHeight > maximumColumnY || hitDistance != rayDistance)
                {
                    return CollisionChanged(out status);
                }
                // With requireVolume, the point must also lie inside the hit collider itself. This
                // costs one more containment query and is followed by another liveness, tag and
                // context check.
                if (requireVolume)
                {
                    if (!TryWaterContainsPoint(hitCollider!, overlapPoint, world, frame,
                            out var containsSurface, out status)) return false;
                    if (!containsSurface ||
                        !WaterColliderCurrent(hitCollider, waterLayerMask) ||
                        !MatchesWaterVolume(hitCollider!, requiredTag) ||
                        !CollisionContextCurrent(world, frame)) return CollisionChanged(out status);
                }
                // The snapshot keeps the context, frame and query inputs together with the
                // results, and identifies the hit collider only by its instance ID; the selection
                // value records whether the volume filter was applied.
                snapshot = new WaterColumn(
                    world, frame, position, searchRadius, waterLayerMask, blockerLayerMask,
                    waterHeight, surfaceDistance, hitDistance, new System.Numerics.Vector3(normal.x, normal.y, normal.z),
                    hitCollider!.GetInstanceID(),
                    requireVolume ? WaterSelection.ContainingNonOceanVolume : WaterSelection.NearbyColumn,
                    requiredTag);
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception, including one raised by an Il2Cpp call, becomes Failed and is
                // reported; the finally block still runs.
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                // Cleanup runs only when this call set _collisionReading.
                if (enteredCollisionRead)
                {
                    try
                    {
                        // Native column collections retain Il2Cpp references; release them on
                        // success, stale validation, or exception.
                        _waterColumns?.Clear();
                        if (_waterOverlaps is not null)
                        {
                            for (var index = 0;
                                 index < 32;
                                 index++)
                            {
                                _waterOverlaps[index] = null;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Do not let a failed release leave stale Il2Cpp references behind. Detaching
                        // drops C# ownership immediately and permits a fresh captured buffer later.
                        _waterColumns = null;
                        _waterOverlaps = null;
                        ReportFailure(exception);
                    }
                    finally
                    {
                        // The inner finally clears _collisionReading even when emptying the
                        // buffers throws.
                        _collisionReading = false;
                    }
                }
            }
        }
        /// <summary>
        /// A column snapshot counts as current while the context and frame it was taken in are
        /// still current; its colliders are not queried again here.
        /// </summary>
        public static bool IsCurrentWaterColumn(WaterColumn? snapshot)
            => snapshot is not null && CollisionContextCurrent(snapshot.World, snapshot.Frame);
        /// <summary>
        /// Example: layer 4 with mask 16 (bit 4) passes, and layer 4 with mask 8 fails. The layer
        /// is range-checked before shifting because C# masks shift counts to five bits, so 1
        /// &lt;&lt; 36 would equal 1 &lt;&lt; 4.
        /// </summary>
        private static bool WaterColliderCurrent(Collider? collider, int layerMask)
        {
            if (!LiveCollider(collider)) return false;
            var layer = collider!.gameObject.layer;
            return layer >= 0 && layer < 32 && (layerMask & (1 << layer)) != 0;
        }
        /// <summary>
        /// A collider with a live IsOcean component never matches. Any other collider matches when
        /// no tag is required, or when its GameObject tag equals the required tag under
        /// case-sensitive ordinal comparison.
        /// </summary>
        private static bool MatchesWaterVolume(Collider collider, string? requiredTag)
        {
            if (LiveBallisticObject(collider.GetComponent<IsOcean>())) return false;
            return requiredTag is null || string.Equals(
                collider.gameObject.tag, requiredTag, StringComparison.Ordinal);
        }
        /// <summary>
        /// Reports whether the point lies in or on the collider. Status starts as
        /// UnsupportedProfile, so an unsupported collider shape returns false with that status and
        /// contains left false.
        /// </summary>
        private static bool TryWaterContainsPoint(Collider collider, Vector3 point, WorldRecordContext world,
            int frame, out bool contains, out CollisionReadStatus status)
        {
            contains = false;
            status = CollisionReadStatus.UnsupportedProfile;
            // ClosestPoint is only defined for primitive colliders and convex meshes; anything
            // else fails closed without touching the collider.
            if (collider.TryCast<BoxCollider>() == null && collider.TryCast<SphereCollider>() == null &&
                collider.TryCast<CapsuleCollider>() == null)
            {
                var mesh = collider.TryCast<MeshCollider>();
                if (!LiveBallisticObject(mesh) || !mesh!.convex || !LiveBallisticObject(mesh.sharedMesh))
                {
                    return false;
                }
            }
            // Each containment check takes one reservation of its own, on top of those its caller
            // took.
            if (!ReserveCollisionRead(world, frame, out status)) return false;
            var closest = collider.ClosestPoint(point);
            if (!Finite(closest) || !LiveCollider(collider) ||
                !CollisionContextCurrent(world, frame))
            {
                return CollisionChanged(out status);
            }
            // Collider.ClosestPoint returns the query point itself when the point is inside the
            // collider, so exact equality on all three axes means the point is contained; a point
            // outside yields a different point on the surface.
            contains = closest.x == point.x && closest.y == point.y && closest.z == point.z;
            status = CollisionReadStatus.Success;
            return true;
        }
        /// <summary>
        /// Looks up the current waterline observation for a player other than the local one and
        /// wraps it in a snapshot. A null binding gives InvalidQuery and the local player gives
        /// UnsupportedProfile. A failed binding check goes through CollisionBindingFailed, and a
        /// missing or no-longer-current observation returns the status that lookup or check set.
        /// </summary>
        public static bool TryReadPlayerWaterline(
            PlayerHandle? binding, out PlayerWaterlineSnapshot? snapshot,
            out CollisionReadStatus status)
        {
            snapshot = null;
            var enteredCollisionRead = false;

            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (binding is null) { status = CollisionReadStatus.InvalidQuery; return false; }
                if (binding.IsLocalPlayer) { status = CollisionReadStatus.UnsupportedProfile; return false; }
                // A single reservation is taken here; the flag is set only after it succeeds.
                if (!ReserveCollisionRead(world, frame, out status)) return false;
                _collisionReading = enteredCollisionRead = true;
                if (!TryValidatePlayerBinding(binding, out var invariant))
                {
                    return CollisionBindingFailed(invariant, out status);
                }
                if (!PlayerWaterlineObservation.TryLookup(
                        binding, world, frame, out var observation, out status) ||
                    !observation!.IsCurrent(out status))
                {
                    return false;
                }
                snapshot = new PlayerWaterlineSnapshot(observation);
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (enteredCollisionRead) _collisionReading = false;
            }
        }
        /// <summary>
        /// Rechecks a waterline snapshot. A different world context object or frame gives StaleHit;
        /// otherwise, after one reservation, the observation's own IsCurrent decides the result and
        /// its status.
        /// </summary>
        public static bool IsCurrentPlayerWaterline(PlayerWaterlineSnapshot? snapshot, out CollisionReadStatus status)
        {
            var enteredCollisionRead = false;

            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (snapshot is null) { status = CollisionReadStatus.InvalidQuery; return false; }
                if (!ReserveCollisionRead(world, frame, out status)) return false;
                _collisionReading = enteredCollisionRead = true;
                if (!ReferenceEquals(world, snapshot.Observation.World) || frame != snapshot.Frame)
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }
                return snapshot.Observation.IsCurrent(out status);
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (enteredCollisionRead) _collisionReading = false;
            }
        }
        public static bool TryReadPlayerWaterVolume(
            PlayerHandle? binding, int waterLayerMask, int blockerLayerMask, string? requiredTag,
            out PlayerWaterVolume? snapshot, out CollisionReadStatus status)
        {
            snapshot = null;
            // The mask and tag are checked here, so bad arguments return InvalidQuery before the
            // player read takes any reservation.
            if (waterLayerMask == 0 || requiredTag is not null && requiredTag.Length == 0)
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }

            // Read the player first, then the matching same-frame volume, then the player again.
            // A new player sample or frame returns StaleHit and callers should sample both again.
            if (!TryReadPlayerWaterline(binding, out var playerLine, out status) ||
                !TryReadWaterVolume(playerLine!.Position, waterLayerMask, blockerLayerMask, requiredTag,
                    out var volume, out status) ||
                !IsCurrentPlayerWaterline(playerLine, out status))
            {
                return false;
            }

            // Even when all three reads succeed, the volume must come from the player's frame and
            // its context must still be current; otherwise StaleHit tells the caller to sample
            // both again.
            if (volume!.Frame != playerLine.Frame || !IsCurrentWaterColumn(volume))
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }

            snapshot = new PlayerWaterVolume(playerLine, volume);
            status = CollisionReadStatus.Success;
            return true;
        }
        /// <summary>
        /// Captures the ocean height provider for this context and frame, samples the height at the
        /// position, and returns it only if the provider is still current afterwards and left the
        /// query position unchanged. minimumSpatialLength may be zero but not negative or
        /// non-finite. Five reservations are taken before the capture.
        /// </summary>
        public static bool TryReadOceanHeight(
            System.Numerics.Vector3 position, float minimumSpatialLength,
            out OceanHeight? snapshot, out CollisionReadStatus status)
        {
            snapshot = null;
            var enteredCollisionRead = false;

            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (!Finite(position) || !float.IsFinite(minimumSpatialLength) ||
                    minimumSpatialLength < 0f)
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                for (var ticket = 0; ticket < 5; ticket++)
                {
                    if (!ReserveCollisionRead(world, frame, out status)) return false;
                }
                _collisionReading = enteredCollisionRead = true;

                // Failure to capture a provider is reported as UnsupportedProfile, not as a
                // missing surface.
                if (!OceanHeightObservation.TryCapture(world, frame, out var observation))
                {
                    status = CollisionReadStatus.UnsupportedProfile;
                    return false;
                }
                if (!observation.IsCurrent()) return CollisionChanged(out status);

                var queryPosition = new Vector3(position.X, position.Y, position.Z);
                var height = 0f;
                // SampleHeight takes the position by ref, so the copy is compared with the input
                // afterwards; if the provider rewrote the position, the read is treated as a
                // changed scene.
                var sampled = observation.Provider!.SampleHeight(
                    ref queryPosition, minimumSpatialLength, ref height);
                if (!observation.IsCurrent() || queryPosition.x != position.X ||
                    queryPosition.y != position.Y || queryPosition.z != position.Z)
                {
                    return CollisionChanged(out status);
                }
                // A false result or a non-finite height gives SurfaceUnavailable; this test comes
                // after the currency test, so a changed provider is reported first.
                if (!sampled || !float.IsFinite(height))
                {
                    status = CollisionReadStatus.SurfaceUnavailable;
                    return false;
                }

                snapshot = new OceanHeight(observation, position, minimumSpatialLength, height);
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (enteredCollisionRead) _collisionReading = false;
            }
        }
        /// <summary>
        /// Rechecks an ocean snapshot. A different world context or frame gives StaleHit; otherwise
        /// one reservation is taken and the observation's IsCurrent decides, with a failure
        /// reported through CollisionChanged. The height is not sampled again.
        /// </summary>
        public static bool IsCurrentOceanHeight(OceanHeight? snapshot, out CollisionReadStatus status)
        {
            var enteredCollisionRead = false;

            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (snapshot is null) { status = CollisionReadStatus.InvalidQuery; return false; }
                if (!ReferenceEquals(world, snapshot.Observation.World) || frame != snapshot.Frame)
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }
                if (!ReserveCollisionRead(world, frame, out status)) return false;
                _collisionReading = enteredCollisionRead = true;
                if (!snapshot.Observation.IsCurrent()) return CollisionChanged(out status);
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (enteredCollisionRead) _collisionReading = false;
            }
        }
        public static bool TryReadPlayerOceanHeight(
            PlayerHandle? binding, float minimumSpatialLength,
            out PlayerOceanHeight? snapshot, out CollisionReadStatus status)
        {
            snapshot = null;
            // The spatial length is validated here, so bad input returns InvalidQuery before the
            // player read.
            if (!float.IsFinite(minimumSpatialLength) || minimumSpatialLength < 0f)
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }
            // Player, provider, player again, then provider again. An ocean change or new player
            // frame returns StaleHit rather than mixing samples from different instants.
            if (!TryReadPlayerWaterline(binding, out var playerLine, out status) ||
                !TryReadOceanHeight(playerLine!.Position, minimumSpatialLength,
                    out var height, out status) ||
                !IsCurrentPlayerWaterline(playerLine, out status) ||
                !IsCurrentOceanHeight(height, out status))
            {
                return false;
            }
            // The ocean snapshot must also come from the player's frame; passing both currency
            // checks is not enough on its own.
            if (height!.Frame != playerLine.Frame)
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }
            snapshot = new PlayerOceanHeight(playerLine, height);
            status = CollisionReadStatus.Success;
            return true;
        }
        /// <summary>
        /// Collects every water-layer collider within 0.1 units of the position and records, for
        /// each, its identity, native pointer, layer, tag, trigger flag, ocean marker, tag match
        /// and whether it contains the point. Unlike the column read, nothing is filtered out, and
        /// an empty result is a successful coverage with no candidates. Candidates are sorted by
        /// instance ID so that two readings of an unchanged scene compare equal.
        /// </summary>
        public static bool TryReadWaterCoverage(
            System.Numerics.Vector3 position, int waterLayerMask, string? requiredTag,
            out WaterCoverage? snapshot, out CollisionReadStatus status)
        {
            snapshot = null;
            var enteredCollisionRead = false;

            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (!Finite(position) || waterLayerMask == 0 ||
                    requiredTag is not null && requiredTag.Length == 0)
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                // Only one reservation is taken here; each containment check below takes its own.
                if (!ReserveCollisionRead(world, frame, out status)) return false;
                _collisionReading = enteredCollisionRead = true;
                if (!_collisionSynced)
                {
                    if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
                    _collisionSynced = true;
                }
                if (!Physics.defaultPhysicsScene.IsValid()) return CollisionUnavailable(out status);
                _waterOverlaps ??= new Il2CppReferenceArray<Collider>(
                    MaximumWaterColliders);

                var overlapPoint = new Vector3(position.X, position.Y, position.Z);
                var matchCount = Physics.OverlapSphereNonAlloc(
                    overlapPoint, 0.1f, _waterOverlaps, waterLayerMask,
                    QueryTriggerInteraction.Collide);
                if (matchCount < 0)
                {
                    status = CollisionReadStatus.Failed;
                    return false;
                }
                if (matchCount >= MaximumWaterColliders)
                {
                    status = CollisionReadStatus.BufferFull;
                    return false;
                }

                // Zero matches produce an empty candidate array and a successful read, not a
                // failure.
                var candidates = matchCount == 0
                    ? Array.Empty<WaterCoverageCandidate>()
                    : new WaterCoverageCandidate[matchCount];
                for (var index = 0; index < matchCount; index++)
                {
                    var collider = _waterOverlaps![index];
                    if (!WaterColliderCurrent(collider, waterLayerMask)) return CollisionChanged(out status);
                    var bounds = collider.bounds;
                    var minimum = bounds.min;
                    var maximum = bounds.max;
                    if (!Finite(minimum) || !Finite(maximum) || minimum.x > maximum.x ||
                        minimum.y > maximum.y || minimum.z > maximum.z)
                    {
                        return CollisionChanged(out status);
                    }
                    // Each property is read once before the containment query, so the same values
                    // can be compared after it.
                    var instanceId = collider.GetInstanceID();
                    var rawHandle = collider.Pointer;
                    var layer = collider.gameObject.layer;
                    var tag = collider.gameObject.tag;
                    var isTrigger = collider.isTrigger;
                    var isOcean = LiveBallisticObject(collider.GetComponent<IsOcean>());
                    var matchesVolumeSelector = requiredTag is null ||
                        string.Equals(tag, requiredTag, StringComparison.Ordinal);
                    var containsPosition = false;
                    // Containment is tested only for colliders that match the tag selector, and
                    // ocean colliders are included; colliders that do not match keep
                    // containsPosition false.
                    if (matchesVolumeSelector &&
                        !TryWaterContainsPoint(
                            collider, overlapPoint, world, frame, out containsPosition, out status))
                    {
                        return false;
                    }
                    // Recheck the same native object/layout we sampled above before copying it into
                    // (and later comparing) a coverage value.
                    if (!WaterColliderCurrent(collider, waterLayerMask) ||
                        collider.Pointer != rawHandle ||
                        collider.GetInstanceID() != instanceId ||
                        collider.gameObject.layer != layer ||
                        !string.Equals(collider.gameObject.tag, tag, StringComparison.Ordinal) ||
                        collider.isTrigger != isTrigger ||
                        !collider.bounds.Equals(bounds) ||
                        LiveBallisticObject(collider.GetComponent<IsOcean>()) != isOcean)
                    {
                        return CollisionChanged(out status);
                    }
                    candidates[index] = new WaterCoverageCandidate(
                        instanceId, rawHandle, layer, tag, isTrigger, isOcean,
                        matchesVolumeSelector, containsPosition, bounds);
                }

                // Sort into a stable identity order.
                Array.Sort(candidates, (left, right) => left.InstanceId.CompareTo(right.InstanceId));
                // After sorting, equal IDs sit next to each other, so checking neighbours finds
                // any duplicate. For example, IDs 7, 3, 7 sort to 3, 7, 7, and the second pair
                // aborts the read.
                for (var index = 1; index < candidates.Length; index++)
                {
                    if (candidates[index - 1].InstanceId == candidates[index].InstanceId)
                    {
                        // Repeated-object/lifecycle contradiction; never expose an allocation-order
                        // dependent partial coverage value.
                        return CollisionChanged(out status);
                    }
                }
                // A final context check ties all candidates to the frame recorded in the snapshot.
                if (!CollisionContextCurrent(world, frame)) return CollisionChanged(out status);

                snapshot = new WaterCoverage(
                    world, frame, position, waterLayerMask, requiredTag, candidates);
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (enteredCollisionRead)
                {
                    try
                    {
                        // Only the overlap array is used by this read, so it is the only buffer
                        // released here.
                        if (_waterOverlaps is not null)
                        {
                            for (var index = 0;
                                 index < 32;
                                 index++)
                            {
                                _waterOverlaps[index] = null;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        _waterOverlaps = null;
                        ReportFailure(exception);
                    }
                    finally
                    {
                        _collisionReading = false;
                    }
                }
            }
        }
        /// <summary>
        /// Checks the world context and frame first, then performs a complete new coverage read at
        /// the same position, mask and tag and compares it with the snapshot through Matches. The
        /// check therefore costs as much as the original read and can return any status that read
        /// returns, such as BufferFull. It does not set _collisionReading itself; the nested read
        /// does.
        /// </summary>
        public static bool IsCurrentWaterCoverage(
            WaterCoverage? snapshot, out CollisionReadStatus status)
        {
            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (snapshot is null) { status = CollisionReadStatus.InvalidQuery; return false; }
                if (!ReferenceEquals(world, snapshot.World) || frame != snapshot.Frame)
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }
                if (!TryReadWaterCoverage(
                        snapshot.Position, snapshot.WaterLayerMask, snapshot.RequiredTag,
                        out var current, out status))
                {
                    return false;
                }
                if (!snapshot.Matches(current)) return CollisionChanged(out status);
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
        }
        /// <summary>
        /// Captures the terrain structure, samples the height, captures the structure again, and
        /// uses the sample only if both captures match and the context is still current. The sample
        /// is then converted with TryAbsoluteHeight, and a failed conversion gives
        /// SurfaceUnavailable. Three reservations are taken before the first capture.
        /// </summary>
        public static bool TryReadTerrainHeight(
            System.Numerics.Vector3 position, out TerrainHeight? snapshot, out CollisionReadStatus status)
        {
            snapshot = null;
            var enteredCollisionRead = false;

            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (!Finite(position))
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                for (var ticket = 0; ticket < 3; ticket++)
                {
                    if (!ReserveCollisionRead(world, frame, out status)) return false;
                }
                _collisionReading = enteredCollisionRead = true;

                if (!TerrainHeightObservation.TryCapture(world, frame, position,
                        out var first, out status))
                {
                    return false;
                }
                if (!CollisionContextCurrent(world, frame))
                {
                    return CollisionChanged(out status);
                }
                // Terrain.SampleHeight is a live sample relative to the terrain GameObject. Sample
                // between structural captures so changed structure cannot look "unchanged" merely
                // because the height query returned false.
                var sampled = first.SampleHeight(position);
                if (!TerrainHeightObservation.TryCapture(world, frame, position,
                        out var second, out status))
                {
                    return false;
                }
                if (!first.Matches(second) || !CollisionContextCurrent(world, frame))
                {
                    return CollisionChanged(out status);
                }
                if (!first.TryAbsoluteHeight(sampled, out var absoluteHeight))
                {
                    status = CollisionReadStatus.SurfaceUnavailable;
                    return false;
                }
                snapshot = new TerrainHeight(first, position, absoluteHeight);
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (enteredCollisionRead) _collisionReading = false;
            }
        }
        /// <summary>
        /// Reads the terrain height again at the snapshot's position and requires the same
        /// structure observation and a height equal under SameFloat. The flag is set after the
        /// nested read, which sets and clears the flag itself, so the flag is held only during the
        /// comparison.
        /// </summary>
        public static bool IsCurrentTerrainHeight(
            TerrainHeight? snapshot, out CollisionReadStatus status)
        {
            var enteredCollisionRead = false;
            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status)) return false;
                if (snapshot is null) { status = CollisionReadStatus.InvalidQuery; return false; }
                if (!ReferenceEquals(world, snapshot.World) || frame != snapshot.Frame)
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }
                if (!TryReadTerrainHeight(
                        snapshot.Position, out var current, out status)) return false;
                _collisionReading = enteredCollisionRead = true;
                if (!snapshot.Observation.Matches(current!.Observation) ||
                    !TerrainHeightObservation.SameFloat(snapshot.Height, current.Height) ||
                    !CollisionContextCurrent(world, frame))
                {
                    return CollisionChanged(out status);
                }
                status = CollisionReadStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (enteredCollisionRead) _collisionReading = false;
            }
        }

        /// <summary>
        /// Combines one player waterline with a coverage reading and then, depending on oceanMode
        /// and the coverage counts, a terrain height, an ocean height, or a non-ocean water column.
        /// Ignore never samples the ocean. IgnoreBelowTerrain samples it only when the terrain at
        /// the player is at most one unit above the player's Y. Include samples it whenever the
        /// coverage contains an ocean volume.
        /// </summary>
        public static bool TryReadPlayerWaterEnvironment(
            PlayerHandle? binding, int waterLayerMask, int blockerLayerMask, string? requiredTag,
            OceanWaterMode oceanMode, float minimumOceanSpatialLength,
            out PlayerWaterEnvironment? snapshot, out CollisionReadStatus status)
        {
            snapshot = null;
            // oceanMode is checked against the three named values, so an integer cast to the enum
            // that names none of them gives InvalidQuery.
            if (waterLayerMask == 0 || requiredTag is not null && requiredTag.Length == 0 ||
                oceanMode is not OceanWaterMode.Include and not OceanWaterMode.Ignore and
                    not OceanWaterMode.IgnoreBelowTerrain ||
                !float.IsFinite(minimumOceanSpatialLength) || minimumOceanSpatialLength < 0f)
            {
                status = CollisionReadStatus.InvalidQuery;
                return false;
            }

            // One player line bounds coverage, columns, provider, and terrain. Reject a changed
            // player last.
            if (!TryReadPlayerWaterline(binding, out var playerLine, out status) ||
                !TryReadWaterCoverage(playerLine!.Position, waterLayerMask, requiredTag,
                    out var coverage, out status))
            {
                return false;
            }

            TerrainHeight? terrain = null;
            OceanHeight? ocean = null;
            WaterColumn? nonOcean = null;
            var oceanCandidate = coverage!.OceanVolumeCount > 0 &&
                oceanMode is not OceanWaterMode.Ignore;
            // Example: a player at Y 10 gives a cutoff of 11. Terrain at 10.5 keeps the ocean as a
            // candidate; terrain at 12 drops it, and the non-ocean branch below is considered
            // instead.
            if (oceanCandidate && oceanMode is OceanWaterMode.IgnoreBelowTerrain)
            {
                var cutoff = playerLine.Position.Y + 1f;
                if (!float.IsFinite(cutoff))
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                if (!TryReadTerrainHeight(playerLine.Position, out terrain, out status)) return false;
                oceanCandidate = terrain!.Height <= cutoff;
            }
            // The ocean read and the non-ocean column read exclude each other: when the ocean is a
            // candidate, no column is read even if non-ocean volumes are present. When neither
            // applies, both stay null and the snapshot carries only the coverage and any terrain.
            if (oceanCandidate)
            {
                if (!TryReadOceanHeight(playerLine.Position, minimumOceanSpatialLength,
                        out ocean, out status)) return false;
            }
            else if (coverage.NonOceanVolumeCount > 0 &&
                !TryReadWaterVolume(playerLine.Position, waterLayerMask, blockerLayerMask,
                    requiredTag, out nonOcean, out status))
            {
                return false;
            }

            // Every part that was read is rechecked, the coverage through a full new coverage
            // read, before the frames are compared.
            if (!IsCurrentWaterCoverage(coverage, out status) ||
                terrain is not null && !IsCurrentTerrainHeight(terrain, out status) ||
                ocean is not null && !IsCurrentOceanHeight(ocean, out status) ||
                !IsCurrentPlayerWaterline(playerLine, out status))
            {
                return false;
            }
            // Each IsCurrent call tests only its own part, so the frames are compared here as
            // well; parts from different frames give StaleHit. The non-ocean column has no
            // status-returning check, so its currency is tested here.
            if (coverage.Frame != playerLine.Frame ||
                terrain is not null && terrain.Frame != playerLine.Frame ||
                ocean is not null && ocean.Frame != playerLine.Frame ||
                nonOcean is not null && (nonOcean.Frame != playerLine.Frame ||
                    !IsCurrentWaterColumn(nonOcean)))
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }

            snapshot = new PlayerWaterEnvironment(
                playerLine, coverage, oceanMode, terrain, ocean, nonOcean);
            status = CollisionReadStatus.Success;
            return true;
        }
    }
}
