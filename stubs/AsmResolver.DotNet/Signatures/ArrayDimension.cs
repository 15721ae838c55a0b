// Stand-in for AsmResolver.DotNet (Signatures.ArrayDimension): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public readonly partial struct ArrayDimension
{
    public ArrayDimension(int? size, int? lowerBound = null)
    {
        Size = size;
        LowerBound = lowerBound;
    }

    public int? Size { get; }

    public int? LowerBound { get; }
}
