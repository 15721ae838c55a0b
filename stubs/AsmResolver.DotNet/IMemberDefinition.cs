// Stand-in for AsmResolver.DotNet (IMemberDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IMemberDefinition : IMemberDescriptor, IMetadataMember
{
}
