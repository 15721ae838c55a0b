// Stand-in for SUI (SUI.ISdkUiViewportDriver): the members its Dortelio implementers provide.

namespace SUI;

public partial interface ISdkUiViewportDriver
{
    void Create();

    void SetEventSystemActive(bool active);
}
