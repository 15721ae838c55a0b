// Stand-in for SonsSdk (SonsSdk.GlobalInput): only the members Dortelio calls.
using RedLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonsSdk;

/// <summary>
/// Global key callbacks and the game's "use" action. The registrations live here; the installed
/// global input driver registers, polls and dispatches them.
/// </summary>
public static partial class GlobalInput
{
    public static readonly List<KeyRegistration> _keyRegistrations = new();

    /// <summary>The registrations as last dispatched; null after a change.</summary>
    public static KeyRegistration[]? _keySnapshot;

    /// <summary>The game's use action while a world is active.</summary>
    public static InputAction? _useAction;

    /// <summary>When the use action was performed.</summary>
    public static readonly MelonEvent OnUsePerformed = new();

    private static ISdkGlobalInputDriver Driver =>
        SdkEvents.LifecycleDriver?.GlobalInput ?? FallbackDrivers.Create<ISdkGlobalInputDriver>("GlobalInput");

    public static void Init() => Driver.Initialize();

    public static bool RegisterKey(KeyCode key, Action action) => Driver.RegisterKey(key, action);

    public static void UnregisterKey(KeyCode key) => Driver.UnregisterKey(key);

    public static void OnUpdate() => Driver.OnUpdate();

    public static void OnGameActivated() => Driver.OnGameActivated();

    /// <summary>Logs a callback that failed; the others keep running.</summary>
    public static void ReportFailure(string source, Exception exception) =>
        RLog.Error("Global input " + source + " failed: " + exception);

    public partial class KeyRegistration
    {
        public KeyCode Key { get; set; }

        public Action Action { get; set; } = null!;
    }
}
