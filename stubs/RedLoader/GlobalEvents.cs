// Stand-in for RedLoader (RedLoader.GlobalEvents): only the members Dortelio calls.
namespace RedLoader;

/// <summary>The loader-wide lifecycle events; the host invokes them from the engine's callbacks.</summary>
public static partial class GlobalEvents
{
    public static readonly MelonEvent OnPreModsLoaded = new();
    public static readonly MelonEvent OnApplicationStart = new();
    public static readonly MelonEvent OnApplicationLateStart = new();
    public static readonly MelonEvent MelonHarmonyInit = new();
    public static readonly MelonEvent OnUpdate = new();
    public static readonly MelonEvent OnFixedUpdate = new();
    public static readonly MelonEvent OnLateUpdate = new();
    public static readonly MelonEvent OnGUI = new();
    public static readonly MelonEvent OnApplicationQuit = new();
    public static readonly MelonEvent OnApplicationDefiniteQuit = new();
    public static readonly MelonEvent<int, string> OnSceneWasLoaded = new();
    public static readonly MelonEvent<int, string> OnSceneWasInitialized = new();
    public static readonly MelonEvent<int, string> OnSceneWasUnloaded = new();
}
