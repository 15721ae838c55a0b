// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.FloatParameter): a float setting.
namespace UnityEngine.Rendering;

public partial class FloatParameter : VolumeParameter<float>
{
    public FloatParameter(IntPtr pointer) : base(pointer)
    {
    }

    public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
