// Stand-in for UnityEngine.CoreModule (UnityEngine.SkinnedMeshRenderer): draws a skinned mesh.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class SkinnedMeshRenderer : Renderer
{
    public SkinnedMeshRenderer(IntPtr pointer) : base(pointer)
    {
    }

    public SkinnedMeshRenderer()
    {
    }

    public Mesh? sharedMesh { get; set; }

    public Il2CppReferenceArray<Transform> bones { get; set; } = new(0);

    public Transform? rootBone { get; set; }

    public bool updateWhenOffscreen { get; set; }

    public SkinQuality quality { get; set; }

    public bool skinnedMotionVectors { get; set; } = true;

    private readonly Dictionary<int, float> _blendShapeWeights = new();

    public float GetBlendShapeWeight(int index) => _blendShapeWeights.TryGetValue(index, out var w) ? w : 0f;

    public void SetBlendShapeWeight(int index, float value) => _blendShapeWeights[index] = value;
}
