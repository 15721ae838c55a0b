// Stand-in for AsmResolver.DotNet (ClassLayout): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class ClassLayout : MetadataMember
{
    public ClassLayout(ushort packingSize, uint classSize) : base(new MetadataToken(TableIndex.ClassLayout, 0))
    {
        PackingSize = packingSize;
        ClassSize = classSize;
    }

    public ushort PackingSize { get; set; }

    public uint ClassSize { get; set; }

    public TypeDefinition? Parent { get; internal set; }
}
