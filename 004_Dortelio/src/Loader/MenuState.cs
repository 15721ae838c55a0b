/*
 * Holds the static state behind the mods menu: the loaded mod inventory, the page shown and its
 * navigation history, one open menu provider with its snapshots, and one open config editor. Page
 * navigation goes through Open and Back into OpenPage, which opens or closes the provider and
 * records the page in ViewState. Provider snapshots are fetched from MenuRegistry when a provider
 * opens. RefreshProviderSnapshotsIfChanged fetches them again and compares old and new copies
 * field by field to report a change. Config editing keeps the raw text, an original copy for
 * revert and dirty checks, and friendly-mode drafts keyed by line index that are folded into the
 * text before a save or a switch to raw mode.
 */
namespace Dortelio.Loader;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class MenuState
{
    /// <summary>
    /// The order here fixes the tab indices used by TabIndex, TabLabel and TabTooltip, and index 0
    /// is the all-mods tab that TabIndex falls back to. Each entry's label and tooltip are used
    /// only when no registered provider has the same ID.
    /// </summary>
    private static readonly MenuTab[] Tabs =
    {
        new("openacai.menu.mods.all", "All", "ALL - Show detected Dortelio-native and compatibility mods."),
        new("openacai.menu.mods.openacai", "Dortelio", "DORTELIO - Show native Dortelio mod packages."),
        new("openacai.menu.mods.redloader", "RedLoader", "REDLOADER - Show legacy RedLoader-style mods."),
        new("openacai.menu.mods.libraries", "Libraries", "LIBRARIES - Show SDK/runtime helper libraries and dependency assemblies."),
        new("openacai.menu.mods.bepinex", "BepInEx", "BEPINEX - Show legacy BepInEx plugin assemblies."),
        new("openacai.menu.mods.issues", "Issues", "ISSUES - Show mods with warnings, missing files, or duplicate IDs."),
        new("openacai.menu.mods.extensions", "Ext", "EXTENSIONS - Show menu, settings, status, and action providers registered by mods and tools."),
        new("openacai.menu.mods.credits", "Credits", "CREDITS - Show Dortelio Loader, BepInEx, RedLoader, SonsSdk, and mod author credits."),
    };
    /// <summary>
    /// Last inventory passed to SetInventory. FindEntry(string) searches it and returns null while
    /// it is unset.
    /// </summary>
    private static ModInventoryState _inventory;
    /// <summary>
    /// A non-null entry means the config editor is open, and CloseConfig resets every config field
    /// together.
    /// </summary>
    private static ModInventoryEntry _configEntry;
    private static string _configText;
    /// <summary>
    /// The text as loaded or last saved. RevertConfig restores it, and IsConfigDirty compares the
    /// current text against it.
    /// </summary>
    private static string _configOriginalText;
    private static string _configStatus;
    /// <summary>
    /// Copied from the document's CanSave when the config is opened. SaveConfig refuses to write
    /// while it is false.
    /// </summary>
    private static bool _configCanSave;
    /// <summary>
    /// Friendly mode shows parsed settings instead of raw text. It is set back to true on every
    /// OpenConfig and CloseConfig.
    /// </summary>
    private static bool _friendlyMode = true;
    /// <summary>
    /// The open provider page. The snapshot fields below belong to it and are cleared whenever it
    /// changes or closes.
    /// </summary>
    private static MenuProviderSnapshot _providerEntry;
    private static MenuContentSnapshot _providerContent;
    private static CommandProviderSnapshot _providerCommands;
    private static MenuInputSnapshot _providerInputs;
    private static MenuSettingsSnapshot _providerSettings;
    private static string _providerStatus;
    /// <summary>
    /// Settings parsed from _configText. They are parsed again after every text change made while
    /// friendly mode is on.
    /// </summary>
    private static ConfigSettingSnapshot[] _friendlySettings = Array.Empty<ConfigSettingSnapshot>();
    /// <summary>
    /// Pending friendly-mode edits keyed by the setting's line index in the config text. A key
    /// exists only while its draft differs from the parsed value.
    /// </summary>
    private static readonly Dictionary<int, string> _friendlyDrafts = new();
    /// <summary>
    /// Content revision captured when the provider snapshots were last fetched.
    /// ProviderContentNotified compares the registry's current revision against it.
    /// </summary>
    private static long _providerContentRevision;

    internal static ModInventoryState Inventory => _inventory;

    internal static bool IsConfigOpen => _configEntry != null;

    internal static bool IsProviderOpen => _providerEntry != null;

    internal static ModInventoryEntry ConfigEntry => _configEntry;

    internal static string ConfigText => _configText;

    internal static string ConfigOriginalText => _configOriginalText;

    internal static string ConfigStatus => _configStatus;

    /// <summary>
    /// Requires an open entry as well as a savable document.
    /// </summary>
    internal static bool ConfigCanSave => _configEntry != null && _configCanSave;

    internal static MenuViewState ViewState { get; } = new();

    internal static bool FriendlyMode => _friendlyMode;

    internal static ConfigSettingSnapshot[] FriendlySettings => _friendlySettings;

    /// <summary>
    /// Dirty when the document is savable and either a draft is pending or the raw text differs
    /// from the original under ordinal comparison, with null treated as empty. A document that
    /// cannot be saved never reports dirty.
    /// </summary>
    internal static bool IsConfigDirty =>
        ConfigCanSave &&
        (_friendlyDrafts.Count > 0 ||
            !string.Equals(_configText ?? "", _configOriginalText ?? "", StringComparison.Ordinal));

    internal static MenuProviderSnapshot ProviderEntry => _providerEntry;

    internal static MenuContentSnapshot ProviderContent => _providerContent;

    internal static CommandProviderSnapshot ProviderCommands => _providerCommands;

    internal static MenuInputSnapshot ProviderInputs => _providerInputs;

    internal static MenuSettingsSnapshot ProviderSettings => _providerSettings;

    internal static string ProviderStatus => _providerStatus;

    /// <summary>
    /// True once the registry's content revision for the open provider differs from the one
    /// captured at the last open or refresh. False whenever no provider is open.
    /// </summary>
    internal static bool ProviderContentNotified =>
        _providerEntry != null &&
        MenuRegistry.GetContentRevision(_providerEntry.Id) != _providerContentRevision;

    /// <summary>
    /// Replaces the inventory wholesale. The open config entry keeps its old object until
    /// SaveConfig looks it up again.
    /// </summary>
    internal static void SetInventory(ModInventoryState inventory)
    {
        _inventory = inventory;
    }

    /// <summary>
    /// Selects the entries listed under a tab's provider ID, matched case-insensitively. The
    /// RedLoader and BepInEx tabs match either SourceFamily or the loader type. Every tab except
    /// Libraries and Issues drops library entries. Credits and Extensions list nothing. Any other
    /// ID, including null and the all tab, falls to the last branch, which keeps every non-library
    /// entry. A null source yields an empty array.
    /// </summary>
    internal static ModInventoryEntry[] FilterEntries(
        IEnumerable<ModInventoryEntry> source,
        string filterProviderId)
    {
        var entries = source ?? Array.Empty<ModInventoryEntry>();

        IEnumerable<ModInventoryEntry> filtered;
        if (string.Equals(filterProviderId, "openacai.menu.mods.openacai", StringComparison.OrdinalIgnoreCase))
        {
            filtered = entries
                .Where(entry => string.Equals(entry.SourceFamily, "openacai", StringComparison.OrdinalIgnoreCase))
                .Where(entry => !ModLoaderTypes.IsLibrary(entry.LoaderType));
        }
        else if (string.Equals(filterProviderId, "openacai.menu.mods.redloader", StringComparison.OrdinalIgnoreCase))
        {
            filtered = entries
                .Where(
                    entry =>
                        string.Equals(entry.SourceFamily, "legacy-redloader", StringComparison.OrdinalIgnoreCase) ||
                        ModLoaderTypes.IsLegacyRedLoader(entry.LoaderType))
                .Where(entry => !ModLoaderTypes.IsLibrary(entry.LoaderType));
        }
        else if (string.Equals(filterProviderId, "openacai.menu.mods.libraries", StringComparison.OrdinalIgnoreCase))
        {
            filtered = entries.Where(entry => ModLoaderTypes.IsLibrary(entry.LoaderType));
        }
        else if (string.Equals(filterProviderId, "openacai.menu.mods.bepinex", StringComparison.OrdinalIgnoreCase))
        {
            filtered = entries
                .Where(
                    entry =>
                        string.Equals(entry.SourceFamily, "legacy-bepinex", StringComparison.OrdinalIgnoreCase) ||
                        ModLoaderTypes.IsLegacyBepInEx(entry.LoaderType))
                .Where(entry => !ModLoaderTypes.IsLibrary(entry.LoaderType));
        }
        else if (string.Equals(filterProviderId, "openacai.menu.mods.issues", StringComparison.OrdinalIgnoreCase))
        {
            // A discovery problem, or a recorded load that failed.
            IReadOnlyList<HostModLoad> loads = HostMods.LoadResults;
            // An entry qualifies if it carries an issue code, or if the newest recorded load for
            // its ID, loader type and assembly path has status "failed". Entries with no recorded
            // load qualify only on the issue code. LoadResults is read once, so every entry is
            // checked against the same list.
            filtered = entries.Where(entry => !string.IsNullOrWhiteSpace(entry.IssueCode)
                || HostMods.LatestLoad(loads, entry.Id, entry.LoaderType, entry.AssemblyPath)?.Status == "failed");
        }
        else if (
            string.Equals(filterProviderId, "openacai.menu.mods.credits", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(filterProviderId, "openacai.menu.mods.extensions", StringComparison.OrdinalIgnoreCase))
        {
            // These two tabs list no mod entries at all.
            filtered = Array.Empty<ModInventoryEntry>();
        }
        else
        {
            filtered = entries.Where(entry => !ModLoaderTypes.IsLibrary(entry.LoaderType));
        }

        // Materialised here so the Where chains and the load lookups run once, not on each
        // enumeration by the caller.
        return filtered.ToArray();
    }

    /// <summary>
    /// FindIndex returns -1 when no tab matches, and Math.Max turns that into 0, so an unknown or
    /// null filter selects the All tab. For example, "OPENACAI.MENU.MODS.BEPINEX" gives index 4.
    /// </summary>
    internal static int TabIndex(string filterProviderId)
    {
        return Math.Max(
            0,
            Array.FindIndex(
                Tabs,
                tab => string.Equals(tab.ProviderId, filterProviderId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Out-of-range indices are clamped by NormalizeTab, so -3 shows tab 0. A registered provider
    /// with the tab's ID supplies the label, and the built-in name is used when there is no such
    /// provider or its DisplayName is null.
    /// </summary>
    internal static string TabLabel(int tab)
    {
        var descriptor = Tabs[NormalizeTab(tab)];
        var provider = FindProvider(descriptor.ProviderId);
        return provider?.DisplayName ?? descriptor.DisplayName;
    }

    /// <summary>
    /// When a matching provider has a non-blank description, the tooltip is built from the
    /// upper-cased label, " - " and that description. Otherwise the fixed tooltip from Tabs is
    /// returned.
    /// </summary>
    internal static string TabTooltip(int tab)
    {
        var descriptor = Tabs[NormalizeTab(tab)];
        var provider = FindProvider(descriptor.ProviderId);
        if (provider != null && !string.IsNullOrWhiteSpace(provider.Description))
        {
            return TabLabel(tab).ToUpperInvariant() + " - " + provider.Description;
        }

        return descriptor.Tooltip;
    }

    /// <summary>
    /// Clears all provider snapshots first so nothing from a previous provider survives. It then
    /// stores the content revision and takes each snapshot the registry offers. A null provider
    /// leaves the page closed. When the registry returns none of the four snapshots, a
    /// metadata-only page is built, and the status names the first missing part by the provider's
    /// Has flags, checked in the order content, commands, settings.
    /// </summary>
    internal static void OpenProvider(MenuProviderSnapshot provider)
    {
        _providerEntry = provider;
        _providerContent = null;
        _providerCommands = null;
        _providerInputs = null;
        _providerSettings = null;
        _providerStatus = null;

        if (provider == null)
        {
            return;
        }

        // Stored so that ProviderContentNotified can later tell whether the registry's revision
        // for this provider has moved.
        _providerContentRevision = MenuRegistry.GetContentRevision(provider.Id);

        if (MenuRegistry.TryGetProviderContent(provider.Id, out var content))
        {
            _providerContent = content;
        }

        if (MenuRegistry.TryGetProviderCommands(provider.Id, out var commands))
        {
            _providerCommands = commands;
        }

        if (MenuRegistry.TryGetProviderInputs(provider.Id, out var inputs))
        {
            _providerInputs = inputs;
        }

        if (MenuRegistry.TryGetProviderSettings(provider.Id, out var settings))
        {
            _providerSettings = settings;
        }

        // Any one snapshot is enough to render the page, so the fallback content and status are
        // skipped.
        if (_providerContent != null || _providerCommands != null || _providerInputs != null || _providerSettings != null)
        {
            return;
        }

        _providerContent = CreateDefaultProviderContent(provider);
        _providerStatus = provider.HasContent
            ? "Provider content was not available."
            : provider.HasCommands
                ? "Provider commands were not available."
                : provider.HasSettings
                ? "Provider settings were not available."
                : "Provider exposes metadata only.";
    }

    /// <summary>
    /// Leaves _providerContentRevision untouched. ProviderContentNotified still reads false,
    /// because it also requires an open provider.
    /// </summary>
    internal static void CloseProvider()
    {
        _providerEntry = null;
        _providerContent = null;
        _providerCommands = null;
        _providerInputs = null;
        _providerSettings = null;
        _providerStatus = null;
    }

    /// <summary>
    /// Fails with a null snapshot when no provider is open. Otherwise it asks LoaderConfig for the
    /// config snapshot behind the open provider's ID.
    /// </summary>
    internal static bool TryGetProviderConfigSnapshot(out ConfigProviderSnapshot snapshot)
    {
        snapshot = null;
        return _providerEntry != null &&
            LoaderConfig.TryGetProviderSnapshotFromMenuProvider(_providerEntry.Id, out snapshot);
    }

    /// <summary>
    /// Writes one registered config value through LoaderConfig for the given provider ID, which
    /// need not be the open one. The status is LoaderConfig's detail, or a generic applied or
    /// not-applied message when the detail is blank. Only when the trimmed ID names the open
    /// provider are its entry and content refetched; commands, inputs and settings are left as they
    /// were. A loader state refresh is requested either way.
    /// </summary>
    internal static bool ApplyConfigValue(string providerId, string key, string value, out string tooltip)
    {
        tooltip = null;
        if (string.IsNullOrWhiteSpace(providerId))
        {
            _providerStatus = "No provider is open.";
            tooltip = "APPLY - No provider is open.";
            return false;
        }

        var applied = LoaderConfig.TrySetRegisteredValueFromMenuProvider(providerId, key, value, out var detail);
        _providerStatus = string.IsNullOrWhiteSpace(detail)
            ? applied ? "Setting applied." : "Setting was not applied."
            : detail;

        // The open provider's ID is compared with the trimmed argument, so " x " still refreshes
        // provider x.
        if (_providerEntry != null &&
            string.Equals(_providerEntry.Id, providerId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            var id = _providerEntry.Id;
            // The old entry is kept if the provider has left the registry, so the fallback content
            // below always has a provider to describe.
            var refreshed = FindProvider(id);
            if (refreshed != null)
            {
                _providerEntry = refreshed;
            }

            _providerContent = MenuRegistry.TryGetProviderContent(id, out var content)
                ? content
                : CreateDefaultProviderContent(_providerEntry);
        }

        RuntimeEntryPoint.RequestLoaderStateRefresh("config-provider-value-applied", false);
        tooltip = "APPLY - " + _providerStatus;
        return applied;
    }

    /// <summary>
    /// Sets a setting on the open provider under a scope GUID, with the mods-menu origin. The
    /// status takes result.Detail when it is non-blank. Afterwards every provider snapshot is
    /// fetched again, so the page shows what the provider now reports rather than the value that
    /// was sent.
    /// </summary>
    internal static bool ApplySetting(Guid scope, string key, string value, out string tooltip)
    {
        tooltip = null;
        if (_providerEntry == null)
        {
            _providerStatus = "No provider is open.";
            tooltip = "APPLY - No provider is open.";
            return false;
        }

        var applied = MenuRegistry.TrySetProviderSetting(
            _providerEntry.Id,
            scope,
            key,
            value,
            CommandOrigin.ModsMenu,
            out var result);
        _providerStatus = string.IsNullOrWhiteSpace(result.Detail)
            ? applied ? "Setting applied." : "Setting was not applied."
            : result.Detail;
        tooltip = "APPLY - " + _providerStatus;
        RefreshProviderSnapshotsIfChanged();
        return applied;
    }

    /// <summary>
    /// Passes the value straight to the registry without touching the status or the snapshots.
    /// RefreshProviderSnapshotsIfChanged can be told to ignore input value changes through
    /// includeInputValues.
    /// </summary>
    internal static bool SetInput(string providerId, Guid scope, string fieldId, string value)
    {
        return MenuRegistry.TrySetProviderInput(providerId, scope, fieldId, value, out _);
    }

    /// <summary>
    /// Invokes a command on the open provider with CommandOrigin.ModsMenu and the fixed invocation
    /// arguments shown. A non-null result supplies the status as is. Only without a result does the
    /// status fall back on whether the call was invoked. Snapshots are refreshed before the loader
    /// state refresh is requested, and the tooltip carries the status after "RUN - ".
    /// </summary>
    internal static bool RunCommand(string commandId, out string tooltip)
    {
        tooltip = null;
        if (_providerEntry == null)
        {
            _providerStatus = "No provider is open.";
            tooltip = "RUN - No provider is open.";
            return false;
        }

        var invoked = MenuRegistry.TryInvokeProviderCommand(
            _providerEntry.Id,
            commandId,
            new CommandInvocation(CommandOrigin.ModsMenu, "", false),
            out var result);
        _providerStatus = result != null
            ? result.Detail
            : invoked ? "Command invoked." : "Command failed.";
        RefreshProviderSnapshotsIfChanged();
        RuntimeEntryPoint.RequestLoaderStateRefresh("menu-provider-command-invoked", false);
        tooltip = "RUN - " + _providerStatus;
        return invoked;
    }

    /// <summary>
    /// Navigates forward. The current page is pushed onto the history only when the page actually
    /// changes.
    /// </summary>
    internal static bool Open(string pageKey)
    {
        return OpenPage(pageKey, true);
    }

    /// <summary>
    /// Pops the history. With an empty history it goes home, unless home is already the last page;
    /// then it returns false and changes nothing. A popped page that no longer resolves still lands
    /// on home through OpenPage, and Back still returns true.
    /// </summary>
    internal static bool Back()
    {
        var page = ViewState.PopHistory();
        if (page == null)
        {
            if (string.Equals(ViewState.LastPage, "home", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            page = "home";
        }

        OpenPage(page, false);
        return true;
    }

    /// <summary>
    /// Any exception from rebuilding the inventory is caught and reported in the tooltip, and the
    /// previous inventory and snapshots stay in place. On success, the open provider's snapshots
    /// are fetched again as well.
    /// </summary>
    internal static bool Refresh(out string tooltip)
    {
        try
        {
            SetInventory(RuntimeEntryPoint.RefreshModInventory());
        }
        catch (Exception error)
        {
            tooltip = "REFRESH - Failed: " + error.Message;
            return false;
        }

        RefreshProviderSnapshotsIfChanged();
        tooltip = "REFRESH - Mod inventory refreshed.";
        return true;
    }

    /// <summary>
    /// Blank or null resets the filter to the all tab's ID. Other values are trimmed but not
    /// checked against Tabs, and FilterEntries treats unknown IDs like the all tab.
    /// </summary>
    internal static void SetFilter(string filterProviderId)
    {
        ViewState.Filter = string.IsNullOrWhiteSpace(filterProviderId)
            ? "openacai.menu.mods.all"
            : filterProviderId.Trim();
    }

    /// <summary>
    /// Null is stored as empty.
    /// </summary>
    internal static void SetSearch(string text)
    {
        ViewState.SearchText = text ?? "";
    }

    internal static void SetCollapsed(string key, bool collapsed)
    {
        ViewState.SetCollapsed(key, collapsed);
    }

    /// <summary>
    /// An item counts as selected when its target equals the selected nav key and no config editor
    /// is open. An item with children toggles its collapsed state when it is selected or already
    /// collapsed. So an unselected, expanded item stays expanded, and the return value tells
    /// whether it was already selected.
    /// </summary>
    internal static bool FoldNavItem(MenuNavItem item)
    {
        var selected = !IsConfigOpen &&
            string.Equals(item.Target, ViewState.SelectedNavKey, StringComparison.OrdinalIgnoreCase);
        if (item.Children.Count > 0 && (selected || item.Collapsed))
        {
            ViewState.SetCollapsed(item.Key, !item.Collapsed);
        }

        return selected;
    }

    internal static ModInventoryEntry FindEntry(string entryId)
    {
        return FindEntry(_inventory?.Entries, entryId);
    }

    /// <summary>
    /// Matches first on the key built by MenuKeys.EntryId, then on the raw Id, both
    /// case-insensitively, so a menu-key match wins over another entry whose plain Id has the same
    /// text. A null source or blank ID returns null. A source that is already a read-only list is
    /// searched as is; any other sequence is copied once so both passes read the same items.
    /// </summary>
    internal static ModInventoryEntry FindEntry(
        IEnumerable<ModInventoryEntry> source,
        string entryId)
    {
        if (source == null || string.IsNullOrWhiteSpace(entryId))
        {
            return null;
        }

        var entries = source as IReadOnlyList<ModInventoryEntry> ?? source.ToArray();
        return entries.FirstOrDefault(entry =>
                   string.Equals(MenuKeys.EntryId(entry), entryId, StringComparison.OrdinalIgnoreCase)) ??
               entries.FirstOrDefault(entry =>
                   string.Equals(entry.Id, entryId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves a page key to home, about, a "provider:" key or a "mod:" key, opens or closes the
    /// provider to match, and records the page in ViewState. Found pages are rewritten through
    /// MenuKeys into their canonical key, so history and nav selection compare equal. Unknown keys,
    /// and keys whose provider or mod cannot be found, fall back to home and return false; home
    /// itself returns true.
    /// </summary>
    private static bool OpenPage(string pageKey, bool remember)
    {
        var page = string.IsNullOrWhiteSpace(pageKey) ? "home" : pageKey.Trim();
        var found = true;
        // Prefixes match case-insensitively, and the ID after them is passed on as written; for
        // example, "Provider:x" looks up provider x.
        if (page.StartsWith("provider:", StringComparison.OrdinalIgnoreCase))
        {
            var provider = FindProvider(page.Substring("provider:".Length));
            found = provider != null;
            if (found)
            {
                OpenProvider(provider);
                page = MenuKeys.Provider(provider.Id);
            }
        }
        else if (page.StartsWith("mod:", StringComparison.OrdinalIgnoreCase))
        {
            var entry = FindEntry(page.Substring("mod:".Length));
            found = entry != null;
            if (found)
            {
                CloseProvider();
                page = MenuKeys.Mod(entry);
            }
        }
        else if (string.Equals(page, "about", StringComparison.OrdinalIgnoreCase))
        {
            CloseProvider();
            page = "about";
        }
        else
        {
            // About is the only unprefixed key besides home, so any other key, such as "settings",
            // is reported as not found.
            found = string.Equals(page, "home", StringComparison.OrdinalIgnoreCase);
            page = "home";
        }

        // A single exit for the not-found and home cases, so every landing on home closes the
        // provider.
        if (!found || page == "home")
        {
            CloseProvider();
            page = "home";
        }

        var state = ViewState;
        if (remember && !string.Equals(state.LastPage, page, StringComparison.OrdinalIgnoreCase))
        {
            state.PushHistory(state.LastPage);
        }

        state.LastPage = page;
        state.SelectedNavKey = page;
        // LastVisited never becomes home, so it keeps the most recent non-home page.
        if (page != "home")
        {
            state.LastVisited = page;
        }

        return found;
    }

    internal static void SetConfigStatus(string status)
    {
        _configStatus = status;
    }

    /// <summary>
    /// Loads the entry's config through LoaderConfig.OpenDocument within maxEditorBytes. The
    /// original text falls back to the loaded text, so a freshly opened document is not dirty. The
    /// document's own status is preferred; a savable document without one gets the direct-save
    /// notice, and an unsavable one gets none. Friendly mode, drafts and parsed settings are reset,
    /// so nothing from a previous config carries over.
    /// </summary>
    internal static void OpenConfig(ModInventoryEntry entry, int maxEditorBytes)
    {
        _configEntry = entry;
        _friendlyMode = true;
        var document = LoaderConfig.OpenDocument(entry, maxEditorBytes);
        _configText = document.Text ?? "";
        _configOriginalText = document.OriginalText ?? _configText;
        _configStatus = document.Status ?? (document.CanSave
            ? "Editing detected config. Save writes directly to disk."
            : null);
        _configCanSave = document.CanSave;
        _friendlyDrafts.Clear();
        RefreshFriendlySettings();
    }

    /// <summary>
    /// Friendly mode returns to true here, so the next OpenConfig starts from the same state.
    /// </summary>
    internal static void CloseConfig()
    {
        _configEntry = null;
        _configText = null;
        _configOriginalText = null;
        _configStatus = null;
        _configCanSave = false;
        _friendlyMode = true;
        _friendlySettings = Array.Empty<ConfigSettingSnapshot>();
        _friendlyDrafts.Clear();
    }

    /// <summary>
    /// Leaving friendly mode folds pending drafts into the raw text first, so the raw editor shows
    /// them. Entering it parses the text again, which picks up raw edits. Calling it with the
    /// current mode still applies or parses again.
    /// </summary>
    internal static void SetFriendlyMode(bool friendly)
    {
        if (!friendly)
        {
            ApplyFriendlyDrafts();
        }

        _friendlyMode = friendly;
        if (friendly)
        {
            RefreshFriendlySettings();
        }
    }

    internal static bool TryGetFriendlyDraft(int lineIndex, out string value)
    {
        return _friendlyDrafts.TryGetValue(lineIndex, out value);
    }

    /// <summary>
    /// Null counts as empty. A value equal to the parsed value removes the draft. For example, with
    /// a parsed value of "5", a draft of "6" is stored, and setting it back to "5" deletes it and
    /// clears dirtiness. Any other value replaces the draft for that line.
    /// </summary>
    internal static void SetFriendlyDraft(ConfigSettingSnapshot setting, string value)
    {
        if (value == null)
        {
            value = "";
        }

        if (string.Equals(value, setting.Value ?? "", StringComparison.Ordinal))
        {
            _friendlyDrafts.Remove(setting.LineIndex);
        }
        else
        {
            _friendlyDrafts[setting.LineIndex] = value;
        }
    }

    /// <summary>
    /// The drafts are copied and cleared before ApplyFriendlyEdits rewrites the text. The
    /// dictionary is therefore empty once the edits are in the text, and IsConfigDirty then depends
    /// on the text alone.
    /// </summary>
    internal static void ApplyFriendlyDrafts()
    {
        if (_friendlyDrafts.Count == 0)
        {
            return;
        }

        var edits = _friendlyDrafts
            .Select(draft => new ConfigSettingEdit(draft.Key, draft.Value))
            .ToArray();
        _friendlyDrafts.Clear();
        ApplyFriendlyEdits(edits);
    }

    /// <summary>
    /// Replaces the raw text without touching drafts. In friendly mode the settings are parsed
    /// again at once; in raw mode they stay stale until friendly mode is entered again.
    /// </summary>
    internal static void SetConfigText(string text)
    {
        _configText = text ?? "";
        if (_friendlyMode)
        {
            RefreshFriendlySettings();
        }
    }

    /// <summary>
    /// Drafts are dropped before the text is restored, so no line-index draft from the edited text
    /// survives against the original.
    /// </summary>
    internal static void RevertConfig()
    {
        _friendlyDrafts.Clear();
        SetConfigText(_configOriginalText ?? "");
        _configStatus = "Reverted unsaved edits.";
    }

    /// <summary>
    /// Edits go through LoaderConfig.ApplySettings on the current text, and the settings are parsed
    /// again whatever the mode, so the line indices in FriendlySettings match the new text.
    /// </summary>
    internal static void ApplyFriendlyEdits(IEnumerable<ConfigSettingEdit> edits)
    {
        _configText = LoaderConfig.ApplySettings(_configText ?? "", edits);
        RefreshFriendlySettings();
    }

    /// <summary>
    /// Refuses, and sets a status, without an open entry that has a config path. It also refuses,
    /// without changing the status, when the document was not savable. Otherwise it applies drafts,
    /// writes the text to the config path and makes it the new original, so IsConfigDirty turns
    /// false. The caller's refreshInventory then runs, and the entry is looked up again by its menu
    /// key, keeping the old object if it is gone. Exceptions are reported in both the status and
    /// the tooltip.
    /// </summary>
    internal static bool SaveConfig(Action refreshInventory, out string tooltip)
    {
        if (_configEntry == null || !_configEntry.HasConfig || string.IsNullOrWhiteSpace(_configEntry.ConfigPath))
        {
            _configStatus = "No config file selected.";
            tooltip = "SAVE - No config file is selected.";
            return false;
        }

        if (!_configCanSave)
        {
            tooltip = "SAVE - The config file could not be read, so it was not overwritten.";
            return false;
        }

        try
        {
            ApplyFriendlyDrafts();
            LoaderConfig.SaveText(_configEntry.ConfigPath, _configText ?? "");
            _configOriginalText = _configText ?? "";
            _configStatus = "Saved. Restart the game if the mod does not apply settings immediately.";
            refreshInventory?.Invoke();
            _configEntry = FindEntry(MenuKeys.EntryId(_configEntry)) ?? _configEntry;
            tooltip = "SAVE - Saved config. Some mods apply changes after restart or reload.";
            return true;
        }
        catch (Exception error)
        {
            _configStatus = "Save failed: " + error.Message;
            tooltip = "SAVE - Failed: " + error.Message;
            return false;
        }
    }

    private static void RefreshFriendlySettings()
    {
        // Null text is parsed as empty.
        _friendlySettings = LoaderConfig.ParseSettings(_configText ?? "");
    }

    /// <summary>
    /// Clamps to the range 0 to Tabs.Length - 1. With the eight tabs, 12 becomes 7 and -1 becomes
    /// 0.
    /// </summary>
    private static int NormalizeTab(int tab)
    {
        return Math.Max(0, Math.Min(tab, Tabs.Length - 1));
    }

    /// <summary>
    /// Takes a fresh registry snapshot on every call and matches the ID case-insensitively. Returns
    /// null when no provider has that ID.
    /// </summary>
    private static MenuProviderSnapshot FindProvider(string id)
    {
        return MenuRegistry.Snapshot().FirstOrDefault(provider =>
            string.Equals(provider.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fetches the open provider's entry and its four snapshots again and reports whether any
    /// differ from the previous ones. With no provider open it clears the snapshots and reports
    /// false. A provider that has left the registry is closed and reported as a change. The
    /// revision is stored again, which sets ProviderContentNotified back to false. With
    /// includeInputValues false, a change only in input values is not reported, though the new
    /// values are still stored.
    /// </summary>
    internal static bool RefreshProviderSnapshotsIfChanged(bool includeInputValues = true)
    {
        if (_providerEntry == null)
        {
            _providerContent = null;
            _providerCommands = null;
            _providerInputs = null;
            _providerSettings = null;
            return false;
        }

        var previousProvider = _providerEntry;
        var previousContent = _providerContent;
        var previousCommands = _providerCommands;
        var previousInputs = _providerInputs;
        var previousSettings = _providerSettings;
        var id = _providerEntry.Id;

        _providerContentRevision = MenuRegistry.GetContentRevision(id);
        var provider = FindProvider(id);
        if (provider == null)
        {
            CloseProvider();
            return true;
        }

        _providerEntry = provider;
        _providerContent = MenuRegistry.TryGetProviderContent(id, out var content) ? content : null;
        _providerCommands = MenuRegistry.TryGetProviderCommands(id, out var commands) ? commands : null;
        _providerInputs = MenuRegistry.TryGetProviderInputs(id, out var inputs) ? inputs : null;
        _providerSettings = MenuRegistry.TryGetProviderSettings(id, out var settings) ? settings : null;
        // Same fallback as OpenProvider, but without a status message, so the status from the last
        // action is kept.
        if (_providerContent == null && _providerCommands == null && _providerInputs == null && _providerSettings == null)
        {
            _providerContent = CreateDefaultProviderContent(_providerEntry);
        }

        // Stops at the first difference. Each comparer treats two nulls as equal and a null
        // against a non-null as different. The fallback page is a new object on every refresh, but
        // it is compared by title, sections and rows, so rebuilding it is not a change.
        return !SameProvider(previousProvider, _providerEntry) ||
            !SameContent(previousContent, _providerContent) ||
            !SameCommands(previousCommands, _providerCommands) ||
            !SameInputs(previousInputs, _providerInputs, includeInputValues) ||
            !SameSettings(previousSettings, _providerSettings);
    }

    /// <summary>
    /// Both arguments are non-null here, because the caller returns early when the old or the
    /// refreshed provider is null. Every listed metadata field is compared with ==.
    /// </summary>
    private static bool SameProvider(MenuProviderSnapshot a, MenuProviderSnapshot b)
    {
        return a.Id == b.Id &&
            a.DisplayName == b.DisplayName &&
            a.Kind == b.Kind &&
            a.Priority == b.Priority &&
            a.Source == b.Source &&
            a.Description == b.Description &&
            a.RequiresAuthorization == b.RequiresAuthorization &&
            a.Enabled == b.Enabled &&
            a.HasContent == b.HasContent &&
            a.HasCommands == b.HasCommands &&
            a.HasSettings == b.HasSettings &&
            a.HasInputs == b.HasInputs &&
            a.BuiltIn == b.BuiltIn &&
            a.OwnerModId == b.OwnerModId &&
            a.Group == b.Group;
    }

    /// <summary>
    /// Otherwise title, subtitle and section count are compared, then each section's title and its
    /// rows in order, so reordered rows count as a change.
    /// </summary>
    private static bool SameContent(MenuContentSnapshot a, MenuContentSnapshot b)
    {
        if (a == null || b == null)
        {
            return ReferenceEquals(a, b);
        }

        if (a.Title != b.Title || a.Subtitle != b.Subtitle || a.Sections.Count != b.Sections.Count)
        {
            return false;
        }

        for (var s = 0; s < a.Sections.Count; s++)
        {
            var sa = a.Sections[s];
            var sb = b.Sections[s];
            if (sa.Title != sb.Title || sa.Rows.Count != sb.Rows.Count)
            {
                return false;
            }

            for (var r = 0; r < sa.Rows.Count; r++)
            {
                var ra = sa.Rows[r];
                var rb = sb.Rows[r];
                if (ra.Label != rb.Label ||
                    ra.Value != rb.Value ||
                    ra.Status != rb.Status ||
                    ra.Detail != rb.Detail)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Compares the provider ID, the titles and each command's listed fields, position by position.
    /// Any command property not listed here is ignored.
    /// </summary>
    private static bool SameCommands(CommandProviderSnapshot a, CommandProviderSnapshot b)
    {
        if (a == null || b == null)
        {
            return ReferenceEquals(a, b);
        }

        if (a.ProviderId != b.ProviderId ||
            a.Title != b.Title ||
            a.Subtitle != b.Subtitle ||
            a.Commands.Count != b.Commands.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Commands.Count; i++)
        {
            var ca = a.Commands[i];
            var cb = b.Commands[i];
            if (ca.Id != cb.Id ||
                ca.DisplayName != cb.DisplayName ||
                ca.Description != cb.Description ||
                ca.Status != cb.Status ||
                ca.Enabled != cb.Enabled ||
                ca.RequiresConfirmation != cb.RequiresConfirmation)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scope and field order must match. Field values are compared only when includeValues is true.
    /// </summary>
    private static bool SameInputs(MenuInputSnapshot a, MenuInputSnapshot b, bool includeValues)
    {
        if (a == null || b == null)
        {
            return ReferenceEquals(a, b);
        }

        if (a.Scope != b.Scope || a.Fields.Count != b.Fields.Count) return false;
        for (var i = 0; i < a.Fields.Count; i++)
        {
            var fa = a.Fields[i];
            var fb = b.Fields[i];
            if (fa.Id != fb.Id ||
                fa.DisplayName != fb.DisplayName ||
                fa.Description != fb.Description ||
                fa.MaximumLength != fb.MaximumLength ||
                fa.Enabled != fb.Enabled ||
                (includeValues && fa.Value != fb.Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Options are compared as ordered sequences, so the same choices in a different order count as
    /// a change. Minimum, maximum and step are compared with !=.
    /// </summary>
    private static bool SameSettings(MenuSettingsSnapshot a, MenuSettingsSnapshot b)
    {
        if (a == null || b == null)
        {
            return ReferenceEquals(a, b);
        }

        if (a.Scope != b.Scope || a.Settings.Count != b.Settings.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Settings.Count; i++)
        {
            var sa = a.Settings[i];
            var sb = b.Settings[i];
            if (sa.Section != sb.Section ||
                sa.Key != sb.Key ||
                sa.Kind != sb.Kind ||
                sa.Value != sb.Value ||
                sa.DisplayName != sb.DisplayName ||
                sa.Description != sb.Description ||
                sa.CanEdit != sb.CanEdit ||
                !sa.Options.SequenceEqual(sb.Options) ||
                sa.Minimum != sb.Minimum ||
                sa.Maximum != sb.Maximum ||
                sa.Step != sb.Step)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a one-section page from the provider's own metadata, used when the registry supplies
    /// nothing else to show. The authorization row is tagged CHECK or READY, and the status row
    /// READY or OFF.
    /// </summary>
    private static MenuContentSnapshot CreateDefaultProviderContent(MenuProviderSnapshot provider)
    {
        return new MenuContentSnapshot(
            provider.DisplayName,
            provider.Description,
            new[]
            {
                new MenuSectionSnapshot(
                    "Provider",
                    new[]
                    {
                        new MenuRowSnapshot("ID", provider.Id, "", "Provider identifier."),
                        new MenuRowSnapshot("Kind", provider.Kind, "", "Provider category."),
                        new MenuRowSnapshot("Source", provider.Source, "", "Provider owner or mod source."),
                        new MenuRowSnapshot(
                            "Authorization",
                            provider.RequiresAuthorization ? "Required" : "Not required",
                            provider.RequiresAuthorization ? "CHECK" : "READY",
                            "Whether this provider is gated by authorization."),
                        new MenuRowSnapshot(
                            "Status",
                            provider.Enabled ? "Enabled" : "Disabled",
                            provider.Enabled ? "READY" : "OFF",
                            provider.Description),
                    }),
            });
    }

    /// <summary>
    /// Immutable description of one built-in tab: the provider ID it filters by, plus its fallback
    /// label and tooltip.
    /// </summary>
    private sealed class MenuTab
    {
        internal MenuTab(string providerId, string displayName, string tooltip)
        {
            ProviderId = providerId;
            DisplayName = displayName;
            Tooltip = tooltip;
        }

        internal string ProviderId { get; }

        internal string DisplayName { get; }

        internal string Tooltip { get; }
    }
}
