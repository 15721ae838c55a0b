// Stand-in for AsmResolver.DotNet (Signatures.GenericParameterType): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public enum GenericParameterType
{
    Type,
    Method,
}
