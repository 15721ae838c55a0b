// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.TonemappingModeParameter): a tonemapping mode setting.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class TonemappingModeParameter : VolumeParameter<TonemappingMode>
{
    public TonemappingModeParameter(IntPtr pointer) : base(pointer)
    {
    }

    public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
