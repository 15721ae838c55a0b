// Stand-in for RedLoader (RedLoader.ConfigEntry<T>: the range and choices a settings page shows): only the members Dortelio calls.
namespace RedLoader;

public partial class ConfigEntry<T>
{
    /// <summary>The lowest value a numeric setting's slider offers; null leaves the page's default.</summary>
    public float? Min { get; set; }

    /// <summary>The highest value a numeric setting's slider offers; null leaves the page's default.</summary>
    public float? Max { get; set; }

    /// <summary>The values a text setting can take; empty for free text.</summary>
    public List<string> Options { get; set; } = new();

    public bool HasOptions => Options.Count > 0;
}
