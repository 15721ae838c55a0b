// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.ColorParameter): a colour setting.
namespace UnityEngine.Rendering;

public partial class ColorParameter : VolumeParameter<Color>
{
    public ColorParameter(IntPtr pointer) : base(pointer)
    {
    }

    public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState)
    {
    }
}
