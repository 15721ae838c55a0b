// Stand-in for SonsSdk (its Unity object extensions: hide flags, parenting, child lookup, lookup by name, colour alpha): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SonsSdk;

public static partial class UnityObjectExtensions
{
    /// <summary>Hides the object from the hierarchy and from saves, and returns it.</summary>
    public static T HideAndDontSave<T>(this T obj) where T : UnityEngine.Object
    {
        obj.hideFlags = HideFlags.HideAndDontSave;
        return obj;
    }

    public static void SetParent(this GameObject gameObject, Transform parent, bool worldPositionStays = false) =>
        gameObject.transform.SetParent(parent, worldPositionStays);

    /// <summary>The component on the child at the path, or null when either is missing.</summary>
    public static T? FindGet<T>(this GameObject gameObject, string path) where T : Component
    {
        var child = gameObject.transform.Find(path);
        return child ? child.GetComponent<T>() : null;
    }

    /// <summary>The first live object of that name, or null.</summary>
    public static T? FirstWithName<T>(this Il2CppArrayBase<T> objects, string name) where T : UnityEngine.Object
    {
        foreach (var candidate in objects)
        {
            if (candidate && candidate.name == name)
                return candidate;
        }
        return null;
    }

    public static Color WithAlpha(this Color color, float alpha) => new(color.r, color.g, color.b, alpha);
}
