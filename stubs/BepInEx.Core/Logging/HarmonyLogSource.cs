// Stand-in for BepInEx.Core (BepInEx.Logging.HarmonyLogSource): only the members Dortelio calls.
using BepInEx.Configuration;
using HarmonyLogger = HarmonyLib.Tools.Logger;

namespace BepInEx.Logging;

/// <summary>Turns Harmony's log channels into log records of the source "HarmonyX".</summary>
public partial class HarmonyLogSource : ILogSource
{
    private static readonly ConfigEntry<HarmonyLogger.LogChannel> LogChannels = ConfigFile.CoreConfig.Bind(
        "Harmony.Logger", "LogChannels", HarmonyLogger.LogChannel.Warn | HarmonyLogger.LogChannel.Error,
        "Specifies which Harmony log channels to listen to.");

    public HarmonyLogSource()
    {
        HarmonyLogger.ChannelFilter = LogChannels.Value;
        HarmonyLogger.MessageReceived += OnMessage;
    }

    public string SourceName => "HarmonyX";

    public event EventHandler<LogEventArgs>? LogEvent;

    public void Dispose() => HarmonyLogger.MessageReceived -= OnMessage;

    private void OnMessage(object? sender, HarmonyLogger.LogEventArgs e)
    {
        var level = e.LogChannel switch
        {
            HarmonyLogger.LogChannel.Info => LogLevel.Info,
            HarmonyLogger.LogChannel.Warn => LogLevel.Warning,
            HarmonyLogger.LogChannel.Error => LogLevel.Error,
            HarmonyLogger.LogChannel.IL => LogLevel.Debug,
            _ => LogLevel.None
        };
        if (level != LogLevel.None)
            LogEvent?.Invoke(this, new LogEventArgs(e.Message, level, this));
    }
}
