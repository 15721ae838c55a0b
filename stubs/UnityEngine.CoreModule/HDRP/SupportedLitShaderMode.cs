// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.RenderPipelineSettings.SupportedLitShaderMode): which shading modes a pipeline supports.
namespace UnityEngine.Rendering.HighDefinition;

public enum SupportedLitShaderMode
{
    ForwardOnly = 1,
    DeferredOnly = 2,
    Both = 3,
}
