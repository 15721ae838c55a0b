// Stand-in for HarmonyX (HarmonyLib.Tools.Logger, internal in Lib.Harmony): only the members Dortelio calls.
namespace HarmonyLib.Tools;

/// <summary>Harmony's log channels: a message goes to the receivers when its channel passes the filter.</summary>
public static partial class Logger
{
    [Flags]
    public enum LogChannel
    {
        None = 0,
        Info = 1 << 1,
        IL = 1 << 2,
        Warn = 1 << 3,
        Error = 1 << 4,
        Debug = 1 << 5,
        All = Info | IL | Warn | Error | Debug
    }

    public static LogChannel ChannelFilter { get; set; } = LogChannel.None;

    public static event EventHandler<LogEventArgs>? MessageReceived;

    public static bool IsEnabledFor(LogChannel channel) => (ChannelFilter & channel) != LogChannel.None;

    public static void Log(LogChannel channel, Func<string> message)
    {
        if (IsEnabledFor(channel))
            MessageReceived?.Invoke(null, new LogEventArgs { LogChannel = channel, Message = message() });
    }

    public static void LogText(LogChannel channel, string message) => Log(channel, () => message);

    public partial class LogEventArgs : EventArgs
    {
        public string Message { get; internal set; } = "";

        public LogChannel LogChannel { get; internal set; }
    }
}
