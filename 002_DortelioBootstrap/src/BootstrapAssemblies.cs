/*
 * Resolves an assembly by simple name, first among those already loaded in the current AppDomain
 * and then by loading a matching .dll from the given directories into the default load context.
 * FindOrLoad calls FindLoaded both before probing and again after a failed load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Dortelio.Bootstrap;

internal static class BootstrapAssemblies
{
    /// <summary>
    /// The name match ignores case, and the first match in GetAssemblies order is returned.
    /// </summary>
    internal static Assembly? FindLoaded(string assemblyName)
        => AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => string.Equals(
                assembly.GetName().Name,
                assemblyName,
                StringComparison.OrdinalIgnoreCase));

    internal static Assembly? FindOrLoad(
        string assemblyName,
        IEnumerable<string> directories)
    {
        var assembly = FindLoaded(assemblyName);
        if (assembly is not null) return assembly;

        foreach (var directory in directories)
        {
            var candidate = Path.Combine(
                directory,
                assemblyName + ".dll");
            if (!File.Exists(candidate)) continue;

            try
            {
                return AssemblyLoadContext.Default
                    .LoadFromAssemblyPath(candidate);
            }
            catch (FileLoadException)
            {
                // A FileLoadException is accepted only if an assembly of that name is now found
                // loaded. Otherwise it is rethrown, and the remaining directories are not tried.
                assembly = FindLoaded(assemblyName);
                if (assembly is not null) return assembly;
                throw;
            }
        }

        // Reached only when no directory holds the file.
        return null;
    }
}
