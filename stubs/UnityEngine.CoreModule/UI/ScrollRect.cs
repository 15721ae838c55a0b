// Stand-in for UnityEngine.UI (UnityEngine.UI.ScrollRect): a scrolling view over a content rectangle.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public partial class ScrollRect : UIBehaviour
{
    private Vector2 _normalizedPosition = new(0f, 1f);

    public ScrollRect(IntPtr pointer) : base(pointer)
    {
    }

    public ScrollRect()
    {
    }

    public enum MovementType
    {
        Unrestricted = 0,
        Elastic = 1,
        Clamped = 2,
    }

    public enum ScrollbarVisibility
    {
        Permanent = 0,
        AutoHide = 1,
        AutoHideAndExpandViewport = 2,
    }

    public partial class ScrollRectEvent : Events.UnityEvent<Vector2>
    {
        public ScrollRectEvent(IntPtr pointer) : base(pointer)
        {
        }

        public ScrollRectEvent()
        {
        }
    }

    public ScrollRectEvent onValueChanged { get; set; } = new();
    public RectTransform? content { get; set; }
    public RectTransform? viewport { get; set; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    public MovementType movementType { get; set; } = MovementType.Elastic;
    public float elasticity { get; set; } = 0.1f;
    public bool inertia { get; set; } = true;
    public float decelerationRate { get; set; } = 0.135f;
    public float scrollSensitivity { get; set; } = 1f;
    public Scrollbar? horizontalScrollbar { get; set; }
    public Scrollbar? verticalScrollbar { get; set; }
    public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
    public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    public float horizontalScrollbarSpacing { get; set; }
    public float verticalScrollbarSpacing { get; set; }
    public Vector2 velocity { get; set; }

    public Vector2 normalizedPosition
    {
        get => _normalizedPosition;
        // Only stores the value and notifies here; Unity moves content to match.
        set
        {
            _normalizedPosition = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
            onValueChanged.Invoke(_normalizedPosition);
        }
    }

    public float horizontalNormalizedPosition
    {
        get => _normalizedPosition.x;
        set => normalizedPosition = new Vector2(value, _normalizedPosition.y);
    }

    public float verticalNormalizedPosition
    {
        get => _normalizedPosition.y;
        set => normalizedPosition = new Vector2(_normalizedPosition.x, value);
    }

    public void StopMovement() => velocity = Vector2.zero;
}
