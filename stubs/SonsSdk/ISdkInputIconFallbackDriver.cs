// Stand-in for SonsSdk (SonsSdk.ISdkInputIconFallbackDriver): the members its Dortelio implementers provide.
using Sons.Gui.Input;
using UnityEngine;

namespace SonsSdk;

public partial interface ISdkInputIconFallbackDriver
{
    IconAssetDatabase IconDatabase { get; }

    GameObject Get(string path, out string displayName, out bool isDefaultPrefab);

    GameObject Add(string path, Transform transform);

    void RetireIcon(GameObject icon, GameObject template);

    GameObject CreateKeybindIcon(SUI.SKeybindOptions options);
}
