// Stand-in for SonsSdk (SonsSdk.ISdkGlobalInputDriver): the members its Dortelio implementers provide.
using UnityEngine;

namespace SonsSdk;

public partial interface ISdkGlobalInputDriver
{
    bool RegisterKey(KeyCode key, Action action);

    void UnregisterKey(KeyCode key);

    void UnregisterKey(KeyCode key, Action action);

    void Initialize();

    void OnGameActivated();

    void OnUpdate();
}
