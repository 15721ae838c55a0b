using RedLoader;

namespace Dortelio.Loader;

/// <summary>
/// The inputs and pending requests of the loader state file. The writer (Write, PumpRefresh) is in
/// LoaderState.cs.
/// </summary>
internal static partial class LoaderState
{
    private static IReadOnlyCollection<ModBase> _hostedRedLoaderMods = Array.Empty<ModBase>();
    private static object? _redLoaderHostState;
    private static object? _bepInExPluginHostState;
    private static readonly object RefreshSync = new();
    private static ModInventoryState? _modInventory;
    private static long _inventoryRevision;
    private static long _capturedInventoryRevision = -1;
    private static long _environmentRevision;
    private static long _capturedEnvironmentRevision = -1;
    private static long _nextStateRefreshTick;
    private static string? _pendingRefreshReason;
    private static bool _pendingFileIntegrityRefresh;
    private static bool _lastNativeUnitySupportActive;
    private static bool _stateRefreshInProgress;
    private static string? _lastStartupError;
    internal static IReadOnlyCollection<ModBase> HostedRedLoaderMods => _hostedRedLoaderMods;
    /// <summary>
    /// Null until the first inventory capture has run, so it should only be read after a Write or
    /// RefreshModInventory.
    /// </summary>
    internal static ModInventoryState CurrentInventory { get { lock (RefreshSync) { return _modInventory!; } } }

    internal static void SetRedLoaderHostState(object? redLoaderHostState)
    {
        // Bumping the revision makes the next non-forced capture rescan, so the new host state is
        // reflected in the inventory.
        lock (RefreshSync) { _redLoaderHostState = redLoaderHostState; _inventoryRevision++; }
    }

    internal static void SetBepInExPluginHostState(object? bepinExPluginHostState)
    {
        lock (RefreshSync) { _bepInExPluginHostState = bepinExPluginHostState; _inventoryRevision++; }
    }

    /// <summary>
    /// Only the latest reason is kept. The file-integrity flag is OR-ed, so a later request without
    /// it does not cancel an earlier one. Revision checks use the raw reason, so a null reason
    /// bumps nothing.
    /// </summary>
    internal static void RequestRefresh(string reason, bool refreshFileIntegrity = false)
    {
        lock (RefreshSync)
        {
            _pendingRefreshReason = reason ?? "unspecified";
            _pendingFileIntegrityRefresh |= refreshFileIntegrity;
            // A file-integrity refresh invalidates both caches, except for the inventory-refresh
            // command.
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
}
