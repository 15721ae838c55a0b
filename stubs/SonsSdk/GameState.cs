// Stand-in for SonsSdk (SonsSdk.GameState): only the members Dortelio calls.
namespace SonsSdk;

public static partial class GameState
{
    /// <summary>The save id of the last world loaded.</summary>
    public static uint? LastLoadedSaveId { get; set; }

    /// <summary>True while the player is in a world.</summary>
    public static bool IsInGame => TheForest.Utils.LocalPlayer.IsInWorld;

    /// <summary>True while the debug console is open.</summary>
    public static bool IsInConsole { get; set; }

    /// <summary>True while the player controls the character (no menu or cutscene).</summary>
    public static bool IsPlayerControllable { get; set; } = true;
}
