// Stand-in for UnityEngine.IMGUIModule (UnityEngine.GUIStyleState): a style's look in one state.
namespace UnityEngine;

public partial class GUIStyleState : Il2CppSystem.Object
{
    public GUIStyleState(IntPtr pointer) : base(pointer)
    {
    }

    public GUIStyleState()
    {
    }

    public Texture2D? background { get; set; }

    public Color textColor { get; set; } = Color.black;

    internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
}
