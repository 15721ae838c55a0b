// Stand-in for BepInEx.Core (BepInEx.Logging.ConsoleLogListener): only the members Dortelio calls.
using BepInEx.Configuration;

namespace BepInEx.Logging;

/// <summary>Writes records to the console of <see cref="ConsoleManager"/>, coloured by level.</summary>
public partial class ConsoleLogListener : ILogListener
{
    private static readonly ConfigEntry<LogLevel> ConfigConsoleDisplayedLevel = ConfigFile.CoreConfig.Bind(
        "Logging.Console", "LogLevels", LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info,
        "Only displays the specified log levels in the console output.");

    public LogLevel LogLevelFilter => ConfigConsoleDisplayedLevel.Value;

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        ConsoleManager.SetConsoleColor(eventArgs.Level.GetConsoleColor());
        ConsoleManager.ConsoleStream?.Write(eventArgs.ToStringLine());
        ConsoleManager.SetConsoleColor(ConsoleColor.Gray);
    }

    public void Dispose()
    {
    }
}
