// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.HDRenderPipeline): the HD pipeline; its asset is the current pipeline asset.
namespace UnityEngine.Rendering.HighDefinition;

public partial class HDRenderPipeline : RenderPipeline
{
    public HDRenderPipeline(IntPtr pointer) : base(pointer)
    {
    }

    public HDRenderPipeline(HDRenderPipelineAsset asset)
    {
        this.asset = asset;
    }

    public HDRenderPipelineAsset? asset { get; }

    public static HDRenderPipelineAsset? currentAsset => GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;

    public static HDRenderPipeline? currentPipeline => RenderPipelineManager.currentPipeline as HDRenderPipeline;
}
