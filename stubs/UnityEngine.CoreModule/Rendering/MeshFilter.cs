// Stand-in for UnityEngine.CoreModule (UnityEngine.MeshFilter): holds a GameObject's mesh.
namespace UnityEngine;

public partial class MeshFilter : Component
{
    public MeshFilter(IntPtr pointer) : base(pointer)
    {
    }

    public MeshFilter()
    {
    }

    public Mesh? mesh { get; set; }

    public Mesh? sharedMesh
    {
        get => mesh;
        set => mesh = value;
    }
}
