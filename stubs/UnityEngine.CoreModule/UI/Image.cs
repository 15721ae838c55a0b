// Stand-in for UnityEngine.UI (UnityEngine.UI.Image): a sprite drawn in the UI.
namespace UnityEngine.UI;

public partial class Image : MaskableGraphic
{
    public Image(IntPtr pointer) : base(pointer)
    {
    }

    public Image()
    {
    }

    public enum Type
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2,
        Filled = 3,
    }

    public enum FillMethod
    {
        Horizontal = 0,
        Vertical = 1,
        Radial90 = 2,
        Radial180 = 3,
        Radial360 = 4,
    }

    public Sprite? sprite { get; set; }
    public Sprite? overrideSprite { get; set; }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public bool fillCenter { get; set; } = true;
    public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
    public float fillAmount { get; set; } = 1f;
    public bool fillClockwise { get; set; } = true;
    public int fillOrigin { get; set; }
    public float pixelsPerUnitMultiplier { get; set; } = 1f;
    public bool useSpriteMesh { get; set; }
    public float alphaHitTestMinimumThreshold { get; set; }

    /// <summary>
    /// Null without a sprite here; Unity falls back to a white texture.
    /// </summary>
    public override Texture? mainTexture => (overrideSprite ?? sprite)?.texture;
}
