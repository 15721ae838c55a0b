/*
 * Composes a complete survival environment for one server actor from several bound producers. The
 * second `TryPrepare` runs while the actor is held (gameplay and physics inactive). It checks that
 * every producer is bound to the same bridge, carrier and climate, binds them, confirms that the
 * frame and pose did not move, and subscribes `Dispose` to `bridge.Retired`. `TryRead` runs later,
 * during active gameplay, on the owning thread outside fixed steps. It reads interior, temperature
 * history, location, exposure, held state and water, checks that they share one frame and pose,
 * then rereads everything and throws if anything differs. `TryReadWater` and `WaterCurrent` supply
 * point-water geometry to the spatial read.
 */
using System;
using UnityEngine;
namespace Dortelio.Sons
{
    internal sealed partial class PlayerSurvivalEnvironmentReader
    {
        /// <summary>
        /// Set at most once, by `TryBindWaterContacts`. `Dispose` does not release it; this reader
        /// only reads through it.
        /// </summary>
        private PlayerWaterContactAuthority.ServerContinuation _waterContacts;
        private PlayerSurvivalEnvironmentTemperature _temperature;
        private PlayerSurvivalEnvironmentExposureServer _exposure;
        private PlayerHeldOnlyAuthority _heldOnly;
        /// <summary>
        /// True for the whole of `TryRead`. It blocks reentry into `TryRead` and `TryReadSpatial`
        /// while still letting `TryReadInterior` run, because that method checks only `_reading`.
        /// </summary>
        private bool _composing;

        internal bool HasWaterContactOwner => _waterContacts != null;

        /// <summary>
        /// One-shot binding. It refuses if the reader is disposed, reading, on another thread,
        /// inside a fixed step, or already bound. It also refuses if the continuation belongs to a
        /// different carrier instance or reports a `FailureReason`.
        /// </summary>
        internal bool TryBindWaterContacts(
            PlayerWaterContactAuthority.ServerContinuation contacts,
            out string detail)
        {
            // Preset so that every false return carries this message.
            detail = "Water history must belong to this reader's exact restored carrier.";
            if (IsDisposed || _reading || Environment.CurrentManagedThreadId != _thread
                || Time.inFixedTimeStep || _waterContacts != null || contacts == null
                || !ReferenceEquals(contacts.Carrier, _carrier) || contacts.FailureReason != null)
                return false;
            _waterContacts = contacts;
            detail = "Exact carrier native water continuation bound; lifetime remains owned by the adapter.";
            return true;
        }

        /// <summary>
        /// Returns false with a default sample when the reader is disposed or unbound. Otherwise
        /// the continuation's result and its detail are passed through unchanged.
        /// </summary>
        internal bool TryReadWaterContacts(out PlayerWaterContactSample sample, out string detail)
        {
            sample = default;
            detail = "The reader has no exact-actor native water continuation.";
            return !IsDisposed && _waterContacts != null
                && _waterContacts.TryRead(out sample, out detail);
        }

        /// <summary>
        /// A sample counts as current only if it is stamped with exactly `frame` and the bound
        /// continuation still accepts it.
        /// </summary>
        internal bool WaterContactsCurrent(PlayerWaterContactSample sample, int frame, out string detail)
        {
            detail = "The exact actor native water observation changed.";
            if (IsDisposed || sample.Frame != frame || _waterContacts == null
                || !_waterContacts.IsCurrentSample(sample))
                return false;
            detail = "Exact actor native contact/cache observation is current; region loading remains separate.";
            return true;
        }

        /// <summary>
        /// Samples at the actor position raised by `WaterlineOffset`. Nothing is read unless the
        /// restored water configuration matches `_waterSettings`.
        /// </summary>
        private bool TryReadWater(
            Vector3 position,
            out WaterObservation observation,
            out string detail)
        {
            observation = default;
            detail = "The exact approved water configuration is required.";
            if (!_water.Matches(_waterSettings))
                return false;
            var point = new System.Numerics.Vector3(
                position.x,
                position.y + _water.WaterlineOffset,
                position.z);
            // `x` and `z` come from a pose the callers already checked. The offset sum can still
            // overflow `y` to infinity, for example when a huge `y` is added to a positive offset.
            if (!float.IsFinite(point.Y))
                return false;
            if (!ServerWorld.TryReadWaterCoverage(
                    point,
                    _water.WaterLayerMask,
                    _water.RequiredWaterTag,
                    out var coverage,
                    out var status))
            {
                detail = $"Actor loaded-water coverage unavailable: {status}";
                return false;
            }

            OceanHeight ocean = null;
            WaterColumn volume = null;
            // The ocean height is used only in Include mode. Otherwise, or with no ocean
            // volumes, a non-ocean volume is read when coverage reports one. With neither, both
            // stay null and the relation is NoApplicableLoadedVolume.
            if (coverage.OceanVolumeCount > 0
                && _waterSettings.OceanMode == OceanWaterMode.Include)
            {
                // The ocean read uses `ObjectWidth` as the sampled footprint and fails the whole
                // observation rather than falling back to a non-ocean volume.
                if (!ServerWorld.TryReadOceanHeight(point, _water.ObjectWidth, out ocean, out status))
                {
                    detail = $"Actor ocean surface unavailable: {status}";
                    return false;
                }
            }
            else if (coverage.NonOceanVolumeCount > 0
                     && !ServerWorld.TryReadWaterVolume(
                         point,
                         _water.WaterLayerMask,
                         _water.BlockerLayerMask,
                         _water.RequiredWaterTag,
                         out volume,
                         out status))
            {
                detail = $"Actor non-ocean surface unavailable: {status}";
                return false;
            }

            // The two branches above are exclusive, so at most one height is set. Example:
            // `point.Y` 4.8 against a surface of 5.0 gives `BelowSurface`, while exactly 5.0 gives
            // `AtOrAboveSurface`.
            float? surface = ocean?.Height ?? volume?.Height;
            var relation = surface == null
                ? PlayerWaterRelation.NoApplicableLoadedVolume
                : point.Y < surface.Value ? PlayerWaterRelation.BelowSurface : PlayerWaterRelation.AtOrAboveSurface;
            observation = new WaterObservation(coverage, ocean, volume, relation);
            detail = "Loaded point-water geometry sampled; native contact history and complete loading are not established.";
            return true;
        }

        /// <summary>
        /// The coverage must exist and come from `frame`. The ocean and volume parts are checked
        /// only when present, each for the same frame and for still being current. On failure, the
        /// last reported status is appended to the message.
        /// </summary>
        private static bool WaterCurrent(in WaterObservation water, int frame, out string detail)
        {
            detail = "Actor water observation changed or spans different rendered frames.";
            if (water.Coverage == null || water.Coverage.Frame != frame)
                return false;
            if (!ServerWorld.IsCurrentWaterCoverage(water.Coverage, out var status)
                || water.Ocean != null && (water.Ocean.Frame != frame
                    || !ServerWorld.IsCurrentOceanHeight(water.Ocean, out status))
                || water.Volume != null && (water.Volume.Frame != frame
                    || !ServerWorld.IsCurrentWaterColumn(water.Volume)))
            {
                detail += $" {status}";
                return false;
            }
            detail = "Current actor waterline and qualified surface observed.";
            return true;
        }

        /// <summary>
        /// Full binding overload. The bridge must be server-side with gameplay inactive, and the
        /// carrier must be restored with physics inactive, so binding happens only while the actor
        /// is held. Every owner argument must be non-null.
        /// </summary>
        internal static bool TryPrepare(
            PlayerBridge bridge,
            PlayerCarrier carrier,
            PlayerAuthorityDynamics dynamics,
            PlayerSurvivalEnvironmentClimate climate,
            PlayerSurvivalEnvironmentTemperature temperature,
            PlayerSurvivalEnvironmentExposureServer exposure,
            PlayerWaterContactAuthority.ServerContinuation waterContacts,
            PlayerHeldOnlyAuthority heldOnly,
            out PlayerSurvivalEnvironmentReader reader,
            out string detail)
        {
            reader = null;
            detail = "Environment binding requires the exact held server carrier and all concrete actor owners.";
            if (bridge == null || carrier == null || dynamics == null || climate == null
                || temperature == null || exposure == null || waterContacts == null || heldOnly == null
                || bridge.IsDisposed || !bridge.IsServer || bridge.IsGameplayActive
                || carrier.IsDisposed || carrier.IsPhysicsActive
                || !carrier.IsSurvivalRestored || carrier.RestoredSurvival?.Water == null
                || Time.inFixedTimeStep)
                return false;
            // The restored water snapshot must accept native movement for this bridge, carrier and
            // continuation before any reader is built. Its detail is returned on refusal.
            if (!carrier.RestoredSurvival.Water.TryValidateNativeMovement(
                bridge, carrier, waterContacts, out detail))
                return false;

            PlayerSurvivalEnvironmentReader candidate = null;
            try
            {
                if (!carrier.TryReadRestoredServerStats(out var stats)) { detail = "The restored server actor's exact stat receiver is unavailable."; return false; }
                // Built with default water settings. This overload never calls `TryReadWater`,
                // which compares against that value.
                candidate = new PlayerSurvivalEnvironmentReader(bridge, carrier, dynamics, default, climate, stats);
                candidate.RequireCurrent();
                // The frame and pose are captured here and compared again just before the binding
                // is committed.
                int frame = Time.frameCount;
                Vector3 position = candidate._root.position;
                Quaternion rotation = candidate._root.rotation;
                if (!Finite(position) || !Finite(rotation)) throw new InvalidOperationException("The held actor pose is nonfinite.");
                climate.Capture();
                // The first call pins the construction room manager instance that every later
                // interior read must match.
                candidate.RequireInteriorManager();
                // Each producer must be bound to this same bridge and carrier (exposure also to
                // this climate). The water continuation must be for this carrier and not yet
                // active.
                if (!temperature.MatchesReaderBinding(bridge, carrier)
                    || !exposure.MatchesReaderBinding(bridge, carrier, climate)
                    || !ReferenceEquals(waterContacts.Carrier, carrier) || waterContacts.IsActive)
                    throw new InvalidOperationException("The environment producers do not share this held actor/climate binding.");
                // Each producer must read successfully once while held; the values are discarded.
                // A failure disposes the candidate and keeps the producer's detail.
                if (!temperature.TryRead(out _, out detail) || !exposure.TryReadLocation(out _, out detail)
                    || !exposure.TryReadExposure(out _, out detail)
                    || !heldOnly.TryRead(bridge, out _, out detail))
                { candidate.Dispose(); return false; }
                waterContacts.RequireCurrent();
                if (!candidate.TryBindWaterContacts(waterContacts, out detail))
                { candidate.Dispose(); return false; }
                // Assigned only after water binding succeeds. `TryRead` refuses while any of these
                // is null.
                candidate._temperature = temperature;
                candidate._exposure = exposure;
                candidate._heldOnly = heldOnly;
                candidate.RequireCurrent();
                // Binding must not have let gameplay, physics or the water continuation start. It
                // must also finish within the captured frame with an identical pose.
                if (bridge.IsGameplayActive || carrier.IsPhysicsActive || waterContacts.IsActive
                    || Time.frameCount != frame
                    || !candidate._root.position.Equals(position)
                    || !candidate._root.rotation.Equals(rotation))
                    throw new InvalidOperationException("The actor left its exact held pose/frame during environment binding.");

                // Retiring the bridge disposes the reader; `Dispose` removes this handler again.
                bridge.Retired += candidate.Dispose;
                reader = candidate;
                detail = "Concrete actor environment owners bound while held; no water getter, physics, runner or survival clock activated.";
                return true;
            }
            catch (Exception exception)
            {
                // Any throw disposes the partly bound candidate, and `reader` stays null.
                candidate?.Dispose();
                detail = $"Environment owner binding refused: {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Needs the phase opposite to `TryPrepare`: gameplay active and carrier physics active.
        /// </summary>
        internal bool TryRead(out PlayerSurvivalEnvironment environment, out string detail)
        {
            environment = default;
            detail = "Environment reading requires the concrete bound owners and an active, settled game-thread render phase.";
            if (IsDisposed || _reading || _composing
                || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep
                || _temperature == null || _exposure == null || _heldOnly == null
                || _waterContacts == null
                || !_bridge.IsGameplayActive || !_carrier.IsPhysicsActive) return false;
            // Set before the `try`, so the `finally` clears both flags on every exit, including
            // early false returns.
            _composing = true;

            try
            {
                RequireCurrent();
                int frame = Time.frameCount;
                Vector3 position = _root.position;
                Quaternion rotation = _root.rotation;
                if (!Finite(position) || !Finite(rotation)) throw new InvalidOperationException("Actor environment pose is nonfinite.");
                // Captured once. Both temperatures use it, and the second pass compares a fresh
                // capture against it.
                var climateFrame = _climate.Capture();
                // Runs before `_reading` is set, because `TryReadInterior` refuses when `_reading`
                // is true and clears it in its own `finally`.
                if (!TryReadInterior(out var interiorSample, out detail)) return false;
                _reading = true;
                if (!_temperature.TryRead(out var history, out detail)
                    || !_exposure.TryReadLocation(out var location, out detail)
                    || !_exposure.TryReadExposure(out var exposure, out detail)
                    || !_heldOnly.TryReadSurvivalState(_bridge, out var held, out var baselineCross, out detail)) return false;
                if (!TryReadWaterContacts(out var waterKey, out detail)
                    || !_dynamics.TryReadSurvivalEnvironmentWater(
                        _bridge, _carrier, _waterContacts, out bool submerged,
                        out bool inSurfaceVolume, out detail)) return false;
                // All observations must come from this frame, scene and exact position. Exposure
                // must derive from the same location revision, area mask and cave flags, and the
                // water key must belong to this entity's network id.
                if (interiorSample.Frame != frame || interiorSample.Scene != _scene
                    || !interiorSample.Position.Equals(position) || location.Frame != frame
                    || !location.Position.Equals(position) || exposure.Frame != frame
                    || !exposure.Position.Equals(position)
                    || exposure.LocationRevision != location.Revision
                    || exposure.AreaMask != location.AreaMask
                    || exposure.InCaves != location.InCaves || exposure.InDeepCaves != location.InDeepCaves
                    || waterKey.Frame != frame
                    || waterKey.ActorNetworkId != _entity.networkId.PackedValue)
                    throw new InvalidOperationException(
                        "Actor environment observations do not share one frame, pose and location history.");
                // The second argument is the warmth input. For ground it is interior warmth alone;
                // for surface it is also true when the location's area mask shares any bit with
                // the fixed mask.
                float groundTemperature = _climate.TemperatureAt(position.y, interiorSample.InteriorSpaceWarmth, climateFrame);
                float surfaceTemperature = _climate.TemperatureAt(
                    position.y, interiorSample.InteriorSpaceWarmth
                        || (location.AreaMask & 8257568) != 0,
                    climateFrame);
                // Wetness must lie in [0, 1] and the held amount must not be negative. Any breach
                // throws, which ends in a false return.
                if (!float.IsFinite(groundTemperature) || !float.IsFinite(surfaceTemperature)
                    || !float.IsFinite(history.Temperature)
                    || !float.IsFinite(exposure.Wetness) || exposure.Wetness < 0f || exposure.Wetness > 1f
                    || held.Amount < 0)
                    throw new InvalidOperationException(
                        "A concrete environment producer returned invalid numeric inputs.");
                // Second pass. Bindings are rechecked and every producer is read again, so the
                // results can be compared with the first pass.
                RequireCurrent();
                RequireInteriorManager();
                if (!WaterContactsCurrent(waterKey, frame, out detail)
                    || !_temperature.TryRead(out var rehistory, out detail)
                    || !_exposure.TryReadLocation(out var relocation, out detail)
                    || !_exposure.TryReadExposure(out var reexposure, out detail)
                    || !_heldOnly.TryReadSurvivalState(
                        _bridge, out var reheld, out ulong reBaselineCross, out detail)
                    || !_dynamics.TryReadSurvivalEnvironmentWater(
                        _bridge, _carrier, _waterContacts, out bool resubmerged,
                        out bool reinSurfaceVolume, out detail)) return false;
                // Any difference from the first pass, in histories, custody, the climate frame,
                // the frame number or the pose, throws instead of mixing two states.
                if (rehistory != history || relocation != location || reexposure != exposure
                    || reheld != held || reBaselineCross != baselineCross
                    || resubmerged != submerged || reinSurfaceVolume != inSurfaceVolume
                    || _climate.Capture() != climateFrame
                    || Time.frameCount != frame || !_root.position.Equals(position)
                    || !_root.rotation.Equals(rotation)) throw new InvalidOperationException(
                    "Actor environment histories, custody, climate or pose changed during composition.");
                RequireCurrent();
                // Water contacts are checked once more after the final binding check, so the key
                // is current up to composition.
                if (!WaterContactsCurrent(waterKey, frame, out detail)) return false;
                // Full immersion overrides the weather. Example: exposure wetness 0.3 while
                // submerged gives 1.
                float wetness = submerged || inSurfaceVolume ? 1f : exposure.Wetness;
                environment = new PlayerSurvivalEnvironment(
                    frame, groundTemperature, surfaceTemperature, wetness,
                    interiorSample.InteriorSpaceWarmth, exposure.Snowing, submerged, inSurfaceVolume,
                    history.Inside, history.Temperature, held.Amount, location.InDeepCaves);
                detail = "Exact actor environment composed from native histories and settled movement; world-region production remains the adapter's responsibility.";
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions become a false return with the message. Early returns inside `try`
                // keep the detail from the failing producer.
                detail = $"Environment composition refused: {exception.Message}";
                return false;
            }
            finally { _reading = false; _composing = false; }
        }

        /// <summary>
        /// Throwing form of `TryRead`, using its detail as the exception message.
        /// </summary>
        internal PlayerSurvivalEnvironment Read()
        {
            if (!TryRead(out var environment, out var detail))
                throw new InvalidOperationException(detail);
            return environment;
        }

        /// <summary>
        /// One `TryReadWater` result. At most one of `Ocean` and `Volume` is set; when both are
        /// null, `Relation` is `NoApplicableLoadedVolume`.
        /// </summary>
        private readonly record struct WaterObservation(
            WaterCoverage Coverage,
            OceanHeight Ocean,
            WaterColumn Volume,
            PlayerWaterRelation Relation);
    }
}
