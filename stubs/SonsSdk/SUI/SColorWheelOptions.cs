// Stand-in for SUI (SUI.SColorWheelOptions): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

/// <summary>A colour picker; picking a colour writes it to its binding.</summary>
public partial class SColorWheelOptions : SUiElement<SColorWheelOptions, Color>
{
    public SColorWheelOptions(GameObject root) : base(root)
    {
        ColorWheelControl = root.AddComponent<ColorWheelControl>();
        ColorWheelControl.ColorPicked = OnControlChanged;
    }

    public ColorWheelControl ColorWheelControl { get; }

    /// <summary>Shows or hides the wheel's backing.</summary>
    public SColorWheelOptions BgActive(bool active)
    {
        BackgroundImage.enabled = active;
        return this;
    }

    protected override void Show(Color value)
    {
        base.Show(value);
        ColorWheelControl.Selected = value;
    }
}
