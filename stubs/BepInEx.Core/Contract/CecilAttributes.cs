// Stand-in for BepInEx.Core (reads the contract attributes of a Cecil type): helper of the attribute stand-ins.
using Mono.Cecil;

namespace BepInEx;

internal static partial class CecilAttributes
{
    internal static IEnumerable<CustomAttribute> Of(TypeDefinition type, Type attributeType) =>
        type.CustomAttributes.Where(attribute => attribute.AttributeType.FullName == attributeType.FullName);
}
