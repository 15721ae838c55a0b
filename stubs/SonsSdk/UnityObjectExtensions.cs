// Stand-in for SonsSdk (its Unity object extension DontDestroyOnLoad): only the members Dortelio calls.
namespace SonsSdk;

public static partial class UnityObjectExtensions
{
    /// <summary>Keeps the object across scene loads and returns it.</summary>
    public static T DontDestroyOnLoad<T>(this T obj) where T : UnityEngine.Object
    {
        UnityEngine.Object.DontDestroyOnLoad(obj);
        return obj;
    }
}
