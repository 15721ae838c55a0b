using BepInEx;
using Mono.Cecil;

namespace Dortelio.Preloader;

/// <summary>
/// Resolves patcher references against the definitions the engine already owns first, so a
/// patch sees the same definition it may replace, then against the BepInEx folders.
/// </summary>
internal sealed class AssemblyPatcherResolver : IDisposable
{
    private readonly HashSet<AssemblyDefinition> _owned;
    private readonly DefaultAssemblyResolver _resolver = new();

    internal AssemblyPatcherResolver(HashSet<AssemblyDefinition> owned)
    {
        _owned = owned;
        ReaderParameters = new ReaderParameters { AssemblyResolver = _resolver };
        _resolver.ResolveFailure += (sender, reference) =>
            _owned.FirstOrDefault(assembly => assembly.Name.Name == reference.Name)
            ?? CompatibilityTypeDiscovery.ResolveFailure(sender, reference, ReaderParameters,
                [Paths.BepInExRootPath], static (_, _) => null);
    }

    internal ReaderParameters ReaderParameters { get; }

    public void Dispose() => _resolver.Dispose();
}
