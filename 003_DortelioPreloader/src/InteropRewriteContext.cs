using AsmResolver;
using AsmResolver.DotNet;

namespace Dortelio.Preloader;

/// <summary>
/// The whole generation run: every assembly context keyed by its original (dummy) assembly name,
/// the unstripped Unity assemblies, and one set of runtime imports per generated module.
/// </summary>
internal sealed class InteropRewriteContext
{
    /// <summary>
    /// Three indexes over the same contexts. AddAssemblyContext fills all three together.
    /// </summary>
    private readonly Dictionary<string, InteropAssemblyContext> assembliesByName = new();
    private readonly Dictionary<AssemblyDefinition, InteropAssemblyContext> assembliesByNew = new();
    private readonly Dictionary<AssemblyDefinition, InteropAssemblyContext> assembliesByOriginal = new();
    /// <summary>
    /// One set of imports per module, because references must be imported into the module that uses
    /// them.
    /// </summary>
    private readonly Dictionary<ModuleDefinition, InteropRuntimeReferences> imports = new();

    internal InteropRewriteContext(InteropGenerationOptions options, InteropAssemblyMetadata unityAssemblies)
    {
        Options = options;
        UnityAssemblies = unityAssemblies;
    }

    internal InteropGenerationOptions Options { get; }

    internal InteropAssemblyMetadata UnityAssemblies { get; }

    /// <summary>The stable names of the original types whose names are obfuscated.</summary>
    internal IReadOnlyDictionary<TypeDefinition, string> ObfuscatedTypeNames { get; init; } = new Dictionary<TypeDefinition, string>();

    /// <summary>
    /// Enumerates the by-name index. A name registered twice yields only its latest context.
    /// </summary>
    internal IEnumerable<InteropAssemblyContext> Assemblies => assembliesByName.Values;

    /// <summary>
    /// Throws KeyNotFoundException until a context named "mscorlib" has been added.
    /// </summary>
    internal InteropAssemblyContext CorLib => GetAssemblyByName("mscorlib");

    /// <summary>
    /// Re-adding a name or assembly overwrites the earlier entry in that index.
    /// </summary>
    internal void AddAssemblyContext(Utf8String name, InteropAssemblyContext assembly)
    {
        assembliesByName[name] = assembly;
        assembliesByNew[assembly.NewAssembly] = assembly;
        assembliesByOriginal[assembly.OriginalAssembly] = assembly;
    }

    internal InteropRuntimeReferences GetImports(ModuleDefinition module)
    {
        if (!imports.TryGetValue(module, out var references))
            imports.Add(module, references = new InteropRuntimeReferences(module, this));
        return references;
    }

    /// <summary>
    /// Throws on an unknown name. The TryGet overloads return null for unknown or null names.
    /// </summary>
    internal InteropAssemblyContext GetAssemblyByName(string name) => assembliesByName[name];

    internal InteropAssemblyContext? TryGetAssemblyByName(string? name) =>
        name is not null && assembliesByName.TryGetValue(name, out var assembly) ? assembly : null;

    internal InteropAssemblyContext? TryGetAssemblyByName(Utf8String? name) => TryGetAssemblyByName(name?.Value);

    internal InteropAssemblyContext GetContextForNewAssembly(AssemblyDefinition assembly) => assembliesByNew[assembly];

    internal InteropAssemblyContext GetNewAssemblyForOriginal(AssemblyDefinition original) => assembliesByOriginal[original];

    /// <summary>
    /// The original type must belong to a module with an assembly; a detached type throws.
    /// </summary>
    internal InteropTypeContext GetNewTypeForOriginal(TypeDefinition original) =>
        GetNewAssemblyForOriginal(original.DeclaringModule!.Assembly!).GetContextForOriginalType(original);

    internal InteropTypeContext GetContextForNewType(TypeDefinition type) =>
        GetContextForNewAssembly(type.DeclaringModule!.Assembly!).GetContextForNewType(type);

    internal InteropTypeContext? TryGetTypeByName(string assembly, string type) =>
        TryGetAssemblyByName(assembly)?.TryGetTypeByName(type);
}
