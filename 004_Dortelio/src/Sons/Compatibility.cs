/*
 * Server-side helpers that change the time of day, request or observe precipitation, and queue
 * per-player respawn assignments. They also filter incoming spawn-point events. Each public
 * operation first checks that it runs on a recorded owner thread. It then checks that the
 * networking session runs as server and that the game objects it needs are live and active before
 * touching game state. Outcomes come back as status values, with exceptions caught and mapped to
 * Failed or Uncertain results. A reentrancy flag turns away new time or weather requests while one
 * is being applied. Each failure category logs only its first exception through the loader's log
 * source.
 */
using System.Reflection;
using System.IO;
using Bolt;
using Il2CppSystem.Collections.Generic;
using Endnight.Extensions;
using Endnight.Types;
using Sons.Atmosphere;
using Sons.Construction;
using Sons.Environment;
using Sons.Gui;
using Sons.Gui.Input;
using Sons.Interfaces;
using Sons.Item;
using Sons.Multiplayer;
using SonsSdk;
using SonsSdk.Attributes;
using TheForest.Utils;
using TheForest.World;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;
using BoltInternal;
using UdpKit.Platform;

namespace Dortelio.Sons;
using BoltNetwork = global::BoltNetwork;
using Environment = System.Environment;

/// <summary>
/// Every entry point runs the same gates in order: owner thread, argument range, clock readiness.
/// Only then does it call ApplyTimeOfDay, so a rejected call never reaches the game clock.
/// </summary>
public static class ServerTime
{
    /// <summary>
    /// 24 × 3600 seconds. It bounds AdjustTimeOfDay's argument and is the modulus used to wrap the
    /// adjusted time.
    /// </summary>
    private const int SecondsPerDay = 86400;

    /// <summary>
    /// Zero means Initialize has not run yet, and CheckThread then reports Unavailable.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Flips from 0 to 1 on the first reported exception, so later failures are swallowed without
    /// logging.
    /// </summary>
    private static int _reportedFailure;
    /// <summary>
    /// True only while ApplyTimeOfDay is inside SetDirect. CheckClockReadiness returns Busy
    /// meanwhile, so a time call made during that window cannot start a nested set.
    /// </summary>
    private static bool _settingTime;

    /// <summary>
    /// CompareExchange stores the calling thread only when no owner is recorded yet. Later calls
    /// from any thread leave the first owner in place.
    /// </summary>
    internal static void Initialize() =>
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);

    /// <summary>
    /// Reports whether SetTimeOfDay or AdjustTimeOfDay would currently pass the thread and clock
    /// gates, without changing the clock. The thread check sits outside the try because it reads
    /// only managed fields.
    /// </summary>
    public static ServerTimeStatus CheckReadiness()
    {
        var readiness = CheckThread();
        if (readiness != ServerTimeStatus.Ready) return readiness;
        try
        {
            return CheckClockReadiness(out _);
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return ServerTimeStatus.Failed;
        }
    }

    /// <summary>
    /// The range check runs before any game access. For example, (24, 0, 0) or (12, 60, 0) returns
    /// InvalidTime without reading the clock. Milliseconds are passed as 0, so the clock lands
    /// exactly on the requested second.
    /// </summary>
    public static ServerTimeStatus SetTimeOfDay(int hour, int minute = 0, int second = 0)
    {
        var readiness = CheckThread();
        if (readiness != ServerTimeStatus.Ready) return readiness;
        if (hour < 0 || hour > 23 || minute < 0 || minute > 59 || second < 0 || second > 59)
            return ServerTimeStatus.InvalidTime;
        try
        {
            readiness = CheckClockReadiness(out _);
            return readiness == ServerTimeStatus.Ready
                ? ApplyTimeOfDay(hour, minute, second, milliseconds: 0)
                : readiness;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return ServerTimeStatus.Failed;
        }
    }

    public static ServerTimeStatus AdjustTimeOfDay(int seconds)
    {
        var readiness = CheckThread();
        if (readiness != ServerTimeStatus.Ready) return readiness;
        // The allowed range is -86399 to 86399 seconds. An adjustment of a full day or more is
        // rejected rather than wrapped.
        if (seconds <= -SecondsPerDay || seconds >= SecondsPerDay)
            return ServerTimeStatus.InvalidAdjustment;
        try
        {
            readiness = CheckClockReadiness(out var holder);
            if (readiness != ServerTimeStatus.Ready) return readiness;
            // holder is non-null here because CheckClockReadiness returned Ready. The tick count
            // is copied into a managed TimeSpan before the arithmetic.
            var current = new TimeSpan(holder!._timeOfDay.Ticks);
            if (current.Ticks < 0)
                return ServerTimeStatus.ClockUnavailable;
            // Zero is checked only after readiness passes, so a caller still learns about
            // WrongThread, Busy or NotServer before being told NoChange.
            if (seconds == 0)
                return ServerTimeStatus.NoChange;
            // Works in whole seconds, dropping the sub-second part of the current time. Example:
            // 23:30:15 is 84615; adding 3600 gives 88215, and 88215 % 86400 = 1815, which splits
            // into 00:30:15.
            var total = (current.Hours * 3600 + current.Minutes * 60 + current.Seconds + seconds) % SecondsPerDay;
            // C# remainder keeps the dividend's sign, so negative totals need one day added.
            // Example: 00:10:00 (600) with -1200 gives -600, which becomes 85800, that is
            // 23:50:00.
            if (total < 0) total += SecondsPerDay;
            return ApplyTimeOfDay(total / 3600, total / 60 % 60, total % 60, milliseconds: -1);
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return ServerTimeStatus.Failed;
        }
    }

    private static ServerTimeStatus CheckThread()
    {
        var owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0)
            return ServerTimeStatus.Unavailable;
        if (Environment.CurrentManagedThreadId != owner)
            return ServerTimeStatus.WrongThread;
        return ServerTimeStatus.Ready;
    }

    /// <summary>
    /// The order is: reentrancy flag, server role, clock object, replication receiver, lock, then
    /// in-progress transitions. holder may be assigned even when a later check fails, so callers
    /// use it only on Ready.
    /// </summary>
    private static ServerTimeStatus CheckClockReadiness(out TimeOfDayHolder? holder)
    {
        holder = null;
        if (_settingTime)
            return ServerTimeStatus.Busy;
        if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            return ServerTimeStatus.NotServer;
        // Each object is tested four ways: managed null, a wrapper whose native object is gone,
        // Unity's overloaded bool (false for destroyed objects), and isActiveAndEnabled.
        if (!TimeOfDayHolder.TryGetInstance(out holder) ||
            holder == null || holder.WasCollected || !holder ||
            !holder.isActiveAndEnabled)
            return ServerTimeStatus.ClockUnavailable;
        if (!HasOwnedReplicationReceiver())
            return ServerTimeStatus.ReplicationUnavailable;
        if (!TimeOfDayHolder.MatchesLock(null))
            return ServerTimeStatus.Locked;
        // The clock counts as busy while network management, an override time, or a pending or
        // started jump is active. It also stays busy until Time.time passes _holdTime.
        if (TimeOfDayHolder._networkManaged || holder._usingOverrideTime ||
            holder._jumpTime.HasValue || holder._jumpTimeStarted ||
            holder._holdTime > Time.time)
            return ServerTimeStatus.Busy;
        return ServerTimeStatus.Ready;
    }

    /// <summary>
    /// The reentrancy flag is set and cleared in try/finally, so it is reset even when SetDirect
    /// throws. An exception here becomes ApplyUncertain rather than Failed, because the clock may
    /// already have changed. The exception does not reach the callers' own catch blocks.
    /// </summary>
    private static ServerTimeStatus ApplyTimeOfDay(int hour, int minute, int second, int milliseconds)
    {
        _settingTime = true;
        try
        {
            var applied = TimeOfDayHolder.SetDirect(
                -1,
                hour,
                minute,
                second,
                milliseconds,
                true,
                -1f,
                null,
                true);
            // A false result from SetDirect is reported as ClockUnavailable.
            return applied ? ServerTimeStatus.Ready : ServerTimeStatus.ClockUnavailable;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return ServerTimeStatus.ApplyUncertain;
        }
        finally
        {
            _settingTime = false;
        }
    }

    /// <summary>
    /// True only when exactly one distinct NetworkTimeOfDay among the holder's connections is
    /// active, attached, owned by this peer and has a state. None, or two or more, gives false.
    /// </summary>
    private static bool HasOwnedReplicationReceiver()
    {
        var receivers = TimeOfDayHolder._connections;
        if (receivers == null || receivers.WasCollected) return false;

        var owners = new global::System.Collections.Generic.HashSet<IntPtr>();
        for (var index = 0; index < receivers.Count; index++)
        {
            var receiver = receivers[index];
            if (receiver == null || receiver.WasCollected) continue;
            // TryCast skips connection entries of other types.
            var network = receiver.TryCast<NetworkTimeOfDay>();
            if (network == null || network.WasCollected || !network || !network.isActiveAndEnabled) continue;
            var entity = network.entity;
            if (entity == null || entity.WasCollected || !entity || !entity.isAttached || !entity.isOwner) continue;
            var state = network.state;
            if (state == null || state.WasCollected) continue;
            // Keyed by the component's native pointer, so the same component listed twice counts
            // once. A second distinct owner stops the loop with false.
            owners.Add(network.Pointer);
            if (owners.Count > 1) return false;
        }

        return owners.Count == 1;
    }

    /// <summary>
    /// Logs only the exception's type name, once per process. Exceptions from logging are
    /// swallowed, so reporting never throws into the caller's catch block.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            return;
        try
        {
            var bridge = Dortelio.Loader.RuntimeEntryPoint.LogSource;
            bridge?.LogWarning(
                $"Server clock adjustment failed ({error.GetType().FullName}). Further clock failures will not be logged.");
        }
        catch { /* Diagnostics are best-effort only. */ }
    }
}

/// <summary>
/// Follows the same owner-thread and one-shot logging pattern as ServerTime. Precipitation requests
/// and transition reads share a single reentrancy flag.
/// </summary>
public static class ServerWeather
{
    private static int _ownerThreadId;
    private static int _reportedFailure;
    /// <summary>
    /// True only while ForceRain runs. New requests and transition reads return Busy during that
    /// time.
    /// </summary>
    private static bool _requestInProgress;

    internal static void Initialize() =>
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);

    /// <summary>
    /// Requested means ForceRain returned without throwing; it does not mean the weather has
    /// already changed. An exception becomes RequestUncertain. The enum's integer value is passed
    /// straight to ForceRain.
    /// </summary>
    public static ServerWeatherStatus RequestPrecipitation(Precipitation precipitation)
    {
        var readiness = CheckPrecipitationRequest(
            precipitation,
            out var weather);
        if (readiness != ServerWeatherStatus.Ready) return readiness;
        try
        {
            // The flag is set inside the try, so the finally clears it even if ForceRain throws.
            _requestInProgress = true;
            weather!.ForceRain((int)precipitation);
            return ServerWeatherStatus.Requested;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return ServerWeatherStatus.RequestUncertain;
        }
        finally
        {
            _requestInProgress = false;
        }
    }

    /// <summary>
    /// Revalidates, without invoking a weather transition, whether
    /// <see cref="RequestPrecipitation"/> would currently be accepted.
    /// </summary>
    public static ServerWeatherStatus CheckPrecipitationReadiness(Precipitation precipitation) =>
        CheckPrecipitationRequest(precipitation, out _);

    /// <summary>
    /// Returns true only together with status Observed, and snapshot is non-null only then. Unlike
    /// a request, it does not require a cloud manager, seasons manager or replication publisher.
    /// </summary>
    public static bool TryReadTransition(
        out PrecipitationTransitionSnapshot? snapshot,
        out ServerWeatherStatus status)
    {
        snapshot = null;
        status = CheckThread();
        if (status != ServerWeatherStatus.Ready)
            return false;
        if (_requestInProgress)
        {
            status = ServerWeatherStatus.Busy;
            return false;
        }
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                status = ServerWeatherStatus.NotServer;
                return false;
            }
            var weather = WeatherSystem.Instance;
            if (weather is null || weather.WasCollected || !weather ||
                !weather.isActiveAndEnabled)
            {
                status = ServerWeatherStatus.WeatherUnavailable;
                return false;
            }
            var captured = new WeatherSnapshot(
                (int)weather.CurrentRainType,
                (int)weather.CloudStateValue,
                weather.IsSnowing,
                weather._rainBlocked);
            // The rain start time is rebuilt from its ticks into a managed TimeSpan. The snapshot
            // therefore holds values only, with no reference to game objects.
            snapshot = new PrecipitationTransitionSnapshot(
                captured,
                weather.RainDiceRoll,
                new TimeSpan(weather._rainStartTime._timeSpan.Ticks),
                weather._activeRainDurationSeconds,
                weather._baseTimeToWaitBeforeCheckingForRain);
            status = ServerWeatherStatus.Observed;
            return true;
        }
        catch (Exception exception)
        {
            status = ServerWeatherStatus.Failed;
            ReportFailure(exception);
            return false;
        }
    }

    private static ServerWeatherStatus CheckThread()
    {
        var owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0)
            return ServerWeatherStatus.Unavailable;
        if (Environment.CurrentManagedThreadId != owner)
            return ServerWeatherStatus.WrongThread;
        return ServerWeatherStatus.Ready;
    }

    /// <summary>
    /// The thread, enum and busy checks run before any game access; the rest sits inside the try.
    /// Clear skips the rain-block, seasons and rain-type checks. Example: Snow while _rainBlocked
    /// returns Blocked, but Clear continues to the remaining checks.
    /// </summary>
    private static ServerWeatherStatus CheckPrecipitationRequest(
        Precipitation precipitation,
        out WeatherSystem? weather)
    {
        weather = null;
        var readiness = CheckThread();
        if (readiness != ServerWeatherStatus.Ready)
            return readiness;
        // Only the four named members pass. An integer cast to Precipitation that matches none of
        // them is rejected here.
        if (precipitation != Precipitation.Clear &&
            precipitation != Precipitation.Rain &&
            precipitation != Precipitation.Storm &&
            precipitation != Precipitation.Snow)
            return ServerWeatherStatus.InvalidPrecipitation;
        if (_requestInProgress)
            return ServerWeatherStatus.Busy;

        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                return ServerWeatherStatus.NotServer;

            weather = WeatherSystem.Instance;
            if (weather is null || weather.WasCollected || !weather ||
                !weather.isActiveAndEnabled)
                return ServerWeatherStatus.WeatherUnavailable;
            if (precipitation != Precipitation.Clear && weather._rainBlocked)
                return ServerWeatherStatus.Blocked;

            var cloudManager = weather._cloudManager;
            if (cloudManager is null || cloudManager.WasCollected || !cloudManager ||
                !cloudManager.isActiveAndEnabled)
                return ServerWeatherStatus.WeatherUnavailable;
            if (precipitation != Precipitation.Clear)
            {
                var seasons = SeasonsManager.Instance;
                if (seasons is null || seasons.WasCollected || !seasons ||
                    !seasons.isActiveAndEnabled)
                    return ServerWeatherStatus.WeatherUnavailable;
            }

            // Replication is checked after the weather components, so a missing component is
            // reported as WeatherUnavailable before ReplicationUnavailable.
            if (!HasOwnedReplicationPublisher())
                return ServerWeatherStatus.ReplicationUnavailable;
            if (precipitation != Precipitation.Clear)
            {
                var rainTypes = WeatherSystem.GetRainTypes();
                if (rainTypes is null || rainTypes.WasCollected || !rainTypes)
                    return ServerWeatherStatus.WeatherUnavailable;
            }

            return ServerWeatherStatus.Ready;
        }
        catch (Exception exception)
        {
            ReportFailure(exception);
            return ServerWeatherStatus.Failed;
        }
    }

    /// <summary>
    /// Accepts each wind receiver that is a NetworkWeather, or else a CoopWeatherProxy. The
    /// publisher must be active, flagged as server, attached, owned by this peer and have a state.
    /// True only when exactly one distinct entity qualifies.
    /// </summary>
    private static bool HasOwnedReplicationPublisher()
    {
        var receivers = WindManager.Receivers;
        if (receivers == null || receivers.WasCollected) return false;

        var owners = new global::System.Collections.Generic.HashSet<IntPtr>();
        var enumerator = receivers.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var receiver = enumerator.Current;
            if (receiver == null || receiver.WasCollected) continue;

            NetworkWeather? native = receiver.TryCast<NetworkWeather>();
            CoopWeatherProxy? proxy =
                native is null ? receiver.TryCast<CoopWeatherProxy>() : null;
            // Both component types are cast through object to their shared
            // EntityBehaviour<IWeatherState> base, so the entity and state checks below apply to
            // whichever cast succeeded.
            EntityBehaviour<IWeatherState>? publisher =
                (EntityBehaviour<IWeatherState>?)(object?)native ??
                (EntityBehaviour<IWeatherState>?)(object?)proxy;
            if (publisher == null || publisher.WasCollected ||
                !publisher || !publisher.isActiveAndEnabled)
                continue;
            // _isServer is read from the concrete type, since each type carries its own field.
            var publisherIsServer = native is not null
                ? native._isServer
                : proxy!._isServer;
            if (!publisherIsServer) continue;

            var entity = publisher.entity;
            if (entity == null || entity.WasCollected || !entity ||
                !entity.isAttached || !entity.isOwner)
                continue;
            var state = publisher.state;
            if (state == null || state.WasCollected) continue;
            // Keyed by the entity's pointer, unlike the time receiver check, so two publishers on
            // one entity count as a single owner.
            owners.Add(entity.Pointer);
            if (owners.Count > 1) return false;
        }

        return owners.Count == 1;
    }

    /// <summary>
    /// Same one-shot, type-name-only logging as ServerTime, with a separate flag, so a clock
    /// failure does not silence weather failures.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            return;
        try
        {
            var bridge = Dortelio.Loader.RuntimeEntryPoint.LogSource;
            bridge?.LogWarning(
                $"Server weather access failed ({error.GetType().FullName}). Further weather failures will not be logged.");
        }
        catch { /* Diagnostics are best-effort only. */ }
    }
}

/// <summary>
/// An immutable record of the weather values read in one TryReadTransition call. ObservedAt is UTC
/// wall-clock time taken at construction, while RainStartGameTime is in game time.
/// </summary>
public sealed class PrecipitationTransitionSnapshot
{
    internal PrecipitationTransitionSnapshot(
        WeatherSnapshot weather,
        int rawRainDiceRoll,
        TimeSpan rainStartGameTime,
        float rawActiveRainDurationSeconds,
        float rawAutomaticCheckCountdownSeconds)
    {
        Weather = weather;
        RawRainDiceRoll = rawRainDiceRoll;
        RainStartGameTime = rainStartGameTime;
        RawActiveRainDurationSeconds = rawActiveRainDurationSeconds;
        RawAutomaticCheckCountdownSeconds = rawAutomaticCheckCountdownSeconds;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public WeatherSnapshot Weather { get; }
    public int RawRainDiceRoll { get; }
    /// <summary>
    /// Non-null only while clouds are growing and the raw roll lies between (int)Rain and (int)Snow
    /// inclusive. Example: GrowingClouds with a roll equal to (int)Storm yields Storm, and a roll
    /// below (int)Rain yields null. A null CloudState is compared as its default value.
    /// </summary>
    public Precipitation? PendingPrecipitation =>
        Weather.CloudState.GetValueOrDefault() == CloudState.GrowingClouds &&
        RawRainDiceRoll is >= (int)Precipitation.Rain and <= (int)Precipitation.Snow
            ? (Precipitation)RawRainDiceRoll
            : (Precipitation?)null;
    public TimeSpan RainStartGameTime { get; }
    public float RawActiveRainDurationSeconds { get; }
    public float RawAutomaticCheckCountdownSeconds { get; }
    public DateTimeOffset ObservedAt { get; }
}

public static class ServerPlayerSpawns
{
    /// <summary>
    /// The key under which PublishState registers each new state with the loader's service
    /// registry.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverPlayerSpawns";

    /// <summary>
    /// Set on the first InstallHarmonyPatches call, so later calls return at once even if the first
    /// attempt was disabled or failed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Recorded only when installation proceeds. QueueSpawnAssignment checks for Installed before
    /// comparing threads against it.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Send failures and guard failures use separate one-shot flags, so each category logs its
    /// first failure independently.
    /// </summary>
    private static int _reportedSendFailure;
    private static int _reportedGuardFailure;
    /// <summary>
    /// Starts as NotAttempted. PublishState replaces the whole object rather than mutating it.
    /// </summary>
    private static PlayerSpawnState _state = new PlayerSpawnState(
        PlayerSpawnHookStatus.NotAttempted,
        "The player-spawn authority guard has not been installed.");

    /// <summary>
    /// The current state of the player-spawn authority guard.
    /// </summary>
    public static PlayerSpawnState State => Volatile.Read(ref _state);

    /// <summary>
    /// Queues an event-only, per-player respawn-state assignment. This does
    /// not move a character; a later game respawn may consume the assignment.
    /// </summary>
    public static PlayerSpawnStatus QueueSpawnAssignment(
        ServerSession recipient,
        System.Numerics.Vector3 position,
        System.Numerics.Quaternion rotation)
    {
        if (State.Status != PlayerSpawnHookStatus.Installed ||
            !ServerSessions.HooksInstalled)
            return PlayerSpawnStatus.Unavailable;
        if (Environment.CurrentManagedThreadId !=
            Volatile.Read(ref _ownerThreadId))
            return PlayerSpawnStatus.WrongThread;
        // Non-finite coordinates are rejected before any network access.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) ||
            !float.IsFinite(position.Z))
            return PlayerSpawnStatus.InvalidPosition;
        if (!TryNormalizeRotation(rotation, out var normalizedRotation))
            return PlayerSpawnStatus.InvalidRotation;

        SetPlayerSpawnPoint? message = null;
        var queued = false;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                return PlayerSpawnStatus.NotServer;

            var connection = ServerSessions.ResolveCurrent(recipient);
            if (connection is null)
                return PlayerSpawnStatus.SessionUnavailable;

            var entity = MultiplayerUtilities.GetEntityFromBoltConnectionForServer(connection);
            if (entity is null || entity.WasCollected || !entity ||
                !entity.isAttached)
                return PlayerSpawnStatus.PlayerUnavailable;
            // The entity's source must be the very same connection, matched by pointer and
            // ConnectionId, so the message goes only to the player whose entity was found.
            var source = entity.source;
            if (source is null ||
                source.Pointer != connection.Pointer ||
                source.ConnectionId != connection.ConnectionId)
                return PlayerSpawnStatus.PlayerUnavailable;

            var playerState = entity.GetState<IPlayerState>();
            if (playerState is null || playerState.WasCollected)
                return PlayerSpawnStatus.RaceUnavailable;
            var rawRace = playerState.PlayerRace;
            // The race read from the player state must be a defined member of the race enum, and
            // it is copied unchanged into the message.
            if (!Enum.IsDefined((global::Sons.Wearable.Race.PlayerRace.Race)rawRace))
                return PlayerSpawnStatus.RaceUnavailable;

            // From here until queued is set, every early return leaves queued false, so the
            // finally block frees this message's storage.
            message = SetPlayerSpawnPoint.Create(connection, ReliabilityModes.ReliableOrdered);
            message.Position = new Vector3(position.X, position.Y, position.Z);
            message.Rotation = new Quaternion(
                normalizedRotation.X,
                normalizedRotation.Y,
                normalizedRotation.Z,
                normalizedRotation.W);
            message.Race = rawRace;

            // Session and entity are resolved again after the message is built, and both must
            // still match the first lookup. Example: if resolution now yields a connection with a
            // different ConnectionId, the result is SessionUnavailable and the message is freed
            // unsent.
            var postCheck = ServerSessions.ResolveCurrent(recipient);
            if (postCheck is null ||
                postCheck.Pointer != connection.Pointer ||
                postCheck.ConnectionId != connection.ConnectionId)
                return PlayerSpawnStatus.SessionUnavailable;
            var postEntity = MultiplayerUtilities.GetEntityFromBoltConnectionForServer(postCheck);
            if (postEntity is null || postEntity.WasCollected || !postEntity ||
                !postEntity.isAttached || postEntity.Pointer != entity.Pointer)
                return PlayerSpawnStatus.PlayerUnavailable;

            // This is set before Send so that an exception from Send reports
            // SendUncertain, and the finally block leaves the sent message's storage
            // alone.
            queued = true;
            message.Send();
            return PlayerSpawnStatus.Queued;
        }
        catch (Exception exception)
        {
            ReportSendFailure(exception);
            // An exception after queued was set may have come from Send itself, so it is reported
            // as SendUncertain instead of Failed.
            return queued ? PlayerSpawnStatus.SendUncertain : PlayerSpawnStatus.Failed;
        }
        finally
        {
            // Only unsent messages are freed here. A failure while freeing is reported through the
            // send-failure channel and not rethrown.
            if (message is not null && !queued)
            {
                try { message.FreeStorage(); }
                catch (Exception exception) { ReportSendFailure(exception); }
            }
        }
    }

    /// <summary>
    /// Runs at most once. Null support, or support not marked SafeForHarmonyPatches, publishes
    /// Disabled and adds a startup warning. Otherwise the state moves from Installing to Installed,
    /// or to Failed if registration throws.
    /// </summary>
    internal static void InstallHarmonyPatches(
        Dortelio.Loader.HarmonySupportSnapshot? support,
        Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            return;
        if (support is not { SafeForHarmonyPatches: true })
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(PlayerSpawnHookStatus.Disabled, detail);
            addStartupWarning?.Invoke(
                $"Player-spawn authority guard was not installed: {detail}");
            return;
        }

        // The owner thread is recorded before registration, so RouteDispatch has a value to
        // compare against as soon as the route is active.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(
            PlayerSpawnHookStatus.Installing,
            "Registering the player-spawn authority guard.");
        try { ServerDispatchGate.Register(DispatchRoute.PlayerSpawns); }
        catch (Exception exception)
        {
            PublishState(
                PlayerSpawnHookStatus.Failed,
                "Player-spawn authority guard registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke($"Player-spawn authority guard failed: {exception}");
            return;
        }

        PublishState(
            PlayerSpawnHookStatus.Installed,
            "Player-spawn authority guard registration succeeded. Multiplayer handling remains unverified.");
    }

    /// <summary>
    /// Events that are not SetPlayerSpawnPoint are forwarded untouched. Spawn events are rejected
    /// on the wrong thread, on a peer acting as server, on a peer that is not a client, or when
    /// reading authority throws. Otherwise they are forwarded only when raised by the current
    /// server connection. Example: on a client, a spawn event raised by any other connection is
    /// rejected.
    /// </summary>
    internal static DispatchVerdict RouteDispatch(Bolt.Event message)
    {
        var spawn = message.TryCast<SetPlayerSpawnPoint>();
        if (spawn is null)
            return DispatchVerdict.Forward;

        try
        {
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportGuardFailure(
                    "A player-spawn event ran outside the loader's game thread.");
                return DispatchVerdict.Reject;
            }

            var connection = message.RaisedBy;
            // A spawn event with no raising connection is forwarded without the server and client
            // checks.
            if (connection is null)
                return DispatchVerdict.Forward;
            if (!BoltNetwork.isRunning || BoltNetwork.isServer || !BoltNetwork.isClient)
                return DispatchVerdict.Reject;

            var server = BoltNetwork.server;
            return server is not null &&
                connection.Pointer == server.Pointer &&
                connection.ConnectionId == server.ConnectionId
                    ? DispatchVerdict.Forward
                    : DispatchVerdict.Reject;
        }
        catch (Exception exception)
        {
            ReportGuardFailure(
                $"Reading player-spawn authority failed ({exception.GetType().FullName}).");
            return DispatchVerdict.Reject;
        }
    }

    /// <summary>
    /// Shares the guard's one-shot flag, so a release failure and a rejected-event report together
    /// log at most once.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error) =>
        ReportGuardFailure(
            $"Releasing a rejected player-spawn event failed ({error.GetType().FullName}).");

    /// <summary>
    /// Rejects non-finite components and a zero-length quaternion. Otherwise it scales to unit
    /// length. The length is summed in double, so squaring large finite floats cannot overflow.
    /// Example: (0, 0, 0, 2) has a squared length of 4, an inverse length of 0.5, and becomes (0,
    /// 0, 0, 1).
    /// </summary>
    private static bool TryNormalizeRotation(
        System.Numerics.Quaternion rotation,
        out System.Numerics.Quaternion normalized)
    {
        normalized = default;
        if (!float.IsFinite(rotation.X) || !float.IsFinite(rotation.Y) ||
            !float.IsFinite(rotation.Z) || !float.IsFinite(rotation.W))
            return false;
        var lengthSquared =
            (double)rotation.X * rotation.X +
            (double)rotation.Y * rotation.Y +
            (double)rotation.Z * rotation.Z +
            (double)rotation.W * rotation.W;
        if (lengthSquared == 0.0)
            return false;
        var inverseLength = 1.0 / Math.Sqrt(lengthSquared);
        normalized = new System.Numerics.Quaternion(
            (float)(rotation.X * inverseLength),
            (float)(rotation.Y * inverseLength),
            (float)(rotation.Z * inverseLength),
            (float)(rotation.W * inverseLength));
        return true;
    }

    /// <summary>
    /// The same state instance is written to the volatile field and handed to the service registry
    /// under ServiceKey.
    /// </summary>
    private static void PublishState(PlayerSpawnHookStatus status, string detail)
    {
        var state = new PlayerSpawnState(status, detail);
        Volatile.Write(ref _state, state);
        Dortelio.Loader.Modding.SetService(ServiceKey, state);
    }

    /// <summary>
    /// Only the exception's type name is logged, and only for the first send failure.
    /// </summary>
    private static void ReportSendFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedSendFailure, 1) != 0)
            return;
        try
        {
            var bridge = Dortelio.Loader.RuntimeEntryPoint.LogSource;
            bridge?.LogWarning(
                $"Server spawn assignment failed ({error.GetType().FullName}). Further send failures will not be logged.");
        }
        catch { /* Diagnostics are best-effort only. */ }
    }

    /// <summary>
    /// Only the first guard failure's detail is logged; later details are dropped.
    /// </summary>
    private static void ReportGuardFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedGuardFailure, 1) != 0)
            return;
        try
        {
            var bridge = Dortelio.Loader.RuntimeEntryPoint.LogSource;
            bridge?.LogWarning(
                $"Player-spawn event rejected: {detail} Further guard failures will not be logged.");
        }
        catch { /* Diagnostics are best-effort only. */ }
    }
}

/// <summary>
/// An immutable status and detail pair. A new instance replaces the old one on each change, so a
/// reader never sees a status paired with another state's detail.
/// </summary>
public sealed class PlayerSpawnState
{
    internal PlayerSpawnState(PlayerSpawnHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public PlayerSpawnHookStatus Status { get; }
    public string Detail { get; }
}
