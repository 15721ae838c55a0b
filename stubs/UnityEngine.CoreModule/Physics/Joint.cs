// Stand-in for UnityEngine.PhysicsModule (UnityEngine.Joint): a link between two bodies.
namespace UnityEngine;

public partial class Joint : Component
{
    public Joint(IntPtr pointer) : base(pointer)
    {
    }

    public Joint()
    {
    }

    public Rigidbody? connectedBody { get; set; }

    public Vector3 anchor { get; set; }

    public Vector3 connectedAnchor { get; set; }

    public bool autoConfigureConnectedAnchor { get; set; } = true;

    public float breakForce { get; set; } = float.PositiveInfinity;

    public float breakTorque { get; set; } = float.PositiveInfinity;

    public bool enableCollision { get; set; }
}
