// Stand-in for UnityEngine.UI (UnityEngine.UI.Mask): clips children to a graphic.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class Mask : UIBehaviour
{
    public Mask(IntPtr pointer) : base(pointer)
    {
    }

    public Mask()
    {
    }

    public bool showMaskGraphic { get; set; } = true;
}
