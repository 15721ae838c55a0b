// Stand-in for UnityEngine.PhysicsModule (UnityEngine.Collider): a collision shape on a GameObject.
namespace UnityEngine;

public partial class Collider : Component
{
    public Collider(IntPtr pointer) : base(pointer)
    {
    }

    public Collider()
    {
    }

    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    public LayerMask includeLayers { get; set; }

    public LayerMask excludeLayers { get; set; }

    public int layerOverridePriority { get; set; }

    public bool providesContacts { get; set; }

    public float contactOffset { get; set; } = 0.01f;

    public PhysicMaterial? material { get; set; }

    public PhysicMaterial? sharedMaterial { get; set; }

    public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>();

    /// <summary>The world box of the shape: its local box moved by the Transform.</summary>
    public Bounds bounds => new(transform.TransformPoint(LocalCenter), Vector3.Scale(LocalSize, Abs(transform.lossyScale)));

    internal virtual Vector3 LocalCenter => Vector3.zero;

    internal virtual Vector3 LocalSize => Vector3.zero;

    private static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));

    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

    public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        // Never hits in this stub, unlike Unity, which tests the ray against this collider.
        hitInfo = default;
        return false;
    }
}
