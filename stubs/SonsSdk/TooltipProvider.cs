// Stand-in for SonsSdk (SonsSdk.TooltipProvider): only the members Dortelio calls.
using UnityEngine;

namespace SonsSdk;

/// <summary>The SDK's tooltip; the tooltip driver builds and shows it.</summary>
public static partial class TooltipProvider
{
    public static bool _initialized;

    public static Canvas? _canvas;

    public static GameObject? _tooltipObject;

    public static RectTransform? _tooltipRect;

    public static RectTransform? _textRect;

    private static ISdkTooltipDriver Driver =>
        SdkEvents.LifecycleDriver?.Tooltips ?? RedLoader.FallbackDrivers.Create<ISdkTooltipDriver>("TooltipFallback");

    public static void Setup() => Driver.Setup();
}
