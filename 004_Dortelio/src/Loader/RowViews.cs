using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Dortelio.Loader;

// One row of the page. Bind once, then Bind again as the snapshot republishes (here on the same
// frame is allowed; a row must cope with it because a page command routinely republishes).
internal abstract class RowView
{
    internal const float HeaderHeight = 40f;
    internal const float OptionHeight = 56f;

    // A control row's height depends on its detail line.
    // 76 = 56 slot + 8 padding each way + 4 from the column.
    internal const float DescribedHeight = 76f;
    private const float BrushHeight = 3f;
    private static readonly Color BrushColor = new(1f, 1f, 1f, 0.10f);

    private readonly float _baseHeight;

    protected RowView(PageView owner, MenuRowTemplate template, Transform parent, float minHeight,
        Color backing, bool vertical = false)
    {
        Owner = owner;
        Template = template;
        _baseHeight = minHeight;
        Backing = MenuWidgets.CreateImage(template + "Row", parent, backing);
        Root = Backing.rectTransform;

        // One stripe under the row, for every row with a visible backing.
        if (backing.a > 0.001f)
        {
            var brushQ = MenuWidgets.CreateImage("Brush", Root, BrushColor);
            MenuWidgets.ApplySprite(brushQ, MenuTheme.RowSprite);
            // ignoreLayout keeps the stripe out of the layout group, so it neither takes a slot
            // nor adds height.
            brushQ.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var brush = brushQ.rectTransform;
            brush.anchorMin = Vector2.zero;
            brush.anchorMax = new Vector2(1f, 0f);
            brush.pivot = new Vector2(0.5f, 0f);
            brush.anchoredPosition = Vector2.zero;
            brush.sizeDelta = new Vector2(0f, BrushHeight);
        }

        HorizontalOrVerticalLayoutGroup group = vertical
            ? Root.gameObject.AddComponent<VerticalLayoutGroup>()
            : Root.gameObject.AddComponent<HorizontalLayoutGroup>();
        // The 8-point vertical padding of control rows is the padding counted in DescribedHeight.
        group.padding = vertical ? new RectOffset(24, 24, 16, 16) : new RectOffset(18, 18, 8, 8);
        group.spacing = vertical ? 4f : 12f;
        group.childAlignment = vertical ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
        group.childControlWidth = true;
        group.childForceExpandWidth = vertical;
        group.childControlHeight = true;
        group.childForceExpandHeight = false;

        Layout = Root.gameObject.AddComponent<LayoutElement>();
        Layout.minHeight = minHeight;
    }

    internal RectTransform Root { get; }

    internal LayoutElement Layout { get; }

    internal MenuRowTemplate Template { get; }
    internal MenuRow? Row { get; private set; }
    internal string? Key => Row?.Key;

    // A control's primary control; null when the row is not focusable.
    internal Selectable? Primary { get; private protected set; }

    // True while the tree copies a snapshot in: an event the row's widget raises then is echo,
    // not a keystroke, and must not be dispatched.
    internal bool Updating { get; private set; }

    protected PageView Owner { get; }
    protected Image Backing { get; }

    internal static RowView Create(MenuRowTemplate template, PageView owner, Transform parent) => template switch
    {
        MenuRowTemplate.Card => new CardView(owner, parent),
        MenuRowTemplate.Header => new HeaderView(owner, parent),
        MenuRowTemplate.Toggle => new ToggleView(owner, parent),
        MenuRowTemplate.Choice => new ChoiceView(owner, parent),
        MenuRowTemplate.Slider => new SliderView(owner, parent),
        MenuRowTemplate.TextApply => new TextApplyView(owner, parent),
        MenuRowTemplate.Input => new InputView(owner, parent),
        MenuRowTemplate.Command => new CommandView(owner, parent),
        MenuRowTemplate.Swatches => new SwatchView(owner, parent),
        MenuRowTemplate.Stats => new StatsView(owner, parent),
        _ => new TextRowView(owner, template, parent)
    };

    // False for a rebinding that changed nothing, so the page can skip publishing altogether.
    // `rebound` is true when the row now shows another key: an edit box that is open must not
    // be forced to refill otherwise.
    internal bool Bind(MenuRow row)
    {
        // The first bind of a row with a key counts as rebound, because Row is still null.
        var rebound = !string.Equals(Row?.Key, row.Key, StringComparison.Ordinal);
        Row = row;
        // Updating is reset in finally so that an exception in Apply cannot leave the row deaf to
        // every later event.
        Updating = true;
        try { return Apply(row, rebound); }
        finally { Updating = false; }
    }

    internal virtual bool UsesHorizontal => false;

    // A pooled row that is not shown drops its model, so a stale row never answers for a key
    // the snapshot no longer owns.
    internal virtual void Unbind() => Row = null;

    protected abstract bool Apply(MenuRow row, bool rebound);

    internal virtual void CollectSelectables(List<Selectable> into)
    {
        if (Primary != null)
            into.Add(Primary);
    }

    // Raise only when the event is ours to dispatch and the row still holds a snapshot.
    protected bool Invoke(string? value) =>
        !Updating && Row is not null && Owner.Raise(Row, value);

    protected void OnClick(Button button, Action action) =>
        button.onClick.AddListener((Action)(() => { if (!Updating && Row is not null) action(); }));

    // A row with a detail line grows to at least DescribedHeight; a detail-less row keeps its
    // base height.
    protected bool FitHeight(bool described)
    {
        var want = described ? Mathf.Max(_baseHeight, DescribedHeight) : _baseHeight;
        // Exact comparison holds because minHeight is only ever set from these same values.
        if (Layout.minHeight == want)
            return false;
        Layout.minHeight = want;
        return true;
    }
}

// The row the mod shows for itself: 28pt and white, its accent to the right, its line and its
// state under it.
internal sealed class CardView : RowView
{
    private readonly MenuLabel _title;
    private readonly MenuDot _dot;
    private readonly MenuLabel _meta;
    private readonly MenuLabel _description;

    /// <summary>
    /// A minimum height of 0 lets the card grow to whatever its wrapped text needs.
    /// </summary>
    internal CardView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Card, parent, 0f, MenuWidgets.RowColor, true)
    {
        var titleRow = MenuWidgets.Strip(Root, "TitleRow", 1f);
        _title = MenuLabel.Create(titleRow, "Title", 28f, MenuWidgets.TextColor, true, false, 0);
        MenuWidgets.Flexible(_title.Text.gameObject, 1f);
        _dot = MenuDot.Create(titleRow);
        _meta = MenuLabel.Create(Root, "Meta", 14f, MenuWidgets.MutedColor, false, true, 2);
        _description = MenuLabel.Create(Root, "Description", 15f, MenuWidgets.TextColor, false, true, 3);
    }

    /// <summary>
    /// Non-short-circuit | on purpose: every part is set even after an earlier one reports a
    /// change; || would leave the later labels stale.
    /// </summary>
    protected override bool Apply(MenuRow row, bool rebound) =>
        _title.Set(row.Label)
        | _dot.Set(row.Tone, row.Tone != default)
        | _meta.Show(row.Value)
        | _description.Show(row.Detail);
}

// A section header: its label upper-cased, a dot that lights for warnings, and a chevron when
// the section can expand or collapse. Every press is sent to the page.
internal sealed class HeaderView : RowView
{
    private readonly MenuLabel _title;
    private readonly MenuDot _dot;
    private readonly MenuLabel _chevron;
    private readonly Button _button;
    /// <summary>
    /// Null until the first bind, so interactable and Primary are always set once.
    /// </summary>
    private bool? _collapsible;

    internal HeaderView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Header, parent, HeaderHeight,
            new Color(1f, 1f, 1f, 0.02f))
    {
        _title = MenuLabel.Create(Root, "Title", 15f, MenuWidgets.HeaderColor, true, false, 0);
        MenuWidgets.Flexible(_title.Text.gameObject, 1f);
        _dot = MenuDot.Create(Root);
        _chevron = MenuLabel.Create(Root, "Chevron", 15f, MenuWidgets.HeaderColor, true, false, 0);
        _chevron.Text.alignment = TextAlignmentOptions.Center;
        MenuWidgets.Fixed(_chevron.Text.gameObject, 24f, 0f);
        _button = MenuWidgets.MakeButton(Backing);
        OnClick(_button, () => Invoke(null));
    }

    protected override bool Apply(MenuRow row, bool rebound)
    {
        var collapsible = row.Intent.Kind is MenuIntentKind.Expand or MenuIntentKind.Collapse;
        var changed = _title.Set((row.Label ?? "").ToUpperInvariant());
        changed |= _dot.Set(row.Tone, row.Tone is MenuTone.Warn or MenuTone.Bad);
        // The chevron shows the action a press takes: + for expand and - for collapse.
        changed |= _chevron.Set(!collapsible ? "" : row.Intent.Kind == MenuIntentKind.Expand ? "+" : "-");
        if (_collapsible != collapsible)
        {
            _collapsible = collapsible;
            _button.interactable = collapsible;
            // A header that cannot expand or collapse drops out of navigation.
            Primary = collapsible ? _button : null;
            changed = true;
        }
        return changed;
    }
}

// A read-only row: label, value and status, with a detail line under it when it has one.
internal sealed partial class TextRowView : RowView
{
    private readonly MenuLabel _label;
    private readonly MenuLabel? _detail;
    private readonly MenuLabel _value;
    private readonly MenuPill _status;

    protected override bool Apply(MenuRow row, bool rebound)
    {
        var changed = _label.Set(row.Label);
        if (_detail is null)
            return changed;
        changed |= _detail.Show(row.Detail);
        changed |= FitHeight(!string.IsNullOrEmpty(row.Detail));
        changed |= _value.Set(row.Value);
        changed |= _status.Set(row.Status, row.Tone);
        return changed;
    }

    private void OnPressed() => Invoke(null);
}

// The shared shell of every row that holds a control: the label on the column, then one strip
// for the control and the status, with the status always last in the strip.
internal abstract class OptionView : RowView
{
    private readonly MenuLabel _label;
    private readonly MenuLabel _detail;
    private readonly MenuPill _status;

    protected OptionView(PageView owner, MenuRowTemplate template, Transform parent)
        : base(owner, template, parent, OptionHeight, MenuWidgets.RowColor)
    {
        var column = MenuWidgets.Column(Root, "LabelColumn", 40f);
        _label = MenuLabel.Create(column, "Label", 17f, MenuWidgets.TextColor, false, true, 2);
        _detail = MenuLabel.Create(column, "Detail", 14f, MenuWidgets.MutedColor, false, true, 2);
        Controls = MenuWidgets.Strip(Root, "Controls", 60f);
        _status = MenuPill.Create(Controls);
    }

    protected RectTransform Controls { get; }

    protected sealed override bool Apply(MenuRow row, bool rebound)
    {
        var changed = _label.Set(row.Label);
        changed |= _detail.Show(row.Detail);
        changed |= FitHeight(!string.IsNullOrEmpty(row.Detail));
        changed |= ApplyControl(row, rebound);
        changed |= _status.Set(row.Status, row.Tone);
        // Moving the status on every bind would dirty layout every frame; only a real move
        // changes and publishes.
        var when = _status.Root;
        // The status pill must stay last even when a control adds children after it.
        if (when.GetSiblingIndex() != Controls.childCount - 1)
        {
            when.SetAsLastSibling();
            changed = true;
        }
        return changed;
    }

    protected abstract bool ApplyControl(MenuRow row, bool rebound);
}

// A bool setting's control is its value: one button that shows the value and flips it, green
// when on.
internal sealed class ToggleView : OptionView
{
    private static readonly Color OnBacking = new(0.13f, 0.3f, 0.18f, 0.94f);
    private static readonly Color OffBacking = new(0.18f, 0.18f, 0.16f, 0.94f);

    private readonly Button _button;
    private readonly MenuLabel _value;
    /// <summary>
    /// Null until the first bind, so the first bind always paints.
    /// </summary>
    private bool? _on;

    internal ToggleView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Toggle, parent)
    {
        _button = MenuWidgets.CreateButton(Controls, "", 220f, out _value);
        // The press sends the opposite of the snapshot's value, not of what the button shows.
        OnClick(_button, () => Invoke(IsOn(Row!.Value) ? "false" : "true"));
        Primary = _button;
    }

    protected override bool ApplyControl(MenuRow row, bool rebound)
    {
        var on = IsOn(row.Value);
        if (_on == on)
            return false;
        _on = on;
        _value.Set(MenuText.BoolDisplay(on));
        _value.SetColor(on ? MenuWidgets.ToneColor(MenuTone.Good) : MenuWidgets.TextColor);
        _button.image.color = on ? OnBacking : OffBacking;
        return true;
    }

    /// <summary>
    /// A null or unparsable value reads as off, so pressing it sends "true".
    /// </summary>
    private static bool IsOn(string? value) =>
        LoaderConfig.TryParseBoolean(value, out var on) && on;
}

// A stepped setting: its declared options read in place and step with the arrows.
internal sealed class ChoiceView : OptionView
{
    private readonly Button _previous;
    private readonly MenuLabel _value;

    internal ChoiceView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Choice, parent)
    {
        _previous = MenuWidgets.CreateButton(Controls, "<", 44f, out _);
        _value = MenuLabel.Create(Controls, "Value", 16f, MenuWidgets.TextColor, false, false, 0);
        _value.Text.alignment = TextAlignmentOptions.Center;
        MenuWidgets.Flexible(_value.Text.gameObject, 1f);
        var next = MenuWidgets.CreateButton(Controls, ">", 44f, out _);
        OnClick(_previous, () => Invoke(MenuText.AdjacentOption(Row!.Control.Options, Row.Value, -1)));
        OnClick(next, () => Invoke(MenuText.AdjacentOption(Row!.Control.Options, Row.Value, 1)));
        // Focus lands on the forward arrow. The override below lists both arrows left to right
        // instead of just the primary.
        Primary = next;
    }

    internal override void CollectSelectables(List<Selectable> into)
    {
        into.Add(_previous);
        into.Add(Primary!);
    }

    protected override bool ApplyControl(MenuRow row, bool rebound) => _value.Set(row.Value);
}

// The palette as swatches: every color a value could be, so any stop is a visible place rather
// than an index. The value sent is the swatch's index.
internal sealed class SwatchView(PageView owner, Transform parent)
    : OptionView(owner, MenuRowTemplate.Swatches, parent)
{
    private static readonly Color SelectedFrame = new(1f, 1f, 1f, 0.9f);
    private const float SwatchSize = 28f;

    // The options every swatch was built from, by reference. A fresh array per bind no longer
    // matches, so the strip rebuilds.
    private IReadOnlyList<string>? _options;
    private int _count;
    private readonly List<(Button, Image)> _swatches = [];
    /// <summary>
    /// -2 is distinct from -1, which means no valid selection, so the first pass after a rebuild
    /// always paints the frames.
    /// </summary>
    private int _selected = -2;

    protected override bool ApplyControl(MenuRow row, bool rebound)
    {
        var changed = false;
        var options = row.Control.Options;
        // The palette is compared by reference. An equal but new list still rebuilds, which is
        // safe but costs a repaint.
        if (!ReferenceEquals(_options, options))
        {
            _options = options;
            for (var i = 0; i < options.Count; i++)
            {
                // Swatches are only ever added; surplus ones are hidden and reused when a longer
                // palette comes back.
                if (i == _swatches.Count)
                    _swatches.Add(CreateSwatch(i));
                _swatches[i].Item2.color = Decode(options[i]);
                _swatches[i].Item1.gameObject.SetActive(true);
            }
            for (var i = options.Count; i < _swatches.Count; i++)
                _swatches[i].Item1.gameObject.SetActive(false);
            _count = options.Count;
            _selected = -2;
            changed = true;
        }
        // committed is -1 when the value is not an integer in [0, _count), for example "7" with
        // five swatches.
        var committed = int.TryParse(row.Value, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var selected) && selected >= 0 && selected < _count ? selected : -1;
        if (_selected != committed)
        {
            _selected = committed;
            for (var i = 0; i < _count; i++)
                _swatches[i].Item1.image.color = i == committed ? SelectedFrame : MenuWidgets.ButtonColor;
            changed = true;
        }
        // With no valid selection, focus lands on the first swatch; an empty palette has no
        // primary.
        Primary = _count > 0 ? _swatches[Math.Max(committed, 0)].Item1 : null;
        return changed;
    }

    // A Color as "r,g,b,a" in invariant round-trip form, the shape Decode reads back.
    internal static string Encode(Color color) =>
        string.Join(",", ((float[])[color.r, color.g, color.b, color.a])
            .Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

    private (Button, Image) CreateSwatch(int index)
    {
        var chip = MenuWidgets.CreateImage("Swatch", Controls, MenuWidgets.ButtonColor);
        var rect = MenuWidgets.Fixed(chip.gameObject, SwatchSize, SwatchSize);
        // Chips wrap instead of shrinking below half their size.
        rect.minWidth = 14f;
        var fill = MenuWidgets.CreateImage("Fill", chip.transform, Color.white);
        MenuWidgets.Stretch(fill.rectTransform, 3f, 3f, 3f, 3f);
        var button = MenuWidgets.MakeButton(chip);
        // Each swatch captures its own index, so it always sends that position as invariant text.
        OnClick(button, () => Invoke(index.ToString(CultureInfo.InvariantCulture)));
        return (button, fill);
    }

    internal override void CollectSelectables(List<Selectable> into)
    {
        for (var i = 0; i < _count; i++) into.Add(_swatches[i].Item1);
    }

    // "r,g,b[,a]" to a Color. Short or malformed parts keep the value they replace, so a
    // missing alpha is opaque rather than invisible.
    private static Color Decode(string value)
    {
        var parts = (value ?? "").Split(',');
        // Unparsed or missing parts keep these defaults, so "1,0.5" gives (1, 0.5, 0, 1) and null
        // gives opaque black. Parsed parts are clamped, so "2" gives 1.
        var c = new[] { 0f, 0f, 0f, 1f };
        for (var i = 0; i < parts.Length && i < c.Length; i++)
        {
            if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                float.IsFinite(x))
                c[i] = Mathf.Clamp01(x);
        }
        return new Color(c[0], c[1], c[2], c[3]);
    }
}

// A numeric setting as a track and its value, live-applied while it drags.
internal sealed class SliderView : OptionView
{
    private readonly Slider _slider;
    private readonly MenuLabel _value;
    /// <summary>
    /// NaN equals nothing, so the first bind always sets the range, the thumb and the label.
    /// </summary>
    private float _min = float.NaN;
    private float _max = float.NaN;
    private float _current = float.NaN;

    internal SliderView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Slider, parent)
    {
        _slider = MenuWidgets.CreateSlider(Controls);
        _value = MenuLabel.Create(Controls, "Value", 16f, MenuWidgets.TextColor, false, false, 0);
        _value.Text.alignment = TextAlignmentOptions.MidlineRight;
        MenuWidgets.Fixed(_value.Text.gameObject, 90f, 0f);
        _slider.onValueChanged.AddListener((Action<float>)OnChanged);
        Primary = _slider;
    }

    internal override bool UsesHorizontal => true;

    protected override bool ApplyControl(MenuRow row, bool rebound)
    {
        var changed = false;
        // A control with no bounds gets the 0..1 range, the same defaults Snap uses.
        var min = (float)(row.Control.Min ?? 0);
        var max = (float)(row.Control.Max ?? 1);
        if (min != _min || max != _max)
        {
            _min = min;
            _max = max;
            _slider.minValue = min;
            _slider.maxValue = max;
            _current = float.NaN; // a new range re-seats the thumb below
            changed = true;
        }
        // A drag in progress is the slider's, not the snapshot's: a republish must not reset
        // the thumb out from under the pointer.
        if (!rebound && Owner.IsPending(this))
            return changed;
        // A value that does not parse puts the thumb at min.
        var value = MenuText.TryParseNumber(row.Value, out var number) ? (float)number : min;
        if (value != _current)
        {
            _current = value;
            // Assigning value raises onValueChanged; Updating is true here, so OnChanged ignores
            // it.
            _slider.value = value;
            changed = true;
        }
        changed |= _value.Set(MenuText.SliderLabel(row.Control, row.Value));
        return changed;
    }

    private void OnChanged(float value)
    {
        if (Updating || Row is null)
            return;

        // The thumb no longer sits where _current says, so the next non-pending bind always
        // reseats it, even to the same number.
        _current = float.NaN;

        var text = MenuText.FormatNumber(Row.Control, Snap(Row.Control, value));
        _value.Set(MenuText.SliderLabel(Row.Control, text));
        // Queued before the live raise, so that a republish the raise causes on this frame already
        // sees the drag as pending and leaves the thumb alone.
        Owner.QueueSlider(this, text);
        Owner.RaiseLive(Row, text);
    }

    private static double Snap(MenuControl control, double value)
    {
        var min = control.Min ?? 0;
        var max = control.Max ?? 1;
        // Uses Step when it is positive, otherwise 1 for integers, otherwise 0, which leaves the
        // value continuous.
        var step = control.Step is > 0 ? control.Step.Value
            : control.ValueKind == "integer" ? 1d : 0d;
        if (step > 0)
            value = min + Math.Round((value - min) / step) * step;
        // Catches a snapped value past either end, and tolerates min > max by clamping to the
        // ordered pair.
        return Math.Clamp(value, Math.Min(min, max), Math.Max(min, max));
    }
}

// A string setting as its value and one apply, with optional steps for numbers.
internal sealed class TextApplyView : OptionView
{
    private readonly TMP_InputField _input;
    private readonly Button _minus;
    private readonly Button _plus;
    private readonly Button _apply;

    private string? _valueKind;
    /// <summary>
    /// Set by typing, and cleared by a refill, a submit or an unbind.
    /// </summary>
    private bool _edited;
    private bool? _stepped;
    private string _text = "";
    private int _limit = -1;

    internal TextApplyView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.TextApply, parent)
    {
        _input = MenuWidgets.CreateInput(Controls, false, "Value");
        MenuWidgets.Flexible(_input.gameObject, 1f);
        _minus = MenuWidgets.CreateButton(Controls, "-", 44f, out _);
        _plus = MenuWidgets.CreateButton(Controls, "+", 44f, out _);
        _apply = MenuWidgets.CreateButton(Controls, "APPLY", 110f, out _);
        // Refills during Apply raise this listener too; Updating keeps them from counting as
        // player edits.
        _input.onValueChanged.AddListener((Action<string>)(value =>
        {
            if (Updating)
                return;
            _text = value ?? "";
            _edited = true;
        }));
        OnClick(_minus, () => Submit(MenuText.StepNumber(Row!.Control, _text, Row.Value, -1)));
        OnClick(_plus, () => Submit(MenuText.StepNumber(Row!.Control, _text, Row.Value, 1)));
        OnClick(_apply, () => Submit(_text));
        Primary = _input;
    }

    internal override void Unbind()
    {
        _edited = false;
        base.Unbind();
    }

    internal override void CollectSelectables(List<Selectable> into)
    {
        into.Add(_input);
        if (_stepped == true)
        { into.Add(_minus); into.Add(_plus); }
        into.Add(_apply);
    }

    protected override bool ApplyControl(MenuRow row, bool rebound)
    {
        var changed = false;
        var control = row.Control;
        var stepped = MenuText.IsStepped(control);
        if (_stepped != stepped)
        {
            _stepped = stepped;
            _minus.gameObject.SetActive(stepped);
            _plus.gameObject.SetActive(stepped);
            changed = true;
        }
        if (!string.Equals(_valueKind, control.ValueKind, StringComparison.Ordinal))
        {
            _valueKind = control.ValueKind;
            _input.contentType = control.ValueKind switch
            {
                "integer" => TMP_InputField.ContentType.IntegerNumber,
                "number" => TMP_InputField.ContentType.DecimalNumber,
                _ => TMP_InputField.ContentType.Standard
            };
        }
        // A MaxLength of zero or less falls back to 2048 characters.
        var limit = control.MaxLength > 0 ? control.MaxLength : 2048;
        if (_limit != limit)
        {
            _limit = limit;
            _input.characterLimit = limit;
        }
        // Refills only for a new key, or when the player has neither typed nor focused the box, so
        // a republish never overwrites text in progress.
        if (rebound || (!_edited && !_input.isFocused))
        {
            _edited = false;
            var value = row.Value ?? "";
            if (!string.Equals(_text, value, StringComparison.Ordinal))
            {
                _text = value;
                _input.text = value;
                changed = true;
            }
        }
        return changed;
    }

    private void Submit(string? value)
    {
        var serial = Key;
        var text = _text;
        var wasEdited = _edited;
        // Cleared before the raise so that a republish during Invoke is free to refill an
        // unfocused box with the accepted value.
        _edited = false;
        // Invoke can rebind this row on the same frame, so the key captured above is compared
        // afterwards. If the value was sent, or the row was unbound or now shows another key, the
        // typed text is not put back.
        if (Invoke(value) || Row is null || !string.Equals(Key, serial, StringComparison.Ordinal))
            return;

        // Not sent and still the same row: what the player typed wins over any republish that
        // refilled the box meanwhile, and stays marked as edited.
        if (wasEdited && !string.Equals(_input.text, text, StringComparison.Ordinal))
            _input.text = text;
        _edited = wasEdited;
    }
}

// A text setting with no Apply: the value live-applies on edit, like a slider, and numbers
// can step with the buttons.
internal sealed class InputView : RowView
{
    private readonly MenuLabel _label;
    private readonly MenuLabel _detail;
    private readonly TMP_InputField _input;
    private readonly Button _minus;
    private readonly Button _plus;

    private string? _valueKind;
    private bool? _editable;
    private bool? _stepped;
    private bool _reverting;
    private string _text = "";
    private int _limit = -1;

    internal InputView(PageView owner, Transform parent)
        : base(owner, MenuRowTemplate.Input, parent, OptionHeight, MenuWidgets.RowColor)
    {
        var column = MenuWidgets.Column(Root, "LabelColumn", 38f);
        _label = MenuLabel.Create(column, "Label", 17f, MenuWidgets.TextColor, false, true, 2);
        _detail = MenuLabel.Create(column, "Detail", 14f, MenuWidgets.MutedColor, false, true, 2);
        var controls = MenuWidgets.Strip(Root, "Controls", 62f);
        _input = MenuWidgets.CreateInput(controls, false, "Value");
        // Rich text is off so that typed tags show literally and the buffer matches the value that
        // is sent.
        _input.richText = false;
        _input.textComponent.richText = false;
        MenuWidgets.Flexible(_input.gameObject, 1f);
        _minus = MenuWidgets.CreateButton(controls, "-", 44f, out _);
        _plus = MenuWidgets.CreateButton(controls, "+", 44f, out _);
        _input.onValueChanged.AddListener((Action<string>)(value =>
        {
            // Revert and Apply both assign _input.text, which raises this listener again; without
            // these guards a rejected value would be dispatched a second time or loop.
            if (Updating || _reverting || Row is null)
                return;
            _text = value ?? "";
            // Row is checked again because the raise may have unbound the row.
            if (!Invoke(_text) && Row is not null)
                Revert(Row.Value);
        }));
        OnClick(_minus, () => Step(-1));
        OnClick(_plus, () => Step(1));
        Primary = _input;
    }

    internal override void CollectSelectables(List<Selectable> into)
    {
        if (_editable != true)
            return;
        into.Add(_input);
        if (_stepped == true)
        { into.Add(_minus); into.Add(_plus); }
    }
    protected override bool Apply(MenuRow row, bool rebound)
    {
        var changed = _label.Set(row.Label);
        changed |= _detail.Show(row.Detail);
        changed |= FitHeight(!string.IsNullOrEmpty(row.Detail));
        if (_editable != row.Control.Editable)
        {
            _editable = row.Control.Editable;
            _input.interactable = row.Control.Editable;
            changed = true;
        }
        // Step buttons show only for editable controls, so a read-only row exposes no input and no
        // steppers to navigation.
        var stepped = row.Control.Editable && MenuText.IsStepped(row.Control);
        if (_stepped != stepped)
        {
            _stepped = stepped;
            _minus.gameObject.SetActive(stepped);
            _plus.gameObject.SetActive(stepped);
            changed = true;
        }
        if (!string.Equals(_valueKind, row.Control.ValueKind, StringComparison.Ordinal))
        {
            _valueKind = row.Control.ValueKind;
            _input.contentType = _valueKind switch
            {
                "integer" => TMP_InputField.ContentType.IntegerNumber,
                "number" => TMP_InputField.ContentType.DecimalNumber,
                _ => TMP_InputField.ContentType.Standard
            };
        }
        // MaxLength is passed through as is; in TextMeshPro a characterLimit of 0 means no limit.
        if (_limit != row.Control.MaxLength)
        {
            _limit = row.Control.MaxLength;
            _input.characterLimit = row.Control.MaxLength;
        }
        var text = row.Value ?? "";
        // A focused box keeps the player's buffer across republishes of the same key; only a
        // rebind forces the snapshot's value in.
        if (!string.Equals(_text, text, StringComparison.Ordinal) && (rebound || !_input.isFocused))
        {
            _text = text;
            _input.text = text;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Setting the text raises onValueChanged, so a step is dispatched like a keystroke and
    /// reverted like one if it is refused.
    /// </summary>
    private void Step(int direction) =>
        _input.text = MenuText.StepNumber(Row!.Control, _text, Row.Value, direction);

    // A rejected keystroke puts the buffer back to what the snapshot still holds.
    private void Revert(string? value)
    {
        _text = value ?? "";
        _reverting = true;
        try { _input.text = _text; }
        finally { _reverting = false; }
    }
}
