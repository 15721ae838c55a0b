// Stand-in for AsmResolver.DotNet (CustomAttribute): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class CustomAttribute : MetadataMember
{
    public CustomAttribute(ICustomAttributeType? constructor) : this(constructor, new CustomAttributeSignature())
    {
    }

    public CustomAttribute(ICustomAttributeType? constructor, CustomAttributeSignature? signature)
        : base(new MetadataToken(TableIndex.CustomAttribute, 0))
    {
        Constructor = constructor;
        Signature = signature;
    }

    public ICustomAttributeType? Constructor { get; set; }

    public CustomAttributeSignature? Signature { get; set; }

    public IHasCustomAttribute? Parent { get; internal set; }

    public override string ToString() => $"[{Constructor?.DeclaringType?.FullName}]";
}
