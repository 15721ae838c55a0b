// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.VisualEnvironment): which sky a volume shows.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class VisualEnvironment : VolumeComponent
{
    public VisualEnvironment(IntPtr pointer) : base(pointer)
    {
    }

    public VisualEnvironment()
    {
    }

    public IntParameter skyType { get; set; } = new(0);

    public IntParameter cloudType { get; set; } = new(0);

    public SkyAmbientModeParameter skyAmbientMode { get; set; } = new(SkyAmbientMode.Dynamic);
}
