// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.TonemappingMode): tonemapping curves.
namespace UnityEngine.Rendering.HighDefinition;

public enum TonemappingMode
{
    None = 0,
    Neutral = 1,
    ACES = 2,
    Custom = 3,
    External = 4,
}
