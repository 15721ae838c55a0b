// Stand-in for AsmResolver.DotNet (IMemberRefParent): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IMemberRefParent : IMemberDescriptor, IMetadataMember
{
}
