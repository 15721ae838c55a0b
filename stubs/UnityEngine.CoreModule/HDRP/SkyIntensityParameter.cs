// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.SkyIntensityParameter): a sky intensity mode setting.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class SkyIntensityParameter : VolumeParameter<SkyIntensityMode>
{
    public SkyIntensityParameter(IntPtr pointer) : base(pointer)
    {
    }

    public SkyIntensityParameter(SkyIntensityMode value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
