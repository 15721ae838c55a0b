using Dortelio.Loader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class UiPanelTests
{
    [Fact]
    public void PanelIsRegisteredUnderItsParentWithInputAndRemovedAgain()
    {
        var parent = new GameObject("PanelParent").transform;

        // Registered active with F5 as its toggle key.
        SUI.SPanelOptions panel = UiPanels.Instance.Register("loader3.panel", parent, true, KeyCode.F5);

        // Register publishes the panel into SUI's own dictionary under its id.
        Assert.Same(panel, SUI.SUI._panels["loader3.panel"]);
        Assert.Same(parent, panel.Root.transform.parent);
        Assert.True(panel.Root.activeSelf);
        Assert.Equal(SUI.AnchorType.Middle, panel.AnchorType);
        Assert.Equal(KeyCode.F5, panel.ToggleKey);
        Assert.NotNull(panel.Root.GetComponent<SUI.SUI.EventSystemEnabler>());

        Assert.True(UiPanels.Instance.Remove("loader3.panel"));
        Assert.False(SUI.SUI._panels.ContainsKey("loader3.panel"));
        // Unity's bool conversion is false for a destroyed object, so Remove destroyed the root.
        Assert.False(panel.Root);
        Assert.Null(panel.ToggleKey);
        // Removing an id that is not registered returns false instead of throwing.
        Assert.False(UiPanels.Instance.Remove("loader3.panel"));
    }

    [Fact]
    public void SecondPanelWithTheSameIdIsRefusedAndADestroyedOneFreesItsId()
    {
        var parent = new GameObject("PanelParent").transform;
        SUI.SPanelOptions first = UiPanels.Instance.Register("loader3.twice", parent, false, null);

        // A duplicate of a live id throws, and the first panel stays registered.
        Assert.Throws<ArgumentException>(() => UiPanels.Instance.Register("loader3.twice", parent, false, null));
        Assert.Same(first, SUI.SUI._panels["loader3.twice"]);

        // Destroying the root without calling Remove is enough to free the id.
        Object.Destroy(first.Root);
        SUI.SPanelOptions second = UiPanels.Instance.Register("loader3.twice", parent, false, null);
        Assert.NotSame(first, second);
        UiPanels.Instance.Remove("loader3.twice");
    }

    [Fact]
    public void BlurMaterialIsMadeOncePerColourAndRebuiltOnceDestroyed()
    {
        var colour = new Color(0.1f, 0.2f, 0.3f, 0.4f);

        // Create sets up the instance that the later calls use.
        Material material = SdkPanelBlur.Create().GetForColor(colour);

        Assert.Equal(colour, material.color);
        Assert.Same(material, SdkPanelBlur.Instance.GetForColor(colour));
        Object.Destroy(material);
        // A destroyed material is rebuilt and stored back in SUI's cache under the same colour.
        Material rebuilt = SdkPanelBlur.Instance.GetForColor(colour);
        Assert.NotSame(material, rebuilt);
        Assert.Same(rebuilt, SUI.PanelBlur.BlurMaterials[colour]);
    }

    [Fact]
    public void BlurRadiusWithoutABlurObjectClearsThePass()
    {
        SUI.PanelBlur.CurrentBlurPass = new UIBlurPass();

        // With no blur object present, setting a radius clears any current pass.
        SdkPanelBlur.Instance.SetRadius(10);

        Assert.Null(SUI.PanelBlur.CurrentBlurPass);
    }
}
