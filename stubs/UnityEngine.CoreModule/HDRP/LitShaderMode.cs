// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.LitShaderMode): forward or deferred shading.
namespace UnityEngine.Rendering.HighDefinition;

public enum LitShaderMode
{
    Forward = 0,
    Deferred = 1,
}
