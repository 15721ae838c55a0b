// Stand-in for UnityEngine.TerrainModule (UnityEngine.TerrainData): a terrain's height grid and size.
namespace UnityEngine;

public sealed partial class TerrainData : Object
{
    private float[,] _heights = new float[1, 1];

    public TerrainData(IntPtr pointer) : base(pointer)
    {
    }

    public TerrainData()
    {
    }

    public Vector3 size { get; set; } = new(1000f, 600f, 1000f);

    public int heightmapResolution
    {
        get => _heights.GetLength(0);
        set => _heights = new float[Math.Max(1, value), Math.Max(1, value)];
    }

    public Vector3 heightmapScale => new(size.x / Math.Max(1, heightmapResolution - 1), size.y, size.z / Math.Max(1, heightmapResolution - 1));

    public Bounds bounds => new(size * 0.5f, size);

    /// <summary>Normalized heights, [y, x] as the engine stores them.</summary>
    public void SetHeights(int xBase, int yBase, float[,] heights)
    {
        for (var y = 0; y < heights.GetLength(0); y++)
        {
            for (var x = 0; x < heights.GetLength(1); x++)
            {
                if (yBase + y < _heights.GetLength(0) && xBase + x < _heights.GetLength(1)) _heights[yBase + y, xBase + x] = heights[y, x];
            }
        }
    }

    public float GetHeight(int x, int y) => _heights[Math.Clamp(y, 0, _heights.GetLength(0) - 1), Math.Clamp(x, 0, _heights.GetLength(1) - 1)] * size.y;

    /// <summary>Bilinear height at normalized coordinates (0..1 across the terrain).</summary>
    public float GetInterpolatedHeight(float x, float y)
    {
        var n = heightmapResolution - 1;
        if (n <= 0) return _heights[0, 0] * size.y;
        var fx = Mathf.Clamp01(x) * n;
        var fy = Mathf.Clamp01(y) * n;
        int x0 = (int)fx, y0 = (int)fy;
        int x1 = Math.Min(x0 + 1, n), y1 = Math.Min(y0 + 1, n);
        float tx = fx - x0, ty = fy - y0;
        var h0 = Mathf.Lerp(GetHeight(x0, y0), GetHeight(x1, y0), tx);
        var h1 = Mathf.Lerp(GetHeight(x0, y1), GetHeight(x1, y1), tx);
        return Mathf.Lerp(h0, h1, ty);
    }

    /// <summary>
    /// Always straight up in this stub, whatever the slope; Unity derives the normal from the
    /// heightmap.
    /// </summary>
    public Vector3 GetInterpolatedNormal(float x, float y) => Vector3.up;
}
