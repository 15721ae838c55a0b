/*
 * Builds one JSON-ready snapshot of the loader's runtime state and hands it to
 * LoaderStatePersistence for the loader state path and the legacy bootstrap path. Write gathers
 * the mod inventory, the environment, the game subsystems and the host details. Callers mark state
 * stale with RequestRefresh, which stores a reason and bumps inventory or environment revision
 * counters. PumpRefresh later takes the pending reason, at most once every two seconds unless
 * forced, and repeats Write without blocking on the disk write. The revision counters let
 * CaptureModInventory and RefreshEnvironment reuse earlier results when nothing has changed. The
 * counters, the cached inventory and the pending-refresh fields are read and written under
 * RefreshSync.
 */
using RedLoader;
using RedLoader.Utils;

namespace Dortelio.Loader;

internal static class LoaderState
{
    /// <summary>
    /// Mods from the most recent Write. PumpRefresh passes them back into Write, and the inventory
    /// scanner reads them. Starts empty, so a scan before any Write sees no hosted mods.
    /// </summary>
    private static IReadOnlyCollection<ModBase> _hostedRedLoaderMods = Array.Empty<ModBase>();
    private static object? _redLoaderHostState;
    private static object? _bepInExPluginHostState;
    private static readonly object RefreshSync = new();
    private static ModInventoryState? _modInventory;
    /// <summary>
    /// Bumped whenever something may change the mod inventory. _capturedInventoryRevision records
    /// the revision the cached _modInventory was built from. Starting it at -1 while the revision
    /// starts at 0 makes the first non-forced capture rescan.
    /// </summary>
    private static long _inventoryRevision;
    private static long _capturedInventoryRevision = -1;
    /// <summary>
    /// Same pairing as the inventory counters, but it decides whether RefreshEnvironment calls into
    /// the game runtime again.
    /// </summary>
    private static long _environmentRevision;
    private static long _capturedEnvironmentRevision = -1;
    /// <summary>
    /// Environment.TickCount64 value before which an unforced PumpRefresh does nothing.
    /// </summary>
    private static long _nextStateRefreshTick;
    /// <summary>
    /// Null means no refresh is pending. A later request overwrites an earlier reason, so only the
    /// last reason is marked in timings.
    /// </summary>
    private static string? _pendingRefreshReason;
    private static bool _pendingFileIntegrityRefresh;
    private static bool _lastNativeUnitySupportActive;
    /// <summary>
    /// Set while PumpRefresh is running a Write, so a concurrent pump returns instead of starting a
    /// second capture.
    /// </summary>
    private static bool _stateRefreshInProgress;
    private static string? _lastStartupError;
    internal static IReadOnlyCollection<ModBase> HostedRedLoaderMods => _hostedRedLoaderMods;
    /// <summary>
    /// Null until the first inventory capture stores one.
    /// </summary>
    internal static ModInventoryState CurrentInventory { get { lock (RefreshSync) { return _modInventory!; } } }

    internal static void SetRedLoaderHostState(object? redLoaderHostState)
    {
        // Bumping the inventory revision makes the next non-forced CaptureModInventory rescan
        // instead of returning the cached inventory.
        lock (RefreshSync) { _redLoaderHostState = redLoaderHostState; _inventoryRevision++; }
    }

    internal static void SetBepInExPluginHostState(object? bepinExPluginHostState)
    {
        lock (RefreshSync) { _bepInExPluginHostState = bepinExPluginHostState; _inventoryRevision++; }
    }

    internal static void Write(bool nativeUnitySupportActive, RedLoaderHostResult? hostResult, string? startupError,
        IReadOnlyCollection<string>? startupWarnings)
    {
        // A null host result is written as zero hosted mods.
        Write(nativeUnitySupportActive, hostResult?.HostedMods ?? Array.Empty<ModBase>(), startupError, startupWarnings);
    }

    /// <summary>
    /// Records a failed startup: native support off, no hosted mods, and the default flush so the
    /// state reaches disk before this returns.
    /// </summary>
    internal static void WriteFailure(string? startupError, IReadOnlyCollection<string>? startupWarnings) =>
        Write(false, Array.Empty<ModBase>(), startupError, startupWarnings);

    /// <summary>
    /// refreshDiscovery forces the inventory and environment rescans; otherwise they are reused
    /// while their revisions are unchanged. With refreshItemCatalog false, a catalog that is not
    /// Ready is still refreshed. With flush true, the call blocks until the background writer is
    /// done and then logs the outcome.
    /// </summary>
    internal static void Write(bool nativeUnitySupportActive,
        IReadOnlyCollection<ModBase>? hostedMods,
        string? startupError,
        IReadOnlyCollection<string>? startupWarnings,
        bool refreshFileIntegrity = true,
        bool refreshItemCatalog = true,
        bool refreshDiscovery = true,
        bool flush = true)
    {
        // Kept so PumpRefresh can repeat this write with the same startup outcome.
        _lastNativeUnitySupportActive = nativeUnitySupportActive;
        _lastStartupError = startupError;
        using var _ = Timings.Measure("loader.state", "capture",
            startupError == null ? "ready" : "failed");
        try
        {
            IReadOnlyCollection<ModBase> mods = hostedMods ?? Array.Empty<ModBase>();
            _hostedRedLoaderMods = mods;
            var il2cppHookState = IL2CPPHookState.Load(BepInEx.Paths.PluginPath, BepInEx.Paths.GameRootPath);
            // Captured before the compatibility and mod-host refreshes below, which both take it
            // as input.
            var modInventory = CaptureModInventory(refreshDiscovery);
            RefreshEnvironment(refreshDiscovery);
            var itemCatalog = Dortelio.Sons.ItemCatalog.Catalog;
            if (refreshItemCatalog || !itemCatalog.Ready) itemCatalog = Dortelio.Sons.ItemCatalog.Refresh();
            var assets = Dortelio.Sons.Assets.State;
            var itemRegistration = Dortelio.Sons.ItemRegistration.Refresh();
            var inventory = Dortelio.Sons.Inventory.Refresh();
            var crafting = Dortelio.Sons.Crafting.Refresh();
            var building = Dortelio.Sons.Building.Refresh();
            var networking = Dortelio.Sons.Networking.Refresh();
            var bepinExPluginCompatibility = BepInExPluginCompatibility.Refresh(modInventory);
            var modHost = ModHost.Refresh(modInventory);
            // Without a file integrity refresh, the last snapshot is reused.
            var fileIntegrity = refreshFileIntegrity ? FileIntegrity.Refresh() : FileIntegrity.Snapshot;
            var runtimeAttestation = RuntimeAttestation.Refresh();
            var serverPolicy = ServerPolicy.Refresh();
            // The read result is stored as text next to the snapshot, so a failed capture still
            // shows in the state file.
            var hostedModState = LoadedMods.TryCapture(out var loadedModsSnapshot);
            // The SDK bridge is reported only outside a dedicated server, after a clean startup,
            // and when the "sons.sdk" shim is enabled, ready and not failed.
            var sonsSdkReady = !LoaderEnvironment.IsDedicatedServer && startupError == null &&
                LoaderRuntime.CompatibilityShims.TryGetValue("sons.sdk", out var shimState) &&
                shimState.Enabled && shimState.Ready && !shimState.Failed;
            // Queue deep-copies this object on the calling thread. Serialization and the two file
            // writes happen later on the background writer.
            LoaderStatePersistence.Queue(new
            {
                schemaVersion = 1,
                name = "Dortelio Loader",
                version = "0.4.2-net11-preview",
                family = "solmerel-endnight-runtime",
                updatedAt = DateTimeOffset.UtcNow.ToString("O"),
                loadedMods = new
                {
                    read = hostedModState.ToString(),
                    snapshot = loadedModsSnapshot
                },
                gameDirectory = BepInEx.Paths.GameRootPath,
                gamePath = BepInEx.Paths.ExecutablePath,
                dortelioRoot = LoaderPaths.RootDirectory,
                runtimeDirectory = LoaderPaths.RuntimeDirectory,
                runtimeCompatibilityDirectory = LoaderPaths.RuntimeCompatibilityDirectory,
                modsDirectory = LoaderPaths.ModsDirectory,
                userDataDirectory = LoaderPaths.UserDataDirectory,
                bootstrapMirrorDirectory = LoaderPaths.BootstrapMirrorDirectory,
                stateFiles = new
                {
                    dortelio = LoaderPaths.LoaderStatePath,
                    bepInExChainloader = LoaderPaths.ChainloaderStatePath,
                    bepInExIl2CppPreloader = LoaderPaths.Il2CppPreloaderStatePath,
                    bepInExIl2CppChainloader = LoaderPaths.Il2CppChainloaderStatePath,
                    legacyStarfracturePublic = LoaderPaths.LegacyBootstrapStatePath
                },
                gameVersion = Sons.GameRuntime.Environment.SonsGameVersion,
                bepinexDirectory = BepInEx.Paths.BepInExRootPath,
                modsDir = SafeRead(() => LoaderEnvironment.ModsDirectory),
                loaderDir = SafeRead(() => LoaderEnvironment.LoaderDirectory),
                assemblySearchDirectories = AssemblyResolver.SearchDirectoriesSnapshot(),
                assemblyResolver = AssemblyResolver.CreateState(),
                assemblyDependencies = CompatibilityDependencies.CreateState(),
                loaderWarnings = startupWarnings?.ToArray() ?? Array.Empty<string>(),
                capabilities = new
                {
                    load_mod = true,
                    xue_ui_compatibility = true,
                    runtime_wait_helpers = startupError == null && mods.Count > 0,
                    sons_sdk_bridge = sonsSdkReady,
                    python_modkit_bridge = true,
                    low_level_bridge = false
                },
                loaderCapabilities = LoaderCapabilities.CreateState(),
                nativeRuntime = LoaderRuntime.CreateState(),
                il2cppHook = il2cppHookState,
                bepinExHarmony = HarmonySupport.CreateState(),
                unityLogSource = UnityLogSource.CreateState(),
                compatibilityDependencies = CompatibilityDependencies.CreateState(),
                inputBindings = InputBindings.CreateState(),
                loaderConfig = LoaderConfig.CreateState(),
                ui = UiState.CreateState(),
                chainloader = ChainloaderStatus.CreateState(),
                il2CppPreloader = ChainloaderStatus.CreateIl2CppPreloaderState(),
                il2CppChainloaderAdapter = ChainloaderStatus.CreateIl2CppChainloaderState(),
                menus = MenuRegistry.CreateState(),
                bepinExPluginCompatibility,
                bepinExPluginHost = _bepInExPluginHostState,
                bepinExPluginLoader = BepInExPluginActivationProbe.CreateState(),
                modHost,
                modRuntime = ModRuntime.State,
                fileIntegrity,
                runtimeAttestation,
                serverPolicy,
                timings = Timings.CreateState(),
                game = Sons.GameRuntime.State,
                environment = Sons.GameRuntime.Environment,
                assets,
                audioBanks = Sons.AudioBanks.State,
                building,
                crafting,
                itemRegistration,
                items = itemCatalog,
                inventory,
                networking,
                saveData = Sons.SaveData.State,
                saveLifecycle = Sons.SaveLifecycle.State,
                saveRegistry = Sons.SaveRegistry.State,
                menuBridge = Sons.MenuBridgeState.CreateState(),
                modInventory = modInventory,
                hostCore = new
                {
                    found = true,
                    id = "com.solmerel.sotf.endnightloader",
                    name = "Dortelio Loader Core",
                    version = "0.4.2-net11-preview",
                    nativeUnitySupportActive,
                    redLoaderModsHosted = mods.Count,
                    redLoaderMods = mods.Select(CreateHostedModState).ToArray(),
                    compatibilityRuntimeIssues = LegacyRedLoaderCompatibility.CreateRuntimeIssueState(),
                    redLoaderHost = _redLoaderHostState
                },
                modInventoryCatalog = Modding.ModInventoryCatalog,
                startupError
            }, LoaderPaths.LoaderStatePath, LoaderPaths.LegacyBootstrapStatePath);
        }
        catch (Exception ex)
        {
            // Any capture or queue exception is only logged. The finally block still flushes
            // whatever request was already pending.
            RuntimeEntryPoint.LogSource?.LogWarning($"Dortelio Loader state capture failed: {ex.Message}");
        }
        finally
        {
            // Reporting after Flush means the counters cover this write as well.
            if (flush)
            {
                LoaderStatePersistence.Flush();
                ReportWriteCompletion();
            }
        }
    }

    /// <summary>
    /// Forces a fresh scan and marks a refresh as pending. The "mod-inventory-refreshed" reason
    /// bumps only the environment revision. The compatibility and host refreshes run now instead of
    /// waiting for the next pumped Write.
    /// </summary>
    internal static ModInventoryState RefreshModInventory()
    {
        using var _ = Timings.Measure("mods.inventory", "refresh");
        var inventory = CaptureModInventory(true);
        RequestRefresh("mod-inventory-refreshed");
        BepInExPluginCompatibility.Refresh(inventory);
        ModHost.Refresh(inventory);
        return inventory;
    }

    /// <summary>
    /// Example: "bepinex-dynamic-load" bumps only the inventory revision, while
    /// "sonssdk-initialization-completed" bumps both. A file integrity request bumps both unless
    /// the reason is "runtime-command-refresh-inventory".
    /// </summary>
    internal static void RequestRefresh(string reason, bool refreshFileIntegrity = false)
    {
        lock (RefreshSync)
        {
            // A null reason still leaves a refresh pending, labelled "unspecified".
            _pendingRefreshReason = reason ?? "unspecified";
            // OR-ing keeps an earlier file integrity request alive until a pump takes it.
            _pendingFileIntegrityRefresh |= refreshFileIntegrity;
            if (refreshFileIntegrity && reason != "runtime-command-refresh-inventory")
            {
                _inventoryRevision++;
                _environmentRevision++;
            }
            if (reason == "native-mod-runtime" || reason == "bepinex-dynamic-load" ||
                reason == "config-provider-value-applied" ||
                reason == "sonssdk-initialization-completed")
                _inventoryRevision++;
            if (reason == "mod-inventory-refreshed" || reason == "sonssdk-initialization-completed" ||
                reason == "audio-banks-changed" || reason == "sons-lifecycle-DriverStarted" ||
                reason?.StartsWith("sons-scene-", StringComparison.Ordinal) == true ||
                reason?.StartsWith("sons-world-", StringComparison.Ordinal) == true)
                _environmentRevision++;
        }
    }

    internal static void PumpRefresh(IReadOnlyCollection<string> startupWarnings, bool force = false)
    {
        try
        {
            // Reports background writes that finished since the last call, even when no refresh is
            // pending.
            ReportWriteCompletion();
            string? reason;
            bool refreshFileIntegrity;
            lock (RefreshSync)
            {
                // When busy or throttled, the pending reason stays in place, so a later pump still
                // picks it up.
                if (_pendingRefreshReason == null || _stateRefreshInProgress) return;
                if (!force && Environment.TickCount64 < _nextStateRefreshTick) return;
                reason = _pendingRefreshReason;
                refreshFileIntegrity = _pendingFileIntegrityRefresh;
                _pendingRefreshReason = null;
                _pendingFileIntegrityRefresh = false;
                _stateRefreshInProgress = true;
            }

            try
            {
                Timings.Mark("loader.state", "refresh-requested", reason);
                // The file integrity flag drives both the file integrity and the item catalog
                // refresh. Discovery is not forced, so rescans happen only after revision bumps.
                // Flush is off so the caller is not blocked; only a forced pump flushes, in the
                // outer finally.
                Write(_lastNativeUnitySupportActive, _hostedRedLoaderMods ?? Array.Empty<ModBase>(),
                    _lastStartupError, startupWarnings, refreshFileIntegrity, refreshFileIntegrity, false,
                    false);
            }
            finally
            {
                lock (RefreshSync)
                {
                    // Throttle example: a pump that finishes at tick 10000 blocks unforced pumps
                    // until tick 12000.
                    _nextStateRefreshTick = Environment.TickCount64 + 2000;
                    _stateRefreshInProgress = false;
                }
            }
        }
        finally
        {
            if (force)
            {
                LoaderStatePersistence.Flush();
                ReportWriteCompletion();
            }
        }
    }

    /// <summary>
    /// The revision is read before the scan. If a request bumps it during the scan, the stored
    /// captured revision is older, so the next call rescans.
    /// </summary>
    private static ModInventoryState CaptureModInventory(bool force)
    {
        long revision;
        lock (RefreshSync)
        {
            revision = _inventoryRevision;
            if (!force && _modInventory != null && _capturedInventoryRevision == revision)
                return _modInventory;
        }

        // The scan runs outside the lock, so RequestRefresh callers are not held up by disk work.
        var inventory = ModInventoryScanner.Create(BepInEx.Paths.GameRootPath,
            BepInEx.Paths.PluginPath, _hostedRedLoaderMods);
        // Publishes the new inventory to the menu and the modding API before it is cached.
        MenuController.SetInventory(inventory);
        Modding.PublishModInventory(inventory);
        lock (RefreshSync)
        {
            _modInventory = inventory;
            _capturedInventoryRevision = revision;
        }
        return inventory;
    }

    private static void RefreshEnvironment(bool force)
    {
        long revision;
        lock (RefreshSync)
        {
            revision = _environmentRevision;
            // Forced calls always refresh. Otherwise the refresh is skipped while no
            // RequestRefresh has bumped the environment revision since the last capture.
            if (!force && _capturedEnvironmentRevision == revision) return;
        }

        Sons.GameRuntime.RefreshEnvironment();
        lock (RefreshSync) { _capturedEnvironmentRevision = revision; }
    }

    private static void ReportWriteCompletion()
    {
        // TakeCompletion resets the counters, so each batch of writes is logged only once.
        var (successes, failures, error, duration) = LoaderStatePersistence.TakeCompletion();
        if (failures > 0)
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Dortelio Loader state write failed ({failures} attempt(s)): {error}");
        if (successes > 0)
            RuntimeEntryPoint.LogSource?.LogDebug("Dortelio Loader state written to both mirrors.");
        if (successes > 0 || failures > 0)
            Timings.RecordDuration("loader.state", "persist-batch", duration,
                $"{successes} written; {failures} failed");
    }

    private static object CreateHostedModState(ModBase mod)
    {
        // The manifest is preferred. Other mods report only their ID and assembly, with null name,
        // version and author.
        var manifest = (mod as SonsSdk.SonsMod)?.Manifest;
        return new
        {
            id = manifest?.Id ?? mod.ID,
            name = manifest?.Name,
            version = manifest?.Version,
            author = manifest?.Author,
            assemblyFileName = mod.ModAssembly != null ? Path.GetFileName(mod.ModAssembly.Location) : null,
            assemblyPath = mod.ModAssembly?.Location
        };
    }

    /// <summary>
    /// Turns any getter exception into null, so one unreadable path does not abort the whole
    /// capture.
    /// </summary>
    private static string? SafeRead(Func<string> read)
    {
        try { return read(); }
        catch { return null; }
    }
}
