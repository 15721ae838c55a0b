// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.Tonemapping): tonemapping settings.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class Tonemapping : VolumeComponent
{
    public Tonemapping(IntPtr pointer) : base(pointer)
    {
    }

    public Tonemapping()
    {
    }

    public TonemappingModeParameter mode { get; set; } = new(TonemappingMode.None);
}
