// Stand-in for SonsSdk (SonsSdk.ModKeybind): only the members Dortelio calls.
using RedLoader;
using UnityEngine.InputSystem;

namespace SonsSdk;

/// <summary>A mod's keybind: an input action bound to the config entry's path, and its callbacks.</summary>
public partial class ModKeybind
{
    public ModKeybind(KeybindConfigEntry config)
    {
        Config = config;
        Action = new InputAction(config.Identifier, InputActionType.Button, config.Value);
    }

    public KeybindConfigEntry Config { get; }

    public InputAction Action { get; }

    public Action? PerformedCallbacks { get; set; }

    public Action? ReleasedCallbacks { get; set; }

    /// <summary>A check that must pass before the callbacks run.</summary>
    public Func<bool>? CustomCheck { get; set; }

    public bool NeedsInGame { get; set; }

    public bool IgnoreInConsole { get; set; } = true;

    public bool NeedsPlayerControllable { get; set; }

    public void Enable() => Action.Enable();

    public void Disable() => Action.Disable();

    /// <summary>Rebinds the action to the entry's new path.</summary>
    public void OnConfigValueChanged(string oldValue, string newValue) => Action.ApplyBindingOverride(0, newValue);

    public void Check() => ModInputCache.Driver.Check(this);

    public void ReportFailure(string phase, Exception exception) =>
        RLog.Error("Keybind " + Config.Identifier + " " + phase + " failed: " + exception);
}
