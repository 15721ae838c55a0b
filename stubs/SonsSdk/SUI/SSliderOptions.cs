// Stand-in for SUI (SUI.SSliderOptions): only the members Dortelio calls.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

/// <summary>A labelled slider; dragging it writes the value to its binding.</summary>
public partial class SSliderOptions : SUiElement<SSliderOptions, float>
{
    public SSliderOptions(GameObject root) : base(root)
    {
        SliderObject = root.AddComponent<Slider>();
        TextObject = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        TextObject.transform.SetParent(root.transform, false);
        SliderObject.onValueChanged.AddListener((Action<float>)OnSliderChanged);
    }

    public Slider SliderObject { get; }

    public TextMeshProUGUI TextObject { get; }

    /// <summary>The number format the value is shown in.</summary>
    public string ValueFormat { get; private set; } = "0.00";

    public SSliderOptions Text(string text)
    {
        TextObject.text = text;
        return this;
    }

    public SSliderOptions Range(float min, float max)
    {
        SliderObject.minValue = min;
        SliderObject.maxValue = max;
        return this;
    }

    public SSliderOptions Format(string format)
    {
        ValueFormat = format;
        return this;
    }

    /// <summary>Whole numbers only, shown without decimals.</summary>
    public SSliderOptions IntStep()
    {
        SliderObject.wholeNumbers = true;
        ValueFormat = "0";
        return this;
    }

    protected override void Show(float value)
    {
        base.Show(value);
        SliderObject.SetValueWithoutNotify(value);
    }

    private void OnSliderChanged(float value) => OnControlChanged(value);
}
