using TMPro;
using UnityEngine;

namespace Dortelio.Loader;

// The read-only row's shell. A notice is its wrapped label alone: it has no detail, so Apply stops
// after the label and the value strip stays hidden. A link row is pressed as a whole.
internal sealed partial class TextRowView
{
    internal TextRowView(PageView owner, MenuRowTemplate template, Transform parent)
        : base(owner, template, parent, OptionHeight, MenuWidgets.RowColor)
    {
        var notice = template == MenuRowTemplate.Notice;
        var column = MenuWidgets.Column(Root, "LabelColumn", 40f);
        _label = MenuLabel.Create(column, "Label", 17f, notice ? MenuWidgets.MutedColor : MenuWidgets.TextColor,
            false, true, notice ? 4 : 2);
        if (!notice)
            _detail = MenuLabel.Create(column, "Detail", 14f, MenuWidgets.MutedColor, false, true, 2);
        var values = MenuWidgets.Strip(Root, "Values", 60f);
        _value = MenuLabel.Create(values, "Value", 16f, MenuWidgets.TextColor, false, true, 2);
        _value.Text.alignment = TextAlignmentOptions.MidlineRight;
        MenuWidgets.Flexible(_value.Text.gameObject, 1f);
        _status = MenuPill.Create(values);
        values.gameObject.SetActive(!notice);
        if (template == MenuRowTemplate.Link)
        {
            var button = MenuWidgets.MakeButton(Backing);
            OnClick(button, OnPressed);
            Primary = button;
        }
    }
}
