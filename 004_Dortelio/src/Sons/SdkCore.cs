/*
 * Tracks the game's scene, world and pause-menu state as an immutable GameState, republishes it as
 * a shared service after each change, and raises the matching events. Initialize runs once: it
 * refreshes the environment snapshot, registers menu providers and save subsystems, resets state
 * and publishes an initialization lifecycle event. Scene changes arrive through PublishScene. Each
 * Tick polls the local player and the pause menu and publishes only when a reading changes. State
 * writes happen under SyncRoot, and handlers are captured inside the lock but invoked after it is
 * released. A menu provider builds a cached status view of runtime versions and paths, rebuilt at
 * most every two seconds.
 */
using HarmonyLib;
using Dortelio.Loader;
using RedLoader;
using Sons.Gui;
using System;
using System.Collections.Concurrent;
using System.IO;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dortelio.Sons;

public static class GameRuntime
{
    public const string ApiVersion = "0.1";
    /// <summary>
    /// Key under which the current GameState is stored through Modding.SetService; every state
    /// change stores a new object under it.
    /// </summary>
    public const string StateServiceKey = "solmerel.sons.state";
    /// <summary>
    /// Key for the current EnvironmentSnapshot, replaced each time RefreshEnvironment runs.
    /// </summary>
    public const string EnvironmentServiceKey = "solmerel.sons.environment";
    /// <summary>
    /// The three scene names below are matched case-insensitively by ClassifyScene to produce the
    /// scene kinds.
    /// </summary>
    private const string TitleSceneName = "SonsTitleScene";
    private const string LoadingSceneName = "SonsMainLoading";
    private const string GameSceneName = "SonsMain";
    /// <summary>
    /// Guards _state and _environment and the capture of event handlers; the observation flags and
    /// the menu cache are read and written outside it.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static GameState _state = GameState.CreateUnknown();
    private static EnvironmentSnapshot _environment = EnvironmentSnapshot.CreateUnknown();
    /// <summary>
    /// Cached menu content, reused until _contentExpiresAt (a TickCount64 value in milliseconds);
    /// RefreshEnvironment clears it.
    /// </summary>
    private static MenuContentSnapshot? _content;
    private static long _contentExpiresAt;
    private static bool _initialized;
    /// <summary>
    /// Last LocalPlayer.IsInWorld reading; _hasObservedWorldState stays false until the first
    /// successful read, so that first read always publishes.
    /// </summary>
    private static bool _lastObservedWorldState;
    private static bool _hasObservedWorldState;
    /// <summary>
    /// Last published pause-menu reading; PublishPauseMenu sets these even when called directly, so
    /// the next poll compares against that publish.
    /// </summary>
    private static bool _lastObservedPauseState;
    private static bool _lastObservedPauseKnown;
    private static bool _hasObservedPauseState;

    /// <summary>
    /// Raised through Modding.Dispatch after SyncRoot is released; the other three events work the
    /// same way.
    /// </summary>
    public static event Action<LifecycleEvent>? Lifecycle;

    public static event Action<SceneEvent>? SceneChanged;

    public static event Action<WorldEvent>? WorldChanged;

    public static event Action<PauseMenuEvent>? PauseMenuChanged;

    /// <summary>
    /// Returns the current snapshot; because each change swaps in a new immutable GameState, a
    /// caller holding one sees a consistent set of values.
    /// </summary>
    public static GameState State
    {
        get
        {
            lock (SyncRoot)
                return _state;
        }
    }

    public static EnvironmentSnapshot Environment
    {
        get
        {
            lock (SyncRoot)
                return _environment;
        }
    }

    /// <summary>
    /// Each of these reads State once and compares the kind string that ClassifyScene assigned.
    /// </summary>
    public static bool IsTitleScene =>
        string.Equals(State.SceneKind, "Title", StringComparison.Ordinal);

    public static bool IsLoadingScene =>
        string.Equals(State.SceneKind, "Loading", StringComparison.Ordinal);

    public static bool IsGameScene =>
        string.Equals(State.SceneKind, "Game", StringComparison.Ordinal);

    public static bool IsInWorld => State.IsInWorld;

    /// <summary>
    /// The flag is set before any step runs, so a second call returns at once and a step that
    /// throws is not retried by calling again.
    /// </summary>
    internal static void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        RefreshEnvironment();
        RegisterMenuProvider();
        SaveData.RegisterMenuProvider();
        SaveLifecycle.Initialize();
        SaveRegistry.Initialize();
        // Resets scene, world and pause fields to their unknown values with all counters at zero,
        // so the lifecycle event below brings LifecycleEventCount to 1.
        SetState(GameState.CreateUnknown());
        MenuBridgeState.Initialize();
        PublishLifecycle("SolmeRelSonsInitialized");
    }

    /// <summary>
    /// The snapshot is built outside the lock and only the swap and service update are locked; save
    /// data and assets are then refreshed, and the menu cache is dropped so the next CreateContent
    /// rebuilds.
    /// </summary>
    internal static void RefreshEnvironment()
    {
        EnvironmentSnapshot snapshot = EnvironmentSnapshot.Create();
        lock (SyncRoot)
        {
            _environment = snapshot;
            Modding.SetService(EnvironmentServiceKey, _environment);
        }
        SaveData.Refresh();
        Assets.Refresh();
        _content = null;
    }

    /// <summary>
    /// The timestamp is taken before the lock and shared by the new state and the event. The
    /// handler is read inside the lock so dispatch runs on a stable delegate without SyncRoot held.
    /// </summary>
    internal static void PublishLifecycle(string name)
    {
        DateTimeOffset timestampUtc = DateTimeOffset.UtcNow;
        LifecycleEvent lifecycle = new LifecycleEvent(name, timestampUtc);
        Action<LifecycleEvent>? handler;
        lock (SyncRoot)
        {
            _state = _state.WithLifecycle(name, timestampUtc);
            Modding.SetService(StateServiceKey, _state);
            handler = Lifecycle;
        }

        // The channel name carries the event name, for example
        // "SolmeRelSons.Lifecycle.SolmeRelSonsInitialized".
        Modding.Dispatch(
            "SolmeRelSons.Lifecycle." + name,
            handler,
            lifecycle);
        RuntimeEntryPoint.RequestLoaderStateRefresh("sons-lifecycle-" + name);
    }

    /// <summary>
    /// The SceneEvent is always dispatched, but the stored state changes only for accepted phases,
    /// so SceneEventCount counts accepted phases rather than every event.
    /// </summary>
    internal static void PublishScene(string phase, int buildIndex, string sceneName)
    {
        string sceneKind = ClassifyScene(sceneName);
        DateTimeOffset timestampUtc = DateTimeOffset.UtcNow;
        SceneEvent scene;
        Action<SceneEvent>? handler;
        lock (SyncRoot)
        {
            // A phase other than "Loaded" is accepted only for the scene already stored (same
            // build index, name ignoring case) and only while its stored phase is not "Unloaded".
            // Example: with SonsMain stored as Loaded, an "Unloaded" for SonsTitleScene is
            // dispatched but leaves the state on SonsMain.
            bool sameScene = _state.BuildIndex == buildIndex && string.Equals(_state.SceneName, sceneName, StringComparison.OrdinalIgnoreCase);
            bool acceptsPhase = string.Equals(phase, "Loaded", StringComparison.OrdinalIgnoreCase) || (sameScene && !IsUnloadPhase(_state.ScenePhase));
            if (acceptsPhase)
            {
                _state = _state.WithScene(buildIndex, sceneName, sceneKind, phase, timestampUtc);
                Modding.SetService(StateServiceKey, _state);
            }
            scene = new SceneEvent(phase, buildIndex, sceneName, sceneKind, timestampUtc);
            handler = SceneChanged;
        }

        Modding.Dispatch("SolmeRelSons.SceneChanged", handler, scene);
        RuntimeEntryPoint.RequestLoaderStateRefresh("sons-scene-" + phase);
    }

    /// <summary>
    /// The finally block runs the world and pause polls even when a combat pump throws; the
    /// exception still propagates afterwards.
    /// </summary>
    internal static void Tick()
    {
        try
        {
            Combat.StrictCombatEquipmentCleanupPump.Tick();
            Combat.StrictCombatImpactParticles.Tick();
        }
        finally
        {
            ObserveWorldState();
            ObservePauseMenu();
        }
    }

    internal static void PublishPauseMenu(string phase, bool known, bool open)
    {
        DateTimeOffset timestampUtc = DateTimeOffset.UtcNow;
        PauseMenuEvent pause;
        Action<PauseMenuEvent>? handler;
        lock (SyncRoot)
        {
            _state = _state.WithPauseMenu(known, open, phase, timestampUtc);
            Modding.SetService(StateServiceKey, _state);
            pause = new PauseMenuEvent(phase, known, open, timestampUtc);
            handler = PauseMenuChanged;
        }
        // These flags are written after the lock is released, which keeps ObservePauseMenu from
        // publishing the same reading again on the next Tick.
        _hasObservedPauseState = true;
        _lastObservedPauseState = open;
        _lastObservedPauseKnown = known;
        Modding.Dispatch("SolmeRelSons.PauseMenuChanged", handler, pause);
        RuntimeEntryPoint.RequestLoaderStateRefresh("sons-pause-" + phase);
    }

    /// <summary>
    /// If reading LocalPlayer.IsInWorld throws, the tick is skipped without touching the flags.
    /// Example: the first readable value false publishes "Exited", and nothing more follows until
    /// it turns true.
    /// </summary>
    private static void ObserveWorldState()
    {
        bool isInWorld;
        try { isInWorld = LocalPlayer.IsInWorld; } catch { return; }
        if (_hasObservedWorldState && _lastObservedWorldState == isInWorld)
            return;
        _hasObservedWorldState = true;
        _lastObservedWorldState = isInWorld;
        PublishWorldState(isInWorld ? "Entered" : "Exited", isInWorld);
    }

    /// <summary>
    /// known means an instance exists; if IsActive throws, the menu counts as closed. A change in
    /// either known or open publishes, so an instance vanishing while closed publishes "Closed"
    /// with known false.
    /// </summary>
    internal static void ObservePauseMenu()
    {
        PauseMenu? instance;
        try { instance = PauseMenu._instance; } catch { return; }
        bool known = instance != null;
        bool open = false;
        if (known) { try { open = PauseMenu.IsActive; } catch { open = false; } }
        if (_hasObservedPauseState && _lastObservedPauseState == open && _lastObservedPauseKnown == known)
            return;
        PublishPauseMenu(open ? "Opened" : "Closed", known, open);
    }

    /// <summary>
    /// The WorldEvent copies the scene name and kind from the state as it stands inside the lock.
    /// </summary>
    private static void PublishWorldState(string phase, bool isInWorld)
    {
        DateTimeOffset timestampUtc = DateTimeOffset.UtcNow;
        WorldEvent world;
        Action<WorldEvent>? handler;
        lock (SyncRoot)
        {
            _state = _state.WithWorld(isInWorld, phase, timestampUtc);
            Modding.SetService(StateServiceKey, _state);
            world = new WorldEvent(phase, isInWorld, _state.SceneName, _state.SceneKind, timestampUtc);
            handler = WorldChanged;
        }

        Modding.Dispatch("SolmeRelSons.WorldChanged", handler, world);
        RuntimeEntryPoint.RequestLoaderStateRefresh("sons-world-" + phase);
    }

    /// <summary>
    /// A null argument falls back to a fresh unknown state.
    /// </summary>
    private static void SetState(GameState state)
    {
        lock (SyncRoot)
        {
            _state = state ?? GameState.CreateUnknown();
            Modding.SetService(StateServiceKey, _state);
        }
    }

    /// <summary>
    /// A null name or any name other than the three constants yields "Other".
    /// </summary>
    private static string ClassifyScene(string sceneName)
    {
        if (string.Equals(sceneName, TitleSceneName, StringComparison.OrdinalIgnoreCase))
            return "Title";
        if (string.Equals(sceneName, LoadingSceneName, StringComparison.OrdinalIgnoreCase))
            return "Loading";
        if (string.Equals(sceneName, GameSceneName, StringComparison.OrdinalIgnoreCase))
            return "Game";
        return "Other";
    }

    private static bool IsUnloadPhase(string phase)
    {
        return string.Equals(phase, "Unloaded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When registration returns false, the warning is skipped if no log source exists;
    /// RuntimeStateStatus is initialized either way.
    /// </summary>
    private static void RegisterMenuProvider()
    {
        if (!MenuRegistry.RegisterOrUpdateBuiltInProvider(new Provider()))
            RuntimeEntryPoint.LogSource?.LogWarning("Dortelio SDK environment provider could not be registered.");
        RuntimeStateStatus.Initialize();
    }

    /// <summary>
    /// The cache check is done without the lock. On a miss, RefreshEnvironment also refreshes save
    /// data and assets. Example: content built at tick 10,000 is reused through tick 11,999 and
    /// rebuilt at 12,000.
    /// </summary>
    private static MenuContentSnapshot CreateContent()
    {
        MenuContentSnapshot? cached = _content;
        if (cached != null && System.Environment.TickCount64 < _contentExpiresAt)
            return cached;

        RefreshEnvironment();
        EnvironmentSnapshot snapshot = Environment;
        cached = new MenuContentSnapshot(
            "Sons Environment",
            "Sons runtime, game, and path environment state.",
            new[]
            {
                CreateRuntimeSection(snapshot),
                CreatePathSection(snapshot),
                CreateCompatibilityPathSection(snapshot)
            });
        _content = cached;
        _contentExpiresAt = System.Environment.TickCount64 + 2000L;
        return cached;
    }

    /// <summary>
    /// Game Version shows PENDING while the game gives no version string; the dedicated-server row
    /// is READY on a normal client and INFO on a dedicated server.
    /// </summary>
    private static MenuSectionSnapshot CreateRuntimeSection(EnvironmentSnapshot snapshot)
    {
        return new MenuSectionSnapshot(
            "Runtime",
            new[]
            {
                Row("Service", EnvironmentServiceKey, "READY", "Public Dortelio SDK environment service."),
                Row("Loader", snapshot.LoaderVersion, "INFO", "Dortelio Loader version."),
                Row(".NET Runtime", snapshot.DotnetRuntimeVersion, "INFO", "CoreCLR runtime visible to Dortelio."),
                Row("Unity", snapshot.UnityVersion, "INFO", "Unity runtime version reported by the game."),
                Row("Product", Display(snapshot.UnityProductName), "INFO", Display(snapshot.UnityProductVersion)),
                Row("Game Version", Display(snapshot.SonsGameVersion), string.IsNullOrWhiteSpace(snapshot.SonsGameVersion) ? "PENDING" : "INFO", "Sons version string when exposed by the game."),
                Row("Dedicated Server", snapshot.IsDedicatedServer ? "Yes" : "No", snapshot.IsDedicatedServer ? "INFO" : "READY", "Executable classification.")
            });
    }

    /// <summary>
    /// Only the game executable is checked as a file; every other entry is checked as a directory.
    /// </summary>
    private static MenuSectionSnapshot CreatePathSection(EnvironmentSnapshot snapshot)
    {
        return new MenuSectionSnapshot(
            "Dortelio Paths",
            new[]
            {
                PathRow("Game Root", snapshot.GameRootDirectory, false),
                PathRow("Game Executable", snapshot.GameExecutablePath, true),
                PathRow("Unity Data", snapshot.UnityDataDirectory, false),
                PathRow("Persistent Data", snapshot.PersistentDataDirectory, false),
                PathRow("Game Saves", snapshot.SaveDataDirectory, false),
                PathRow("Dortelio Root", snapshot.DortelioRootDirectory, false),
                PathRow("Dortelio Runtime", snapshot.DortelioRuntimeDirectory, false),
                PathRow("Dortelio Mods", snapshot.DortelioModsDirectory, false),
                PathRow("Dortelio UserData", snapshot.DortelioUserDataDirectory, false)
            });
    }

    private static MenuSectionSnapshot CreateCompatibilityPathSection(EnvironmentSnapshot snapshot)
    {
        return new MenuSectionSnapshot(
            "Compatibility Paths",
            new[]
            {
                PathRow("Legacy Mods", snapshot.LegacyModsDirectory, false),
                PathRow("Legacy Libs", snapshot.LegacyLibsDirectory, false),
                PathRow("Legacy UserData", snapshot.LegacyUserDataDirectory, false),
                PathRow("Legacy Blueprints", snapshot.LegacyBlueprintsDirectory, false),
                PathRow("Streaming Assets", snapshot.StreamingAssetsDirectory, false),
                PathRow("Unity Game Data", snapshot.UnityGameDataDirectory, false),
                PathRow("Runtime Compatibility", snapshot.DortelioRuntimeCompatibilityDirectory, false)
            });
    }

    /// <summary>
    /// Status is PENDING for a blank path, READY when it exists, and CHECK when it is missing or
    /// the existence check throws; the row shows the short name, with the full path as the detail.
    /// </summary>
    private static MenuRowSnapshot PathRow(string label, string path, bool file)
    {
        bool exists = false;
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                exists = file ? File.Exists(path) : Directory.Exists(path);
            }
            catch
            {
                exists = false;
            }
        }

        return Row(
            label,
            ShortPath(path),
            string.IsNullOrWhiteSpace(path) ? "PENDING" : exists ? "READY" : "CHECK",
            path);
    }

    /// <summary>
    /// Adapter registered with MenuRegistry; its CreateContent delegates to the cached builder
    /// above.
    /// </summary>
    private sealed class Provider : IMenuContentProvider
    {
        public string Id => "solmerel.menu.sons.environment";
        public string DisplayName => "Sons Environment";
        public string Kind => "status";
        public int Priority => 718;
        public string Source => "Dortelio Loader";
        public string Description => "Show Sons environment paths and runtime state.";
        public bool RequiresAuthorization => false;
        public bool Enabled => true;

        public MenuContentSnapshot CreateContent()
        {
            return GameRuntime.CreateContent();
        }
    }

    private static string Display(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Unknown" : value!;
    }

    /// <summary>
    /// Trailing separators are trimmed first so a directory path yields its last folder, e.g.
    /// "C:/Game/Mods/" gives "Mods". A root such as "/" trims to empty, so the full path is
    /// returned.
    /// </summary>
    private static string ShortPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "Unavailable";

        string fileName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(fileName) ? path : fileName;
    }

    private static MenuRowSnapshot Row(string label, string value, string status, string? detail)
    {
        return new MenuRowSnapshot(label, value, status, detail);
    }
}

/// <summary>
/// Immutable state record: each With method copies every field, replaces one group, increments that
/// group's counter and sets the new timestamp.
/// </summary>
public sealed class GameState
{
    private GameState(
        int buildIndex,
        string? sceneName,
        string sceneKind,
        string scenePhase,
        bool isInWorld,
        string worldPhase,
        bool pauseMenuKnown,
        bool pauseMenuOpen,
        string pauseMenuPhase,
        string? lastLifecycleName,
        int lifecycleEventCount,
        int sceneEventCount,
        int worldEventCount,
        int pauseMenuEventCount,
        DateTimeOffset timestampUtc)
    {
        BuildIndex = buildIndex;
        SceneName = sceneName;
        SceneKind = sceneKind;
        ScenePhase = scenePhase;
        IsInWorld = isInWorld;
        WorldPhase = worldPhase;
        PauseMenuKnown = pauseMenuKnown;
        PauseMenuOpen = pauseMenuOpen;
        PauseMenuPhase = pauseMenuPhase;
        LastLifecycleName = lastLifecycleName;
        LifecycleEventCount = lifecycleEventCount;
        SceneEventCount = sceneEventCount;
        WorldEventCount = worldEventCount;
        PauseMenuEventCount = pauseMenuEventCount;
        TimestampUtc = timestampUtc;
    }

    public int BuildIndex { get; }
    public string? SceneName { get; }
    public string SceneKind { get; }
    public string ScenePhase { get; }
    public bool IsInWorld { get; }
    public string WorldPhase { get; }
    public bool PauseMenuKnown { get; }
    public bool PauseMenuOpen { get; }
    public string PauseMenuPhase { get; }
    public string? LastLifecycleName { get; }
    public int LifecycleEventCount { get; }
    public int SceneEventCount { get; }
    public int WorldEventCount { get; }
    public int PauseMenuEventCount { get; }
    public DateTimeOffset TimestampUtc { get; }

    /// <summary>
    /// Build index -1, a null scene name, "Unknown" phases and kinds, and zero counters mark a
    /// state before any event.
    /// </summary>
    internal static GameState CreateUnknown()
    {
        return new GameState(
            -1,
            null,
            "Unknown",
            "Unknown",
            false,
            "Unknown",
            false,
            false,
            "Unknown",
            null,
            0,
            0,
            0,
            0,
            DateTimeOffset.UtcNow);
    }

    internal GameState WithLifecycle(string name, DateTimeOffset timestampUtc)
    {
        return new GameState(
            BuildIndex,
            SceneName,
            SceneKind,
            ScenePhase,
            IsInWorld,
            WorldPhase,
            PauseMenuKnown,
            PauseMenuOpen,
            PauseMenuPhase,
            name,
            LifecycleEventCount + 1,
            SceneEventCount,
            WorldEventCount,
            PauseMenuEventCount,
            timestampUtc);
    }

    /// <summary>
    /// Only the scene fields change; world and pause-menu values carry over from the previous
    /// state.
    /// </summary>
    internal GameState WithScene(int buildIndex, string sceneName, string sceneKind, string phase, DateTimeOffset timestampUtc)
    {
        return new GameState(
            buildIndex,
            sceneName,
            sceneKind,
            phase,
            IsInWorld,
            WorldPhase,
            PauseMenuKnown,
            PauseMenuOpen,
            PauseMenuPhase,
            LastLifecycleName,
            LifecycleEventCount,
            SceneEventCount + 1,
            WorldEventCount,
            PauseMenuEventCount,
            timestampUtc);
    }

    internal GameState WithWorld(bool isInWorld, string phase, DateTimeOffset timestampUtc)
    {
        return new GameState(
            BuildIndex,
            SceneName,
            SceneKind,
            ScenePhase,
            isInWorld,
            phase,
            PauseMenuKnown,
            PauseMenuOpen,
            PauseMenuPhase,
            LastLifecycleName,
            LifecycleEventCount,
            SceneEventCount,
            WorldEventCount + 1,
            PauseMenuEventCount,
            timestampUtc);
    }

    /// <summary>
    /// Stores the known and open flags as passed; a phase of "Closed" can therefore go with known
    /// false.
    /// </summary>
    internal GameState WithPauseMenu(bool known, bool open, string phase, DateTimeOffset timestampUtc)
    {
        return new GameState(
            BuildIndex,
            SceneName,
            SceneKind,
            ScenePhase,
            IsInWorld,
            WorldPhase,
            known,
            open,
            phase,
            LastLifecycleName,
            LifecycleEventCount,
            SceneEventCount,
            WorldEventCount,
            PauseMenuEventCount + 1,
            timestampUtc);
    }
}

public sealed class LifecycleEvent
{
    internal LifecycleEvent(string name, DateTimeOffset timestampUtc)
    {
        Name = name;
        TimestampUtc = timestampUtc;
    }

    public string Name { get; }
    public DateTimeOffset TimestampUtc { get; }
}

/// <summary>
/// Carries the phase as reported, even when PublishScene did not accept it into the state.
/// </summary>
public sealed class SceneEvent
{
    internal SceneEvent(string phase, int buildIndex, string sceneName, string sceneKind, DateTimeOffset timestampUtc)
    {
        Phase = phase;
        BuildIndex = buildIndex;
        SceneName = sceneName;
        SceneKind = sceneKind;
        TimestampUtc = timestampUtc;
    }

    public string Phase { get; }
    public int BuildIndex { get; }
    public string SceneName { get; }
    public string SceneKind { get; }
    public DateTimeOffset TimestampUtc { get; }
}

/// <summary>
/// SceneName is nullable because a world change can arrive before any scene has been accepted.
/// </summary>
public sealed class WorldEvent
{
    internal WorldEvent(string phase, bool isInWorld, string? sceneName, string sceneKind, DateTimeOffset timestampUtc)
    {
        Phase = phase;
        IsInWorld = isInWorld;
        SceneName = sceneName;
        SceneKind = sceneKind;
        TimestampUtc = timestampUtc;
    }

    public string Phase { get; }
    public bool IsInWorld { get; }
    public string? SceneName { get; }
    public string SceneKind { get; }
    public DateTimeOffset TimestampUtc { get; }
}

public sealed class PauseMenuEvent
{
    internal PauseMenuEvent(string phase, bool known, bool open, DateTimeOffset timestampUtc)
    {
        Phase = phase;
        Known = known;
        Open = open;
        TimestampUtc = timestampUtc;
    }

    public string Phase { get; }
    public bool Known { get; }
    public bool Open { get; }
    public DateTimeOffset TimestampUtc { get; }
}
