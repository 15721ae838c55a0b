// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUILayoutOption): one size option of a layout control.
namespace UnityEngine;

public sealed partial class GUILayoutOption : Il2CppSystem.Object
{
    public GUILayoutOption(IntPtr pointer) : base(pointer)
    {
        Kind = string.Empty;
    }

    internal GUILayoutOption(string kind, object value)
    {
        Kind = kind;
        Value = value;
    }

    internal string Kind { get; }

    internal object? Value { get; }
}
