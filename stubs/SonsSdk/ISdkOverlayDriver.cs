// Stand-in for SonsSdk (SonsSdk.ISdkOverlayDriver): the members GlobalOverlays hands to its driver.
namespace SonsSdk;

public partial interface ISdkOverlayDriver
{
    void CreateBlackScreen();

    void ToggleOverlay(bool show);

    void AddProgress(float amount);
}
