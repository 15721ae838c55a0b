// Stand-in for UnityEngine.UI (UnityEngine.UI.RawImage): a texture drawn in the UI.
namespace UnityEngine.UI;

public partial class RawImage : MaskableGraphic
{
    public RawImage(IntPtr pointer) : base(pointer)
    {
    }

    public RawImage()
    {
    }

    public Texture? texture { get; set; }

    public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);

    public override Texture? mainTexture => texture;
}
