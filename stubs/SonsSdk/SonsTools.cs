// Stand-in for SonsSdk (SonsSdk.SonsTools): only the members Dortelio calls.
using RedLoader;

namespace SonsSdk;

public static partial class SonsTools
{
    /// <summary>The last message shown, until its time runs out.</summary>
    public static string? CurrentMessage { get; private set; }

    public static DateTime MessageUntilUtc { get; private set; }

    /// <summary>Shows a short message to the player for the given seconds.</summary>
    public static void ShowMessage(string message, float duration)
    {
        CurrentMessage = message;
        MessageUntilUtc = DateTime.UtcNow.AddSeconds(duration);
        RLog.Msg(message);
    }
}
