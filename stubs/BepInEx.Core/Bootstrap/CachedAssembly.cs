// Stand-in for BepInEx.Core (BepInEx.Bootstrap.CachedAssembly<T>): only the members Dortelio calls.
namespace BepInEx.Bootstrap;

/// <summary>The cached discovery results of one assembly file, valid while the file hash matches.</summary>
public partial class CachedAssembly<T> where T : ICacheable
{
    public List<T> CacheItems { get; set; } = new();

    public string Hash { get; set; } = "";
}
