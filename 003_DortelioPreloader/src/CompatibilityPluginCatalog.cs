/*
 * Turns Cecil type definitions into plugin records, then decides which plugins load and in what
 * order. Read validates one type and collects its metadata, process filters, dependencies,
 * incompatibilities and the BepInEx.Core version it references. HasPlugins is a cheap prefilter
 * that works on the whole assembly. Order keeps one plugin per valid GUID and drops GUIDs already
 * in the registry, plugins filtered out by process, and plugins incompatible with others,
 * recording each error in dependencyErrors. It returns the survivors in the order a topological
 * sort gives over their dependency GUIDs. Read and Order check GUIDs against the same pattern.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using SemanticVersioning;
using Version = SemanticVersioning.Version;

namespace Dortelio.Preloader;

internal static class CompatibilityPluginCatalog
{
    /// <summary>
    /// Matches a whole GUID made only of ASCII letters, digits, dots, underscores and hyphens, and
    /// \z also rejects a trailing newline. For example a.b_c-1 passes, while a GUID containing a
    /// space or a slash fails.
    /// </summary>
    private static Regex AllowedGuidRegex { get; } = new("\\A[a-zA-Z0-9\\._\\-]+\\z");

    internal static PluginInfo Read(TypeDefinition type, string assemblyLocation, Type pluginType)
    {
        // Only concrete, non-generic classes can be created as plugins, so these return null
        // before any base-type lookup.
        if (type.IsInterface || type.IsAbstract || type.HasGenericParameters)
        {
            return null;
        }

        // Walking the base-type chain can need other assemblies; if one cannot be resolved, this
        // type is skipped rather than failing the whole scan.
        try
        {
            if (!type.IsSubtypeOf(pluginType))
            {
                return null;
            }
        }
        catch (AssemblyResolutionException)
        {
            return null;
        }

        // A null result means the type has no plugin attribute. Each later check logs a warning
        // and returns null, so a non-null record always has a well-formed GUID, a version and a
        // name.
        BepInPlugin metadata = BepInPlugin.FromCecilType(type);
        if (metadata == null)
        {
            Logger.Log(LogLevel.Warning, $"Skipping over type [{type.FullName}] as no metadata attribute is specified");
            return null;
        }

        if (string.IsNullOrEmpty(metadata.GUID) || !AllowedGuidRegex.IsMatch(metadata.GUID))
        {
            Logger.Log(LogLevel.Warning, $"Skipping type [{type.FullName}] because its GUID [{metadata.GUID}] is of an illegal format.");
            return null;
        }

        if (metadata.Version == null)
        {
            Logger.Log(LogLevel.Warning, $"Skipping type [{type.FullName}] because its version is invalid.");
            return null;
        }

        if (metadata.Name == null)
        {
            Logger.Log(LogLevel.Warning, $"Skipping type [{type.FullName}] because its name is null.");
            return null;
        }

        System.Collections.Generic.List<BepInProcess> processes = BepInProcess.FromCecilType(type);
        System.Collections.Generic.IEnumerable<BepInDependency> dependencies = BepInDependency.FromCecilType(type);
        System.Collections.Generic.IEnumerable<BepInIncompatibility> incompatibilities = BepInIncompatibility.FromCecilType(type);

        // The targeted version comes from the assembly's reference to BepInEx.Core, not from the
        // running loader. With no such reference it falls back to 0.0, which TargetsWrongVersion
        // treats as a major mismatch unless the current major is also 0.
        var coreAssembly = type.Module.AssemblyReferences.FirstOrDefault(reference => reference.Name == "BepInEx.Core");
        var loadedVersion = coreAssembly?.Version ?? new System.Version();

        return new PluginInfo
        {
            Metadata = metadata,
            Processes = processes,
            Dependencies = dependencies,
            Incompatibilities = incompatibilities,
            TypeName = type.FullName,
            TargettedBepInExVersion = loadedVersion,
            Location = assemblyLocation
        };
    }

    /// <summary>
    /// Rejects an assembly without reading its types. It must reference the named core assembly and
    /// contain a type reference whose full name equals BepInPlugin's; if either check fails, the
    /// result is false.
    /// </summary>
    internal static bool HasPlugins(AssemblyDefinition assembly, string coreAssemblyName)
    {
        if (assembly.MainModule.AssemblyReferences.All(reference => reference.Name != coreAssemblyName))
        {
            return false;
        }

        if (assembly.MainModule.GetTypeReferences().All(reference => reference.FullName != typeof(BepInPlugin).FullName))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when the plugin may need a newer loader: a different major, a higher minor, or a higher
    /// build with an equal minor. With current 6.1.2: 6.2.0 is true, 6.0.9 is false, 6.1.3 is true,
    /// 6.1.2 is false, and any 5.x or 7.x is true. Revision is ignored.
    /// </summary>
    internal static bool TargetsWrongVersion(PluginInfo plugin, System.Version currentVersion)
    {
        var version = plugin.TargettedBepInExVersion;
        if (version.Major != currentVersion.Major)
        {
            return true;
        }

        if (version.Minor > currentVersion.Minor)
        {
            return true;
        }

        if (version.Minor < currentVersion.Minor)
        {
            return false;
        }

        return version.Build > currentVersion.Build;
    }

    internal static System.Collections.Generic.IList<PluginInfo> Order(System.Collections.Generic.IList<PluginInfo> plugins, System.Collections.Generic.Dictionary<string, PluginInfo> registry, System.Collections.Generic.List<string> dependencyErrors, System.Version currentVersion)
    {
        // pluginsByGuid holds the one chosen plugin per GUID. dependencyDict maps those GUIDs to
        // their dependency GUIDs and is sorted ordinally, so the keys reach the sort in a fixed
        // order.
        var pluginsByGuid = new System.Collections.Generic.Dictionary<string, PluginInfo>();
        var dependencyDict = new System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.IEnumerable<string>>(StringComparer.Ordinal);

        foreach (var duplicatedGroup in plugins.GroupBy(info => info.Metadata.GUID))
        {
            if (string.IsNullOrEmpty(duplicatedGroup.Key) || !AllowedGuidRegex.IsMatch(duplicatedGroup.Key))
            {
                Logger.Log(LogLevel.Warning, $"Skipping plugin GUID [{duplicatedGroup.Key}] because it is of an illegal format.");
                continue;
            }

            // A GUID already in the registry wins over every candidate in this batch, whatever
            // their versions.
            if (registry.TryGetValue(duplicatedGroup.Key, out var existingPlugin))
            {
                Logger.Log(LogLevel.Warning, $"Skipping [{duplicatedGroup.Key}] because a plugin with a similar GUID ([{existingPlugin}]) has been already loaded.");
                continue;
            }

            PluginInfo firstInstance = null;
            // Candidates are tried newest first. The first one that passes the process filter is
            // kept and every later one is skipped, so if the newest fails the filter the next
            // newest gets its chance.
            foreach (var pluginInfo in duplicatedGroup.OrderByDescending(info => info.Metadata.Version))
            {
                if (firstInstance != null)
                {
                    Logger.Log(LogLevel.Warning, $"Skipping [{pluginInfo}] because a newer version exists ({firstInstance})");
                    continue;
                }

                var filters = pluginInfo.Processes.ToList();
                // An empty filter list allows every process. Otherwise at least one filter name,
                // with any trailing .exe removed, must equal the current process name, ignoring
                // case.
                if (filters.Count != 0 && filters.All(filter => !string.Equals(WithoutExecutableSuffix(filter.ProcessName), Paths.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    Logger.Log(LogLevel.Warning, $"Skipping [{pluginInfo}] because of process filters ({string.Join(", ", pluginInfo.Processes.Select(process => process.ProcessName))})");
                    continue;
                }

                firstInstance = pluginInfo;
                dependencyDict[pluginInfo.Metadata.GUID] = pluginInfo.Dependencies.Select(dependency => dependency.DependencyGUID);
                pluginsByGuid[pluginInfo.Metadata.GUID] = pluginInfo;
            }
        }

        // Iterates a copy because entries are removed inside the loop. Removal takes effect at
        // once, so a plugin checked later no longer counts an already removed one as present.
        // Removed plugins skip the version check.
        foreach (var plugin in pluginsByGuid.Values.ToList())
        {
            if (plugin.Incompatibilities.Any(incompatibility => pluginsByGuid.ContainsKey(incompatibility.IncompatibilityGUID) || registry.ContainsKey(incompatibility.IncompatibilityGUID)))
            {
                pluginsByGuid.Remove(plugin.Metadata.GUID);
                dependencyDict.Remove(plugin.Metadata.GUID);

                // Lists the conflicting GUIDs for the message: those in this batch first, then
                // those already loaded.
                var incompatibilities = plugin.Incompatibilities
                    .Select(incompatibility => incompatibility.IncompatibilityGUID)
                    .Where(guid => pluginsByGuid.ContainsKey(guid))
                    .Concat(plugin.Incompatibilities
                        .Select(incompatibility => incompatibility.IncompatibilityGUID)
                        .Where(guid => registry.ContainsKey(guid)))
                    .ToArray();
                var error = $"Could not load [{plugin}] because it is incompatible with: {string.Join(", ", incompatibilities)}";
                dependencyErrors.Add(error);
                Logger.Log(LogLevel.Error, error);
            }
            else if (TargetsWrongVersion(plugin, currentVersion))
            {
                // A version mismatch only warns and records the message; the plugin stays in the
                // result.
                var message = $"Plugin [{plugin}] targets a wrong version of BepInEx ({plugin.TargettedBepInExVersion}) and might not work until you update";
                dependencyErrors.Add(message);
                Logger.Log(LogLevel.Warning, message);
            }
        }

        var emptyDependencies = Array.Empty<string>();

        // GUIDs the sort yields that have no chosen plugin, such as dependencies already loaded or
        // absent, are dropped here. Lookups for them get an empty dependency list.
        return Utility.TopologicalSort(dependencyDict.Keys, guid => dependencyDict.TryGetValue(guid, out var dependencies) ? dependencies : emptyDependencies)
            .ToList()
            .Where(pluginsByGuid.ContainsKey)
            .Select(guid => pluginsByGuid[guid])
            .ToList();
    }

    /// <summary>
    /// Strips a case-insensitive .exe suffix, so Game.EXE becomes Game. Null and other names come
    /// back unchanged.
    /// </summary>
    private static string WithoutExecutableSuffix(string processName)
    {
        if (processName?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
        {
            return processName[..^4];
        }

        return processName;
    }
}
