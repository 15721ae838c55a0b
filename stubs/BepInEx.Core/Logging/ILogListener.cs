// Stand-in for BepInEx.Core (BepInEx.Logging.ILogListener): only the members Dortelio calls.
namespace BepInEx.Logging;

public partial interface ILogListener : IDisposable
{
    LogLevel LogLevelFilter { get; }

    void LogEvent(object sender, LogEventArgs eventArgs);
}
