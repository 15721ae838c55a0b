// Stand-in for SUI (SUI.PanelBlur.SetupBlur): only the members Dortelio calls.
namespace SUI;

public static partial class PanelBlur
{
    /// <summary>Sets up the camera's blur pass through the SDK's blur driver.</summary>
    public static void SetupBlur() => SonsSdk.SdkEvents.LifecycleDriver?.Blur.SetupBlur();
}
