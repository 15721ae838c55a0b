// Stand-in for AsmResolver.DotNet (DirectoryAssemblyResolver): only the members Dortelio's Preloader calls, over Mono.Cecil.
using System.Collections.Concurrent;
using AsmResolver.IO;

namespace AsmResolver.DotNet;

/// <summary>The default resolver of a module: its own folder, then the running runtime's folder.</summary>
internal sealed partial class DirectoryAssemblyResolver : AssemblyResolverBase
{
    private static readonly string RuntimeDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location)!;

    /// <summary>The runtime's own libraries do not change while the process runs; every module shares one read of each.</summary>
    private static readonly ConcurrentDictionary<string, Lazy<AssemblyDefinition>> RuntimeLibraries = new(StringComparer.Ordinal);

    internal DirectoryAssemblyResolver(string? directory) : base(new ByteArrayFileService())
    {
        if (directory is not null) SearchDirectories.Add(directory);
    }

    protected override string? ProbeRuntimeDirectories(AssemblyDescriptor assembly) => ProbeDirectory(assembly, RuntimeDirectory);

    protected override AssemblyDefinition LoadAssemblyFromFile(string path) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), RuntimeDirectory, StringComparison.Ordinal)
            ? RuntimeLibraries.GetOrAdd(path, key => new Lazy<AssemblyDefinition>(() => AssemblyDefinition.FromFile(key))).Value
            : base.LoadAssemblyFromFile(path);
}
