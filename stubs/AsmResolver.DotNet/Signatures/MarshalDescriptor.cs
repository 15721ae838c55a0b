// Stand-in for AsmResolver.DotNet (Signatures.MarshalDescriptor): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>How a field or parameter is marshalled.</summary>
public abstract partial class MarshalDescriptor : ExtendableBlobSignature
{
    public abstract NativeType NativeType { get; }
}
