// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData): a camera's HD settings.
namespace UnityEngine.Rendering.HighDefinition;

public partial class HDAdditionalCameraData : MonoBehaviour
{
    public HDAdditionalCameraData(IntPtr pointer) : base(pointer)
    {
    }

    public HDAdditionalCameraData()
    {
    }

    public enum ClearColorMode
    {
        Sky = 0,
        Color = 1,
        None = 2,
    }

    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        TemporalAntialiasing = 2,
        SubpixelMorphologicalAntiAliasing = 3,
    }

    public ClearColorMode clearColorMode { get; set; } = ClearColorMode.Sky;
    public Color backgroundColorHDR { get; set; } = new(0.025f, 0.07f, 0.19f, 0f);
    public bool clearDepth { get; set; } = true;
    public AntialiasingMode antialiasing { get; set; }
    public bool customRenderingSettings { get; set; }
    public bool hasPersistentHistory { get; set; }
    public bool allowDynamicResolution { get; set; }
    public bool allowDeepLearningSuperSampling { get; set; }
    public LayerMask volumeLayerMask { get; set; } = 1;
    public LayerMask probeLayerMask { get; set; } = -1;
    public Transform? volumeAnchorOverride { get; set; }
    public bool stopNaNs { get; set; }
    public FrameSettings m_RenderingPathCustomFrameSettings { get; set; } = FrameSettings.NewDefaultCamera();
    public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask { get; set; }

    public FrameSettings renderingPathCustomFrameSettings => m_RenderingPathCustomFrameSettings;
}
