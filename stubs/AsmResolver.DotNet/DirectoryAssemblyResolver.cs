// Stand-in for AsmResolver.DotNet (DirectoryAssemblyResolver): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.IO;

namespace AsmResolver.DotNet;

/// <summary>The default resolver of a module: its own folder, then the running runtime's folder.</summary>
internal sealed partial class DirectoryAssemblyResolver : AssemblyResolverBase
{
    internal DirectoryAssemblyResolver(string? directory) : base(new ByteArrayFileService())
    {
        if (directory is not null) SearchDirectories.Add(directory);
    }

    protected override string? ProbeRuntimeDirectories(AssemblyDescriptor assembly) =>
        ProbeDirectory(assembly, Path.GetDirectoryName(typeof(object).Assembly.Location)!);
}
