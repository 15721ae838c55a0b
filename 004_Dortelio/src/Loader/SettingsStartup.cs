using System;

namespace Dortelio.Loader;

/// <summary>
/// The "sons-settings-startup" hook area of the core's start. The first commit names no game method
/// for it, so installing records that the area ran and patches nothing.
/// </summary>
internal static class SettingsStartup
{
    private static bool _installAttempted;

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string> warning)
    {
        if (_installAttempted)
        {
            return;
        }

        _installAttempted = true;
        RuntimeEntryPoint.TraceCompat("Settings startup hooks: no patch targets");
    }
}
