using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Dortelio.Preloader;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The BepInEx IL2CPP chainloader run through the preloader's compatibility lifecycle in this process:
/// Initialize opens the BepInEx loggers, Execute discovers and loads the plugins of BepInEx/plugins.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class CompatibilityChainloaderTests : IDisposable, ILogListener
{
    private readonly PreloaderGame _game = new();
    /// <summary>
    /// Snapshots of the global logger state, so that Dispose removes only what this test and the
    /// chainloader added.
    /// </summary>
    private readonly List<ILogListener> _listenersBefore = Logger.Listeners.ToList();
    private readonly List<ILogSource> _sourcesBefore = Logger.Sources.ToList();
    private readonly List<string> _messages = [];
    private readonly IL2CPPChainloader _chainloader = new();
    private bool _finished;

    public CompatibilityChainloaderTests()
    {
        _ = PreloaderServices.GetSharedInstance();
        // The listener must be registered before Initialize, or the "Chainloader initialized"
        // message is missed.
        Logger.Listeners.Add(this);
        _chainloader.Finished += () => _finished = true;
        _chainloader.Initialize();
    }

    public LogLevel LogLevelFilter => LogLevel.All;

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        // The lock lets log events from other threads add to the list without corrupting it.
        lock (_messages)
            _messages.Add(eventArgs.Data?.ToString() ?? "");
    }

    [Fact]
    public void ExecuteRunsThePluginFolderThroughTheLifecycle()
    {
        _chainloader.Execute();

        Assert.Contains("Chainloader initialized", _messages);
        Assert.Contains("0 plugins to load", _messages);
        Assert.Contains("Chainloader startup complete", _messages);
        Assert.True(_finished);
        Assert.True(File.Exists(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
    }

    [Fact]
    public void APluginThatCannotLoadIsLeftOutWithItsDependentsAndTheRunCompletes()
    {
        // The plugin types lack BasePlugin.Load, so creating the first one fails; the second depends on it.
        TestAssemblies.Plugin(Paths.PluginPath, PreloaderGame.UniqueName("After"), typeof(BasePlugin), "test.after", "1.0.0", "test.broken");
        TestAssemblies.Plugin(Paths.PluginPath, PreloaderGame.UniqueName("Broken"), typeof(BasePlugin), "test.broken", "1.0.0");

        _chainloader.Execute();

        Assert.Contains("2 plugins to load", _messages);
        Assert.Contains(_messages, message => message.StartsWith("Error loading [Broken", StringComparison.Ordinal));
        Assert.Contains(_chainloader.DependencyErrors, error => error.StartsWith("Skipping [After", StringComparison.Ordinal));
        Assert.Empty(_chainloader.Plugins);
        Assert.Contains("Chainloader startup complete", _messages);
        Assert.True(File.Exists(Path.Combine(Paths.CachePath, "chainloader_typeloader.dat")));
    }

    public void Dispose()
    {
        foreach (var listener in Logger.Listeners.Except(_listenersBefore).ToList())
        {
            Logger.Listeners.Remove(listener);
            // This object is removed but not disposed, since that would call this Dispose again.
            if (listener != this)
                listener.Dispose();
        }
        foreach (var source in Logger.Sources.Except(_sourcesBefore).ToList())
            Logger.Sources.Remove(source);
        // The static instance is cleared so the next test's chainloader starts without this one.
        IL2CPPChainloader.Instance = null;
        _game.Dispose();
    }
}
