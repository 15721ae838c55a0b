// Stand-in for UnityEngine.UI (UnityEngine.UI.CanvasScaler): how a canvas scales with the screen.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class CanvasScaler : UIBehaviour
{
    public CanvasScaler(IntPtr pointer) : base(pointer)
    {
    }

    public CanvasScaler()
    {
    }

    public enum ScaleMode
    {
        ConstantPixelSize = 0,
        ScaleWithScreenSize = 1,
        ConstantPhysicalSize = 2,
    }

    public enum ScreenMatchMode
    {
        MatchWidthOrHeight = 0,
        Expand = 1,
        Shrink = 2,
    }

    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new(800f, 600f);
    public ScreenMatchMode screenMatchMode { get; set; }
    public float matchWidthOrHeight { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public float referencePixelsPerUnit { get; set; } = 100f;
    public float dynamicPixelsPerUnit { get; set; } = 1f;
}
