// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.MinFloatParameter): a float setting with a lower bound.
namespace UnityEngine.Rendering;

public partial class MinFloatParameter : FloatParameter
{
    public MinFloatParameter(IntPtr pointer) : base(pointer)
    {
    }

    public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
    {
        this.min = min;
    }

    public float min { get; set; }

    public override float value
    {
        get => base.value;
        set => base.value = MathF.Max(value, min);
    }
}
