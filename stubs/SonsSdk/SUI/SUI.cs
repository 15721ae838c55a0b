// Stand-in for SUI (SUI.SUI): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

/// <summary>
/// The SUI root: the viewport panels hang under, the named panels, and the element factories.
/// </summary>
public static partial class SUI
{
    public static readonly Dictionary<string, SPanelOptions> _panels = new(StringComparer.Ordinal);

    /// <summary>True once the game's UI is up and the viewport exists.</summary>
    public static bool IsInitialized { get; set; }

    public static GameObject? SUIViewport { get; set; }

    public static SLabelOptions SLabel => new(new GameObject("SLabel"));

    public static SBgButtonOptions SBgButton => new(new GameObject("SBgButton"));

    public static SScrollContainerOptions SScrollContainer => new(new GameObject("SScrollContainer"));

    /// <summary>A new panel under the viewport, replacing one of the same id.</summary>
    public static SPanelOptions RegisterNewPanel(string id, bool enableInput = false)
    {
        RemovePanel(id);
        var panel = new SPanelOptions(new GameObject(id));
        if (SUIViewport)
            panel.Root.transform.SetParent(SUIViewport!.transform, false);
        _panels[id] = panel;
        return panel;
    }

    public static bool TryGetPanel(string id, out SPanelOptions? panel) => _panels.TryGetValue(id, out panel);

    public static void RemovePanel(string id)
    {
        if (_panels.Remove(id, out var panel))
            UnityEngine.Object.Destroy(panel.Root);
    }
}
