// Stand-in for UnityEngine.UI (UnityEngine.UI.MaskableGraphic): a graphic that masks can clip.
namespace UnityEngine.UI;

public abstract partial class MaskableGraphic : Graphic
{
    protected MaskableGraphic(IntPtr pointer) : base(pointer)
    {
    }

    protected MaskableGraphic()
    {
    }

    public bool maskable { get; set; } = true;

    public bool isMaskingGraphic { get; set; }
}
