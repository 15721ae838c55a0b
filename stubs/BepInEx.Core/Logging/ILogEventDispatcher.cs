// Stand-in for BepInEx.Core (BepInEx.Logging.ILogEventDispatcher, a seam of the fork): only the members Dortelio calls.
namespace BepInEx.Logging;

/// <summary>Replaces the logger's own delivery of a record to the listeners.</summary>
public partial interface ILogEventDispatcher
{
    void Dispatch(object sender, LogEventArgs eventArgs, IReadOnlyList<ILogListener> listeners);
}
