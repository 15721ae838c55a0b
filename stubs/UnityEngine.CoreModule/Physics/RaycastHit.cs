// Stand-in for UnityEngine.PhysicsModule (UnityEngine.RaycastHit): what a ray or cast struck.
namespace UnityEngine;

public partial struct RaycastHit
{
    public Vector3 point { get; set; }

    public Vector3 normal { get; set; }

    public float distance { get; set; }

    public Collider? collider { get; set; }

    public Vector3 barycentricCoordinate { get; set; }

    public int triangleIndex { get; set; }

    public Vector2 textureCoord { get; set; }

    public Transform? transform => collider?.transform;

    public Rigidbody? rigidbody => collider?.attachedRigidbody;
}
