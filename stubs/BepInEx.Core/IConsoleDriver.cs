// Stand-in for BepInEx.Core (BepInEx.IConsoleDriver, public in the fork): only the members Dortelio calls.
namespace BepInEx;

public partial interface IConsoleDriver
{
    TextWriter StandardOut { get; }

    TextWriter? ConsoleOut { get; }

    bool ConsoleActive { get; }

    bool ConsoleIsExternal { get; }

    void Initialize(bool alreadyActive, bool useManagedEncoder);

    void CreateConsole(uint codepage);

    void DetachConsole();

    void PreventClose();

    void SetConsoleColor(ConsoleColor color);

    void SetConsoleTitle(string title);
}
