// Stand-in for UnityEngine.PhysicsModule (UnityEngine.Rigidbody): a physics body; values hold what is set, MovePosition/MoveRotation move the Transform.
namespace UnityEngine;

public partial class Rigidbody : Component
{
    public Rigidbody(IntPtr pointer) : base(pointer)
    {
    }

    public Rigidbody()
    {
    }

    public Vector3 velocity { get; set; }

    public Vector3 angularVelocity { get; set; }

    public float mass { get; set; } = 1f;

    public float drag { get; set; }

    public float angularDrag { get; set; } = 0.05f;

    public bool useGravity { get; set; } = true;

    public bool isKinematic { get; set; }

    public bool detectCollisions { get; set; } = true;

    public bool freezeRotation { get; set; }

    public float maxAngularVelocity { get; set; } = 7f;

    public float maxLinearVelocity { get; set; } = 1e16f;

    public bool automaticCenterOfMass { get; set; } = true;

    public bool automaticInertiaTensor { get; set; } = true;

    public LayerMask includeLayers { get; set; }

    public LayerMask excludeLayers { get; set; }

    private Vector3 _accumulatedForce;
    private Vector3 _accumulatedTorque;

    public Vector3 GetAccumulatedForce() => _accumulatedForce;

    public Vector3 GetAccumulatedForce(float step) => _accumulatedForce;

    public Vector3 GetAccumulatedTorque() => _accumulatedTorque;

    public Vector3 GetAccumulatedTorque(float step) => _accumulatedTorque;

    /// <summary>Casts the body's colliders along a direction (their boxes, as Physics does).</summary>
    public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        var own = GetComponentsInChildren<Collider>();
        foreach (var collider in own)
        {
            var box = collider.bounds;
            if (Physics.SphereCast(box.center, box.extents.magnitude, direction, out var hit, maxDistance, Physics.DefaultRaycastLayers, queryTriggerInteraction)
                && !own.Contains(hit.collider!))
            {
                hitInfo = hit;
                return true;
            }
        }

        return false;
    }

    public float maxDepenetrationVelocity { get; set; } = 1e32f;

    public float sleepThreshold { get; set; } = 0.005f;

    public int solverIterations { get; set; } = 6;

    public int solverVelocityIterations { get; set; } = 1;

    public Vector3 centerOfMass { get; set; }

    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

    public Vector3 inertiaTensor { get; set; } = Vector3.one;

    public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

    public RigidbodyConstraints constraints { get; set; }

    public RigidbodyInterpolation interpolation { get; set; }

    public CollisionDetectionMode collisionDetectionMode { get; set; }

    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    private bool _sleeping;

    public bool IsSleeping() => _sleeping;

    public void Sleep() => _sleeping = true;

    public void WakeUp() => _sleeping = false;

    public void MovePosition(Vector3 position) => transform.position = position;

    public void MoveRotation(Quaternion rot) => transform.rotation = rot;

    public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (mode == ForceMode.Force) _accumulatedForce += force;
        // Velocity changes at once and never moves the Transform; Unity applies forces in the next
        // physics step.
        velocity += mode switch
        {
            ForceMode.Force => force * (Time.fixedDeltaTime / Math.Max(mass, 1e-6f)),
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / Math.Max(mass, 1e-6f),
            _ => force,
        };
    }

    public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));

    public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

    public void AddTorque(Vector3 torque, ForceMode mode)
    {
        if (mode == ForceMode.Force) _accumulatedTorque += torque;
        angularVelocity += mode is ForceMode.VelocityChange or ForceMode.Impulse ? torque : torque * Time.fixedDeltaTime;
    }

    /// <summary>
    /// Ignores position, so it adds no torque, unlike Unity.
    /// </summary>
    public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForce(force);

    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForce(force, mode);

    public void AddRelativeForce(Vector3 force) => AddForce(transform.TransformDirection(force));

    public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(transform.TransformDirection(force), mode);

    /// <summary>
    /// Does nothing here, unlike Unity, which pushes the body away from explosionPosition.
    /// </summary>
    public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
    {
    }

    public Vector3 GetPointVelocity(Vector3 worldPoint) =>
        velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

    public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));

    public void ResetCenterOfMass() => centerOfMass = Vector3.zero;

    public void ResetInertiaTensor() => inertiaTensor = Vector3.one;
}
