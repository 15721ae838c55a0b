// Stand-in for UnityEngine.PhysicsModule (UnityEngine.SphereCollider): a sphere shape.
namespace UnityEngine;

public partial class SphereCollider : Collider
{
    public SphereCollider(IntPtr pointer) : base(pointer)
    {
    }

    public SphereCollider()
    {
    }

    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    internal override Vector3 LocalCenter => center;

    internal override Vector3 LocalSize => Vector3.one * (radius * 2f);
}
