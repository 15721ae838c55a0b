// Stand-in for RedLoader (RedLoader.Utils.LoaderEnvironment): the folders of the preloader's RedLoader twins.
namespace RedLoader.Utils;

public static partial class LoaderEnvironment
{
    public static string CachePath => Path.Combine(LoaderDirectory, "cache");

    public static string PatcherPluginPath => Path.Combine(LoaderDirectory, "patchers");
}
