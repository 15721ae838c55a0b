// Stand-in for SonsSdk (SonsSdk.ESonsScene): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>The game scenes the SDK reports.</summary>
public enum ESonsScene
{
    Title,
    TitleScene,
    MainLoading,
    MainMenu,
    Lobby,
    Game
}
