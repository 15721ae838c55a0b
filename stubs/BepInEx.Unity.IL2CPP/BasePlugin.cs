// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.BasePlugin): only the members Dortelio calls.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

/// <summary>Base of an IL2CPP plugin: a log source named after the plugin and its own config file.</summary>
public abstract partial class BasePlugin
{
    protected BasePlugin()
        : this(null)
    {
    }

    /// <summary>Takes a ready log source instead of making one from the plugin's name.</summary>
    protected BasePlugin(ManualLogSource? log)
    {
        var metadata = MetadataHelper.GetMetadata(this);
        Log = log ?? Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
        var file = (metadata?.GUID ?? GetType().FullName) + ".cfg";
        Config = new ConfigFile(string.IsNullOrEmpty(Paths.ConfigPath) ? "" : Path.Combine(Paths.ConfigPath, file), false);
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();

    public virtual bool Unload() => false;
}
