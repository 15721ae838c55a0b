// Stand-in for SUI (SUI.ISdkPanelBlurDriver): the members its Dortelio implementers provide.
using UnityEngine;

namespace SUI;

public partial interface ISdkPanelBlurDriver
{
    Material GetForColor(Color color);

    void SetRadius(float radius);

    void SetupBlur();
}
