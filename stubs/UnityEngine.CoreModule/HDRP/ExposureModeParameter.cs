// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.ExposureModeParameter): an exposure mode setting.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class ExposureModeParameter : VolumeParameter<ExposureMode>
{
    public ExposureModeParameter(IntPtr pointer) : base(pointer)
    {
    }

    public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
