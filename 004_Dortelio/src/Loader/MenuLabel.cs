using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Loader;

/// <summary>
/// One TextMeshPro label of the native menu. Set and Show report whether anything changed, so a
/// row can tell the page when its layout moved. A label created with a line cap is trimmed to
/// that many lines by CapLines, once per frame, after its text changed.
/// </summary>
internal sealed class MenuLabel
{
    private static readonly List<MenuLabel> Capped = new();

    private readonly int _lines;
    private bool _dirty;

    private MenuLabel(TextMeshProUGUI text, int lines)
    {
        Text = text;
        _lines = lines;
    }

    internal TextMeshProUGUI Text { get; }

    internal static MenuLabel Create(Transform parent, string name, float size, Color color,
        bool bold = false, bool wrap = false, int lines = 0)
    {
        var rect = MenuWidgets.CreateRect(name, parent);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = size;
        text.color = color;
        text.raycastTarget = false;
        text.enableWordWrapping = wrap;
        text.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        if ((bold ? MenuTheme.HeadingFont : MenuTheme.BodyFont) is { } font)
        {
            text.font = font;
            if ((bold ? MenuTheme.HeadingMaterial : MenuTheme.BodyMaterial) is { } material)
                text.fontSharedMaterial = material;
        }
        if (bold)
            text.fontStyle = FontStyles.Bold;
        var label = new MenuLabel(text, lines);
        if (lines > 0)
            Capped.Add(label);
        return label;
    }

    /// <summary>
    /// Trims every label whose text changed since the last call to its line cap; labels whose
    /// objects were destroyed drop out of the list.
    /// </summary>
    internal static void CapLines()
    {
        for (var i = Capped.Count - 1; i >= 0; i--)
        {
            var label = Capped[i];
            if (!label.Text)
            {
                Capped.RemoveAt(i);
                continue;
            }
            if (!label._dirty)
                continue;
            label._dirty = false;
            label.Text.maxVisibleLines = label._lines;
            label.Text.overflowMode = TextOverflowModes.Ellipsis;
        }
    }

    /// <summary>
    /// Null reads as empty. False when the label already showed this text.
    /// </summary>
    internal bool Set(string? value)
    {
        value ??= "";
        if (string.Equals(Text.text, value, StringComparison.Ordinal))
            return false;
        Text.text = value;
        _dirty = true;
        return true;
    }

    /// <summary>
    /// Shows the label with this text, or hides it when the text is empty.
    /// </summary>
    internal bool Show(string? value)
    {
        var visible = !string.IsNullOrEmpty(value);
        var changed = Set(value);
        if (Text.gameObject.activeSelf != visible)
        {
            Text.gameObject.SetActive(visible);
            changed = true;
        }
        return changed;
    }

    internal void SetColor(Color color) => Text.color = color;

    internal void SetActive(bool active) => Text.gameObject.SetActive(active);
}
