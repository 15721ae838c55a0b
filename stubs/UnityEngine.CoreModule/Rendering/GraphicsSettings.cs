// Stand-in for UnityEngine.CoreModule (UnityEngine.Rendering.GraphicsSettings): the project's render pipeline.
namespace UnityEngine.Rendering;

public sealed partial class GraphicsSettings : Object
{
    public GraphicsSettings(IntPtr pointer) : base(pointer)
    {
    }

    public static RenderPipelineAsset? currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;

    public static RenderPipelineAsset? defaultRenderPipeline { get; set; }

    public static RenderPipelineAsset? renderPipelineAsset
    {
        get => defaultRenderPipeline;
        set => defaultRenderPipeline = value;
    }
}
