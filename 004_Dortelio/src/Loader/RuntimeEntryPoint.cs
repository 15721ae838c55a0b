/*
 * Boots the mod-loading runtime inside a BepInEx IL2CPP host, allowing at most one successful
 * start per process. LoadCore moves a locked state from NotStarted to Starting, then runs a fixed
 * sequence: runtime services, assembly resolution, RedLoader compatibility layers and hosted
 * RedLoader mods, BepInEx plugins, the Sons SDK lifecycle, many groups of Harmony hooks, and
 * finally native mods, before it marks the state Ready. Warnings raised at any stage pass through
 * AddStartupWarning into one shared list, the modding surface and the log, and that list is
 * written out with the loader state. Any exception marks the state Failed, shuts some services
 * down, reports the failure and is rethrown, so every later start attempt is refused. TraceCompat
 * appends timestamped progress lines to a file under the game root throughout.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Dortelio.Sons;
using Dortelio.Sons.Combat;
using RedLoader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Dortelio.Loader;

internal static class RuntimeEntryPoint
{
    public const string PluginGuid = "com.solmerel.sotf.endnightloader";
    public const string PluginName = "Dortelio Loader Core";
    /// <summary>
    /// Version is passed to LoaderRuntime.Initialize when runtime services start.
    /// </summary>
    public const string Version = "0.4.2-net11-preview";

    /// <summary>
    /// Both variables are read through IsTruthy when the Harmony support snapshot is published, and
    /// both names are quoted in the warning shown when the menu patches stay off.
    /// </summary>
    private const string EnableSonsMenuHarmonyEnvVar = "SOLMEREL_ENABLE_SONS_MENU_HARMONY";
    private const string DisableSonsMenuHarmonyEnvVar = "SOLMEREL_DISABLE_SONS_MENU_HARMONY";

    /// <summary>
    /// Assigned under StartupSync before any startup step runs, so it stays null until the first
    /// LoadCore call; LogStartupMessage tolerates null, and the failure report relies on it already
    /// being set.
    /// </summary>
    internal static ManualLogSource? LogSource;
    /// <summary>
    /// Passed by reference to the compatibility installers, which can read the flag and set it.
    /// </summary>
    private static bool _redLoaderLogBridgeInstalled;
    private static bool _redLoaderCompatibilityPatchesInstalled;
    /// <summary>
    /// Set before the menu patches are attempted, so a second call returns early even if some of
    /// those patches failed.
    /// </summary>
    private static bool _sonsMenuHarmonyInstalled;
    /// <summary>
    /// Appended by AddStartupWarning and never cleared; the same list is passed to readiness,
    /// failure reporting and every loader state write or refresh.
    /// </summary>
    private static readonly List<string> StartupWarnings = new();
    /// <summary>
    /// Guards only _startupState and _startupFailure, so the check-and-set in LoadCore is atomic.
    /// </summary>
    private static readonly object StartupSync = new();
    /// <summary>
    /// Guards the trace writer and its disabled flag, so lines from different threads are not
    /// interleaved.
    /// </summary>
    private static readonly object TraceSync = new();
    private static StartupState _startupState = StartupState.NotStarted;
    /// <summary>
    /// Kept so that later start attempts can attach it as the inner exception of their refusal.
    /// </summary>
    private static Exception? _startupFailure;
    private static Harmony? _sonsMenuHarmony;
    /// <summary>
    /// Assigned in InitializeRuntimeServices, and every hook installer below receives it, so it
    /// must be published before any hook is installed.
    /// </summary>
    private static HarmonySupportSnapshot _harmonySupportState;
    private static StreamWriter? _traceWriter;
    /// <summary>
    /// Once any trace write or file open fails, this stays true for the rest of the process and
    /// tracing stops.
    /// </summary>
    private static bool _traceUnavailable;

    /// <summary>
    /// True only after the whole startup sequence has succeeded, not while it is still running.
    /// </summary>
    internal static bool StartupCompleted
    {
        get
        {
            lock (StartupSync)
            {
                return _startupState == StartupState.Ready;
            }
        }
    }

    /// <summary>
    /// Also true while the state is Starting, because mods and plugins are loaded partway through
    /// LoadCore, before the state becomes Ready.
    /// </summary>
    internal static bool PluginLoadingAvailable
    {
        get
        {
            lock (StartupSync)
            {
                return _startupState == StartupState.Starting
                    || _startupState == StartupState.Ready;
            }
        }
    }

    /// <summary>
    /// Environment variable names exposed to other code; nothing in this class reads them.
    /// </summary>
    internal static string EnableRedLoaderModsEnvironmentVariableName => "SOLMEREL_ENABLE_REDLOADER_MODS";
    internal static string RedLoaderModAllowlistEnvironmentVariableName => "SOLMEREL_REDLOADER_MOD_ALLOWLIST";
    internal static string UseUpstreamRedLoaderBootstrapEnvironmentVariableName => "SOLMEREL_USE_UPSTREAM_REDLOADER_BOOTSTRAP";
    internal static string EnableRedLoaderModsButtonEnvironmentVariableName => "SOLMEREL_ENABLE_REDLOADER_MOD_BUTTON";

    /// <summary>
    /// Entry point without a Plugin instance; LoadCore creates one only if it has to register
    /// itself with the chainloader.
    /// </summary>
    internal static void Load(ManualLogSource log)
    {
        LoadCore(log, plugin: null);
    }

    internal static void LoadPlugin(Plugin plugin)
    {
        LoadCore(plugin.Log, plugin);
    }

    private static void LoadCore(ManualLogSource log, Plugin? plugin)
    {
        // Checked before the state lock, so a null log cannot leave the state stuck at Starting.
        ArgumentNullException.ThrowIfNull(log);

        // Checking and setting the state under one lock means that a second, concurrent caller
        // sees Starting and throws rather than running the sequence twice.
        lock (StartupSync)
        {
            switch (_startupState)
            {
                // A repeat call after a successful start returns silently.
                case StartupState.Ready:
                    return;
                case StartupState.Starting:
                    throw new InvalidOperationException("Dortelio Loader Core startup is already in progress.");
                // A failed start is never retried in the same process; the stored exception
                // becomes the inner exception here.
                case StartupState.Failed:
                    throw new InvalidOperationException(
                        "Dortelio Loader Core startup previously failed. Restart the game before trying again.",
                        _startupFailure);
                default:
                    _startupState = StartupState.Starting;
                    LogSource = log;
                    break;
            }
        }

        LoadedMods.Initialize();
        // The elapsed time is recorded as the total load duration on both the success path and the
        // failure path.
        Stopwatch loadStopwatch = Stopwatch.StartNew();
        // Both stay null unless the loader had to create the chainloader itself; the success path
        // uses them to announce the plugin, and the catch block uses them to withdraw it.
        BepInExRegistry? bepInExRegistry = null;
        PluginInfo? registeredPlugin = null;

        try
        {
            TraceCompat("RuntimeEntryPoint.LoadCore entered");
            ManagedEnumerator.InstallBepInEx();
            // When the host has created no chainloader, the loader installs its own registry in
            // its place and opens a core plugin entry, creating a Plugin from the log if none was
            // passed in; that entry is only announced as loaded after the state is Ready.
            if (IL2CPPChainloader.Instance is null)
            {
                bepInExRegistry = new BepInExRegistry(AddStartupWarning);
                IL2CPPChainloader.Instance = bepInExRegistry;
                registeredPlugin = bepInExRegistry.BeginCorePlugin();
                plugin ??= new Plugin(log);
                bepInExRegistry.BeforeLoad(registeredPlugin, typeof(Plugin).Assembly, plugin);
            }
            // Timings must be initialized before the first Mark or Measure call below.
            Timings.Initialize();
            Timings.Mark("loader", "load-entered", ".NET " + Environment.Version);
            // This has to run before any hook installation, because it publishes the Harmony
            // support snapshot that InstallHooks and the other installers pass on.
            InitializeRuntimeServices();
            WarningCapture.Initialize(AddStartupWarning);
            UnityLogSource.Install(AddStartupWarning);
            TraceCompat("AssemblyResolver.Install");
            // Measure returns a scope whose disposal at the end of the using block records how
            // long that block took.
            using (Timings.Measure("loader.bootstrap", "assembly-resolver"))
            {
                AssemblyResolver.Install(log);
            }
            InstallHooks("sons-settings-startup", SettingsStartup.InstallHarmonyPatches);
            TraceCompat("CompatibilityDependencies.Publish");
            using (Timings.Measure("loader.bootstrap", "compatibility-dependencies"))
            {
                CompatibilityDependencies.Publish(AddStartupWarning);
            }
            TraceCompat("LegacyRedLoaderCompatibility.SetExecutablePath");
            using (Timings.Measure("loader.bootstrap", "environment-paths"))
            {
                LegacyRedLoaderCompatibility.SetExecutablePath(Paths.ExecutablePath);
            }
            TraceCompat("LegacyRedLoaderCompatibility.InitializeCompatibilityDrivers");
            LegacyRedLoaderCompatibility.InitializeCompatibilityDrivers();
            TraceCompat("InstallRedLoaderCompatibilityPatches");
            LegacyRedLoaderCompatibilityPatches.InstallRedLoaderCompatibilityPatches(
                AddStartupWarning,
                ref _redLoaderCompatibilityPatchesInstalled);
            TraceCompat("LegacyRedLoaderCompatibility.TryInitializeCorePreferences");
            using (Timings.Measure("loader.bootstrap", "core-preferences"))
            {
                LegacyRedLoaderCompatibility.TryInitializeCorePreferences(AddStartupWarning);
            }
            TraceCompat("ConfigSystem.Load");
            using (Timings.Measure("loader.bootstrap", "config-system"))
            {
                LegacyRedLoaderCompatibility.TryInitializeConfigSystem(AddStartupWarning);
            }
            TraceCompat("InstallRedLoaderLogBridge");
            LegacyRedLoaderCompatibility.InstallLogBridge(
                ref _redLoaderLogBridgeInstalled,
                LogSource,
                AddStartupWarning);
            TraceCompat("TryInitializeRedLoaderUnitySupport");
            // When Unity task callbacks are available, the scene hooks here and the driver below
            // are skipped, and native mods are deferred because the loader owns no driver.
            bool useUnityTaskCallbacks;
            using (Timings.Measure("loader.unity", "native-support-probe"))
            {
                useUnityTaskCallbacks =
                    LegacyRedLoaderCompatibility.TryInitializeUnitySupport(AddStartupWarning);
            }
            TraceCompat("TryInitializeRedLoaderUnitySupport returned " + useUnityTaskCallbacks);
            TraceCompat("TryInitializeRedLoaderSupportModule");
            // This result is only written to the trace.
            bool useReducedCompatibilityStartup =
                LegacyRedLoaderCompatibility.TryInitializeSupportModule(AddStartupWarning);
            TraceCompat("TryInitializeRedLoaderSupportModule returned " + useReducedCompatibilityStartup);
            if (!useUnityTaskCallbacks)
            {
                TraceCompat("InstallSceneHooks");
                using (Timings.Measure("loader.unity", "scene-hooks-install"))
                {
                    UnityLifecycle.InstallSceneHooks(AddStartupWarning);
                }
                TraceCompat("InstallSceneHooks returned");
            }
            TraceCompat("Creating SdkEntryPoint");
            // One SDK entry point is created before the mods load, so that LoadMods and the later
            // InitializeSonsSdkAfterUnity work on the same instance.
            SonsSdk.SdkEntryPoint sdkEntryPoint = LegacyLifecycleBridge.CreateSdkEntryPoint();
            TraceCompat("LegacyLifecycleBridge.PublishPreModsLoaded");
            LegacyLifecycleBridge.PublishPreModsLoaded();
            TraceCompat("LoadRedLoaderMods");
            RedLoaderHostResult legacyResult;
            using (Timings.Measure("loader.redloader", "mod-discovery-hosting"))
            {
                legacyResult =
                    LegacyRedLoaderCompatibility.LoadMods(sdkEntryPoint, AddStartupWarning);
            }
            // The RedLoader hosting result feeds the loader state, shim state, hosted-mod patches,
            // type registration, mod inventory and readiness counts that follow.
            LoaderState.SetRedLoaderHostState(legacyResult.CreateState());
            LegacyRedLoaderCompatibility.PublishRedLoaderShimState(legacyResult);
            LegacyRedLoaderCompatibilityPatches.InstallHostedModCompatibilityPatches(
                legacyResult,
                AddStartupWarning);
            AxelCompatibility.Install(legacyResult, AddStartupWarning);
            SaveLifecycle.RefreshLegacySonsSdkRelay();
            TraceCompat(
                "LoadRedLoaderMods returned " +
                legacyResult.HostedCount +
                " mod(s) in " +
                legacyResult.Mode +
                " mode");
            TraceCompat("RegisterHostedModTypes");
            using (Timings.Measure("loader.redloader", "register-hosted-types"))
            {
                LegacyRedLoaderCompatibility.RegisterHostedModTypes(
                    legacyResult,
                    AddStartupWarning);
            }
            TraceCompat("LoadBepInExPlugins");
            // The inventory is built from the game root, the plugin folder and the hosted
            // RedLoader mods, and the same object is later handed to BepInEx plugin hosting and to
            // native mod loading.
            ModInventoryState modInventory =
                ModInventoryScanner.Create(
                    Paths.GameRootPath,
                    Paths.PluginPath,
                    legacyResult.HostedMods);
            using (Timings.Measure("loader.bepinex", "plugin-hosting"))
            {
                BepInExPluginHostResult bepInExPluginResult =
                    BepInExPluginHost.LoadPlugins(
                        modInventory,
                        AddStartupWarning);
                LoaderState.SetBepInExPluginHostState(bepInExPluginResult.CreateState());
                TraceCompat(
                    "LoadBepInExPlugins returned " +
                    bepInExPluginResult.LoadedThisRunCount +
                    " plugin(s)");
            }
            TraceCompat("LegacyLifecycleBridge.PublishApplicationStart");
            using (Timings.Measure("loader.lifecycle", "application-start"))
            {
                LegacyLifecycleBridge.PublishApplicationStart();
            }
            // Runs after the application-start event is published and before the SDK is
            // initialized against the same entry point and hosting result.
            LegacyLifecycleBridge.PreparePostUnityCompatibility();
            LegacyLifecycleBridge.InitializeSonsSdkAfterUnity(
                sdkEntryPoint,
                legacyResult,
                AddStartupWarning);
            TraceCompat("ApplyEntrypointlessModPorts");
            using (Timings.Measure("loader.compatibility", "entrypointless-mod-ports"))
            {
                EntrypointlessModPorts.Apply(AddStartupWarning);
            }
            // The loader creates its own driver only when Unity task callbacks are unavailable;
            // native mods are told the same thing later through ownedDriverActive.
            if (!useUnityTaskCallbacks)
            {
                TraceCompat("CreateDriver");
                using (Timings.Measure("loader.unity", "driver-create"))
                {
                    UnityLifecycle.CreateDriver();
                }
                TraceCompat("CreateDriver returned");
            }
            TraceCompat("InstallSonsMenuHarmony");
            using (Timings.Measure("loader.sons-menu", "harmony-install"))
            {
                InstallSonsMenuHarmony();
            }
            TraceCompat("InstallSonsMenuHarmony returned");
            InstallHooks("sons-save", SaveLifecycle.InstallHarmonyPatches);
            // These checks only add warnings; each hook installer receives the same support
            // snapshot and decides for itself what to install.
            if (GameBuild.IsDedicatedServer)
            {
                AddStartupWarning(
                    "Dedicated server build: only the server-core Sons SDK hooks reviewed for it are on; player-simulation hooks stay off.");
            }
            else if (!GameBuild.IsRecognized)
            {
                AddStartupWarning(
                    "This game build is not the one the Sons SDK hooks were qualified on, so build-specific hooks stay off.");
            }
            TraceCompat("InitializeSonsServerWorld");
            // The server read and state services are initialized before their Harmony hooks are
            // installed further down.
            ServerWorld.Initialize();
            TraceCompat("InitializeSonsServerRoles");
            ServerRoles.Initialize();
            TraceCompat("InitializeSonsEnvironmentReads");
            EnvironmentReads.Initialize();
            TraceCompat("InitializeSonsWorldLocatorReads");
            WorldLocatorReads.Initialize();
            TraceCompat("InitializeSonsLocatorRecordReads");
            LocatorRecordReads.Initialize();
            TraceCompat("InitializeSonsServerSaves");
            ServerSaves.Initialize();
            TraceCompat("InitializeSonsServerTime");
            ServerTime.Initialize();
            TraceCompat("InitializeSonsServerWeather");
            ServerWeather.Initialize();
            TraceCompat("InitializeSonsServerInventory");
            ServerInventory.Initialize();
            TraceCompat("InitializeSonsServerAdmission");
            ServerAdmission.Initialize();
            TraceCompat("InitializeSonsControlTransport");
            ControlTransport.Initialize(_harmonySupportState, AddStartupWarning);
            ClientEnrollment.Initialize(_harmonySupportState);
            ModAdmission.Initialize();
            Datagrams.Initialize(_harmonySupportState);
            ModuleStorage.Initialize(_harmonySupportState, AddStartupWarning);
            StrictCombatLifeHooks.Initialize(_harmonySupportState, AddStartupWarning);
            StrictCombatWeaponHooks.Initialize(_harmonySupportState, AddStartupWarning);
            StrictCombatRebreatherHooks.Initialize(_harmonySupportState, AddStartupWarning);
            StrictCombatArmourHooks.Initialize(_harmonySupportState, AddStartupWarning);
            TraceCompat("InstallSonsServerSessionsHarmony");
            // One timing scope covers this whole group of installers, and some of them also get
            // their own nested scopes.
            using (Timings.Measure("loader.sons-server-sessions", "harmony-install"))
            {
                ServerSessions.InstallHarmonyPatches(_harmonySupportState, AddStartupWarning);
                ServerWorld.InstallPlayerIdentityHooks(_harmonySupportState, AddStartupWarning);
                PlayerRoles.Install(_harmonySupportState, AddStartupWarning);
                using (Timings.Measure("loader.player-carrier", "harmony-install"))
                {
                    PlayerCarrier.Install(_harmonySupportState, AddStartupWarning);
                }
                using (Timings.Measure("loader.player-lifecycle", "harmony-install"))
                {
                    PlayerLifecycle.Install(_harmonySupportState, AddStartupWarning);
                }
                using (Timings.Measure("loader.inventory-enforcement", "harmony-install"))
                {
                    PlayerInventoryEnforcement.InstallHarmonyPatches(_harmonySupportState, AddStartupWarning);
                }
                PlayerLifePresentation.Install(_harmonySupportState, AddStartupWarning);
                PlayerArmourSource.Install(_harmonySupportState, AddStartupWarning);
                using (Timings.Measure("loader.cart-lifecycle", "harmony-install"))
                {
                    VehiclePreservation.InstallCartLifecycleHooks(_harmonySupportState, AddStartupWarning);
                }
                using (Timings.Measure("loader.player-movement", "harmony-install"))
                {
                    PlayerClientMovement.Install(_harmonySupportState, AddStartupWarning);
                }
                LocalPlayerReads.InstallMovementDefaults(_harmonySupportState, AddStartupWarning);
                PlayerInventoryEnforcement.InstallHeldOnlyHooks(_harmonySupportState, AddStartupWarning);
                PlayerInventoryEnforcement.InstallPowerPatches(_harmonySupportState, AddStartupWarning);
                PlayerInventoryEnforcement.InstallCraftingPatches(_harmonySupportState, AddStartupWarning);
            }
            // Each InstallHooks call traces its area name and times the listed installers under
            // "loader.<area>".
            InstallHooks("sons-server-authentication", ServerAuthentication.InstallHarmonyPatches);
            InstallHooks("sons-server-events", ServerEvents.InstallHarmonyPatches);
            InstallHooks(
                "sons-bolt-coverage",
                BoltPackets.InstallHarmonyPatches,
                BoltStates.InstallHarmonyPatches,
                BoltStateAdmission.InstallHarmonyPatches,
                BoltProperties.InstallHarmonyPatches,
                BoltEntities.InstallHarmonyPatches,
                BoltCommands.InstallHarmonyPatches,
                BoltStreams.InstallHarmonyPatches);
            InstallHooks(
                "sons-server-chat",
                ServerChat.InstallHarmonyPatches,
                Commands.InstallHostHarmonyPatch);
            InstallHooks("sons-server-voice", ServerVoice.InstallHarmonyPatches);
            InstallHooks("sons-server-printers", ServerPrinters.InstallHarmonyPatches);
            InstallHooks("sons-server-named-states", ServerNamedStates.InstallHarmonyPatches);
            InstallHooks(
                "sons-server-companions",
                ServerCompanions.InstallHarmonyPatches,
                ServerCompanions.InstallObservationPatches,
                CompanionJobs.InstallHarmonyPatches);
            InstallHooks(
                "sons-npc-search",
                ServerNpcSearch.InstallHarmonyPatches,
                ServerNpcParties.InstallHarmonyPatches);
            InstallHooks("sons-server-admin-requests", ServerAdminRequests.InstallHarmonyPatches);
            InstallHooks("sons-server-item-drops", ServerItemDrops.InstallHarmonyPatches);
            InstallHooks("sons-server-pickups", ServerPickups.InstallHarmonyPatches);
            InstallHooks("sons-server-loot-spawns", ServerLootSpawns.InstallHarmonyPatches);
            InstallHooks("sons-server-actor-items", ServerActorItems.InstallHarmonyPatches);
            InstallHooks("sons-server-world-placements", ServerWorldPlacements.InstallHarmonyPatches);
            InstallHooks("sons-server-transports", ServerTransports.InstallHarmonyPatches);
            InstallHooks("sons-server-interactions", ServerInteractions.InstallHarmonyPatches);
            InstallHooks("sons-server-tree-spawns", ServerTreeSpawns.InstallHarmonyPatches);
            InstallHooks("sons-server-storage", ServerStorage.InstallHarmonyPatches);
            InstallHooks("sons-server-world-objects", ServerWorldObjects.InstallHarmonyPatches);
            InstallHooks("sons-server-world-locators", ServerWorldLocators.InstallHarmonyPatches);
            InstallHooks("sons-server-structure-hits", ServerStructureHits.InstallHarmonyPatches);
            InstallHooks("sons-server-construction", ServerConstruction.InstallHarmonyPatches);
            InstallHooks("sons-server-vehicles", ServerVehicles.InstallHarmonyPatches);
            InstallHooks("sons-server-free-form", ServerFreeForm.InstallHarmonyPatches);
            InstallHooks("sons-blob-transport", BlobTransport.InstallHarmonyPatches);
            InstallHooks("sons-construction-sync", ConstructionSync.InstallHarmonyPatches);
            InstallHooks("sons-placement-collisions", PlacementCollisionPatch.InstallHarmonyPatch);
            InstallHooks("sons-impact-audio", ImpactAudioPatch.InstallHarmonyPatch);
            InstallHooks(
                "sons-game-lifecycle",
                GameLifecycleFixes.InstallHarmonyPatches,
                GatheringLifecycleFix.InstallHarmonyPatches);
            InstallHooks("sons-construction-dirty-cache", ConstructionDirtyPatch.InstallHarmonyPatch);
            // PerformanceCapture reads the support snapshot directly instead of going through
            // InstallHooks, so it gets no trace line or timing scope here.
            PerformanceCapture.Initialize(_harmonySupportState);
            InstallHooks("sons-server-player-spawns", ServerPlayerSpawns.InstallHarmonyPatches);
            InstallHooks("sons-server-player-hits", ServerPlayerHits.InstallHarmonyPatches);
            InstallHooks("sons-server-player-revives", ServerPlayerRevives.InstallHarmonyPatches);
            InstallHooks("sons-server-inventory", ServerInventory.InstallHarmonyPatches);
            InstallHooks("sons-server-sleep", ServerSleep.InstallHarmonyPatches);
            InstallHooks("sons-server-vail-hits", ServerVailHits.InstallHarmonyPatches);
            InstallHooks("sons-server-melee-impacts", ServerMeleeImpacts.InstallHarmonyPatches);
            InstallHooks("sons-server-dismember-hits", ServerDismemberHits.InstallHarmonyPatches);
            InstallHooks("sons-server-notices", ServerNotices.InstallHarmonyPatches);
            TraceCompat("Loading native Dortelio mods");
            using (Timings.Measure("loader.native", "mod-hosting"))
            {
                Modding.PublishModInventory(modInventory);
                // ownedDriverActive is true exactly when the loader created its own driver
                // earlier, that is, when Unity task callbacks are not in use.
                ModRuntime.Load(modInventory, ownedDriverActive: !useUnityTaskCallbacks);
            }
            TraceCompat("LoaderCapabilities.MarkReady");
            // Readiness is published before the state becomes Ready, so observers of
            // StartupCompleted only see true after the readiness data exists.
            LoaderCapabilities.MarkReady(useUnityTaskCallbacks, legacyResult.HostedCount);
            Modding.MarkReady(
                useUnityTaskCallbacks,
                legacyResult.HostedCount,
                LoaderCapabilities.PathsSnapshot,
                StartupWarnings);
            RuntimeAttestation.Refresh();
            ServerPolicy.Refresh();
            GameRuntime.PublishLifecycle("LoaderReady");
            LogStartupMessage(
                LogLevel.Info,
                LegacyRedLoaderCompatibility.CreateCompatibilityStartedMessage(legacyResult));
            Timings.RecordDuration(
                "loader",
                "load-total",
                loadStopwatch.Elapsed,
                "ready");
            TraceCompat("LoaderState.Write success path");
            // A null startupError marks this write as the success record.
            LoaderState.Write(
                useUnityTaskCallbacks,
                legacyResult,
                startupError: null,
                StartupWarnings);
            TraceCompat("RuntimeEntryPoint.LoadCore completed");
            // Ready is set only after every step above has succeeded; PluginLoadingAvailable stays
            // true across this change.
            lock (StartupSync)
            {
                _startupState = StartupState.Ready;
            }
            if (bepInExRegistry is not null)
            {
                // registeredPlugin is set in the same block that creates bepInExRegistry, and
                // plugin was filled in there, so neither is null on this path.
                registeredPlugin!.Instance = plugin;
                bepInExRegistry.NotifyPluginLoaded(registeredPlugin);
                bepInExRegistry.NotifyFinished();
            }
        }
        catch (Exception exception)
        {
            // Failed is recorded first, so that any concurrent or later caller is refused with
            // this exception attached.
            lock (StartupSync)
            {
                _startupFailure = exception;
                _startupState = StartupState.Failed;
            }
            bepInExRegistry?.WithdrawPlugin(registeredPlugin);
            // Each shutdown step sits in its own try block, so that one failure neither skips the
            // others nor replaces the original exception.
            try
            {
                ModRuntime.Shutdown();
            }
            catch
            {
            }
            try
            {
                AudioBanks.Shutdown();
            }
            catch
            {
            }
            // If reporting throws, only a trace line is written, and the original startup
            // exception is still the one rethrown.
            try
            {
                ReportStartupFailure(exception, loadStopwatch.Elapsed);
            }
            catch (Exception reportingException)
            {
                TraceCompat(
                    "Core startup failure reporting also failed with " +
                    reportingException.GetType().FullName +
                    "; preserving the original startup exception.");
            }
            // A bare rethrow keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Runs in a fixed order: it initializes default services and subscriptions, publishes the
    /// IL2CPP hook state and then the Harmony support snapshot built from it, forwards the
    /// snapshot's warnings, and finally refreshes the asset, item, inventory, crafting, building
    /// and networking services that were initialized above.
    /// </summary>
    private static void InitializeRuntimeServices()
    {
        LoaderRuntime.Initialize(Version, "solmerel-endnight-runtime");
        InputBindings.InitializeDefaults();
        LoaderConfig.Initialize();
        UiState.InitializeDefaults();
        MenuRegistry.InitializeDefaults();
        InputBindings.RegisterMenuProvider();
        FileIntegrity.InitializeDefaults();
        RuntimeAttestation.InitializeDefaults();
        ServerPolicy.InitializeDefaults();
        RuntimePreferences.Initialize();
        RuntimeCommands.Initialize();
        ChainloaderStatus.Initialize();
        BepInExPluginCompatibility.Initialize();
        ModHost.Initialize();
        ProtectedServerPolicy.Initialize();
        ProtectedRuntimeStatus.Initialize();
        LibraryInventoryStatus.Initialize();
        // The graphics capture runs later, when the application late-start event fires, and not
        // during LoadCore.
        GlobalEvents.OnApplicationLateStart.Subscribe(
            CaptureGraphicsCapabilities,
            int.MaxValue);
        Assets.Initialize();
        AudioBanks.Initialize();
        ItemCatalog.Initialize();
        ItemRegistration.Initialize();
        Inventory.Initialize();
        Crafting.Initialize();
        Building.Initialize();
        Networking.Initialize();
        ScreenHost.Initialize();
        PreviewStage.Initialize();
        PreviewStageProbe.Initialize();
        LoaderRuntime.MarkShimReady(
            "bepinex.plugins",
            "BepInEx plugins",
            "BepInEx",
            "transitional-il2cpp-bootstrap",
            "BepInEx IL2CPP loaded the Dortelio runtime bridge. This remains a transitional compatibility shim.");
        // The hook state comes from the plugin and game root paths and feeds the Harmony support
        // decision that follows.
        IL2CPPHookStateSnapshot hookState =
            IL2CPPHookState.Publish(Paths.PluginPath, Paths.GameRootPath);
        // The two flags come from the environment; for example, setting
        // SOLMEREL_ENABLE_SONS_MENU_HARMONY to "Yes" gives true, while leaving it unset gives
        // false.
        _harmonySupportState = HarmonySupport.Publish(
            Path.Combine(Paths.BepInExRootPath, "core"),
            hookState,
            IsTruthy(Environment.GetEnvironmentVariable(EnableSonsMenuHarmonyEnvVar)),
            IsTruthy(Environment.GetEnvironmentVariable(DisableSonsMenuHarmonyEnvVar)));
        // The snapshot's own warnings join the shared startup warnings, and so reach the log and
        // the modding surface.
        foreach (string warning in _harmonySupportState.Warnings)
        {
            AddStartupWarning(warning);
        }
        Modding.PublishLifecycle("LoaderLoadStarted");
        GameRuntime.Initialize();
        InventoryEvents.Initialize();
        Assets.Refresh();
        ItemCatalog.Refresh();
        ItemRegistration.Refresh();
        Inventory.Refresh();
        Crafting.Refresh();
        Building.Refresh();
        Networking.Refresh();
    }

    /// <summary>
    /// Runs from the late-start event; it adds a warning only when capture fails with status
    /// Failed, and it always requests a loader state refresh afterwards.
    /// </summary>
    private static void CaptureGraphicsCapabilities()
    {
        GraphicsCapabilities.Initialize();
        if (!GraphicsCapabilities.TryCapture(out GraphicsCapabilitiesSnapshot snapshot)
            && snapshot.Status == GraphicsCapabilityStatus.Failed)
        {
            AddStartupWarning(snapshot.Detail);
        }
        RequestLoaderStateRefresh("graphics-capabilities");
    }

    /// <summary>
    /// Marks capabilities, the modding surface and both compatibility shims as failed with the
    /// error message, then refreshes policy state and logs the error; the finally block makes sure
    /// the failure state is still written if any of those steps throws.
    /// </summary>
    private static void ReportStartupFailure(Exception error, TimeSpan elapsed)
    {
        try
        {
            LoaderCapabilities.MarkFailed(error.Message);
            TraceCompat("RuntimeEntryPoint.LoadCore managed exception: " + error);
            Modding.MarkFailed(
                error.Message,
                LoaderCapabilities.PathsSnapshot,
                StartupWarnings);
            LoaderRuntime.MarkShimFailed(
                "redloader.mods",
                "RedLoader mods",
                "RedLoader",
                "startup",
                error.Message);
            LoaderRuntime.MarkShimFailed(
                "sons.sdk",
                "SonsSdk APIs",
                "SonsSdk",
                "startup",
                error.Message);
            RuntimeAttestation.Refresh();
            ServerPolicy.Refresh();
            GameRuntime.PublishLifecycle("LoaderFailed");
            Timings.RecordDuration("loader", "load-total", elapsed, "failed");
            // LogSource was assigned before the failing sequence began, so the null-forgiving
            // operator holds here.
            LogSource!.LogError("Dortelio Loader Core failed to start: " + error);
        }
        finally
        {
            LoaderState.WriteFailure(error.Message, StartupWarnings);
        }
    }

    /// <summary>
    /// Opens the trace file lazily on the first call and then writes one ISO 8601 UTC timestamped
    /// line per message; any failure is swallowed and turns tracing off for good, so callers never
    /// see an exception from it.
    /// </summary>
    internal static void TraceCompat(string message)
    {
        lock (TraceSync)
        {
            if (_traceUnavailable)
            {
                return;
            }

            try
            {
                if (_traceWriter is null)
                {
                    // Prefers the game root; if that is blank it uses the executable's directory,
                    // and if that is also unavailable it uses the current directory.
                    string rootPath = !string.IsNullOrWhiteSpace(Paths.GameRootPath)
                        ? Paths.GameRootPath
                        : Path.GetDirectoryName(Paths.ExecutablePath) ?? Environment.CurrentDirectory;
                    string path = Path.Combine(
                        rootPath,
                        "solmerel-redloader-compat-net11-preview.log");
                    // FileMode.Create truncates any earlier trace when the file is first opened in
                    // each process, FileShare.ReadWrite lets other processes read the file while
                    // it is open, and AutoFlush writes each line out immediately.
                    _traceWriter = new StreamWriter(
                        new FileStream(
                            path,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.ReadWrite))
                    {
                        AutoFlush = true
                    };
                }

                _traceWriter.WriteLine(
                    DateTimeOffset.UtcNow.ToString("O") +
                    " " +
                    message);
            }
            catch
            {
                _traceUnavailable = true;
            }
        }
    }

    /// <summary>
    /// Runs each installer in the order given, passing the shared support snapshot and the warning
    /// sink, inside one timing scope named after the area.
    /// </summary>
    private static void InstallHooks(
        string area,
        params Action<HarmonySupportSnapshot, Action<string>>[] installers)
    {
        TraceCompat("Installing " + area + " hooks");
        // The using declaration disposes the scope when the method returns, so the time of all the
        // installers is recorded as one entry.
        using var scope = Timings.Measure("loader." + area, "harmony-install");
        foreach (Action<HarmonySupportSnapshot, Action<string>> installer in installers)
        {
            // An installer that throws stops the remaining installers in the list, and its
            // exception reaches LoadCore's catch block, so startup fails.
            installer(_harmonySupportState, AddStartupWarning);
        }
    }

    /// <summary>
    /// Accepts "1", "true", "yes" or "on" in any letter case; null and every other value, including
    /// values with surrounding spaces such as " 1", give false.
    /// </summary>
    internal static bool IsTruthy(string? value)
    {
        return
            string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }

    internal static ModInventoryState RefreshModInventory()
    {
        return LoaderState.RefreshModInventory();
    }

    internal static void RequestLoaderStateRefresh(
        string reason,
        bool refreshFileIntegrity = false)
    {
        LoaderState.RequestRefresh(reason, refreshFileIntegrity);
    }

    /// <summary>
    /// Passes the shared startup warnings list along with the force flag.
    /// </summary>
    internal static void PumpLoaderStateRefresh(bool force = false)
    {
        LoaderState.PumpRefresh(StartupWarnings, force);
    }

    /// <summary>
    /// Sends each warning to three places in order: the in-memory list, the modding surface and the
    /// log.
    /// </summary>
    internal static void AddStartupWarning(string message)
    {
        StartupWarnings.Add(message);
        Modding.PublishStartupWarning(message);
        LogStartupMessage(LogLevel.Warning, message);
    }

    /// <summary>
    /// A failure while logging is sent to the trace instead of being thrown, so a warning cannot
    /// abort startup through logging.
    /// </summary>
    private static void LogStartupMessage(LogLevel level, string message)
    {
        try
        {
            LogSource?.Log(level, message);
        }
        catch (Exception exception)
        {
            TraceCompat(
                "Startup log delivery failed with " +
                exception.GetType().FullName);
        }
    }

    /// <summary>
    /// Returns early after the first attempt. When the snapshot does not enable the patches, it
    /// adds a warning that names both environment variables and returns without setting the
    /// installed flag. When the patches are enabled but the full safety probe did not pass, it
    /// warns and still proceeds.
    /// </summary>
    private static void InstallSonsMenuHarmony()
    {
        if (_sonsMenuHarmonyInstalled)
        {
            return;
        }

        HarmonySupportSnapshot support = _harmonySupportState;
        if (!support.SonsMenuHarmonyEnabled)
        {
            AddStartupWarning(
                "Sons menu Harmony patches were not installed: " +
                support.Detail +
                " Set " + EnableSonsMenuHarmonyEnvVar +
                "=1 to force diagnostics or " +
                DisableSonsMenuHarmonyEnvVar +
                "=1 to keep them off.");
            return;
        }
        if (!support.SafeForHarmonyPatches)
        {
            AddStartupWarning(
                "Sons menu Harmony patches are forced on before the runtime passed the full safety probe: " +
                support.Detail);
        }
        _sonsMenuHarmonyInstalled = true;
        _sonsMenuHarmony = new Harmony("com.solmerel.sotf.endnightloader.sons-menu");

        // The three pause menu targets share one postfix, and each target is tried on its own, so
        // a missing or failing target does not stop the others.
        TryPatchSonsMenu(
            "PauseMenu.Start",
            AccessTools.Method(typeof(global::Sons.Gui.PauseMenu), "Start"),
            nameof(SonsMenuPatches.AfterPauseMenuAvailable));
        TryPatchSonsMenu(
            "PauseMenu.Open",
            AccessTools.Method(typeof(global::Sons.Gui.PauseMenu), "Open"),
            nameof(SonsMenuPatches.AfterPauseMenuAvailable));
        TryPatchSonsMenu(
            "PauseMenu.SetActiveInternal",
            AccessTools.Method(typeof(global::Sons.Gui.PauseMenu), "SetActiveInternal"),
            nameof(SonsMenuPatches.AfterPauseMenuAvailable));
    }

    /// <summary>
    /// A missing target, or any exception raised while patching, becomes a startup warning; the
    /// named SonsMenuPatches method is always applied as a postfix.
    /// </summary>
    private static void TryPatchSonsMenu(
        string label,
        MethodInfo? target,
        string patchMethodName)
    {
        try
        {
            if (target is null)
            {
                AddStartupWarning(label + " patch target was not found.");
                return;
            }

            MethodInfo prefix = AccessTools.Method(
                typeof(SonsMenuPatches),
                patchMethodName);
            // The Harmony instance is created just before the first call to this method, so the
            // null-forgiving operator holds here.
            _sonsMenuHarmony!.Patch(
                target,
                postfix: new HarmonyMethod(prefix));
        }
        catch (Exception exception)
        {
            AddStartupWarning(label + " patch failed: " + DescribePatchException(exception));
        }
    }

    /// <summary>
    /// Walks at most four levels of the exception chain and joins type name and message with "
    /// -&gt; "; for example, an outer "HarmonyException: x" with an inner "NullReferenceException:
    /// y" gives "HarmonyException: x -&gt; NullReferenceException: y".
    /// </summary>
    private static string DescribePatchException(Exception? exception)
    {
        if (exception is null)
        {
            return "unknown exception";
        }

        var messages = new List<string>();
        Exception? current = exception;
        for (int depth = 0; current is not null && depth < 4; current = current.InnerException, depth++)
        {
            messages.Add(current.GetType().Name + ": " + current.Message);
        }

        return string.Join(" -> ", messages);
    }

    /// <summary>
    /// The state only ever moves from NotStarted to Starting, and from there to either Ready or
    /// Failed; Ready and Failed are never left.
    /// </summary>
    private enum StartupState
    {
        NotStarted,
        Starting,
        Ready,
        Failed
    }
}
