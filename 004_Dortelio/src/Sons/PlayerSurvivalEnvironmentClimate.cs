/*
 * Binds the server's temperature, weather, snow and season manager instances, records their
 * identities and climate settings, and derives per-height temperature and snow results from
 * sampled climate data. TryPrepare checks the role, build and server gates, requires all four
 * managers to be active, constructs the binding and verifies it at once. Capture re-verifies the
 * binding before reading a ClimateFrame. TemperatureAt and WouldSnowAt then compute over that
 * frame using the settings cached at construction. Verification and Dispose are tied to the thread
 * that created the instance.
 */
using System;
using Dortelio.Loader;
using Sons.Atmosphere;
using TheForest.World;
using UnityEngine;

namespace Dortelio.Sons
{
    internal sealed class PlayerSurvivalEnvironmentClimate : IDisposable
    {
            /// <summary>
            /// Instance IDs cached so that RequireCurrent can detect a manager replaced by a
            /// different object.
            /// </summary>
            private readonly int _temperatureId, _weatherId, _snowId, _seasonsId;
            /// <summary>
            /// Configuration snapshot: RequireCurrent throws if any live value later differs, so
            /// the calculations below can rely on these copies.
            /// </summary>
            private readonly float _startElevation, _peakElevation, _peakTemperature,
                _indoorMinimum, _indoorMaximum, _snowTriggerDepth;
            /// <summary>
            /// The field initializer runs during construction, so this is the creating thread,
            /// which every later check and Dispose require.
            /// </summary>
            private readonly int _thread = Environment.CurrentManagedThreadId;
            internal TemperatureManager Temperature { get; }
            internal WeatherSystem Weather { get; }
            internal SnowHeightManager Snow { get; }
            internal SeasonsManager Seasons { get; }
            internal bool IsDisposed { get; private set; }
            private PlayerSurvivalEnvironmentClimate(TemperatureManager temperature, WeatherSystem weather,
                SnowHeightManager snow, SeasonsManager seasons)
            {
                Temperature = temperature; Weather = weather; Snow = snow; Seasons = seasons;
                _temperatureId = temperature.GetInstanceID();
                _weatherId = weather.GetInstanceID();
                _snowId = snow.GetInstanceID();
                _seasonsId = seasons.GetInstanceID();
                _startElevation = temperature._startingElevationForTemperatureDrop;
                _peakElevation = temperature._mountainPeakElevation;
                _peakTemperature = temperature._mountainPeakTemperature;
                _indoorMinimum = temperature._minIndoorTemperature;
                _indoorMaximum = temperature._maxIndoorTemperature;
                _snowTriggerDepth = weather._triggerSnowAtDepth;
                // Peak must exceed start so the divisor in TemperatureAt is positive, and their
                // difference must stay finite rather than overflow; indoor max must not be below
                // min for the clamp.
                if (!float.IsFinite(_startElevation) || !float.IsFinite(_peakElevation) ||
                    !float.IsFinite(_peakTemperature) || !float.IsFinite(_indoorMinimum) ||
                    !float.IsFinite(_indoorMaximum) || !float.IsFinite(_snowTriggerDepth) ||
                    !float.IsFinite(_peakElevation - _startElevation) || _peakElevation <= _startElevation ||
                    _indoorMaximum < _indoorMinimum)
                    throw new InvalidOperationException("Native climate configuration is invalid.");
            }
            internal static bool TryPrepare(out PlayerSurvivalEnvironmentClimate climate, out string detail)
            {
                climate = null;
                detail = "Initialized server temperature, weather, snow and season managers are required.";
                // Preparation is also refused inside a fixed physics step; these early returns
                // keep the generic detail text.
                if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || !BoltNetwork.isServer || Time.inFixedTimeStep)
                    return false;
                try
                {
                    var temperature = TemperatureManager._Instance_k__BackingField; var weather = WeatherSystem.Instance;
                    var snow = SnowHeightManager._Instance_k__BackingField; var seasons = SeasonsManager._Instance_k__BackingField;
                    // Besides the four managers being active, the temperature manager's min/max
                    // values must already be initialized.
                    if (!Active(temperature) || !Active(weather) || !Active(snow) || !Active(seasons) ||
                        !temperature._minMaxValuesInitialized) return false;
                    var prepared = new PlayerSurvivalEnvironmentClimate(temperature, weather, snow, seasons);
                    // climate is assigned only after verification passes; constructor or
                    // verification exceptions are caught below and reported through detail.
                    prepared.RequireCurrent(); climate = prepared;
                    detail = "Native climate identities/configuration prepared; this does not establish producer scheduling or actor receiver history.";
                    return true;
                }
                catch (Exception exception) { detail = "Climate preparation refused: " + exception.Message; return false; }
            }
            internal void RequireCurrent()
            {
                // Settings are compared by exact float equality, so any change, disposal or call
                // from another thread throws rather than returning false.
                if (IsDisposed || Environment.CurrentManagedThreadId != _thread ||
                    !PlayerRoles.IsAvailable || !GameBuild.IsRecognized || !BoltNetwork.isServer ||
                    !Current(Temperature, TemperatureManager._Instance_k__BackingField, _temperatureId) ||
                    !Current(Weather, WeatherSystem.Instance, _weatherId) ||
                    !Current(Snow, SnowHeightManager._Instance_k__BackingField, _snowId) ||
                    !Current(Seasons, SeasonsManager._Instance_k__BackingField, _seasonsId) ||
                    !Temperature._minMaxValuesInitialized ||
                    Temperature._startingElevationForTemperatureDrop != _startElevation ||
                    Temperature._mountainPeakElevation != _peakElevation ||
                    Temperature._mountainPeakTemperature != _peakTemperature ||
                    Temperature._minIndoorTemperature != _indoorMinimum ||
                    Temperature._maxIndoorTemperature != _indoorMaximum ||
                    Weather._triggerSnowAtDepth != _snowTriggerDepth)
                    throw new InvalidOperationException("The prepared server climate identity/configuration changed.");
            }
            internal ClimateFrame Capture()
            {
                RequireCurrent();
                // Season 0 to 3 selects spring, summer, fall or winter properties; any other value
                // yields null and the next check throws.
                int season = (int)Seasons._activeSeason;
                SeasonProperties properties = season == 0 ? Seasons._springProperties :
                    season == 1 ? Seasons._summerProperties : season == 2 ? Seasons._fallProperties :
                    season == 3 ? Seasons._winterProperties : null;
                SnowProfile profile = Snow._currentProfile;
                // The properties object is checked as a C# null, as collected, and through Unity's
                // object truth test.
                if (properties == null || properties.WasCollected || !properties || profile is null ||
                    profile.WasCollected) throw new InvalidOperationException("The native active season or transitioning snow profile is unavailable.");
                var frame = new ClimateFrame(Temperature._currentAmbientTemperature, Weather._wetnessCurrent,
                    (int)Weather.CloudStateValue, (int)properties._season, profile._snowHeight,
                    profile._fadeRange, profile._snowAmount);
                // CloudState and Season must be 0 to 3, wetness must lie in 0 to 1, and
                // SnowFadeRange must be positive because WouldSnowAt divides by it.
                if (!float.IsFinite(frame.Ambient) || !Unit(frame.Wetness) || frame.CloudState < 0 || frame.CloudState > 3 ||
                    frame.Season < 0 || frame.Season > 3 || !float.IsFinite(frame.SnowHeight) ||
                    !float.IsFinite(frame.SnowFadeRange) || frame.SnowFadeRange <= 0f || !float.IsFinite(frame.SnowAmount))
                    throw new InvalidOperationException("Native climate data is nonfinite, uninitialized or unsupported.");
                return frame;
            }
            internal float TemperatureAt(float height, bool indoors, in ClimateFrame frame)
            {
                // Example: ambient 10, start 100, peak 300, peak temperature -5, height 200 gives
                // delta 100 and fraction 0.5, so 10 + (-15 * 0.5) = 2.5.
                float value = frame.Ambient, delta = height - _startElevation;
                // At or below the start elevation the ambient value is kept; above the peak the
                // clamp gives exactly the peak temperature.
                if (delta > 0f) value += (_peakTemperature - value) * Mathf.Clamp01(delta / (_peakElevation - _startElevation));
                // Indoor clamping is applied after the altitude adjustment, so indoor results
                // always fall within the cached indoor range.
                return indoors ? Mathf.Clamp(value, _indoorMinimum, _indoorMaximum) : value;
            }
            /// <summary>
            /// Example: snow height 50, fade range 20, amount 0.8, height 60 gives 0.5 * 0.8 = 0.4,
            /// compared with the trigger depth; in winter outside caves the result is true at any
            /// height.
            /// </summary>
            internal bool WouldSnowAt(float height, bool inCaves, in ClimateFrame frame) =>
                Mathf.Clamp01(Mathf.Clamp01((height - frame.SnowHeight) / frame.SnowFadeRange) * frame.SnowAmount)
                    >= _snowTriggerDepth || (frame.Season == 3 && !inCaves);
            private static bool Active(Behaviour value) => value is not null && !value.WasCollected && value && value.isActiveAndEnabled;
            /// <summary>
            /// Both must be active, point to the same native object, and the expected one must
            /// still carry the cached instance ID.
            /// </summary>
            private static bool Current(Behaviour expected, Behaviour actual, int id) => Active(expected) && Active(actual) &&
                expected.Pointer == actual.Pointer && expected.GetInstanceID() == id;
            private static bool Unit(float value) => float.IsFinite(value) && value >= 0f && value <= 1f;
            /// <summary>
            /// Only marks the binding disposed, after which RequireCurrent and so Capture throw;
            /// repeated calls on the creating thread are harmless.
            /// </summary>
            public void Dispose()
            {
                if (Environment.CurrentManagedThreadId != _thread)
                    throw new InvalidOperationException("Dispose the climate binding on its game thread.");
                IsDisposed = true;
            }

            /// <summary>
            /// One climate sample; Capture validates its ranges before returning it.
            /// </summary>
            internal readonly record struct ClimateFrame(float Ambient, float Wetness, int CloudState, int Season,
                float SnowHeight, float SnowFadeRange, float SnowAmount);
        }
        /// <summary>
        /// Per-player environment sample combining position, ambient temperatures, wetness, snow
        /// and water state.
        /// </summary>
        internal readonly record struct PlayerSurvivalEnvironmentSpatial(
            int Frame, int Scene, Vector3 Position, Quaternion Rotation, float OutdoorAmbientTemperature,
            float IndoorAmbientTemperature, float RawWeatherWetness, bool Raining,
            bool WouldSnowInCaves, bool WouldSnowOutsideCaves, bool Swimming,
            WaterCoverage WaterCoverage, OceanHeight Ocean, WaterColumn NonOceanSurface,
            PlayerWaterRelation SampledWaterRelation);
}
