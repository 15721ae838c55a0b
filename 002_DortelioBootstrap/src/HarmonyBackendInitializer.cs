/*
 * Chooses which MonoMod dynamic-method backend Harmony should use, exports it through
 * MONOMOD_DMD_TYPE, and checks that MonoMod.Core can serve the running .NET version. Each step is
 * recorded in a HarmonyBackendInitializationState. Initialize picks a raw value by precedence,
 * normalizes its spelling, rejects or replaces unsupported values, writes the environment variable
 * for anything other than auto, and then probes MonoMod.Core. It throws in two cases: an
 * unsupported value from either SolmeRel variable, and a MonoMod.Core without Core110Runtime on
 * runtime major version 11 or later. Status becomes "ready" only after both checks pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Dortelio.Bootstrap
{
    internal static class HarmonyBackendInitializer
    {
        /// <summary>
        /// The two SolmeRel variables are only read. MONOMOD_DMD_TYPE is both read as an input and
        /// written as the output.
        /// </summary>
        internal const string SolmeRelHarmonyBackendEnvironmentVariable = "SOLMEREL_HARMONY_BACKEND";
        internal const string SolmeRelMonoModDmdEnvironmentVariable = "SOLMEREL_MONOMOD_DMD_TYPE";
        internal const string MonoModDmdEnvironmentVariable = "MONOMOD_DMD_TYPE";

        private const string DefaultBackend = "auto";
        private const string DynamicMethodBackend = "dynamicmethod";
        private const string MethodBuilderBackend = "methodbuilder";
        private const string CecilBackend = "cecil";
        private const string MonoModCoreAssemblyName = "MonoMod.Core";
        private const string Core110RuntimeTypeName = "MonoMod.Core.Platforms.Runtimes.Core110Runtime";

        internal static HarmonyBackendInitializationState Initialize(
            string gameRoot,
            string runtimeDirectory,
            string compatibilityDirectory,
            string bepInExCoreDirectory,
            Action<string> trace)
        {
            var state = new HarmonyBackendInitializationState
            {
                SolmeRelOwned = true,
                BepInExHarmonyBackendFixUsed = false,
                EnvironmentValueBefore = Environment.GetEnvironmentVariable(MonoModDmdEnvironmentVariable) ?? ""
            };

            // Source records which input won. The exception check below relies on its exact
            // strings.
            BackendSelection selection = SelectBackend(gameRoot);
            state.RequestedBackend = selection.Value;
            state.BackendSource = selection.Source;
            state.NormalizedBackend = NormalizeBackend(selection.Value);

            // An invalid value from either SolmeRel variable aborts startup. An invalid
            // MONOMOD_DMD_TYPE or config value only traces and falls back to auto.
            if (!IsSupportedBackend(state.NormalizedBackend))
            {
                if (selection.Source == "solmerel-environment" || selection.Source == "solmerel-dmd-environment")
                {
                    throw new ArgumentOutOfRangeException(
                        SolmeRelHarmonyBackendEnvironmentVariable,
                        selection.Value,
                        "Dortelio Harmony backend must be auto, dynamicmethod, methodbuilder, or cecil.");
                }

                trace?.Invoke("Dortelio ignored unsupported Harmony backend '" + selection.Value + "' from " + selection.Source + "; using auto.");
                state.NormalizedBackend = DefaultBackend;
            }

            // Auto leaves MONOMOD_DMD_TYPE untouched, so any value it already held, even an
            // unsupported one, stays in the process environment.
            if (!string.Equals(state.NormalizedBackend, DefaultBackend, StringComparison.OrdinalIgnoreCase))
            {
                // Any other backend overwrites the variable with the normalized form. For example,
                // "Dynamic-Method" is stored as "dynamicmethod".
                Environment.SetEnvironmentVariable(MonoModDmdEnvironmentVariable, state.NormalizedBackend);
                state.EnvironmentApplied = true;
            }

            state.EnvironmentValueAfter = Environment.GetEnvironmentVariable(MonoModDmdEnvironmentVariable) ?? "";
            // This can throw, in which case Status and Detail are never set and no trace is
            // written.
            ProbeMonoModCore(runtimeDirectory, compatibilityDirectory, bepInExCoreDirectory, gameRoot, state);
            state.Status = "ready";
            state.Detail = BuildDetail(state);
            trace?.Invoke("Dortelio Harmony backend initialized: " + state.Detail);
            return state;
        }

        /// <summary>
        /// Precedence is SOLMEREL_HARMONY_BACKEND, then SOLMEREL_MONOMOD_DMD_TYPE, then
        /// MONOMOD_DMD_TYPE, then BepInEx.cfg, then auto. Blank values count as unset.
        /// </summary>
        private static BackendSelection SelectBackend(string gameRoot)
        {
            string solmeRelBackend = Environment.GetEnvironmentVariable(SolmeRelHarmonyBackendEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(solmeRelBackend))
            {
                return new BackendSelection("solmerel-environment", solmeRelBackend);
            }

            string solmeRelDmd = Environment.GetEnvironmentVariable(SolmeRelMonoModDmdEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(solmeRelDmd))
            {
                return new BackendSelection("solmerel-dmd-environment", solmeRelDmd);
            }

            string monoModDmd = Environment.GetEnvironmentVariable(MonoModDmdEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(monoModDmd))
            {
                return new BackendSelection("monomod-environment", monoModDmd);
            }

            // The config file is read only when all three environment variables are blank.
            string configBackend = ReadBepInExHarmonyBackend(gameRoot);
            if (!string.IsNullOrWhiteSpace(configBackend))
            {
                return new BackendSelection("bepinex-config", configBackend);
            }

            return new BackendSelection("default", DefaultBackend);
        }

        /// <summary>
        /// Scans BepInEx.cfg as an INI file for HarmonyBackend under [Preloader]. A missing file,
        /// no such key, or any read error gives null.
        /// </summary>
        private static string ReadBepInExHarmonyBackend(string gameRoot)
        {
            try
            {
                string configPath = Path.Combine(gameRoot ?? "", "BepInEx", "config", "BepInEx.cfg");
                if (!File.Exists(configPath))
                {
                    return null;
                }

                bool inPreloaderSection = false;
                foreach (string rawLine in File.ReadLines(configPath))
                {
                    string line = rawLine.Trim();
                    // Blank lines and lines starting with # or ; are comments.
                    if (line.Length == 0 ||
                        line.StartsWith("#", StringComparison.Ordinal) ||
                        line.StartsWith(";", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        // Each section header resets the flag, so keys count only until the next
                        // section starts. The section name is trimmed and compared ignoring case.
                        inPreloaderSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), "Preloader", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inPreloaderSection)
                    {
                        int separator = line.IndexOf('=');
                        if (separator >= 0 && string.Equals(line.Substring(0, separator).Trim(), "HarmonyBackend", StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, "HarmonyBackend = cecil" gives "cecil". The first match
                            // wins, and quotes are kept here for NormalizeBackend to strip.
                            return line.Substring(separator + 1).Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Turns spelling variants into the backend names the rest of the class checks against.
        /// </summary>
        private static string NormalizeBackend(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return DefaultBackend;
            }

            // For example, "\"Dynamic_Methods\"" loses its quotes, underscores and case to become
            // "dynamicmethods", which maps to dynamicmethod. Only outer double quotes and then
            // outer single quotes are removed.
            string normalized = value.Trim().Trim('"').Trim('\'').Replace("-", "").Replace("_", "").ToLowerInvariant();
            if (string.Equals(normalized, "dynamic", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "dynamicmethods", StringComparison.OrdinalIgnoreCase))
            {
                return DynamicMethodBackend;
            }

            if (string.Equals(normalized, "methodbuilders", StringComparison.OrdinalIgnoreCase))
            {
                return MethodBuilderBackend;
            }

            // An unrecognized value is returned as it is and then rejected by IsSupportedBackend.
            return normalized;
        }

        private static bool IsSupportedBackend(string backend)
        {
            return string.Equals(backend, DefaultBackend, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(backend, DynamicMethodBackend, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(backend, MethodBuilderBackend, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(backend, CecilBackend, StringComparison.OrdinalIgnoreCase);
        }

        private static void ProbeMonoModCore(
            string runtimeDirectory,
            string compatibilityDirectory,
            string bepInExCoreDirectory,
            string gameRoot,
            HarmonyBackendInitializationState state)
        {
            // Environment.Version is the running runtime's version, so any major version of 11 or
            // higher needs Core110Runtime.
            state.MonoModCore110RuntimeRequired = Environment.Version.Major >= 11;
            // Searches the runtime, compatibility and BepInEx core folders first, then
            // BepInEx/plugins/OpenACAILoader under the game root.
            Assembly assembly = FindOrLoadAssembly(
                MonoModCoreAssemblyName,
                runtimeDirectory,
                compatibilityDirectory,
                bepInExCoreDirectory,
                Path.Combine(gameRoot ?? "", "BepInEx", "plugins", "OpenACAILoader"));

            // A MonoMod.Core that cannot be found never throws. It is marked "guarded" when
            // Core110Runtime is needed and "not-required" otherwise.
            if (assembly == null)
            {
                state.MonoModCorePresent = false;
                state.MonoModRuntimeBridgeStatus = state.MonoModCore110RuntimeRequired ? "guarded" : "not-required";
                state.MonoModRuntimeBridgeDetail = "MonoMod.Core was not resolved during early preloader probing.";
                return;
            }

            state.MonoModCorePresent = true;
            // Location is empty for an assembly loaded from bytes, so the path can be "" even when
            // the assembly is present.
            state.MonoModCoreAssemblyPath = assembly.Location ?? "";
            state.MonoModCoreAssemblyVersion = assembly.GetName().Version?.ToString() ?? "";

            // The lookup does not throw and is case-sensitive. A null result means the type is
            // absent.
            Type runtimeType = assembly.GetType(Core110RuntimeTypeName, false, false);
            state.MonoModCore110RuntimeResolvable = runtimeType != null;
            // This is the one probe failure that stops startup: the runtime needs the type and the
            // assembly lacks it.
            if (state.MonoModCore110RuntimeRequired && runtimeType == null)
            {
                state.MonoModRuntimeBridgeStatus = "failed";
                state.MonoModRuntimeBridgeDetail = "MonoMod.Core does not expose Core110Runtime for .NET 11.";
                throw new InvalidOperationException(state.MonoModRuntimeBridgeDetail);
            }

            state.MonoModRuntimeBridgeStatus = state.MonoModCore110RuntimeRequired ? "ready" : "not-required";
            state.MonoModRuntimeBridgeDetail = state.MonoModCore110RuntimeRequired
                ? "MonoMod.Core exposes Core110Runtime for .NET 11."
                : "Core110Runtime is not required on this managed runtime.";
        }

        private static Assembly FindOrLoadAssembly(string assemblyName, params string[] searchDirectories)
        {
            return BootstrapAssemblies.FindOrLoad(assemblyName, SearchDirectories(searchDirectories));
        }

        /// <summary>
        /// Runs lazily. It yields each directory that is non-blank and exists, in the given order,
        /// and skips repeats ignoring case. Paths that differ only by a trailing separator count as
        /// different.
        /// </summary>
        private static IEnumerable<string> SearchDirectories(IEnumerable<string> directories)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string directory in directories ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) && seen.Add(directory))
                {
                    yield return directory;
                }
            }
        }

        private static string BuildDetail(HarmonyBackendInitializationState state)
        {
            // For example, "Dortelio Harmony backend selected cecil from bepinex-config; set
            // MONOMOD_DMD_TYPE=cecil; ...".
            string action = string.Equals(state.NormalizedBackend, DefaultBackend, StringComparison.OrdinalIgnoreCase)
                ? "using MonoMod automatic backend selection"
                : "set MONOMOD_DMD_TYPE=" + state.NormalizedBackend;
            return "Dortelio Harmony backend selected " + Display(state.NormalizedBackend) +
                " from " + Display(state.BackendSource) + "; " + action + "; " + state.MonoModRuntimeBridgeDetail;
        }

        private static string Display(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return "unknown";
        }

        /// <summary>
        /// Pairs the raw selected value with a tag naming its source. The exception check in
        /// Initialize compares that tag.
        /// </summary>
        private readonly struct BackendSelection
        {
            internal BackendSelection(string source, string value)
            {
                Source = source;
                Value = value;
            }

            internal string Source { get; }
            internal string Value { get; }
        }
    }
}
