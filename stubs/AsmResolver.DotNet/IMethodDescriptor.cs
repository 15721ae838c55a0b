// Stand-in for AsmResolver.DotNet (IMethodDescriptor): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

public partial interface IMethodDescriptor : IMemberDescriptor, IMetadataMember
{
    MethodSignature? Signature { get; }

    new MethodDefinition? Resolve();
}
