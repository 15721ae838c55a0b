// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Logging.ChainloaderLogHelper): only the members Dortelio calls.
using BepInEx.Logging;

namespace BepInEx.Preloader.Core.Logging;

public static partial class ChainloaderLogHelper
{
    /// <summary>Hands the kept preloader records to the listeners there are now, then lets them go.</summary>
    public static void RewritePreloaderLogs()
    {
        LogEventArgs[] events;
        lock (PreloaderConsoleListener.LogEvents)
        {
            events = PreloaderConsoleListener.LogEvents.ToArray();
            PreloaderConsoleListener.LogEvents.Clear();
        }
        foreach (var listener in Logger.Listeners.Where(listener => listener is not PreloaderConsoleListener))
        foreach (var logEvent in events)
            if ((logEvent.Level & listener.LogLevelFilter) != LogLevel.None)
                listener.LogEvent(logEvent.Source, logEvent);
    }
}
