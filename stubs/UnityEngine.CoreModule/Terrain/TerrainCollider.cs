// Stand-in for UnityEngine.TerrainPhysicsModule (UnityEngine.TerrainCollider): a terrain's collision shape.
namespace UnityEngine;

public partial class TerrainCollider : Collider
{
    public TerrainCollider(IntPtr pointer) : base(pointer)
    {
    }

    public TerrainCollider()
    {
    }

    public TerrainData? terrainData { get; set; }

    internal override Vector3 LocalCenter => terrainData == null ? Vector3.zero : terrainData.size * 0.5f;

    internal override Vector3 LocalSize => terrainData?.size ?? Vector3.zero;
}
