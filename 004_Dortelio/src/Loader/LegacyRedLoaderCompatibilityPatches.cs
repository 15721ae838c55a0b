using System;

namespace Dortelio.Loader;

/// <summary>
/// The RedLoader compatibility patch steps of the core's start: one for the loader itself, one for
/// the RedLoader mods it hosted. The first commit names no patch target for either step (the
/// hosted-mod fixes it names, AxelCompatibility and EntrypointlessModPorts, are started on their
/// own), so each step only records that it ran.
/// </summary>
internal static class LegacyRedLoaderCompatibilityPatches
{
    private static bool _hostedModPatchesInstalled;

    /// <summary>Runs once: the caller's flag turns true on the first call and stays so.</summary>
    internal static void InstallRedLoaderCompatibilityPatches(Action<string> addStartupWarning, ref bool installed)
    {
        if (installed)
        {
            return;
        }

        installed = true;
        RuntimeEntryPoint.TraceCompat("RedLoader compatibility patches: no patch targets");
    }

    internal static void InstallHostedModCompatibilityPatches(RedLoaderHostResult hostResult, Action<string> addStartupWarning)
    {
        if (_hostedModPatchesInstalled)
        {
            return;
        }

        _hostedModPatchesInstalled = true;
        RuntimeEntryPoint.TraceCompat(
            "Hosted RedLoader mod compatibility patches: no patch targets for " +
            (hostResult?.HostedCount ?? 0) + " mod(s)");
    }
}
