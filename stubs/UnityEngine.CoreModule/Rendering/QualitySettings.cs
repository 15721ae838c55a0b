// Stand-in for UnityEngine.CoreModule (UnityEngine.QualitySettings): quality level settings.
namespace UnityEngine;

public sealed partial class QualitySettings : Object
{
    public QualitySettings(IntPtr pointer) : base(pointer)
    {
    }

    public static Rendering.RenderPipelineAsset? renderPipeline { get; set; }

    public static int vSyncCount { get; set; } = 1;

    public static int antiAliasing { get; set; }

    public static float lodBias { get; set; } = 1f;

    public static int GetQualityLevel() => _level;

    /// <summary>
    /// This stub only stores the index; Unity also applies that level's settings.
    /// </summary>
    public static void SetQualityLevel(int index) => _level = index;

    public static void SetQualityLevel(int index, bool applyExpensiveChanges) => _level = index;

    private static int _level;
}
