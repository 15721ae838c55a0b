// Stand-in for AsmResolver.DotNet (ImplementationMap): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>The P/Invoke mapping of a method: the native module and entry point.</summary>
public partial class ImplementationMap : MetadataMember
{
    public ImplementationMap(ModuleReference? scope, Utf8String? name, ImplementationMapAttributes attributes)
        : base(new MetadataToken(TableIndex.ImplMap, 0))
    {
        Scope = scope;
        Name = name;
        Attributes = attributes;
    }

    public ModuleReference? Scope { get; set; }

    public Utf8String? Name { get; set; }

    public ImplementationMapAttributes Attributes { get; set; }
}
