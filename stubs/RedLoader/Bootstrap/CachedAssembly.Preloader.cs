// Stand-in for RedLoader (RedLoader.Bootstrap.CachedAssembly<T>): the cached discovery results of one assembly file.
namespace RedLoader.Bootstrap;

public partial class CachedAssembly<T> where T : ICacheable
{
    public List<T> CacheItems { get; set; } = new();

    public string Hash { get; set; } = "";
}
