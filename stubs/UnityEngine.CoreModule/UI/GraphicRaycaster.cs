// Stand-in for UnityEngine.UI (UnityEngine.UI.GraphicRaycaster): finds the raycast-target graphics of its canvas under the pointer.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class GraphicRaycaster : BaseRaycaster
{
    public GraphicRaycaster(IntPtr pointer) : base(pointer)
    {
    }

    public GraphicRaycaster()
    {
    }

    public enum BlockingObjects
    {
        None = 0,
        TwoD = 1,
        ThreeD = 2,
        All = 3,
    }

    public bool ignoreReversedGraphics { get; set; } = true;

    public BlockingObjects blockingObjects { get; set; }

    public override void Raycast(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> resultAppendList)
    {
        var graphics = GetComponentsInChildren<Graphic>();
        // Hits come in reverse hierarchy order here; Unity sorts them by graphic depth.
        foreach (var graphic in graphics.Reverse())
        {
            if (!graphic.isActiveAndEnabled || !graphic.Raycast(eventData.position, eventCamera)) continue;
            resultAppendList.Add(new RaycastResult
            {
                gameObject = graphic.gameObject,
                module = this,
                screenPosition = eventData.position,
                depth = graphic.depth,
                index = resultAppendList.Count,
            });
        }
    }
}
