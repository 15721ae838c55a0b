// Stand-in for UnityEngine.PhysicsModule (UnityEngine.ContactPoint): one point of a collision.
namespace UnityEngine;

public partial struct ContactPoint
{
    public Vector3 point { get; set; }

    public Vector3 normal { get; set; }

    public float separation { get; set; }

    public Collider? thisCollider { get; set; }

    public Collider? otherCollider { get; set; }
}
