// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.PatcherPluginInfoAttribute): the patcher metadata read through Cecil.
using Mono.Cecil;

namespace BepInEx.Preloader.Core.Patching;

public partial class PatcherPluginInfoAttribute
{
    /// <summary>The type's [PatcherPluginInfo] (GUID, name, version), or null when it has none.</summary>
    public static new PatcherPluginInfoAttribute? FromCecilType(TypeDefinition type)
    {
        var attribute = type.CustomAttributes.FirstOrDefault(candidate =>
            candidate.AttributeType.FullName == typeof(PatcherPluginInfoAttribute).FullName);
        if (attribute == null)
            return null;
        var arguments = attribute.ConstructorArguments;
        return new PatcherPluginInfoAttribute((string)arguments[0].Value, (string)arguments[1].Value, (string)arguments[2].Value);
    }
}
