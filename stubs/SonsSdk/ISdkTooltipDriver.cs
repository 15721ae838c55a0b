// Stand-in for SonsSdk (SonsSdk.ISdkTooltipDriver): the members its Dortelio implementers provide.
using UnityEngine.UI;

namespace SonsSdk;

public partial interface ISdkTooltipDriver
{
    void Setup();

    void Show(string text);

    void Hide();

    void RaycastFor(GraphicRaycaster raycaster);

    void StopRaycasting();

    void Update();
}
