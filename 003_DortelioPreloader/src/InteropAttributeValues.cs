using AsmResolver.DotNet;

namespace Dortelio.Preloader;

/// <summary>
/// Reads the native address and token that the dummy assemblies record on each member as
/// hexadecimal string arguments of Cpp2IL's AddressAttribute and TokenAttribute.
/// </summary>
internal static class InteropAttributeValues
{
    internal static long ExtractOffset(IHasCustomAttribute member) => Extract(member, "AddressAttribute", "Offset");

    internal static long ExtractRva(IHasCustomAttribute member) => Extract(member, "AddressAttribute", "RVA");

    internal static long ExtractToken(IHasCustomAttribute member) => Extract(member, "TokenAttribute", "Token");

    /// <summary>A missing attribute or argument reads as 0.</summary>
    private static long Extract(IHasCustomAttribute member, string attribute, string argument)
    {
        var value = member.CustomAttributes
            .FirstOrDefault(candidate => candidate.Constructor?.DeclaringType?.Name == attribute)?
            .Signature?.NamedArguments.FirstOrDefault(named => named.MemberName == argument)?
            .Argument.Element;
        return value is string text ? Convert.ToInt64(text, 16) : 0;
    }
}
