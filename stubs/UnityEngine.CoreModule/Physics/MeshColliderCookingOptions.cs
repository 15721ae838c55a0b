// Stand-in for UnityEngine.PhysicsModule (UnityEngine.MeshColliderCookingOptions): mesh cooking switches.
namespace UnityEngine;

[Flags]
public enum MeshColliderCookingOptions
{
    None = 0,
    CookForFasterSimulation = 2,
    EnableMeshCleaning = 4,
    WeldColocatedVertices = 8,
    UseFastMidphase = 16,
}
