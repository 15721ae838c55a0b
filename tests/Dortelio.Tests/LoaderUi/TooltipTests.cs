using Dortelio.Loader;
using SUI;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Tests.LoaderUi;

// The SDK's tooltip card: built once, placed at the pointer in the 1920x1080 reference space, sized
// to its text, and shown only while a raycaster is followed.
[Collection(ProcessCollection.Name)]
public sealed class TooltipTests
{
    [Fact]
    public void ShowPutsTheTextOnACardAtThePointerSizedToTheText()
    {
        // At 3840x2160, the pointer at (960, 540) maps to (480, 270) in the 1920x1080 reference
        // space, since 960 * 1920 / 3840 = 480.
        Screen.width = 3840;
        Screen.height = 2160;
        Input.mousePosition = new Vector3(960f, 540f, 0f);
        try
        {
            Tooltips.Instance.Show("Hello");

            Assert.True(TooltipProvider._initialized);
            Assert.Equal("Hello", TooltipProvider._tooltipText.Value);
            Assert.Equal(new Vector2(480f, 270f), TooltipProvider._tooltipRect!.anchoredPosition);
            // The card is the text's width plus 100 wide and a fixed 100 high.
            Assert.Equal(new Vector2(TooltipProvider._textRect!.rect.width + 100f, 100f), TooltipProvider._tooltipRect.sizeDelta);
            Assert.True(TooltipProvider._canvas!.gameObject.activeSelf);
            Assert.True(TooltipProvider._tooltipObject!.activeSelf);

            Tooltips.Instance.Hide();
            Assert.False(TooltipProvider._tooltipObject.activeSelf);
        }
        finally
        {
            // The screen size and raycaster are shared, so both are put back for later tests.
            Screen.width = 1920;
            Screen.height = 1080;
            Tooltips.Instance.StopRaycasting();
        }
    }

    [Fact]
    public void FollowingARaycasterShowsTheCanvasAndStoppingOrALostRaycasterHidesIt()
    {
        var raycaster = new GameObject("Panel").AddComponent<GraphicRaycaster>();

        Tooltips.Instance.RaycastFor(raycaster);
        Assert.Same(raycaster, TooltipProvider._currentRaycaster);
        Assert.True(TooltipProvider._canvas!.gameObject.activeSelf);

        // A null raycaster clears the followed one and hides the canvas.
        Tooltips.Instance.RaycastFor(null!);
        Assert.Null(TooltipProvider._currentRaycaster);
        Assert.False(TooltipProvider._canvas.gameObject.activeSelf);
    }

    [Fact]
    public void ADestroyedCardIsRebuiltOnTheNextShow()
    {
        Tooltips.Instance.Setup();
        GameObject first = TooltipProvider._tooltipObject!;

        // The provider notices the destroyed card and builds a new one on the next Show.
        UnityEngine.Object.Destroy(first);
        Tooltips.Instance.Show("Again");

        Assert.NotSame(first, TooltipProvider._tooltipObject);
        Assert.True(TooltipProvider._tooltipObject!.activeSelf);
        Assert.Equal("Again", TooltipProvider._tooltipText.Value);
        Tooltips.Instance.StopRaycasting();
    }
}
