// Stand-in for AsmResolver.DotNet (ExportedType): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>A type the module exports from elsewhere (a type forwarder when the implementation is an assembly).</summary>
public partial class ExportedType : MetadataMember
{
    public ExportedType(IResolutionScope? implementation, Utf8String? ns, Utf8String? name)
        : base(new MetadataToken(TableIndex.ExportedType, 0))
    {
        Implementation = implementation;
        Namespace = ns;
        Name = name;
    }

    public IResolutionScope? Implementation { get; set; }

    public Utf8String? Namespace { get; set; }

    public Utf8String? Name { get; set; }

    public TypeAttributes Attributes { get; set; }

    public override string ToString() => string.IsNullOrEmpty(Namespace) ? Name ?? string.Empty : $"{Namespace}.{Name}";
}
