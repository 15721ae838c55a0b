// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.IndirectLightingController): indirect light multipliers.
namespace UnityEngine.Rendering.HighDefinition;

public partial class IndirectLightingController : VolumeComponent
{
    public IndirectLightingController(IntPtr pointer) : base(pointer)
    {
    }

    public IndirectLightingController()
    {
    }

    public MinFloatParameter indirectDiffuseLightingMultiplier { get; set; } = new(1f, 0f);

    public MinFloatParameter reflectionLightingMultiplier { get; set; } = new(1f, 0f);
}
