// Stand-in for UnityEngine.UI (UnityEngine.UI.RectMask2D): clips children to a rectangle.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class RectMask2D : UIBehaviour
{
    public RectMask2D(IntPtr pointer) : base(pointer)
    {
    }

    public RectMask2D()
    {
    }

    public Vector4 padding { get; set; }

    public Vector2Int softness { get; set; }
}
