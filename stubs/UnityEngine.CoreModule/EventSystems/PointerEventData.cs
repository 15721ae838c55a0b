// Stand-in for UnityEngine.UI (UnityEngine.EventSystems.PointerEventData): data of a pointer event.
namespace UnityEngine.EventSystems;

public partial class PointerEventData : BaseEventData
{
    public PointerEventData(IntPtr pointer) : base(pointer)
    {
    }

    public PointerEventData(EventSystem? eventSystem) : base(eventSystem)
    {
    }

    public enum InputButton
    {
        Left = 0,
        Right = 1,
        Middle = 2,
    }

    public Vector2 position { get; set; }
    public Vector2 delta { get; set; }
    public Vector2 pressPosition { get; set; }
    public Vector2 scrollDelta { get; set; }
    public InputButton button { get; set; }
    public int clickCount { get; set; }
    public float clickTime { get; set; }
    public int pointerId { get; set; } = -1;
    public bool dragging { get; set; }
    public bool eligibleForClick { get; set; }
    public GameObject? pointerEnter { get; set; }
    public GameObject? pointerPress { get; set; }
    public GameObject? pointerDrag { get; set; }
    public GameObject? pointerClick { get; set; }
    public GameObject? rawPointerPress { get; set; }
    public RaycastResult pointerCurrentRaycast { get; set; }
    public RaycastResult pointerPressRaycast { get; set; }
}
