// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Logging.PreloaderConsoleListener): only the members Dortelio calls.
using BepInEx.Logging;

namespace BepInEx.Preloader.Core.Logging;

/// <summary>Keeps the preloader's records until the chainloader's listeners exist to replay them.</summary>
public partial class PreloaderConsoleListener : ILogListener
{
    public static List<LogEventArgs> LogEvents { get; } = new();

    public LogLevel LogLevelFilter => LogLevel.All;

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        lock (LogEvents)
            LogEvents.Add(eventArgs);
    }

    public void Dispose()
    {
    }
}
