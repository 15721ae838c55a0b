// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputDevice): an input device.
namespace UnityEngine.InputSystem;

public partial class InputDevice : InputControl
{
    public InputDevice(IntPtr pointer) : base(pointer)
    {
    }

    public InputDevice()
    {
    }

    public bool enabled { get; set; } = true;

    public bool added { get; set; } = true;

    public int deviceId { get; set; }
}
