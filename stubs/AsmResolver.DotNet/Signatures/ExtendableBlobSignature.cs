// Stand-in for AsmResolver.DotNet (Signatures.ExtendableBlobSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>Base of every signature blob; extra bytes past the blob are kept, not interpreted.</summary>
public abstract partial class ExtendableBlobSignature
{
    public byte[]? ExtraData { get; set; }
}
