// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.Keyboard): the keyboard, over the legacy Input state.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public partial class Keyboard : InputDevice
{
    private static Keyboard? _current;

    public Keyboard(IntPtr pointer) : base(pointer)
    {
        Setup();
    }

    public Keyboard()
    {
        Setup();
    }

    private void Setup()
    {
        name = "Keyboard";
        layout = "Keyboard";
        displayName = "Keyboard";
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None || key >= KeyCode.Mouse0) continue;
            var control = Add<ButtonControl>(ControlName(key), key.ToString());
            control.Key = key;
        }
    }

    private static string ControlName(KeyCode key)
    {
        var text = key.ToString();
        // Digits become "1", not Unity's "digit1", so such paths find nothing.
        if (text.StartsWith("Alpha")) return text[5..];
        return char.ToLowerInvariant(text[0]) + text[1..];
    }

    public static Keyboard current
    {
        get => _current ??= new Keyboard();
        set => _current = value;
    }

    public ButtonControl this[KeyCode key] => (ButtonControl)ChildList.First(c => ((ButtonControl)c).Key == key);

    public ButtonControl escapeKey => this[KeyCode.Escape];

    public ButtonControl spaceKey => this[KeyCode.Space];

    public ButtonControl enterKey => this[KeyCode.Return];

    public bool anyKeyPressed => Input.anyKey;
}
