// Stand-in for SonsSdk (SonsSdk.GameResources: a loaded material or font by name): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SonsSdk;

public static partial class GameResources
{
    /// <summary>Null when the resource loader found no material of that name.</summary>
    public static Material? GetMaterial(string name) => Materials.GetValueOrDefault(name);

    /// <summary>Null when the resource loader found no font of that name.</summary>
    public static TMP_FontAsset? GetFont(string name) => Fonts.GetValueOrDefault(name);
}
