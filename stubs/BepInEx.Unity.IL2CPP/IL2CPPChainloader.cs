// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.IL2CPPChainloader): only the members Dortelio calls.
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

/// <summary>
/// The IL2CPP chainloader. Initialize hands the hook to the host's <see cref="ICompatibilityChainloader"/>
/// (Dortelio.Preloader's CompatibilityChainloader), which calls <see cref="BaseChainloader{TPlugin}.Execute"/>
/// on the game's first scene change.
/// </summary>
public partial class IL2CPPChainloader : BaseChainloader<BasePlugin>
{
    private const string CompatibilityAssembly = "Dortelio.Preloader";
    private const string CompatibilityType = "Dortelio.Preloader.CompatibilityChainloader";

    public static IL2CPPChainloader? Instance { get; set; }

    public event Action<PluginInfo, Assembly, BasePlugin>? PluginLoad;

    public override void Initialize(string? gameExePath = null)
    {
        Instance = this;
        base.Initialize(gameExePath);
        var compatibility = CreateCompatibilityChainloader();
        if (compatibility == null)
        {
            Logger.Log(LogLevel.Warning, "No host chainloader is loaded; plugins are not started for this run.");
            return;
        }
        compatibility.InitializeLoggers();
        compatibility.Arm();
    }

    public override BasePlugin LoadPlugin(PluginInfo pluginInfo, Assembly pluginAssembly)
    {
        var type = pluginAssembly.GetType(pluginInfo.TypeName, true)!;
        var plugin = (BasePlugin)Activator.CreateInstance(type)!;
        pluginInfo.Instance = plugin;
        OnPluginLoad(pluginInfo, pluginAssembly, plugin);
        plugin.Load();
        return plugin;
    }

    protected void OnPluginLoad(PluginInfo pluginInfo, Assembly pluginAssembly, BasePlugin plugin) =>
        PluginLoad?.Invoke(pluginInfo, pluginAssembly, plugin);

    private ICompatibilityChainloader? CreateCompatibilityChainloader()
    {
        var host = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => assembly.GetName().Name == CompatibilityAssembly);
        var create = host?.GetType(CompatibilityType)?.GetMethod("Create",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, [typeof(IL2CPPChainloader)]);
        return create?.Invoke(null, [this]) as ICompatibilityChainloader;
    }
}
