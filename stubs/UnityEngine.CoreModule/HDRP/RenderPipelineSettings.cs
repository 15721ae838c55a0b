// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.RenderPipelineSettings): what a pipeline asset supports.
namespace UnityEngine.Rendering.HighDefinition;

public partial struct RenderPipelineSettings
{
    public enum ColorBufferFormat
    {
        R11G11B10 = 74,
        R16G16B16A16 = 48,
    }

    public SupportedLitShaderMode supportedLitShaderMode;
    public bool supportSSAO;
    public bool supportSSR;
    public bool supportSSGI;
    public bool supportLightLayers;
    public bool supportDecals;
    public bool supportCustomPass;
    public bool supportVolumetrics;
    public bool supportRayTracing;
    public bool supportMotionVectors;
    public bool supportShadowMask;
    public ColorBufferFormat colorBufferFormat;
}
