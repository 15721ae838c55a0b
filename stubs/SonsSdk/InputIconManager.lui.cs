// Stand-in for SonsSdk (SonsSdk.InputIconManager: the cached icon database): only the members Dortelio calls.
using Sons.Gui.Input;

namespace SonsSdk;

public static partial class InputIconManager
{
    /// <summary>The game's icon database, found and cached by the input icon driver.</summary>
    public static IconAssetDatabase? _iconDatabase;
}
