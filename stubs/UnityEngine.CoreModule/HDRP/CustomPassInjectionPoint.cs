// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.CustomPassInjectionPoint): where custom passes run.
namespace UnityEngine.Rendering.HighDefinition;

public enum CustomPassInjectionPoint
{
    BeforeRendering = 0,
    AfterOpaqueDepthAndNormal = 5,
    BeforePreRefraction = 4,
    BeforeTransparent = 1,
    BeforePostProcess = 2,
    AfterPostProcess = 3,
    AfterOpaqueColor = 7,
}
