// Stand-in for SUI (SUI.SContainerOptions): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

public partial class SContainerOptions : SUiElement<SContainerOptions>
{
    public SContainerOptions(GameObject root) : base(root)
    {
    }

    public float ItemSpacing { get; private set; }

    public SContainerOptions Spacing(float spacing)
    {
        ItemSpacing = spacing;
        return this;
    }
}
