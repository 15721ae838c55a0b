// Stand-in for RedLoader (RedLoader.ModBase): only the members Dortelio calls.
using System.Reflection;

namespace RedLoader;

public abstract partial class ModBase
{
    /// <summary>The mod's id; the host sets it from the manifest when it registers the mod.</summary>
    public string ID { get; set; } = string.Empty;

    /// <summary>The assembly the mod was loaded from.</summary>
    public Assembly ModAssembly { get; set; } = null!;
}
