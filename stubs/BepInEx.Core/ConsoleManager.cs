// Stand-in for BepInEx.Core (BepInEx.ConsoleManager): only the members Dortelio calls.
using BepInEx.Configuration;

namespace BepInEx;

/// <summary>Front of the bound console driver, plus the console settings of the core config.</summary>
public static partial class ConsoleManager
{
    private const uint Utf8CodePage = 65001;

    public enum ConsoleOutRedirectType
    {
        Auto,
        ConsoleOut,
        StandardOut
    }

    public static readonly ConfigEntry<bool> ConfigConsoleEnabled = ConfigFile.CoreConfig.Bind(
        "Logging.Console", "Enabled", false, "Enables showing a console for log output.");

    public static readonly ConfigEntry<ConsoleOutRedirectType> ConfigConsoleOutRedirectType = ConfigFile.CoreConfig.Bind(
        "Logging.Console", "StandardOutType", ConsoleOutRedirectType.Auto,
        "Where the console log output goes: Auto, ConsoleOut or StandardOut.");

    public static IConsoleDriver? Driver { get; set; }

    public static bool ConsoleEnabled => ConfigConsoleEnabled.Value;

    public static bool ConsoleActive => Driver?.ConsoleActive ?? false;

    public static TextWriter? StandardOutStream => Driver?.StandardOut;

    public static TextWriter? ConsoleStream => Driver?.ConsoleOut;

    public static void CreateConsole()
    {
        if (ConsoleActive)
            return;
        // This stub always passes the UTF-8 page, where BepInEx passes Shift-JIS when its
        // ShiftJisEncoding setting is on.
        RequireDriver().CreateConsole(Utf8CodePage);
    }

    public static void DetachConsole()
    {
        if (ConsoleActive)
            RequireDriver().DetachConsole();
    }

    public static void SetConsoleTitle(string title)
    {
        if (ConsoleActive)
            RequireDriver().SetConsoleTitle(title);
    }

    public static void SetConsoleColor(ConsoleColor color)
    {
        if (ConsoleActive)
            RequireDriver().SetConsoleColor(color);
    }

    private static IConsoleDriver RequireDriver() =>
        Driver ?? throw new InvalidOperationException("No console driver is bound to ConsoleManager.");
}
