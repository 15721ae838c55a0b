// Stand-in for BepInEx.Core (BepInEx.Logging.LogEventArgs): only the members Dortelio calls.
namespace BepInEx.Logging;

public partial class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; protected set; }

    public LogLevel Level { get; protected set; }

    public ILogSource Source { get; protected set; }

    /// <summary>"[Level  :Source] data", the level padded to seven characters.</summary>
    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";

    public string ToStringLine() => ToString() + Environment.NewLine;
}
