/*
 * Holds flags and descriptive strings about console output redirection and writer installation,
 * set through plain properties. The string properties start empty rather than null, so readers can
 * use them without null checks.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dortelio.Bootstrap
{
    internal sealed class ConsoleOutputRedirectState
    {
        internal bool SolmeRelOwned { get; set; }
        internal bool BepInExConsoleSetOutFixUsed { get; set; }
        internal bool ConsoleLogSourceCreated { get; set; }
        internal bool WriterInstallAttempted { get; set; }
        internal bool WriterInstalled { get; set; }
        internal bool WriterWrappedByRuntime { get; set; }
        internal bool WriterReused { get; set; }
        internal bool SetOutPatchSkipped { get; set; }
        internal int RuntimeMajor { get; set; }
        internal string ConsoleLogSourceType { get; set; } = "";
        internal string ConsoleOutTypeBefore { get; set; } = "";
        internal string ConsoleOutTypeAfter { get; set; } = "";
        internal string SetOutPatchSkipReason { get; set; } = "";
        internal string FrameworkDescription { get; set; } = "";
        internal string Detail { get; set; } = "";
    }
}
