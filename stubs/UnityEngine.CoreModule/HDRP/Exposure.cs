// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.Exposure): camera exposure settings.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class Exposure : VolumeComponent
{
    public Exposure(IntPtr pointer) : base(pointer)
    {
    }

    public Exposure()
    {
    }

    public ExposureModeParameter mode { get; set; } = new(ExposureMode.Fixed);
    public FloatParameter fixedExposure { get; set; } = new(0f);
    public FloatParameter compensation { get; set; } = new(0f);
    public FloatParameter limitMin { get; set; } = new(1f);
    public FloatParameter limitMax { get; set; } = new(14f);
}
