// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.LightUnit): light intensity units.
namespace UnityEngine.Rendering.HighDefinition;

public enum LightUnit
{
    Lumen = 0,
    Candela = 1,
    Lux = 2,
    Nits = 3,
    Ev100 = 4,
}
