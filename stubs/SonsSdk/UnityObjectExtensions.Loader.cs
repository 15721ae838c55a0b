// Stand-in for SonsSdk (its Unity object extension Instantiate): only the members Dortelio calls.
using UnityEngine;

namespace SonsSdk;

public static partial class UnityObjectExtensions
{
    /// <summary>A copy of the object, active or not.</summary>
    public static GameObject Instantiate(this GameObject gameObject, bool active)
    {
        GameObject copy = UnityEngine.Object.Instantiate(gameObject);
        copy.SetActive(active);
        return copy;
    }
}
