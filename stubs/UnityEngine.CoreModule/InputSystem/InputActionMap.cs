// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputActionMap): a named set of actions.
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem;

public sealed partial class InputActionMap : Il2CppSystem.Object
{
    private readonly List<InputAction> _actions = new();

    public InputActionMap(IntPtr pointer) : base(pointer)
    {
    }

    public InputActionMap()
    {
    }

    public InputActionMap(string name)
    {
        this.name = name;
    }

    public string name { get; set; } = string.Empty;

    public bool enabled { get; private set; }

    public ReadOnlyArray<InputAction> actions => new(_actions.ToArray());

    /// <summary>
    /// Duplicate names are accepted, and FindAction gives the first; Unity throws on a duplicate.
    /// </summary>
    public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string? binding = null)
    {
        var action = new InputAction(name, type, binding) { actionMap = this };
        _actions.Add(action);
        if (enabled) action.Enable();
        return action;
    }

    public InputAction? FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
        _actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || a.id.ToString() == actionNameOrId)
        ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'.") : null);

    public void Enable()
    {
        enabled = true;
        foreach (var action in _actions) action.Enable();
    }

    public void Disable()
    {
        enabled = false;
        foreach (var action in _actions) action.Disable();
    }
}
