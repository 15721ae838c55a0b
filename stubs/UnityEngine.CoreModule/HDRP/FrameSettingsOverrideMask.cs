// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.FrameSettingsOverrideMask): which frame settings a camera overrides.
namespace UnityEngine.Rendering.HighDefinition;

public partial struct FrameSettingsOverrideMask
{
    public BitArray128 mask;
}
