// Stand-in for UnityEngine.PhysicsModule (UnityEngine.CapsuleCollider): a capsule shape.
namespace UnityEngine;

public partial class CapsuleCollider : Collider
{
    public CapsuleCollider(IntPtr pointer) : base(pointer)
    {
    }

    public CapsuleCollider()
    {
    }

    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    public float height { get; set; } = 2f;

    /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
    public int direction { get; set; } = 1;

    internal override Vector3 LocalCenter => center;

    internal override Vector3 LocalSize
    {
        get
        {
            var size = Vector3.one * (radius * 2f);
            size[direction] = MathF.Max(height, radius * 2f);
            return size;
        }
    }
}
