// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Startup.Il2CppInteropRuntime): only the members Dortelio calls.
using Il2CppInterop.Runtime.Injection;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Runtime.Startup;

/// <summary>The interop runtime of the process: its Unity version, detour provider and logger.</summary>
public sealed partial class Il2CppInteropRuntime
{
    private Il2CppInteropRuntime(RuntimeConfiguration configuration)
    {
        UnityVersion = configuration.UnityVersion;
        DetourProvider = configuration.DetourProvider;
    }

    public static Il2CppInteropRuntime Instance { get; private set; } = null!;

    public Version UnityVersion { get; }

    public IDetourProvider? DetourProvider { get; }

    public ILogger? Logger { get; private set; }

    public bool HarmonySupport { get; internal set; }

    public bool Started { get; private set; }

    public static Il2CppInteropRuntime Create(RuntimeConfiguration configuration)
    {
        if (Instance != null)
            throw new InvalidOperationException("The interop runtime is already created.");
        return Instance = new Il2CppInteropRuntime(configuration);
    }

    public Il2CppInteropRuntime AddLogger(ILogger logger)
    {
        Logger = logger;
        return this;
    }

    /// <summary>
    /// Only marks started and logs; Il2CppInterop's Start also sets up its hooks.
    /// </summary>
    public void Start()
    {
        Started = true;
        Logger?.LogInformation("Il2CppInterop runtime started for Unity {UnityVersion}", UnityVersion);
    }
}
