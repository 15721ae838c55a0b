// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.BoolParameter): a bool setting.
namespace UnityEngine.Rendering;

public partial class BoolParameter : VolumeParameter<bool>
{
    public BoolParameter(IntPtr pointer) : base(pointer)
    {
    }

    public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
