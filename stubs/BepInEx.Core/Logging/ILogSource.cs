// Stand-in for BepInEx.Core (BepInEx.Logging.ILogSource): only the members Dortelio calls.
namespace BepInEx.Logging;

public partial interface ILogSource : IDisposable
{
    string SourceName { get; }

    event EventHandler<LogEventArgs> LogEvent;
}
