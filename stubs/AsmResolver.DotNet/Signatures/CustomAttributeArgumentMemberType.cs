// Stand-in for AsmResolver.DotNet (Signatures.CustomAttributeArgumentMemberType): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public enum CustomAttributeArgumentMemberType : byte
{
    Field = 0x53,
    Property = 0x54,
}
