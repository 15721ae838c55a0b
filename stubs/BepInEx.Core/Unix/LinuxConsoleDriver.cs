// Stand-in for BepInEx.Core (BepInEx.Unix.LinuxConsoleDriver): only the members Dortelio calls.
using System.Text;

namespace BepInEx.Unix;

/// <summary>The process's own terminal is the console: colours and title are ANSI escape sequences.</summary>
public partial class LinuxConsoleDriver : IConsoleDriver
{
    private bool _initialized;

    public TextWriter StandardOut { get; private set; } = TextWriter.Null;

    public TextWriter? ConsoleOut { get; private set; }

    public bool ConsoleActive { get; private set; }

    public bool ConsoleIsExternal => false;

    public void Initialize(bool alreadyActive, bool useManagedEncoder)
    {
        if (_initialized)
            throw new InvalidOperationException("The console driver is already initialized.");
        _initialized = true;
        StandardOut = useManagedEncoder
            ? TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true })
            : Console.Out;
        ConsoleActive = alreadyActive;
        ConsoleOut = alreadyActive ? StandardOut : null;
    }

    public void CreateConsole(uint codepage)
    {
        ConsoleOut = StandardOut;
        ConsoleActive = true;
    }

    public void DetachConsole()
    {
        ConsoleOut = null;
        ConsoleActive = false;
    }

    public void PreventClose()
    {
    }

    public void SetConsoleColor(ConsoleColor color)
    {
        if (ConsoleActive)
            ConsoleOut?.Write("\u001b[" + AnsiColor(color) + "m");
    }

    public void SetConsoleTitle(string title)
    {
        if (ConsoleActive)
            ConsoleOut?.Write("\u001b]2;" + title.Replace("\u0007", "") + "\u0007");
    }

    private static string AnsiColor(ConsoleColor color) => color switch
    {
        ConsoleColor.Black => "30",
        ConsoleColor.DarkRed => "31",
        ConsoleColor.DarkGreen => "32",
        ConsoleColor.DarkYellow => "33",
        ConsoleColor.DarkBlue => "34",
        ConsoleColor.DarkMagenta => "35",
        ConsoleColor.DarkCyan => "36",
        ConsoleColor.Gray => "37",
        ConsoleColor.DarkGray => "90",
        ConsoleColor.Red => "91",
        ConsoleColor.Green => "92",
        ConsoleColor.Yellow => "93",
        ConsoleColor.Blue => "94",
        ConsoleColor.Magenta => "95",
        ConsoleColor.Cyan => "96",
        _ => "97"
    };
}
