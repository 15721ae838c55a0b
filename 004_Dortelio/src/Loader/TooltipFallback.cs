/*
 * Single-instance tooltip driver whose private constructor makes Create the only way to obtain it.
 * Setup, showing, hiding, raycaster selection and Update all forward to Tooltips.Instance.
 */
using SonsSdk;
using UnityEngine.UI;

namespace Dortelio.Loader;

internal sealed class TooltipFallback : ISdkTooltipDriver
{
    private static readonly TooltipFallback Driver = new();

    private TooltipFallback()
    {
    }

    internal static ISdkTooltipDriver Create() => Driver;

    public void Setup() => Tooltips.Instance.Setup();

    public void Show(string? text) => Tooltips.Instance.Show(text);

    public void Hide() => Tooltips.Instance.Hide();

    public void RaycastFor(GraphicRaycaster? raycaster)
        => Tooltips.Instance.RaycastFor(raycaster);

    public void StopRaycasting() => Tooltips.Instance.StopRaycasting();

    public void Update() => Tooltips.Instance.Update();
}
