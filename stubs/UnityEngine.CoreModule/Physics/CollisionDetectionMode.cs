// Stand-in for UnityEngine.PhysicsModule (UnityEngine.CollisionDetectionMode): collision detection kind.
namespace UnityEngine;

public enum CollisionDetectionMode
{
    Discrete = 0,
    Continuous = 1,
    ContinuousDynamic = 2,
    ContinuousSpeculative = 3,
}
