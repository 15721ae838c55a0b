// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset): the HD pipeline's settings asset.
namespace UnityEngine.Rendering.HighDefinition;

public partial class HDRenderPipelineAsset : RenderPipelineAsset
{
    public HDRenderPipelineAsset(IntPtr pointer) : base(pointer)
    {
    }

    public HDRenderPipelineAsset()
    {
    }

    public RenderPipelineSettings currentPlatformRenderPipelineSettings { get; set; } = new()
    {
        supportedLitShaderMode = SupportedLitShaderMode.Both,
        supportSSAO = true,
        supportLightLayers = true,
        supportDecals = true,
        supportCustomPass = true,
        supportVolumetrics = true,
        supportMotionVectors = true,
        colorBufferFormat = RenderPipelineSettings.ColorBufferFormat.R11G11B10,
    };
}
