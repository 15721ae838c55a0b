using System;
using System.Collections.Generic;

namespace Dortelio.Loader;

/// <summary>
/// What the core reached at startup: ready or failed, the hosted RedLoader count, whether
/// RedLoader's own Unity support drives the lifecycle, and the runtime paths in use.
/// </summary>
public static class LoaderCapabilities
{
    private static readonly object SyncRoot = new object();
    private static bool _isReady;
    private static bool _startupFailed;
    private static string _startupError;
    private static int _hostedRedLoaderModCount;
    private static bool _nativeRedLoaderUnitySupportActive;

    public static bool IsReady { get { lock (SyncRoot) return _isReady; } }
    public static bool StartupFailed { get { lock (SyncRoot) return _startupFailed; } }
    public static string StartupError { get { lock (SyncRoot) return _startupError; } }
    public static int HostedRedLoaderModCount { get { lock (SyncRoot) return _hostedRedLoaderModCount; } }
    public static bool NativeRedLoaderUnitySupportActive { get { lock (SyncRoot) return _nativeRedLoaderUnitySupportActive; } }

    /// <summary>
    /// Keys are the ones the Protected Runtime page lists.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PathsSnapshot => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["dortelioRoot"] = LoaderPaths.RootDirectory,
        ["dortelioRuntimeDirectory"] = LoaderPaths.RuntimeDirectory,
        ["dortelioRuntimeCompatibilityDirectory"] = LoaderPaths.RuntimeCompatibilityDirectory,
        ["dortelioModsDirectory"] = LoaderPaths.ModsDirectory,
        ["dortelioUserDataDirectory"] = LoaderPaths.UserDataDirectory,
        ["modsDirectory"] = System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "Mods"),
        ["libsDirectory"] = System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "Libs"),
        ["loaderFileManifest"] = LoaderPaths.FileManifestPath,
        ["loaderStateFile"] = LoaderPaths.LoaderStatePath
    };

    internal static void MarkReady(bool nativeRedLoaderUnitySupportActive, int hostedRedLoaderModCount)
    {
        lock (SyncRoot)
        {
            _isReady = true;
            _startupFailed = false;
            _startupError = null;
            _nativeRedLoaderUnitySupportActive = nativeRedLoaderUnitySupportActive;
            _hostedRedLoaderModCount = hostedRedLoaderModCount;
        }
    }

    internal static void MarkFailed(string error)
    {
        lock (SyncRoot)
        {
            _isReady = false;
            _startupFailed = true;
            _startupError = error;
        }
    }

    internal static object CreateState()
    {
        lock (SyncRoot)
        {
            return new
            {
                ready = _isReady,
                startupFailed = _startupFailed,
                startupError = _startupError,
                hostedRedLoaderModCount = _hostedRedLoaderModCount,
                nativeRedLoaderUnitySupportActive = _nativeRedLoaderUnitySupportActive,
                paths = PathsSnapshot
            };
        }
    }
}
