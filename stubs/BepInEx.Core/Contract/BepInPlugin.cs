// Stand-in for BepInEx.Core (BepInEx.BepInPlugin): only the members Dortelio calls.
using Mono.Cecil;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public partial class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = TryParseLongVersion(Version);
    }

    public string GUID { get; protected set; }

    public string Name { get; protected set; }

    /// <summary>Null when the text is no semantic version (a plain "1.2" reads as "1.2.0").</summary>
    public SemanticVersioning.Version? Version { get; protected set; }

    public static BepInPlugin? FromCecilType(TypeDefinition type)
    {
        var attribute = CecilAttributes.Of(type, typeof(BepInPlugin)).FirstOrDefault();
        if (attribute == null)
            return null;
        var arguments = attribute.ConstructorArguments;
        return new BepInPlugin((string)arguments[0].Value, (string)arguments[1].Value, (string)arguments[2].Value);
    }

    private static SemanticVersioning.Version? TryParseLongVersion(string? version)
    {
        if (version == null)
            return null;
        if (SemanticVersioning.Version.TryParse(version, out var parsed))
            return parsed;
        // Four-part or short versions: keep major.minor.build and drop the rest.
        if (System.Version.TryParse(version, out var plain))
            return new SemanticVersioning.Version(plain.Major, Math.Max(plain.Minor, 0), Math.Max(plain.Build, 0));
        return null;
    }
}
