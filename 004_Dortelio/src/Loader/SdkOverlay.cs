using RedLoader;
using SonsSdk;

namespace Dortelio.Loader;

/// <summary>
/// The SDK's loading overlay: the black screen shown while the SDK initializes, and its progress
/// (0 to 1).
/// </summary>
internal sealed class SdkOverlay : ISdkOverlayDriver
{
    internal static readonly SdkOverlay Instance = new();

    private SdkOverlay() { }

    internal bool Created { get; private set; }

    internal bool Visible { get; private set; }

    internal float Progress { get; private set; }

    public void CreateBlackScreen()
    {
        // One black screen per process; it starts shown with no progress.
        if (Created)
            return;
        Created = true;
        Visible = true;
        Progress = 0f;
    }

    public void ToggleOverlay(bool show) => Visible = show && Created;

    public void AddProgress(float amount)
    {
        // Progress never leaves 0..1, whatever the shares add up to.
        Progress = Math.Clamp(Progress + amount, 0f, 1f);
    }
}
