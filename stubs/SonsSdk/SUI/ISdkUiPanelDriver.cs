// Stand-in for SUI (SUI.ISdkUiPanelDriver): the members its Dortelio implementers provide.
using UnityEngine;

namespace SUI;

public partial interface ISdkUiPanelDriver
{
    SPanelOptions Register(string id, Transform parent, bool enableInput, KeyCode? toggleKey);

    bool Remove(string id);
}
