// Stand-in for SUI (SUI.SUI.OnPauseMenuCreated): only the members Dortelio calls.
namespace SUI;

public static partial class SUI
{
    /// <summary>Adds the registered menu buttons to a new pause menu, through the SDK's menu button driver.</summary>
    public static void OnPauseMenuCreated(global::Sons.Gui.PauseMenu pauseMenu) =>
        SonsSdk.SdkEvents.LifecycleDriver?.MenuButtons.OnPauseMenuCreated(pauseMenu);
}
