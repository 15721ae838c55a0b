/*
 * Logs a strict combat failure as a warning at most once per caller-owned flag; errors from
 * logging are swallowed.
 */
using System;
using System.Threading;

namespace Dortelio.Sons.Combat
{
    internal static class StrictCombatDiagnostics
    {
        internal static void ReportOnce(ref int reported, string site, Exception error)
        {
            // The atomic swap means only the first caller on any thread sees 0 and logs.
            if (Interlocked.Exchange(ref reported, 1) != 0)
                return;
            try { Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Strict combat " + site + " failed: " + error?.GetType().Name + ": " + error?.Message); } catch { }
        }
    }
}
