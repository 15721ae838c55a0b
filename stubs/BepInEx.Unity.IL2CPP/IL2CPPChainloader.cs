// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.IL2CPPChainloader): only the members Dortelio calls.
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx.Unity.IL2CPP;

/// <summary>
/// The IL2CPP chainloader. Initialize hands the hook to the host's <see cref="ICompatibilityChainloader"/>
/// (Dortelio.Preloader's CompatibilityChainloader), which calls <see cref="Execute"/> on the game's first scene
/// change; Initialize, the loggers and Execute run through the host's CompatibilityChainloaderLifecycle.
/// </summary>
public partial class IL2CPPChainloader : BaseChainloader<BasePlugin>
{
    private const string CompatibilityAssembly = "Dortelio.Preloader";
    private const string CompatibilityType = "Dortelio.Preloader.CompatibilityChainloader";
    private const string HostNamespace = "Dortelio.Preloader.";
    private const string LifecycleType = "CompatibilityChainloaderLifecycle";

    public static IL2CPPChainloader? Instance { get; set; }

    public event Action<PluginInfo, Assembly, BasePlugin>? PluginLoad;

    private ICompatibilityChainloader? _compatibility;

    public override void Initialize(string? gameExePath = null)
    {
        Instance = this;
        _compatibility = CreateCompatibilityChainloader();
        if (_compatibility == null)
        {
            base.Initialize(gameExePath);
            Logger.Log(LogLevel.Warning, "No host chainloader is loaded; plugins are not started for this run.");
            return;
        }
        // The host's lifecycle sets the paths, opens the console and LogOutput.log listeners (InitializeLoggers
        // below) and makes the plugin folders; the host chainloader then hooks the first scene change.
        InvokeLifecycle("Initialize", gameExePath, (Action)InitializeLoggers, (Action)(() => { }));
        _compatibility.Arm();
    }

    public override void Execute()
    {
        if (_compatibility == null)
        {
            base.Execute();
            return;
        }
        InvokeLifecycle("Execute", (Func<IList<PluginInfo>>)DiscoverHostPlugins,
            (Action<IList<PluginInfo>>)(plugins => InvokeHost("CompatibilityPluginBatch", "Load", plugins, Plugins, DependencyErrors,
                (Func<PluginInfo, Assembly, object>)LoadPlugin, (Action<PluginInfo>)OnPluginLoaded)), (Action)OnFinished);
    }

    /// <summary>
    /// The host's plugin discovery: a Cecil scan of BepInEx/plugins with the "chainloader" type cache, then
    /// the plugins in load order.
    /// </summary>
    private IList<PluginInfo> DiscoverHostPlugins()
    {
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Paths.PluginPath);
        resolver.AddSearchDirectory(Paths.BepInExAssemblyDirectory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(BasePlugin).Assembly.Location)!);
        var find = _compatibility!.GetType().Assembly.GetType(HostNamespace + "CompatibilityTypeDiscovery", true)!
            .GetMethod("Find", BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(typeof(PluginInfo));
        var found = (Dictionary<string, List<PluginInfo>>)Invoke(find, Paths.PluginPath,
            (Func<TypeDefinition, string, PluginInfo>)((type, path) =>
                (PluginInfo)InvokeHost("CompatibilityPluginCatalog", "Read", type, path, typeof(BasePlugin))!),
            (Func<AssemblyDefinition, bool>)(assembly => (bool)InvokeHost("CompatibilityPluginCatalog", "HasPlugins", assembly, "BepInEx.Core")!),
            "chainloader", new ReaderParameters { AssemblyResolver = resolver }, (Func<bool>)(static () => true))!;
        return (IList<PluginInfo>)InvokeHost("CompatibilityPluginCatalog", "Order", found.Values.SelectMany(plugins => plugins).ToList(),
            Plugins, DependencyErrors, typeof(Paths).Assembly.GetName().Version!)!;
    }

    /// <summary>The BepInEx loggers (console, LogOutput.log, Trace and HarmonyX sources), then the IL2CPP ones.</summary>
    private void InitializeLoggers()
    {
        const LogLevel levels = LogLevel.Error | LogLevel.Warning | LogLevel.Info | LogLevel.Message | LogLevel.Fatal;
        var config = ConfigFile.CoreConfig;
        InvokeLifecycle("InitializeLoggers", (Func<string>)(() => "BepInEx - " + Paths.ProcessName),
            config.Bind("Logging.Disk", "Enabled", true, "Enables writing log messages to disk."),
            config.Bind("Logging.Disk", "LogLevels", levels, "Only displays the specified log levels in the disk log output."),
            config.Bind("Logging.Disk", "AppendLog", false, "Appends to the log file instead of overwriting, on game startup."),
            config.Bind("Logging.Disk", "InstantFlushing", false, "Flush each received log entry immediately. This costs performance but helps diagnose crashes."),
            config.Bind("Logging.Disk", "ConcurrentFileLimit", 5, "Maximum number of concurrently open game log files."));
        _compatibility!.InitializeLoggers();
    }

    private void InvokeLifecycle(string name, params object?[] arguments) => InvokeHost(LifecycleType, name, arguments);

    /// <summary>Calls a static member of the host's type (by its short name in the host's namespace).</summary>
    private object? InvokeHost(string type, string name, params object?[] arguments) =>
        Invoke(_compatibility!.GetType().Assembly.GetType(HostNamespace + type, true)!
            .GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!, arguments);

    private static object? Invoke(MethodInfo method, params object?[] arguments)
    {
        try
        {
            return method.Invoke(null, arguments);
        }
        catch (TargetInvocationException error) when (error.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            throw;
        }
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
