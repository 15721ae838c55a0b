// Stand-in for AsmResolver.DotNet (Signatures.SimpleMarshalDescriptor): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>A marshal descriptor that is only a native type.</summary>
public partial class SimpleMarshalDescriptor : MarshalDescriptor
{
    public SimpleMarshalDescriptor(NativeType nativeType) => NativeType = nativeType;

    public override NativeType NativeType { get; }
}
