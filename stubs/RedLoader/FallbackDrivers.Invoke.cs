// Stand-in for RedLoader (how RedLoader reaches the host's static preference driver): only the members Dortelio calls.
using System.Reflection;

namespace RedLoader;

public static partial class FallbackDrivers
{
    /// <summary>Calls the static method of the host type Dortelio.Loader.&lt;typeName&gt; that takes these arguments.</summary>
    public static object? Invoke(string typeName, string methodName, params object?[] arguments)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            MethodInfo? method = assembly.GetType("Dortelio.Loader." + typeName, false)?
                .GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) continue;
            try
            {
                return method.Invoke(null, arguments);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        throw new InvalidOperationException("The host provides no " + typeName + "." + methodName + ".");
    }
}
