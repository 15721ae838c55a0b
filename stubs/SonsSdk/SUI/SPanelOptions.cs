// Stand-in for SUI (SUI.SPanelOptions): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

public partial class SPanelOptions : SContainerOptions
{
    public SPanelOptions(GameObject root) : base(root)
    {
    }

    public int SortingOrder { get; private set; }

    public SPanelOptions OverrideSorting(int order)
    {
        SortingOrder = order;
        return this;
    }

    /// <summary>The id the panel is registered under.</summary>
    public string? Id { get; set; }

    /// <summary>The key that shows and hides the panel, while bound.</summary>
    public KeyCode? ToggleKey { get; private set; }

    /// <summary>Whether the panel's visibility follows a bound value.</summary>
    public bool VisibilityBound { get; private set; }

    public new SPanelOptions SetParent(Transform parent)
    {
        Root.transform.SetParent(parent, false);
        return this;
    }

    public SPanelOptions RegisterToggleKey(KeyCode key)
    {
        ToggleKey = key;
        return this;
    }

    public void UnbindVisibility() => VisibilityBound = false;

    public void ReleaseInputBindings() => ToggleKey = null;
}
