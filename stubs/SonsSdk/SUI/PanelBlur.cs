// Stand-in for SUI (SUI.PanelBlur): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

/// <summary>The blur behind SUI panels: one material per colour and the camera's blur pass.</summary>
public static partial class PanelBlur
{
    public static readonly Dictionary<Color, Material> BlurMaterials = new();

    public static UIBlurPass? CurrentBlurPass { get; set; }
}
