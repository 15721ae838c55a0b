/*
 * Holds the identity of one server actor and reads its spatial environment. The constructor
 * captures the entity, transform, stats, scene handle and their instance ids, and a field
 * initializer stores the constructing thread. The spatial `TryPrepare` checks that the approved
 * water mapping matches the carrier's restored settings, builds the reader, requires one
 * successful trial read, and ties disposal to `bridge.Retired`. `TryReadSpatial` samples climate
 * temperatures, swimming and point water at one pose. It then throws if the climate frame,
 * swimming state, frame or pose changed. `RequireCurrent` throws whenever any captured identity no
 * longer matches.
 */
using System;
using Sons.Atmosphere;
using UnityEngine;
namespace Dortelio.Sons
{
    internal sealed partial class PlayerSurvivalEnvironmentReader : IDisposable
    {
        private readonly PlayerBridge _bridge;
        private readonly PlayerCarrier _carrier;
        private readonly PlayerAuthorityDynamics _dynamics;
        private readonly PlayerSurvivalSnapshot _snapshot;
        private readonly PlayerWaterConfiguration _water;
        private readonly PlayerMovementModeSettings _waterSettings;
        private readonly PlayerSurvivalEnvironmentClimate _climate;
        private readonly BoltEntity _entity;
        private readonly Transform _root;
        private readonly PlayerStats _stats;
        /// <summary>
        /// Captured at construction so `RequireCurrent` can detect an object replaced behind the
        /// same reference.
        /// </summary>
        private readonly int _entityId, _rootId, _statsId, _scene;
        /// <summary>
        /// Reentry guard shared by every partial; each sampling method sets it and clears it in
        /// `finally`.
        /// </summary>
        private bool _reading;

        internal bool IsDisposed { get; private set; }

        /// <summary>
        /// Initialized by whichever thread constructs the reader. Reads, binding and `Dispose` all
        /// require that thread.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;

        private PlayerSurvivalEnvironmentReader(
            PlayerBridge bridge,
            PlayerCarrier carrier,
            PlayerAuthorityDynamics dynamics,
            PlayerMovementModeSettings waterSettings,
            PlayerSurvivalEnvironmentClimate climate,
            PlayerStats stats)
        {
            _bridge = bridge;
            _carrier = carrier;
            _dynamics = dynamics;
            _climate = climate;
            _stats = stats;
            _waterSettings = waterSettings;
            // Held by reference; `RequireCurrent` fails if the carrier later exposes a different
            // restored snapshot.
            _snapshot = carrier.RestoredSurvival;
            _water = _snapshot.Water;
            _entity = carrier.Entity;
            _root = _entity.transform;
            _entityId = _entity.GetInstanceID();
            _rootId = _root.GetInstanceID();
            _statsId = stats.GetInstanceID();
            _scene = _entity.gameObject.scene.handle;
        }

        /// <summary>
        /// Spatial-only preparation. The reader it returns can sample space and water but has no
        /// bound producers, so `TryRead` refuses it.
        /// </summary>
        internal static bool TryPrepare(
            PlayerBridge bridge,
            PlayerCarrier carrier,
            PlayerAuthorityDynamics dynamics,
            PlayerMovementModeSettings approvedWaterSettings,
            PlayerSurvivalEnvironmentClimate climate,
            out PlayerSurvivalEnvironmentReader reader,
            out string detail)
        {
            reader = null;
            detail = "Exact server bridge, restored carrier, prepared dynamics, approved water mapping and climate are required.";
            if (bridge == null || carrier == null || dynamics == null || climate == null
                || carrier.IsDisposed || !carrier.IsSurvivalRestored
                || carrier.RestoredSurvival?.Water == null)
                return false;

            var water = carrier.RestoredSurvival.Water;
            // The carrier must be able to create its water settings (the result is discarded) and
            // must match the approved mapping exactly.
            if (!water.TryCreateSettings(out _, out detail))
                return false;
            if (!water.Matches(approvedWaterSettings))
            {
                detail = "The approved water mapping differs from this exact carrier's restored native settings.";
                return false;
            }

            PlayerSurvivalEnvironmentReader candidate = null;
            try
            {
                if (!carrier.TryReadRestoredServerStats(out var stats))
                {
                    detail = "The restored server actor's exact stat receiver is unavailable.";
                    return false;
                }

                candidate = new PlayerSurvivalEnvironmentReader(
                    bridge, carrier, dynamics, approvedWaterSettings, climate, stats);
                // A trial read must succeed before the reader is handed out; otherwise it is
                // disposed and the read's detail returned.
                if (!candidate.TryReadSpatial(out _, out detail))
                {
                    candidate.Dispose();
                    return false;
                }

                // Retiring the bridge disposes the reader.
                bridge.Retired += candidate.Dispose;
                reader = candidate;
                detail = "Concrete actor spatial sampler prepared; missing actor histories prevent a complete SurvivalEnvironment.";
                return true;
            }
            catch (Exception exception)
            {
                candidate?.Dispose();
                detail = $"Spatial sampler preparation refused: {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Reads only the current, concrete actor inputs.
        /// </summary>
        internal bool TryReadSpatial(out PlayerSurvivalEnvironmentSpatial spatial, out string detail)
        {
            spatial = default;
            detail = "Spatial sampling requires a live, non-reentrant game-thread render phase.";
            // Also refuses during `TryRead` composition, which holds `_composing` while `_reading`
            // is briefly false.
            if (IsDisposed || _reading || _composing
                || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep)
                return false;

            _reading = true;
            try
            {
                RequireCurrent();
                int frame = Time.frameCount;
                var position = _root.position;
                var rotation = _root.rotation;
                if (!Finite(position) || !Finite(rotation))
                    throw new InvalidOperationException("Actor spatial pose is nonfinite.");

                var climateFrame = _climate.Capture();
                // The same climate frame is used with the warmth input false for ground and true
                // for surface, giving two candidate temperatures.
                float groundTemperature = _climate.TemperatureAt(position.y, false, climateFrame);
                float surfaceTemperature = _climate.TemperatureAt(position.y, true, climateFrame);
                if (!float.IsFinite(groundTemperature) || !float.IsFinite(surfaceTemperature))
                    throw new InvalidOperationException("Actor ambient temperature is nonfinite.");

                bool swimming = ReadSwimming();
                if (!TryReadWater(position, out var water, out detail))
                    return false;
                RequireCurrent();
                // The water observation must still be current after the second binding check and
                // must come from the sampled frame.
                if (!WaterCurrent(water, frame, out detail))
                    return false;
                // Any change in climate frame, swimming, frame or pose during the read throws
                // instead of producing a mixed sample.
                if (_climate.Capture() != climateFrame
                    || ReadSwimming() != swimming
                    || Time.frameCount != frame
                    || !_root.position.Equals(position)
                    || !_root.rotation.Equals(rotation))
                {
                    throw new InvalidOperationException("Actor pose, native climate or swimming changed during the read.");
                }

                spatial = new PlayerSurvivalEnvironmentSpatial(
                    frame,
                    _scene,
                    position,
                    rotation,
                    groundTemperature,
                    surfaceTemperature,
                    climateFrame.Wetness,
                    (CloudState)climateFrame.CloudState == CloudState.Raining,
                    _climate.WouldSnowAt(position.y, inCaves: false, climateFrame),
                    _climate.WouldSnowAt(position.y, inCaves: true, climateFrame),
                    swimming,
                    water.Coverage,
                    water.Ocean,
                    water.Volume,
                    water.Relation);
                detail = "Actor climate candidates, motor swimming and loaded point-water geometry read; not a complete survival environment.";
                return true;
            }
            catch (Exception exception)
            {
                detail = $"Spatial environment read refused: {exception.Message}";
                return false;
            }
            finally { _reading = false; }
        }

        /// <summary>
        /// Throws rather than returning false; every caller runs it inside a `try` that turns the
        /// throw into a false return. It checks the thread, server bridge, current target, scene,
        /// active state, restored snapshot, stats and dynamics ownership.
        /// </summary>
        private void RequireCurrent()
        {
            if (IsDisposed
                || Environment.CurrentManagedThreadId != _thread
                || Time.inFixedTimeStep
                || _bridge.IsDisposed
                || !_bridge.IsServer
                || !_bridge.TryReadCurrentTarget(out var entity)
                || !Same(entity, _entity)
                || _entity.GetInstanceID() != _entityId
                || !Same(_entity.transform, _root)
                || _root.GetInstanceID() != _rootId
                || _entity.gameObject.scene.handle != _scene
                || !_entity.gameObject.activeInHierarchy
                || _carrier.IsDisposed
                || !_carrier.IsSurvivalRestored
                || !Same(_carrier.Entity, _entity)
                || !ReferenceEquals(_carrier.RestoredSurvival, _snapshot)
                || !_carrier.TryReadRestoredServerStats(out var stats)
                || !Same(stats, _stats)
                || _stats.GetInstanceID() != _statsId
                || !Same(_stats.transform, _root)
                || !_dynamics.OwnsCarrier(_carrier, _bridge))
                throw new InvalidOperationException("The spatial reader's exact server actor/dynamics binding changed.");

            // Climate validation runs last, after every actor identity has matched.
            _climate.RequireCurrent();
        }

        private bool ReadSwimming()
        {
            // Throws when the motor has no settled authoritative swimming state, so callers never
            // see a guessed value.
            if (!_dynamics.TryReadSurvivalEnvironmentSwimming(_bridge, _carrier, out bool swimming))
                throw new InvalidOperationException("The exact prepared/active motor has no settled authoritative swimming state.");
            return swimming;
        }

        /// <summary>
        /// False for null, a collected wrapper, or a destroyed Unity object (via the implicit bool
        /// conversion).
        /// </summary>
        private static bool Alive(UnityEngine.Object value)
            => value is not null && !value.WasCollected && value;

        /// <summary>
        /// Compares native pointers, so two different managed wrappers of one native object count
        /// as the same.
        /// </summary>
        private static bool Same(UnityEngine.Object left, UnityEngine.Object right)
            => Alive(left) && Alive(right) && left.Pointer == right.Pointer;

        private static bool Finite(Vector3 value)
            => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        private static bool Finite(Quaternion value)
            => float.IsFinite(value.x) && float.IsFinite(value.y)
                && float.IsFinite(value.z) && float.IsFinite(value.w);

        /// <summary>
        /// Idempotent after the first call, but always requires the game thread. It marks the
        /// reader disposed, so every read refuses, and unsubscribes from `Retired`.
        /// </summary>
        public void Dispose()
        {
            if (Environment.CurrentManagedThreadId != _thread)
                throw new InvalidOperationException("Dispose the actor spatial reader on its game thread.");
            if (IsDisposed)
                return;
            IsDisposed = true;
            _bridge.Retired -= Dispose;
        }
    }
}
