// Stand-in for BepInEx.Core (BepInEx.Bootstrap.BaseChainloader<TPlugin>): only the members Dortelio calls.
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx.Bootstrap;

/// <summary>
/// Finds plugin types (subtypes of <typeparamref name="TPlugin"/> carrying <see cref="BepInPlugin"/>) in
/// the plugin folders, orders them by dependency and loads them one by one.
/// </summary>
public abstract partial class BaseChainloader<TPlugin> where TPlugin : class
{
    private readonly Dictionary<string, Assembly> _assemblies = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, PluginInfo> Plugins { get; } = new();

    public List<string> DependencyErrors { get; } = new();

    public event Action<PluginInfo>? PluginLoaded;

    public event Action? Finished;

    /// <summary>
    /// Unlike BepInEx, whose chainloader throws if it is initialized a second time, this stub keeps
    /// no initialized flag, so a repeated call simply runs again.
    /// </summary>
    public virtual void Initialize(string? gameExePath = null)
    {
        if (gameExePath != null)
            Paths.SetExecutablePath(gameExePath);
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.PatcherPluginPath);
        Logger.Log(LogLevel.Message, "Chainloader initialized");
    }

    public virtual void Execute()
    {
        try
        {
            var loaded = LoadPlugins(Paths.PluginPath);
            Logger.Log(LogLevel.Info, $"{loaded.Count} plugin{(loaded.Count == 1 ? "" : "s")} loaded");
            OnFinished();
        }
        catch (Exception error)
        {
            Logger.Log(LogLevel.Error, $"Error occurred loading plugins: {error}");
        }
        Logger.Log(LogLevel.Message, "Chainloader startup complete");
    }

    /// <summary>Discovers, orders and loads the plugins of the folders; returns the ones loaded now.</summary>
    public virtual IList<PluginInfo> LoadPlugins(params string[] pluginsPaths)
    {
        var ordered = Order(pluginsPaths.SelectMany(Discover).ToList());
        var loaded = new List<PluginInfo>();
        foreach (var plugin in ordered)
        {
            var guid = plugin.Metadata.GUID;
            var missing = plugin.Dependencies
                .Where(dependency => (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                .Where(dependency => !Plugins.TryGetValue(dependency.DependencyGUID, out var present) || present.Instance == null ||
                                     (dependency.VersionRange != null && !dependency.VersionRange.IsSatisfied(present.Metadata.Version)))
                .Select(dependency => dependency.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                Reject(plugin, "it is missing the hard dependencies " + string.Join(", ", missing));
                continue;
            }
            try
            {
                if (!_assemblies.TryGetValue(plugin.Location, out var assembly))
                    _assemblies[plugin.Location] = assembly = Assembly.LoadFrom(plugin.Location);
                Plugins[guid] = plugin;
                plugin.Instance = LoadPlugin(plugin, assembly);
                loaded.Add(plugin);
                OnPluginLoaded(plugin);
            }
            catch (Exception error)
            {
                Plugins.Remove(guid);
                plugin.Instance = null;
                Logger.Log(LogLevel.Error, $"Error loading [{plugin}]: {error}");
            }
        }
        return loaded;
    }

    public abstract TPlugin LoadPlugin(PluginInfo pluginInfo, Assembly pluginAssembly);

    protected virtual void OnPluginLoaded(PluginInfo pluginInfo) => PluginLoaded?.Invoke(pluginInfo);

    protected virtual void OnFinished() => Finished?.Invoke();

    private IEnumerable<PluginInfo> Discover(string directory)
    {
        if (!Directory.Exists(directory))
            yield break;
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(directory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(TPlugin).Assembly.Location)!);
        foreach (var path in Directory.EnumerateFiles(directory, "*.dll", SearchOption.AllDirectories))
        {
            var found = new List<PluginInfo>();
            try
            {
                using var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver });
                var core = assembly.MainModule.AssemblyReferences.FirstOrDefault(reference => reference.Name == "BepInEx.Core");
                foreach (var type in assembly.MainModule.Types.Where(IsPluginType))
                {
                    var metadata = BepInPlugin.FromCecilType(type);
                    if (metadata == null || string.IsNullOrEmpty(metadata.GUID) || metadata.Version == null)
                    {
                        Logger.Log(LogLevel.Warning, $"Skipping over type [{type.FullName}]: its plugin metadata is missing or invalid");
                        continue;
                    }
                    found.Add(new PluginInfo
                    {
                        Metadata = metadata,
                        Processes = BepInProcess.FromCecilType(type),
                        Dependencies = BepInDependency.FromCecilType(type),
                        Incompatibilities = BepInIncompatibility.FromCecilType(type),
                        TypeName = type.FullName,
                        TargettedBepInExVersion = core?.Version ?? new Version(),
                        Location = path
                    });
                }
            }
            catch (BadImageFormatException)
            {
                // Native or damaged files in the plugin folder are not plugins.
            }
            foreach (var plugin in found)
                yield return plugin;
        }
    }

    private static bool IsPluginType(TypeDefinition type)
    {
        if (type.IsInterface || type.IsAbstract || type.HasGenericParameters)
            return false;
        try
        {
            for (var current = type.BaseType; current != null; current = current.Resolve()?.BaseType)
                if (current.FullName == typeof(TPlugin).FullName)
                    return true;
        }
        catch (AssemblyResolutionException)
        {
        }
        return false;
    }

    /// <summary>
    /// Keeps the newest of each GUID, drops plugins for other processes, incompatible ones and those whose
    /// hard dependencies are absent, then sorts so that every plugin follows the plugins it depends on.
    /// </summary>
    private List<PluginInfo> Order(List<PluginInfo> discovered)
    {
        var byGuid = new SortedDictionary<string, PluginInfo>(StringComparer.Ordinal);
        foreach (var plugin in discovered.OrderByDescending(plugin => plugin.Metadata.Version))
        {
            if (Plugins.ContainsKey(plugin.Metadata.GUID) || byGuid.ContainsKey(plugin.Metadata.GUID))
            {
                Logger.Log(LogLevel.Warning, $"Skipping [{plugin}] because its GUID is already in use");
                continue;
            }
            var processes = plugin.Processes.ToList();
            if (processes.Count > 0 && !processes.Any(process =>
                    string.Equals(Path.GetFileNameWithoutExtension(process.ProcessName), Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Log(LogLevel.Warning, $"Skipping [{plugin}] because it is not meant for process {Paths.ProcessName}");
                continue;
            }
            byGuid[plugin.Metadata.GUID] = plugin;
        }

        bool Known(string guid) => byGuid.ContainsKey(guid) || Plugins.ContainsKey(guid);
        foreach (var plugin in byGuid.Values.ToList())
        {
            var incompatible = plugin.Incompatibilities.FirstOrDefault(incompatibility => Known(incompatibility.IncompatibilityGUID));
            if (incompatible != null)
                Reject(plugin, "it is incompatible with " + incompatible.IncompatibilityGUID, byGuid);
        }
        bool changed;
        do
        {
            changed = false;
            foreach (var plugin in byGuid.Values.ToList())
            {
                var missing = plugin.Dependencies.FirstOrDefault(dependency =>
                    (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Known(dependency.DependencyGUID));
                if (missing != null)
                {
                    Reject(plugin, "it is missing the hard dependency " + missing.DependencyGUID, byGuid);
                    changed = true;
                }
            }
        } while (changed);

        var ordered = new List<PluginInfo>();
        var state = new Dictionary<string, bool>();
        void Visit(PluginInfo plugin)
        {
            if (state.TryGetValue(plugin.Metadata.GUID, out var done))
            {
                if (!done)
                    DependencyErrors.Add($"[{plugin}] is part of a dependency cycle");
                return;
            }
            state[plugin.Metadata.GUID] = false;
            foreach (var dependency in plugin.Dependencies.OrderBy(dependency => dependency.DependencyGUID, StringComparer.Ordinal))
                if (byGuid.TryGetValue(dependency.DependencyGUID, out var target))
                    Visit(target);
            state[plugin.Metadata.GUID] = true;
            ordered.Add(plugin);
        }
        foreach (var plugin in byGuid.Values.ToList())
            Visit(plugin);
        return ordered;
    }

    private void Reject(PluginInfo plugin, string reason, IDictionary<string, PluginInfo>? from = null)
    {
        from?.Remove(plugin.Metadata.GUID);
        var message = $"Could not load [{plugin}] because {reason}";
        DependencyErrors.Add(message);
        Logger.Log(LogLevel.Error, message);
    }
}
