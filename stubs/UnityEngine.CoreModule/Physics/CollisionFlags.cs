// Stand-in for UnityEngine.PhysicsModule (UnityEngine.CollisionFlags): which sides a move touched.
namespace UnityEngine;

[Flags]
public enum CollisionFlags
{
    None = 0,
    Sides = 1,
    CollidedSides = 1,
    Above = 2,
    CollidedAbove = 2,
    Below = 4,
    CollidedBelow = 4,
}
