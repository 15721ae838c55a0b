// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.GradientSky): a three-colour sky.
namespace UnityEngine.Rendering.HighDefinition;

public partial class GradientSky : SkySettings
{
    public GradientSky(IntPtr pointer) : base(pointer)
    {
    }

    public GradientSky()
    {
    }

    public ColorParameter top { get; set; } = new(Color.blue);
    public ColorParameter middle { get; set; } = new(new Color(0.3f, 0.7f, 1f));
    public ColorParameter bottom { get; set; } = new(Color.white);
    public FloatParameter gradientDiffusion { get; set; } = new(1f);
}
