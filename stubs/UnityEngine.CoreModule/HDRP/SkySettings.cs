// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.SkySettings): the shared settings of skies.
namespace UnityEngine.Rendering.HighDefinition;

public abstract partial class SkySettings : VolumeComponent
{
    protected SkySettings(IntPtr pointer) : base(pointer)
    {
    }

    protected SkySettings()
    {
    }

    public SkyIntensityParameter skyIntensityMode { get; set; } = new(SkyIntensityMode.Exposure);
    public FloatParameter exposure { get; set; } = new(0f);
    public MinFloatParameter multiplier { get; set; } = new(1f, 0f);
    public MinFloatParameter desiredLuxValue { get; set; } = new(20000f, 0f);
}
