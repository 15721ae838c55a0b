// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.SkyType): built-in sky kinds.
namespace UnityEngine.Rendering.HighDefinition;

public enum SkyType
{
    HDRI = 1,
    Procedural = 2,
    Gradient = 3,
    PhysicallyBased = 4,
}
