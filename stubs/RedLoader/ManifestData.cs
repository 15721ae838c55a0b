// Stand-in for RedLoader (RedLoader.ManifestData): only the members Dortelio calls.
namespace RedLoader;

/// <summary>A mod package's manifest.json, as read.</summary>
public partial class ManifestData
{
    public enum EAssemblyType
    {
        Mod,
        Library
    }

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public Version? VersionObject { get; set; }

    public string Description { get; set; } = string.Empty;

    public string GameVersion { get; set; } = string.Empty;

    public string LoaderVersion { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;

    public EAssemblyType Type { get; set; }

    public string Url { get; set; } = string.Empty;

    public int Priority { get; set; }

    public string LogColor { get; set; } = string.Empty;

    public string[] Dependencies { get; set; } = Array.Empty<string>();
}
