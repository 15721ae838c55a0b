// Stand-in for UnityEngine.CoreModule (UnityEngine.Random): random numbers.
namespace UnityEngine;

public partial class Random
{
    private static System.Random _random = new();

    public static void InitState(int seed) => _random = new System.Random(seed);

    public static float value => (float)_random.NextDouble();

    /// <summary>
    /// NextDouble stays below 1, so unlike Unity this never returns maxInclusive.
    /// </summary>
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);

    public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);

    public static Vector3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                if (v.sqrMagnitude <= 1f) return v;
            }
        }
    }

    public static Vector3 onUnitSphere => insideUnitSphere.normalized is var n && n == Vector3.zero ? Vector3.up : insideUnitSphere.normalized;

    public static Vector2 insideUnitCircle
    {
        get
        {
            while (true)
            {
                var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                if (v.sqrMagnitude <= 1f) return v;
            }
        }
    }

    public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
}
