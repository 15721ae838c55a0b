// Stand-in for RedLoader (RedLoader.ConfigEntry): only the members Dortelio calls.
using Tomlet.Models;

namespace RedLoader;

/// <summary>One setting of a category, read from and written to TOML.</summary>
public abstract partial class ConfigEntry
{
    public string Identifier { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool IsHidden { get; set; }

    /// <summary>Leaves the entry out of the file while it holds its default.</summary>
    public bool DontSaveDefault { get; set; }

    public ConfigCategory Category { get; set; } = null!;

    /// <summary>The lowest value a numeric entry's control offers; null when unset.</summary>
    public float? Min { get; set; }

    /// <summary>The highest value a numeric entry's control offers; null when unset.</summary>
    public float? Max { get; set; }

    /// <summary>The values a string entry can take; empty when it is free text.</summary>
    public List<string> Options { get; set; } = new();

    public bool HasOptions => Options.Count > 0;

    /// <summary>Category identifier and entry identifier, as "Category.Entry".</summary>
    public string FullPath => (Category?.Identifier ?? string.Empty) + "." + Identifier;

    public abstract bool HasChanged { get; }

    public abstract string? GetValueAsString();

    public abstract string? GetDefaultValueAsString();

    public abstract TomlValue Save();

    public abstract void Load(TomlValue value);

    public abstract void ResetToDefault();
}
