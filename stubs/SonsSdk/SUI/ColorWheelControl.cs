// Stand-in for SUI (SUI.ColorWheelControl): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

/// <summary>The wheel component: the colour it marks, and what picking one does.</summary>
public partial class ColorWheelControl : MonoBehaviour
{
    public Color Selected { get; set; }

    public Action<Color>? ColorPicked { get; set; }

    /// <summary>Redraws the marker at the selected colour (Unity calls it when the wheel is enabled).</summary>
    public void OnEnable()
    {
    }

    public void Pick(Color color)
    {
        Selected = color;
        ColorPicked?.Invoke(color);
    }
}
