// Stand-in for SonsSdk (SonsSdk.GameResources: fonts and materials by name): only the members Dortelio calls.
using TMPro;
using UnityEngine;

namespace SonsSdk;

public static partial class GameResources
{
    /// <summary>The loaded font of that name, or null.</summary>
    public static TMP_FontAsset? GetFont(string name) => FindByName<TMP_FontAsset>(name);

    /// <summary>The loaded material of that name, or null.</summary>
    public static Material? GetMaterial(string name) => FindByName<Material>(name);

    private static T? FindByName<T>(string name) where T : UnityEngine.Object
    {
        foreach (var candidate in Resources.FindObjectsOfTypeAll<T>())
        {
            if (candidate && candidate.name == name)
                return candidate;
        }
        return null;
    }
}
