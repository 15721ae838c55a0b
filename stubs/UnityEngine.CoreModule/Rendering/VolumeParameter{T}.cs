// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.VolumeParameter<T>): an overridable setting with a value.
namespace UnityEngine.Rendering;

public partial class VolumeParameter<T> : VolumeParameter
{
    public VolumeParameter(IntPtr pointer) : base(pointer)
    {
        value = default!;
    }

    public VolumeParameter()
    {
        value = default!;
    }

    public VolumeParameter(T value, bool overrideState)
    {
        this.value = value;
        this.overrideState = overrideState;
    }

    public virtual T value { get; set; }

    public void Override(T x)
    {
        overrideState = true;
        value = x;
    }

    public static implicit operator T(VolumeParameter<T> prop) => prop.value;
}
