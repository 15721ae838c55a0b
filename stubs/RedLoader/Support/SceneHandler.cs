// Stand-in for RedLoader (RedLoader.Support.SceneHandler): only the members Dortelio calls.
using UnityEngine.SceneManagement;

namespace RedLoader.Support;

/// <summary>
/// Queues loaded scenes and raises the scene events; the scene fallback driver of the host does
/// the hooking and the dispatch.
/// </summary>
public static partial class SceneHandler
{
    /// <summary>Loaded scenes waiting for their initialized event.</summary>
    public static readonly Queue<SceneInitEvent> scenesLoaded = new();

    private static ISceneHandlerFallbackDriver? _driver;

    private static ISceneHandlerFallbackDriver Driver =>
        _driver ??= FallbackDrivers.Create<ISceneHandlerFallbackDriver>("RedSceneFallback");

    public static void Init() => Driver.Initialize();

    public static void OnSceneLoad(Scene scene, LoadSceneMode mode) => Driver.OnSceneLoad(scene, mode);

    public static void OnSceneUnload(Scene scene) => Driver.OnSceneUnload(scene);

    public static void OnUpdate() => Driver.OnUpdate();

    /// <summary>A loaded scene; initialized one update after it was seen.</summary>
    public partial class SceneInitEvent
    {
        public int buildIndex;

        public string name = string.Empty;

        public bool wasLoadedThisTick;
    }
}
