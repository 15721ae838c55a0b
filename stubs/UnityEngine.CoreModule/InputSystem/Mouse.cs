// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.Mouse): the mouse, over the legacy Input state.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public partial class Mouse : InputDevice
{
    private static Mouse? _current;

    public Mouse(IntPtr pointer) : base(pointer)
    {
        Setup();
    }

    public Mouse()
    {
        Setup();
    }

    /// <summary>
    /// Only position, scroll and three buttons; Unity's mouse also has delta and side buttons.
    /// </summary>
    private void Setup()
    {
        name = "Mouse";
        layout = "Mouse";
        displayName = "Mouse";
        position = Add<Vector2Control>("position", "Position");
        position.Read = () => Input.mousePosition;
        scroll = Add<Vector2Control>("scroll", "Scroll");
        scroll.Read = () => Input.mouseScrollDelta;
        leftButton = Add<ButtonControl>("leftButton", "Left Button");
        leftButton.Key = KeyCode.Mouse0;
        rightButton = Add<ButtonControl>("rightButton", "Right Button");
        rightButton.Key = KeyCode.Mouse1;
        middleButton = Add<ButtonControl>("middleButton", "Middle Button");
        middleButton.Key = KeyCode.Mouse2;
    }

    public static Mouse current
    {
        get => _current ??= new Mouse();
        set => _current = value;
    }

    public Vector2Control position { get; private set; } = null!;

    public Vector2Control scroll { get; private set; } = null!;

    public ButtonControl leftButton { get; private set; } = null!;

    public ButtonControl rightButton { get; private set; } = null!;

    public ButtonControl middleButton { get; private set; } = null!;
}
