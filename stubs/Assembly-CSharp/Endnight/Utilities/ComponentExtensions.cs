// Stand-in for Assembly-CSharp (Endnight.Utilities component lookup extensions): only the members Dortelio calls.
#nullable disable
namespace Endnight.Utilities
{
    public static partial class ComponentExtensions
    {
        /// <summary>Finds a component on the object or its children; false when there is none.</summary>
        public static bool TryGetComponentInChildren<T>(this global::UnityEngine.GameObject gameObject, out T component, bool includeInactive)
        {
            component = gameObject.GetComponentInChildren<T>(includeInactive);
            return component != null;
        }
    }
}
