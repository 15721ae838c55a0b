// Stand-in for UnityEngine.UI (UnityEngine.UI.HorizontalOrVerticalLayoutGroup): a row or column layout's settings.
namespace UnityEngine.UI;

public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
{
    protected HorizontalOrVerticalLayoutGroup(IntPtr pointer) : base(pointer)
    {
    }

    protected HorizontalOrVerticalLayoutGroup()
    {
    }

    public float spacing { get; set; }
    public bool childForceExpandWidth { get; set; } = true;
    public bool childForceExpandHeight { get; set; } = true;
    public bool childControlWidth { get; set; } = true;
    public bool childControlHeight { get; set; } = true;
    public bool childScaleWidth { get; set; }
    public bool childScaleHeight { get; set; }
    public bool reverseArrangement { get; set; }
}
