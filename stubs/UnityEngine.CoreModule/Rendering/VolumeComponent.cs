// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.VolumeComponent): one set of overridable settings in a volume profile.
namespace UnityEngine.Rendering;

public partial class VolumeComponent : ScriptableObject
{
    public VolumeComponent(IntPtr pointer) : base(pointer)
    {
    }

    public VolumeComponent()
    {
    }

    public bool active { get; set; } = true;

    public string displayName { get; set; } = string.Empty;

    /// <summary>The component's parameters (its VolumeParameter fields and properties).</summary>
    public List<VolumeParameter> parameters =>
        GetType().GetProperties().Where(p => typeof(VolumeParameter).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0)
            .Select(p => (VolumeParameter?)p.GetValue(this)).Where(p => p != null).Select(p => p!).ToList();

    public void SetAllOverridesTo(bool state)
    {
        foreach (var parameter in parameters) parameter.overrideState = state;
    }
}
