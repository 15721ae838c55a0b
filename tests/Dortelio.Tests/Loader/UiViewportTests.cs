using Dortelio.Loader;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class UiViewportTests
{
    [Fact]
    public void ViewportIsBuiltOncePublishedToSuiAndItsEventSystemSwitchesOn()
    {
        UiViewport.Instance.Create();
        GameObject viewport = SUI.SUI.SUIViewport!;
        GameObject events = SUI.SUI._eventSystemObject!;

        Assert.Equal("SUICanvas", viewport.name);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, viewport.GetComponent<Canvas>().renderMode);
        Assert.Same(viewport.GetComponent<UnityEngine.UI.GraphicRaycaster>(), SUI.SUI.SUIRaycaster);
        Assert.NotNull(events.GetComponent<EventSystem>());
        // The event system is built switched off and comes on only through SetEventSystemActive.
        Assert.False(events.activeSelf);

        UiViewport.Instance.SetEventSystemActive(true);
        Assert.True(events.activeSelf);

        // A second Create keeps the existing viewport instead of building another one.
        UiViewport.Instance.Create();
        Assert.Same(viewport, SUI.SUI.SUIViewport);
    }
}
