// Stand-in for UnityEngine.CoreModule (UnityEngine.Rendering.RenderPipeline): the active render pipeline.
namespace UnityEngine.Rendering;

public abstract partial class RenderPipeline : Il2CppSystem.Object
{
    protected RenderPipeline(IntPtr pointer) : base(pointer)
    {
    }

    protected RenderPipeline()
    {
    }

    public bool disposed { get; protected set; }
}
