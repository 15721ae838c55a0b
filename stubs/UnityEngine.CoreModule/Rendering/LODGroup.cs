// Stand-in for UnityEngine.CoreModule (UnityEngine.LODGroup): level-of-detail switching.
namespace UnityEngine;

public partial class LODGroup : Component
{
    public LODGroup(IntPtr pointer) : base(pointer)
    {
    }

    public LODGroup()
    {
    }

    public bool enabled { get; set; } = true;

    public int lodCount { get; set; }

    public float size { get; set; } = 1f;

    public Vector3 localReferencePoint { get; set; }

    public int ForcedLod { get; private set; } = -1;

    public void ForceLOD(int index) => ForcedLod = index;

    /// <summary>
    /// Empty here; Unity recomputes the group's bounds.
    /// </summary>
    public void RecalculateBounds()
    {
    }
}
