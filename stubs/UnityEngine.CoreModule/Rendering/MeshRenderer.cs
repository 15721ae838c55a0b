// Stand-in for UnityEngine.CoreModule (UnityEngine.MeshRenderer): draws a MeshFilter's mesh.
namespace UnityEngine;

public partial class MeshRenderer : Renderer
{
    public MeshRenderer(IntPtr pointer) : base(pointer)
    {
    }

    public MeshRenderer()
    {
    }
}
