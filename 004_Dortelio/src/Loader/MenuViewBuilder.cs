/*
 * Builds the menu's view models: a navigation tree and the page shown beside it, from the view
 * state, the mod inventory and a snapshot of registered menu providers. Each provider is first
 * matched to an owning inventory entry (ResolveOwners), then sorted into one navigation group
 * (Place), and BuildNav assembles the groups from those lists. BuildPage chooses the page in this
 * order: an open provider page, the credits page, a mod page named by the last page key, and
 * otherwise home. Row and control factories turn settings, config values, inputs, commands and
 * content into MenuRow records whose keys and intents the caller acts on, and Fold applies the
 * stored collapsed state to every titled section. The one mutable static is the SettingTerms
 * cache, which holds per-provider search terms for a short time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dortelio.Loader;

internal static class MenuViewBuilder
{
    /// <summary>
    /// Group names go through MenuKeys.Group to form the nav keys whose collapsed state is stored.
    /// AboutGroup also serves as the credits page key, its nav target and the LastPage value that
    /// selects it.
    /// </summary>
    internal const string PinnedGroup = "pinned";
    internal const string ModsGroup = "mods";
    internal const string ModPagesGroup = "mod-pages";
    internal const string LoaderGroup = "loader";
    internal const string DiagnosticsGroup = "diagnostics";
    internal const string AboutGroup = "about";
    /// <summary>
    /// ChipFilter compares these ignoring case and falls back to the first entry, so a null or
    /// unknown filter behaves as the all chip.
    /// </summary>
    internal static readonly string[] FilterChips =
    [
        "openacai.menu.mods.all",
        "openacai.menu.mods.openacai",
        "openacai.menu.mods.redloader",
        "openacai.menu.mods.bepinex",
        "openacai.menu.mods.libraries",
        "openacai.menu.mods.issues"
    ];
    /// <summary>
    /// A non-built-in provider whose config id starts with this prefix is placed in the LOADER
    /// group instead of with the mods.
    /// </summary>
    private const string LoaderConfigPrefix = "openacai.loader.";
    /// <summary>
    /// Provider ids starting with this prefix go to the second diagnostics subgroup; every other
    /// diagnostics provider goes to the core subgroup.
    /// </summary>
    private const string SonsPrefix = "openacai.menu.sons.";
    private const string BreadcrumbSeparator = "  >  ";
    /// <summary>
    /// ContentSection folds a section only when it has more than 12 rows, then keeps the first 8.
    /// Because the threshold is above the kept count, a fold hides at least 5 rows: 13 rows leave 8
    /// plus "Show 5 more".
    /// </summary>
    private const int CollapseRowThreshold = 12;
    private const int CollapsedRowCount = 8;
    /// <summary>
    /// Home lists at most this many issue rows. With 9 or more issues it adds a row that switches
    /// to the issues filter.
    /// </summary>
    private const int HomeIssueCount = 8;
    /// <summary>
    /// Cached search terms are reused while younger than this many milliseconds, measured with
    /// Environment.TickCount64.
    /// </summary>
    private const long SettingTermsLifetimeMs = 2000;
    /// <summary>
    /// Keyed by provider id, ignoring case. Entries are overwritten when rebuilt but never removed.
    /// </summary>
    private static readonly Dictionary<string, (long Tick, string[] Terms)> SettingTerms = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the global view state, inventory and registry. It passes no tone function, so every
    /// provider item gets the Neutral tone.
    /// </summary>
    internal static IReadOnlyList<MenuNavItem> BuildNav() =>
        BuildNav(MenuState.ViewState, MenuState.Inventory, MenuRegistry.Snapshot(), null);

    /// <summary>
    /// Returns Home followed by the groups in a fixed order: PINNED, MODS, MOD PAGES, LOADER,
    /// DIAGNOSTICS, ABOUT. AddGroup drops any group with no children. While search text is present,
    /// items are filtered by substring match and no group or mod is collapsed.
    /// </summary>
    internal static IReadOnlyList<MenuNavItem> BuildNav(
        MenuViewState state,
        ModInventoryState? inventory,
        IReadOnlyList<MenuProviderSnapshot> providers,
        Func<MenuProviderSnapshot, MenuTone>? providerTone)
    {
        providers ??= [];
        ModInventoryEntry[] entries = inventory?.Entries ?? [];
        // The search is trimmed, so whitespace-only text counts as not searching.
        string search = (state.SearchText ?? "").Trim();
        bool searching = search.Length > 0;
        Func<MenuProviderSnapshot, MenuTone> tone = providerTone ?? (_ => MenuTone.Neutral);
        // Owners are resolved once here. Place reads them, and the Owned case below looks up the
        // owner again.
        Dictionary<string, ModInventoryEntry> owners = ResolveOwners(providers, entries);
        // Only entries passing the active chip filter become mod items, sorted by display name
        // ignoring case.
        ModInventoryEntry[] mods = MenuState.FilterEntries(entries, ChipFilter(state.Filter))
            .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Ids of the visible mods. An owned provider attaches under its mod only when that mod is
        // in this set.
        HashSet<string> modIds = new(mods.Select(MenuKeys.EntryId)
            .ToArray(), StringComparer.OrdinalIgnoreCase);
        var pinned = new List<MenuProviderSnapshot>();
        var owned = new List<MenuProviderSnapshot>();
        var loader = new List<MenuProviderSnapshot>();
        var diagnostics = new List<MenuProviderSnapshot>();
        Dictionary<string, List<MenuProviderSnapshot>> ownedByMod = new(StringComparer.OrdinalIgnoreCase);
        // Place puts each provider into at most one list. Hidden has no case, so those providers
        // are dropped.
        foreach (MenuProviderSnapshot provider in providers)
        {
            switch (Place(provider, owners))
            {
                case Placement.Pinned:
                    pinned.Add(provider);
                    break;
                case Placement.Owned:
                    // Place returns Owned only when owners holds this provider id, so this lookup
                    // finds an entry.
                    string owner = MenuKeys.EntryId(owners[provider.Id]);
                    // When the chip filter hides the owning mod, its pages go to the MOD PAGES
                    // group instead of vanishing from the navigation.
                    if (!modIds.Contains(owner))
                    {
                        owned.Add(provider);
                        break;
                    }
                    // The per-mod list is created on first use.
                    if (!ownedByMod.TryGetValue(owner, out List<MenuProviderSnapshot>? pages))
                        ownedByMod[owner] = pages = [];
                    pages.Add(provider);
                    break;
                case Placement.ModPages:
                    owned.Add(provider);
                    break;
                case Placement.Loader:
                    loader.Add(provider);
                    break;
                case Placement.Diagnostics:
                    diagnostics.Add(provider);
                    break;
            }
        }

        // Home is always the first item, even while searching.
        List<MenuNavItem> items =
        [
            new()
            {
                Key = "home",
                Kind = MenuNavKind.Home,
                Label = "Home",
                Target = "home"
            }
        ];
        AddGroup(items, state, PinnedGroup, "PINNED",
            ProviderItems(pinned, 1, tone, search), searching, false);
        List<MenuNavItem> modItems = [];
        foreach (ModInventoryEntry entry in mods)
        {
            string key = MenuKeys.Mod(entry);
            // A mod matches directly when not searching or when its name, id or author contains
            // the search. A direct match passes a null search to its children, so all its pages
            // stay. Otherwise only matching pages are kept, and the mod is listed only if one
            // remains. Example: searching "audio" with a mod named "Foo" that owns a page "Audio"
            // lists Foo with that single child.
            bool directMatch = !searching || Matches(search, entry.DisplayName, entry.Id, entry.Author);
            ownedByMod.TryGetValue(MenuKeys.EntryId(entry), out List<MenuProviderSnapshot>? modPages);
            // GroupedByLabel makes pages that share a Group value adjacent before they become
            // child items.
            IReadOnlyList<MenuNavItem> modChildren = ProviderItems(
                GroupedByLabel(modPages), 2, tone, directMatch ? null : search);
            if (directMatch || modChildren.Count > 0)
                modItems.Add(new MenuNavItem
                {
                    Key = key,
                    Kind = MenuNavKind.Mod,
                    Label = entry.DisplayName,
                    Detail = MenuText.VersionText(entry),
                    Tone = MenuText.LoadTone(entry),
                    Depth = 1,
                    Collapsed = !searching && modChildren.Count > 0
                        && state.IsCollapsed(key, false),
                    Children = modChildren,
                    Target = key
                });
        }

        AddGroup(items, state, ModsGroup, "MODS", modItems, searching, false);
        AddGroup(items, state, ModPagesGroup, "MOD PAGES",
            ProviderItems(owned, 1, tone, search), searching, false);
        AddGroup(items, state, LoaderGroup, "LOADER",
            ProviderItems(loader, 1, tone, search), searching, false);
        // Diagnostics providers are split into two depth-1 subgroups that are themselves groups.
        // The outer DIAGNOSTICS group is the only one collapsed by default.
        List<MenuNavItem> diagnosticGroups = [];
        AddGroup(diagnosticGroups, state, "diagnostics/core", "Loader core",
            ProviderItems(diagnostics.Where(provider => DiagnosticsSubgroup(provider) == 0),
                2, tone, search), searching, false, 1);
        AddGroup(diagnosticGroups, state, "diagnostics/sons", "Sons runtime",
            ProviderItems(diagnostics.Where(provider => DiagnosticsSubgroup(provider) == 1),
                2, tone, search), searching, false, 1);
        AddGroup(items, state, DiagnosticsGroup, "DIAGNOSTICS", diagnosticGroups,
            searching, true);
        // The credits label comes from the registered credits provider if there is one, otherwise
        // "Credits". The About item matches a search on that label or on "About".
        string creditsLabel = providers.FirstOrDefault(provider => IsId(provider,
            "openacai.menu.mods.credits"))?.DisplayName ?? "Credits";
        MenuNavItem[] about = !searching || Matches(search, creditsLabel, "About")
            ? [new MenuNavItem
            {
                Key = AboutGroup,
                Kind = MenuNavKind.About,
                Label = creditsLabel,
                Depth = 1,
                Target = AboutGroup
            }]
            : [];
        AddGroup(items, state, AboutGroup, "ABOUT", about, searching, false);
        return items;
    }

    /// <summary>
    /// Resolves the page from global state: an open provider page wins, then the credits key, then
    /// a "mod:" key, and everything else falls through to home.
    /// </summary>
    internal static MenuPage BuildPage()
    {
        MenuViewState state = MenuState.ViewState;
        IReadOnlyList<MenuProviderSnapshot> providers = MenuRegistry.Snapshot();
        MenuProviderSnapshot? configProvider = MenuState.ProviderEntry;
        if (configProvider is not null)
        {
            // The success flag is ignored, and the config value decides the branch in
            // BuildProviderPage. A non-null config shows only config settings; a null config shows
            // registry settings, inputs, content and commands.
            _ = MenuState.TryGetProviderConfigSnapshot(out ConfigProviderSnapshot? config);
            return BuildProviderPage(state, configProvider, MenuState.ProviderContent,
                MenuState.ProviderCommands, MenuState.ProviderInputs,
                MenuState.ProviderSettings, config, MenuState.ProviderStatus);
        }

        // A missing LastPage is treated as home.
        string last = state.LastPage ?? "home";
        if (string.Equals(last, AboutGroup, StringComparison.OrdinalIgnoreCase))
            return BuildAboutPage();
        if (last.StartsWith("mod:", StringComparison.OrdinalIgnoreCase))
        {
            ModInventoryEntry? entry = MenuState.FindEntry(
                last[4..]);
            if (entry is not null)
                return BuildModPage(state, entry, MenuState.Inventory?.Entries,
                    providers, MenuState.ProviderStatus);
        }
        return BuildHome(state, MenuState.Inventory, providers);
    }
    /// <summary>
    /// Order of precedence: an open config editor entry, then no page or a loading page (empty
    /// string), then credits, then a provider page with its owner, then the page title. Example:
    /// provider "Graphics" owned by mod "Foo" gives "Mods  &gt;  Foo  &gt;  Graphics".
    /// </summary>
    internal static string? Breadcrumb(MenuPage? page, ModInventoryEntry? configEntry)
    {
        if (configEntry is not null)
            return $"Mods{BreadcrumbSeparator}{configEntry.DisplayName}{BreadcrumbSeparator}Config file";
        if (page is null || page.Kind == MenuPageKind.Loading) return "";
        if (page.Kind == MenuPageKind.About) return $"Mods{BreadcrumbSeparator}About";
        MenuProviderSnapshot? provider = MenuState.ProviderEntry;
        // A Provider page with no open provider entry falls through to the title form.
        if (page.Kind == MenuPageKind.Provider && provider is not null)
        {
            ModInventoryEntry? owner = ResolveOwner(provider, MenuRegistry.Snapshot(),
                MenuState.Inventory?.Entries);
            return $"Mods{BreadcrumbSeparator}" +
                (owner is null ? "" : owner.DisplayName + BreadcrumbSeparator) +
                provider.DisplayName;
        }
        return $"Mods{BreadcrumbSeparator}{page.Title}";
    }

    /// <summary>
    /// ChipFilter maps an unknown filter to the all chip, so this returns a chip string.
    /// </summary>
    internal static string? ActiveChip() => ChipFilter(MenuState.ViewState.Filter);
    /// <summary>
    /// Upper-cases the tab label at the chip's tab index.
    /// </summary>
    internal static string ChipViewName(string? chip) =>
        MenuState.TabLabel(MenuState.TabIndex(chip)).ToUpperInvariant();

    /// <summary>
    /// Sections come in this order: summary, issues, pinned (only if any) and last visited (only if
    /// known), all passed through Fold. The summary section has no title, so Fold leaves it
    /// non-collapsible.
    /// </summary>
    internal static MenuPage BuildHome(
        MenuViewState state,
        ModInventoryState? inventory,
        IReadOnlyList<MenuProviderSnapshot> providers)
    {
        providers ??= [];
        ModInventoryEntry[] entries = inventory?.Entries ?? [];
        ModInventorySummary? summary = inventory?.Summary;
        // Issue entries are sorted by display name before the first HomeIssueCount are taken.
        ModInventoryEntry[] issues = MenuState.FilterEntries(entries, FilterChips[5])
            .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // These indexes follow the FilterChips order: 0 all, 1 Dortelio-native, 4 libraries, 5
        // issues. Reordering the array changes these counts and the "show all" target.
        int mods = MenuState.FilterEntries(entries, FilterChips[0]).Length;
        int nativeMods = MenuState.FilterEntries(entries, FilterChips[1]).Length;
        int nativeLibraries = MenuState.FilterEntries(entries, FilterChips[4]).Length;
        // Hosted count comes from the inventory summary and is 0 when there is none.
        int hosted = summary?.Hosted ?? 0;
        bool vortex = inventory?.VortexDeploymentDetected ?? false;
        var sections = new List<MenuSection>();
        sections.Add(new MenuSection
        {
            Key = "home/summary",
            Rows =
            [
                new MenuRow
                {
                    Key = "home/summary/stats",
                    Kind = MenuRowKind.Info,
                    Value = $"{MenuText.Counted(mods, "mod", ModsGroup)}  |  " +
                        $"{nativeMods} Dortelio  |  " +
                        $"{MenuText.Counted(nativeLibraries, "library", "libraries")}  |  " +
                        $"{hosted} hosted  |  " +
                        $"{(issues.Length > 0 ? MenuText.Counted(issues.Length, "issue", "issues") : "No issues")}  |  " +
                        $"{(vortex ? "Vortex detected" : "No Vortex deployment")}",
                    Stats =
                    [
                        new() { Label = "Mods", Value = Count(mods) },
                        new() { Label = "Dortelio", Value = Count(nativeMods) },
                        new() { Label = "Libraries", Value = Count(nativeLibraries) },
                        new() { Label = "Hosted", Value = Count(hosted) },
                        new() { Label = "Issues", Value = Count(issues.Length),
                            Tone = issues.Length > 0 ? MenuTone.Warn : MenuTone.Neutral },
                        new() { Label = "Vortex", Value = vortex ? "Detected" : "None" }
                    ]
                }
            ]
        });
        // showHosted is true here, so hosted mods keep their status text.
        List<MenuRow> issueRows = issues.Take(HomeIssueCount).Select(entry => ModRow(entry, true)).ToList();
        // Example: 11 issues give 8 mod rows plus "Show all 11 issues", whose intent sets the
        // issues chip. 1 to 8 issues give only their rows, and 0 gives a single info row.
        if (issues.Length > HomeIssueCount)
            issueRows.Add(new MenuRow
            {
                Key = "home/issues/all",
                Kind = MenuRowKind.Info,
                Label = $"Show all {issues.Length} issues",
                Tooltip = "ISSUES - Show every mod with warnings, " +
                    "missing files, or duplicate IDs.",
                Control = new MenuControl { Kind = MenuControlKind.Open, Editable = true },
                Intent = new MenuIntent
                {
                    Kind = MenuIntentKind.SetFilter,
                    Key = FilterChips[5]
                }
            });
        else if (issueRows.Count == 0)
            issueRows.Add(InfoRow("home/issues/none", "No issues were found."));
        sections.Add(new MenuSection { Key = "home/issues", Title = "Issues", Rows = issueRows });
        // Owners are resolved again here so that Place can pick the pinned providers, which keep
        // snapshot order.
        Dictionary<string, ModInventoryEntry> owners = ResolveOwners(providers, entries);
        MenuRow[] pinnedRows = providers
            .Where(provider => Place(provider, owners) == Placement.Pinned)
            .Select(ProviderLinkRow)
            .ToArray();
        if (pinnedRows.Length > 0)
            sections.Add(new MenuSection { Key = "home/pinned", Title = "Pinned", Rows = pinnedRows });
        if (LastVisitedRow(state.LastVisited, entries, providers) is { } last)
            sections.Add(new MenuSection
            {
                Key = "home/last",
                Title = "Last visited",
                Rows = [last]
            });
        return new MenuPage
        {
            Key = "home",
            Kind = MenuPageKind.Home,
            Title = "MODS",
            Sections = Fold(state, sections)
        };
    }

    /// <summary>
    /// Sections are added in this order: Issue, inline config settings, Config file, Live controls,
    /// Pages, Details. The owned providers are those whose resolved owner has the same entry id as
    /// this mod, compared ignoring case rather than by reference.
    /// </summary>
    internal static MenuPage BuildModPage(
        MenuViewState state,
        ModInventoryEntry entry,
        IReadOnlyList<ModInventoryEntry> entries,
        IReadOnlyList<MenuProviderSnapshot> providers,
        string? footerStatus)
    {
        providers ??= [];
        entries ??= [];
        string pageKey = MenuKeys.Mod(entry);
        string entryId = MenuKeys.EntryId(entry);
        Dictionary<string, ModInventoryEntry> owners = ResolveOwners(providers, entries);
        MenuProviderSnapshot[] owned = providers.Where(provider =>
                owners.TryGetValue(provider.Id, out ModInventoryEntry? owner) &&
                string.Equals(MenuKeys.EntryId(owner), entryId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var sections = new List<MenuSection>();
        // The Issue section appears only for a non-blank IssueCode. Its label falls back to the
        // code, and its tone is Bad only when the entry's tone is Bad, otherwise Warn.
        if (!string.IsNullOrWhiteSpace(entry.IssueCode))
            sections.Add(new MenuSection
            {
                Key = $"{pageKey}/issue",
                Title = "Issue",
                Rows =
                [
                    new MenuRow
                    {
                        Key = $"{pageKey}/issue/{entry.IssueCode}",
                        Kind = MenuRowKind.Info,
                        Label = entry.Issue ?? entry.IssueCode,
                        Status = entry.IssueCode,
                        Tone = MenuText.EntryTone(entry) is MenuTone.Bad
                            ? MenuTone.Bad : MenuTone.Warn
                    }
                ]
            });
        // Config mirrors are owned providers whose id maps to a loader config provider. Their
        // settings are shown inline on this page, not as links.
        MenuProviderSnapshot[] mirrors = owned.Where(IsConfigMirror).ToArray();
        foreach (MenuProviderSnapshot mirror in mirrors)
            if (LoaderConfig.TryGetProviderSnapshotFromMenuProvider(
                    mirror.Id, out ConfigProviderSnapshot? config)
                && (config?.Settings?.Count ?? 0) > 0)
                sections.Add(new MenuSection
                {
                    Key = $"{pageKey}/{MenuKeys.Provider(mirror.Id)}",
                    Title = mirrors.Length == 1 ? "Settings" : mirror.DisplayName,
                    Rows = config.Settings
                        .Where(setting => setting is not null)
                        .Select(setting => ConfigRow(mirror.Id, setting))
                        .ToArray()
                });
        // The Config file section has an edit row that opens the config file by entry id, plus
        // path, format and source info rows.
        if (entry.HasConfig)
            sections.Add(new MenuSection
            {
                Key = $"{pageKey}/config-file",
                Title = "Config file",
                Rows =
                [
                    new MenuRow
                    {
                        Key = $"{pageKey}/config-file/edit",
                        Kind = MenuRowKind.FriendlyConfig,
                        Label = "Edit config file",
                        Detail = "Friendly or text editor for the detected file.",
                        Tooltip = "CONFIG - Edit this mod's config file in " +
                            "FRIENDLY or TEXT mode.",
                        Control = new MenuControl
                        {
                            Kind = MenuControlKind.Open,
                            Editable = true
                        },
                        Intent = new MenuIntent
                        {
                            Kind = MenuIntentKind.OpenConfigFile,
                            EntryId = entryId
                        }
                    },
                    InfoRow($"{pageKey}/config-file/path", "Path", entry.ConfigPath),
                    InfoRow($"{pageKey}/config-file/format", "Format",
                        entry.ConfigFormat),
                    InfoRow($"{pageKey}/config-file/source", "Source",
                        entry.ConfigSource)
                ]
            });
        // The Live controls section exists only when at least one of the two live features is
        // available, and each feature adds one row.
        if (entry.LiveSettingsAvailable || entry.ModActionsAvailable)
        {
            List<MenuRow> live = [];
            if (entry.LiveSettingsAvailable)
                live.Add(LiveRow(
                    $"{pageKey}/live/settings", "Mod settings",
                    "Registered mod settings",
                    MenuIntentKind.OpenLiveSettings, entryId));
            if (entry.ModActionsAvailable)
                live.Add(LiveRow(
                    $"{pageKey}/live/actions", "Mod actions",
                    "Registered mod actions",
                    MenuIntentKind.OpenModActions, entryId));
            sections.Add(new MenuSection
            {
                Key = $"{pageKey}/live",
                Title = "Live controls",
                Rows = live
            });
        }
        // Owned providers that are not config mirrors are listed as link rows under Pages.
        MenuRow[] pageRows = owned
            .Where(provider => !IsConfigMirror(provider))
            .Select(ProviderLinkRow)
            .ToArray();
        if (pageRows.Length > 0)
            sections.Add(new MenuSection
            {
                Key = $"{pageKey}/pages",
                Title = "Pages",
                Rows = pageRows
            });
        // Details is collapsed by default when any earlier section exists, and open when it is the
        // page's only section. NoJump is set on it.
        sections.Add(new MenuSection
        {
            Key = $"{pageKey}/details",
            Title = "Details",
            Collapsed = sections.Count > 0,
            NoJump = true,
            Rows = DetailRows(pageKey, entry)
        });
        return new MenuPage
        {
            Key = pageKey,
            Kind = MenuPageKind.Mod,
            Title = entry.DisplayName,
            Meta = MenuText.ModMeta(entry),
            Description = MenuText.DetailText(entry),
            Tone = MenuText.EntryTone(entry),
            Sections = Fold(state, sections),
            FooterStatus = footerStatus
        };
    }

    /// <summary>
    /// Works in two modes. With a config snapshot, the page shows only its settings grouped by
    /// section. Without one, it shows registry settings, input forms, content sections and commands
    /// in that order, with a notice if none produced a section. A collapsed Details section always
    /// comes last.
    /// </summary>
    internal static MenuPage BuildProviderPage(
        MenuViewState state,
        MenuProviderSnapshot provider,
        MenuContentSnapshot? content,
        CommandProviderSnapshot? commands,
        MenuInputSnapshot? inputs,
        MenuSettingsSnapshot? settings,
        ConfigProviderSnapshot? config,
        string? footerStatus)
    {
        string pageKey = MenuKeys.Provider(provider.Id);
        var sections = new List<MenuSection>();
        if (config is not null)
        {
            // Null settings are removed, and blank section names are gathered under "Settings".
            ConfigValueSnapshot[] schema = (config.Settings ??
                Array.Empty<ConfigValueSnapshot>()).Where(setting => setting is not null).ToArray();
            // GroupBy keeps the order in which sections first appear and compares names ordinally,
            // so "Audio" and "audio" become separate sections.
            foreach (IGrouping<string, ConfigValueSnapshot> group in schema.GroupBy(setting =>
                string.IsNullOrWhiteSpace(setting.Section) ? "Settings" : setting.Section))
                sections.Add(new MenuSection
                {
                    Key = $"{pageKey}/settings:{group.Key}",
                    Title = group.Key,
                    Rows = group.Select(setting => ConfigRow(provider.Id, setting)).ToArray()
                });
            // A config with no non-null settings still gets a notice instead of an empty page.
            if (sections.Count == 0)
                sections.Add(NoticeSection(pageKey, "No structured settings are available."));
        }
        else
        {
        // Registry settings are grouped by their Section value as given, with no fallback for
        // blank names.
        if (settings is not null)
            foreach (IGrouping<string, MenuSettingSnapshot> group in
                settings.Settings.GroupBy(setting => setting.Section))
                sections.Add(new MenuSection
                {
                    Key = $"{pageKey}/settings:{group.Key}",
                    Title = group.Key,
                    Rows = group.Select(setting =>
                        SettingRow(provider, settings.Scope, setting)).ToArray()
                });
        // A Forms section appears only when the input snapshot has fields.
        if (inputs is not null && inputs.Fields.Count > 0)
            sections.Add(new MenuSection
            {
                Key = $"{pageKey}/inputs",
                Title = "Forms",
                Rows = inputs.Fields.Select(field =>
                    InputRow(provider, inputs.Scope, field)).ToArray()
            });
        // Each content section is keyed by its position, so keys stay distinct even when titles
        // repeat.
        if (content is not null)
            for (int i = 0; i < content.Sections.Count; i++)
                sections.Add(ContentSection(state, pageKey, i, content.Sections[i]));
        // An Actions section appears only when there are commands, and null commands are skipped.
        if (commands is not null && commands.Commands.Count > 0)
            sections.Add(new MenuSection
            {
                Key = $"{pageKey}/commands",
                Title = "Actions",
                Rows = commands.Commands.Where(command => command is not null)
                    .Select(command => CommandRow(provider, command)).ToArray()
            });
        if (sections.Count == 0)
            sections.Add(NoticeSection(pageKey,
                "No provider detail rows are available yet."));
        }
        sections.Add(new MenuSection
        {
            Key = $"{pageKey}/details",
            Title = "Details",
            Collapsed = true,
            NoJump = true,
            Rows = ProviderDetailRows(pageKey, provider, config)
        });
        // The title comes from content, then commands, then the provider name. In config mode the
        // description is always the provider's own.
        return new MenuPage
        {
            Key = pageKey,
            Kind = MenuPageKind.Provider,
            Title = content?.Title ?? commands?.Title ?? provider.DisplayName,
            Description = config is null
                ? content?.Subtitle ?? commands?.Subtitle ?? provider.Description
                : provider.Description,
            Sections = Fold(state, sections),
            FooterStatus = footerStatus
        };
    }

    /// <summary>
    /// Credits rows are keyed by credit name and licensing rows by index, and both sections go
    /// through Fold using the global view state.
    /// </summary>
    internal static MenuPage BuildAboutPage()
    {
        return new MenuPage
        {
            Key = AboutGroup,
            Kind = MenuPageKind.About,
            Title = "CREDITS",
            Sections = Fold(MenuState.ViewState,
            [
                new MenuSection
                {
                    Key = "about/credits",
                    Title = "Credits",
                    Rows = MenuText.Credits.Select(credit => new MenuRow
                    {
                        Key = $"about/credits/{credit.Name}",
                        Kind = MenuRowKind.Credit,
                        Label = credit.Name,
                        Value = credit.Role,
                        Status = credit.Note,
                        Detail = credit.Detail,
                        Tooltip = $"{credit.Name} - {credit.Detail}"
                    }).ToArray()
                },
                new MenuSection
                {
                    Key = "about/notes",
                    Title = "Licensing",
                    Rows = MenuText.CreditNotes.Select((note, index) => new MenuRow
                    {
                        Key = $"about/notes/{index}",
                        Kind = MenuRowKind.Info,
                        Label = note.Line,
                        Tooltip = note.Tooltip
                    }).ToArray()
                }
            ])
        };
    }

    /// <summary>
    /// Null sections are dropped. Sections without a title or key pass through unchanged and stay
    /// non-collapsible. Titled ones are copied as collapsible, with a collapsed state read from
    /// view state that defaults to the section's own Collapsed value.
    /// </summary>
    internal static MenuSection[] Fold(MenuViewState state, IEnumerable<MenuSection> sections)
    {
        return sections.Where(section => section is not null).Select(section =>
            string.IsNullOrWhiteSpace(section.Title) || section.Key is null ? section : new MenuSection
            {
                Key = section.Key,
                Title = section.Title,
                Collapsible = true,
                Collapsed = state.IsCollapsed(section.Key, section.Collapsed),
                NoJump = section.NoJump,
                Rows = section.Rows
            }).ToArray();
    }

    /// <summary>
    /// Returns no control when the setting is null or not editable. Kinds are compared exactly:
    /// "boolean" becomes a toggle, "choice" a choice, "integer" or "number" with both bounds a
    /// slider, and anything else a text input capped at 256 characters. Example: "integer" with min
    /// 0 and max 100 is a slider, but with only a minimum it is an input.
    /// </summary>
    internal static MenuControl SettingControl(
        MenuSettingSnapshot? setting,
        bool editable)
    {
        if (setting is null || !editable)
            return MenuControl.None;
        MenuControlKind kind = setting.Kind == "boolean"
            ? MenuControlKind.Toggle
            : setting.Kind == "choice"
                ? MenuControlKind.Choice
                : IsBoundedNumber(setting.Kind, setting.Minimum, setting.Maximum)
                    ? MenuControlKind.Slider : MenuControlKind.Input;
        return new MenuControl
        {
            Kind = kind,
            Options = setting.Options,
            Min = setting.Minimum,
            Max = setting.Maximum,
            Step = setting.Step,
            MaxLength = 256,
            Editable = true,
            ValueKind = setting.Kind
        };
    }

    /// <summary>
    /// Unlike SettingControl, this trims and lower-cases the kind and treats a missing kind as
    /// "text". Blank options are removed, and a "choice" with no options left becomes a plain
    /// input.
    /// </summary>
    internal static MenuControl ConfigControl(ConfigValueSnapshot? setting)
    {
        if (setting is null || !setting.CanEdit)
            return MenuControl.None;
        string kind = (setting.Kind ?? "text").Trim().ToLowerInvariant();
        string[] options = setting.Options.Where(option => !string.IsNullOrWhiteSpace(option)).ToArray();
        MenuControlKind control = kind == "boolean"
            ? MenuControlKind.Toggle
            : kind == "choice" && options.Length > 0
                ? MenuControlKind.Choice
                : IsBoundedNumber(kind, setting.Minimum, setting.Maximum)
                    ? MenuControlKind.Slider : MenuControlKind.Input;
        return new MenuControl
        {
            Kind = control,
            Options = options,
            Min = setting.Minimum,
            Max = setting.Maximum,
            Step = setting.Step,
            Editable = true,
            ValueKind = kind
        };
    }

    /// <summary>
    /// Public entry point that treats null lists as empty and lets config mirrors use the namespace
    /// lookup.
    /// </summary>
    internal static ModInventoryEntry? ResolveOwner(
        MenuProviderSnapshot? provider,
        IReadOnlyList<MenuProviderSnapshot>? providers,
        IReadOnlyList<ModInventoryEntry>? entries) =>
        ResolveOwner(provider, providers ?? [], entries ?? [], true);

    /// <summary>
    /// Owner resolution goes in this order: built-in providers have no owner; OwnerModId matched to
    /// an entry id; for config mirrors, the owner of the provider with the longest id that equals
    /// the config id or dot-prefixes it; then the inventory entry with the longest such id; finally
    /// the provider's Source matched to an entry. Example: config id "foo.bar.audio" with providers
    /// "foo" and "foo.bar" picks "foo.bar".
    /// </summary>
    private static ModInventoryEntry? ResolveOwner(
        MenuProviderSnapshot? provider,
        IReadOnlyList<MenuProviderSnapshot> providers,
        IReadOnlyList<ModInventoryEntry> entries,
        bool followConfig)
    {
        if (provider is null || provider.BuiltIn)
            return null;
        ModInventoryEntry? owner = FindEntry(entries, provider.OwnerModId);
        if (owner is not null)
            return owner;
        if (followConfig && LoaderConfig.TryGetProviderIdFromMenuProviderId(
                provider.Id, out string configId))
        {
            // The provider itself is excluded by reference, so a mirror never resolves through
            // itself.
            MenuProviderSnapshot? namespaceOwner = providers
                .Where(candidate => !ReferenceEquals(candidate, provider) &&
                    IsDotPrefix(candidate.Id, configId))
                .OrderByDescending(candidate => candidate.Id.Length)
                .FirstOrDefault();
            // The nested call passes followConfig false, so the namespace lookup recurses at most
            // one level.
            ModInventoryEntry? resolved = namespaceOwner is null
                ? null : ResolveOwner(namespaceOwner, providers, entries, false);
            if (resolved is not null)
                return resolved;
            resolved = entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Id) &&
                    IsDotPrefix(entry.Id, configId))
                .OrderByDescending(entry => entry.Id.Length)
                .FirstOrDefault();
            if (resolved is not null)
                return resolved;
        }
        string? source = provider.Source?.Trim();
        if (string.IsNullOrEmpty(source))
            return null;
        // A source match accepts an entry whose name fits IsSourceName or whose trimmed author
        // equals the source. Taking two is enough to tell one match from an ambiguous one, and an
        // ambiguous source gives no owner.
        ModInventoryEntry[] matches = entries.Where(entry =>
            IsSourceName(entry.Name, source) ||
            string.Equals(entry.Author?.Trim(), source, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
    /// <summary>
    /// Matches when the trimmed name equals the source, or when the source begins with the name
    /// followed by " by ". Example: name "Foo" matches source "Foo by Someone". A null or blank
    /// name never matches.
    /// </summary>
    private static bool IsSourceName(string? name, string source)
    {
        name = name?.Trim();
        return !string.IsNullOrEmpty(name) &&
            (string.Equals(name, source, StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith(name + " by ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps provider ids, ignoring case, to their resolved owner. Providers with no owner are left
    /// out, and a later provider with the same id overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, ModInventoryEntry> ResolveOwners(
        IReadOnlyList<MenuProviderSnapshot> providers,
        IReadOnlyList<ModInventoryEntry> entries)
    {
        Dictionary<string, ModInventoryEntry> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (MenuProviderSnapshot provider in providers)
        {
            ModInventoryEntry? owner = ResolveOwner(provider, providers, entries, true);
            if (owner is not null)
                result[provider.Id] = owner;
        }
        return result;
    }

    /// <summary>
    /// Rules are applied in order. Null or the mods config provider is Hidden. Built-in providers
    /// go to Diagnostics for "status", to Loader for "settings" or "command-group", and are Hidden
    /// otherwise. A config mirror under the loader prefix goes to Loader. A "tab" provider is
    /// Pinned even if owned. The rest are Owned when they have an owner, otherwise ModPages.
    /// </summary>
    private static Placement Place(MenuProviderSnapshot provider,
        Dictionary<string, ModInventoryEntry> owners)
    {
        if (provider is null || IsId(provider, "openacai.menu.mods.config"))
            return Placement.Hidden;
        if (provider.BuiltIn)
        {
            if (IsKind(provider, "status"))
                return Placement.Diagnostics;
            if (!IsKind(provider, "settings") && !IsKind(provider, "command-group"))
                return Placement.Hidden;
            return Placement.Loader;
        }
        if (LoaderConfig.TryGetProviderIdFromMenuProviderId(
                provider.Id, out string configId) &&
            configId.StartsWith(LoaderConfigPrefix, StringComparison.OrdinalIgnoreCase))
            return Placement.Loader;
        if (IsKind(provider, "tab"))
            return Placement.Pinned;
        return owners.ContainsKey(provider.Id) ? Placement.Owned : Placement.ModPages;
    }

    /// <summary>
    /// Returns 1 for ids under SonsPrefix and 0 for the loader core subgroup.
    /// </summary>
    private static int DiagnosticsSubgroup(MenuProviderSnapshot provider)
    {
        return provider.Id.StartsWith(SonsPrefix, StringComparison.OrdinalIgnoreCase)
            ? 1 : 0;
    }

    /// <summary>
    /// An empty child list adds nothing, so empty groups disappear. The group's tone is the worst
    /// child tone, starting from Neutral. Its detail is the leaf count through nested groups:
    /// DIAGNOSTICS with subgroups of 3 and 2 shows "5". Stored collapse is ignored while searching.
    /// </summary>
    private static void AddGroup(List<MenuNavItem> items, MenuViewState state,
        string name, string label, IReadOnlyList<MenuNavItem> children,
        bool searching, bool collapsedByDefault, int depth = 0)
    {
        if (children.Count == 0)
            return;
        string key = MenuKeys.Group(name);
        MenuTone tone = MenuTone.Neutral;
        foreach (MenuNavItem child in children)
            tone = MenuText.WorseTone(tone, child.Tone);
        items.Add(new MenuNavItem
        {
            Key = key,
            Kind = MenuNavKind.Group,
            Label = label,
            Detail = Count(LeafCount(children)),
            Tone = tone,
            Depth = depth,
            Collapsed = !searching && state.IsCollapsed(key, collapsedByDefault),
            Children = children
        });
    }

    /// <summary>
    /// Returns nothing for null input. While searching, a provider is kept if its display name or
    /// source contains the search, or if any of its setting names or keys do. Without a search,
    /// SettingSearchTerms is never called.
    /// </summary>
    private static IReadOnlyList<MenuNavItem> ProviderItems(
        IEnumerable<MenuProviderSnapshot>? providers, int depth,
        Func<MenuProviderSnapshot, MenuTone> tone, string? search)
    {
        if (providers is null)
            return [];
        bool searching = !string.IsNullOrWhiteSpace(search);
        return providers.Where(provider => !searching || Matches(search!,
            provider.DisplayName, provider.Source) ||
            Matches(search!, SettingSearchTerms(provider)))
            .Select(provider => new MenuNavItem
            {
                Key = MenuKeys.Provider(provider.Id),
                Kind = MenuNavKind.Provider,
                Label = provider.DisplayName,
                Detail = provider.Group,
                Tone = tone(provider),
                Depth = depth,
                Target = MenuKeys.Provider(provider.Id)
            })
            .ToArray();
    }

    /// <summary>
    /// Groups by Group value ignoring case, treating null as empty, and flattens the result.
    /// Providers sharing a group become adjacent, ordered by each group's first appearance. A null
    /// input stays null, which ProviderItems turns into no items.
    /// </summary>
    private static IEnumerable<MenuProviderSnapshot>? GroupedByLabel(
        IEnumerable<MenuProviderSnapshot>? providers)
    {
        return providers is null ? null :
            providers.GroupBy(provider => provider.Group ?? "",
                StringComparer.OrdinalIgnoreCase).SelectMany(group => group);
    }

    /// <summary>
    /// Reuses cached terms younger than the lifetime. Example: terms cached at tick 10000 are
    /// reused at 11500 and rebuilt at 12000. Otherwise terms come from the config snapshot when the
    /// provider is a config mirror, or else from registry settings when the provider has settings.
    /// Each setting adds its display name and key.
    /// </summary>
    private static string[] SettingSearchTerms(MenuProviderSnapshot provider)
    {
        long now = Environment.TickCount64;
        if (SettingTerms.TryGetValue(provider.Id, out (long, string[]) cached) &&
            now - cached.Item1 < SettingTermsLifetimeMs)
            return cached.Item2;
        List<string> terms = [];
        if (LoaderConfig.TryGetProviderSnapshotFromMenuProvider(
                provider.Id, out ConfigProviderSnapshot? config))
        {
            foreach (ConfigValueSnapshot setting in config?.Settings ??
                Array.Empty<ConfigValueSnapshot>())
            {
                if (setting is null)
                    continue;
                terms.Add(setting.DisplayName);
                terms.Add(setting.Key);
            }
        }
        else if (provider.HasSettings &&
            MenuRegistry.TryGetProviderSettings(provider.Id, out MenuSettingsSnapshot? settings))
            foreach (MenuSettingSnapshot setting in settings.Settings)
            {
                terms.Add(setting.DisplayName);
                terms.Add(setting.Key);
            }
        string[] result = terms.ToArray();
        // An empty result is cached too, so providers with no settings are not queried again
        // within the window.
        SettingTerms[provider.Id] = (now, result);
        return result;
    }

    /// <summary>
    /// Counts non-group items, recursing into nested groups.
    /// </summary>
    private static int LeafCount(IEnumerable<MenuNavItem> items) =>
        items.Sum(item => item.Kind == MenuNavKind.Group ? LeafCount(item.Children) : 1);

    /// <summary>
    /// The section key uses the content index. Each row key combines index, section title, label
    /// and how many earlier rows had the same label (ordinal), so two "Status" rows get 0 and 1.
    /// Sections over the threshold are collapsed by default. When collapsed, the section keeps 8
    /// rows plus "Show N more" with an Expand intent; when expanded, it shows all rows plus "Show
    /// fewer" with Collapse. Example: 20 rows become 8 rows plus "Show 12 more".
    /// </summary>
    private static MenuSection ContentSection(
        MenuViewState state,
        string pageKey,
        int index,
        MenuSectionSnapshot section)
    {
        string key = $"{pageKey}/content:{index}";
        Dictionary<string, int> duplicates = new(StringComparer.Ordinal);
        var rows = new List<MenuRow>();
        foreach (MenuRowSnapshot row in section.Rows)
        {
            // On first sight of a label, TryGetValue leaves ordinal at 0.
            duplicates.TryGetValue(row.Label, out int ordinal);
            duplicates[row.Label] = ordinal + 1;
            rows.Add(new MenuRow
            {
                Key = MenuKeys.Content(index, section.Title, row.Label, ordinal),
                Kind = MenuRowKind.Content,
                Label = row.Label,
                Value = row.Value,
                Status = MenuText.NotableStatus(row.Status),
                Tone = MenuText.StatusTone(row.Status),
                Detail = row.Detail,
                Tooltip = $"{section.Title} - {row.Label}"
            });
        }
        // The placeholder row can never push an empty section past the threshold.
        if (rows.Count == 0)
            rows.Add(InfoRow($"{key}/empty", "No rows in this section."));
        if (rows.Count > CollapseRowThreshold)
        {
            string expandKey = $"{key}/rows";
            int hidden = rows.Count - CollapsedRowCount;
            // The toggle row's key is the same key checked here, so an Expand or Collapse intent
            // on that row changes what this call returns next time.
            bool collapse = state.IsCollapsed(expandKey, true);
            if (collapse)
                rows.RemoveRange(CollapsedRowCount, hidden);
            rows.Add(new MenuRow
            {
                Key = expandKey,
                Kind = MenuRowKind.Info,
                Label = collapse ? "Show " + hidden + " more" : "Show fewer",
                Control = new MenuControl
                {
                    Kind = MenuControlKind.Open,
                    Editable = true
                },
                Intent = new MenuIntent
                {
                    Kind = collapse
                        ? MenuIntentKind.Expand
                        : MenuIntentKind.Collapse,
                    Key = expandKey
                }
            });
        }
        return new MenuSection { Key = key, Title = section.Title, Rows = rows };
    }

    /// <summary>
    /// A setting is editable only when the setting allows edits and the provider is enabled. The
    /// status is READY or READONLY, and the row key combines scope and setting key.
    /// </summary>
    private static MenuRow SettingRow(MenuProviderSnapshot provider,
        Guid scope, MenuSettingSnapshot setting)
    {
        bool editable = setting.CanEdit && provider.Enabled;
        string state = editable ? "READY" : "READONLY";
        return new MenuRow
        {
            Key = MenuKeys.Setting(scope, setting.Key),
            Kind = MenuRowKind.Setting,
            Label = setting.DisplayName,
            Value = setting.Value,
            Status = MenuText.NotableStatus(state),
            Tone = MenuText.StatusTone(state),
            Detail = MenuText.SettingDetail(setting),
            Tooltip = MenuText.SettingTooltip(setting),
            Control = SettingControl(setting, editable),
            Intent = new MenuIntent
            {
                Kind = MenuIntentKind.ApplySetting,
                ProviderId = provider.Id,
                Scope = scope,
                Key = setting.Key
            }
        };
    }

    /// <summary>
    /// Config rows carry no scope. Both the key and the ApplyConfigValue intent identify the value
    /// by provider id and setting key.
    /// </summary>
    private static MenuRow ConfigRow(string providerId,
        ConfigValueSnapshot setting)
    {
        string state = MenuText.ProviderSettingStatus(setting);
        return new MenuRow
        {
            Key = MenuKeys.Config(providerId, setting.Key),
            Kind = MenuRowKind.ConfigValue,
            Label = setting.DisplayName,
            Value = setting.Value,
            Status = MenuText.NotableStatus(state),
            Tone = MenuText.StatusTone(state),
            Detail = MenuText.ProviderSettingDetail(setting),
            Tooltip = MenuText.ProviderSettingTooltip(setting),
            Control = ConfigControl(setting),
            Intent = new MenuIntent
            {
                Kind = MenuIntentKind.ApplyConfigValue,
                ProviderId = providerId,
                Key = setting.Key
            }
        };
    }

    /// <summary>
    /// A live input field is editable only when the field and the provider are both enabled, and
    /// its length limit comes from the field.
    /// </summary>
    private static MenuRow InputRow(MenuProviderSnapshot provider,
        Guid scope, MenuInputFieldSnapshot field)
    {
        return new MenuRow
        {
            Key = MenuKeys.Input(scope, field.Id),
            Kind = MenuRowKind.Input,
            Label = field.DisplayName,
            Value = field.Value,
            Detail = field.Description,
            Tooltip = $"{field.DisplayName} - {field.Description}",
            Control = new MenuControl
            {
                Kind = MenuControlKind.InputLive,
                MaxLength = field.MaximumLength,
                Editable = field.Enabled && provider.Enabled,
                ValueKind = "text"
            },
            Intent = new MenuIntent
            {
                Kind = MenuIntentKind.SetInput,
                ProviderId = provider.Id,
                Scope = scope,
                FieldId = field.Id
            }
        };
    }

    /// <summary>
    /// A disabled command shows its own status only when that status has Warn or Bad tone,
    /// otherwise none. It gets a Run control only when enabled and not requiring confirmation. An
    /// enabled command that needs confirmation gets no control and instead shows the console hint
    /// with provider and command ids. The RunCommand intent is set either way.
    /// </summary>
    private static MenuRow CommandRow(MenuProviderSnapshot provider, CommandSnapshot command)
    {
        string state = MenuText.ProviderCommandStatus(command);
        if (!command.Enabled)
        {
            string stated = command.Status?.Trim().ToUpperInvariant() ?? "";
            MenuTone tone = MenuText.StatusTone(stated);
            state = tone == MenuTone.Warn || tone == MenuTone.Bad ? stated : "";
        }
        bool editable = command.Enabled && !command.RequiresConfirmation;
        return new MenuRow
        {
            Key = MenuKeys.Command(command.Id),
            Kind = MenuRowKind.Command,
            Label = command.DisplayName,
            Value = command.Enabled && !editable
                ? $"Run in console (F5): {provider.Id}/{command.Id}" : "",
            Status = MenuText.NotableStatus(state),
            Tone = MenuText.StatusTone(state),
            Detail = command.Description,
            Tooltip = MenuText.ProviderCommandTooltip(command),
            Control = editable
                ? new MenuControl { Kind = MenuControlKind.Run, Editable = true }
                : MenuControl.None,
            Intent = new MenuIntent
            {
                Kind = MenuIntentKind.RunCommand,
                ProviderId = provider.Id,
                CommandId = command.Id
            }
        };
    }

    private static MenuRow ModRow(ModInventoryEntry entry, bool showHosted)
    {
        // A recorded load that failed shows FAILED and its error, in the tone an issue gets.
        HostModLoad? failed = MenuText.FailedLoad(entry);
        // With showHosted false, a non-failed entry in Info tone shows no status. The home issues
        // list passes true and the last-visited row passes false.
        MenuTone tone = MenuText.LoadTone(entry);
        string status = failed is not null ? "FAILED" : !showHosted && tone == MenuTone.Info ? "" :
            MenuText.NotableStatus(MenuText.StatusText(entry));
        return new MenuRow
        {
            Key = MenuKeys.Mod(entry),
            Kind = MenuRowKind.ModEntry,
            Label = entry.DisplayName,
            Value = MenuText.VersionText(entry),
            Status = status,
            Tone = tone,
            Detail = failed?.Error ?? MenuText.DetailText(entry),
            Tooltip = $"{entry.DisplayName} - {MenuText.TypeText(entry)}",
            Control = new MenuControl
            {
                Kind = MenuControlKind.Open,
                Editable = true
            },
            Intent = new MenuIntent
            {
                Kind = MenuIntentKind.Open,
                Key = MenuKeys.Mod(entry),
                EntryId = MenuKeys.EntryId(entry)
            }
        };
    }

    /// <summary>
    /// Status is READY when the provider is enabled and OFF when not. The Open intent carries both
    /// the page key and the provider id.
    /// </summary>
    private static MenuRow ProviderLinkRow(MenuProviderSnapshot provider)
    {
        string key = MenuKeys.Provider(provider.Id);
        string state = provider.Enabled ? "READY" : "OFF";
        return new MenuRow
        {
            Key = key,
            Kind = MenuRowKind.ProviderLink,
            Label = provider.DisplayName,
            Status = MenuText.NotableStatus(state),
            Tone = MenuText.StatusTone(state),
            Detail = provider.Description,
            Tooltip = $"{provider.DisplayName} - {provider.Description}",
            Control = new MenuControl
            {
                Kind = MenuControlKind.Open,
                Editable = true
            },
            Intent = new MenuIntent
            {
                Kind = MenuIntentKind.Open,
                Key = key,
                ProviderId = provider.Id
            }
        };
    }

    /// <summary>
    /// A row that opens the live settings or actions view for one entry id.
    /// </summary>
    private static MenuRow LiveRow(string key, string label, string tooltip,
        MenuIntentKind intent, string entryId)
    {
        return new MenuRow
        {
            Key = key,
            Kind = MenuRowKind.Info,
            Label = label,
            Tooltip = tooltip,
            Control = new MenuControl
            {
                Kind = MenuControlKind.Open,
                Editable = true
            },
            Intent = new MenuIntent
            {
                Kind = intent,
                EntryId = entryId
            }
        };
    }

    /// <summary>
    /// Handles three key forms. "provider:&lt;id&gt;" gives a link if that provider is still
    /// registered; "mod:&lt;id&gt;" gives a mod row without hosted status; the about key gives a
    /// Credits link. Any other or blank key returns null, and home then omits the section.
    /// </summary>
    private static MenuRow? LastVisitedRow(string? pageKey,
        IReadOnlyList<ModInventoryEntry> entries,
        IReadOnlyList<MenuProviderSnapshot> providers)
    {
        if (string.IsNullOrWhiteSpace(pageKey))
            return null;
        if (pageKey.StartsWith("provider:", StringComparison.OrdinalIgnoreCase))
        {
            string id = pageKey["provider:".Length..];
            MenuProviderSnapshot? provider = providers.FirstOrDefault(candidate => IsId(candidate, id));
            return provider is null ? null : ProviderLinkRow(provider);
        }
        if (pageKey.StartsWith("mod:", StringComparison.OrdinalIgnoreCase))
        {
            ModInventoryEntry? entry = MenuState.FindEntry(entries,
                pageKey["mod:".Length..]);
            return entry is null ? null : ModRow(entry, false);
        }
        if (!string.Equals(pageKey, AboutGroup, StringComparison.OrdinalIgnoreCase))
            return null;
        return new MenuRow
        {
            Key = AboutGroup,
            Kind = MenuRowKind.Info,
            Label = "Credits",
            Control = new MenuControl
            {
                Kind = MenuControlKind.Open,
                Editable = true
            },
            Intent = new MenuIntent
            {
                Kind = MenuIntentKind.Open,
                Key = AboutGroup
            }
        };
    }

    /// <summary>
    /// The local Add drops blank values, so optional fields add no row. YesNo never returns blank,
    /// so the Enabled, Hosted and Duplicate ID rows always appear. Row keys use the label text.
    /// Assembly size is formatted with the invariant culture.
    /// </summary>
    private static MenuRow[] DetailRows(string pageKey, ModInventoryEntry entry)
    {
        var rows = new List<MenuRow>();
        void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                rows.Add(InfoRow($"{pageKey}/details/{label}", label, value));
        }

        Add("Id", entry.Id);
        Add("Loader type", entry.LoaderType);
        Add("Manifest type", entry.ManifestType);
        Add("Source family", entry.SourceFamily);
        Add("Install source", entry.InstallSource);
        Add("Store", entry.Store);
        Add("Vortex package", entry.VortexPackage);
        Add("Enabled", YesNo(entry.Enabled));
        Add("Hosted by Dortelio", YesNo(entry.HostedByOpenAcai));
        Add("Duplicate ID", YesNo(entry.DuplicateId));
        Add("Issue code", entry.IssueCode);
        Add("Issue", entry.Issue);
        Add("Config path", entry.ConfigPath);
        Add("Config format", entry.ConfigFormat);
        Add("Assembly path", entry.AssemblyPath);
        Add("Assembly version", entry.AssemblyVersion);
        Add("Assembly size",
            entry.AssemblySize?.ToString(CultureInfo.InvariantCulture));
        Add("Manifest path", entry.ManifestPath);
        Add("Package path", entry.PackagePath);
        return rows.ToArray();
    }

    /// <summary>
    /// All six fixed rows are always present, even with blank values, which InfoRow turns into
    /// empty strings. A settings count row is added only in config mode.
    /// </summary>
    private static MenuRow[] ProviderDetailRows(
        string pageKey,
        MenuProviderSnapshot provider,
        ConfigProviderSnapshot? config)
    {
        var rows = new List<MenuRow>
        {
            InfoRow($"{pageKey}/details/id", "Provider ID", provider.Id),
            InfoRow($"{pageKey}/details/source", "Source", provider.Source),
            InfoRow($"{pageKey}/details/kind", "Kind", provider.Kind),
            InfoRow($"{pageKey}/details/surface", "Surface",
                MenuText.ProviderSurfaceDetail(provider)),
            InfoRow($"{pageKey}/details/authorization", "Authorization",
                provider.RequiresAuthorization ? "Required" : "Not required"),
            InfoRow($"{pageKey}/details/enabled", "Enabled",
                YesNo(provider.Enabled))
        };
        if (config is not null)
            rows.Add(InfoRow($"{pageKey}/details/settings", "Settings",
                Count(config.SettingCount)));
        return rows.ToArray();
    }
    /// <summary>
    /// The empty title makes Fold leave this section non-collapsible.
    /// </summary>
    private static MenuSection NoticeSection(string pageKey, string text)
    {
        return new MenuSection
        {
            Key = $"{pageKey}/notice",
            Title = "",
            Rows = [InfoRow($"{pageKey}/notice/text", text)]
        };
    }

    /// <summary>
    /// A null value becomes an empty string.
    /// </summary>
    private static MenuRow InfoRow(string key, string label, string? value = null) =>
        new()
        {
            Key = key,
            Kind = MenuRowKind.Info,
            Label = label,
            Value = value ?? ""
        };

    private static string ChipFilter(string? filter)
    {
        return Array.Find(FilterChips, chip => string.Equals(chip, filter,
            StringComparison.OrdinalIgnoreCase)) ?? FilterChips[0];
    }

    /// <summary>
    /// True when the provider id maps to a loader config provider. This splits inline settings from
    /// page links on mod pages.
    /// </summary>
    private static bool IsConfigMirror(MenuProviderSnapshot provider) =>
        LoaderConfig.TryGetProviderIdFromMenuProviderId(
            provider.Id, out _);

    /// <summary>
    /// Kind is compared exactly, and a slider needs both bounds.
    /// </summary>
    private static bool IsBoundedNumber(string kind,
        double? minimum, double? maximum) =>
        kind is "integer" or "number" && minimum.HasValue && maximum.HasValue;
    /// <summary>
    /// "foo" dot-prefixes "foo" and "foo.bar" but not "foobar". A blank prefix never matches.
    /// </summary>
    private static bool IsDotPrefix(string prefix, string value)
    {
        return !string.IsNullOrWhiteSpace(prefix) &&
            (string.Equals(prefix, value, StringComparison.OrdinalIgnoreCase) ||
             value.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The id is trimmed and compared ignoring case, and the first entry wins if ids repeat. A
    /// blank id finds nothing.
    /// </summary>
    private static ModInventoryEntry? FindEntry(IReadOnlyList<ModInventoryEntry> entries, string? id)
    {
        return !string.IsNullOrWhiteSpace(id)
            ? entries.FirstOrDefault(entry =>
                string.Equals(entry.Id, id.Trim(), StringComparison.OrdinalIgnoreCase))
            : null;
    }

    private static bool IsId(MenuProviderSnapshot? provider, string id) =>
        string.Equals(provider?.Id, id, StringComparison.OrdinalIgnoreCase);

    private static bool IsKind(MenuProviderSnapshot provider, string kind) =>
        string.Equals(provider.Kind, kind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True if any non-null value contains the search, ignoring case.
    /// </summary>
    private static bool Matches(string search, params string?[] values) =>
        values.Any(value => value is not null && value.IndexOf(search,
            StringComparison.OrdinalIgnoreCase) >= 0);

    private static string Count(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    private static string YesNo(bool value) => value ? "Yes" : "No";

    /// <summary>
    /// Hidden providers go into no group. In BuildNav, Owned providers whose mod is filtered out
    /// share the MOD PAGES list with ModPages providers.
    /// </summary>
    private enum Placement
    {
        Hidden,
        Pinned,
        Owned,
        ModPages,
        Loader,
        Diagnostics
    }
}
