// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.IntParameter): an int setting.
namespace UnityEngine.Rendering;

public partial class IntParameter : VolumeParameter<int>
{
    public IntParameter(IntPtr pointer) : base(pointer)
    {
    }

    public IntParameter(int value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
