// Stand-in for UnityEngine.UI (UnityEngine.UI.ContentSizeFitter): sizes a rectangle to its content.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class ContentSizeFitter : UIBehaviour
{
    public ContentSizeFitter(IntPtr pointer) : base(pointer)
    {
    }

    public ContentSizeFitter()
    {
    }

    public enum FitMode
    {
        Unconstrained = 0,
        MinSize = 1,
        PreferredSize = 2,
    }

    public FitMode horizontalFit { get; set; }

    public FitMode verticalFit { get; set; }

    /// <summary>
    /// Empty here; Unity resizes the rectangle to its content.
    /// </summary>
    public void SetLayoutHorizontal()
    {
    }

    public void SetLayoutVertical()
    {
    }
}
