// Stand-in for UnityEngine.PhysicsModule (UnityEngine.MeshCollider): a mesh shape.
namespace UnityEngine;

public partial class MeshCollider : Collider
{
    public MeshCollider(IntPtr pointer) : base(pointer)
    {
    }

    public MeshCollider()
    {
    }

    public Mesh? sharedMesh { get; set; }

    public bool convex { get; set; }

    public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation |
        MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;

    internal override Vector3 LocalCenter => sharedMesh?.bounds.center ?? Vector3.zero;

    internal override Vector3 LocalSize => sharedMesh?.bounds.size ?? Vector3.zero;
}
