// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.HDLightType): HD light kinds.
namespace UnityEngine.Rendering.HighDefinition;

public enum HDLightType
{
    Spot = 0,
    Directional = 1,
    Point = 2,
    Area = 3,
}
