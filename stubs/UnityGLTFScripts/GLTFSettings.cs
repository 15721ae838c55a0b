// Stand-in for UnityGLTFScripts (UnityGLTF.GLTFSettings): the importer plugins that are registered.
namespace UnityGLTF;

public partial class GLTFSettings
{
    private static readonly List<object> Plugins = new();

    /// <summary>The registered plugins, in registration order.</summary>
    public static IReadOnlyList<object> RegisteredPlugins
    {
        get
        {
            lock (Plugins) return Plugins.ToList();
        }
    }

    public static void RegisterPlugin<T>()
    {
        var plugin = Activator.CreateInstance(typeof(T), nonPublic: true)!;
        lock (Plugins)
        {
            if (Plugins.Any(p => p.GetType() == typeof(T))) return;
            Plugins.Add(plugin);
        }
    }
}
