// Stand-in for AsmResolver.DotNet (ModuleReference): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A native or other module named by a P/Invoke map.</summary>
public partial class ModuleReference : MetadataMember, IResolutionScope
{
    public ModuleReference(Utf8String? name) : base(new MetadataToken(TableIndex.ModuleRef, 0)) => Name = name;

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public ModuleDefinition? ContextModule { get; internal set; }

    public AssemblyDescriptor? GetAssembly() => ContextModule?.Assembly;
}
