// Stand-in for UnityEngine.PhysicsModule (UnityEngine.RigidbodyInterpolation): motion smoothing.
namespace UnityEngine;

public enum RigidbodyInterpolation
{
    None = 0,
    Interpolate = 1,
    Extrapolate = 2,
}
