/*
 * Holds the outcome of HarmonyBackendInitializer.Initialize: where the backend came from, its raw
 * and normalized values, MONOMOD_DMD_TYPE before and after, and what the MonoMod.Core probe found.
 * The strings start empty and are filled in as each step runs.
 */
using System.Runtime.Loader;
using System.Text.Json;

namespace Dortelio.Bootstrap
{
    internal sealed class HarmonyBackendInitializationState
    {
        internal bool SolmeRelOwned { get; set; }
        internal bool BepInExHarmonyBackendFixUsed { get; set; }
        internal bool EnvironmentApplied { get; set; }
        internal bool MonoModCorePresent { get; set; }
        internal bool MonoModCore110RuntimeRequired { get; set; }
        internal bool MonoModCore110RuntimeResolvable { get; set; }
        /// <summary>
        /// Set to "ready" only when Initialize finishes without throwing.
        /// </summary>
        internal string Status { get; set; } = "";
        internal string RequestedBackend { get; set; } = "";
        internal string BackendSource { get; set; } = "";
        internal string NormalizedBackend { get; set; } = "";
        internal string EnvironmentValueBefore { get; set; } = "";
        internal string EnvironmentValueAfter { get; set; } = "";
        internal string MonoModCoreAssemblyPath { get; set; } = "";
        internal string MonoModCoreAssemblyVersion { get; set; } = "";
        /// <summary>
        /// One of "guarded", "not-required", "failed" or "ready", as set by the probe.
        /// </summary>
        internal string MonoModRuntimeBridgeStatus { get; set; } = "";
        internal string MonoModRuntimeBridgeDetail { get; set; } = "";
        internal string Detail { get; set; } = "";
    }
}
