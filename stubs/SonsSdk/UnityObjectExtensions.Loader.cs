// Stand-in for SonsSdk (its Unity object extensions HideAndDontSave and Instantiate): only the members Dortelio calls.
using UnityEngine;

namespace SonsSdk;

public static partial class UnityObjectExtensions
{
    /// <summary>Keeps the object hidden and out of saves, and returns it.</summary>
    public static T HideAndDontSave<T>(this T obj) where T : UnityEngine.Object
    {
        obj.hideFlags = HideFlags.HideAndDontSave;
        return obj;
    }

    /// <summary>A copy of the object, active or not.</summary>
    public static GameObject Instantiate(this GameObject gameObject, bool active)
    {
        GameObject copy = UnityEngine.Object.Instantiate(gameObject);
        copy.SetActive(active);
        return copy;
    }
}
