// Stand-in for UnityEngine.PhysicsModule (UnityEngine.ForceMode): how a force is applied.
namespace UnityEngine;

public enum ForceMode
{
    Force = 0,
    Impulse = 1,
    VelocityChange = 2,
    Acceleration = 5,
}
