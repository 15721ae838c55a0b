/*
 * Installs a menu button registration filter that passes every id except MODS, compared ignoring
 * case. MODS is suppressed and traced unless the legacy RedLoader mods button is enabled.
 */
using System;
using SUI;

namespace Dortelio.Loader;

internal static class MenuRegistrationPolicy
{
    private static readonly Func<string, bool> Filter = ShouldRegister;

    internal static void Install()
    {
        MenuButtonRegistrationPolicy.SetFilter(Filter);
    }

    internal static bool ShouldRegister(string id)
    {
        if (LegacyRedLoaderCompatibility.IsRedLoaderModsButtonEnabled() ||
            !string.Equals(id, "MODS", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        RuntimeEntryPoint.TraceCompat(
            "Suppressed legacy RedLoader MODS button registration by design: " + id);
        return false;
    }
}
