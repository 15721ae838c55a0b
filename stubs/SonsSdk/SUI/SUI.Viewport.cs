// Stand-in for SUI (SUI.SUI: the published viewport, raycaster and event system): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

public static partial class SUI
{
    public static GraphicRaycaster? SUIRaycaster { get; set; }

    /// <summary>The viewport's own event system object; it starts inactive.</summary>
    public static GameObject? _eventSystemObject;

    /// <summary>Makes a built viewport the one SUI panels hang under.</summary>
    public static void PublishViewport(Canvas canvas, GraphicRaycaster raycaster, GameObject eventSystemObject)
    {
        SUIViewport = canvas.gameObject;
        SUIRaycaster = raycaster;
        _eventSystemObject = eventSystemObject;
    }
}
