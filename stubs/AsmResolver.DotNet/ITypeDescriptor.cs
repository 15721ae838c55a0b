// Stand-in for AsmResolver.DotNet (ITypeDescriptor): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

public partial interface ITypeDescriptor : IMemberDescriptor
{
    string? Namespace { get; }

    IResolutionScope? Scope { get; }

    bool IsValueType { get; }

    new TypeDefinition? Resolve();

    ITypeDefOrRef ToTypeDefOrRef();

    TypeSignature ToTypeSignature();
}
