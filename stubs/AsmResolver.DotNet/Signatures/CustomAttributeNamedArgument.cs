// Stand-in for AsmResolver.DotNet (Signatures.CustomAttributeNamedArgument): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public partial class CustomAttributeNamedArgument
{
    public CustomAttributeNamedArgument(CustomAttributeArgumentMemberType memberType, Utf8String? memberName,
        TypeSignature argumentType, CustomAttributeArgument argument)
    {
        MemberType = memberType;
        MemberName = memberName;
        ArgumentType = argumentType;
        Argument = argument;
    }

    public CustomAttributeArgumentMemberType MemberType { get; set; }

    public Utf8String? MemberName { get; set; }

    public TypeSignature ArgumentType { get; set; }

    public CustomAttributeArgument Argument { get; set; }

    public override string ToString() => $"{MemberName} = {Argument}";
}
