using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Dortelio.Loader;

// A row of counters: each stat its value over its label, the value in the stat's tone. Cells are
// only ever added; surplus ones are hidden and reused when a longer list comes back.
internal sealed class StatsView : RowView
{
    private readonly List<(RectTransform Cell, MenuLabel Value, MenuLabel Label)> _cells = new();
    private int _shown = -1;

    internal StatsView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Stats, parent, OptionHeight + 16f, MenuWidgets.RowColor)
    {
    }

    protected override bool Apply(MenuRow row, bool rebound)
    {
        var changed = false;
        var stats = row.Stats;
        for (var i = 0; i < stats.Count; i++)
        {
            if (i == _cells.Count)
            {
                _cells.Add(CreateCell());
                changed = true;
            }
            var (cell, value, label) = _cells[i];
            var stat = stats[i];
            changed |= value.Set(stat.Value);
            value.SetColor(stat.Tone == MenuTone.Neutral ? MenuWidgets.TextColor : MenuWidgets.ToneColor(stat.Tone));
            changed |= label.Set((stat.Label ?? "").ToUpperInvariant());
            if (!cell.gameObject.activeSelf)
            {
                cell.gameObject.SetActive(true);
                changed = true;
            }
        }
        if (_shown != stats.Count)
        {
            for (var i = stats.Count; i < _cells.Count; i++)
                _cells[i].Cell.gameObject.SetActive(false);
            _shown = stats.Count;
            changed = true;
        }
        return changed;
    }

    private (RectTransform, MenuLabel, MenuLabel) CreateCell()
    {
        var cell = MenuWidgets.Column(Root, "Stat", 1f);
        var value = MenuLabel.Create(cell, "Value", 24f, MenuWidgets.TextColor, true, false, 0);
        value.Text.alignment = TextAlignmentOptions.Center;
        var label = MenuLabel.Create(cell, "Label", 13f, MenuWidgets.MutedColor, false, false, 0);
        label.Text.alignment = TextAlignmentOptions.Center;
        return (cell, value, label);
    }
}
