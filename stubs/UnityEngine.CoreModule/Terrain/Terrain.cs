// Stand-in for UnityEngine.TerrainModule (UnityEngine.Terrain): a terrain tile; SampleHeight reads its TerrainData.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed partial class Terrain : Behaviour
{
    public Terrain(IntPtr pointer) : base(pointer)
    {
    }

    public Terrain()
    {
    }

    public static Terrain? activeTerrain => LiveOf<Terrain>(typeof(Terrain)).FirstOrDefault(t => t.isActiveAndEnabled);

    public static Il2CppReferenceArray<Terrain> activeTerrains => new(LiveOf<Terrain>(typeof(Terrain)).Where(t => t.isActiveAndEnabled).ToArray());

    public TerrainData? terrainData { get; set; }

    public float basemapDistance { get; set; } = 1000f;

    public bool drawHeightmap { get; set; } = true;

    public bool drawTreesAndFoliage { get; set; } = true;

    /// <summary>The height at a world position, relative to the terrain's own position.</summary>
    public float SampleHeight(Vector3 worldPosition)
    {
        if (terrainData == null) return 0f;
        var local = worldPosition - transform.position;
        var size = terrainData.size;
        return terrainData.GetInterpolatedHeight(size.x == 0f ? 0f : local.x / size.x, size.z == 0f ? 0f : local.z / size.z);
    }

    public Vector3 GetPosition() => transform.position;

    /// <summary>
    /// Empty here, unlike Unity, whose Flush makes pending terrain changes take effect.
    /// </summary>
    public void Flush()
    {
    }
}
