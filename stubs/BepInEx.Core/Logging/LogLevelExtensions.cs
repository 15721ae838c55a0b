// Stand-in for BepInEx.Core (BepInEx.Logging.LogLevelExtensions): only the members Dortelio calls.
namespace BepInEx.Logging;

public static partial class LogLevelExtensions
{
    /// <summary>The most severe level in a set of flags (Fatal is the lowest bit).</summary>
    public static LogLevel GetHighestLevel(this LogLevel levels)
    {
        foreach (LogLevel level in Enum.GetValues<LogLevel>())
            if (level != LogLevel.None && level != LogLevel.All && (levels & level) != 0)
                return level;
        return LogLevel.None;
    }

    public static ConsoleColor GetConsoleColor(this LogLevel level) => level.GetHighestLevel() switch
    {
        LogLevel.Fatal or LogLevel.Error => ConsoleColor.Red,
        LogLevel.Warning => ConsoleColor.Yellow,
        LogLevel.Message => ConsoleColor.White,
        LogLevel.Debug => ConsoleColor.DarkGray,
        _ => ConsoleColor.Gray
    };
}
