// Stand-in for RedLoader (RedLoader.RLog): only the members Dortelio calls.
using System.Drawing;

namespace RedLoader;

/// <summary>
/// RedLoader's log: each line goes to the callback handlers the loader attaches (the loader's log
/// bridge), and to the console output when none is attached. The string and error overloads in
/// RLog.Preloader.cs go the same way.
/// </summary>
public static partial class RLog
{
    public static readonly Color DefaultMelonColor = Color.Cyan;

    public static readonly Color DefaultTextColor = Color.LightGray;

    public static event Action<Color, Color, string, string>? MsgDrawingCallbackHandler;

    public static event Action<string, string>? WarningCallbackHandler;

    public static event Action<string, string>? ErrorCallbackHandler;

    public static void Msg(object? message) => SendMsg(DefaultTextColor, DefaultMelonColor, "", message?.ToString() ?? "");

    public static void Msg(Color color, object? message) => SendMsg(color, DefaultMelonColor, "", message?.ToString() ?? "");

    public static void Msg(ConsoleColor color, object? message) => Msg(Color.FromName(color.ToString()), message);

    public static void MsgDirect(string message) => Msg(message);

    public static void Warning(object? message) => SendWarning("", message?.ToString() ?? "");


    private static void SendMsg(Color text, Color name, string source, string message)
    {
        var handler = MsgDrawingCallbackHandler;
        if (handler is null) Console.WriteLine(Format(source, message));
        else handler(name, text, source, message);
    }

    private static void SendWarning(string source, string message)
    {
        var handler = WarningCallbackHandler;
        if (handler is null) Console.WriteLine(Format(source, "[Warning] " + message));
        else handler(source, message);
    }

    private static void SendError(string source, string message)
    {
        var handler = ErrorCallbackHandler;
        if (handler is null) Console.WriteLine(Format(source, "[Error] " + message));
        else handler(source, message);
    }

    private static string Format(string source, string message) => string.IsNullOrEmpty(source) ? message : "[" + source + "] " + message;

    /// <summary>A mod's own log, named after the mod.</summary>
    public partial class Instance(string name, Color color)
    {
        public string Name { get; } = name;

        public Color Color { get; } = color;

        public void Msg(object? message) => SendMsg(DefaultTextColor, Color, Name, message?.ToString() ?? "");

        public void Warning(object? message) => SendWarning(Name, message?.ToString() ?? "");

        public void Error(object? message) => SendError(Name, message?.ToString() ?? "");
    }
}
