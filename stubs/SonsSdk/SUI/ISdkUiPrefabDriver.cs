// Stand-in for SUI (SUI.ISdkUiPrefabDriver): the members its Dortelio implementers provide.
using UnityEngine;

namespace SUI;

public partial interface ISdkUiPrefabDriver
{
    void Initialize();
}
