// Stand-in for BepInEx.Unity.IL2CPP (Doorstop.Entrypoint, the bridge's own Doorstop entry): only the members Dortelio calls.
using System.Reflection;

namespace Doorstop;

/// <summary>
/// The bridge entry that Dortelio.Bootstrap calls in compatibility mode. The bootstrap already owns the
/// start, so the bridge hands it back to Dortelio.Bootstrap's own RunCompatibility.
/// </summary>
public static partial class Entrypoint
{
    private const string BootstrapAssembly = "Dortelio.Bootstrap";

    public static void Start()
    {
        var bootstrap = AppDomain.CurrentDomain.GetAssemblies()
                            .FirstOrDefault(assembly => assembly.GetName().Name == BootstrapAssembly)
                        ?? throw new InvalidOperationException(BootstrapAssembly + " is not loaded; the bridge has no start to hand back to.");
        var runCompatibility = bootstrap.GetType("Doorstop.Entrypoint", true)!
                                   .GetMethod("RunCompatibility", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes)
                               ?? throw new MissingMethodException("Doorstop.Entrypoint", "RunCompatibility");
        try
        {
            runCompatibility.Invoke(null, null);
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
        }
    }
}
