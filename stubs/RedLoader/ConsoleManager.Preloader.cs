// Stand-in for RedLoader (RedLoader.ConsoleManager): the console calls of the RedLoader chainloader bootstrap.
namespace RedLoader;

/// <summary>RedLoader's console: off unless enabled; creating it makes it active and lets it take a title.</summary>
public static partial class ConsoleManager
{
    public static bool ConsoleEnabled { get; set; }

    public static bool ConsoleActive { get; private set; }

    public static string Title { get; private set; } = "";

    public static void CreateConsole() => ConsoleActive = true;

    public static void SetConsoleTitle(string title) => Title = title;
}
