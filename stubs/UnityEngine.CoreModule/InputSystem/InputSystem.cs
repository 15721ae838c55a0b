// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputSystem): the input system's device and control lookup.
namespace UnityEngine.InputSystem;

public static partial class InputSystem
{
    private static readonly List<InputDevice> Devices = new();

    /// <summary>The devices present (the host adds them; a mouse and a keyboard by default).</summary>
    public static List<InputDevice> devices
    {
        get
        {
            lock (Devices)
            {
                if (Devices.Count == 0)
                {
                    Devices.Add(Mouse.current);
                    Devices.Add(Keyboard.current);
                }

                return Devices.ToList();
            }
        }
    }

    public static void AddDevice(InputDevice device)
    {
        lock (Devices) Devices.Add(device);
    }

    /// <summary>The control at a path such as "&lt;Mouse&gt;/leftButton" or "&lt;Keyboard&gt;/space".</summary>
    public static InputControl? FindControl(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        foreach (var device in devices)
        {
            var found = device.TryGetChildControl(path);
            if (found != null) return found;
        }

        return null;
    }

    public static void Update()
    {
    }
}
