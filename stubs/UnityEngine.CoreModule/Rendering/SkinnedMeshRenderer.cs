// Stand-in for UnityEngine.CoreModule (UnityEngine.SkinnedMeshRenderer): draws a skinned mesh.
namespace UnityEngine;

public partial class SkinnedMeshRenderer : Renderer
{
    public SkinnedMeshRenderer(IntPtr pointer) : base(pointer)
    {
    }

    public SkinnedMeshRenderer()
    {
    }

    public Mesh? sharedMesh { get; set; }

    public Transform[] bones { get; set; } = System.Array.Empty<Transform>();

    public Transform? rootBone { get; set; }

    public bool updateWhenOffscreen { get; set; }
}
