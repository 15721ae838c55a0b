// Stand-in for Assembly-CSharp (Endnight.Extensions.ListExtensions): only the members Dortelio calls; runs the action on each element.
#nullable disable
namespace Endnight.Extensions
{
    public static partial class ListExtensions
    {
        public static void ForEach<T>(global::Il2CppSystem.Collections.Generic.IEnumerable<T> source, global::System.Action<T> action)
        {
            foreach (T item in source.AsManaged())
            {
                action(item);
            }
        }
    }
}
