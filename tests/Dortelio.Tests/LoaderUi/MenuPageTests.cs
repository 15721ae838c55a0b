using System.Globalization;
using Dortelio.Loader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Tests.LoaderUi;

// The native mods menu page: a snapshot bound into pooled row views, and the rows' controls sending
// what the player did back as intents.
[Collection(ProcessCollection.Name)]
public sealed class MenuPageTests
{
    /// <summary>
    /// _intents records every commit and _live every live apply from a slider.
    /// </summary>
    private readonly List<(string Key, string? Value)> _intents = new();
    private readonly List<(string Key, string? Value)> _live = new();
    /// <summary>
    /// What the commit callback returns. False makes the page treat the commit as refused.
    /// </summary>
    private bool _accept = true;

    [Fact]
    public void PageShowsItsCardSectionHeaderAndRowsAndKeepsTheirViewsAcrossRepublishes()
    {
        PageView page = NewPage();

        page.Bind(Page(collapsed: false, enabled: "true"));
        // The views are copied before rebinding so their identity can be compared after it.
        RowView[] first = page.Views.ToArray();
        page.Bind(Page(collapsed: false, enabled: "false"));

        // The order is the page card, the section header, the toggle row, and a text row for the
        // Info row.
        Assert.Collection(first,
            view => Assert.IsType<CardView>(view),
            view => Assert.IsType<HeaderView>(view),
            view => Assert.IsType<ToggleView>(view),
            view => Assert.IsType<TextRowView>(view));
        // The rebind reuses the same view objects, and only the row data bound into them changes.
        Assert.Equal(first, page.Views);
        Assert.Equal("false", page.Views[2].Row!.Value);
    }

    [Fact]
    public void CollapsedSectionShowsOnlyItsHeaderWhichExpandsItAndAnOpenOneCollapses()
    {
        PageView page = NewPage();

        page.Bind(Page(collapsed: true, enabled: "true"));
        // Index 1 is the header because the card always comes first.
        var header = Assert.IsType<HeaderView>(page.Views[1]);
        ((Button)header.Primary!).Press();

        // Collapsed means the card and header only. Pressing sends an Expand intent and leaves the
        // views as they are until the next bind.
        Assert.Equal(2, page.Views.Count);
        Assert.Equal(MenuIntentKind.Expand, header.Row!.Intent.Kind);
        Assert.Equal("general", header.Row.Intent.Key);
        Assert.Equal([("section:general", null)], _intents);

        page.Bind(Page(collapsed: false, enabled: "true"));
        Assert.Equal(MenuIntentKind.Collapse, page.Views[1].Row!.Intent.Kind);
        // Expanded, the section's two rows follow the header, giving four views.
        Assert.Equal(4, page.Views.Count);
    }

    [Fact]
    public void TogglePressSendsTheOppositeOfTheSnapshotValue()
    {
        PageView page = NewPage();
        page.Bind(Page(collapsed: false, enabled: "true"));
        var toggle = (Button)page.Views[2].Primary!;

        // With the snapshot at "true", the press sends "false".
        toggle.Press();
        page.Bind(Page(collapsed: false, enabled: "no such value"));
        // A value that is not "true" reads as off, so this press sends "true".
        toggle.Press();

        Assert.Equal([("setting:enabled", "false"), ("setting:enabled", "true")], _intents);
    }

    [Fact]
    public void RefusedTextKeepsWhatWasTypedThroughARepublish()
    {
        _accept = false;
        PageView page = NewPage();
        MenuPage snapshot = Single(new MenuRow
        {
            Key = "setting:name", Kind = MenuRowKind.Setting, Label = "Name", Value = "old",
            Control = new MenuControl { Kind = MenuControlKind.TextApply, Editable = true }
        });
        page.Bind(snapshot);
        var stops = new List<Selectable>();
        // The input field is the first stop and the apply button the last.
        page.Views[1].CollectSelectables(stops);
        var input = (TMP_InputField)stops[0];

        input.text = "typed";
        ((Button)stops[^1]).Press();
        // The commit was refused, so rebinding the same snapshot keeps "typed" instead of
        // resetting to "old".
        page.Bind(snapshot);

        Assert.Equal([("setting:name", "typed")], _intents);
        Assert.Equal("typed", input.text);
    }

    [Fact]
    public void SliderSnapsToItsStepAppliesLiveAndCommitsTheSameValueOnFlush()
    {
        PageView page = NewPage();
        page.Bind(Single(new MenuRow
        {
            Key = "setting:volume", Kind = MenuRowKind.Setting, Label = "Volume", Value = "0",
            Control = new MenuControl { Kind = MenuControlKind.Slider, Min = 0, Max = 1, Step = 0.25, Editable = true }
        }));
        var view = Assert.IsType<SliderView>(page.Views[1]);
        var slider = (Slider)view.Primary!;

        // With step 0.25, 0.6 snaps to 0.5, which is nearer than 0.75.
        slider.value = 0.6f;

        // Moving the slider only marks the row pending, and nothing is sent until the flush.
        Assert.True(page.IsPending(view));
        Assert.Empty(_intents);
        page.FlushPending();
        var (key, value) = Assert.Single(_live);
        Assert.Equal("setting:volume", key);
        Assert.Equal(0.5, double.Parse(value!, CultureInfo.InvariantCulture));
        // The flush sends the live apply and the commit with the same snapped value.
        Assert.Equal(_live, _intents);
        Assert.False(page.IsPending(view));
    }

    [Fact]
    public void RowTemplateFollowsItsKindAndControl()
    {
        (MenuRowKind Kind, MenuControlKind Control, MenuRowTemplate Expected)[] cases =
        [
            (MenuRowKind.Setting, MenuControlKind.Choice, MenuRowTemplate.Choice),
            (MenuRowKind.ConfigValue, MenuControlKind.None, MenuRowTemplate.Value),
            (MenuRowKind.Command, MenuControlKind.Run, MenuRowTemplate.Command),
            (MenuRowKind.Info, MenuControlKind.Open, MenuRowTemplate.Link),
            (MenuRowKind.Info, MenuControlKind.None, MenuRowTemplate.Notice)
        ];

        foreach (var (kind, control, expected) in cases)
            Assert.Equal(expected, PageView.TemplateFor(new MenuRow { Key = "k", Kind = kind, Control = new MenuControl { Kind = control } }));
    }

    [Fact]
    public void RowWithStatsIsAStatsRowWhateverItsKind()
    {
        PageView page = NewPage();
        page.Bind(Single(new MenuRow
        {
            Key = "home/summary/stats", Kind = MenuRowKind.Info, Value = "3 mods",
            Stats = [new MenuStat { Label = "Mods", Value = "3" }, new MenuStat { Label = "Issues", Value = "1", Tone = MenuTone.Warn }]
        }));

        // Having stats picks the stats view even though the row's kind is Info.
        Assert.IsType<StatsView>(page.Views[1]);
    }

    private PageView NewPage()
    {
        var pane = new GameObject("Pane").AddComponent<RectTransform>();
        var content = new GameObject("Content").AddComponent<RectTransform>();
        content.SetParent(pane, false);
        // The first callback is the commit and returns _accept. The second records live applies.
        return new PageView(content, (row, value) =>
        {
            _intents.Add((row.Key, value));
            return _accept;
        }, (row, value) => _live.Add((row.Key, value)));
    }

    private static MenuPage Page(bool collapsed, string enabled) => new()
    {
        Key = "provider:test",
        Kind = MenuPageKind.Provider,
        Title = "Test mod",
        Meta = "1.0",
        Sections =
        [
            new MenuSection
            {
                Key = "general",
                Title = "General",
                Collapsible = true,
                Collapsed = collapsed,
                Rows =
                [
                    new MenuRow
                    {
                        Key = "setting:enabled", Kind = MenuRowKind.Setting, Label = "Enabled", Value = enabled,
                        Control = new MenuControl { Kind = MenuControlKind.Toggle, Editable = true }
                    },
                    new MenuRow { Key = "info:version", Kind = MenuRowKind.Info, Label = "Version", Value = "1.0" }
                ]
            }
        ]
    };

    private static MenuPage Single(MenuRow row) => new()
    {
        Key = "provider:single",
        Kind = MenuPageKind.Provider,
        Title = "Single",
        Sections = [new MenuSection { Key = "rows", Rows = [row] }]
    };
}
