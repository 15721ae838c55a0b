// Stand-in for UnityEngine.UI (UnityEngine.UI.LayoutRebuilder): layout rebuild requests (no layout is computed here; requests are counted).
namespace UnityEngine.UI;

public partial class LayoutRebuilder
{
    /// <summary>How many rebuilds were asked for (the stand-in has no layout pass).</summary>
    public static int RebuildCount { get; private set; }

    public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => RebuildCount++;

    public static void MarkLayoutForRebuild(RectTransform rect) => RebuildCount++;
}
