// Stand-in for UnityEngine.PhysicsModule (UnityEngine.PhysicsScene): a physics world handle; queries go to Physics.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial struct PhysicsScene : IEquatable<PhysicsScene>
{
    private int m_Handle;

    public bool IsValid() => true;

    public bool IsEmpty() => false;

    public void Simulate(float step) => Physics.Simulate(step);

    public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public int Raycast(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> raycastHits, float maxDistance = Mathf.Infinity,
        int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.RaycastNonAlloc(origin, direction, raycastHits, maxDistance, layerMask, queryTriggerInteraction);

    public int OverlapSphere(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Physics.OverlapSphereNonAlloc(position, radius, results, layerMask, queryTriggerInteraction);

    public int OverlapCapsule(Vector3 point0, Vector3 point1, float radius, Il2CppReferenceArray<Collider> results,
        int layerMask = Physics.AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.OverlapCapsuleNonAlloc(point0, point1, radius, results, layerMask, queryTriggerInteraction);

    public int OverlapBox(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results, Quaternion orientation,
        int layerMask = Physics.AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.OverlapBoxNonAlloc(center, halfExtents, results, orientation, layerMask, queryTriggerInteraction);

    public int SphereCast(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = Mathf.Infinity,
        int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.SphereCastNonAlloc(origin, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);

    public int CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
        float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.CapsuleCastNonAlloc(point1, point2, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);

    public int BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Il2CppStructArray<RaycastHit> results, Quaternion orientation,
        float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Physics.BoxCastNonAlloc(center, halfExtents, direction, results, orientation, maxDistance, layerMask, queryTriggerInteraction);

    /// <summary>
    /// m_Handle is never set here, so all scenes compare equal; Unity gives each physics scene its
    /// own handle.
    /// </summary>
    public static bool operator ==(PhysicsScene a, PhysicsScene b) => a.m_Handle == b.m_Handle;
    public static bool operator !=(PhysicsScene a, PhysicsScene b) => a.m_Handle != b.m_Handle;

    public bool Equals(PhysicsScene other) => m_Handle == other.m_Handle;
    public override bool Equals(object? obj) => obj is PhysicsScene other && Equals(other);
    public override int GetHashCode() => m_Handle;
}
