// Stand-in for UnityEngine.CoreModule (UnityEngine.Renderer): what draws a GameObject; holds its materials.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Renderer : Component
{
    public Renderer(IntPtr pointer) : base(pointer)
    {
    }

    public Renderer()
    {
    }

    public bool enabled { get; set; } = true;

    public bool isVisible { get; set; }

    public bool forceRenderingOff { get; set; }

    /// <summary>
    /// Unlike Unity, reading material here never copies it, so the shared and instance materials
    /// are one.
    /// </summary>
    public Material? material
    {
        get => materials.Length > 0 ? materials[0] : null;
        set => materials = new Il2CppReferenceArray<Material>(value == null ? System.Array.Empty<Material>() : new[] { value });
    }

    public Material? sharedMaterial
    {
        get => material;
        set => material = value;
    }

    public Il2CppReferenceArray<Material> materials { get; set; } = new(0);

    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get => materials;
        set => materials = value;
    }

    public Bounds bounds { get; set; }

    public Bounds localBounds { get; set; }

    public int sortingOrder { get; set; }

    public uint renderingLayerMask { get; set; } = 1;

    public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

    public bool receiveShadows { get; set; } = true;

    public Rendering.LightProbeUsage lightProbeUsage { get; set; }
}
