// Stand-in for AsmResolver.DotNet (Signatures.CustomAttributeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>The arguments of a custom attribute.</summary>
public partial class CustomAttributeSignature : ExtendableBlobSignature
{
    public CustomAttributeSignature() : this(Array.Empty<CustomAttributeArgument>(), Array.Empty<CustomAttributeNamedArgument>())
    {
    }

    public CustomAttributeSignature(params CustomAttributeArgument[] fixedArguments)
        : this(fixedArguments, Array.Empty<CustomAttributeNamedArgument>())
    {
    }

    public CustomAttributeSignature(IEnumerable<CustomAttributeArgument> fixedArguments)
        : this(fixedArguments, Array.Empty<CustomAttributeNamedArgument>())
    {
    }

    public CustomAttributeSignature(IEnumerable<CustomAttributeArgument> fixedArguments, IEnumerable<CustomAttributeNamedArgument> namedArguments)
    {
        FixedArguments = new List<CustomAttributeArgument>(fixedArguments);
        NamedArguments = new List<CustomAttributeNamedArgument>(namedArguments);
    }

    public IList<CustomAttributeArgument> FixedArguments { get; }

    public IList<CustomAttributeNamedArgument> NamedArguments { get; }

    /// <summary>The blob as read, when its arguments could not be decoded (written back unchanged).</summary>
    internal byte[]? RawBlob { get; set; }
}
