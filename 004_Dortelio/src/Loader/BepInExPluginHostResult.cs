/*
 * Captures the outcome of one plugin-host run and turns it into a plain state object. The
 * constructor clamps the three counts to zero or more and reduces each retained PluginInfo to an
 * anonymous object with four fields. CreateState combines these values with fixed identifying
 * strings and two checks that are read at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Loader
{
    internal sealed class BepInExPluginHostResult
    {
        private readonly object[] _retainedPlugins;

        internal BepInExPluginHostResult(int discoveredCount, int loadEligibleCount, int loadedThisRunCount, IReadOnlyList<BepInEx.PluginInfo> retainedPlugins, string invocationKind, IReadOnlyList<object> loadReports)
        {
            // Negative inputs are clamped, so a count of -3 is stored as 0. Positive values pass
            // through unchanged.
            DiscoveredCount = Math.Max(0, discoveredCount);
            LoadEligibleCount = Math.Max(0, loadEligibleCount);
            LoadedThisRunCount = Math.Max(0, loadedThisRunCount);
            // Only GUID, version text, type name and location are kept, so the state never holds
            // the PluginInfo objects themselves. retainedPlugins must not be null, because Select
            // would throw on it.
            _retainedPlugins = retainedPlugins.Select(info => new
            {
                Id = info.Metadata.GUID,
                Version = info.Metadata.Version.ToString(),
                TypeName = info.TypeName,
                Location = info.Location
            }).ToArray<object>();
            InvocationKind = invocationKind;
            // A null report list becomes an empty array, so the ToArray call in CreateState always
            // has a sequence to copy.
            LoadReports = loadReports ?? Array.Empty<object>();
        }

        internal int DiscoveredCount { get; }
        internal int LoadEligibleCount { get; }
        internal int LoadedThisRunCount { get; }
        internal int RetainedPluginCount => _retainedPlugins.Length;
        internal string InvocationKind { get; }
        internal IReadOnlyList<object> LoadReports { get; }

        internal object CreateState()
        {
            // pluginLoadingEnabled and registryPublicationVerified are evaluated on each call, so
            // two calls can differ if the chainloader instance changes. The two ToArray calls give
            // each state its own arrays.
            return new
            {
                gameId = "solmerel.loader.bepInExPluginHost",
                displayName = "Dortelio Loader",
                metadataName = "BepInEx IL2CPP",
                endpoint = "solmerel-bepinex-plugin-host",
                specification = InvocationKind,
                pluginLoadingEnabled = BepInExPluginCompatibility.RuntimePluginLoadingEnabled,
                registryPublicationVerified = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance is BepInExRegistry,
                discoveredCount = DiscoveredCount,
                loadEligibleCount = LoadEligibleCount,
                loadedThisRunCount = LoadedThisRunCount,
                retainedPluginCount = RetainedPluginCount,
                retainedPlugins = _retainedPlugins.ToArray(),
                loadReports = LoadReports.ToArray()
            };
        }
    }
}
