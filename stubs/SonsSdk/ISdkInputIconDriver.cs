// Stand-in for SonsSdk (SonsSdk.ISdkInputIconDriver): the members its Dortelio implementers provide.
using Sons.Gui.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonsSdk;

public partial interface ISdkInputIconDriver
{
    IconAssetDatabase IconDatabase { get; }

    GameObject Get(string path, out string displayName, out bool isDefaultPrefab);

    GameObject Add(string path, Transform parent);

    GameObject CreateKeybindIcon(InputAction action, DynamicInputIcon dynamicIcon, GameObject previous);
}
