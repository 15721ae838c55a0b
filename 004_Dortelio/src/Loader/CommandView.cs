using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Loader;

// A provider command: its label and description, the console hint in the value, and one RUN
// button while the command can run from the menu.
internal sealed class CommandView : OptionView
{
    private readonly Button _run;
    private readonly MenuLabel _value;
    /// <summary>
    /// Null until the first bind, so the button's state is always set once.
    /// </summary>
    private bool? _runnable;

    internal CommandView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Command, parent)
    {
        _value = MenuLabel.Create(Controls, "Value", 14f, MenuWidgets.MutedColor, false, true, 2);
        _value.Text.alignment = TextAlignmentOptions.MidlineRight;
        MenuWidgets.Flexible(_value.Text.gameObject, 1f);
        _run = MenuWidgets.CreateButton(Controls, "RUN", 110f, out _);
        OnClick(_run, () => Invoke(null));
    }

    protected override bool ApplyControl(MenuRow row, bool rebound)
    {
        var changed = _value.Show(row.Value);
        var runnable = row.Control.Kind == MenuControlKind.Run;
        if (_runnable != runnable)
        {
            _runnable = runnable;
            _run.gameObject.SetActive(runnable);
            // A command that cannot run from the menu drops out of navigation.
            Primary = runnable ? _run : null;
            changed = true;
        }
        return changed;
    }
}
