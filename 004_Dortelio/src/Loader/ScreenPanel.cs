/*
 * Turns caller-supplied sections of rows into a card MenuPage shown through a PageView, and routes
 * user edits back into those rows and their callbacks. Calls run Begin, Bind, Show, Tick each
 * frame, then End. Begin sets the view key that Render needs, Show defers scroll restoration to
 * the next Tick, and End saves the scroll position only once that restore has run. Every Render
 * rebuilds the page from the bound rows and rewires explicit controller navigation across the row
 * controls and the back button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dortelio.Loader;

internal sealed class ScreenPanel
{
    private const string ViewPrefix = "screen:";

    private readonly MenuScroll _scroll;
    private readonly MenuViewState _views = new MenuViewState();
    private readonly UnityEngine.UI.Button _back;
    private readonly List<ScreenPanelSection> _sections = new();
    /// <summary>
    /// Maps row ids to rows for TrySetValue, OnIntent and OnLive. When ids repeat, the first bound
    /// row keeps the id and later ones cannot be edited by id.
    /// </summary>
    private readonly Dictionary<string, ScreenPanelRow> _rows = new(StringComparer.Ordinal);
    private readonly PageView _page;
    /// <summary>
    /// Holds the last navigation written to each selectable, compared by reference so that
    /// unchanged links are not rewritten on every render.
    /// </summary>
    private readonly Dictionary<UnityEngine.UI.Selectable, NavLinks> _links = new(ReferenceEqualityComparer.Instance);
    private readonly List<UnityEngine.UI.Selectable> _stops = new();
    /// <summary>
    /// One entry per view that has selectables: its first index and count in _stops, the index of
    /// its primary stop, and whether it uses horizontal input.
    /// </summary>
    private readonly List<(int start, int count, int primary, bool row)> _rowStops = new();
    /// <summary>
    /// Null outside Begin..End, which makes Render do nothing.
    /// </summary>
    private string? _viewKey;
    private bool _restorePending;
    private bool _shown;
    private GameObject? _lastSelected;

    internal ScreenPanel(MenuScroll scroll, UnityEngine.UI.Button back)
    {
        _scroll = scroll;
        _back = back;
        _page = new PageView(scroll.Content, OnIntent, OnLive, false);
    }

    /// <summary>
    /// Clears rows left from a previous owner before rendering, so the page starts empty until Bind
    /// supplies sections.
    /// </summary>
    internal void Begin(string ownerId)
    {
        _viewKey = ViewPrefix + ownerId;
        _sections.Clear();
        _rows.Clear();
        Render();
    }

    /// <summary>
    /// Scroll restoration waits for the next Tick, and until then _restorePending also stops End
    /// from saving an unrestored position.
    /// </summary>
    internal void Show()
    {
        _restorePending = true;
        _shown = true;
        _lastSelected = null;
        SelectFirst();
    }

    internal void FlushPending() => _page.FlushPending();

    /// <summary>
    /// Example: Show followed by End with no Tick in between skips the save, so the owner's stored
    /// scroll offset stays as it was.
    /// </summary>
    internal void End()
    {
        if (_viewKey is not null && _shown && !_restorePending) _scroll.Save(_views, _viewKey);
        _viewKey = null;
        _shown = false;
        _restorePending = false;
        _lastSelected = null;
        _sections.Clear();
        _rows.Clear();
        _page.Clear();
    }

    /// <summary>
    /// Null sections are skipped. Rows without an id still render but can never receive a value or
    /// an intent.
    /// </summary>
    internal void Bind(IEnumerable<ScreenPanelSection>? sections)
    {
        _sections.Clear();
        _rows.Clear();
        if (sections is not null)
            foreach (var section in sections)
            {
                if (section is null) continue;
                _sections.Add(section);
                foreach (var row in section.Rows)
                    if (row.Id is not null && !_rows.ContainsKey(row.Id))
                        _rows[row.Id] = row;
            }

        Render();
    }

    /// <summary>
    /// Unlike OnIntent, this stores the row's value without invoking its callbacks, and re-renders
    /// only when the value was accepted.
    /// </summary>
    internal bool TrySetValue(string rowId, string value)
    {
        if (string.IsNullOrWhiteSpace(rowId) || !_rows.TryGetValue(rowId.Trim(), out var row) || !Apply(row, value)) return false;
        Render();
        return true;
    }

    /// <summary>
    /// The page ticks first, then any pending scroll restore runs exactly once, then selection
    /// changes are checked for scrolling.
    /// </summary>
    internal void Tick(float now)
    {
        _page.Tick(now);
        if (_restorePending)
        {
            _restorePending = false;
            if (_viewKey is not null) _scroll.Restore(_views, _viewKey);
        }

        PollSelection();
    }

    private void Render()
    {
        if (_viewKey is null) return;
        _page.Bind(BuildPage());
        Relink();
        EnsureSelection();
    }

    /// <summary>
    /// Label rows do not become menu rows; each one closes the rows gathered so far and starts a
    /// new section titled by the label. Example: section 0 titled Audio holding Slider A, Label
    /// Advanced, Toggle B becomes section:0 Audio with A and section:0.1 Advanced with B.
    /// </summary>
    private MenuPage BuildPage()
    {
        var sections = new List<MenuSection>();
        var pending = new List<MenuRow>();
        for (var s = 0; s < _sections.Count; s++)
        {
            var sectionTitle = _sections[s].Title;
            var key = "section:" + s.ToString(CultureInfo.InvariantCulture);
            var part = 0;
            foreach (var row in _sections[s].Rows)
            {
                if (row.Kind != ScreenPanelRowKind.Label)
                {
                    pending.Add(ToMenuRow(row));
                    continue;
                }

                Flush(sections, pending, key, sectionTitle);
                sectionTitle = row.Label;
                key = "section:" + s.ToString(CultureInfo.InvariantCulture) + "." +
                    (++part).ToString(CultureInfo.InvariantCulture);
            }

            Flush(sections, pending, key, sectionTitle);
        }

        return new MenuPage { Key = _viewKey!, Kind = MenuPageKind.Card, Sections = sections };
    }

    /// <summary>
    /// An untitled group with no rows is dropped. The rows are copied out before the shared pending
    /// list is cleared for the next group.
    /// </summary>
    private static void Flush(List<MenuSection> sections, List<MenuRow> rows, string key, string title)
    {
        if (rows.Count > 0 || !string.IsNullOrWhiteSpace(title))
            sections.Add(new MenuSection { Key = key, Title = title, Rows = rows.ToArray() });
        rows.Clear();
    }

    /// <summary>
    /// Slider, Choice, Toggle and Swatches rows become Setting rows whose value text is the number,
    /// the option text, true or false, or the swatch index. Every other kind becomes an Info row
    /// with no value.
    /// </summary>
    private static MenuRow ToMenuRow(ScreenPanelRow row)
    {
        string? status;
        switch (row.Kind)
        {
            case ScreenPanelRowKind.Slider: status = MenuText.FormatNumber(row.Control, row.Number); break;
            case ScreenPanelRowKind.Choice: status = row.Options[row.Index]; break;
            case ScreenPanelRowKind.Toggle: status = row.On ? "true" : "false"; break;
            case ScreenPanelRowKind.Swatches: status = row.Index.ToString(CultureInfo.InvariantCulture); break;
            default:
                return new MenuRow { Key = row.Id, Kind = MenuRowKind.Info, Label = row.Label, Tooltip = row.Label, Control = row.Control };
        }
        return new MenuRow { Key = row.Id, Kind = MenuRowKind.Setting, Label = row.Label, Value = status, Tooltip = row.Label, Control = row.Control };
    }

    /// <summary>
    /// Validates and stores a value for TrySetValue. Sliders clamp out-of-range numbers rather than
    /// reject them, swatches accept -1 through Options.Count - 1, and a Button's label is replaced
    /// with the value. Label rows are rejected.
    /// </summary>
    private static bool Apply(ScreenPanelRow row, string value)
    {
        switch (row.Kind)
        {
            case ScreenPanelRowKind.Slider:
                if (!MenuText.TryParseNumber(value, out var number)) return false;
                row.Number = Clamp(row, number);
                return true;
            case ScreenPanelRowKind.Choice:
                var choice = IndexOf(row, value);
                if (choice < 0) return false;
                row.Index = choice;
                return true;
            case ScreenPanelRowKind.Toggle:
                if (!LoaderConfig.TryParseBoolean(value, out var on)) return false;
                row.On = on;
                return true;
            case ScreenPanelRowKind.Swatches:
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var swatch) ||
                    swatch < -1 || swatch >= row.Options.Count) return false;
                row.Index = swatch;
                return true;
            case ScreenPanelRowKind.Button:
                row.Label = value ?? "";
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The new value is stored before its callback runs through Run, so a failing callback leaves
    /// the row showing the new value after the following Render. Returns false without rendering
    /// for an unknown row or an unparsable value. Swatches here require an index of 0 or more.
    /// </summary>
    private bool OnIntent(MenuRow? menuRow, string? value)
    {
        if (menuRow?.Key is null || !_rows.TryGetValue(menuRow.Key, out var row)) return false;
        switch (row.Kind)
        {
            case ScreenPanelRowKind.Slider:
                if (!MenuText.TryParseNumber(value, out var number)) return false;
                row.Number = Clamp(row, number);
                Run(row, () => row.Commit?.Invoke(row.Number));
                break;
            case ScreenPanelRowKind.Choice:
                var choice = IndexOf(row, value);
                if (choice < 0) return false;
                row.Index = choice;
                Run(row, () => row.IndexChanged?.Invoke(choice));
                break;
            case ScreenPanelRowKind.Toggle:
                if (!LoaderConfig.TryParseBoolean(value, out var on)) return false;
                row.On = on;
                Run(row, () => row.ToggleChanged?.Invoke(on));
                break;
            case ScreenPanelRowKind.Swatches:
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var swatch) ||
                    swatch < 0 || swatch >= row.Options.Count) return false;
                row.Index = swatch;
                Run(row, () => row.IndexChanged?.Invoke(swatch));
                break;
            case ScreenPanelRowKind.Button:
                Run(row, () => row.Clicked?.Invoke());
                break;
        }

        Render();
        return true;
    }

    /// <summary>
    /// Fires while a slider is dragged: it clamps and stores Number and calls Live, but neither
    /// re-renders nor calls Commit.
    /// </summary>
    private void OnLive(MenuRow? menuRow, string? value)
    {
        if (menuRow?.Key is null || !_rows.TryGetValue(menuRow.Key, out var row) ||
            row.Kind != ScreenPanelRowKind.Slider || !MenuText.TryParseNumber(value, out var number))
            return;
        row.Number = Clamp(row, number);
        if (row.Live is not null) Run(row, () => row.Live(row.Number));
    }

    /// <summary>
    /// Contains callback exceptions: it logs the full exception and puts the row's label, or its id
    /// when the label is blank, with the message into the screen status.
    /// </summary>
    private static void Run(ScreenPanelRow row, Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            RuntimeEntryPoint.LogSource?.LogWarning($"Screen panel row {row.Id} failed: {exception}");
            ScreenHostView.SetStatus((string.IsNullOrWhiteSpace(row.Label) ? row.Id : row.Label) + " failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Missing bounds default to 0 and 1. Example: with Min unset and Max 10, input 12.5 gives 10
    /// and input -3 gives 0.
    /// </summary>
    private static float Clamp(ScreenPanelRow row, double number) =>
        (float)Math.Clamp(number, row.Control.Min ?? 0, row.Control.Max ?? 1);

    /// <summary>
    /// Matches option text case-insensitively first, then accepts an in-range numeric index.
    /// Example with options Low and High: high gives 1, 1 gives 1, and 2 gives -1.
    /// </summary>
    private static int IndexOf(ScreenPanelRow row, string? value)
    {
        var options = row.Options;
        for (var i = 0; i < options.Count; i++)
            if (string.Equals(options[i], value, StringComparison.OrdinalIgnoreCase)) return i;
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw) && raw >= 0 && raw < options.Count ? raw : -1;
    }

    /// <summary>
    /// Up and down jump between the primary stops of neighbouring rows, and down from the last row
    /// lands on the back button. Within a row, left and right link adjacent stops unless the row
    /// uses horizontal input, which leaves them unset. Example: with row A holding two stops and
    /// row B holding one, A's stops go down to B, A's first stop links right to its second, and B
    /// goes down to back.
    /// </summary>
    private void Relink()
    {
        _stops.Clear();
        _rowStops.Clear();
        foreach (var view in _page.Views)
        {
            var start = _stops.Count;
            view.CollectSelectables(_stops);
            if (_stops.Count == start) continue;
            var primary = start;
            for (var s = start; s < _stops.Count; s++)
                if (ReferenceEquals(_stops[s], view.Primary)) { primary = s; break; }
            _rowStops.Add((start, _stops.Count - start, primary, view.UsesHorizontal));
        }

        for (var i = 0; i < _rowStops.Count; i++)
        {
            var (start, count, _, horizontal) = _rowStops[i];
            var above = i == 0 ? null : _stops[_rowStops[i - 1].primary];
            var below = i == _rowStops.Count - 1 ? (UnityEngine.UI.Selectable?)_back : _stops[_rowStops[i + 1].primary];
            for (var j = 0; j < count; j++)
            {
                var index = start + j;
                Link(_stops[index],
                    above, below,
                    horizontal || j == 0 ? null : _stops[index - 1],
                    horizontal || j == count - 1 ? null : _stops[index + 1]);
            }
        }

        // Back moves up to the last row's primary stop, or nowhere if no row has stops.
        Link(_back, _rowStops.Count > 0 ? _stops[_rowStops[^1].primary] : null, null, null, null);
    }

    /// <summary>
    /// The null check uses Unity's overloaded equality, so destroyed selectables are skipped too.
    /// Navigation is a struct copy, so it must be assigned back to take effect.
    /// </summary>
    private void Link(UnityEngine.UI.Selectable selectable, UnityEngine.UI.Selectable? up,
        UnityEngine.UI.Selectable? down, UnityEngine.UI.Selectable? left, UnityEngine.UI.Selectable? right)
    {
        if (selectable == null) return;
        var links = new NavLinks(up, down, left, right);
        if (_links.TryGetValue(selectable, out var cached) && cached.Same(links)) return;
        _links[selectable] = links;
        var nav = selectable.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = up;
        nav.selectOnDown = down;
        nav.selectOnLeft = left;
        nav.selectOnRight = right;
        selectable.navigation = nav;
    }

    /// <summary>
    /// Falls back to the back button when no row has stops, and selects nothing if the target is
    /// inactive.
    /// </summary>
    private void SelectFirst()
    {
        var first = _rowStops.Count > 0 ? _stops[_rowStops[0].primary] : (UnityEngine.UI.Selectable)_back;
        if (first != null && first.gameObject.activeInHierarchy)
        {
            first.Select();
            _lastSelected = first.gameObject;
        }
    }

    /// <summary>
    /// Reselects only when the current selection lies inside the screen host and has become
    /// inactive, for example after a render hid its row.
    /// </summary>
    private void EnsureSelection()
    {
        var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (current != null && !current.activeInHierarchy && ScreenHostView.Contains(current))
            SelectFirst();
    }

    /// <summary>
    /// Scrolls the newly selected row into view when the selection changes, except while the left
    /// mouse button is held, so clicking a control does not jump the list.
    /// </summary>
    private void PollSelection()
    {
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (selected == _lastSelected) return;
        _lastSelected = selected;
        var row = selected != null && !Input.GetMouseButton(0) ? _page.FindView(selected) : null;
        if (row != null) _scroll.ScrollIntoView(row.Root, 24f);
    }

    private readonly struct NavLinks
    {
        private readonly UnityEngine.UI.Selectable? _up, _down, _left, _right;
        internal NavLinks(UnityEngine.UI.Selectable? up, UnityEngine.UI.Selectable? down,
            UnityEngine.UI.Selectable? left, UnityEngine.UI.Selectable? right)
        {
            _up = up; _down = down; _left = left; _right = right;
        }
        internal bool Same(NavLinks other) =>
            ReferenceEquals(_up, other._up) && ReferenceEquals(_down, other._down) &&
            ReferenceEquals(_left, other._left) && ReferenceEquals(_right, other._right);
    }
}
