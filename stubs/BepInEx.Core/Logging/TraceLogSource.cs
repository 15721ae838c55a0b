// Stand-in for BepInEx.Core (BepInEx.Logging.TraceLogSource): only the members Dortelio calls.
using System.Diagnostics;

namespace BepInEx.Logging;

/// <summary>Turns System.Diagnostics.Trace output into log records of the source "Trace".</summary>
public partial class TraceLogSource : TraceListener
{
    private static TraceLogSource? _traceListener;

    protected TraceLogSource()
    {
        LogSource = new ManualLogSource("Trace");
    }

    public static bool IsListening { get; private set; }

    protected ManualLogSource LogSource { get; }

    /// <summary>Registers the one trace listener and hands back its log source.</summary>
    public static ILogSource CreateSource()
    {
        if (_traceListener == null)
        {
            _traceListener = new TraceLogSource();
            Trace.Listeners.Add(_traceListener);
            IsListening = true;
        }
        return _traceListener.LogSource;
    }

    public override void Write(string? message) => LogSource.Log(LogLevel.Info, message ?? "");

    public override void WriteLine(string? message) => LogSource.Log(LogLevel.Info, message ?? "");

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
    {
        var level = eventType switch
        {
            TraceEventType.Critical => LogLevel.Fatal,
            TraceEventType.Error => LogLevel.Error,
            TraceEventType.Warning => LogLevel.Warning,
            TraceEventType.Information => LogLevel.Info,
            _ => LogLevel.Debug
        };
        LogSource.Log(level, $"{message}".Trim());
    }
}
