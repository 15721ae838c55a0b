// Stand-in for AsmResolver.DotNet (IFieldDescriptor): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet;

public partial interface IFieldDescriptor : IMemberDescriptor, IMetadataMember
{
    FieldSignature? Signature { get; }

    new FieldDefinition? Resolve();
}
