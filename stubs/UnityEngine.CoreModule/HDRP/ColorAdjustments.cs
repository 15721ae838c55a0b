// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.ColorAdjustments): colour grading settings.
namespace UnityEngine.Rendering.HighDefinition;

public sealed partial class ColorAdjustments : VolumeComponent
{
    public ColorAdjustments(IntPtr pointer) : base(pointer)
    {
    }

    public ColorAdjustments()
    {
    }

    public FloatParameter postExposure { get; set; } = new(0f);
    public ClampedFloatParameter contrast { get; set; } = new(0f, -100f, 100f);
    public ColorParameter colorFilter { get; set; } = new(Color.white);
    public ClampedFloatParameter hueShift { get; set; } = new(0f, -180f, 180f);
    public ClampedFloatParameter saturation { get; set; } = new(0f, -100f, 100f);
}
