// Stand-in for MonoMod.Utils (MonoMod.Utils.FastReflectionHelper): only the members Dortelio calls.
using System.Reflection;

namespace MonoMod.Utils;

public static partial class FastReflectionHelper
{
    /// <summary>A delegate that calls the method on a target with the given arguments.</summary>
    public static FastReflectionDelegate GetFastInvoker(this MethodInfo method)
    {
        ArgumentNullException.ThrowIfNull(method);
        return (target, args) => method.Invoke(target, args);
    }
}
