/*
 * Holds settable properties for one backend setup: where the backend request came from, its
 * requested and normalized forms, an environment value before and after, ownership flags, MonoMod
 * core assembly findings, and a closing status with detail.
 */
using System.Text.Json;

namespace Dortelio.Bootstrap
{
    internal sealed class HarmonyBackendInitializationState
    {
        /// <summary>
        /// Every string property starts as an empty string rather than null, and every bool starts
        /// false, so any value that was never set reads as empty or false.
        /// </summary>
        internal string BackendSource { get; set; } = "";
        internal string RequestedBackend { get; set; } = "";
        internal string NormalizedBackend { get; set; } = "";
        internal string EnvironmentValueBefore { get; set; } = "";
        internal string EnvironmentValueAfter { get; set; } = "";
        internal bool OpenAcaiOwned { get; set; }
        internal bool SolmeRelOwned { get; set; }
        internal bool BepInExHarmonyBackendFixUsed { get; set; }
        internal bool EnvironmentApplied { get; set; }
        internal bool MonoModCorePresent { get; set; }
        internal bool MonoModCore110RuntimeRequired { get; set; }
        internal bool MonoModCore110RuntimeResolvable { get; set; }
        internal string MonoModCoreAssemblyPath { get; set; } = "";
        internal string MonoModCoreAssemblyVersion { get; set; } = "";
        internal string MonoModRuntimeBridgeStatus { get; set; } = "";
        internal string MonoModRuntimeBridgeDetail { get; set; } = "";
        internal string Status { get; set; } = "";
        internal string Detail { get; set; } = "";
    }
}
