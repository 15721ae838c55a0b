// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.Controls.Vector2Control): a 2D value (read through a function the device gives it).
namespace UnityEngine.InputSystem.Controls;

public partial class Vector2Control : InputControl
{
    public Vector2Control(IntPtr pointer) : base(pointer)
    {
    }

    public Vector2Control()
    {
    }

    internal Func<Vector2> Read { get; set; } = () => Vector2.zero;

    public Vector2 ReadValue() => Read();
}
