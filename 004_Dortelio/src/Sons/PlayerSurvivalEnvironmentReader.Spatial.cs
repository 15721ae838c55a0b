/*
 * Decides whether the actor stands under a closed construction ceiling and whether that space
 * counts as warm. A short downward sphere cast on the prop layers finds a supporting structure,
 * whose superstructure room database is queried at the actor position. If that finds no room, a
 * tiny overlap sphere tries each collider for a room and then for a
 * `FakeInsideConstructionVolume`. The query buffers are reused across calls, and used overlap
 * slots are cleared afterwards. `RequireInteriorManager` pins the first live room manager and
 * throws if it is later replaced. The pose, frame and layer masks are rechecked after the queries.
 */
using System;
using Construction;
using Construction.Utils;
using Endnight.Utilities;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
namespace Dortelio.Sons
{
    internal sealed partial class PlayerSurvivalEnvironmentReader
    {
        /// <summary>
        /// A result count equal to this capacity may have been truncated, so it throws instead of
        /// using partial hits.
        /// </summary>
        private const int InteriorHitCapacity = 256;
        /// <summary>
        /// Allocated lazily on first use and reused, so repeated samples do not allocate.
        /// </summary>
        private Il2CppStructArray<RaycastHit> _interiorGroundHits;
        private Il2CppReferenceArray<Collider> _interiorOverlaps;
        /// <summary>
        /// Pinned by the first `RequireInteriorManager` call; `LookupInteriorRoom` checks
        /// superstructure registration against it.
        /// </summary>
        private SuperStructureManager _interiorManager;
        private int _interiorManagerId;

        internal bool TryReadInterior(out PlayerSurvivalInterior interior, out string detail)
        {
            interior = default;
            detail = "Interior sampling requires a live, non-reentrant game-thread render phase.";
            if (IsDisposed || _reading
                || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep) return false;

            // Guards reentry; the innermost `finally` clears it even if clearing the buffer
            // throws.
            _reading = true;
            int overlaps = 0;
            try
            {
                RequireCurrent();
                // The result is discarded. The call only requires a settled swimming state and
                // throws otherwise.
                _ = ReadSwimming();
                RequireInteriorManager();
                // The `Physics` non-alloc queries below run in the default physics scene, so an
                // actor in any other scene is refused.
                if (PhysicsSceneExtensions.GetPhysicsScene(_entity.gameObject.scene) != Physics.defaultPhysicsScene)
                    throw new InvalidOperationException(
                        "Construction queries require the actor's native default physics scene.");

                int frame = Time.frameCount;
                Vector3 position = _root.position;
                Quaternion rotation = _root.rotation;
                if (!Finite(position)) throw new InvalidOperationException("The interior sample position is nonfinite.");

                int propMask = Layers.PropMask;
                int filterMask = Layers.BasicColliderMask;
                if (propMask == 0 || filterMask == 0)
                    throw new InvalidOperationException("The native construction query layers are unavailable.");

                _interiorGroundHits ??= new Il2CppStructArray<RaycastHit>(InteriorHitCapacity);
                _interiorOverlaps ??= new Il2CppReferenceArray<Collider>(InteriorHitCapacity);
                bool hasCeiling = false, warmth = false, sealed_ = false;
                var support = new Ray(position, Vector3.down);
                // Casts a 0.05-radius sphere up to 8 units straight down from the actor, ignoring
                // triggers.
                int rough = Physics.SphereCastNonAlloc(
                    support, 0.05f, _interiorGroundHits, 8f, propMask,
                    QueryTriggerInteraction.Ignore);
                if (rough < 0 || rough >= _interiorGroundHits.Length)
                    throw new InvalidOperationException("The construction ground query is incomplete (hit buffer full).");

                // Native support selection with a fixed filter set; `first` indexes into the hit
                // buffer.
                if (rough > 0 && CastUtils.TryFindSupportFromHits(rough, _interiorGroundHits, out int first,
                    (CastUtils.Filters)164, support, null))
                {
                    if (first < 0 || first >= rough || !Alive(_interiorGroundHits[first].collider))
                        throw new InvalidOperationException("The native construction support result is invalid.");
                    // `sealed_` is true only when the support's superstructure reports the
                    // position inside a room.
                    sealed_ = LookupInteriorRoom(
                        _interiorGroundHits[first].collider.gameObject, position, out hasCeiling, out warmth);
                }

                // The fallback runs only when the support lookup found no room; otherwise
                // `overlaps` stays 0.
                if (!sealed_)
                {
                    // Unlike the ground cast, this 0.01-radius overlap includes triggers.
                    overlaps = Physics.OverlapSphereNonAlloc(
                        position, 0.01f, _interiorOverlaps, filterMask,
                        QueryTriggerInteraction.Collide);
                    if (overlaps < 0 || overlaps >= _interiorOverlaps.Length)
                        throw new InvalidOperationException(
                            "The construction volume query is incomplete (hit buffer full).");

                    for (int index = 0; index < overlaps; index++)
                    {
                        var collider = _interiorOverlaps[index];
                        if (!Alive(collider))
                            throw new InvalidOperationException(
                                "A construction overlap collider retired during sampling.");
                        // The first collider inside a room wins. `LookupInteriorRoom` resets its
                        // outputs to false on a miss, so the volume check starts from false.
                        if (LookupInteriorRoom(collider.gameObject, position, out hasCeiling, out warmth))
                            break;

                        var volume = collider.GetComponent<FakeInsideConstructionVolume>();
                        if (Alive(volume))
                        {
                            // A fake interior volume always counts as a ceiling; its warmth comes
                            // from the volume's own flag.
                            hasCeiling = true;
                            warmth = volume._IsWarm_k__BackingField;
                            break;
                        }
                    }
                }

                // Rechecks the bindings, swimming state and manager after the queries. The frame,
                // pose and both layer masks must also be unchanged.
                RequireCurrent();
                _ = ReadSwimming();
                RequireInteriorManager();
                if (Time.frameCount != frame || !_root.position.Equals(position)
                    || !_root.rotation.Equals(rotation)
                    || Layers.PropMask != propMask || Layers.BasicColliderMask != filterMask)
                    throw new InvalidOperationException(
                        "The actor pose or construction query configuration changed during sampling.");

                interior = new PlayerSurvivalInterior(frame, _scene, position, hasCeiling, warmth);
                detail = "Actor construction ceiling and interior warmth sampled from native rooms and volumes.";
                return true;
            }
            catch (Exception exception)
            {
                detail = $"Interior observation refused: {exception.Message}";
                return false;
            }
            finally
            {
                try
                {
                    // Drops the collider references written by this call, and only the filled
                    // prefix, so the reused buffer holds nothing between samples.
                    if (_interiorOverlaps != null && !_interiorOverlaps.WasCollected)
                        for (int index = 0; index < Math.Min(overlaps, _interiorOverlaps.Length); index++)
                            _interiorOverlaps[index] = null;
                }
                finally { _reading = false; }
            }
        }

        /// <summary>
        /// Throws unless a live, enabled manager exists, room calculation is not skipped, and its
        /// superstructure list is alive.
        /// </summary>
        private void RequireInteriorManager()
        {
            var manager = SuperStructureManager._instance;
            if (!Alive(manager) || !manager.isActiveAndEnabled
                || SuperStructureManager._skipRoomCalculations
                || manager._allSuperStructures == null
                || manager._allSuperStructures.WasCollected)
                throw new InvalidOperationException(
                    "The native construction room producer is unavailable or disabled.");

            // Pins the manager on the first call. Later calls require the same native object and
            // instance id.
            if (_interiorManager is null)
            {
                _interiorManager = manager;
                _interiorManagerId = manager.GetInstanceID();
            }
            else if (!Same(_interiorManager, manager) || manager.GetInstanceID() != _interiorManagerId)
                throw new InvalidOperationException(
                    "The construction room producer changed; retire and reprepare this actor reader.");
        }

        /// <summary>
        /// Returns false for a candidate with no parent `Structure`, no superstructure, or a
        /// position outside every room. It throws for retired or unregistered native objects.
        /// `_interiorManager` must already be pinned.
        /// </summary>
        private bool LookupInteriorRoom(
            GameObject candidate, Vector3 position,
            out bool hasCeiling, out bool warmth)
        {
            hasCeiling = warmth = false;
            if (!Alive(candidate))
                throw new InvalidOperationException("The construction candidate retired during sampling.");

            if (!TryGetComponentExtensions.TryGetComponentInParent<Structure>(candidate, out var structure))
                return false;
            if (!Alive(structure))
                throw new InvalidOperationException("The construction structure retired during sampling.");

            var owner = structure.SuperStructure;
            if (owner == null)
                return false;
            // The owner must be registered with the pinned manager and have a live room database.
            if (owner.WasCollected || !_interiorManager._allSuperStructures.Contains(owner)
                || owner._rooms == null || owner._rooms.WasCollected)
                throw new InvalidOperationException(
                    "The construction superstructure has no live registered room database.");
            if (!owner.IsWithinAnyRoom(position, out var room))
                return false;
            // The room must belong to the same native superstructure that was queried.
            if (room == null || room.WasCollected
                || room.SuperStructure?.Pointer != owner.Pointer)
                throw new InvalidOperationException(
                    "The native room result has a different construction lifetime.");

            hasCeiling = room.ClosedCeiling;
            // Warmth needs both a closed ceiling and a sealed room. Example: ceiling true and
            // sealed false gives `hasCeiling` true and `warmth` false.
            warmth = hasCeiling && room.IsSealed;
            return true;
        }
    }
}
