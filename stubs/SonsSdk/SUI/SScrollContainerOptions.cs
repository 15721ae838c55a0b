// Stand-in for SUI (SUI.SScrollContainerOptions): only the members Dortelio calls.
using UnityEngine;

namespace SUI;

/// <summary>
/// A scroll view; items added to it go into its content container.
/// </summary>
public partial class SScrollContainerOptions : SUiElement<SScrollContainerOptions>
{
    public SScrollContainerOptions(GameObject root) : base(root)
    {
        ContainerObject = new SContainerOptions(new GameObject("Content"));
        base.Add(ContainerObject);
    }

    public SContainerOptions ContainerObject { get; }

    public new void Add(SUiElement child) => ContainerObject.Add(child);
}
