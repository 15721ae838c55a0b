/*
 * Serves bounded, frame-stamped physics and weapon-transform reads for server-side callers, and
 * keeps the player-identity reservation maps used during migration. Each public query checks the
 * server and thread context and the current world record, takes a slot from a budget keyed by
 * world object and Unity frame, and sets a busy flag that its finally block clears. Only then does
 * it touch Unity physics. Results are captured into snapshots that carry their world and frame,
 * and are checked again against live state before being returned, so a moved, disabled or
 * re-attached object yields StaleHit or HitChanged instead of a result. The read counters, the
 * synced flag, the shared overlap buffer and the busy flags are static, and they stay coherent
 * only because the context check rejects calls made from a non-owner thread.
 */
using System;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace Dortelio.Sons
{
    public static partial class ServerWorld
    {
        /// <summary>
        /// Weapon-transform reads allowed per world and frame. The 65th read in a frame gets
        /// LimitReached until the frame number or the world object changes.
        /// </summary>
        private const int WeaponObservationsPerFrame = 64;
        /// <summary>
        /// Size of the shared overlap buffer. A query that fills all 64 slots is treated as
        /// LimitReached, because the real number of overlapping colliders is then unknown.
        /// </summary>
        private const int CollisionOverlapCapacity = 64;
        /// <summary>
        /// Collision reads allowed per world and frame, shared by traces, overlaps and hit matches.
        /// Each collider captured from an overlap also uses one read, so a single overlap that
        /// returns 10 colliders costs 11.
        /// </summary>
        private const int CollisionReadsPerFrame = 256;
        /// <summary>
        /// Maximum number of transforms that CollisionAncestor inspects, counting the collider's
        /// own transform, while climbing toward a BoltEntity.
        /// </summary>
        private const int CollisionAncestorDepth = 32;
        /// <summary>
        /// Radius passed by TryReadWaterVolume only so that the request passes the core's
        /// validation.
        /// </summary>
        private const float WaterVolumeProbeRadius = 0.1f;

        /// <summary>
        /// Returns true when the migration needs no player identity, or when the reservation held
        /// for the peer's session belongs to this exact migration object and its commit reports
        /// Unchanged or Applied. A missing reservation, a reservation for another migration object,
        /// or any other commit result returns false.
        /// </summary>
        internal static bool CommitPreparedPlayerIdentity(
            BoltMigrationSession migration,
            BoltMigrationBarrier barrier,
            out string detail)
        {
            // This default text stays for both early exits, the no-identity success and the
            // missing or mismatched reservation failure. Only the commit call below replaces it.
            detail = "No player identity participant was reserved for this migration.";
            if (!RequiresPlayerIdentity(migration))
                return true;
            // Reference equality ties the reservation to this migration instance, so a reservation
            // made for a different migration of the same session is refused.
            if (!PlayerIdentityReservations.TryGetValue(
                    migration.Peer.ServerSession,
                    out var reservation) ||
                !ReferenceEquals(reservation.Migration, migration))
            {
                return false;
            }

            var result = CommitPlayerIdentityMigration(reservation, barrier, out detail);
            // Both Unchanged and Applied count as success. Every other result is reported as
            // false, with the detail set by the commit.
            return result == BoltMigrationMutationResult.Unchanged ||
                   result == BoltMigrationMutationResult.Applied;
        }

        /// <summary>
        /// Removes and expires both the pending reservation and the migrated identity for one
        /// session. A call from any thread other than the owner returns without doing anything.
        /// </summary>
        internal static void ForgetPlayerIdentity(ServerSession session)
        {
            // Volatile.Read fetches the current owner thread id. On a mismatch the method leaves
            // the maps untouched, since it changes them without taking any lock.
            if (Environment.CurrentManagedThreadId !=
                Volatile.Read(ref _ownerThreadId))
            {
                return;
            }

            // Remove with an out value hands back the removed entry so it can be expired. A
            // session with no entry is simply skipped.
            if (PlayerIdentityReservations.Remove(session, out var reservation))
                reservation.Expire();
            if (MigratedPlayerIdentities.Remove(session, out var migrated))
                migrated.Expire();
        }

        /// <summary>
        /// Expires every reservation and migrated identity, then empties both maps. Like
        /// ForgetPlayerIdentity, it does nothing when called off the owner thread.
        /// </summary>
        internal static void ResetPlayerIdentities()
        {
            if (Environment.CurrentManagedThreadId !=
                Volatile.Read(ref _ownerThreadId))
            {
                return;
            }

            // Entries are expired first and both maps are cleared only after the loops, so no
            // collection is changed while it is being enumerated.
            foreach (var reservation in PlayerIdentityReservations.Values)
                reservation.Expire();
            foreach (var migrated in MigratedPlayerIdentities.Values)
                migrated.Expire();
            PlayerIdentityReservations.Clear();
            MigratedPlayerIdentities.Clear();
        }

        /// <summary>
        /// Captures a weapon transform for a bound player in the current world and frame. It
        /// rejects a null binding or an out-of-range source, checks the context, takes one of the
        /// 64 weapon slots, and validates the binding. It then hands off to
        /// WeaponTransformObservation.TryCapture, which sets the final status on its own path.
        /// </summary>
        public static bool TryReadPlayerPistolTransform(
            PlayerHandle binding,
            WeaponTransformSource source,
            out WeaponTransformSnapshot? snapshot,
            out WeaponObservationStatus status)
        {
            // The snapshot stays null on every failure path, including exceptions.
            snapshot = null;
            var reserved = false;
            try
            {
                status = WeaponObservationStatus.InvalidRequest;
                // The unsigned cast turns negative enum values into very large numbers, so one
                // comparison rejects both negatives and anything above VisualSpawn. For example,
                // (uint)(-1) is 4294967295.
                if (binding == null || (uint)source >
                    (uint)WeaponTransformSource.VisualSpawn)
                {
                    return false;
                }

                // The context is checked before the reservation, so calls rejected as NotServer,
                // WrongThread or WorldUnavailable use up no slots in the weapon budget.
                if (!TryWeaponObservationContext(
                    out var expectedWorld,
                    out var expectedFrame,
                    out status) ||
                    !ReserveWeaponObservation(expectedWorld, expectedFrame, out status))
                {
                    return false;
                }
                // The flag and the local marker are set together. The finally block clears the
                // flag only when this call set it, so a nested call rejected as Busy cannot
                // release the outer call's flag.
                _weaponObservationReading = reserved = true;

                if (!TryValidatePlayerBinding(binding, out var bindingStatus))
                {
                    // Only BindingChanged passes through unchanged. Every other binding failure is
                    // reported as a bad request.
                    status = bindingStatus == WorldReadStatus.BindingChanged
                        ? WeaponObservationStatus.BindingChanged
                        : WeaponObservationStatus.InvalidRequest;
                    return false;
                }

                if (!WeaponTransformObservation.TryCapture(
                    binding,
                    source,
                    expectedWorld,
                    expectedFrame,
                    out var observation,
                    out status)) return false;

                // The snapshot keeps the observation's world and frame, which
                // IsCurrentWeaponTransformSnapshot later compares with the live context.
                snapshot = new WeaponTransformSnapshot(observation);
                return true;
            }
            catch (Exception exception)
            {
                // An exception from the capture or from Unity is reported and turned into a false
                // result with status Failed.
                status = WeaponObservationStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (reserved) _weaponObservationReading = false;
            }
        }

        /// <summary>
        /// Confirms that a snapshot still describes live state: the same world object, the same
        /// frame as now, and an observation whose IsCurrent holds. Each check uses one weapon slot,
        /// just like a capture.
        /// </summary>
        public static bool IsCurrentWeaponTransformSnapshot(
            WeaponTransformSnapshot snapshot,
            out WeaponObservationStatus status)
        {
            var reserved = false;
            try
            {
                status = WeaponObservationStatus.InvalidRequest;
                if (snapshot == null)
                    return false;
                if (!TryWeaponObservationContext(
                        out var expectedWorld,
                        out var expectedFrame,
                        out status) ||
                    !ReserveWeaponObservation(expectedWorld, expectedFrame, out status))
                {
                    return false;
                }
                _weaponObservationReading = reserved = true;

                // ContextChanged covers both a world or frame mismatch and an observation that is
                // no longer current. Success is set only when every check passes.
                status = WeaponObservationStatus.ContextChanged;
                if (!ReferenceEquals(expectedWorld,
                        snapshot.Observation.World) ||
                    expectedFrame != snapshot.Frame)
                {
                    return false;
                }
                if (!snapshot.Observation.IsCurrent())
                    return false;
                status = WeaponObservationStatus.Success;
                return true;
            }
            catch (Exception exception)
            {
                status = WeaponObservationStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (reserved) _weaponObservationReading = false;
            }
        }

        /// <summary>
        /// Converts the shared context check into a weapon status, then stamps the current world
        /// record and the Unity frame count for the budget and the later staleness comparisons.
        /// </summary>
        private static bool TryWeaponObservationContext(
            out WorldRecordContext world,
            out int frame,
            out WeaponObservationStatus status)
        {
            world = null;
            frame = 0;
            var context = CheckContext();
            status = context switch
            {
                WorldReadStatus.NotServer =>
                    WeaponObservationStatus.NotServer,
                WorldReadStatus.WrongThread =>
                    WeaponObservationStatus.WrongThread,
                _ => WeaponObservationStatus.Success,
            };
            if (context != WorldReadStatus.Success)
                return false;

            // The status is set before the lookup, so a missing current world leaves
            // WorldUnavailable and a null world.
            status = WeaponObservationStatus.WorldUnavailable;
            if (!WorldRecords.TryGetCurrent(out world, out _))
                return false;
            // The frame number and the world reference together form the key for the weapon budget
            // and for snapshot comparison.
            frame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Refuses with Busy while another weapon read is running. The counter resets whenever the
        /// world object or the frame changes. For example, reads 1 to 64 in frame 100 succeed and
        /// the 65th gets LimitReached, while the first read in frame 101 starts again from zero.
        /// </summary>
        private static bool ReserveWeaponObservation(
            WorldRecordContext world,
            int frame,
            out WeaponObservationStatus status)
        {
            status = WeaponObservationStatus.Busy;
            if (_weaponObservationReading)
                return false;
            // The counter is keyed by the world reference as well as the frame, so switching
            // worlds inside one frame also starts a fresh budget.
            if (!ReferenceEquals(world, _weaponObservationWorld) ||
                frame != _weaponObservationFrame)
            {
                _weaponObservationWorld = world;
                _weaponObservationFrame = frame;
                _weaponObservationReads = 0;
            }
            status = WeaponObservationStatus.LimitReached;
            if (_weaponObservationReads >= WeaponObservationsPerFrame)
                return false;
            _weaponObservationReads++;
            return true;
        }

        /// <summary>
        /// Raycasts from origin toward end in the default physics scene. It returns true with a
        /// null hit and status Miss when nothing is hit, or returns a validated CollisionHit. The
        /// steps run in this order: context, query checks, budget, once-per-frame transform sync,
        /// raycast, context recheck, hit capture.
        /// </summary>
        public static bool TryTraceSegment(
            Vector3 origin,
            Vector3 end,
            int layerMask,
            CollisionTriggers triggers,
            out CollisionHit? hit,
            out CollisionReadStatus status)
        {
            hit = null;
            status = CollisionReadStatus.Unavailable;
            var reservedSlot = false;
            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status))
                    return false;
                // A non-finite or zero-length segment, an empty layer mask, or a trigger mode
                // other than Ignore or Collide gives InvalidQuery. These checks come before the
                // reservation, so such queries cost no budget.
                if (!TrySegment(
                        origin,
                        end,
                        out var direction,
                        out var distance) ||
                    layerMask == 0 ||
                    (triggers != CollisionTriggers.Ignore &&
                     triggers != CollisionTriggers.Collide))
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                // ReserveCollisionRead clears _collisionSynced when the frame or world changes,
                // which is what makes the sync below run again in a new frame.
                if (!ReserveCollisionRead(world, frame, out status))
                    return false;
                _collisionReading = reservedSlot = true;
                if (!_collisionSynced)
                {
                    // Sync transforms once per server frame while
                    // auto-sync is disabled.
                    if (!Physics.autoSyncTransforms)
                        Physics.SyncTransforms();
                    // The flag is set even when auto-sync is on, so the sync check is skipped for
                    // the rest of the frame either way.
                    _collisionSynced = true;
                }

                // An invalid default scene gives Unavailable without casting any ray.
                var scene = Physics.defaultPhysicsScene;
                if (!scene.IsValid())
                    return CollisionUnavailable(out status);

                // The direction is the unit vector from TrySegment and the distance is the segment
                // length, so the ray stops exactly at end. For origin (0,0,0) and end (0,0,10),
                // this gives direction (0,0,1) and distance 10.
                var hasResult = scene.Raycast(
                    new UnityEngine.Vector3(origin.X, origin.Y, origin.Z),
                    direction,
                    out var nativeHit,
                    distance,
                    layerMask,
                    triggers == CollisionTriggers.Collide
                        ? QueryTriggerInteraction.Collide
                        : QueryTriggerInteraction.Ignore);
                // The context, the world record and the frame are checked again after the native
                // call. A change here gives StaleHit even if the ray found something.
                if (!CollisionContextCurrent(world, frame))
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }
                // A miss is a successful query: true is returned with a null hit.
                if (!hasResult)
                {
                    status = CollisionReadStatus.Miss;
                    return true;
                }

                // Turns the native hit into a snapshot only after checking that the collider, the
                // surface and the numbers are still valid.
                return TryCreateCollisionHit(
                    world,
                    frame,
                    origin,
                    end,
                    layerMask,
                    triggers,
                    nativeHit,
                    distance,
                    out hit,
                    out status);
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (reservedSlot)
                    _collisionReading = false;
            }
        }

        /// <summary>
        /// Collects the colliders that overlap an oriented box into a BoxOverlap. It follows the
        /// same pipeline as the trace, but uses the shared buffer and captures each collider, and
        /// each capture takes its own collision read.
        /// </summary>
        public static bool TryOverlapBox(
            Vector3 center,
            Vector3 halfExtents,
            Quaternion orientation,
            int layerMask,
            CollisionTriggers triggers,
            out BoxOverlap? snapshot,
            out CollisionReadStatus status)
        {
            snapshot = null;
            status = CollisionReadStatus.Unavailable;
            var reservedSlot = false;
            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status))
                    return false;
                // Passing orientation as the out argument replaces the caller's quaternion with
                // the normalized one, which both the Unity query and the snapshot then use.
                if (!TryCollisionBox(
                        center,
                        halfExtents,
                        orientation,
                        out orientation) ||
                    layerMask == 0 ||
                    (triggers != CollisionTriggers.Ignore &&
                     triggers != CollisionTriggers.Collide))
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                if (!ReserveCollisionRead(world, frame, out status))
                    return false;
                _collisionReading = reservedSlot = true;
                if (!_collisionSynced)
                {
                    if (!Physics.autoSyncTransforms)
                        Physics.SyncTransforms();
                    _collisionSynced = true;
                }

                var scene = Physics.defaultPhysicsScene;
                if (!scene.IsValid())
                    return CollisionUnavailable(out status);

                // The buffer is allocated once and then shared by the box and capsule queries. The
                // busy flag checked in TryCollisionContext keeps a nested query from filling it
                // while it is in use.
                var buffer = _collisionOverlapBuffer ??=
                    new Il2CppReferenceArray<Collider>(
                        CollisionOverlapCapacity);
                ColliderOverlap[] colliders;
                int count;
                try
                {
                    // The result count is the number of entries written to the buffer, which Unity
                    // caps at the buffer's length of 64.
                    count = Physics.OverlapBoxNonAlloc(
                        new UnityEngine.Vector3(center.X, center.Y, center.Z),
                        new UnityEngine.Vector3(
                            halfExtents.X,
                            halfExtents.Y,
                            halfExtents.Z),
                        buffer,
                        new UnityEngine.Quaternion(
                            orientation.X,
                            orientation.Y,
                            orientation.Z,
                            orientation.W),
                        layerMask,
                        triggers == CollisionTriggers.Collide
                            ? QueryTriggerInteraction.Collide
                            : QueryTriggerInteraction.Ignore);
                    // Capture runs inside the try, so the buffer is cleared even when capture
                    // fails or throws.
                    if (!TryCaptureCollisionOverlaps(
                            world,
                            frame,
                            buffer,
                            count,
                            layerMask,
                            triggers,
                            out colliders,
                            out status))
                    {
                        return false;
                    }
                }
                finally
                {
                    // Clear the reusable buffer so it keeps no references
                    // to live colliders across calls.
                    for (var index = 0;
                        index < CollisionOverlapCapacity;
                        index++)
                    {
                        buffer[index] = null;
                    }
                }
                // A final context check after capture. A frame or world change since the query
                // gives StaleHit.
                if (!CollisionContextCurrent(world, frame))
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }

                // A full buffer may have dropped colliders, so 64 results out of 64 slots count as
                // a limit hit. The snapshot is still built and flagged, but the method returns
                // false with LimitReached. Zero results give Miss with true and an empty array.
                var limitReached =
                    count == CollisionOverlapCapacity;
                snapshot = new BoxOverlap(
                    world,
                    frame,
                    center,
                    halfExtents,
                    orientation,
                    layerMask,
                    triggers,
                    colliders,
                    limitReached);
                status = limitReached
                    ? CollisionReadStatus.LimitReached
                    : count == 0
                        ? CollisionReadStatus.Miss
                        : CollisionReadStatus.Success;
                return !limitReached;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (reservedSlot)
                    _collisionReading = false;
            }
        }

        /// <summary>
        /// Collects the colliders that overlap a capsule into a CapsuleOverlap, using the same
        /// pipeline as TryOverlapBox. When both end points are equal, the capsule is treated as a
        /// sphere of the given radius.
        /// </summary>
        public static bool TryOverlapCapsule(
            Vector3 point0,
            Vector3 point1,
            float radius,
            int layerMask,
            CollisionTriggers triggers,
            out CapsuleOverlap? snapshot,
            out CollisionReadStatus status)
        {
            snapshot = null;
            status = CollisionReadStatus.Unavailable;
            var reservedSlot = false;
            try
            {
                if (!TryCollisionContext(out var world, out var frame, out status))
                    return false;
                if (!ValidCollisionCapsule(point0, point1, radius) ||
                    layerMask == 0 ||
                    (triggers != CollisionTriggers.Ignore &&
                     triggers != CollisionTriggers.Collide))
                {
                    status = CollisionReadStatus.InvalidQuery;
                    return false;
                }
                if (!ReserveCollisionRead(world, frame, out status))
                    return false;
                _collisionReading = reservedSlot = true;
                if (!_collisionSynced)
                {
                    if (!Physics.autoSyncTransforms)
                        Physics.SyncTransforms();
                    _collisionSynced = true;
                }

                var scene = Physics.defaultPhysicsScene;
                if (!scene.IsValid())
                    return CollisionUnavailable(out status);

                var buffer = _collisionOverlapBuffer ??=
                    new Il2CppReferenceArray<Collider>(
                        CollisionOverlapCapacity);
                ColliderOverlap[] colliders;
                int count;
                try
                {
                    var unityPoint0 = new UnityEngine.Vector3(point0.X, point0.Y, point0.Z);
                    var unityPoint1 = new UnityEngine.Vector3(point1.X, point1.Y, point1.Z);
                    var interaction = triggers == CollisionTriggers.Collide
                        ? QueryTriggerInteraction.Collide
                        : QueryTriggerInteraction.Ignore;
                    // This uses the same exact equality test that ValidCollisionCapsule uses to
                    // skip segment validation, so a zero-length capsule is sent to OverlapSphere
                    // and never to OverlapCapsule.
                    count = point0.Equals(point1)
                        ? scene.OverlapSphere(
                            unityPoint0,
                            radius,
                            buffer,
                            layerMask,
                            interaction)
                        : scene.OverlapCapsule(
                            unityPoint0,
                            unityPoint1,
                            radius,
                            buffer,
                            layerMask,
                            interaction);
                    if (!TryCaptureCollisionOverlaps(
                            world,
                            frame,
                            buffer,
                            count,
                            layerMask,
                            triggers,
                            out colliders,
                            out status))
                    {
                        return false;
                    }
                }
                finally
                {
                    // The buffer is cleared here for the same reason as in TryOverlapBox.
                    for (var index = 0;
                        index < CollisionOverlapCapacity;
                        index++)
                    {
                        buffer[index] = null;
                    }
                }
                if (!CollisionContextCurrent(world, frame))
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }

                // A full buffer means the result may be incomplete. The snapshot is still built,
                // but the result is false with status LimitReached.
                var limitReached =
                    count == CollisionOverlapCapacity;
                snapshot = new CapsuleOverlap(
                    world,
                    frame,
                    point0,
                    point1,
                    radius,
                    layerMask,
                    triggers,
                    colliders,
                    limitReached);
                status = limitReached
                    ? CollisionReadStatus.LimitReached
                    : count == 0
                        ? CollisionReadStatus.Miss
                        : CollisionReadStatus.Success;
                return !limitReached;
            }
            catch (Exception exception)
            {
                status = CollisionReadStatus.Failed;
                ReportFailure(exception);
                return false;
            }
            finally
            {
                if (reservedSlot)
                    _collisionReading = false;
            }
        }

        /// <summary>
        /// Turns the first count buffer entries into ColliderOverlap snapshots in two passes. The
        /// first pass captures each collider and uses one collision read per collider. The second
        /// pass checks that every observation is still current, so a collider that changed while
        /// later ones were captured fails the whole result with HitChanged.
        /// </summary>
        private static bool TryCaptureCollisionOverlaps(
            WorldRecordContext world,
            int frame,
            Il2CppReferenceArray<Collider> buffer,
            int count,
            int layerMask,
            CollisionTriggers triggers,
            out ColliderOverlap[] colliders,
            out CollisionReadStatus status)
        {
            colliders = null;
            status = CollisionReadStatus.Success;
            // A stale context is rejected before any buffer entry is read.
            if (!CollisionContextCurrent(world, frame))
            {
                status = CollisionReadStatus.StaleHit;
                return false;
            }

            // The count comes from native code. A negative count, or one larger than the buffer
            // can hold, is reported as Failed instead of being indexed.
            if (count < 0 ||
                count > CollisionOverlapCapacity)
            {
                status = CollisionReadStatus.Failed;
                return false;
            }

            // Zero results share the empty array instances, so nothing is allocated for a miss.
            colliders = count == 0
                ? Array.Empty<ColliderOverlap>()
                : new ColliderOverlap[count];
            var observations = count == 0
                ? Array.Empty<CollisionOverlapObservation>()
                : new CollisionOverlapObservation[count];
            for (var index = 0; index < count; index++)
            {
                // The per-collider reservation means an overlap near the 256-read budget can stop
                // partway with LimitReached.
                if (!ReserveCollisionRead(world, frame, out status))
                    return false;
                // TryCapture receives the query's layer mask and trigger mode. Any refusal is
                // reported as HitChanged.
                if (!CollisionOverlapObservation.TryCapture(
                        buffer[index],
                        layerMask,
                        triggers,
                        out var observation))
                    return CollisionChanged(out status);

                observations[index] = observation;
                colliders[index] = observation.Snapshot;
            }
            // Second pass over the same observations, run only after all of them have been
            // captured.
            for (var index = 0; index < count; index++)
            {
                if (!observations[index].IsCurrent())
                    return CollisionChanged(out status);
            }
            return true;
        }

        /// <summary>
        /// Checks that the hit's Bolt entity is the bound player. It reads neither the impact route
        /// nor a damage node.
        /// </summary>
        public static bool TryMatchHitPlayer(
            CollisionHit hit,
            PlayerHandle binding,
            out EntitySnapshot player,
            out CollisionReadStatus status)
        {
            return TryMatchHitPlayerCore(
                hit,
                binding,
                requireReceiver: false,
                requireNode: false,
                out player,
                out _,
                out _,
                out status);
        }

        /// <summary>
        /// Also requires a readable impact route, read once before and once after revalidation, and
        /// the two reads must match. requireNode stays false, so no damage-node observation is
        /// made.
        /// </summary>
        public static bool TryMatchHitPlayerReceiver(
            CollisionHit hit,
            PlayerHandle binding,
            out EntitySnapshot player,
            out CollisionReadStatus status)
        {
            return TryMatchHitPlayerCore(
                hit,
                binding,
                requireReceiver: true,
                requireNode: false,
                out player,
                out _,
                out _,
                out status);
        }

        /// <summary>
        /// Confirms that a hit from the current world and frame still refers to the same live
        /// collider and Bolt entity as the bound player. It can also read the impact route and a
        /// damage node, then checks the whole chain again and reads the binding again before
        /// filling its outputs. The outputs are set only on success.
        /// </summary>
        private static bool TryMatchHitPlayerCore(
            CollisionHit hit,
            PlayerHandle binding,
            bool requireReceiver,
            bool requireNode,
            out EntitySnapshot player,
            out DamageNodeObservation? nodeObservation,
            out PlayerImpactRoute capturedRoute,
            out CollisionReadStatus status)
        {
            player = null;
            nodeObservation = null;
            capturedRoute = default;
            status = CollisionReadStatus.Unavailable;
            var reservedSlot = false;
            try
            {
                if (!TryCollisionContext(out var context, out var frame, out status))
                    return false;
                // A hit from another world object or an earlier frame fails at once with StaleHit,
                // so hits cannot be carried over from one frame to the next.
                if (hit == null || !ReferenceEquals(context, hit.World) ||
                    frame != hit.Frame)
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }
                // The budget is used only after the cheap staleness checks have passed.
                if (!ReserveCollisionRead(context, frame, out status))
                    return false;
                _collisionReading = reservedSlot = true;

                // SameCollision compares the live collider, the surface and the Bolt attachment
                // with what was captured.
                if (!SameCollision(hit))
                    return CollisionChanged(out status);
                // A surface captured without a networked Bolt entity cannot belong to a player.
                if (hit.Candidate == null)
                {
                    status = CollisionReadStatus.EntityUnavailable;
                    return false;
                }

                // Binding failures are mapped by CollisionBindingFailed, which keeps
                // BindingChanged separate from a malformed query.
                if (!TryReadPlayerBinding(binding, out var exactPlayer, out var bindingStatus))
                    return CollisionBindingFailed(bindingStatus, out status);
                // Both checks must pass: MatchesPlayerAttachment, and native pointer identity
                // between the hit's attachment and the binding's attachment.
                // CaptureCollisionAttachment leaves a candidate only when it also found an
                // attachment.
                if (!MatchesPlayerAttachment(binding, hit.Candidate) ||
                    hit.Attachment!.Pointer != binding.Attachment.Pointer)
                {
                    status = CollisionReadStatus.PlayerMismatch;
                    return false;
                }

                // When no receiver is required, the route stays at its default value and is
                // returned that way.
                var route = default(PlayerImpactRoute);
                if (requireReceiver &&
                    !TryReadPlayerImpactRoute(hit, binding, out route, out status))
                {
                    return false;
                }
                DamageNodeObservation? exactNodeObservation = null;
                // The node observation is keyed by the direct node of the route read above.
                if (requireNode &&
                    !DamageNodeObservation.TryCapture(
                        hit,
                        binding,
                        route.DirectNode,
                        out exactNodeObservation,
                        out status))
                {
                    return false;
                }

                // Revalidate the complete chain before returning.
                if (!CollisionContextCurrent(context, frame) || !SameCollision(hit))
                    return CollisionChanged(out status);

                // The route is read again after revalidation. It must match the first read, and
                // any node observation must still hold for the new direct node, otherwise the
                // result is ReceiverChanged. The collision is then checked once more, after the
                // route read.
                if (requireReceiver)
                {
                    if (!TryReadPlayerImpactRoute(
                            hit,
                            binding,
                            out var currentRoute,
                            out status))
                    {
                        return false;
                    }
                    if (!route.Matches(currentRoute) ||
                        requireNode &&
                        !exactNodeObservation!.IsCurrent(currentRoute.DirectNode))
                    {
                        status = CollisionReadStatus.ReceiverChanged;
                        return false;
                    }
                    if (!SameCollision(hit))
                        return CollisionChanged(out status);
                }

                // The binding is read again so that the returned player snapshot reflects the
                // state after every check, not the state from the first read.
                if (!TryReadPlayerBinding(binding, out var currentPlayer, out bindingStatus))
                    return CollisionBindingFailed(bindingStatus, out status);
                // A last frame and world check just before the outputs are assigned.
                if (!CollisionContextCurrent(context, frame))
                {
                    status = CollisionReadStatus.StaleHit;
                    return false;
                }

                player = currentPlayer;
                nodeObservation = exactNodeObservation;
                capturedRoute = route;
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
                if (reservedSlot)
                    _collisionReading = false;
            }
        }

        /// <summary>
        /// Checks a native RaycastHit and freezes it into a CollisionHit. The snapshot records
        /// instance ids, the layer, the trigger flag, the surface transform and any Bolt
        /// attachment, which SameCollision later compares. Any failed check gives HitChanged.
        /// </summary>
        private static bool TryCreateCollisionHit(
            WorldRecordContext world,
            int frame,
            Vector3 origin,
            Vector3 end,
            int layerMask,
            CollisionTriggers triggers,
            RaycastHit nativeHit,
            float distance,
            out CollisionHit? hit,
            out CollisionReadStatus status)
        {
            hit = null;
            var collider = nativeHit.collider;
            if (!LiveCollider(collider))
                return CollisionChanged(out status);

            // The surface transform from the hit must pass LiveBallisticObject before it is
            // recorded.
            var surfaceTransform = nativeHit.transform;
            if (!LiveBallisticObject(surfaceTransform))
                return CollisionChanged(out status);

            var point = nativeHit.point;
            var normal = nativeHit.normal;
            var hitDistance = nativeHit.distance;
            // The hit distance must be finite and between 0 and the ray length. For example, a ray
            // length of 10 with a reported distance of 10.5 is rejected.
            if (!Finite(point) || !Finite(normal) ||
                !float.IsFinite(hitDistance) ||
                hitDistance < 0f ||
                hitDistance > distance)
            {
                return CollisionChanged(out status);
            }

            // Returns a candidate, an attachment and a network id that are either all set or all
            // null.
            CaptureCollisionAttachment(
                collider,
                out var candidate,
                out var attachment,
                out var networkId);
            // The position vectors are converted back to System.Numerics, and the identifying
            // values are read from the live collider at capture time.
            var captured = new CollisionHit(
                world,
                frame,
                origin,
                end,
                layerMask,
                triggers,
                new Vector3(point.x, point.y, point.z),
                new Vector3(normal.x, normal.y, normal.z),
                hitDistance,
                collider,
                collider.GetInstanceID(),
                collider.gameObject.layer,
                collider.isTrigger,
                surfaceTransform,
                surfaceTransform.GetInstanceID(),
                candidate,
                attachment,
                networkId);
            // The new snapshot is checked against live state right away, so a hit that already
            // disagrees with the scene is never returned.
            if (!CollisionContextCurrent(world, frame) || !SameCollision(captured))
                return CollisionChanged(out status);

            hit = captured;
            status = CollisionReadStatus.Success;
            return true;
        }

        /// <summary>
        /// Converts the shared context check into a collision status, refuses with Busy while
        /// another collision query is running, and stamps the current world record and Unity frame
        /// count. The busy check comes before the budget, so a refused nested call uses no reads.
        /// </summary>
        private static bool TryCollisionContext(
            out WorldRecordContext world,
            out int frame,
            out CollisionReadStatus status)
        {
            world = null;
            frame = 0;
            var context = CheckContext();
            status = context switch
            {
                WorldReadStatus.NotServer => CollisionReadStatus.NotServer,
                WorldReadStatus.WrongThread => CollisionReadStatus.WrongThread,
                _ => CollisionReadStatus.Unavailable,
            };
            if (context != WorldReadStatus.Success)
                return false;
            // This is the collision counterpart to the weapon busy check, except that here it
            // comes before the world lookup.
            if (_collisionReading)
            {
                status = CollisionReadStatus.Busy;
                return false;
            }
            if (!WorldRecords.TryGetCurrent(out world, out _))
            {
                status = CollisionReadStatus.WorldUnavailable;
                return false;
            }
            frame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Per-world, per-frame budget of 256 reads. A change of frame or world resets the counter
        /// and clears _collisionSynced, so the first query of the new frame syncs transforms again.
        /// For example, in frame 7 the 257th reservation gets LimitReached.
        /// </summary>
        private static bool ReserveCollisionRead(
            WorldRecordContext world,
            int frame,
            out CollisionReadStatus status)
        {
            if (!ReferenceEquals(world, _collisionWorld) ||
                frame != _collisionFrame)
            {
                _collisionWorld = world;
                _collisionFrame = frame;
                _collisionReads = 0;
                _collisionSynced = false;
            }
            status = CollisionReadStatus.LimitReached;
            if (_collisionReads >= CollisionReadsPerFrame)
                return false;
            _collisionReads++;
            return true;
        }

        /// <summary>
        /// All three conditions must hold: the thread and server context is valid, the world record
        /// is still current, and the Unity frame has not advanced.
        /// </summary>
        private static bool CollisionContextCurrent(
            WorldRecordContext world,
            int frame)
        {
            return CheckContext() == WorldReadStatus.Success &&
                   WorldRecords.IsCurrent(world) &&
                   Time.frameCount == frame;
        }

        /// <summary>
        /// Requires finite end points and a finite, positive radius. Equal points are allowed as a
        /// sphere. Otherwise the segment must pass TrySegment, which rejects lengths that overflow
        /// a float or round to zero.
        /// </summary>
        private static bool ValidCollisionCapsule(
            Vector3 point0,
            Vector3 point1,
            float radius)
        {
            return Finite(point0) &&
                   Finite(point1) &&
                   float.IsFinite(radius) &&
                   radius > 0f &&
                   (point0.Equals(point1) ||
                    TrySegment(point0, point1, out _, out _));
        }

        /// <summary>
        /// Rejects non-finite values, any half extent at or below zero, and a zero quaternion, then
        /// returns the quaternion scaled to unit length. For example, (0,0,0,2) has length squared
        /// 4 and inverse length 0.5, which gives (0,0,0,1).
        /// </summary>
        private static bool TryCollisionBox(
            Vector3 center,
            Vector3 halfExtents,
            Quaternion orientation,
            out Quaternion normalizedOrientation)
        {
            normalizedOrientation = default;
            if (!Finite(center) ||
                !Finite(halfExtents) ||
                halfExtents.X <= 0f ||
                halfExtents.Y <= 0f ||
                halfExtents.Z <= 0f ||
                !float.IsFinite(orientation.X) ||
                !float.IsFinite(orientation.Y) ||
                !float.IsFinite(orientation.Z) ||
                !float.IsFinite(orientation.W))
            {
                return false;
            }

            // The sum is taken in double so that large finite components do not overflow. A
            // component of 1e20 squared would overflow a float but fits in a double.
            var lengthSquared =
                (double)orientation.X * orientation.X +
                (double)orientation.Y * orientation.Y +
                (double)orientation.Z * orientation.Z +
                (double)orientation.W * orientation.W;
            if (lengthSquared == 0d)
                return false;
            var inverseLength = 1d / Math.Sqrt(lengthSquared);
            normalizedOrientation = new Quaternion(
                (float)(orientation.X * inverseLength),
                (float)(orientation.Y * inverseLength),
                (float)(orientation.Z * inverseLength),
                (float)(orientation.W * inverseLength));
            return true;
        }

        /// <summary>
        /// Computes the length and unit direction from origin to end in double. For origin (1,2,3)
        /// and end (4,6,3), dx is 3 and dy is 4, giving length 5 and direction (0.6,0.8,0).
        /// </summary>
        private static bool TrySegment(
            Vector3 origin,
            Vector3 end,
            out UnityEngine.Vector3 direction,
            out float distance)
        {
            direction = default;
            distance = 0f;
            if (!Finite(origin) || !Finite(end))
                return false;

            var dx = (double)end.X - origin.X;
            var dy = (double)end.Y - origin.Y;
            var dz = (double)end.Z - origin.Z;
            var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Finite end points can still lie too far apart for a float. For example, going from
            // -3e38 to 3e38 gives a length of 6e38, which is above float.MaxValue.
            if (!double.IsFinite(length) ||
                length <= 0d ||
                length > float.MaxValue)
            {
                return false;
            }
            distance = (float)length;
            // A tiny positive double can round to zero as a float. A length of 1e-50 becomes 0f
            // here and is rejected.
            if (distance <= 0f)
                return false;
            direction = new UnityEngine.Vector3(
                (float)(dx / length),
                (float)(dy / length),
                (float)(dz / length));
            return true;
        }

        /// <summary>
        /// A collider counts as live only if its interop wrapper is present and not collected, the
        /// Unity object is alive, the collider is enabled, and its game object is active in the
        /// hierarchy.
        /// </summary>
        private static bool LiveCollider(Collider? collider)
        {
            if (collider == null || collider.WasCollected || !collider ||
                !collider.enabled)
            {
                return false;
            }

            var gameObject = collider.gameObject;
            return gameObject != null && !gameObject.WasCollected &&
                   gameObject &&
                   gameObject.activeInHierarchy;
        }

        private static void CaptureCollisionAttachment(
            Collider collider,
            out BoltEntity? candidate,
            out Bolt.Entity? attachment,
            out ulong? networkId)
        {
            // CollisionAncestor gives the nearest live BoltEntity within 32 levels, or null.
            candidate = CollisionAncestor(collider);
            attachment = null;
            networkId = null;

            if (candidate != null && !candidate.WasCollected && candidate &&
                candidate.isAttached)
            {
                attachment = candidate._entity;
                if (attachment != null && !attachment.WasCollected)
                    networkId = candidate.networkId.PackedValue;
            }
            // Without a network id, the candidate and attachment are dropped too, so a hit records
            // either a complete networked attachment or none at all.
            if (networkId is null)
            {
                candidate = null;
                attachment = null;
            }
        }

        private static BoltEntity? CollisionAncestor(Collider collider)
        {
            // Walk up the hierarchy to the nearest live Bolt entity.
            var transform = collider.transform;
            // The climb starts at the collider's own transform and follows parent links for at
            // most 32 levels. It stops early at the root or at a dead transform and returns null
            // if no entity is found.
            for (var depth = 0;
                 depth < CollisionAncestorDepth &&
                 transform != null &&
                 !transform.WasCollected &&
                 transform;
                 transform = transform.parent, depth++)
            {
                // GetComponent looks only at this transform's own object, not at its children.
                var candidate = transform.GetComponent<BoltEntity>();
                if (candidate != null && !candidate.WasCollected && candidate)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Compares the live state with a captured hit. The collider must still be live with the
        /// same instance id, layer and trigger flag. The surface object must be the same, and so
        /// must the Bolt ancestry, including the pointers and the network id.
        /// </summary>
        private static bool SameCollision(CollisionHit hit)
        {
            var collider = hit.Collider;
            if (!LiveCollider(collider) ||
                collider.GetInstanceID() != hit.ColliderInstanceId ||
                collider.gameObject.layer != hit.ColliderLayer ||
                collider.isTrigger != hit.IsTrigger)
            {
                return false;
            }

            // This matches how Unity fills RaycastHit.transform: the attached rigidbody's
            // transform when there is one, otherwise the collider's own transform.
            var rigidbody = collider.attachedRigidbody;
            var observedObject = LiveBallisticObject(rigidbody)
                ? rigidbody.transform
                : collider.transform;
            if (!SameBallisticObject(observedObject, hit.SurfaceTransform) ||
                observedObject.GetInstanceID() !=
                    hit.SurfaceTransformInstanceId)
            {
                return false;
            }

            var currentCandidate = CollisionAncestor(collider);
            if (hit.Candidate == null)
            {
                // A surface captured without a Bolt entity must still have
                // no attached entity.
                return currentCandidate == null ||
                       currentCandidate.WasCollected ||
                       !currentCandidate ||
                       !currentCandidate.isAttached;
            }

            // For a captured entity, the current ancestor must be attached and be the same native
            // object, the captured attachment must still be alive, and the current attachment and
            // packed network id must equal those recorded.
            var candidate = hit.Candidate;
            var attachment = hit.Attachment;
            if (currentCandidate == null ||
                currentCandidate.WasCollected ||
                !currentCandidate ||
                !currentCandidate.isAttached ||
                candidate.WasCollected ||
                !candidate ||
                currentCandidate.Pointer != candidate.Pointer ||
                attachment == null ||
                attachment.WasCollected)
                return false;
            var currentAttachment = currentCandidate._entity;
            return currentAttachment != null &&
                   !currentAttachment.WasCollected &&
                   currentAttachment.Pointer == attachment.Pointer &&
                   currentCandidate.networkId.PackedValue ==
                       hit.CandidateNetworkId;
        }

        /// <summary>
        /// NaN or infinity in any component of a System.Numerics vector fails the check.
        /// </summary>
        private static bool Finite(Vector3 value)
        {
            return float.IsFinite(value.X) &&
                   float.IsFinite(value.Y) &&
                   float.IsFinite(value.Z);
        }

        /// <summary>
        /// The same check for Unity vectors, applied to native hit points and normals.
        /// </summary>
        private static bool Finite(UnityEngine.Vector3 value)
        {
            return float.IsFinite(value.x) &&
                   float.IsFinite(value.y) &&
                   float.IsFinite(value.z);
        }

        /// <summary>
        /// Helper that sets HitChanged and returns false, so callers can fail with one return
        /// statement.
        /// </summary>
        private static bool CollisionChanged(out CollisionReadStatus status)
        {
            status = CollisionReadStatus.HitChanged;
            return false;
        }

        /// <summary>
        /// Helper that sets Unavailable and returns false, used when the default physics scene is
        /// invalid.
        /// </summary>
        private static bool CollisionUnavailable(out CollisionReadStatus status)
        {
            status = CollisionReadStatus.Unavailable;
            return false;
        }

        private static bool CollisionBindingFailed(
            WorldReadStatus bindingStatus,
            out CollisionReadStatus status)
        {
            // Preserve caller recovery: a retained exact handle that no longer
            // matches is distinct from a malformed caller-owned query.
            status = bindingStatus == WorldReadStatus.BindingChanged
                ? CollisionReadStatus.BindingChanged
                : CollisionReadStatus.InvalidQuery;
            return false;
        }

        /// <summary>
        /// Forwards to the core with no volume requirement and no tag filter, using the caller's
        /// search radius.
        /// </summary>
        public static bool TryReadWaterColumn(
            Vector3 position,
            float searchRadius,
            int waterLayerMask,
            int blockerLayerMask,
            out WaterColumn? snapshot,
            out CollisionReadStatus status)
        {
            return TryReadWaterColumnCore(
                position,
                searchRadius,
                waterLayerMask,
                blockerLayerMask,
                requireVolume: false,
                requiredTag: null,
                out snapshot,
                out status);
        }

        /// <summary>
        /// Forwards to the core with requireVolume set and the caller's optional tag passed through
        /// unchanged.
        /// </summary>
        public static bool TryReadWaterVolume(
            Vector3 position,
            int waterLayerMask,
            int blockerLayerMask,
            string? requiredTag,
            out WaterColumn? snapshot,
            out CollisionReadStatus status)
        {
            // The probe radius is unused for containing-bounds evidence; pass
            // a small positive value so the request passes validation.
            return TryReadWaterColumnCore(
                position,
                WaterVolumeProbeRadius,
                waterLayerMask,
                blockerLayerMask,
                requireVolume: true,
                requiredTag: requiredTag,
                out snapshot,
                out status);
        }
    }
}
