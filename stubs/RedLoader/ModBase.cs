// Stand-in for RedLoader (RedLoader.ModBase): only the members Dortelio calls.
using System.Reflection;

namespace RedLoader;

public abstract partial class ModBase
{
    /// <summary>Every registered mod, in registration order.</summary>
    public static readonly List<ModBase> _registeredMelons = new();

    public static IReadOnlyList<ModBase> RegisteredMelons => _registeredMelons;

    /// <summary>The mod's id; the host sets it from the manifest when it registers the mod.</summary>
    public string ID { get; set; } = string.Empty;

    /// <summary>The assembly the mod was loaded from.</summary>
    public Assembly ModAssembly { get; set; } = null!;

    /// <summary>True while the mod is in the registered list.</summary>
    public bool Registered { get; set; }
}
