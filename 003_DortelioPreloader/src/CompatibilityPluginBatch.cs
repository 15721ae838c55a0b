/*
 * Loads a list of plugins in order into a shared GUID registry, skipping duplicates and any plugin
 * whose hard dependencies are absent, have no instance, fall outside the required version range or
 * failed earlier in the same batch. Each remaining plugin has its assembly loaded (one Assembly
 * per path within the batch), is registered, has its module constructor run and is instantiated
 * through the activate delegate, after which the loaded callback fires. Any failure undoes that
 * plugin's registration and records its GUID as failed so later dependents are skipped. Only
 * plugins instantiated in this call are returned.
 */
namespace Dortelio.Preloader;

using BepInEx;
using BepInEx.Logging;
using System.Reflection;
using System.Runtime.CompilerServices;

/// <summary>
/// Loads one plugin batch, checking hard dependencies and their versions.
/// </summary>
internal static class CompatibilityPluginBatch
{
    internal static IList<PluginInfo> Load(
        IList<PluginInfo> plugins,
        Dictionary<string, PluginInfo> registry,
        List<string> dependencyErrors,
        Func<PluginInfo, Assembly, object> activate,
        Action<PluginInfo> loaded)
    {
        var attempted = new HashSet<string>();
        var failed = new HashSet<string>();
        var assemblies = new Dictionary<string, Assembly>();
        var loadedInBatch = new List<PluginInfo>();

        foreach (var plugin in plugins)
        {
            // Catches a GUID repeated within this batch or already registered by an earlier one;
            // such plugins are skipped without being marked failed.
            if (!attempted.Add(plugin.Metadata.GUID)
                || registry.ContainsKey(plugin.Metadata.GUID))
            {
                Log(
                    LogLevel.Warning,
                    () => $"Skipping [{plugin}] because its GUID is already registered or was already attempted in this batch.");
                continue;
            }

            List<BepInDependency>? missing = null;
            var skipForFailedDependency = false;
            foreach (var dependency in plugin.Dependencies)
            {
                if (!IsHardDependency(dependency))
                    continue;

                // A dependency counts as loaded only when it is registered and also has an
                // instance.
                var depLoaded = registry.TryGetValue(
                    dependency.DependencyGUID,
                    out var depPlugin)
                    && depPlugin.Instance is not null;

                // Failure propagates down chains: if A fails and B needs A, B is skipped and
                // marked failed, so C needing B is skipped too. Dependencies must come before
                // dependents in the list, or they are reported as missing.
                if (!depLoaded && failed.Contains(dependency.DependencyGUID))
                {
                    skipForFailedDependency = true;
                    break;
                }

                // depPlugin is only dereferenced when the dependency is loaded, because the first
                // test short-circuits otherwise.
                if (!depLoaded
                    || (dependency.VersionRange != null
                    && !dependency.VersionRange.IsSatisfied(
                        depPlugin!.Metadata.Version, false)))
                {
                    missing ??= [];
                    missing.Add(dependency);
                }
            }

            if (skipForFailedDependency)
            {
                var message = $"Skipping [{plugin}] because it has a dependency that was not loaded. See previous errors for details.";
                dependencyErrors.Add(message);
                Log(LogLevel.Warning, () => message);
                failed.Add(plugin.Metadata.GUID);
                continue;
            }

            if (missing is not null)
            {
                // Each missing entry shows the GUID alone, or the GUID followed by its version
                // range in parentheses when one is set.
                var message = $"Could not load [{plugin}] because it has missing dependencies: {string.Join(", ", [.. missing.Select(dependency => dependency.VersionRange is null ? dependency.DependencyGUID : $"{dependency.DependencyGUID} ({dependency.VersionRange})")])}";
                dependencyErrors.Add(message);
                Log(LogLevel.Error, () => message);
                failed.Add(plugin.Metadata.GUID);
                continue;
            }

            try
            {
                Log(LogLevel.Info, () => $"Loading [{plugin}]");

                if (!assemblies.TryGetValue(
                    plugin.Location,
                    out var assembly))
                {
                    assemblies[plugin.Location] = assembly = Assembly.LoadFrom(
                        plugin.Location);
                }

                // If the GUID is already registered by this point, the plugin is dropped silently:
                // it is neither marked failed nor returned.
                if (!registry.TryAdd(plugin.Metadata.GUID, plugin))
                    continue;

                // A module constructor failure is only a warning; activation still goes ahead.
                TryRunModuleConstructor(plugin, assembly);

                // A null instance is turned into an exception so it follows the same cleanup path
                // as any other activation failure.
                plugin.Instance = activate(plugin, assembly)
                    ?? throw new InvalidOperationException(
                        "Plugin activation returned no instance.");
                loadedInBatch.Add(plugin);
            }
            catch (Exception error)
            {
                failed.Add(plugin.Metadata.GUID);
                // Removes the registry entry only when it is this exact plugin object, so an entry
                // added by another plugin under the same GUID remains.
                if (registry.TryGetValue(plugin.Metadata.GUID, out var registered)
                    && ReferenceEquals(registered, plugin))
                {
                    registry.Remove(plugin.Metadata.GUID);
                }

                plugin.Instance = null;
                Log(
                    LogLevel.Error,
                    () => $"Error loading [{plugin}]: {(error is System.Reflection.ReflectionTypeLoadException typeError ? BepInEx.Bootstrap.TypeLoader.TypeLoadExceptionToString(typeError) : error.ToString())}");
                continue;
            }

            try
            {
                // An exception from the observer is logged, but the plugin stays registered and in
                // the returned list.
                loaded(plugin);
            }
            catch (Exception error)
            {
                Log(
                    LogLevel.Error,
                    () => $"Error notifying observers that [{plugin}] loaded: {error}");
            }
        }

        return loadedInBatch;
    }

    private static bool IsHardDependency(BepInDependency dependency)
        => (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;

    private static void TryRunModuleConstructor(PluginInfo plugin, Assembly assembly)
    {
        try
        {
            // GetType returns null for an unknown type name, which makes the next line throw and
            // end up as the warning below.
            var type = assembly.GetType(plugin.TypeName);
            RuntimeHelpers.RunModuleConstructor(type.Module.ModuleHandle);
        }
        catch (Exception error)
        {
            Log(
                LogLevel.Warning,
                () => $"Couldn't run Module constructor for {assembly.FullName}::{plugin.TypeName}: {error}");
        }
    }

    /// <summary>
    /// The message is built inside the try, so a failure while formatting it is swallowed as well.
    /// </summary>
    private static void Log(LogLevel level, Func<string> message)
    {
        try
        {
            Logger.Log(level, message());
        }
        catch
        {
            // Logging may fail early in startup.
        }
    }
}
