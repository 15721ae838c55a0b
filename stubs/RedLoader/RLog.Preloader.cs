// Stand-in for RedLoader (RedLoader.RLog): the log calls of the preloader's RedLoader twins.
namespace RedLoader;

/// <summary>RedLoader's log: each line goes to the console with its level.</summary>
public static partial class RLog
{
    public static void Msg(string message) => Write("Message", message);

    public static void Warning(string message) => Write("Warning", message);

    public static void Error(string message) => Write("Error", message);

    public static void Error(object error) => Write("Error", error?.ToString() ?? "");

    private static void Write(string level, string message) => Console.Out.WriteLine($"[RedLoader] [{level}] {message}");
}
