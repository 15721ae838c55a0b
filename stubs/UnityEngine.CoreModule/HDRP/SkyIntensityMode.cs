// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.SkyIntensityMode): how a sky's brightness is given.
namespace UnityEngine.Rendering.HighDefinition;

public enum SkyIntensityMode
{
    Exposure = 0,
    Lux = 1,
    Multiplier = 2,
}
