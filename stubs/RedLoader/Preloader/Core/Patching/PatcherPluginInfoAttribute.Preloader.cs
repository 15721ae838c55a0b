// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.PatcherPluginInfoAttribute): a patcher's GUID, name and version.
using Mono.Cecil;

namespace RedLoader.Preloader.Core.Patching;

[AttributeUsage(AttributeTargets.Class)]
public partial class PatcherPluginInfoAttribute : Attribute
{
    public PatcherPluginInfoAttribute(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = SemanticVersioning.Version.TryParse(Version, out var parsed) ? parsed : null;
    }

    public string GUID { get; }
    public string Name { get; }
    public SemanticVersioning.Version? Version { get; }

    /// <summary>The type's [PatcherPluginInfo], or null when it has none.</summary>
    public static PatcherPluginInfoAttribute? FromCecilType(TypeDefinition type)
    {
        var attribute = type.CustomAttributes.FirstOrDefault(candidate =>
            candidate.AttributeType.FullName == typeof(PatcherPluginInfoAttribute).FullName);
        if (attribute == null)
            return null;
        var arguments = attribute.ConstructorArguments;
        return new PatcherPluginInfoAttribute((string)arguments[0].Value, (string)arguments[1].Value, (string)arguments[2].Value);
    }
}
