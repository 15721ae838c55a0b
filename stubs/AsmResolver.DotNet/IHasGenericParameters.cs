// Stand-in for AsmResolver.DotNet (IHasGenericParameters): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IHasGenericParameters : IMemberDescriptor
{
    IList<GenericParameter> GenericParameters { get; }
}
