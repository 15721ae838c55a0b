// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.SkyAmbientModeParameter): an ambient mode setting.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class SkyAmbientModeParameter : VolumeParameter<SkyAmbientMode>
{
    public SkyAmbientModeParameter(IntPtr pointer) : base(pointer)
    {
    }

    public SkyAmbientModeParameter(SkyAmbientMode value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
