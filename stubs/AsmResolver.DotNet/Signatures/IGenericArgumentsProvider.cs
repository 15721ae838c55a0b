// Stand-in for AsmResolver.DotNet (Signatures.IGenericArgumentsProvider): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public partial interface IGenericArgumentsProvider
{
    IList<TypeSignature> TypeArguments { get; }
}
