/*
 * Derives a full set of BepInEx directory and file paths from the game executable and writes them
 * into static properties of the given paths type by reflection. Initialize computes every value
 * first. GetRequiredSetter then checks each property for existence, exact type and a static
 * setter, and the setters run in array order only when all fourteen pass. A missing data directory
 * or a mismatched member throws before any property is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dortelio.Bootstrap
{
    // Supplies the process paths required by BepInEx.Paths through the
    // static setters of its public properties.
    internal static class CompatibilityPathInitializer
    {
        internal static void Initialize(
            Type pathsType,
            string executablePath,
            string bepInExRootPath,
            string managedPath,
            string[] dllSearchDirectories)
        {
            string processName = Path.GetFileNameWithoutExtension(executablePath);
            string gameRootPath = Path.GetDirectoryName(executablePath)!;
            // For /Games/X.app/Contents/MacOS/X the loop walks up from /Games/X.app/Contents/MacOS
            // three times to /Games, so the data directory is looked for beside the bundle.
            if (OperatingSystem.IsMacOS()) {
                // macOS app bundles resolve three directory levels upward.
                for (int I = 1; I < 4; I++)
                    gameRootPath = Path.GetDirectoryName(gameRootPath)!;
            }

            // Tries the process name plus _Data first, then Data: for X.exe in /g that is
            // /g/X_Data, then /g/Data.
            string gameDataPath = Path.Combine(gameRootPath, processName + "_Data");
            if (!Directory.Exists(gameDataPath))
                gameDataPath = Path.Combine(gameRootPath, "Data");
            if (!Directory.Exists(gameDataPath))
                throw new DirectoryNotFoundException("Failed to extract valid GameDataPath from executablePath: " + executablePath);
            if (managedPath is null)
                managedPath = Path.Combine(gameDataPath, "Managed");

            if (bepInExRootPath is null)
                bepInExRootPath = Path.Combine(gameRootPath, "BepInEx");
            string configPath = Path.Combine(bepInExRootPath, "config");
            string assemblyDirectory = Path.Combine(bepInExRootPath, "core");
            // The assembly file is named after the assembly that defines pathsType and sits in the
            // core directory.
            string assemblyPath = Path.Combine(assemblyDirectory,
                pathsType.Assembly.GetName().Name + ".dll");

            // Caller directories come first and the managed path last; Distinct keeps the first
            // occurrence, so a caller that already lists the managed path keeps it at its earlier
            // position.
            string[] baseSearchDirectories = (dllSearchDirectories ?? Array.Empty<string>())
                .Append(managedPath).Distinct(StringComparer.Ordinal).ToArray();

            var assignments = new[]
            {
                ("ExecutablePath", (object)executablePath),
                ("ProcessName", processName),
                ("GameRootPath", gameRootPath),
                ("GameDataPath", gameDataPath),
                ("ManagedPath", managedPath),
                ("BepInExRootPath", bepInExRootPath),
                ("ConfigPath", configPath),
                ("BepInExConfigPath", Path.Combine(configPath, "BepInEx.cfg")),
                ("PluginPath", Path.Combine(bepInExRootPath, "plugins")),
                ("PatcherPluginPath", Path.Combine(bepInExRootPath, "patchers")),
                ("BepInExAssemblyDirectory", assemblyDirectory),
                ("BepInExAssemblyPath", assemblyPath),
                ("CachePath", Path.Combine(bepInExRootPath, "cache")),
                ("DllSearchPaths", (object)baseSearchDirectories),
            };

            // Resolve every required member before mutating BepInEx state, then
            // invoke the static setters exactly once in deterministic order.
            foreach (var assignment in assignments.Select(value =>
                (GetRequiredSetter(pathsType, value.Item1, value.Item2.GetType()), value.Item2)).ToArray())
                assignment.Item1.Invoke(null, new[] { assignment.Item2 });
        }

        /// <summary>
        /// The expected type is the runtime type of each value, so string properties must be
        /// exactly string and DllSearchPaths exactly string[]; any other property type is rejected.
        /// Non-public setters are accepted as long as they are static.
        /// </summary>
        static MethodInfo GetRequiredSetter(Type pathsType, string name, Type valueType)
        {
            var property = pathsType.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (property is null || property.PropertyType != valueType)
                throw new MissingMemberException(pathsType.FullName, name);
            MethodInfo? setter = property.GetSetMethod(true);
            if (setter is null || !setter.IsStatic)
                throw new MissingMethodException(pathsType.FullName, "set_" + name);
            return setter;
        }
    }
}
