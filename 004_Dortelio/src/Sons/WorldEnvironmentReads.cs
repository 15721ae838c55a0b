/*
 * Reads clock, weather, season and temperature state from live game singletons and copies it into
 * immutable snapshot objects. Each TryRead method first checks that it runs on the thread recorded
 * by Initialize, then checks that the game object exists, has not been collected or destroyed and
 * is active and enabled, and only then copies fields. Problems come back as a false result plus a
 * status instead of an exception; an unexpected exception becomes Failed and is logged once for
 * the whole class. Until Initialize has run, every read returns Unavailable.
 */
using System;
using System.Threading;
using SonsAtmosphere = Sons.Atmosphere;

namespace Dortelio.Sons;

public static class EnvironmentReads
{
    /// <summary>
    /// Zero means no owner yet; Initialize sets it once and CheckThread compares against it.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Becomes 1 at the first reported failure, so ReportFailure logs at most one warning.
    /// </summary>
    private static int _reportedFailure;

    internal static void Initialize()
    {
        // The compare-exchange writes only while the field is still zero, so the first caller's
        // thread wins and later Initialize calls from any thread leave it unchanged.
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);
    }

    public static bool TryReadClock(out ClockSnapshot? snapshot, out EnvironmentReadStatus status)
    {
        // The snapshot is cleared first and assigned only just before returning true, so a false
        // result carries no snapshot.
        snapshot = null;
        status = CheckThread();
        if (status != EnvironmentReadStatus.Success)
        {
            return false;
        }

        try
        {
            // The holder must be found, non-null, not collected, not a destroyed Unity object (the
            // implicit bool test) and active and enabled; any miss reports ClockUnavailable rather
            // than Failed.
            if (!global::Sons.Environment.TimeOfDayHolder.TryGetInstance(out var holder) ||
                holder is null ||
                holder.WasCollected ||
                !holder ||
                !holder.isActiveAndEnabled)
            {
                status = EnvironmentReadStatus.ClockUnavailable;
                return false;
            }

            var gameTime = new TimeSpan(holder._timeOfDay.Ticks);
            var isOverrideActive = holder._usingOverrideTime;
            // With the override flag set, the effective time comes from the override value;
            // otherwise it equals the game time, so comparing the two shows whether an override
            // changed the visible time.
            var effectiveTime = isOverrideActive
                ? new TimeSpan(holder._overrideTimeOfDay.Ticks)
                : gameTime;

            snapshot = new ClockSnapshot(
                gameTime,
                effectiveTime,
                isOverrideActive,
                global::Sons.Environment.TimeOfDayHolder._networkManaged);
            return true;
        }
        catch (Exception error)
        {
            // Any exception raised while touching the game objects turns into Failed; the method
            // returns false and does not rethrow.
            status = EnvironmentReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }

    public static bool TryReadWeather(out WeatherSnapshot? snapshot, out EnvironmentReadStatus status)
    {
        snapshot = null;
        status = CheckThread();
        if (status != EnvironmentReadStatus.Success)
        {
            return false;
        }

        try
        {
            var weatherSystem = TheForest.World.WeatherSystem.Instance;
            if (weatherSystem is null ||
                weatherSystem.WasCollected ||
                !weatherSystem ||
                !weatherSystem.isActiveAndEnabled)
            {
                status = EnvironmentReadStatus.WeatherUnavailable;
                return false;
            }

            snapshot = new WeatherSnapshot(
                (int)weatherSystem.CurrentRainType,
                (int)weatherSystem.CloudStateValue,
                weatherSystem.IsSnowing,
                weatherSystem._rainBlocked);
            return true;
        }
        catch (Exception error)
        {
            status = EnvironmentReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }

    public static bool TryReadSeason(out SeasonSnapshot? snapshot, out EnvironmentReadStatus status)
    {
        snapshot = null;
        status = CheckThread();
        if (status != EnvironmentReadStatus.Success)
        {
            return false;
        }

        try
        {
            var seasonsManager = SonsAtmosphere.SeasonsManager._Instance_k__BackingField;
            if (seasonsManager is null ||
                seasonsManager.WasCollected ||
                !seasonsManager ||
                !seasonsManager.isActiveAndEnabled)
            {
                status = EnvironmentReadStatus.SeasonUnavailable;
                return false;
            }

            // Active and previous seasons are cast to int; the instant-switch flag comes from a
            // static field of SeasonsManager rather than this instance.
            snapshot = new SeasonSnapshot(
                (int)seasonsManager._activeSeason,
                (int)seasonsManager._previousSeason,
                seasonsManager._seasonIsLocked,
                SonsAtmosphere.SeasonsManager._seasonSwitchInstant);
            return true;
        }
        catch (Exception error)
        {
            status = EnvironmentReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }

    public static bool TryReadTemperature(
        out TemperatureSnapshot? snapshot,
        out EnvironmentReadStatus status)
    {
        snapshot = null;
        status = CheckThread();
        if (status != EnvironmentReadStatus.Success)
        {
            return false;
        }

        try
        {
            var temperatureManager = SonsAtmosphere.TemperatureManager._Instance_k__BackingField;
            if (temperatureManager is null ||
                temperatureManager.WasCollected ||
                !temperatureManager ||
                !temperatureManager.isActiveAndEnabled)
            {
                status = EnvironmentReadStatus.TemperatureUnavailable;
                return false;
            }

            // Each min/max pair is a vector whose x and y components are passed to
            // TemperatureSnapshot in that order, day pair first, then night pair.
            var dayMinMax = temperatureManager._dayMinMax;
            var nightMinMax = temperatureManager._nightMinMax;
            snapshot = new TemperatureSnapshot(
                temperatureManager._currentAmbientTemperature,
                temperatureManager._minMaxValuesInitialized,
                dayMinMax.x,
                dayMinMax.y,
                nightMinMax.x,
                nightMinMax.y,
                temperatureManager._appliedDay,
                temperatureManager._appliedNight);
            return true;
        }
        catch (Exception error)
        {
            status = EnvironmentReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
    }

    private static EnvironmentReadStatus CheckThread()
    {
        // Volatile.Read sees the value published by the interlocked write in Initialize, even when
        // that ran on another thread.
        var ownerThreadId = Volatile.Read(ref _ownerThreadId);
        // Zero means Initialize has not run, which is reported as Unavailable rather than
        // WrongThread.
        if (ownerThreadId == 0)
        {
            return EnvironmentReadStatus.Unavailable;
        }

        return Environment.CurrentManagedThreadId == ownerThreadId
            ? EnvironmentReadStatus.Success
            : EnvironmentReadStatus.WrongThread;
    }

    private static void ReportFailure(Exception error)
    {
        // The flag is set before logging, so only the first failure across all four reads reaches
        // the log, even if that logging call throws.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            // When LogSource is null nothing is written, but the flag stays set.
            Loader.RuntimeEntryPoint.LogSource?.LogWarning(
                "Environment read failed (" +
                error.GetType().FullName +
                "). Further environment read failures will not be logged.");
        }
        catch (Exception)
        {
            // Diagnostics must never disturb runtime observation.
        }
    }
}

public sealed class ClockSnapshot
{
    internal ClockSnapshot(
        TimeSpan gameTime,
        TimeSpan effectiveTime,
        bool isOverrideActive,
        bool isNetworkManaged)
    {
        GameTime = gameTime;
        EffectiveTime = effectiveTime;
        IsOverrideActive = isOverrideActive;
        IsNetworkManaged = isNetworkManaged;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public TimeSpan GameTime { get; }
    public TimeSpan EffectiveTime { get; }
    public bool IsOverrideActive { get; }
    public bool IsNetworkManaged { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class WeatherSnapshot
{
    internal WeatherSnapshot(
        int rawPrecipitation,
        int rawCloudState,
        bool isSnowing,
        bool isRainBlocked)
    {
        RawPrecipitation = rawPrecipitation;
        RawCloudState = rawCloudState;
        IsSnowing = isSnowing;
        IsRainBlocked = isRainBlocked;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public int RawPrecipitation { get; }

    /// <summary>
    /// Only 0 through 3 map to Precipitation, and the same range check applies to the cloud code
    /// below; 4 or -1 gives null while the raw code is kept.
    /// </summary>
    public Precipitation? Precipitation => RawPrecipitation is >= 0 and <= 3
        ? (Precipitation)RawPrecipitation
        : null;

    public int RawCloudState { get; }

    public CloudState? CloudState => RawCloudState is >= 0 and <= 3
        ? (CloudState)RawCloudState
        : null;

    public bool IsSnowing { get; }
    public bool IsRainBlocked { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class SeasonSnapshot
{
    internal SeasonSnapshot(
        int rawActiveSeason,
        int rawPreviousSeason,
        bool isSeasonLocked,
        bool isSeasonSwitchInstant)
    {
        RawActiveSeason = rawActiveSeason;
        RawPreviousSeason = rawPreviousSeason;
        IsSeasonLocked = isSeasonLocked;
        IsSeasonSwitchInstant = isSeasonSwitchInstant;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public int RawActiveSeason { get; }

    /// <summary>
    /// Codes 0 to 3 map to Season; PreviousSeason applies the same range to the earlier season.
    /// </summary>
    public Season? ActiveSeason => RawActiveSeason is >= 0 and <= 3
        ? (Season)RawActiveSeason
        : null;

    public int RawPreviousSeason { get; }

    public Season? PreviousSeason => RawPreviousSeason is >= 0 and <= 3
        ? (Season)RawPreviousSeason
        : null;

    public bool IsSeasonLocked { get; }
    public bool IsSeasonSwitchInstant { get; }
    public DateTimeOffset ObservedAt { get; }
}
