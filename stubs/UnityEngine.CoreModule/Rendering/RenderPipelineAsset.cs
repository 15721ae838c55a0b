// Stand-in for UnityEngine.CoreModule (UnityEngine.Rendering.RenderPipelineAsset): a render pipeline's settings asset.
namespace UnityEngine.Rendering;

public abstract partial class RenderPipelineAsset : ScriptableObject
{
    protected RenderPipelineAsset(IntPtr pointer) : base(pointer)
    {
    }

    protected RenderPipelineAsset()
    {
    }
}
