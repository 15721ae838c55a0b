// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.Controls.ButtonControl): a button; pressed state comes from the legacy Input key state.
namespace UnityEngine.InputSystem.Controls;

public partial class ButtonControl : InputControl
{
    public ButtonControl(IntPtr pointer) : base(pointer)
    {
    }

    public ButtonControl()
    {
    }

    /// <summary>The key whose state this button mirrors.</summary>
    public KeyCode Key { get; set; }

    public bool isPressed => Input.GetKey(Key);

    public bool wasPressedThisFrame => Input.GetKeyDown(Key);

    public bool wasReleasedThisFrame => Input.GetKeyUp(Key);

    public float ReadValue() => isPressed ? 1f : 0f;
}
