// Stand-in for UnityEngine.UI (UnityEngine.UI.Scrollbar): a scroll position and handle size.
namespace UnityEngine.UI;

public partial class Scrollbar : Selectable
{
    private float _value;

    public Scrollbar(IntPtr pointer) : base(pointer)
    {
    }

    public Scrollbar()
    {
    }

    public enum Direction
    {
        LeftToRight = 0,
        RightToLeft = 1,
        BottomToTop = 2,
        TopToBottom = 3,
    }

    public partial class ScrollEvent : Events.UnityEvent<float>
    {
        public ScrollEvent(IntPtr pointer) : base(pointer)
        {
        }

        public ScrollEvent()
        {
        }
    }

    public ScrollEvent onValueChanged { get; set; } = new();
    public Direction direction { get; set; }
    public float size { get; set; } = 0.2f;
    public int numberOfSteps { get; set; }
    public RectTransform? handleRect { get; set; }

    public float value
    {
        get => _value;
        set
        {
            // numberOfSteps is ignored here; Unity rounds the value to the nearest step.
            var clamped = Mathf.Clamp01(value);
            if (clamped == _value) return;
            _value = clamped;
            onValueChanged.Invoke(clamped);
        }
    }

    public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp01(input);
}
