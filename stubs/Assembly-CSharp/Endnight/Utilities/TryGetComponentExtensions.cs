// Stand-in for Assembly-CSharp (Endnight.Utilities.TryGetComponentExtensions): only the members Dortelio calls; the obvious lookup.
#nullable disable
namespace Endnight.Utilities
{
    public static partial class TryGetComponentExtensions
    {
        public static bool TryGetComponentInParent<T>(this global::UnityEngine.GameObject gameObject, out T component)
        {
            component = gameObject == null ? default : gameObject.GetComponentInParent<T>();
            return component != null;
        }
    }
}
