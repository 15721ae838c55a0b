// Stand-in for SonsSdk (SonsGameManager.ModSettingsUi): only the members Dortelio calls.
namespace SonsGameManager;

/// <summary>The page that shows a mod's settings.</summary>
public static partial class ModSettingsUi
{
    public static bool Created { get; private set; }

    public static void Create() => Created = true;
}
