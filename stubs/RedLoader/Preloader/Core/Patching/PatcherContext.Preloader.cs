// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.PatcherContext): the state of one patching run.
using System.Reflection;
using Mono.Cecil;

namespace RedLoader.Preloader.Core.Patching;

/// <summary>The patchers, their patches and the assemblies read, patched and loaded, keyed by file name.</summary>
public partial class PatcherContext
{
    public Dictionary<string, AssemblyDefinition> AvailableAssemblies { get; } = new(StringComparer.InvariantCultureIgnoreCase);
    public Dictionary<string, string> AvailableAssembliesPaths { get; } = new(StringComparer.InvariantCultureIgnoreCase);
    public Dictionary<string, Assembly> LoadedAssemblies { get; } = new(StringComparer.InvariantCultureIgnoreCase);
    public List<BasePatcher> PatcherPlugins { get; } = new();
    public List<PatchDefinition> PatchDefinitions { get; } = new();
    public string DumpedAssembliesPath { get; set; } = "";
}
