/*
 * Builds and drives a full-screen Unity UI overlay that lists mods, shows their pages, and edits
 * their config files, with explicit keyboard and gamepad navigation throughout. Show and
 * ResumeConfig lease the UI event system and create the canvas on first use through EnsureCreated.
 * Present then captures the game's current selection and renders; Hide and FailPresent reverse
 * that. Each Render pass binds the nav list, filter chips, page, footer and chrome, then Relink
 * rebuilds the navigation graph over whatever is now visible. All widgets and cached "last
 * applied" values live in static fields that ReleaseView resets. Any leave action taken while
 * config edits are unsaved goes through Guard, which holds it behind a save, discard or cancel
 * prompt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TheForest.Utils;
using TMPro;
using Sons.Input;

namespace Dortelio.Loader
{
    /// <summary>
    /// All state is static, so there is one menu per process. Show or ResumeConfig must succeed
    /// before Update, Render or Relink do any work, because those read the widgets that
    /// EnsureCreated builds.
    /// </summary>
    internal static class MenuRenderer
    {
        /// <summary>
        /// Wire registers this as the tooltip for the status strip's REFRESH button, and
        /// PollSelection publishes it when that button is highlighted.
        /// </summary>
        private const string RefreshTooltip =
            "REFRESH - Rescan RedLoader, BepInEx, Vortex, and config files.";
        /// <summary>
        /// Scroll-memory key for the nav pane. It is kept apart from page keys so MenuScroll.Save
        /// and Restore store the nav offset and each page's offset separately.
        /// </summary>
        private const string NavViewKey = "nav";
        /// <summary>
        /// Prefixed to an entry id to form a config page key, so each mod's config page keeps its
        /// own scroll position. It is also prefixed to the display name in the config UiState
        /// report.
        /// </summary>
        private const string ConfigPagePrefix = "config:";
        private const string FriendlyRowPrefix = "friendly:";
        /// <summary>
        /// Size cap of 256 × 1024 = 262144 bytes, handed to MenuState.OpenConfig when a config file
        /// is opened.
        /// </summary>
        private const int MaxConfigEditorBytes = 256 * 1024;
        /// <summary>
        /// Seconds of unscaled time between provider snapshot polls in Update. Because it uses
        /// unscaled time, polling keeps its pace while the game is paused.
        /// </summary>
        private const float ProviderRefreshInterval = 0.5f;

        /// <summary>
        /// Reference height for both the canvas scaler and PanelGeometry. Since the scaler matches
        /// height, one reference pixel equals 1/1080 of the screen height.
        /// </summary>
        private const float ReferenceHeight = 1080f;
        /// <summary>
        /// Panel and nav sizes are in reference pixels. The panel is centred up to MaxPanelWidth
        /// wide, and the nav pane takes NavShare of the panel's inner width, clamped to the min and
        /// max below.
        /// </summary>
        private const float PanelMarginX = 58f;
        private const float PanelMarginY = 28f;
        private const float MaxPanelWidth = 1880f;
        private const float NavShare = 0.30f;
        private const float MinNavWidth = 440f;
        private const float MaxNavWidth = 600f;

        /// <summary>
        /// CreateChips builds chip rows of this size, and Relink assumes the same grid for up,
        /// down, left and right links. Both depend on this one constant.
        /// </summary>
        private const int ChipsPerRow = 3;
        private const float ChipHeight = 34f;

        /// <summary>
        /// The jump bar's button pool has a fixed size, and the bar only appears when a page has at
        /// least JumpBarMinSections titled sections. JumpPadding is the offset ScrollToChild keeps
        /// above a section header.
        /// </summary>
        private const int MaxJumpButtons = 6;
        private const int JumpBarMinSections = 3;
        private const float JumpPadding = 8f;

        private static readonly Color PaneColor = new Color(0f, 0f, 0f, 0.18f);
        private static readonly Color BandColor = new Color(1f, 1f, 1f, 0.035f);
        private static readonly Color ActiveButtonColor = new Color(1f, 1f, 1f, 0.32f);
        private static readonly Color ShadeColor = new Color(0.03f, 0.03f, 0.03f, 1f);
        /// <summary>
        /// Number-like values containing an exponent or a plus sign are edited as plain text rather
        /// than as numbers (see FriendlyInput).
        /// </summary>
        private static readonly char[] NonPlainNumberMarks = { 'e', 'E', '+' };

        /// <summary>
        /// Acquired in RequireEventSystem on every show or resume, and released in Hide and
        /// FailPresent. A null Acquire makes Show fail before any UI is built.
        /// </summary>
        private static readonly UiEventSystem EventSystemLease =
            new UiEventSystem("Dortelio Mods Menu Event System");
        /// <summary>
        /// Chips and jump buttons are created once per canvas and only relabelled afterwards.
        /// _jumpSections is scratch space refilled by each UpdateJumpBar.
        /// </summary>
        private static readonly List<Chip> _chips = new List<Chip>();
        private static readonly List<JumpButton> _jumpButtons = new List<JumpButton>();
        private static readonly List<MenuSection> _jumpSections = new List<MenuSection>();
        /// <summary>
        /// Holds the last navigation links written to each selectable, keyed by object reference,
        /// so Link can skip redundant writes. It is cleared with the view, because destroyed
        /// selectables must not stay as keys.
        /// </summary>
        private static readonly Dictionary<Selectable, NavLinks> _links =
            new Dictionary<Selectable, NavLinks>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Flat list of every page selectable in row order, rebuilt by each Relink. _rowStops
        /// stores, for each row, its slice of this list.
        /// </summary>
        private static readonly List<Selectable> _stops = new List<Selectable>();
        private static readonly List<RowStops> _rowStops = new List<RowStops>();
        /// <summary>
        /// Tooltips for chrome controls such as buttons, chips and search, keyed by GameObject
        /// instance id. PollSelection uses them when the selection is neither a page row nor a nav
        /// row.
        /// </summary>
        private static readonly Dictionary<int, string> _chromeTooltips =
            new Dictionary<int, string>();
        /// <summary>
        /// Maps each friendly row key to its setting snapshot. OnRowIntent checks it before any
        /// intent dispatch, so friendly rows always edit drafts. It is refilled on every config
        /// page build and emptied when the editor closes.
        /// </summary>
        private static readonly Dictionary<string, ConfigSettingSnapshot> _friendlyRows =
            new Dictionary<string, ConfigSettingSnapshot>(StringComparer.Ordinal);

        private static GameObject _root;
        private static RectTransform _panel;
        private static LayoutElement _navElement;
        /// <summary>
        /// -1 is a sentinel that no computed inset can equal, so the first ApplyGeometry after
        /// creation always stretches the panel.
        /// </summary>
        private static float _panelInset = -1f;

        private static MenuLabel _breadcrumb;
        private static MenuLabel _statusLine;
        private static MenuLabel _hints;
        private static MenuLabel _paneStatus;
        private static RectTransform _paneFooter;
        /// <summary>
        /// The nullable visibility flags here and below start null, meaning "not applied yet". The
        /// first comparison therefore always writes the real state, and later calls only touch the
        /// hierarchy when the state flips.
        /// </summary>
        private static bool? _paneFooterShown;
        private static MenuLabel _unsaved;

        private static GameObject _prompt;
        private static MenuLabel _promptMessage;
        private static Button _promptSave;
        /// <summary>
        /// The leave action waiting on the unsaved-changes prompt. While it is non-null the prompt
        /// is open: Guard drops new requests, and the back key maps to Cancel.
        /// </summary>
        private static Action _pendingLeave;
        /// <summary>
        /// The selection captured when the prompt opened, restored on Cancel or on a failed save if
        /// that object is still active.
        /// </summary>
        private static GameObject _promptReturn;

        private static TMP_InputField _search;
        private static MenuScroll _navScroll;
        private static MenuScroll _pageScroll;
        private static NavView _nav;
        private static PageView _page;

        private static RectTransform _configButtons;
        /// <summary>
        /// Order is FRIENDLY, TEXT, SAVE, REVERT. Relink chains these left to right, and the first
        /// one is the entry point from rows and the editor.
        /// </summary>
        private static Selectable[] _configStops = Array.Empty<Selectable>();
        private static Button _friendlyButton;
        private static Button _textButton;
        private static RectTransform _jumpBar;
        private static bool? _jumpShown;
        private static int _jumpCount;
        private static Button _statusRefresh;
        private static Button _back;
        private static TMP_InputField _rawEditor;
        private static LayoutElement _rawElement;
        /// <summary>
        /// True while the raw text editor is active. Its change listener forwards edits only while
        /// this is set.
        /// </summary>
        private static bool _rawShown;
        private static bool? _configShown;
        private static bool? _friendlyShown;

        private static MenuPage _currentPage;
        /// <summary>
        /// Key of the page currently bound. Null means none, so the next RenderPage counts as a
        /// structural change. Hide clears it after saving scroll positions.
        /// </summary>
        private static string _renderedPageKey;
        /// <summary>
        /// Last action result. The pane footer shows it only when the current page supplies no
        /// FooterStatus of its own.
        /// </summary>
        private static string _result;
        private static float _nextProviderRefresh;
        /// <summary>
        /// Whether an input field was focused on the previous frame. This lets a back press in the
        /// frame where focus was just lost count as leaving the field, not as navigating back.
        /// </summary>
        private static bool _inputWasFocused;
        /// <summary>
        /// Set by Present so the scroll restore runs in the next Update, one frame after the first
        /// render.
        /// </summary>
        private static bool _restorePending;

        private static GameObject _lastSelected;
        private static TMP_InputField _selectedInput;
        private static bool _created;
        private static bool _visible;
        private static GameObject _returnSelection;
        /// <summary>
        /// Handle of the scene that was active when the menu opened. OnSceneUnloaded reacts only to
        /// this scene.
        /// </summary>
        private static int _ownerSceneHandle;
        /// <summary>
        /// Theme tier the current canvas was built with. EnsureCreated rebuilds the canvas when
        /// MenuTheme.TierName differs and the menu is hidden.
        /// </summary>
        private static string _themeTier = "plain";

        internal static bool IsVisible => _visible;

        /// <summary>
        /// The order matters. The event system is leased first, so a failure lands in the catch and
        /// FailPresent releases the lease. Inventory is set before the canvas is built, and any
        /// open config is closed so the menu reopens on the last list page. Returns false on any
        /// failure, after logging a warning that the IMGUI fallback will be used.
        /// </summary>
        internal static bool Show(ModInventoryState inventory)
        {
            // The timing detail is the total mod count, for example "42 mods", or "no-inventory"
            // when no summary exists.
            using var timing = Timings.Measure(
                "ui.mods-menu.native",
                "show",
                inventory?.Summary == null ? "no-inventory" :
                    inventory.Summary.Total + " mods");
            try {
                RequireEventSystem();
                MenuState.SetInventory(inventory);
                EnsureCreated();
                if (!_created) {
                    FailPresent();
                    return false;
                }
                CloseConfigEditor();
                MenuState.Open(MenuState.ViewState.LastPage);
                Present();
                UiState.MarkVisible(
                    "openacai.ui.mods",
                    "Mods Menu",
                    "native-menu",
                    "list",
                    ThemeDetail("Native Dortelio mods menu is visible."));
                UiState.MarkHidden(
                    "openacai.ui.modConfig",
                    "Mod Config",
                    "native-menu",
                    "closed",
                    "No mod config is open.");
                UiState.SetTooltip("MODS - Select a mod to view details or edit its configuration.");
                return true;
            } catch (Exception error) {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Native Dortelio Mods menu failed; falling back to IMGUI: " + error.Message);
                FailPresent();
                return false;
            }
        }

        /// <summary>
        /// Undoes a partial show: hides the root, hands focus back to the game, and releases the
        /// event system lease. The widget tree is destroyed only when creation never completed, so
        /// a built canvas is kept for the next attempt.
        /// </summary>
        private static void FailPresent()
        {
            _visible = false;
            if (_root != null) _root.SetActive(false);
            RestoreSelection();
            EventSystemLease.Release();
            if (!_created) ReleaseView();
        }

        /// <summary>
        /// Safe to call when already hidden; the timing detail then says "already-hidden". The
        /// prompt is dismissed without running its pending action, so Hide bypasses the
        /// unsaved-changes guard.
        /// </summary>
        internal static void Hide()
        {
            using var timing = Timings.Measure(
                "ui.mods-menu.native", "hide", _visible ? "visible" : "already-hidden");
            // This must run before _renderedPageKey is cleared, because SaveScroll returns early
            // when no page key is set.
            SaveScroll();
            _renderedPageKey = null;
            _visible = false;
            _restorePending = false;
            _lastSelected = null;
            _selectedInput = null;
            ClosePrompt();
            MenuState.CloseProvider();
            // Clearing the page view on hide means the next Present binds every row afresh.
            _page?.Clear();
            if (_root != null) _root.SetActive(false);
            RestoreSelection();
            EventSystemLease.Release();
            UiState.SetTooltip("MODS - Select a mod to view details or edit its configuration.");
            UiState.MarkHidden(
                "openacai.ui.modConfig",
                "Mod Config",
                "native-menu",
                "closed",
                "No mod config is open.");
            UiState.MarkHidden(
                "openacai.ui.mods",
                "Mods Menu",
                "native-menu",
                "closed",
                "Dortelio mods menu is not visible.");
        }

        /// <summary>
        /// Runs once per frame from outside and does nothing while hidden. The steps are: tick
        /// scrolling, run the deferred scroll restore, track selection, poll the open provider,
        /// then handle the back key.
        /// </summary>
        internal static void Update()
        {
            if (!_visible) return;

            float now = Time.unscaledTime;
            // Passes whether the unsaved-changes prompt is open.
            MenuScroll.Tick(_pendingLeave != null);
            _page.Tick(now);

            // Runs once after Present. The nav offset is restored, but then overridden: it jumps
            // to the selected nav row, or to the top when no row matches the remembered key. The
            // page offset is restored only if a page is bound.
            if (_restorePending) {
                _restorePending = false;
                _navScroll.Restore(NavViewKey);
                if (_nav.FindKey(MenuState.ViewState.SelectedNavKey) is { } selected) {
                    _navScroll.JumpIntoView(selected.Root);
                } else _navScroll.JumpTo(0f);
                if (_renderedPageKey != null) _pageScroll.Restore(_renderedPageKey);
            }

            PollSelection();
            // Only the field the menu last selected counts, and only while TextMeshPro reports it
            // focused.
            TMP_InputField focused = _selectedInput != null && _selectedInput.isFocused
                ? _selectedInput : null;
            bool inputBusy = focused != null || _inputWasFocused;
            _inputWasFocused = focused != null;

            // Provider pages are polled only when no config editor is open, either every
            // ProviderRefreshInterval seconds or at once when the provider signals new content.
            // The deadline advances even when the poll is skipped.
            if (MenuState.IsProviderOpen && !MenuState.IsConfigOpen &&
                (now >= _nextProviderRefresh || MenuState.ProviderContentNotified)) {
                _nextProviderRefresh = now + ProviderRefreshInterval;
                // No rebuild happens within 0.3 s of a wheel scroll, while the left mouse button
                // is held, or while the page is still scrolling. The snapshot check runs only when
                // the pointer is idle.
                if (!IsPointerBusy(now) &&
                    MenuState.RefreshProviderSnapshotsIfChanged(includeInputValues: true)) {
                    // If the refresh closed the provider page, the menu falls back to the home
                    // page rather than re-rendering a closed provider.
                    if (MenuState.IsProviderOpen) {
                        Render(rebuildNav: false);
                    } else OpenPage("home");
                }
            }

            // The back key resolves in priority order: an open prompt is cancelled, a focused or
            // just-unfocused input is deactivated, and otherwise the menu navigates back through
            // Guard.
            if (InputBindings.IsPressed("openacai.ui.back")) {
                if (_pendingLeave != null) ResolvePrompt(PromptChoice.Cancel);
                else if (inputBusy) {
                    focused?.DeactivateInputField(false);
                    _inputWasFocused = false;
                } else Guard(NavigateBack);
            }
        }

        /// <summary>
        /// For callers closing the menu from outside. When visible, the close waits behind the
        /// unsaved-changes prompt; when hidden, it runs at once.
        /// </summary>
        internal static void GuardClose(Action close)
        {
            if (_visible) Guard(close);
            else close.Invoke();
        }

        /// <summary>
        /// Reopens the menu after live controls were shown elsewhere. Without a page key, it
        /// returns to the mod page of the config being edited, or to the last page when no config
        /// was open.
        /// </summary>
        internal static void ResumeConfig(string pageKey = null)
        {
            try {
                RequireEventSystem();
                EnsureCreated();
                if (!_created) {
                    FailPresent();
                    return;
                }
                // Read before CloseConfigEditor, which closes the config in MenuState.
                ModInventoryEntry entry = MenuState.ConfigEntry;
                CloseConfigEditor();
                MenuState.Open(pageKey ??
                    (entry != null ? MenuKeys.Mod(entry) : MenuState.ViewState.LastPage));
                Present();
            } catch (Exception error) {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Native Dortelio Mods menu could not reopen after live controls: " +
                    error.Message);
                FailPresent();
            }
        }

        /// <summary>
        /// The saved return selection belongs to the unloading scene, so it is dropped before Hide,
        /// which keeps RestoreSelection from reselecting it.
        /// </summary>
        internal static void OnSceneUnloaded(int handle)
        {
            if (handle != _ownerSceneHandle) return;
            _returnSelection = null;
            if (_visible) Hide();
            _ownerSceneHandle = 0;
        }

        /// <summary>
        /// CaptureSelection runs before the root is activated so the game's own selection is
        /// recorded; it does nothing if the menu is already visible. Geometry is reapplied on every
        /// present, so resolution changes take effect. Focus then goes to the selected nav row, or
        /// to BACK.
        /// </summary>
        private static void Present()
        {
            CaptureSelection();
            ApplyGeometry();
            _root.SetActive(true);
            _visible = true;
            _result = null;
            _hints.Set(KeyHints());
            Render(rebuildNav: true);
            _restorePending = true;
            Select(_nav.FindKey(MenuState.ViewState.SelectedNavKey)?.Button ?? _back);
        }

        /// <summary>
        /// The pointer counts as busy within 0.3 s of the last wheel event, while the left button
        /// is held, or while the page scroll is still moving.
        /// </summary>
        private static bool IsPointerBusy(float now)
        {
            return now - MenuScroll.LastWheelTime < 0.3f ||
                   Input.GetMouseButton(0) ||
                   _pageScroll.IsMoving;
        }

        /// <summary>
        /// When there are no unsaved config edits, proceed runs immediately. Otherwise it is parked
        /// in _pendingLeave, the current selection is remembered, and the prompt opens with SAVE
        /// focused. A second call while the prompt is open is dropped, not queued.
        /// </summary>
        private static void Guard(Action proceed)
        {
            if (_pendingLeave != null) return;
            if (!MenuState.IsConfigDirty) {
                proceed.Invoke();
                return;
            }
            _pendingLeave = proceed;
            EventSystem current = EventSystem.current;
            _promptReturn = current != null ? current.currentSelectedGameObject : null;
            _promptMessage.Set(
                (MenuState.ConfigEntry.DisplayName ?? "This mod") +
                " has config edits that are not saved yet. Save them to disk first, or discard them?");
            _prompt.SetActive(true);
            Select(_promptSave);
            UiState.SetTooltip("UNSAVED - Save or discard the config edits, or cancel to keep editing.");
        }

        /// <summary>
        /// The prompt is closed before acting, so proceed runs with no pending leave and can call
        /// Guard again. Discard reverts, then proceeds. Save proceeds only when SaveConfig reports
        /// success. Cancel, or a failed save, restores the remembered focus when it is still
        /// active, or else falls back to EnsureSelection.
        /// </summary>
        private static void ResolvePrompt(PromptChoice choice)
        {
            Action proceed = _pendingLeave;
            GameObject returnObject = _promptReturn;
            ClosePrompt();
            if (proceed == null) return;

            if (choice == PromptChoice.Discard) RevertConfig();
            else if (choice == PromptChoice.Cancel || !SaveConfig()) {
                Selectable target = returnObject != null && returnObject.activeInHierarchy
                    ? returnObject.GetComponent<Selectable>() : null;
                if (target != null) Select(target);
                else EnsureSelection();
                return;
            }
            proceed.Invoke();
        }

        private static void ClosePrompt()
        {
            _pendingLeave = null;
            _promptReturn = null;
            if (_prompt != null && _prompt.activeSelf) _prompt.SetActive(false);
        }

        /// <summary>
        /// Back has three levels: an open config editor closes without rebuilding the nav;
        /// otherwise MenuState's page history steps back with a full rebuild; when there is no
        /// history left, the menu hides.
        /// </summary>
        private static void NavigateBack()
        {
            if (MenuState.IsConfigOpen) {
                CloseConfigEditor();
                _result = null;
                Render(rebuildNav: false);
            } else if (MenuState.Back()) {
                _result = null;
                Render(rebuildNav: true);
            } else Hide();
        }

        /// <summary>
        /// Clears the last result so an old status line does not carry over to the new page.
        /// </summary>
        private static void OpenPage(string pageKey)
        {
            CloseConfigEditor();
            MenuState.Open(pageKey);
            _result = null;
            Render(rebuildNav: true);
        }

        private static void SetFilter(string filterProviderId)
        {
            MenuState.SetFilter(filterProviderId);
            Render(rebuildNav: true);
        }

        /// <summary>
        /// Rescans through MenuState, rebuilds everything, and then shows the change summary as the
        /// status.
        /// </summary>
        private static void Refresh()
        {
            MenuState.Refresh(out string changed);
            Render(rebuildNav: true);
            SetStatus(changed);
        }

        /// <summary>
        /// rebuildNav false skips the nav list and chips; it is used when only page content or
        /// chrome changed. Relink always runs last, because it reads the views, chip buttons, jump
        /// count and config button visibility that the earlier steps set.
        /// </summary>
        private static void Render(bool rebuildNav)
        {
            ModInventoryEntry entry = MenuState.ConfigEntry;
            // The active chip's view name goes into the timing detail and into the UiState list
            // detail, for example "list:" plus that name.
            string chip = MenuViewBuilder.ChipViewName(MenuViewBuilder.ActiveChip());
            using var timing = Timings.Measure(
                "ui.mods-menu.native",
                entry != null ? "rebuild-config" : "rebuild-list",
                entry != null ? entry.DisplayName ?? "none" : chip);
            if (rebuildNav) {
                RenderNav();
                RenderChips();
            }
            RenderPage();
            RenderChrome();
            Relink();
            // Reports config or list state to UiState. In the list case the config view is
            // explicitly reported hidden, so the config report never outlives the editor.
            if (entry != null) {
                UiState.MarkVisible(
                    "openacai.ui.mods",
                    "Mods Menu",
                    "native-menu",
                    "config",
                    ThemeDetail("Native Dortelio mod config view is visible."));
                UiState.MarkVisible(
                    "openacai.ui.modConfig",
                    "Mod Config",
                    "native-menu",
                    ConfigPagePrefix + (entry.DisplayName ?? "none"),
                    MenuState.ConfigStatus ?? "Native mod config editor is visible.");
            } else {
                UiState.MarkVisible(
                    "openacai.ui.mods",
                    "Mods Menu",
                    "native-menu",
                    "list:" + chip,
                    ThemeDetail("Native Dortelio mods list is visible."));
                UiState.MarkHidden(
                    "openacai.ui.modConfig",
                    "Mod Config",
                    "native-menu",
                    "closed",
                    "No mod config is open.");
            }
        }

        private static void RenderNav()
        {
            // The remembered selected key decides which nav row gets the selected backing.
            _nav.Bind(MenuViewBuilder.BuildNav(), MenuState.ViewState.SelectedNavKey);
        }

        /// <summary>
        /// Counts are recomputed on every rebuild by filtering the whole inventory per chip. For
        /// example, a chip whose filter matches 4 entries reads as its tab label, two spaces, then
        /// "4". Colours are rewritten only when a chip's active state changes; because Chip.Active
        /// starts null, the first pass paints every chip.
        /// </summary>
        private static void RenderChips()
        {
            ModInventoryEntry[] entries = MenuState.Inventory?.Entries;
            string active = MenuViewBuilder.ActiveChip();
            foreach (Chip chip in _chips) {
                string count = MenuState.FilterEntries(entries, chip.Id).Length.ToString(
                    CultureInfo.InvariantCulture);
                chip.Label.Set(MenuState.TabLabel(MenuState.TabIndex(chip.Id)) + "  " + count);
                bool isActive = string.Equals(chip.Id, active, StringComparison.OrdinalIgnoreCase);
                if (chip.Active == isActive) continue;
                chip.Active = isActive;
                chip.Button.image.color = isActive
                    ? ActiveButtonColor : MenuWidgets.ButtonColor;
                // Inactive chips use the theme's inactive option colour when the theme supplies
                // option colours, and the muted text colour otherwise.
                chip.Label.SetColor(isActive
                    ? MenuWidgets.TextColor
                    : MenuTheme.HasOptionColors
                        ? MenuTheme.InactiveColor : MenuWidgets.MutedColor);
            }
        }

        /// <summary>
        /// A page is structural when its key differs from the one bound before. The old page's
        /// scroll is then saved, and the new page's scroll is restored after a forced layout
        /// rebuild. A re-render of the same key keeps the live scroll position, so rows can refresh
        /// without the page jumping.
        /// </summary>
        private static void RenderPage()
        {
            ModInventoryEntry entry = MenuState.ConfigEntry;
            MenuPage page = entry != null ? BuildConfigPage(entry) : MenuViewBuilder.BuildPage();
            bool structural =
                !string.Equals(page.Key, _renderedPageKey, StringComparison.Ordinal);
            // Skipped on the first render after Hide, when no page is bound.
            if (structural && _renderedPageKey != null) _pageScroll.Save(_renderedPageKey);
            _currentPage = page;
            _page.Bind(page);
            _breadcrumb.Set(MenuViewBuilder.Breadcrumb(page, entry));
            UpdateRawEditor();
            UpdateJumpBar();
            UpdatePaneFooter();
            if (structural) {
                _renderedPageKey = page.Key;
                // Layout is rebuilt immediately so Restore sees the new page's final content
                // height rather than the previous page's.
                LayoutRebuilder.ForceRebuildLayoutImmediate(
                    _paneFooter.parent.Cast<RectTransform>());
                _pageScroll.Restore(page.Key);
            }
            // Rebinding can deactivate the selected row; this moves focus back into the menu when
            // that happened.
            EnsureSelection();
        }

        /// <summary>
        /// The config buttons show only when the open config can be saved. The FRIENDLY and TEXT
        /// highlight is updated only while editing, so it may hold an old state while hidden and is
        /// repainted when editing resumes with a different mode.
        /// </summary>
        private static void RenderChrome()
        {
            // The status line is built from the current inventory plus a fixed build label string.
            _statusLine.Set(MenuText.StatusLine(MenuState.Inventory, "0.4.2-net11-preview"));
            bool editing = MenuState.ConfigCanSave;
            if (_configShown != editing) {
                _configShown = editing;
                _configButtons.gameObject.SetActive(editing);
            }
            bool friendly = MenuState.FriendlyMode;
            if (editing && _friendlyShown != friendly) {
                _friendlyShown = friendly;
                _friendlyButton.image.color = friendly
                    ? ActiveButtonColor : MenuWidgets.ButtonColor;
                _textButton.image.color = friendly
                    ? MenuWidgets.ButtonColor : ActiveButtonColor;
            }
            UpdateUnsaved();
        }

        /// <summary>
        /// The page's own FooterStatus takes precedence over the last action result. For example,
        /// with an empty FooterStatus and _result "REVERT - ...", the footer shows the revert
        /// message.
        /// </summary>
        private static void UpdatePaneFooter()
        {
            string status = _currentPage?.FooterStatus;
            string line = string.IsNullOrWhiteSpace(status) ? _result : status;
            _paneStatus.Set(line);
            // The footer owns its space until something actually occupies it, so a
            // session that never touches a provider gets its content area back.
            bool wanted = !string.IsNullOrWhiteSpace(line) || MenuState.ConfigCanSave;
            if (_paneFooterShown == wanted) return;
            _paneFooterShown = wanted;
            _paneFooter.gameObject.SetActive(wanted);
            // Showing or hiding the footer changes the viewport height, so layout is rebuilt and
            // the selected row is scrolled back into view. This is skipped while the mouse button
            // is held.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_paneFooter.parent.Cast<RectTransform>());
            EventSystem current = EventSystem.current;
            GameObject selected = current != null ? current.currentSelectedGameObject : null;
            RowView view = selected != null && !Input.GetMouseButton(0)
                ? _page.FindView(selected) : null;
            if (view != null) _pageScroll.ScrollIntoView(view.Root);
        }

        /// <summary>
        /// Stores the text as the last result before refreshing the footer, so UpdatePaneFooter can
        /// show it when the page has no FooterStatus.
        /// </summary>
        private static void SetStatus(string text)
        {
            _result = text;
            // The tooltip panel is the one channel everyone reads; result lines also
            // land in the pane footer so the reason shows without hovering.
            UiState.SetTooltip(text);
            UpdatePaneFooter();
        }

        /// <summary>
        /// Blank text is ignored, so rows without a tooltip leave the previous tooltip showing
        /// instead of clearing it.
        /// </summary>
        private static void PublishTooltip(string text)
        {
            if (!string.IsNullOrWhiteSpace(text)) UiState.SetTooltip(text);
        }

        /// <summary>
        /// PageView calls this with the row and its new value. The return value says whether the
        /// action was accepted; it is false for a failed setting or config apply, a rejected input,
        /// a command row that is not a Run control, or a provider that is no longer open. Friendly
        /// config rows are checked first and never reach the intent switch.
        /// </summary>
        private static bool OnRowIntent(MenuRow row, string value)
        {
            if (_friendlyRows.TryGetValue(row.Key, out ConfigSettingSnapshot friendly)) {
                EditFriendly(row, friendly, value);
                return true;
            }
            MenuIntent intent = row.Intent;
            switch (intent.Kind) {
                case MenuIntentKind.Open:
                    OpenPage(intent.Key);
                    PublishTooltip(row.Tooltip);
                    break;
                case MenuIntentKind.SetFilter:
                    SetFilter(intent.Key);
                    PublishTooltip(row.Tooltip);
                    break;
                case MenuIntentKind.Expand:
                case MenuIntentKind.Collapse:
                    // Expand and Collapse share one branch; the flag is true only for Collapse.
                    MenuState.SetCollapsed(intent.Key, intent.Kind == MenuIntentKind.Collapse);
                    Render(rebuildNav: false);
                    break;
                case MenuIntentKind.ApplySetting: {
                    // Setting rows act only on the provider currently open. A row left over from
                    // another provider returns false without changing state.
                    if (!IsOpenProvider(intent.ProviderId)) return false;
                    bool applied = MenuState.ApplySetting(
                        intent.Scope, intent.Key, value ?? "", out string status);
                    Render(rebuildNav: false);
                    SetStatus(status);
                    return applied;
                }
                case MenuIntentKind.ApplyConfigValue: {
                    bool applied = MenuState.ApplyConfigValue(
                        intent.ProviderId, intent.Key, value ?? "", out string status);
                    Render(rebuildNav: false);
                    SetStatus(status);
                    return applied;
                }
                // When the open provider rejects the input, snapshots including input values are
                // pulled again and the page re-renders, so the field shows the provider's value
                // instead of the rejected text.
                case MenuIntentKind.SetInput:
                    if (IsOpenProvider(intent.ProviderId) &&
                        !MenuState.SetInput(intent.ProviderId, intent.Scope, intent.FieldId, value ?? "")) {
                        MenuState.RefreshProviderSnapshotsIfChanged(includeInputValues: true);
                        Render(rebuildNav: false);
                        return false;
                    }
                    break;
                case MenuIntentKind.RunCommand: {
                    // Only rows rendered as Run controls can run commands, and only on the open
                    // provider.
                    if (row.Control.Kind != MenuControlKind.Run ||
                        !IsOpenProvider(intent.ProviderId)) return false;
                    MenuState.RunCommand(intent.CommandId, out string status);
                    Render(rebuildNav: false);
                    SetStatus(status);
                    break;
                }
                case MenuIntentKind.OpenConfigFile:
                    // An id with no matching entry makes OpenConfig return without changing
                    // anything.
                    OpenConfig(MenuState.FindEntry(intent.EntryId));
                    break;
                case MenuIntentKind.OpenLiveSettings:
                    // Opening live settings or mod actions leaves the config editor, so both go
                    // through Guard and wait behind the unsaved prompt.
                    Guard(() => OpenLiveControls(intent.EntryId, MenuController.OpenLiveSettings));
                    break;
                case MenuIntentKind.OpenModActions:
                    Guard(() => OpenLiveControls(intent.EntryId, MenuController.OpenModActions));
                    break;
            }
            return true;
        }

        private static bool IsOpenProvider(string providerId)
        {
            return string.Equals(
                MenuState.ProviderEntry?.Id, providerId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clicking a group row only folds it, so it re-renders and relinks the nav without Guard,
        /// because the open page does not change. Any other item may leave the page and is guarded.
        /// </summary>
        private static void OnNavClick(NavRow row)
        {
            MenuNavItem item = row.Item;
            if (item.Kind == MenuNavKind.Group) {
                MenuState.SetCollapsed(item.Key, !item.Collapsed);
                RenderNav();
                Relink();
                return;
            }
            Guard(() => OpenNavItem(item));
        }

        private static void OpenNavItem(MenuNavItem item)
        {
            // MenuState may treat the click as a fold of the item; in that case only the nav
            // re-renders and no page opens.
            if (MenuState.FoldNavItem(item)) {
                RenderNav();
                Relink();
            } else OpenPage(item.Target);
        }

        /// <summary>
        /// Any previous config is closed first, so its friendly rows and drafts cannot route into
        /// the new one. The nav is not rebuilt because the nav list does not change.
        /// </summary>
        private static void OpenConfig(ModInventoryEntry entry)
        {
            if (entry == null) return;
            CloseConfigEditor();
            MenuState.OpenConfig(entry, MaxConfigEditorBytes);
            Render(rebuildNav: false);
        }

        /// <summary>
        /// The config editor closes before the attempt. The page re-renders and shows the status
        /// only when MenuController reports that the live controls opened.
        /// </summary>
        private static void OpenLiveControls(string entryId, Action open)
        {
            CloseConfigEditor();
            if (MenuController.OpenLiveControlsFor(entryId, open, out string status)) {
                Render(rebuildNav: false);
                SetStatus(status);
            }
        }

        /// <summary>
        /// Clearing the friendly row map here keeps OnRowIntent from routing a value to a setting
        /// of a config that is no longer open.
        /// </summary>
        private static void CloseConfigEditor()
        {
            MenuState.CloseConfig();
            _friendlyRows.Clear();
        }

        /// <summary>
        /// Picks one of four bodies: a notice when the entry has no config path, MenuState's status
        /// when the config cannot be saved, a raw-text notice in TEXT mode (the editor itself is
        /// attached by UpdateRawEditor), or friendly sections. The friendly row map is rebuilt on
        /// every call.
        /// </summary>
        private static MenuPage BuildConfigPage(ModInventoryEntry entry)
        {
            string pageKey = ConfigPagePrefix + MenuKeys.EntryId(entry);
            var sections = new List<MenuSection>();
            _friendlyRows.Clear();

            if (!entry.HasConfig || string.IsNullOrWhiteSpace(entry.ConfigPath)) {
                sections.Add(NoticeSection(
                    pageKey,
                    "No file-backed config was detected for this mod. Some RedLoader mods register live settings only after they are hosted."));
            } else if (!MenuState.ConfigCanSave) {
                sections.Add(NoticeSection(pageKey, MenuState.ConfigStatus));
            } else if (!MenuState.FriendlyMode) {
                sections.Add(NoticeSection(
                    pageKey,
                    "Raw config text. SAVE writes it to disk exactly as shown."));
            } else {
                AddFriendlySections(pageKey, sections);
            }

            return new MenuPage {
                Key = pageKey,
                Kind = MenuPageKind.Mod,
                Title = entry.DisplayName,
                Meta = MenuText.ConfigFileMeta(entry),
                Sections = MenuViewBuilder.Fold(MenuState.ViewState, sections),
                FooterStatus = MenuState.ConfigStatus
            };
        }

        /// <summary>
        /// Groups consecutive settings that share a section name, compared case-insensitively. For
        /// example, sections A, A, B, A give three sections with keys ending "section:0:A",
        /// "section:1:B" and "section:2:A". A name that reappears later starts a new section, and
        /// the running count keeps the keys distinct. A blank name is titled "General".
        /// </summary>
        private static void AddFriendlySections(string pageKey, List<MenuSection> sections)
        {
            ConfigSettingSnapshot[] settings = MenuState.FriendlySettings;
            if (settings.Length == 0) {
                sections.Add(NoticeSection(
                    pageKey,
                    "No simple key/value settings were detected. Switch to TEXT for this config file."));
                return;
            }

            List<MenuRow> currentRows = null;
            string currentSection = null;
            foreach (ConfigSettingSnapshot setting in settings) {
                if (currentRows == null || !string.Equals(currentSection, setting.Section, StringComparison.OrdinalIgnoreCase)) {
                    currentSection = setting.Section;
                    currentRows = new List<MenuRow>();
                    sections.Add(new MenuSection {
                        Key = pageKey + "/section:" + sections.Count.ToString(CultureInfo.InvariantCulture) + ":" + currentSection,
                        Title = string.IsNullOrWhiteSpace(currentSection) ? "General" : currentSection,
                        Rows = currentRows
                    });
                }
                currentRows.Add(FriendlyRow(setting));
            }
        }

        /// <summary>
        /// A value counts as boolean when it parses as one and is neither "0" nor "1". So "true"
        /// becomes a toggle, while "1" stays an integer input. Any unsaved draft for the setting's
        /// line replaces the file value, so edits survive re-renders.
        /// </summary>
        private static MenuRow FriendlyRow(ConfigSettingSnapshot setting)
        {
            string key = FriendlyRowPrefix + setting.LineIndex.ToString(CultureInfo.InvariantCulture) + "/" + setting.Key;
            string label = FriendlyLabel(setting.Key);
            string raw = setting.Value?.Trim();
            bool boolean = raw != "0" && raw != "1" &&
                LoaderConfig.TryParseBoolean(raw, out _);
            // Registered under the row key so OnRowIntent can send this row's edits to
            // EditFriendly.
            _friendlyRows[key] = setting;
            return new MenuRow {
                Key = key,
                Kind = boolean ? MenuRowKind.Toggle : MenuRowKind.Input,
                Label = label,
                Value = MenuState.TryGetFriendlyDraft(setting.LineIndex, out string draft) ? draft : setting.Value,
                Detail = setting.Tooltip,
                Tooltip = label + " - " + (string.IsNullOrWhiteSpace(setting.Tooltip)
                    ? "Config setting from this mod." : setting.Tooltip),
                Control = boolean
                    ? new MenuControl { Kind = MenuControlKind.Toggle, Editable = true, ValueKind = "boolean" }
                    : FriendlyInput(raw)
            };
        }

        /// <summary>
        /// A number edit is offered only when the text parses as a number and has no e, E or +. It
        /// is an integer with step 1 when there is no '.', and a number with step 0.1 otherwise.
        /// For example, "-4" becomes an integer, "2.5" a number, and "1e3" or "+5" a text field.
        /// </summary>
        private static MenuControl FriendlyInput(string value)
        {
            if (!MenuText.TryParseNumber(value, out double number) ||
                value.IndexOfAny(NonPlainNumberMarks) >= 0) {
                return new MenuControl {
                    Kind = MenuControlKind.InputLive,
                    Editable = true,
                    ValueKind = "text"
                };
            }
            bool integer = value.IndexOf('.') < 0;
            return new MenuControl {
                Kind = MenuControlKind.InputLive,
                Editable = true,
                ValueKind = integer ? "integer" : "number",
                Step = integer ? 1.0 : 0.1
            };
        }

        /// <summary>
        /// For a toggle, an unparsable value counts as disabled. When the new state equals the
        /// file's original, the original text is stored as the draft, for example "True" rather
        /// than the incoming spelling, so the draft matches the file. Text inputs store the draft
        /// and only update the UNSAVED badge, with no re-render, so the field being typed in is not
        /// rebound.
        /// </summary>
        private static void EditFriendly(MenuRow row, ConfigSettingSnapshot setting, string value)
        {
            bool toggle = row.Control.Kind == MenuControlKind.Toggle;
            bool enabled = toggle && LoaderConfig.TryParseBoolean(value, out bool parsed) && parsed;
            bool unchanged = toggle &&
                LoaderConfig.TryParseBoolean(setting.Value?.Trim(), out bool original) &&
                original == enabled;
            MenuState.SetFriendlyDraft(setting, unchanged ? setting.Value : value);
            if (!toggle) {
                UpdateUnsaved();
                return;
            }
            Render(rebuildNav: false);
            PublishTooltip(FriendlyLabel(setting.Key) + " - " + (enabled ? "Enabled." : "Disabled."));
        }

        /// <summary>
        /// Does nothing when no config is open or the mode is unchanged, which avoids a redundant
        /// render from repeated clicks.
        /// </summary>
        private static void SetFriendlyMode(bool friendly)
        {
            if (!MenuState.IsConfigOpen || MenuState.FriendlyMode == friendly) return;
            MenuState.SetFriendlyMode(friendly);
            Render(rebuildNav: false);
        }

        /// <summary>
        /// SaveConfig is handed an inventory refresh to run. The nav is rebuilt only when the save
        /// succeeded, because only then can the inventory have changed. The boolean result is what
        /// lets the unsaved prompt continue or stay.
        /// </summary>
        private static bool SaveConfig()
        {
            ModInventoryEntry entry = MenuState.ConfigEntry;
            if (entry == null || !entry.HasConfig || string.IsNullOrWhiteSpace(entry.ConfigPath)) {
                SetStatus("SAVE - No config file is selected.");
                return false;
            }
            bool saved = MenuState.SaveConfig(
                () => RuntimeEntryPoint.RefreshModInventory(), out string status);
            Render(rebuildNav: saved);
            SetStatus(status);
            return saved;
        }

        /// <summary>
        /// The raw editor's text is reset by hand while shown, because its contents otherwise come
        /// only from the user. Its change listener then writes back the same reverted text.
        /// </summary>
        private static void RevertConfig()
        {
            if (!MenuState.IsConfigOpen) return;
            MenuState.RevertConfig();
            if (_rawEditor != null && _rawShown) _rawEditor.text = MenuState.ConfigText ?? "";
            Render(rebuildNav: false);
            SetStatus("REVERT - Reverted unsaved config edits.");
        }

        private static void UpdateUnsaved()
        {
            // The badge shows exactly while MenuState reports unsaved edits.
            _unsaved?.SetActive(MenuState.IsConfigDirty);
        }

        /// <summary>
        /// The raw editor is created lazily the first time TEXT mode is wanted and is kept
        /// afterwards. It is parented into the page scroll content so it scrolls with the rows. Its
        /// listener ignores changes while the editor is hidden.
        /// </summary>
        private static void UpdateRawEditor()
        {
            bool wanted = MenuState.ConfigCanSave && !MenuState.FriendlyMode &&
                MenuState.ConfigEntry.HasConfig &&
                !string.IsNullOrWhiteSpace(MenuState.ConfigEntry.ConfigPath);
            if (wanted && _rawEditor == null) {
                _rawEditor = CreateRawEditor(_pageScroll.Content);
                _rawElement = _rawEditor.GetComponent<LayoutElement>();
                _rawEditor.onValueChanged.AddListener((string value) => {
                    if (_rawShown) {
                        MenuState.SetConfigText(value);
                        UpdateUnsaved();
                    }
                });
            }
            if (_rawEditor == null) return;
            if (_rawShown != wanted) {
                _rawShown = wanted;
                _rawEditor.gameObject.SetActive(wanted);
                // While the editor is shown, its rect is given to the page scroll as a wheel
                // exclusion; it is cleared when the editor hides.
                _pageScroll.WheelExclusion = wanted
                    ? _rawEditor.GetComponent<RectTransform>() : null;
                // A flexible layout element leaves the size to the layout group, so the
                // viewport height is what makes the raw editor line up with the rows.
                if (wanted) {
                    _rawEditor.text = MenuState.ConfigText ?? "";
                    // The height is the viewport minus 24, with a floor of 240. A 700-tall
                    // viewport gives 676, and a 200-tall viewport gives 240.
                    float height = Mathf.Max(240f, _pageScroll.Viewport.rect.height - 24f);
                    _rawElement.minHeight = height;
                    _rawElement.preferredHeight = height;
                }
            }
            Transform editor = _rawEditor.transform;
            // Bound rows share the same parent, so the editor is moved to the end whenever it is
            // not already last, keeping it below the notice row.
            if (wanted && editor.GetSiblingIndex() != editor.parent.childCount - 1)
                editor.SetAsLastSibling();
        }

        /// <summary>
        /// Collects sections that have a title and are not marked NoJump. The bar is wanted at
        /// three or more such sections, and the count is checked before truncating to the button
        /// pool. For example, 8 sections show the first 6 buttons, while 2 sections hide the bar
        /// and set _jumpCount to 0.
        /// </summary>
        private static void UpdateJumpBar()
        {
            _jumpSections.Clear();
            foreach (MenuSection section in _currentPage?.Sections ?? Array.Empty<MenuSection>()) {
                if (section == null || section.NoJump ||
                    string.IsNullOrWhiteSpace(section.Title)) continue;
                _jumpSections.Add(section);
            }
            bool wanted = _jumpSections.Count >= JumpBarMinSections;
            if (_jumpSections.Count > _jumpButtons.Count)
                _jumpSections.RemoveRange(_jumpButtons.Count,
                    _jumpSections.Count - _jumpButtons.Count);
            if (_jumpShown != wanted) {
                _jumpShown = wanted;
                _jumpBar.gameObject.SetActive(wanted);
            }
            _jumpCount = wanted ? _jumpSections.Count : 0;
            if (!wanted) return;
            // Buttons past the count are hidden and lose their section key, so JumpTo ignores
            // them. Labels are upper-cased titles.
            for (int i = 0; i < _jumpButtons.Count; i++) {
                JumpButton button = _jumpButtons[i];
                bool active = i < _jumpCount;
                button.SectionKey = active ? _jumpSections[i].Key : null;
                if (active) button.Label.Set(_jumpSections[i].Title.ToUpperInvariant());
                if (button.Active == active) continue;
                button.Active = active;
                button.Button.gameObject.SetActive(active);
            }
        }

        private static void JumpTo(JumpButton jump)
        {
            // Looks up the section's header view through PageView.HeaderKey. When that header is
            // not bound, the click does nothing.
            if (jump.SectionKey == null ||
                !_page.TryGetView(PageView.HeaderKey(jump.SectionKey), out RowView view)) return;
            // Scrolls the header to the top with JumpPadding above it, then focuses that header's
            // primary control.
            _pageScroll.ScrollToChild(view.Root, JumpPadding);
            Select(view.Primary);
        }

        /// <summary>
        /// Key is the page key plus "/notice", so a page has at most one notice section, and its
        /// single info row uses the notice text as its label.
        /// </summary>
        private static MenuSection NoticeSection(string pageKey, string text)
        {
            return new MenuSection {
                Key = pageKey + "/notice",
                Rows = new[] {
                    new MenuRow {
                        Key = pageKey + "/notice/text",
                        Kind = MenuRowKind.Info,
                        Label = text
                    }
                }
            };
        }

        /// <summary>
        /// Underscores and hyphens become spaces, so "max_player-count" becomes "max player count".
        /// Null or blank keys become an empty string.
        /// </summary>
        private static string FriendlyLabel(string key)
        {
            return string.IsNullOrWhiteSpace(key)
                ? ""
                : key.Replace("_", " ").Replace("-", " ");
        }

        /// <summary>
        /// Shows the currently bound key names for back and toggle, falling back to "Escape" and
        /// "F6" when a binding is missing from the snapshot.
        /// </summary>
        private static string KeyHints()
        {
            IReadOnlyDictionary<string, KeybindSnapshot> keys = InputBindings.Snapshot();
            string Key(string id, string fallback) =>
                keys.TryGetValue(id, out KeybindSnapshot binding) ? binding.KeyName : fallback;
            return Key("openacai.ui.back", "Escape") + " back     " +
                   "PgUp/PgDn page     Home/End top or bottom     " +
                   Key("openacai.mods.toggle", "F6") + " close";
        }

        private static string ThemeDetail(string detail)
        {
            // Appends the theme tier the canvas was built with to UiState detail text.
            return detail + " theme=" + _themeTier;
        }

        /// <summary>
        /// Acts only when the event system's selection changed since the last call. Select updates
        /// _lastSelected itself, so only changes the menu did not make itself reach this point. The
        /// input field is cached even for objects outside the menu, but everything after that
        /// applies only to objects inside the root. The lookup order is page row, then nav row,
        /// then chrome tooltip.
        /// </summary>
        private static void PollSelection()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject current = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (current == _lastSelected) return;
            _lastSelected = current;
            _selectedInput = current != null ? current.GetComponent<TMP_InputField>() : null;
            if (current == null || !current.transform.IsChildOf(_root.transform)) return;
            // A highlight that arrives mid-drag must not fight the user.
            bool pointerIdle = !Input.GetMouseButton(0);

            // A highlighted page row scrolls into view only while the mouse button is up, and its
            // tooltip is published either way.
            RowView row = _page.FindView(current);
            if (row != null) {
                if (pointerIdle) _pageScroll.ScrollIntoView(row.Root);
                PublishTooltip(row.Row.Tooltip);
                return;
            }
            NavRow nav = _nav.Find(current);
            if (nav != null) {
                if (pointerIdle) _navScroll.ScrollIntoView(nav.Root);
                PublishTooltip(nav.Item.Label);
                return;
            }
            if (_chromeTooltips.TryGetValue(current.GetInstanceID(), out string tooltip))
                PublishTooltip(tooltip);
        }

        /// <summary>
        /// Acts only when the selected object belongs to the menu and has become inactive. A null
        /// selection, or one outside the menu, is left alone. Focus falls back to the selected nav
        /// row, or to BACK.
        /// </summary>
        private static void EnsureSelection()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject current = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (current == null || current.activeInHierarchy || !current.transform.IsChildOf(_root.transform)) return;
            NavRow nav = _nav.FindKey(MenuState.ViewState.SelectedNavKey);
            Select(nav != null ? nav.Button : _back);
        }

        /// <summary>
        /// Updating _lastSelected and the cached input here means PollSelection sees no change, so
        /// a selection made by code does not republish a tooltip or scroll the view.
        /// </summary>
        private static void Select(Selectable selectable)
        {
            if (selectable == null) return;
            selectable.Select();
            _lastSelected = selectable.gameObject;
            _selectedInput = selectable.GetComponent<TMP_InputField>();
        }

        /// <summary>
        /// Submitting the search focuses the first nav row that is neither a group nor Home. When
        /// none matches, the selection stays where it was.
        /// </summary>
        private static void SelectFirstMatch()
        {
            foreach (NavRow row in _nav.Rows) {
                if (row.Item.Kind == MenuNavKind.Group ||
                    row.Item.Kind == MenuNavKind.Home) continue;
                Select(row.Button);
                return;
            }
        }

        /// <summary>
        /// Rebuilds the explicit navigation graph. Page rows are reached through their landing
        /// stop, which is the view's primary control, or its first stop when the primary is not
        /// found. Each fallback chain written with ?? picks the first target that currently exists,
        /// such as the first row, jump bar, raw editor, config buttons, and finally BACK.
        /// </summary>
        private static void Relink()
        {
            if (_nav == null || _page == null) return;
            _stops.Clear();
            _rowStops.Clear();
            foreach (RowView view in _page.Views) {
                // Each row's selectables are appended to _stops; rows that contribute none get no
                // RowStops entry and are skipped by navigation.
                int first = _stops.Count;
                view.CollectSelectables(_stops);
                if (_stops.Count == first) continue;
                int landing = first;
                for (int i = first; i < _stops.Count; i++) {
                    if (_stops[i] != view.Primary) continue;
                    landing = i;
                    break;
                }
                _rowStops.Add(new RowStops(first, _stops.Count - first, landing, view.UsesHorizontal));
            }

            IReadOnlyList<NavRow> nav = _nav.Rows;
            Selectable navFirst = nav.Count > 0 ? nav[0].Button : null;
            Selectable navLast = nav.Count > 0 ? nav[nav.Count - 1].Button : null;
            Selectable selectedNav = _nav.FindKey(MenuState.ViewState.SelectedNavKey)?.Button
                ?? navFirst;
            // lastChip is the first chip in the last chip row: index ((count-1)/3)*3. With 7 chips
            // that is index 6, so Up from the first nav row lands in the left column.
            Selectable lastChip = _chips.Count > 0
                ? _chips[((_chips.Count - 1) / ChipsPerRow) * ChipsPerRow].Button : _search;
            Selectable firstJump = _jumpCount > 0 ? _jumpButtons[0].Button : null;
            Selectable firstRow = _rowStops.Count > 0 ? _stops[_rowStops[0].Landing] : null;
            Selectable lastRow = _rowStops.Count > 0 ? _stops[_rowStops[_rowStops.Count - 1].Landing] : null;
            Selectable editor = _rawShown ? _rawEditor : null;
            Selectable configFirst = _configShown == true && _configStops.Length > 0
                ? _configStops[0] : null;
            // Down from the top chrome goes to the first jump button, or to REFRESH when the bar
            // is hidden. The first page row also goes up to this target.
            Selectable chromeDown = firstJump ?? _statusRefresh;

            // REFRESH is the top of the graph: Left goes to search, and Down goes into the page.
            Link(_statusRefresh, null, firstJump ?? firstRow ?? _search, _search, null);

            Link(_search, _statusRefresh,
                _chips.Count > 0 ? _chips[0].Button : navFirst, null,
                firstRow ?? firstJump ?? editor ?? configFirst);

            // The chips form a grid ChipsPerRow wide. Up from the top row goes to search, and Down
            // from the bottom row goes to the first nav row. Right from the last column, or from
            // the last chip, jumps into the page.
            for (int i = 0; i < _chips.Count; i++) {
                int column = i % ChipsPerRow;
                Button chip = _chips[i].Button;
                Selectable up = i >= ChipsPerRow ? _chips[i - ChipsPerRow].Button : _search;
                Selectable down = i + ChipsPerRow < _chips.Count
                    ? _chips[i + ChipsPerRow].Button : (navFirst ?? _back);
                Link(chip, up, down,
                    column == 0 ? null : _chips[i - 1].Button,
                    column == ChipsPerRow - 1 || i == _chips.Count - 1
                        ? (firstRow ?? firstJump ?? editor ?? configFirst) : _chips[i + 1].Button);
            }

            // Nav rows chain vertically from the last chip row down to BACK, and Right from any of
            // them enters the page.
            for (int i = 0; i < nav.Count; i++) {
                Link(nav[i].Button,
                    i == 0 ? lastChip : nav[i - 1].Button,
                    i == nav.Count - 1 ? _back : nav[i + 1].Button,
                    null, firstRow ?? firstJump ?? editor ?? configFirst);
            }

            // Jump buttons chain left and right; Left from the first goes back to the selected nav
            // row. Up goes to REFRESH, and Down goes into the page.
            for (int i = 0; i < _jumpCount; i++) {
                Link(_jumpButtons[i].Button,
                    _statusRefresh, firstRow ?? editor ?? configFirst ?? _back,
                    i == 0 ? selectedNav : _jumpButtons[i - 1].Button,
                    i + 1 < _jumpCount ? _jumpButtons[i + 1].Button : null);
            }

            // Every stop in a row shares the row's Up and Down targets: the landing stops of the
            // neighbouring rows. Rows whose view uses horizontal input get no Left or Right links,
            // leaving those keys to the control. Other rows chain their stops, and Left from the
            // first stop returns to the selected nav row.
            for (int i = 0; i < _rowStops.Count; i++) {
                RowStops row = _rowStops[i];
                Selectable up = i == 0 ? chromeDown : _stops[_rowStops[i - 1].Landing];
                Selectable down = i == _rowStops.Count - 1
                    ? (editor ?? configFirst ?? _back)
                    : _stops[_rowStops[i + 1].Landing];
                for (int k = 0; k < row.Count; k++) {
                    int slot = row.Start + k;
                    Link(_stops[slot], up, down,
                        row.Horizontal ? null : k == 0 ? selectedNav : _stops[slot - 1],
                        row.Horizontal || k == row.Count - 1 ? null : _stops[slot + 1]);
                }
            }

            // The raw editor sits between the last row and the config buttons, and Left returns to
            // the nav.
            if (editor != null) {
                Link(editor, lastRow ?? chromeDown, configFirst ?? _back,
                    selectedNav, null);
            }
            // Config buttons chain left to right; Up goes to the editor or the page, and Down goes
            // to BACK.
            if (configFirst != null) {
                for (int i = 0; i < _configStops.Length; i++) {
                    Link(_configStops[i], editor ?? lastRow ?? chromeDown, _back,
                        i == 0 ? selectedNav : _configStops[i - 1],
                        i == _configStops.Length - 1 ? null : _configStops[i + 1]);
                }
            }
            // BACK is the bottom of the graph: Up to the last nav row, and Right to the config
            // buttons, editor or last page row.
            Link(_back, navLast ?? _search, null, null, configFirst ?? editor ?? lastRow);
        }

        /// <summary>
        /// Writes explicit navigation only when the links differ from those cached for this
        /// selectable, so repeated Relink calls leave unchanged controls untouched. A null
        /// selectable is ignored; null targets mean no move in that direction.
        /// </summary>
        private static void Link(
            Selectable selectable,
            Selectable up,
            Selectable down,
            Selectable left,
            Selectable right)
        {
            if (selectable == null) return;
            var links = new NavLinks(up, down, left, right);
            if (_links.TryGetValue(selectable, out NavLinks existing) && existing.Same(links)) return;
            _links[selectable] = links;
            Navigation navigation = selectable.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = up;
            navigation.selectOnDown = down;
            navigation.selectOnLeft = left;
            navigation.selectOnRight = right;
            selectable.navigation = navigation;
        }

        /// <summary>
        /// Saves both the page offset and the nav offset under their keys. It does nothing when no
        /// page is bound, which also happens after ReleaseView.
        /// </summary>
        private static void SaveScroll()
        {
            if (_renderedPageKey == null) return;
            _pageScroll?.Save(_renderedPageKey);
            _navScroll?.Save(NavViewKey);
        }

        /// <summary>
        /// The reference width comes from the screen aspect at a height of 1080, which matches a
        /// height-matched scaler, or 1920 when the screen height is 0. For example, 2560×1080 gives
        /// an inset of 340 and a nav width of clamp(1880×0.3 = 564) = 564. 1920×1080 gives an inset
        /// of max(58, 20) = 58 and a nav width of round(1804×0.3) = 541.
        /// </summary>
        internal static void PanelGeometry(
            out float inset, out float marginY, out float navWidth)
        {
            float referenceWidth = Screen.height > 0
                ? ReferenceHeight * Screen.width / Screen.height : 1920f;
            // Below the floor the native edge margin wins: the panel grows until the
            // screen's own width is the only limit left.
            inset = Mathf.Max(PanelMarginX,
                Mathf.Round((referenceWidth - MaxPanelWidth) * 0.5f));
            marginY = PanelMarginY;
            navWidth = Mathf.Round(Mathf.Clamp(
                (referenceWidth - 2f * inset) * NavShare, MinNavWidth, MaxNavWidth));
        }

        /// <summary>
        /// Touches the panel and nav layout only when the computed values differ from those last
        /// applied.
        /// </summary>
        private static void ApplyGeometry()
        {
            PanelGeometry(out float inset, out float marginY, out float navWidth);
            if (inset != _panelInset) {
                _panelInset = inset;
                MenuWidgets.Stretch(_panel, inset, marginY, inset, marginY);
            }
            if (navWidth != _navElement.preferredWidth) {
                _navElement.minWidth = navWidth;
                _navElement.preferredWidth = navWidth;
            }
        }

        /// <summary>
        /// Reuses the existing canvas unless the theme tier changed while the menu is hidden; a
        /// visible menu is never rebuilt mid-use. A rebuild first tears down all prior widgets and
        /// state. The root persists across scene loads and stays inactive until Present.
        /// </summary>
        private static void EnsureCreated()
        {
            if (_created && _root != null && (_visible || _themeTier == MenuTheme.TierName)) return;
            using var timing = Timings.Measure(
                "ui.mods-menu.native", "create", "initial canvas");
            ReleaseView();
            _themeTier = MenuTheme.TierName;
            _root = new GameObject("OpenACAI Native Mods Menu");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.SetActive(false);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 4600;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, ReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales purely by screen height, which is the assumption
            // PanelGeometry makes when it derives the reference width.
            scaler.matchWidthOrHeight = 1f;
            _root.AddComponent<GraphicRaycaster>();
            AddInputState(_root);

            Image shade = MenuWidgets.CreateImage("Shade", _root.transform, ShadeColor);
            MenuWidgets.Stretch(shade.rectTransform, 0, 0, 0, 0);
            // The full-screen shade takes raycasts, so clicks do not reach anything beneath the
            // menu.
            shade.raycastTarget = true;

            Image panelImage = MenuWidgets.CreateImage(
                "NativeOptionsPanelClone", _root.transform, Color.clear);
            _panel = panelImage.rectTransform;
            MenuTheme.ApplyPanelBackground(panelImage);
            var layout = panelImage.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(28, 28, 0, 0);
            layout.spacing = 4f;
            layout.childControlWidth = layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            CreateHeader(panelImage.transform);
            CreateStatusStrip(panelImage.transform);
            CreateBody(panelImage.transform);
            CreateFooter(panelImage.transform);
            CreatePrompt(_root.transform);
            _created = true;
        }

        /// <summary>
        /// Attaches cursor and UI-only input-map state components to the root. If either component
        /// cannot be added, the failure is logged and the menu is built without it.
        /// </summary>
        private static void AddInputState(GameObject root)
        {
            try {
                var cursor = root.AddComponent<InputCursorState>();
                cursor._enabled = true;
                cursor._hardwareCursor = true;
                cursor._priority = 100;
                root.AddComponent<InputActionMapState>()._applyState = InputState.UIOnly;
            } catch (Exception error) {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Mods menu cursor and input state are unavailable: " + error.Message);
            }
        }

        private static void CreateHeader(Transform parent)
        {
            // The heading has a fixed 240 width, and the breadcrumb fills the rest of the header,
            // right-aligned.
            RectTransform band = Band(parent, "Header", 76f, backed: false);
            MenuLabel heading = MenuLabel.Create(band, "Heading", 30f, MenuWidgets.TextColor, bold: true);
            heading.Set("MODS");
            MenuWidgets.Fixed(heading.Text.gameObject, 240f, 0f);
            _breadcrumb = MenuLabel.Create(band, "Breadcrumb", 16f, MenuWidgets.MutedColor);
            // Rich text is off so page titles and mod names are shown literally.
            _breadcrumb.Text.richText = false;
            _breadcrumb.Text.alignment = TextAlignmentOptions.MidlineRight;
            MenuWidgets.Flexible(_breadcrumb.Text.gameObject, 1f);
        }

        private static void CreateStatusStrip(Transform parent)
        {
            RectTransform band = Band(parent, "StatusStrip", 40f, backed: true);
            _statusLine = MenuLabel.Create(band, "Status", 14f, MenuWidgets.MutedColor);
            MenuWidgets.Flexible(_statusLine.Text.gameObject, 1f);
            _statusRefresh = MenuWidgets.CreateButton(band, "REFRESH", 140f, out _);
            // REFRESH rescans and re-renders; its tooltip goes into the chrome tooltip table.
            Wire(_statusRefresh, () => Refresh(), RefreshTooltip);
        }

        /// <summary>
        /// The nav pane gets its width from ApplyGeometry and never flexes, while the page pane
        /// takes all remaining width. In the nav pane, search and chips sit above a scroll that
        /// fills the rest. In the page pane, the jump bar, page scroll and footer are stacked top
        /// to bottom.
        /// </summary>
        private static void CreateBody(Transform parent)
        {
            RectTransform body = MenuWidgets.CreateRect("Body", parent);
            var layout = body.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 16f;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = false;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = true;
            body.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;

            RectTransform nav = Pane(body, "NavPane", backed: true);
            _navElement = nav.gameObject.AddComponent<LayoutElement>();
            _navElement.flexibleWidth = 0f;
            _search = MenuWidgets.CreateInput(nav, false, "Search mods and pages");
            // The text is restored before the listener is attached, so restoring the saved search
            // does not trigger a render.
            _search.text = MenuState.ViewState.SearchText ?? "";
            // The search term is stored even while hidden, but the nav re-renders and relinks only
            // while visible.
            _search.onValueChanged.AddListener((string value) => {
                MenuState.SetSearch(value);
                if (!_visible) return;
                RenderNav();
                Relink();
            });
            _search.onSubmit.AddListener((_) => SelectFirstMatch());
            _chromeTooltips[_search.gameObject.GetInstanceID()] =
                "SEARCH - Filter mods and pages by name, ID, author, source, or setting.";
            CreateChips(nav);
            _navScroll = MenuScroll.Create(nav, "NavScroll", MenuScroll.NavPitch, primary: true);
            Grow(_navScroll.Root);
            _nav = new NavView(_navScroll.Content, OnNavClick);

            RectTransform pane = Pane(body, "PagePane", backed: false);
            MenuWidgets.Flexible(pane.gameObject, 1f);
            CreateJumpBar(pane);
            _pageScroll = MenuScroll.Create(pane, "PageScroll", MenuScroll.PagePitch, primary: true);
            _pageScroll.Primary = true;
            Grow(_pageScroll.Root);
            _page = new PageView(_pageScroll.Content, OnRowIntent);
            // The pane footer carries the status line and the config buttons; UpdatePaneFooter
            // shows it only when needed.
            RectTransform footer = Band(pane, "PaneFooter", 52f, backed: true);
            _paneFooter = footer;
            _paneStatus = MenuLabel.Create(footer, "Status", 15f, MenuWidgets.MutedColor);
            _paneStatus.Text.richText = false;
            MenuWidgets.Flexible(_paneStatus.Text.gameObject, 1f);

            _configButtons = MenuWidgets.CreateRect("ConfigButtons", footer);
            var configLayout = _configButtons.gameObject.AddComponent<HorizontalLayoutGroup>();
            configLayout.spacing = 8f;
            configLayout.childAlignment = TextAnchor.MiddleRight;
            configLayout.childControlWidth = true;
            configLayout.childForceExpandWidth = false;
            configLayout.childControlHeight = true;
            configLayout.childForceExpandHeight = false;

            _friendlyButton = MenuWidgets.CreateButton(_configButtons, "FRIENDLY", 150f, out _);
            Wire(_friendlyButton, () => SetFriendlyMode(true),
                "FRIENDLY - Use a guided key/value editor generated from the config file.");
            _textButton = MenuWidgets.CreateButton(_configButtons, "TEXT", 110f, out _);
            Wire(_textButton, () => SetFriendlyMode(false),
                "TEXT - Show the raw config text for advanced edits.");
            _unsaved = MenuLabel.Create(_configButtons, "Unsaved", 14f, MenuWidgets.ToneColor(MenuTone.Warn), bold: true);
            _unsaved.Set("UNSAVED");
            _unsaved.Text.alignment = TextAlignmentOptions.Center;
            MenuWidgets.Fixed(_unsaved.Text.gameObject, 100f, 0f);
            _unsaved.SetActive(false);
            Button save = MenuWidgets.CreateButton(_configButtons, "SAVE", 110f, out _);
            Wire(save, () => SaveConfig(), "SAVE - Write the current config edits to disk.");
            Button revert = MenuWidgets.CreateButton(_configButtons, "REVERT", 130f, out _);
            Wire(revert, RevertConfig, "REVERT - Discard unsaved edits and reload the last opened text.");
            // This array must list the same buttons as the row above, in screen order, because
            // Relink chains them in that order.
            _configStops = new Selectable[] { _friendlyButton, _textButton, save, revert };
            _configButtons.gameObject.SetActive(false);
            _configShown = false;
        }

        /// <summary>
        /// Builds the whole jump button pool up front. Each click closure captures its own
        /// JumpButton, whose SectionKey UpdateJumpBar rewrites on every page.
        /// </summary>
        private static void CreateJumpBar(Transform parent)
        {
            _jumpBar = Band(parent, "JumpBar", ChipHeight, backed: false);
            var layout = _jumpBar.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            for (int i = 0; i < MaxJumpButtons; i++) {
                Button button = MenuWidgets.CreateButton(_jumpBar, "", 0f, out MenuLabel label);
                LayoutElement slot = MenuWidgets.Flexible(button.gameObject, 1f);
                slot.minHeight = ChipHeight;
                slot.preferredHeight = ChipHeight;
                label.Text.fontSize = 14f;
                JumpButton jump = new JumpButton(button, label);
                Wire(button, () => JumpTo(jump), "JUMP - Scroll the page to this section.");
                _jumpButtons.Add(jump);
            }
            _jumpBar.gameObject.SetActive(false);
            _jumpShown = false;
        }

        /// <summary>
        /// Starts a new horizontal row rect every ChipsPerRow chips, so the grid Relink assumes
        /// matches what is on screen. Each chip's click closure captures its own filter id.
        /// </summary>
        private static void CreateChips(Transform parent)
        {
            RectTransform chips = MenuWidgets.CreateRect("FilterChips", parent);
            var column = chips.gameObject.AddComponent<VerticalLayoutGroup>();
            column.spacing = 6f;
            column.childControlWidth = column.childForceExpandWidth = true;
            column.childControlHeight = true;
            column.childForceExpandHeight = false;

            RectTransform row = null;
            for (int i = 0; i < MenuViewBuilder.FilterChips.Length; i++) {
                if (i % ChipsPerRow == 0) {
                    row = MenuWidgets.CreateRect("ChipRow", chips);
                    var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
                    layout.spacing = 6f;
                    layout.childControlWidth = true;
                    layout.childForceExpandWidth = false;
                    layout.childControlHeight = true;
                    layout.childForceExpandHeight = false;
                }
                string id = MenuViewBuilder.FilterChips[i];
                Button chip = MenuWidgets.CreateButton(row, "", 0f, out MenuLabel label);
                LayoutElement slot = MenuWidgets.Flexible(chip.gameObject, 1f);
                slot.minHeight = ChipHeight;
                slot.preferredHeight = ChipHeight;
                label.Text.fontSize = 14f;
                Wire(chip, () => SetFilter(id), MenuState.TabTooltip(MenuState.TabIndex(id)));
                _chips.Add(new Chip(id, chip, label));
            }
        }

        private static void CreateFooter(Transform parent)
        {
            RectTransform band = Band(parent, "Footer", 84f, backed: false);
            _back = MenuWidgets.CreateButton(band, "BACK", 160f, out _);
            Wire(_back, () => Guard(NavigateBack), "BACK - Return to the previous menu.");
            _hints = MenuLabel.Create(band, "KeyHints", 14f, MenuWidgets.MutedColor);
            _hints.Text.alignment = TextAlignmentOptions.MidlineRight;
            MenuWidgets.Flexible(_hints.Text.gameObject, 1f);
        }

        /// <summary>
        /// The overlay covers the whole canvas and takes raycasts, so the menu behind it cannot be
        /// clicked while the prompt is open. It is added to the root after the panel, so it draws
        /// on top. The three buttons link only left and right, keeping keyboard focus inside the
        /// dialog.
        /// </summary>
        private static void CreatePrompt(Transform parent)
        {
            Image overlay = MenuWidgets.CreateImage(
                "UnsavedPrompt", parent, new Color(0f, 0f, 0f, 0.55f));
            MenuWidgets.Stretch(overlay.rectTransform, 0, 0, 0, 0);
            overlay.raycastTarget = true;
            _prompt = overlay.gameObject;

            Image dialog = MenuWidgets.CreateImage("Dialog", overlay.transform, Color.clear);
            MenuTheme.ApplyPanelBackground(dialog);
            RectTransform rect = dialog.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(680f, 230f);
            var layout = dialog.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(32, 32, 24, 24);
            layout.spacing = 12f;
            layout.childControlWidth = layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            MenuLabel title = MenuLabel.Create(dialog.transform, "Title", 24f, MenuWidgets.TextColor, bold: true);
            title.Set("UNSAVED CHANGES");
            // The message label is limited to three lines, with rich text off so mod names display
            // literally.
            _promptMessage = MenuLabel.Create(dialog.transform, "Message", 16f, MenuWidgets.MutedColor, false, true, 3);
            _promptMessage.Text.richText = false;
            _promptMessage.Text.alignment = TextAlignmentOptions.TopLeft;
            Grow(_promptMessage.Text.rectTransform);

            RectTransform buttons = Band(dialog.transform, "Buttons", 40f, backed: false);
            var row = buttons.GetComponent<HorizontalLayoutGroup>();
            row.childAlignment = TextAnchor.MiddleRight;
            _promptSave = MenuWidgets.CreateButton(buttons, "SAVE", 150f, out _);
            Wire(_promptSave, () => ResolvePrompt(PromptChoice.Save),
                "SAVE - Write the config edits to disk, then continue.");
            Button discard = MenuWidgets.CreateButton(buttons, "DISCARD", 150f, out _);
            Wire(discard, () => ResolvePrompt(PromptChoice.Discard),
                "DISCARD - Drop the config edits, then continue.");
            Button cancel = MenuWidgets.CreateButton(buttons, "CANCEL", 150f, out _);
            Wire(cancel, () => ResolvePrompt(PromptChoice.Cancel),
                "CANCEL - Stay in the config editor and keep the edits.");

            Link(_promptSave, null, null, null, discard);
            Link(discard, null, null, _promptSave, cancel);
            Link(cancel, null, null, discard, null);
            _prompt.SetActive(false);
        }

        /// <summary>
        /// Rich text is off on both the field and its text component, so tag-like config text is
        /// shown and saved exactly as written. The vertical scrollbar is a 6-wide track, from -14
        /// to -8, inside the 26 right inset given to the text viewport. The scrollbar is kept out
        /// of keyboard navigation, and the editor starts inactive.
        /// </summary>
        private static TMP_InputField CreateRawEditor(Transform parent)
        {
            TMP_InputField editor = MenuWidgets.CreateInput(parent, true, "Raw config text");
            editor.gameObject.name = "RawTextEditor";
            editor.richText = false;
            editor.textComponent.richText = false;
            MenuWidgets.Stretch(editor.textViewport, 10f, 8f, 26f, 8f);
            Image track = MenuWidgets.CreateImage("Scrollbar", editor.transform, MenuScroll.TrackColor);
            track.raycastTarget = true;
            RectTransform trackRect = track.rectTransform;
            trackRect.anchorMin = new Vector2(1f, 0f);
            trackRect.anchorMax = Vector2.one;
            trackRect.offsetMin = new Vector2(-14f, 8f);
            trackRect.offsetMax = new Vector2(-8f, -8f);
            Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            MenuWidgets.NoNavigation(bar);
            Image thumb = MenuWidgets.CreateImage("Handle", track.transform, MenuScroll.HandleColor);
            thumb.raycastTarget = true;
            MenuWidgets.Stretch(thumb.rectTransform, 0f, 0f, 0f, 0f);
            bar.handleRect = thumb.rectTransform;
            bar.targetGraphic = thumb;
            editor.verticalScrollbar = bar;
            editor.gameObject.SetActive(false);
            return editor;
        }

        /// <summary>
        /// A horizontal strip with a fixed height. When backed, it adds a tinted image and 16 left
        /// padding.
        /// </summary>
        internal static RectTransform Band(Transform parent, string name, float height, bool backed)
        {
            RectTransform rect = backed
                ? MenuWidgets.CreateImage(name, parent, BandColor).rectTransform
                : MenuWidgets.CreateRect(name, parent);
            var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = backed ? new RectOffset(16, 0, 0, 0) : new RectOffset();
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = false;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            LayoutElement element = rect.gameObject.AddComponent<LayoutElement>();
            element.minHeight = height;
            element.preferredHeight = height;
            return rect;
        }

        /// <summary>
        /// A vertical stack; the backed variant adds a tinted image and 12 padding on every side.
        /// </summary>
        internal static RectTransform Pane(Transform parent, string name, bool backed)
        {
            RectTransform rect = backed
                ? MenuWidgets.CreateImage(name, parent, PaneColor).rectTransform
                : MenuWidgets.CreateRect(name, parent);
            var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = backed ? new RectOffset(12, 12, 12, 12) : new RectOffset();
            layout.spacing = 8f;
            layout.childControlWidth = layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            return rect;
        }

        /// <summary>
        /// Lets the rect absorb spare height in a vertical layout and shrink to zero.
        /// </summary>
        internal static void Grow(RectTransform rect)
        {
            LayoutElement fill = rect.gameObject.AddComponent<LayoutElement>();
            fill.minHeight = 0f;
            fill.flexibleHeight = 1f;
        }

        /// <summary>
        /// Tooltips are keyed by instance id, and ReleaseView clears them along with the view.
        /// </summary>
        private static void Wire(Button button, Action action, string tooltip)
        {
            button.onClick.AddListener(action);
            _chromeTooltips[button.gameObject.GetInstanceID()] = tooltip;
        }

        /// <summary>
        /// Throws when no event system can be leased; Show and ResumeConfig catch this and report
        /// failure.
        /// </summary>
        private static void RequireEventSystem()
        {
            if (EventSystemLease.Acquire() == null)
                throw new InvalidOperationException("The game's UI input system is not ready.");
        }

        /// <summary>
        /// Only the first show records the return selection and owning scene; presenting again
        /// while visible keeps the original. The scene handle is the active scene at this moment.
        /// </summary>
        private static void CaptureSelection()
        {
            if (_visible) return;
            _ownerSceneHandle = SceneManager.GetActiveScene().handle;
            _returnSelection = EventSystem.current.currentSelectedGameObject;
        }

        /// <summary>
        /// The lease's selection is handed back only when nothing is focused or focus is still
        /// inside the menu, so a selection the game made elsewhere in the meantime is kept. The
        /// stored target is consumed on every call.
        /// </summary>
        private static void RestoreSelection()
        {
            EventSystem current = EventSystem.current;
            GameObject selected = _returnSelection;
            _returnSelection = null;
            if (current == null || selected == null || !selected.activeInHierarchy) return;
            GameObject focused = current.currentSelectedGameObject;
            if (focused == null || (_root != null && focused.transform.IsChildOf(_root.transform)))
                current.SetSelectedGameObject(selected);
        }

        /// <summary>
        /// Destroys the root and resets every cached widget reference, flag and collection to its
        /// initial state, including the -1 inset and the null visibility flags. This guarantees the
        /// next EnsureCreated builds and paints from scratch.
        /// </summary>
        private static void ReleaseView()
        {
            _created = false;
            _navScroll?.Release();
            _pageScroll?.Release();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _panel = null; _navElement = null; _panelInset = -1f;
            _breadcrumb = null; _statusLine = null; _hints = null;
            _paneStatus = null; _paneFooter = null; _paneFooterShown = null; _unsaved = null;
            _prompt = null; _promptMessage = null; _promptSave = null;
            _pendingLeave = null; _promptReturn = null;
            _search = null; _navScroll = null; _pageScroll = null;
            _nav = null; _page = null;
            _configButtons = null; _configStops = Array.Empty<Selectable>(); _friendlyButton = null; _textButton = null;
            _jumpBar = null; _jumpShown = null; _jumpCount = 0;
            _statusRefresh = null; _back = null;
            _rawEditor = null; _rawElement = null; _rawShown = false;
            _configShown = null; _friendlyShown = null;
            _currentPage = null; _renderedPageKey = null; _lastSelected = null; _selectedInput = null;
            _chips.Clear(); _jumpButtons.Clear(); _jumpSections.Clear(); _links.Clear(); _stops.Clear(); _rowStops.Clear(); _chromeTooltips.Clear(); _friendlyRows.Clear();
        }

        /// <summary>
        /// The four targets last written to one selectable, compared by object equality in Same.
        /// </summary>
        private readonly struct NavLinks {
            private readonly Selectable _up, _down, _left, _right;
            internal NavLinks(Selectable up, Selectable down, Selectable left, Selectable right) {
                _up = up; _down = down; _left = left; _right = right;
            }
            internal bool Same(NavLinks other) {
                return _up == other._up && _down == other._down &&
                       _left == other._left && _right == other._right;
            }
        }

        /// <summary>
        /// Start and Count give a row's slice of _stops, and Landing is an absolute index into
        /// _stops, not an offset within the row.
        /// </summary>
        private readonly struct RowStops {
            internal RowStops(int start, int count, int landing, bool horizontal) {
                Start = start; Count = count; Landing = landing; Horizontal = horizontal;
            }
            internal int Start { get; } internal int Count { get; }
            internal int Landing { get; } internal bool Horizontal { get; }
        }

        /// <summary>
        /// Active is null until the first RenderChips, which makes that first pass paint every
        /// chip.
        /// </summary>
        private sealed class Chip
        {
            internal Chip(string id, Button button, MenuLabel label)
            { Id = id; Button = button; Label = label; }
            internal string Id { get; }
            internal Button Button { get; }
            internal MenuLabel Label { get; }
            internal bool? Active { get; set; }
        }

        /// <summary>
        /// Active starts true because buttons are created active; the first UpdateJumpBar hides the
        /// unused ones.
        /// </summary>
        private sealed class JumpButton
        {
            internal JumpButton(Button button, MenuLabel label)
            { Button = button; Label = label; }
            internal Button Button { get; }
            internal MenuLabel Label { get; }
            internal string SectionKey { get; set; }
            internal bool Active { get; set; } = true;
        }
        private enum PromptChoice { Save, Discard, Cancel }

        /// <summary>
        /// Pools nav rows and keys them by item key, so unchanged items keep their row, selection
        /// and layout across rebuilds. Group rows and item rows are pooled separately because they
        /// are built differently. Released rows wait, inactive, under a pool object outside the
        /// content.
        /// </summary>
        private sealed class NavView
        {
            private readonly RectTransform _content;
            private readonly Transform _pool;
            private readonly Action<NavRow> _click;
            private readonly Stack<NavRow> _freeGroups = new Stack<NavRow>();
            private readonly Stack<NavRow> _freeItems = new Stack<NavRow>();
            private readonly Dictionary<int, NavRow> _byRoot = new Dictionary<int, NavRow>();
            private readonly List<MenuNavItem> _flat = new List<MenuNavItem>();
            private readonly List<NavRow> _rows = new List<NavRow>();
            private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
            private Dictionary<string, NavRow> _bound = new Dictionary<string, NavRow>(StringComparer.Ordinal);
            private Dictionary<string, NavRow> _next = new Dictionary<string, NavRow>(StringComparer.Ordinal);

            internal NavView(RectTransform content, Action<NavRow> click)
            {
                _content = content; _click = click;
                // The pool is an inactive sibling of the content, so parked rows neither render
                // nor take part in the content's layout.
                var pool = new GameObject("Nav Pool");
                pool.SetActive(false);
                pool.transform.SetParent(content.parent, false);
                _pool = pool.transform;
            }

            /// <summary>
            /// Two dictionaries are swapped rather than reallocated. Rows whose keys survive move
            /// to _next, leftovers are released, and missing keys get a pooled or new row. For
            /// example, bound {a,b,c} and new items [a,c,d] keep a and c, release b, and acquire d.
            /// Layout is marked for rebuild only when a row was added, removed, reordered or
            /// visibly changed.
            /// </summary>
            internal void Bind(IReadOnlyList<MenuNavItem> items, string selectedKey)
            {
                _flat.Clear();
                _seen.Clear();
                Flatten(items);
                _next.Clear();
                bool changed = false;
                foreach (MenuNavItem item in _flat) {
                    if (_bound.Remove(item.Key, out NavRow row)) _next[item.Key] = row;
                }
                changed = _bound.Count > 0;
                foreach (NavRow row in _bound.Values) Release(row);
                _bound.Clear();
                Dictionary<string, NavRow> swap = _next;
                _next = _bound;
                _bound = swap;

                _rows.Clear();
                for (int i = 0; i < _flat.Count; i++) {
                    MenuNavItem item = _flat[i];
                    if (!_bound.TryGetValue(item.Key, out NavRow row)) {
                        row = Acquire(item.Kind == MenuNavKind.Group);
                        _bound[item.Key] = row;
                        changed = true;
                    }
                    _rows.Add(row);
                    // Sibling order is kept equal to the flattened order; released rows are
                    // reparented to the pool and no longer count.
                    if (row.Root.GetSiblingIndex() != i) {
                        row.Root.SetSiblingIndex(i);
                        changed = true;
                    }
                    // A row is drawn as selected when its target matches the selected key,
                    // ignoring case.
                    changed |= row.Bind(item, string.Equals(
                        item.Target, selectedKey, StringComparison.OrdinalIgnoreCase));
                }
                if (changed) LayoutRebuilder.MarkLayoutForRebuild(_content);
            }

            internal IReadOnlyList<NavRow> Rows => _rows;

            internal NavRow FindKey(string key)
            {
                return key != null && _bound.TryGetValue(key, out NavRow row) ? row : null;
            }

            /// <summary>
            /// Walks up from the target to the content root, so clicks on a row's child labels
            /// still resolve to the row. Released rows have no item and are ignored.
            /// </summary>
            internal NavRow Find(GameObject target)
            {
                for (Transform cursor = target != null ? target.transform : null;
                     cursor != null && cursor != _content;
                     cursor = cursor.parent) {
                    if (_byRoot.TryGetValue(cursor.gameObject.GetInstanceID(), out NavRow row) && row.Item != null)
                        return row;
                }
                return null;
            }

            /// <summary>
            /// Depth-first, skipping the children of collapsed items. Null items, null keys and
            /// repeated keys are dropped, and the first occurrence of a key wins.
            /// </summary>
            private void Flatten(IReadOnlyList<MenuNavItem> items)
            {
                foreach (MenuNavItem item in items) {
                    if (item == null || item.Key == null || !_seen.Add(item.Key)) continue;
                    _flat.Add(item);
                    if (!item.Collapsed) Flatten(item.Children);
                }
            }

            /// <summary>
            /// New rows are registered in _byRoot once for their lifetime; pooled rows reuse that
            /// entry after moving back under the content.
            /// </summary>
            private NavRow Acquire(bool group)
            {
                Stack<NavRow> free = group ? _freeGroups : _freeItems;
                if (free.Count > 0) {
                    NavRow reused = free.Pop();
                    reused.Root.SetParent(_content, false);
                    reused.Root.gameObject.SetActive(true);
                    return reused;
                }
                var row = new NavRow(_content, group, _click);
                _byRoot[row.Root.gameObject.GetInstanceID()] = row;
                return row;
            }

            /// <summary>
            /// Clearing Item makes the click listener and Find ignore the row while it is pooled.
            /// </summary>
            private void Release(NavRow row)
            {
                row.Item = null;
                row.Root.gameObject.SetActive(false);
                row.Root.SetParent(_pool, false);
                (row.Group ? _freeGroups : _freeItems).Push(row);
            }
        }

        /// <summary>
        /// One reusable nav entry: a backing image with a horizontal layout holding a dot, a
        /// flexible label, a fixed detail column and a chevron.
        /// </summary>
        private sealed class NavRow
        {
            private const float Height = 40f;
            private const int Indent = 20;
            private static readonly Color GroupColor = new Color(1f, 1f, 1f, 0.020f);
            private static readonly Color SelectedColor = new Color(1f, 1f, 1f, 0.16f);
            private readonly Image _backing;
            private readonly HorizontalLayoutGroup _layout;
            private readonly MenuDot _dot;
            private readonly MenuLabel _label;
            private readonly MenuLabel _detail;
            private readonly MenuLabel _chevron;
            private bool? _selected;
            private int _depth = -1;

            internal NavRow(Transform parent, bool group, Action<NavRow> click)
            {
                Group = group;
                _backing = MenuWidgets.CreateImage(
                    group ? "NavGroup" : "NavRow", parent,
                    group ? GroupColor : MenuWidgets.RowColor);
                MenuWidgets.ApplySprite(_backing, MenuTheme.RowSprite);
                Root = _backing.rectTransform;

                _layout = Root.gameObject.AddComponent<HorizontalLayoutGroup>();
                _layout.spacing = 8f;
                _layout.childAlignment = TextAnchor.MiddleLeft;
                _layout.childControlWidth = true;
                _layout.childForceExpandWidth = false;
                _layout.childControlHeight = true;
                _layout.childForceExpandHeight = false;
                LayoutElement element = Root.gameObject.AddComponent<LayoutElement>();
                element.minHeight = Height;
                element.preferredHeight = Height;

                _dot = MenuDot.Create(Root);
                _label = MenuLabel.Create(Root, "Label", group ? 14f : 16f,
                    group ? MenuWidgets.HeaderColor : MenuWidgets.TextColor, bold: group);
                _label.Text.richText = false;
                MenuWidgets.Flexible(_label.Text.gameObject, 1f);
                _detail = MenuLabel.Create(Root, "Detail", 13f, MenuWidgets.MutedColor);
                _detail.Text.richText = false;
                _detail.Text.alignment = TextAlignmentOptions.MidlineRight;
                MenuWidgets.Fixed(_detail.Text.gameObject, 90f, 0f);
                _chevron = MenuLabel.Create(Root, "Chevron", 15f, MenuWidgets.HeaderColor, bold: true);
                _chevron.Text.alignment = TextAlignmentOptions.Center;
                MenuWidgets.Fixed(_chevron.Text.gameObject, 24f, 0f);

                Button = MenuWidgets.MakeButton(_backing);
                // Clicks on a pooled row, whose item is cleared, are ignored.
                Button.onClick.AddListener(() => {
                    if (Item != null) click(this);
                });
            }

            internal RectTransform Root { get; }
            internal Button Button { get; }
            internal bool Group { get; }
            internal MenuNavItem Item { get; set; }

            /// <summary>
            /// Returns whether anything visible changed, which NavView uses to decide on a layout
            /// rebuild. Group labels are upper-cased. The dot's flag is true for mod rows and for
            /// warn or bad tones. The chevron is empty for leaves, "+" when collapsed and "-" when
            /// expanded. Left padding is 12 + depth × 20, so depth 2 gives 52. The backing colour
            /// changes only when the selected state flips.
            /// </summary>
            internal bool Bind(MenuNavItem item, bool selected)
            {
                Item = item;
                bool changed = _label.Set(Group ? (item.Label ?? "").ToUpperInvariant() : item.Label);
                changed |= _detail.Set(item.Detail);
                changed |= _dot.Set(item.Tone,
                    item.Kind == MenuNavKind.Mod ||
                    item.Tone == MenuTone.Warn ||
                    item.Tone == MenuTone.Bad);
                changed |= _chevron.Set(item.Children.Count == 0
                    ? "" : item.Collapsed ? "+" : "-");
                if (_depth != item.Depth) {
                    _depth = item.Depth;
                    _layout.padding = new RectOffset(12 + item.Depth * Indent, 10, 0, 0);
                    changed = true;
                }
                if (_selected == selected) return changed;
                _selected = selected;
                _backing.color = selected
                    ? SelectedColor : Group ? GroupColor : MenuWidgets.RowColor;
                return true;
            }
        }
    }
}
