// Stand-in for UnityEngine.PhysicsModule (UnityEngine.RaycastHit): what a ray or cast struck (blittable; the collider is kept by instance id).
namespace UnityEngine;

public partial struct RaycastHit
{
    private Vector3 m_Point;
    private Vector3 m_Normal;
    private uint m_FaceID;
    private float m_Distance;
    private Vector2 m_UV;
    private int m_Collider;

    public Vector3 point { get => m_Point; set => m_Point = value; }

    public Vector3 normal { get => m_Normal; set => m_Normal = value; }

    public float distance { get => m_Distance; set => m_Distance = value; }

    /// <summary>
    /// Always 0 here; Unity gives -1 when the collider is not a MeshCollider.
    /// </summary>
    public int triangleIndex => (int)m_FaceID;

    public Vector2 textureCoord => m_UV;

    public Vector3 barycentricCoordinate { get; set; }

    public int colliderInstanceID => m_Collider;

    public Collider? collider
    {
        get => Object.FindByInstanceId(m_Collider) as Collider;
        set => m_Collider = value?.GetInstanceID() ?? 0;
    }

    public Transform? transform => collider?.transform;

    public Rigidbody? rigidbody => collider?.attachedRigidbody;
}
