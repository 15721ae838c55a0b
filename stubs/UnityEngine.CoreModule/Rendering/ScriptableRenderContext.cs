// Stand-in for UnityEngine.CoreModule (UnityEngine.Rendering.ScriptableRenderContext): the render context handed to render callbacks.
namespace UnityEngine.Rendering;

public partial struct ScriptableRenderContext
{
    private IntPtr m_Ptr;

    public void Submit()
    {
    }
}
