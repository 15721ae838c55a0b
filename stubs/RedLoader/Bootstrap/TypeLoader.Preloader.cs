// Stand-in for RedLoader (RedLoader.Bootstrap.TypeLoader): plugin type discovery through Cecil.
using System.Reflection;
using System.Text;
using Mono.Cecil;

namespace RedLoader.Bootstrap;

public static partial class TypeLoader
{
    /// <summary>
    /// Reads every DLL under the directory with Cecil and selects types from the assemblies the
    /// filter accepts; one entry per readable file (empty when refused). Files that are not .NET
    /// assemblies are skipped. The stand-in keeps no cache, whatever the cache name.
    /// </summary>
    public static Dictionary<string, List<T>> FindPluginTypes<T>(string directory, Func<TypeDefinition, string, T?> typeSelector,
        Func<AssemblyDefinition, bool>? assemblyFilter = null, string? cacheName = null) where T : ICacheable, new()
    {
        var result = new Dictionary<string, List<T>>();
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(directory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(TypeLoader).Assembly.Location)!);
        foreach (var path in Directory.EnumerateFiles(directory, "*.dll", SearchOption.AllDirectories))
        {
            try
            {
                using var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver });
                var found = new List<T>();
                result[path] = found;
                if (assemblyFilter != null && !assemblyFilter(assembly))
                    continue;
                foreach (var type in assembly.MainModule.Types)
                    if (typeSelector(type, path) is { } selected)
                        found.Add(selected);
            }
            catch (BadImageFormatException)
            {
            }
        }
        return result;
    }

    /// <summary>The exception and, below it, each distinct loader exception it carries.</summary>
    public static string TypeLoadExceptionToString(ReflectionTypeLoadException ex)
    {
        var builder = new StringBuilder().AppendLine(ex.ToString());
        foreach (var message in ex.LoaderExceptions.Where(inner => inner != null).Select(inner => inner!.Message).Distinct())
            builder.Append("-- ").AppendLine(message);
        return builder.ToString();
    }
}
