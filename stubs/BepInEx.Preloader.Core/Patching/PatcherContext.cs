// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.PatcherContext): only the members Dortelio calls.
using System.Reflection;
using Mono.Cecil;

namespace BepInEx.Preloader.Core.Patching;

/// <summary>The assemblies that a patching run reads, patches and loads, keyed by file name.</summary>
public partial class PatcherContext
{
    public Dictionary<string, AssemblyDefinition> AvailableAssemblies { get; } = new(StringComparer.InvariantCultureIgnoreCase);

    public Dictionary<string, string> AvailableAssembliesPaths { get; } = new(StringComparer.InvariantCultureIgnoreCase);

    public Dictionary<string, Assembly> LoadedAssemblies { get; } = new(StringComparer.InvariantCultureIgnoreCase);

    public List<BasePatcher> PatcherPlugins { get; } = new();

    public List<PatchDefinition> PatchDefinitions { get; } = new();

    public string DumpedAssembliesPath { get; set; } = "";
}
