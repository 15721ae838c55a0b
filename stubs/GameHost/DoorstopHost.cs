// Stand-in for the native Doorstop host: sets the DOORSTOP_* variables and calls Doorstop.Entrypoint.Start by name.
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace GameHost;

/// <summary>
/// Does what the native host does once .NET runs in the game process: it names the process, the
/// managed folder, the DLL search folders and the target assembly in the environment, loads the
/// target from its path and calls its Doorstop.Entrypoint.Start().
/// </summary>
public static partial class DoorstopHost
{
    public static void SetEnvironment(GameFolder game)
    {
        Environment.SetEnvironmentVariable("DOORSTOP_PROCESS_PATH", game.ExecutablePath);
        // The .NET runtime the game runs on is the one this process runs on.
        Environment.SetEnvironmentVariable("DOORSTOP_MANAGED_FOLDER_DIR", RuntimeEnvironment.GetRuntimeDirectory());
        Environment.SetEnvironmentVariable("DOORSTOP_DLL_SEARCH_DIRS", game.RuntimePath);
        Environment.SetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH", game.BootstrapPath);
        Environment.CurrentDirectory = game.Root;
        // The game process has its GameAssembly loaded, so an import of it by name from any assembly finds that
        // library, as a loaded module is found by name.
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
            name == "GameAssembly" && NativeLibrary.TryLoad(game.NativeGameAssembly, out nint library) ? library : 0;
    }

    /// <summary>
    /// Loads the assembly named by DOORSTOP_INVOKE_DLL_PATH and runs its entry point. An exception
    /// from Start (or from any static method run through Invoke) comes out as itself.
    /// </summary>
    public static void Start()
    {
        Assembly target = LoadTarget();
        MethodInfo start = target.GetType("Doorstop.Entrypoint", throwOnError: true)!
            .GetMethod("Start", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)
            ?? throw new MissingMethodException("Doorstop.Entrypoint", "Start");
        Invoke(start);
    }

    public static Assembly LoadTarget()
    {
        string path = Environment.GetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH")
            ?? throw new InvalidOperationException("DOORSTOP_INVOKE_DLL_PATH is not set.");
        string name = Path.GetFileNameWithoutExtension(path);
        // One process loads the target once, as the native host does.
        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name)
            ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
    }

    public static object? Invoke(MethodInfo method, params object?[]? arguments)
    {
        try
        {
            return method.Invoke(null, arguments);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }
}
