// Stand-in for AsmResolver.DotNet (IMetadataResolver): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IMetadataResolver
{
    IAssemblyResolver AssemblyResolver { get; }

    TypeDefinition? ResolveType(ITypeDescriptor? type);

    MethodDefinition? ResolveMethod(IMethodDescriptor? method);

    FieldDefinition? ResolveField(IFieldDescriptor? field);
}
