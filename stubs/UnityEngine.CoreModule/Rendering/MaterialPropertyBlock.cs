// Stand-in for UnityEngine.CoreModule (UnityEngine.MaterialPropertyBlock): per-renderer shader values, kept by property id.
namespace UnityEngine;

public sealed partial class MaterialPropertyBlock
{
    internal readonly Dictionary<int, float> Floats = new();

    public void Clear() => Floats.Clear();

    public void SetFloat(int nameID, float value) => Floats[nameID] = value;

    public float GetFloat(int nameID) => Floats.TryGetValue(nameID, out float value) ? value : 0f;
}
