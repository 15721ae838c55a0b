/*
 * Turns a menu page into pooled row views under one content rect and keeps them in step across
 * rebinds. Bind flattens the page into an ordered wanted list, keeps rows whose key and template
 * still match, sends the rest to a hidden pool, and takes new views from the pool or creates them.
 * Slider edits are queued and applied through the intent callback by Tick, FlushPending, or
 * queuing a different slider. Tick must be called each frame for queued slider values to land.
 */
#nullable disable
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Loader;

internal sealed class PageView
{
    private const string CardKey = "page/header";
    /// <summary>
    /// Seconds of unscaled time a slider must sit unchanged before its queued value is applied.
    /// </summary>
    private const float SliderIdleApply = 0.25f;
    private readonly RectTransform _content;
    /// <summary>
    /// Receives applied row values; Raise returns its result, or true when it is null.
    /// </summary>
    private readonly Func<MenuRow, string, bool> _intent;
    private readonly Action<MenuRow, string> _live;
    private readonly bool _card;
    private SliderView _pendingSlider;
    private string _pendingKey;
    private string _pendingValue;
    /// <summary>
    /// Unscaled time of the latest QueueSlider call, measured against SliderIdleApply.
    /// </summary>
    private float _pendingAt;
    // Whether the mouse button was held while queuing; its release then
    // applies the value without waiting for the idle delay.
    private bool _pendingPointer;

    internal PageView(RectTransform content, Func<MenuRow, string, bool> intent,
        Action<MenuRow, string> live = null, bool card = true)
    {
        _content = content;
        _intent = intent;
        _live = live;
        _card = card;
        // The pool object is inactive and sits beside the content rather than in it, so pooled
        // rows stay hidden and are not children of the content.
        GameObject poolObject = new GameObject("Row Pool");
        poolObject.SetActive(false);
        poolObject.transform.SetParent(content.parent, false);
        _pool = poolObject.transform;
    }

    private readonly Transform _pool;
    /// <summary>
    /// Released views, stacked per template so a view is only reused for the same template.
    /// </summary>
    private readonly Dictionary<MenuRowTemplate, Stack<RowView>> _free = new();
    /// <summary>
    /// Every view ever created, keyed by its root's instance ID; FindView looks up ancestors here.
    /// </summary>
    private readonly Dictionary<int, RowView> _byRoot = new();
    /// <summary>
    /// The flattened rows for the page being bound, in display order, with keys already made
    /// unique.
    /// </summary>
    private readonly List<(string Key, MenuRowTemplate Template, MenuRow Row)> _wanted = new();
    private readonly HashSet<(string, MenuRowTemplate)> _seen = new();

    internal MenuPage Page { get; private set; }
    internal IReadOnlyList<RowView> Views => _order;

    internal void Bind(MenuPage page)
    {
        Page = page;
        _wanted.Clear();
        _seen.Clear();
        // Set whenever the content's children are added, removed, reordered or a view reports a
        // change, and then triggers one layout rebuild.
        bool structural = false;
        if (page != null)
        {
            // The header card is added only when the view was built with card and the page is not
            // itself a card page.
            if (_card && page.Kind != MenuPageKind.Card)
                Want(CardKey, MenuRowTemplate.Card, CardRow(page));
            foreach (MenuSection section in page.Sections)
            {
                if (section == null)
                    continue;
                bool headered = !string.IsNullOrWhiteSpace(section.Title);
                if (headered)
                    Want(HeaderKey(section.Key), MenuRowTemplate.Header, HeaderRow(section));
                // Only a titled section can hide its rows; a collapsed section without a title
                // still lists them.
                if (headered && section.Collapsed)
                    continue;
                foreach (MenuRow row in section.Rows)
                    if (row != null)
                        Want(row.Key, TemplateFor(row), row);
            }
        }

        // Moves each bound view that is wanted again into _next; whatever is left in _bound is no
        // longer wanted.
        _next.Clear();
        foreach (var wanted in _wanted)
        {
            var key = (wanted.Key, wanted.Template);
            if (!_bound.Remove(key, out RowView view))
                continue;
            _next[key] = view;
        }
        // Leftover views mean rows were removed, which changes the layout.
        structural = _bound.Count > 0;
        foreach (RowView view in _bound.Values)
            Release(view);
        _bound.Clear();
        (_bound, _next) = (_next, _bound);
        _order.Clear();

        for (int i = 0; i < _wanted.Count; i++)
        {
            var wanted = _wanted[i];
            var key = (wanted.Key, wanted.Template);
            if (!_bound.TryGetValue(key, out RowView view))
            {
                view = Acquire(wanted.Template);
                _bound[key] = view;
                structural = true;
            }
            // Child order is set from the wanted index, so a kept row moved in the page moves on
            // screen too.
            if (view.Root.GetSiblingIndex() != i)
            {
                view.Root.SetSiblingIndex(i);
                structural = true;
            }
            structural |= view.Bind(wanted.Row);
            _order.Add(view);
        }
        if (structural)
            LayoutRebuilder.MarkLayoutForRebuild(_content);
    }

    internal void Clear()
    {
        Bind(null);
    }

    // Per-frame housekeeping: label line caps and the pending slider apply.
    internal void Tick(float now)
    {
        // Runs every frame, even with no slider pending.
        MenuLabel.CapLines();
        if (_pendingSlider != null
            && (now - _pendingAt >= SliderIdleApply
                || (_pendingPointer && !Input.GetMouseButton(0))))
            FlushSlider();
    }

    // Bound rows in display order.
    private List<RowView> _order = new();
    // Rows currently bound, by key and template; _next is the swap buffer
    // Bind fills with the rows it keeps.
    private Dictionary<(string, MenuRowTemplate), RowView> _bound = new();
    private Dictionary<(string, MenuRowTemplate), RowView> _next = new();

    internal bool TryGetView(string key, out RowView view)
    {
        foreach (RowView candidate in _order)
        {
            if (string.Equals(candidate.Key, key, StringComparison.Ordinal))
            {
                view = candidate;
                return true;
            }
        }
        view = null;
        return false;
    }

    // The row owning this UI target, walking up to the roll content.
    internal RowView FindView(GameObject target)
    {
        // Walks from the target up through its parents, stopping before the content itself.
        for (Transform node = target != null ? target.transform : null;
            node != null && node != _content;
            node = node.parent)
        {
            // Registered views with no row are skipped, so the walk keeps going to an outer row.
            if (_byRoot.TryGetValue(node.gameObject.GetInstanceID(), out RowView view) && view.Row != null)
                return view;
        }
        return null;
    }

    internal static string HeaderKey(string sectionKey)
    {
        return "section:" + sectionKey;
    }

    internal static MenuRowTemplate TemplateFor(MenuRow row)
    {
        // Any stats win over the row kind and control.
        if (row.Stats.Count > 0)
            return MenuRowTemplate.Stats;
        switch (row.Kind)
        {
            case MenuRowKind.Setting:
            case MenuRowKind.ConfigValue:
                switch (row.Control.Kind)
                {
                    case MenuControlKind.Toggle: return MenuRowTemplate.Toggle;
                    case MenuControlKind.Choice: return MenuRowTemplate.Choice;
                    case MenuControlKind.Slider: return MenuRowTemplate.Slider;
                    case MenuControlKind.TextApply: return MenuRowTemplate.TextApply;
                    case MenuControlKind.Swatches: return MenuRowTemplate.Swatches;
                    default: return MenuRowTemplate.Value;
                }
            case MenuRowKind.Input:
                return MenuRowTemplate.Input;
            case MenuRowKind.Command:
                return MenuRowTemplate.Command;
            case MenuRowKind.Content:
                return MenuRowTemplate.Value;
            // Other kinds become a link for Open controls, otherwise a notice when the value is
            // empty and a value row when it is not.
            default:
                if (row.Control.Kind == MenuControlKind.Open)
                    return MenuRowTemplate.Link;
                return string.IsNullOrEmpty(row.Value) ? MenuRowTemplate.Notice : MenuRowTemplate.Value;
        }
    }

    internal bool Raise(MenuRow row, string value)
    {
        return _intent == null || _intent(row, value);
    }

    // A slider's value is applied SliderIdleApply after its last change, or
    // when a held drag is released. Queuing another slider applies the
    // previous one first.
    internal void QueueSlider(SliderView view, string value)
    {
        if (_pendingSlider != null && !ReferenceEquals(_pendingSlider, view))
            FlushSlider();
        // The pointer flag resets only when a new series starts, so once the button has been seen
        // held during a series, its release flushes the value.
        if (_pendingSlider == null)
            _pendingPointer = false;
        _pendingSlider = view;
        _pendingKey = view.Key;
        _pendingValue = value;
        _pendingAt = Time.unscaledTime;
        _pendingPointer |= Input.GetMouseButton(0);
    }

    internal bool IsPending(SliderView view)
    {
        return ReferenceEquals(_pendingSlider, view);
    }

    // Applies a queued slider value right away.
    internal void FlushPending()
    {
        if (_pendingSlider != null)
            FlushSlider();
    }

    internal void RaiseLive(MenuRow row, string value)
    {
        _live?.Invoke(row, value);
    }

    private void FlushSlider()
    {
        SliderView view = _pendingSlider;
        // Cleared first so a re-entrant queue during Raise starts fresh.
        _pendingSlider = null;
        // A view rebound to another row since queuing fails the key check and its stale value is
        // dropped.
        if (view.Row != null && string.Equals(view.Key, _pendingKey, StringComparison.Ordinal))
            Raise(view.Row, _pendingValue);
    }

    private void Want(string key, MenuRowTemplate template, MenuRow row)
    {
        // A null key is treated as empty, so several keyless rows become "", "#dup1", "#dup2".
        key ??= "";
        string uniqueKey = key;
        // For a repeated key with the same template, tries the key, then key#dup1, key#dup2, until
        // the pair is unseen; a third "a" gets "a#dup2".
        for (int copy = 1; !_seen.Add((uniqueKey, template)); copy++)
            uniqueKey = key + "#dup" + copy;
        _wanted.Add((uniqueKey, template, row));
    }

    private RowView Acquire(MenuRowTemplate template)
    {
        if (_free.TryGetValue(template, out Stack<RowView> stack) && stack.Count > 0)
        {
            RowView reused = stack.Pop();
            // A pooled view is moved back under the content and reactivated; its row is set later
            // by Bind.
            reused.Root.SetParent(_content, false);
            reused.Root.gameObject.SetActive(true);
            return reused;
        }

        RowView view = RowView.Create(template, this, _content);
        // Only new views are registered, since pooled ones stay in _byRoot.
        _byRoot[view.Root.gameObject.GetInstanceID()] = view;
        return view;
    }

    private void Release(RowView view)
    {
        // Dropping the pending slider of a released view keeps its value from being applied to a
        // later row.
        if (ReferenceEquals(_pendingSlider, view))
            _pendingSlider = null;
        view.Unbind();
        view.Root.gameObject.SetActive(false);
        view.Root.SetParent(_pool, false);
        if (!_free.TryGetValue(view.Template, out Stack<RowView> stack))
            _free[view.Template] = stack = new Stack<RowView>();
        stack.Push(view);
    }

    private static MenuRow CardRow(MenuPage page)
    {
        return new MenuRow { Key = CardKey, Kind = MenuRowKind.Info, Label = page.Title, Value = page.Meta, Detail = page.Description, Tone = page.Tone };
    }

    private static MenuRow HeaderRow(MenuSection section)
    {
        // The header takes the worst tone among all rows of the section, collapsed or not,
        // starting from Neutral.
        MenuTone tone = MenuTone.Neutral;
        foreach (MenuRow row in section.Rows)
        {
            if (row == null)
                continue;
            tone = MenuText.WorseTone(tone, row.Tone);
        }
        return new MenuRow
        {
            Key = HeaderKey(section.Key),
            Kind = MenuRowKind.Info,
            Label = section.Title,
            Tone = tone,
            Control = section.Collapsible ? new MenuControl { Kind = MenuControlKind.Open, Editable = true } : MenuControl.None,
            Intent = section.Collapsible
                ? new MenuIntent { Kind = section.Collapsed ? MenuIntentKind.Expand : MenuIntentKind.Collapse, Key = section.Key }
                : MenuIntent.None
        };
    }

}
