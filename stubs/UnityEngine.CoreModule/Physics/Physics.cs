// Stand-in for UnityEngine.PhysicsModule (UnityEngine.Physics): scene queries answered from the live colliders' boxes; settings hold what is set.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Physics
{
    private static readonly HashSet<(int, int)> IgnoredLayers = new();
    private static readonly HashSet<(int, int)> IgnoredPairs = new();

    public const int IgnoreRaycastLayer = 4;
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    public static bool autoSyncTransforms { get; set; }
    public static bool autoSimulation { get; set; } = true;
    public static SimulationMode simulationMode { get; set; }
    public static bool queriesHitTriggers { get; set; } = true;
    public static bool queriesHitBackfaces { get; set; }
    public static float defaultContactOffset { get; set; } = 0.01f;
    public static float bounceThreshold { get; set; } = 2f;
    public static float sleepThreshold { get; set; } = 0.005f;
    public static int defaultSolverIterations { get; set; } = 6;
    public static int defaultSolverVelocityIterations { get; set; } = 1;
    public static PhysicsScene defaultPhysicsScene => default;

    /// <summary>Counts of SyncTransforms and Simulate calls (the stand-in has no solver to run).</summary>
    public static int SyncCount { get; private set; }

    public static void SyncTransforms() => SyncCount++;

    /// <summary>
    /// Ignores step and moves no bodies, unlike Unity, which simulates the scene for that step.
    /// </summary>
    public static void Simulate(float step) => Time.AdvanceFixed();

    public static void IgnoreLayerCollision(int layer1, int layer2) => IgnoreLayerCollision(layer1, layer2, true);

    public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
    {
        var key = layer1 < layer2 ? (layer1, layer2) : (layer2, layer1);
        lock (IgnoredLayers)
        {
            if (ignore) IgnoredLayers.Add(key);
            else IgnoredLayers.Remove(key);
        }
    }

    public static bool GetIgnoreLayerCollision(int layer1, int layer2)
    {
        var key = layer1 < layer2 ? (layer1, layer2) : (layer2, layer1);
        lock (IgnoredLayers) return IgnoredLayers.Contains(key);
    }

    public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
    {
        var key = PairKey(collider1, collider2);
        lock (IgnoredPairs)
        {
            if (ignore) IgnoredPairs.Add(key);
            else IgnoredPairs.Remove(key);
        }
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
    {
        lock (IgnoredPairs) return IgnoredPairs.Contains(PairKey(collider1, collider2));
    }

    private static (int, int) PairKey(Collider a, Collider b)
    {
        int x = a.GetInstanceID(), y = b.GetInstanceID();
        return x < y ? (x, y) : (y, x);
    }

    /// <summary>The live, enabled colliders on active objects that a query with this mask sees.</summary>
    internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
    {
        var hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        return Object.LiveOf<Collider>(typeof(Collider)).Where(c =>
            c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && (hitTriggers || !c.isTrigger));
    }

    private static bool SlabHit(Bounds box, Vector3 origin, Vector3 direction, float maxDistance, out float distance)
    {
        distance = 0f;
        var tMin = 0f;
        var tMax = maxDistance;
        for (var i = 0; i < 3; i++)
        {
            if (MathF.Abs(direction[i]) < 1e-8f)
            {
                if (origin[i] < box.min[i] || origin[i] > box.max[i]) return false;
                continue;
            }

            var t1 = (box.min[i] - origin[i]) / direction[i];
            var t2 = (box.max[i] - origin[i]) / direction[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = MathF.Max(tMin, t1);
            tMax = MathF.Min(tMax, t2);
            if (tMin > tMax) return false;
        }

        distance = tMin;
        return true;
    }

    private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
    {
        var dir = direction.normalized;
        var hits = new List<RaycastHit>();
        foreach (var collider in Candidates(layerMask, triggers))
        {
            var box = collider.bounds;
            box.Expand(radius * 2f);
            // Tests each collider's world box, grown by radius on every side, not its real shape
            // as Unity does. A cast that starts inside a box hits it at distance 0, where Unity
            // skips colliders it starts inside.
            if (!SlabHit(box, origin, dir, maxDistance, out var distance)) continue;
            var point = origin + dir * distance;
            // The normal is always the reversed cast direction here; Unity gives the surface
            // normal.
            hits.Add(new RaycastHit { point = point, distance = distance, normal = -dir, collider = collider });
        }

        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, Mathf.Infinity);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
        Raycast(origin, direction, out _, maxDistance, layerMask);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) =>
        Raycast(origin, direction, out hitInfo, Mathf.Infinity);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
        Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
        Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        new(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray());

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(results, Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction));

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(results, Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction));

    public static int SphereCastNonAlloc(Ray ray, float radius, Il2CppStructArray<RaycastHit> results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

    public static int RaycastNonAlloc(Ray ray, Il2CppStructArray<RaycastHit> results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

    /// <summary>
    /// Casts one sphere from the midpoint, widened by half the segment length, unlike Unity's swept
    /// capsule.
    /// </summary>
    public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
        float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(results, Cast((point1 + point2) * 0.5f, direction, radius + (point1 - point2).magnitude * 0.5f, maxDistance, layerMask, queryTriggerInteraction));

    /// <summary>
    /// Ignores orientation and casts a sphere of radius halfExtents.magnitude, unlike Unity's
    /// oriented box.
    /// </summary>
    public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, Il2CppStructArray<RaycastHit> results, Quaternion orientation,
        float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(results, Cast(center, direction, halfExtents.magnitude, maxDistance, layerMask, queryTriggerInteraction));

    private static int Fill(Il2CppStructArray<RaycastHit> results, List<RaycastHit> hits)
    {
        var count = Math.Min(results.Length, hits.Count);
        for (var i = 0; i < count; i++) results[i] = hits[i];
        return count;
    }

    private static int Fill(Il2CppReferenceArray<Collider> results, IEnumerable<Collider> found)
    {
        var count = 0;
        foreach (var collider in found)
        {
            if (count >= results.Length) break;
            results[count++] = collider;
        }

        return count;
    }

    private static IEnumerable<Collider> Overlapping(Bounds box, int layerMask, QueryTriggerInteraction triggers) =>
        Candidates(layerMask, triggers).Where(c => c.bounds.Intersects(box));

    private static Bounds SphereBox(Vector3 position, float radius) => new(position, Vector3.one * (radius * 2f));

    private static Bounds CapsuleBox(Vector3 point0, Vector3 point1, float radius)
    {
        var box = SphereBox(point0, radius);
        box.Encapsulate(SphereBox(point1, radius));
        return box;
    }

    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        new(Overlapping(SphereBox(position, radius), layerMask, queryTriggerInteraction).ToArray());

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(results, Overlapping(SphereBox(position, radius), layerMask, queryTriggerInteraction));

    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Il2CppReferenceArray<Collider> results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(results, Overlapping(CapsuleBox(point0, point1, radius), layerMask, queryTriggerInteraction));

    public static Il2CppReferenceArray<Collider> OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        new(Overlapping(CapsuleBox(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray());

    /// <summary>
    /// Ignores orientation, unlike Unity, which rotates the box.
    /// </summary>
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results, Quaternion orientation,
        int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(results, Overlapping(new Bounds(center, halfExtents * 2f), mask, queryTriggerInteraction));

    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        new(Overlapping(new Bounds(center, halfExtents * 2f), layerMask, queryTriggerInteraction).ToArray());

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Overlapping(SphereBox(position, radius), layerMask, queryTriggerInteraction).Any();

    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Overlapping(CapsuleBox(start, end, radius), layerMask, queryTriggerInteraction).Any();

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Overlapping(new Bounds(center, halfExtents * 2f), layermask, queryTriggerInteraction).Any();

    /// <summary>Box-against-box separation of two colliders placed at the given poses.</summary>
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB,
        Quaternion rotationB, out Vector3 direction, out float distance)
    {
        // Ignores both rotations and the colliders' real shapes, unlike Unity.
        var a = new Bounds(positionA + (colliderA.bounds.center - colliderA.transform.position), colliderA.bounds.size);
        var b = new Bounds(positionB + (colliderB.bounds.center - colliderB.transform.position), colliderB.bounds.size);
        direction = Vector3.zero;
        distance = 0f;
        if (!a.Intersects(b)) return false;
        var best = float.MaxValue;
        for (var i = 0; i < 3; i++)
        {
            var push = b.max[i] - a.min[i];
            var pull = a.max[i] - b.min[i];
            if (push < best)
            {
                best = push;
                direction = Vector3.zero;
                direction[i] = 1f;
            }

            if (pull < best)
            {
                best = pull;
                direction = Vector3.zero;
                direction[i] = -1f;
            }
        }

        distance = best;
        return best > 0f;
    }

    public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) =>
        new Bounds(position + (collider.bounds.center - collider.transform.position), collider.bounds.size).ClosestPoint(point);
}
