// Stand-in for AsmResolver.DotNet (Signatures.ArrayTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A multi-dimensional (or non-zero-based) array.</summary>
public partial class ArrayTypeSignature : ArrayBaseTypeSignature
{
    public ArrayTypeSignature(TypeSignature baseType) : this(baseType, 1)
    {
    }

    public ArrayTypeSignature(TypeSignature baseType, int rank) : base(baseType)
    {
        Dimensions = new List<ArrayDimension>();
        for (var i = 0; i < rank; i++) Dimensions.Add(new ArrayDimension(null, 0));
    }

    public ArrayTypeSignature(TypeSignature baseType, params ArrayDimension[] dimensions) : base(baseType) =>
        Dimensions = new List<ArrayDimension>(dimensions);

    public IList<ArrayDimension> Dimensions { get; }

    public override int Rank => Dimensions.Count;

    public override ElementType ElementType => ElementType.Array;

    protected override string Suffix => "[" + new string(',', Math.Max(0, Rank - 1)) + "]";

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new ArrayTypeSignature(BaseType.InstantiateGenericTypes(context), Dimensions.ToArray());
}
