// Stand-in for RedLoader (RedLoader.MelonInfoAttribute): only the members Dortelio calls.
namespace RedLoader;

/// <summary>A mod's name, version and author, as the host builds it from the manifest.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public partial class MelonInfoAttribute(Type type, string name, int versionMajor, int versionMinor, int versionRevision, string author, string? downloadLink = null) : Attribute
{
    public Type SystemType { get; } = type;

    public string Name { get; } = name;

    public string Version { get; } = versionMajor + "." + versionMinor + "." + Math.Max(0, versionRevision);

    public string Author { get; } = author;

    public string? DownloadLink { get; } = downloadLink;
}
