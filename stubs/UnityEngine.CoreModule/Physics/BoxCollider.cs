// Stand-in for UnityEngine.PhysicsModule (UnityEngine.BoxCollider): a box shape.
namespace UnityEngine;

public partial class BoxCollider : Collider
{
    public BoxCollider(IntPtr pointer) : base(pointer)
    {
    }

    public BoxCollider()
    {
    }

    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    internal override Vector3 LocalCenter => center;

    internal override Vector3 LocalSize => size;
}
