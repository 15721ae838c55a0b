// Stand-in for SonsSdk (SonsSdk.GlobalOverlays): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>The SDK's loading overlay (black screen and progress bar), drawn by the overlay driver.</summary>
public static partial class GlobalOverlays
{
    private static ISdkOverlayDriver? Driver => SdkEvents.LifecycleDriver?.Overlay;

    public static void CreateBlackScreen() => Driver?.CreateBlackScreen();

    public static void ToggleOverlay(bool show) => Driver?.ToggleOverlay(show);

    public static partial class ProgressBar
    {
        public static void AddProgress(float amount) => Driver?.AddProgress(amount);
    }
}
