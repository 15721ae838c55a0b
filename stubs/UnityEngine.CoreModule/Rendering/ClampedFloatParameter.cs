// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.ClampedFloatParameter): a float setting within bounds.
namespace UnityEngine.Rendering;

public partial class ClampedFloatParameter : FloatParameter
{
    public ClampedFloatParameter(IntPtr pointer) : base(pointer)
    {
    }

    public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
    {
        this.min = min;
        this.max = max;
    }

    public float min { get; set; }

    public float max { get; set; } = float.MaxValue;

    public override float value
    {
        get => base.value;
        set => base.value = Mathf.Clamp(value, min, max);
    }
}
