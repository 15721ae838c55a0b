using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Loader;

/// <summary>
/// A row's status as a short upper-case tag on a tinted backing; hidden while the status is empty.
/// </summary>
internal sealed class MenuPill
{
    private readonly Image _backing;
    private readonly MenuLabel _label;
    private MenuTone? _tone;

    private MenuPill(Image backing, MenuLabel label)
    {
        _backing = backing;
        _label = label;
    }

    internal RectTransform Root => _backing.rectTransform;

    internal static MenuPill Create(Transform parent)
    {
        var backing = MenuWidgets.CreateImage("Status", parent, Color.clear);
        MenuWidgets.ApplySprite(backing, MenuTheme.RowSprite);
        var layout = backing.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(10, 10, 4, 4);
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        var label = MenuLabel.Create(backing.transform, "Label", 13f, MenuWidgets.TextColor, true, false, 0);
        label.Text.alignment = TextAlignmentOptions.Center;
        var element = MenuWidgets.Fixed(backing.gameObject, 0f, 28f);
        element.minWidth = 72f;
        backing.gameObject.SetActive(false);
        return new MenuPill(backing, label);
    }

    /// <summary>
    /// False when the pill already showed this status in this tone.
    /// </summary>
    internal bool Set(string? status, MenuTone tone)
    {
        var text = (status ?? "").Trim().ToUpperInvariant();
        var changed = _label.Set(text);
        if (_tone != tone)
        {
            _tone = tone;
            var color = MenuWidgets.ToneColor(tone);
            _label.SetColor(color);
            _backing.color = new Color(color.r, color.g, color.b, 0.16f);
            changed = true;
        }
        var visible = text.Length > 0;
        if (_backing.gameObject.activeSelf != visible)
        {
            _backing.gameObject.SetActive(visible);
            changed = true;
        }
        return changed;
    }
}
