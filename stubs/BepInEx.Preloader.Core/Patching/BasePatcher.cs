// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.BasePatcher): only the members Dortelio calls.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Preloader.Core.Patching;

/// <summary>Base of a patcher plugin: its info attribute, a log source, a config file and the patching context.</summary>
public abstract partial class BasePatcher
{
    protected BasePatcher()
    {
        Info = (PatcherPluginInfoAttribute?)Attribute.GetCustomAttribute(GetType(), typeof(PatcherPluginInfoAttribute))
               ?? throw new InvalidOperationException(GetType().FullName + " has no PatcherPluginInfo attribute.");
        Log = Logger.CreateLogSource(Info.Name);
        Config = new ConfigFile(string.IsNullOrEmpty(Paths.ConfigPath) ? "" : Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false);
    }

    public PatcherPluginInfoAttribute Info { get; }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public PatcherContext Context { get; set; } = null!;

    public virtual void Initialize()
    {
    }

    public virtual void Finalizer()
    {
    }
}
