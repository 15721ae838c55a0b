/*
 * Starts the IL2CPP chainloader by hooking the game's native il2cpp_runtime_invoke export.
 * InstallRuntimeInvokeHook stores the start action, publishes a trampoline to the original
 * function and applies the detour. From then on every runtime invoke passes through
 * OnInvokeMethod, which forwards the call. The first time a method named
 * Internal_ActiveSceneChanged is invoked, it also runs the start action once. Initialize and
 * InitializeLoggers set the executable path and the console output.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using RedLoader;
using RedLoader.Unity.IL2CPP;
using RedLoader.Utils;

namespace Dortelio.Preloader;

internal static class RedChainloaderBootstrap
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint RuntimeInvokeDetourDelegate(nint method, nint obj, nint parameters, nint exc);

    /// <summary>
    /// Held in a static field so the delegate handed to the native detour stays reachable for the
    /// life of the process.
    /// </summary>
    private static readonly RuntimeInvokeDetourDelegate InvokeMethodDetour = OnInvokeMethod;
    private static RuntimeInvokeDetourDelegate originalInvoke;
    private static RedNativeDetourCompatibility runtimeInvokeDetour;
    private static Action startCallback;
    /// <summary>
    /// Stays 0 until one thread wins the start; a compare-exchange sets it to 1, so the start
    /// action can run only once.
    /// </summary>
    private static int startClaimed;

    internal static void Initialize(string gameExePath, Action initializeLoggers, Action markInitialized)
    {
        if (gameExePath != null)
        {
            // A null path leaves the environment's executable path unchanged.
            LoaderEnvironment.SetExecutablePath(gameExePath, null);
        }

        // Loggers are set up before the initialized mark and before the first log message.
        initializeLoggers();
        markInitialized();
        RLog.Msg("Chainloader initialized");
    }

    internal static void InitializeLoggers(Func<string> consoleTitle)
    {
        // Creates the console only when it is enabled and not yet open. The title is then set
        // whenever a console is active, including one just created, and the title callback runs
        // only in that case.
        if (ConsoleManager.ConsoleEnabled && !ConsoleManager.ConsoleActive)
            ConsoleManager.CreateConsole();

        if (ConsoleManager.ConsoleActive)
            ConsoleManager.SetConsoleTitle(consoleTitle());
    }

    internal static void InstallRuntimeInvokeHook(Action start)
    {
        // Stored before the hook exists, so the detour never fires without it. If GameAssembly
        // cannot be loaded, no hook is installed and start never runs.
        startCallback = start;

        if (!NativeLibrary.TryLoad("GameAssembly", typeof(IL2CPPChainloader).Assembly, null, out var moduleHandle))
        {
            RLog.Error("Could not locate Il2Cpp game assembly (GameAssembly.dll, UserAssembly.dll or libil2cpp.so). The game might be obfuscated or use a yet unsupported build of Unity.");
            return;
        }

        var nativeInvokePointer = NativeLibrary.GetExport(moduleHandle, "il2cpp_runtime_invoke");
        var invokeDetour = RedNativeDetourCompatibility.Create(nativeInvokePointer, InvokeMethodDetour);
        var transferred = false;

        try
        {
            // Publish the trampoline before the native detour can enter OnInvokeMethod.
            Volatile.Write(ref originalInvoke, invokeDetour.GenerateTrampoline<RuntimeInvokeDetourDelegate>());
            transferred = true;
            invokeDetour.ApplyForProcessLifetime();
        }
        catch
        {
            // Once originalInvoke refers to the detour's trampoline, a failure keeps the detour
            // instead of disposing it, because the published delegate comes from it.
            if (!transferred)
                TryDispose(invokeDetour);

            throw;
        }

        runtimeInvokeDetour = invokeDetour;
    }

    private static nint OnInvokeMethod(nint method, nint obj, nint parameters, nint exc)
    {
        // A cheap read skips the name lookup once start has been claimed; the compare-exchange in
        // TryStart settles races between threads.
        if (Volatile.Read(in startClaimed) == 0)
            TryStart(method);

        try
        {
            // Exceptions from the original call are reported and turned into a zero return, so
            // none propagates back to the native caller.
            return originalInvoke(method, obj, parameters, exc);
        }
        catch (Exception e)
        {
            ReportFailure(e);
            return nint.Zero;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void TryStart(nint method)
    {
        try
        {
            if (method != nint.Zero && Marshal.PtrToStringAnsi(IL2CPP.il2cpp_method_get_name(method)) == "Internal_ActiveSceneChanged" && Interlocked.CompareExchange(ref startClaimed, 1, 0) == 0)
            {
                // The callback is taken and cleared before it runs, so it is invoked once and not
                // held afterwards. If it throws, the failure is reported and startClaimed stays 1,
                // so it is not retried.
                var callback = startCallback;
                startCallback = null;
                callback();
            }
        }
        catch (Exception e)
        {
            ReportFailure(e);
        }
    }

    /// <summary>
    /// Disposes a detour that was never published. A failing dispose is logged and a failing log is
    /// swallowed, so the setup exception is the one rethrown.
    /// </summary>
    private static void TryDispose(RedNativeDetourCompatibility detour)
    {
        try
        {
            detour.Dispose();
        }
        catch (Exception e)
        {
            try
            {
                RLog.Warning($"Failed to clean up native detour after setup failure: {e}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Called from the detour path, so any logging failure is swallowed rather than escaping into
    /// the hooked call.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        try
        {
            RLog.Error("Unable to execute IL2CPP chainloader");
            RLog.Error(error);
        }
        catch
        {
        }
    }
}
