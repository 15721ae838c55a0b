// Stand-in for RedLoader (RedLoader.RLog): the log calls of the preloader's RedLoader twins.
namespace RedLoader;

/// <summary>RedLoader's log: the string and error overloads, sent through the same callbacks as RLog.cs.</summary>
public static partial class RLog
{
    public static void Msg(string message) => SendMsg(DefaultTextColor, DefaultMelonColor, "", message);

    public static void Warning(string message) => SendWarning("", message);

    public static void Error(string message) => SendError("", message);

    public static void Error(object error) => SendError("", error?.ToString() ?? "");
}
