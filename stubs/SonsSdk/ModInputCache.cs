// Stand-in for SonsSdk (SonsSdk.ModInputCache): only the members Dortelio calls.
using RedLoader;
using UnityEngine.InputSystem;

namespace SonsSdk;

/// <summary>The keybinds mods registered, one per config entry; the keybind driver polls them.</summary>
public static partial class ModInputCache
{
    public static readonly Dictionary<KeybindConfigEntry, ModKeybind> Keybinds = new();

    /// <summary>The keybinds as last polled; null after a change.</summary>
    public static ModKeybind[]? _keybindSnapshot;

    internal static ISdkKeybindDriver Driver =>
        SdkEvents.LifecycleDriver?.Keybinds ?? FallbackDrivers.Create<ISdkKeybindDriver>("InputFallback");

    public static ModKeybind GetKeybind(KeybindConfigEntry config) => Driver.GetKeybind(config);

    /// <summary>The input action of the entry's keybind.</summary>
    public static InputAction GetAction(KeybindConfigEntry config) => GetKeybind(config).Action;

    public static void CheckAll() => Driver.CheckAll();
}
