// Stand-in for UnityEngine.ParticleSystemModule (UnityEngine.ParticleSystemRenderer): how particles are drawn.
namespace UnityEngine;

public sealed partial class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderer(IntPtr pointer) : base(pointer)
    {
    }

    public ParticleSystemRenderer()
    {
    }

    public ParticleSystemRenderMode renderMode { get; set; }

    public Mesh? mesh { get; set; }

    public float minParticleSize { get; set; }

    public float maxParticleSize { get; set; } = 0.5f;

    public Material? trailMaterial { get; set; }
}
