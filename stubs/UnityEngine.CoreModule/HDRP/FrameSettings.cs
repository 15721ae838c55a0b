// Stand-in for Unity.RenderPipelines.HighDefinition.Runtime (UnityEngine.Rendering.HighDefinition.FrameSettings): which rendering features a camera uses.
namespace UnityEngine.Rendering.HighDefinition;

public partial struct FrameSettings
{
    public BitArray128 bitDatas;

    public LitShaderMode litShaderMode { get; set; }

    public float lodBias { get; set; }

    public int maximumLODLevel { get; set; }

    public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];

    public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;

    /// <summary>The defaults of a camera: the usual features on, deferred shading.</summary>
    public static FrameSettings NewDefaultCamera()
    {
        var settings = new FrameSettings { litShaderMode = LitShaderMode.Deferred, lodBias = 1f };
        foreach (FrameSettingsField setting in Enum.GetValues(typeof(FrameSettingsField)))
        {
            if (setting is not (FrameSettingsField.MSAA or FrameSettingsField.RayTracing or FrameSettingsField.VirtualTexturing or FrameSettingsField.LitShaderMode))
                settings.SetEnabled(setting, true);
        }

        return settings;
    }
}
