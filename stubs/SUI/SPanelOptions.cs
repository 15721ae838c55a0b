// Stand-in for SUI (SUI.SPanelOptions): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

public partial class SPanelOptions : SUiElement<SPanelOptions>
{
    public SPanelOptions(GameObject root) : base(root)
    {
    }

    public int SortingOrder { get; private set; }

    public Color BackgroundColor { get; private set; }

    public SPanelOptions OverrideSorting(int order)
    {
        SortingOrder = order;
        return this;
    }

    public SPanelOptions Background(Color color)
    {
        BackgroundColor = color;
        return this;
    }
}
