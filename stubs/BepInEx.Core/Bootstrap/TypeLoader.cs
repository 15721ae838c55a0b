// Stand-in for BepInEx.Core (BepInEx.Bootstrap.TypeLoader): only the members Dortelio calls.
using System.Reflection;
using System.Text;

namespace BepInEx.Bootstrap;

public static partial class TypeLoader
{
    /// <summary>The exception and, below it, each distinct loader exception it carries.</summary>
    public static string TypeLoadExceptionToString(ReflectionTypeLoadException ex)
    {
        var builder = new StringBuilder().AppendLine(ex.ToString());
        foreach (var message in ex.LoaderExceptions.Where(inner => inner != null).Select(inner => inner!.Message).Distinct())
            builder.Append("-- ").AppendLine(message);
        return builder.ToString();
    }
}
