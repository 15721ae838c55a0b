// Stand-in for RedLoader (how RedLoader and the SDK reach the host's fallback drivers): only the members Dortelio calls.
using System.Reflection;

namespace RedLoader;

/// <summary>
/// The fallback drivers of RedLoader and the SDK live in the host: each is the host type of the given name in the
/// Dortelio.Loader namespace, whose static Create() hands out the driver.
/// </summary>
public static partial class FallbackDrivers
{
    public static T Create<T>(string typeName) where T : class
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? type = assembly.GetType("Dortelio.Loader." + typeName, false);
            MethodInfo? create = type?.GetMethod("Create", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (create?.Invoke(null, null) is T driver)
                return driver;
        }

        throw new InvalidOperationException("No " + typeof(T).Name + " is available: the host provides no " + typeName + ".");
    }
}
