// Stand-in for SUI (SUI.TooltipProvider): only the members Dortelio calls.
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

/// <summary>
/// The one tooltip card: its canvas and rects, the text it shows, and the raycaster whose hits are
/// looked up for TooltipInfo. The work is the tooltip driver's; these calls hand over to it.
/// </summary>
public static partial class TooltipProvider
{
    public static bool _initialized;
    public static Canvas? _canvas;
    public static GameObject? _tooltipObject;
    public static RectTransform? _tooltipRect;
    public static RectTransform? _textRect;
    public static GraphicRaycaster? _currentRaycaster;
    public static readonly Observable<string> _tooltipText = new(string.Empty);

    /// <summary>The card's background.</summary>
    public static SUI.BackgroundDefinition CardButtonBg =>
        new(SUI.ColorFromString("#1a1a1acc"), SUI.GetBackgroundSprite(EBackground.DarkGrey), Image.Type.Sliced);

    /// <summary>The tooltip driver of the installed SDK lifecycle, else the host's fallback.</summary>
    private static SonsSdk.ISdkTooltipDriver Driver =>
        SonsSdk.SdkEvents.LifecycleDriver?.Tooltips ?? RedLoader.FallbackDrivers.Create<SonsSdk.ISdkTooltipDriver>("TooltipFallback");

    public static void Setup() => Driver?.Setup();

    public static void RaycastFor(GraphicRaycaster raycaster) => Driver?.RaycastFor(raycaster);

    public static void StopRaycasting() => Driver?.StopRaycasting();

    /// <summary>Subscribed to the frame update while raycasting.</summary>
    public static void OnUpdate() => Driver?.Update();
}
