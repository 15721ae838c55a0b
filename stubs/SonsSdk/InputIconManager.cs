// Stand-in for SonsSdk (SonsSdk.InputIconManager): only the members Dortelio calls.
using Sons.Gui.Input;

namespace SonsSdk;

/// <summary>The game's input icons, found once and kept by the input icon driver.</summary>
public static partial class InputIconManager
{
    /// <summary>The game's icon database while it is live; null until found.</summary>
    public static IconAssetDatabase? _iconDatabase;
}
