// Stand-in for UnityEngine.UIModule (UnityEngine.Canvas): a UI root's settings.
namespace UnityEngine;

public sealed partial class Canvas : Behaviour
{
    public Canvas(IntPtr pointer) : base(pointer)
    {
    }

    public Canvas()
    {
    }

    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public int sortingOrder { get; set; }
    public int sortingLayerID { get; set; }
    public string sortingLayerName { get; set; } = "Default";
    public bool overrideSorting { get; set; }
    public bool pixelPerfect { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public float referencePixelsPerUnit { get; set; } = 100f;
    public float planeDistance { get; set; } = 100f;
    public Camera? worldCamera { get; set; }
    public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    public Canvas rootCanvas => transform.parent?.GetComponentInParent<Canvas>() is { } parent ? parent.rootCanvas : this;

    /// <summary>
    /// Empty here, unlike Unity, which updates every canvas at once.
    /// </summary>
    public static void ForceUpdateCanvases()
    {
    }
}
