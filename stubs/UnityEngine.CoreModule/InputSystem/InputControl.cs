// Stand-in for Unity.InputSystem (UnityEngine.InputSystem.InputControl): one control of a device.
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem;

public partial class InputControl : Il2CppSystem.Object
{
    public InputControl(IntPtr pointer) : base(pointer)
    {
    }

    public InputControl()
    {
    }

    public string name { get; set; } = string.Empty;

    public string displayName { get; set; } = string.Empty;

    public string shortDisplayName { get; set; } = string.Empty;

    public string path => device == null || ReferenceEquals(device, this) ? "/" + name : device.path + "/" + name;

    public string layout { get; set; } = string.Empty;

    public InputDevice? device { get; set; }

    public InputControl? parent { get; set; }

    internal List<InputControl> ChildList { get; } = new();

    public ReadOnlyArray<InputControl> children => new(ChildList.ToArray());

    /// <summary>Finds a child by a path whose last part is the child's name.</summary>
    public InputControl? TryGetChildControl(string path)
    {
        var device = path.StartsWith('<') ? path[1..path.IndexOf('>')] : null;
        if (device != null && !string.Equals(device, layout, StringComparison.OrdinalIgnoreCase) && !string.Equals(device, name, StringComparison.OrdinalIgnoreCase))
            return null;
        // Only the last path part is matched among direct children; Unity resolves the whole path.
        var last = path[(path.LastIndexOf('/') + 1)..];
        return ChildList.FirstOrDefault(c => string.Equals(c.name, last, StringComparison.OrdinalIgnoreCase));
    }

    internal T Add<T>(string childName, string display) where T : InputControl, new()
    {
        var child = new T { name = childName, displayName = display, shortDisplayName = display, device = this as InputDevice ?? device, parent = this };
        ChildList.Add(child);
        return child;
    }
}
