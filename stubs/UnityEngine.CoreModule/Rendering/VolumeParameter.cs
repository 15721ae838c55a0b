// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.VolumeParameter): an overridable setting.
namespace UnityEngine.Rendering;

public abstract partial class VolumeParameter : Il2CppSystem.Object
{
    protected VolumeParameter(IntPtr pointer) : base(pointer)
    {
    }

    protected VolumeParameter()
    {
    }

    public bool overrideState { get; set; }
}
