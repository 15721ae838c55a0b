// Stand-in for UnityEngine.UI (UnityEngine.UI.Slider): a value between a minimum and a maximum.
namespace UnityEngine.UI;

public partial class Slider : Selectable
{
    private float _value;

    public Slider(IntPtr pointer) : base(pointer)
    {
    }

    public Slider()
    {
    }

    public enum Direction
    {
        LeftToRight = 0,
        RightToLeft = 1,
        BottomToTop = 2,
        TopToBottom = 3,
    }

    public partial class SliderEvent : Events.UnityEvent<float>
    {
        public SliderEvent(IntPtr pointer) : base(pointer)
        {
        }

        public SliderEvent()
        {
        }
    }

    public SliderEvent onValueChanged { get; set; } = new();
    /// <summary>
    /// Changing minValue or maxValue does not re-clamp value in this stub, unlike Unity.
    /// </summary>
    public float minValue { get; set; }
    public float maxValue { get; set; } = 1f;
    public bool wholeNumbers { get; set; }
    public Direction direction { get; set; }
    public RectTransform? fillRect { get; set; }
    public RectTransform? handleRect { get; set; }

    public float value
    {
        get => _value;
        set
        {
            var clamped = Clamp(value);
            if (clamped == _value) return;
            _value = clamped;
            onValueChanged.Invoke(clamped);
        }
    }

    public float normalizedValue
    {
        get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
        set => this.value = Mathf.Lerp(minValue, maxValue, value);
    }

    public void SetValueWithoutNotify(float input) => _value = Clamp(input);

    private float Clamp(float input)
    {
        var v = Mathf.Clamp(input, minValue, maxValue);
        return wholeNumbers ? MathF.Round(v) : v;
    }
}
