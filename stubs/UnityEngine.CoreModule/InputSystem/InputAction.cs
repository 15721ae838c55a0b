// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputAction): an action bound to control paths; its state comes from the bound buttons, and the host can perform it.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem;

public partial class InputAction : Il2CppSystem.Object
{
    private readonly List<InputBinding> _bindings = new();
    private int _performedFrame = -1;
    private int _releasedFrame = -1;

    public InputAction(IntPtr pointer) : base(pointer)
    {
    }

    public InputAction()
    {
    }

    public InputAction(string name, InputActionType type = InputActionType.Value, string? binding = null)
    {
        this.name = name;
        this.type = type;
        if (binding != null) _bindings.Add(new InputBinding(binding));
    }

    /// <summary>What a callback receives.</summary>
    public partial struct CallbackContext
    {
        public InputAction? action { get; set; }

        public InputActionPhase phase { get; set; }

        public InputControl? control { get; set; }

        public double time { get; set; }

        public bool started => phase == InputActionPhase.Started;

        public bool performed => phase == InputActionPhase.Performed;

        public bool canceled => phase == InputActionPhase.Canceled;

        public T ReadValue<T>() where T : struct => action != null ? action.ReadValue<T>() : default;

        public bool ReadValueAsButton() => action?.IsPressed() ?? false;
    }

    public string name { get; set; } = string.Empty;
    public System.Guid id { get; } = System.Guid.NewGuid();
    public InputActionType type { get; set; }
    public bool enabled { get; private set; }
    public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
    public InputActionMap? actionMap { get; internal set; }
    public Il2CppSystem.Action<CallbackContext>? started { get; set; }
    public Il2CppSystem.Action<CallbackContext>? performed { get; set; }
    public Il2CppSystem.Action<CallbackContext>? canceled { get; set; }

    public ReadOnlyArray<InputBinding> bindings => new(_bindings.ToArray());

    public ReadOnlyArray<InputControl> controls =>
        new(_bindings.Select(b => InputSystem.FindControl(b.effectivePath)).Where(c => c != null).Select(c => c!).ToArray());

    public InputControl? activeControl => controls.FirstOrDefault(c => c is ButtonControl { isPressed: true });

    public bool triggered => _performedFrame == Time.frameCount;

    public void AddBinding(string path) => _bindings.Add(new InputBinding(path));

    public void ApplyBindingOverride(int bindingIndex, string path)
    {
        var binding = _bindings[bindingIndex];
        binding.overridePath = path;
        _bindings[bindingIndex] = binding;
    }

    public void RemoveAllBindingOverrides()
    {
        for (var i = 0; i < _bindings.Count; i++)
        {
            var binding = _bindings[i];
            binding.overridePath = null;
            _bindings[i] = binding;
        }
    }

    public string GetBindingDisplayString() =>
        string.Join(" | ", controls.Select(c => c.displayName));

    public void Enable()
    {
        enabled = true;
        phase = InputActionPhase.Waiting;
    }

    public void Disable()
    {
        enabled = false;
        phase = InputActionPhase.Disabled;
    }

    public bool IsPressed() => enabled && controls.Any(c => c is ButtonControl { isPressed: true });

    public bool WasPressedThisFrame() => enabled && (triggered || controls.Any(c => c is ButtonControl { wasPressedThisFrame: true }));

    public bool WasReleasedThisFrame() => enabled && (_releasedFrame == Time.frameCount || controls.Any(c => c is ButtonControl { wasReleasedThisFrame: true }));

    public bool WasPerformedThisFrame() => triggered;

    public T ReadValue<T>() where T : struct
    {
        // Only float, bool and Vector2 are read; another type gives default, where Unity throws.
        object value = typeof(T) == typeof(float) ? (IsPressed() ? 1f : 0f)
            : typeof(T) == typeof(bool) ? IsPressed()
            : typeof(T) == typeof(Vector2) ? controls.OfType<Vector2Control>().Select(c => c.ReadValue()).FirstOrDefault()
            : default(T);
        return (T)value;
    }

    /// <summary>Runs the action's cycle: started and performed now, canceled on release (the host's stand-in for input).</summary>
    public void Perform()
    {
        if (!enabled) return;
        _performedFrame = Time.frameCount;
        Raise(started, InputActionPhase.Started);
        Raise(performed, InputActionPhase.Performed);
    }

    public void Release()
    {
        if (!enabled) return;
        _releasedFrame = Time.frameCount;
        Raise(canceled, InputActionPhase.Canceled);
        phase = InputActionPhase.Waiting;
    }

    private void Raise(Il2CppSystem.Action<CallbackContext>? callback, InputActionPhase now)
    {
        phase = now;
        callback?.Invoke(new CallbackContext { action = this, phase = now, time = Time.realtimeSinceStartupAsDouble });
    }
}
