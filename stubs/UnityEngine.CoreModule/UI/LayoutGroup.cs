// Stand-in for UnityEngine.UI (UnityEngine.UI.LayoutGroup): lays out child rectangles.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public abstract partial class LayoutGroup : UIBehaviour
{
    protected LayoutGroup(IntPtr pointer) : base(pointer)
    {
    }

    protected LayoutGroup()
    {
    }

    public RectOffset padding { get; set; } = new();

    public TextAnchor childAlignment { get; set; }

    /// <summary>
    /// Empty here; Unity computes child sizes.
    /// </summary>
    public virtual void CalculateLayoutInputHorizontal()
    {
    }

    public virtual void CalculateLayoutInputVertical()
    {
    }

    public virtual void SetLayoutHorizontal()
    {
    }

    public virtual void SetLayoutVertical()
    {
    }
}
