// Stand-in for UnityEngine.UI (UnityEngine.UI.LayoutElement): an element's size wishes for layout groups.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class LayoutElement : UIBehaviour
{
    public LayoutElement(IntPtr pointer) : base(pointer)
    {
    }

    public LayoutElement()
    {
    }

    public bool ignoreLayout { get; set; }
    public float minWidth { get; set; } = -1f;
    public float minHeight { get; set; } = -1f;
    public float preferredWidth { get; set; } = -1f;
    public float preferredHeight { get; set; } = -1f;
    public float flexibleWidth { get; set; } = -1f;
    public float flexibleHeight { get; set; } = -1f;
    public int layoutPriority { get; set; } = 1;
}
