// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.SkyAmbientMode): where ambient light comes from.
namespace UnityEngine.Rendering.HighDefinition;

public enum SkyAmbientMode
{
    Static = 0,
    Dynamic = 1,
}
