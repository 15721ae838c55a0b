/*
 * Runs the fallback IMGUI mods menu and coordinates it with the dispatcher's native menu and with
 * live-control screens that replace it for a while. Update runs every frame: it routes the toggle
 * and back bindings, polls provider content, and resumes the menu one frame after a live screen
 * closes. OnGUI builds styles once and rebuilds the cached view on a Layout event whenever
 * _viewDirty is set or the config-open state no longer matches _page. It then draws everything
 * scaled to a 1080-unit reference height. Clicks pass through Invoke into MenuState and set
 * _viewDirty, so the next Layout pass rebuilds. _drafts holds typed text per row key, and the
 * session fields allow only one live-control session at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using SonsSdk;
using Sons.Gui;
using Sons.Input;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Dortelio.Loader;

internal static class MenuController
{
    /// <summary>
    /// 256 * 1024 = 262144 bytes. Every OpenConfig call in this class passes this same limit to
    /// MenuState.
    /// </summary>
    private const int MaxConfigEditorBytes = 256 * 1024;

    private static bool _visible;
    /// <summary>
    /// Identity token of the open live-control session. Close callbacks compare their own token
    /// against it, so a callback from an earlier session changes nothing. While it is non-null, new
    /// opens and HandOffToScreen are refused.
    /// </summary>
    private static object _liveControlsSession;
    /// <summary>
    /// A non-null value means live controls own the screen. Show and the toggle binding then close
    /// them instead of showing the menu.
    /// </summary>
    private static Action _closeLiveControls;
    /// <summary>
    /// True only while OpenLiveControls is inside tryOpen. It blocks Show and any re-entrant open
    /// during that call.
    /// </summary>
    private static bool _openingLiveControls;
    /// <summary>
    /// The resume is armed by the close callback or by ResumeAfterScreen and consumed once in
    /// Update. _liveControlsFromNative picks which renderer comes back, the scene handle cancels
    /// the resume after a scene change, and the closed frame defers it by one frame.
    /// </summary>
    private static bool _resumeAfterLiveControls;
    private static bool _liveControlsFromNative;
    private static int _liveControlsSceneHandle;
    private static int _liveControlsClosedFrame;
    private static string _resumePage;

    /// <summary>
    /// Layout is written in units of a 1080-high screen. OnGUI scales by Screen.height / 1080, so a
    /// 2160-high screen draws at scale 2 and a 720-high one at about 0.667.
    /// </summary>
    private const float ReferenceHeight = 1080f;
    private const float PanelMarginX = 58f;
    private const float PanelMarginY = 26f;
    private const float MaxPanelWidth = 1880f;
    private const float ContentInset = 34f;
    private const float LabelWidth = 300f;
    private const float ControlWidth = 340f;
    private const float StatusWidth = 110f;
    private const float NavWidth = 560f;
    private const int DefaultMaxLength = 2048;
    /// <summary>
    /// Seconds of unscaled time between polled provider-snapshot checks in UpdateFallback.
    /// </summary>
    private const float ProviderRefreshInterval = 0.5f;
    /// <summary>
    /// Scroll offsets are stored in ViewState under this prefix plus the page key, such as
    /// "imgui:config:" plus an entry id, so each page keeps its own position.
    /// </summary>
    private const string ScrollPrefix = "imgui:";

    /// <summary>
    /// Null while a config editor is open. OnGUI relies on that to notice a config opened or closed
    /// without _viewDirty being set.
    /// </summary>
    private static MenuPage _page;
    /// <summary>
    /// Key of the page last built. When it changes, every draft is discarded.
    /// </summary>
    private static string _pageKey;
    private static string _scrollKey;
    private static string _breadcrumb;
    private static string _statusLine;
    /// <summary>
    /// Last key sent to UiState. PublishView skips a repeat publish when this key is unchanged.
    /// </summary>
    private static string _publishedView;
    private static string _result;
    /// <summary>
    /// A two-stage scroll request: OpenPage sets _jumpPending, BuildView moves it into _jumpToPage,
    /// and DrawColumn consumes it in a Repaint pass.
    /// </summary>
    private static bool _jumpPending;
    private static bool _jumpToPage;
    /// <summary>
    /// Copied from MenuState every Update and read only for the UNSAVED label in the editor.
    /// </summary>
    private static bool _configDirty;
    private static float _nextProviderRefresh;
    /// <summary>
    /// Unscaled time of the last wheel event, read by IsPointerBusy.
    /// </summary>
    private static float _lastWheelTime;
    private static Rect _windowRect;

    /// <summary>
    /// All styles are created together by EnsureStyles on the first OnGUI. EnsureStyles treats a
    /// non-null _rowStyle as "already done".
    /// </summary>
    private static GUIStyle _titleStyle;
    private static GUIStyle _pageTitleStyle;
    private static GUIStyle _breadcrumbStyle;
    private static GUIStyle _statusLineStyle;
    private static GUIStyle _sectionStyle;
    private static GUIStyle _sectionButtonStyle;
    private static GUIStyle _metaStyle;
    private static GUIStyle _labelStyle;
    private static GUIStyle _valueStyle;
    private static GUIStyle _mutedStyle;
    private static GUIStyle _wrapStyle;
    private static GUIStyle _headerStyle;
    private static GUIStyle _rowStyle;
    private static GUIStyle _navStyle;
    private static GUIStyle _navActiveStyle;
    private static GUIStyle _navGroupStyle;
    private static GUIStyle _framelessButtonStyle;
    private static GUIStyle _footerButtonStyle;
    private static GUIStyle _buttonStyle;
    private static GUIStyle _buttonActiveStyle;
    private static GUIStyle _inputStyle;
    private static GUIStyle _statusReadyStyle;
    private static GUIStyle _statusHostedStyle;
    private static GUIStyle _statusWarningStyle;
    private static GUIStyle _statusMissingStyle;

    /// <summary>
    /// 1x1 solid-colour textures, either stretched by DrawSolid or used as style backgrounds.
    /// </summary>
    private static Texture2D _windowTex;
    private static Texture2D _panelTex;
    private static Texture2D _rowTex;
    private static Texture2D _lineTex;
    private static Texture2D _buttonTex;
    private static Texture2D _buttonHoverTex;
    private static Texture2D _buttonSelectedTex;

    /// <summary>
    /// MenuDispatcher decides visibility from the fallback's _visible flag. The live-control and
    /// hand-off checks use this property, while drawing and Back handling read _visible directly.
    /// </summary>
    internal static bool IsVisible => MenuDispatcher.IsVisible(_visible);

    internal static void SetInventory(ModInventoryState inventory) => MenuState.SetInventory(inventory);

    internal static void Show()
    {
        // A live control that is still opening or an open host screen makes Show do nothing. Open
        // live controls are closed instead of showing the menu over them.
        if (_openingLiveControls || ScreenHost.IsOpen) return;

        if (_closeLiveControls != null)
        {
            _closeLiveControls();
            return;
        }

        // A failed inventory refresh does not abort the show. It records the error as config
        // status and passes a different path label to the dispatcher.
        var refreshPath = "imgui-fallback";
        try
        {
            RuntimeEntryPoint.RefreshModInventory();
        }
        catch (Exception ex)
        {
            MenuState.SetConfigStatus("Refresh failed: " + ex.Message);
            refreshPath = "refresh-failed";
        }

        // The dispatcher gets both callbacks: ShowFallback presents the IMGUI menu, and
        // HideFallbackForNative clears it without publishing hidden state.
        MenuDispatcher.Show(MenuState.Inventory, ShowFallback, HideFallbackForNative, refreshPath);
    }

    internal static void Hide() => MenuDispatcher.Hide(_visible, HideFallback);

    internal static void Toggle()
    {
        // Closing goes through MenuRenderer.GuardClose with Hide as the continuation. Opening goes
        // straight to Show.
        if (MenuDispatcher.IsVisible(_visible)) MenuRenderer.GuardClose(Hide);
        else Show();
    }

    /// <summary>
    /// The order of stages matters. Each stage that acts returns, so one toggle press is handled by
    /// only one of: mod actions, the deferred resume, open live controls, or the normal menu.
    /// </summary>
    internal static void Update()
    {
        // While a mod-actions panel consumes input, the toggle only closes the
        // live controls that are open.
        MenuDispatcher.SyncFocus(MenuDispatcher.IsVisible(_visible));
        if (ModActions.Update())
        {
            if (_closeLiveControls != null && InputBindings.IsPressed("openacai.mods.toggle"))
                _closeLiveControls();
            return;
        }

        if (_resumeAfterLiveControls)
        {
            // The resume waits until the frame after the live controls closed,
            // so the press that closed them does not reopen the menu.
            if (Time.frameCount == _liveControlsClosedFrame) return;
            // The flags are cleared before the scene check, so a resume that is dropped is never
            // retried.
            _resumeAfterLiveControls = false;
            var page = _resumePage;
            _resumePage = null;
            // The resume is abandoned if the active scene changed since the live controls opened,
            // or if another host screen is now open.
            if (SceneManager.GetActiveScene().handle != _liveControlsSceneHandle || ScreenHost.IsOpen) return;

            if (_liveControlsFromNative) MenuRenderer.ResumeConfig(page);
            else ResumeFallback(page);
            return;
        }

        if (_closeLiveControls != null)
        {
            if (InputBindings.IsPressed("openacai.mods.toggle")) _closeLiveControls();
            return;
        }

        // Normal path: the native menu updates first, then the fallback polls, then the bindings
        // are read.
        MenuDispatcher.UpdateNative();
        UpdateFallback();
        if (InputBindings.IsPressed("openacai.mods.toggle")) Toggle();
        // A focused text field receives Escape for its own blur/edit gesture.
        // Unfocused Escape still returns through the semantic Mods pages.
        if (_visible && InputBindings.IsPressed("openacai.ui.back")) NavigateBack();
    }

    /// <summary>Opens live controls for an entry from its config page. Returns
    /// true with the failure status when the menu stayed visible.</summary>
    internal static bool OpenLiveControlsFor(string entryId, Action open, out string status)
    {
        status = null;
        var entry = MenuState.FindEntry(entryId);
        // An unknown id returns false with a null status, so the caller sets no status.
        if (entry == null) return false;
        // Reopening the config for this entry makes it MenuState.ConfigEntry, which
        // OpenLiveControls reads to choose the mod.
        MenuState.CloseConfig();
        MenuState.OpenConfig(entry, MaxConfigEditorBytes);
        open();
        // An opened screen hides the menu; a menu that is still visible means
        // the provider reported a failure.
        if (!MenuDispatcher.IsVisible(_visible)) return false;
        // The status is read before the temporary config is closed again, so the caller gets this
        // entry's failure message.
        status = MenuState.ConfigStatus;
        MenuState.CloseConfig();
        return true;
    }

    // Hands off to a scripting-owned screen at the current position. Returns
    // false while the content is modal, dirty or mid-transition — nothing to
    // restore then, so the caller falls back to a screen with no saved return.
    internal static bool HandOffToScreen(out string resumePage)
    {
        resumePage = null;
        // There is nothing to hand off when the menu is hidden or a live session is open or
        // opening.
        if (!MenuDispatcher.IsVisible(_visible) || _liveControlsSession != null || _openingLiveControls) return false;
        if (MenuState.IsConfigDirty)
        {
            MenuState.SetConfigStatus("Save or revert unsaved file edits before opening a screen.");
            return false;
        }
        // The page to come back to is taken before Hide clears the view.
        resumePage = MenuState.ViewState.LastPage;
        // Records which renderer was showing, so the later resume reopens the same one.
        _liveControlsFromNative = MenuRenderer.IsVisible;
        _liveControlsSceneHandle = SceneManager.GetActiveScene().handle;
        // Clears any resume that is already armed, so it cannot fire while the new screen is up.
        _resumeAfterLiveControls = false;
        Hide();
        return true;
    }

    // Arms the return path; the resume runs from the next frame on.
    internal static void ResumeAfterScreen(string resumePage)
    {
        // Ignored while a live session is open or the menu is already visible again.
        if (_liveControlsSession != null || MenuDispatcher.IsVisible(_visible)) return;
        _resumePage = resumePage;
        _resumeAfterLiveControls = true;
        // Using the current frame makes Update skip the rest of this frame and resume on the next
        // one.
        _liveControlsClosedFrame = Time.frameCount;
    }

    internal static void OpenLiveSettings()
    {
        // Adapts the mod-settings UI's TryOpen(id, onClosed) to the shared open/close signature.
        OpenLiveControls(
            "Mod Settings",
            (entry, onClosed) => SonsGameManager.ModSettingsUi.TryOpen(entry.Id, onClosed),
            SonsGameManager.ModSettingsUi.Close);
    }

    internal static void OpenModActions()
    {
        OpenLiveControls("Mod Actions", ModActions.TryOpen, ModActions.Close);
    }

    /// <summary>
    /// Opens one live-control screen for the config entry. The close callback re-arms a return to
    /// that entry's config page.
    /// </summary>
    private static void OpenLiveControls(
        string title,
        Func<ModInventoryEntry, Action<bool>, bool> tryOpen,
        Action close)
    {
        var entry = MenuState.ConfigEntry;
        // Needs an open config entry and no other session, open or opening.
        if (entry == null || _liveControlsSession != null || _openingLiveControls) return;
        if (MenuState.IsConfigDirty)
        {
            MenuState.SetConfigStatus("Save or revert unsaved file edits before opening live controls.");
            return;
        }

        // A fresh object acts as this session's token. Only reference identity matters.
        var session = new object();
        var opened = false;
        bool friendlyMode;
        _openingLiveControls = true;
        _liveControlsSession = session;
        _closeLiveControls = close;
        _resumeAfterLiveControls = false;
        _resumePage = null;
        try
        {
            // Friendly mode is captured now so the close callback can restore it after reopening
            // the config.
            friendlyMode = MenuState.FriendlyMode;
            _liveControlsFromNative = MenuRenderer.IsVisible;
            _liveControlsSceneHandle = SceneManager.GetActiveScene().handle;
            if (!tryOpen(entry, returnToOwner =>
                {
                    // A callback from a session that has since been replaced or torn down returns
                    // here without effect.
                    if (_liveControlsSession != session) return;
                    _liveControlsSession = null;
                    _closeLiveControls = null;
                    // A resume is armed only when the owner asked for a return and the open
                    // finished. If the callback runs synchronously inside tryOpen, opened is still
                    // false, so nothing is armed.
                    _resumeAfterLiveControls = returnToOwner && opened;
                    _liveControlsClosedFrame = Time.frameCount;
                    UiState.MarkHidden("openacai.ui.modConfig", title, "sonssdk", "closed", title + " are closed.");
                    if (_resumeAfterLiveControls)
                    {
                        // Reopen the mod's config sub-page rather than the
                        // panel list with a stale view filter.
                        MenuState.OpenConfig(entry, MaxConfigEditorBytes);
                        MenuState.SetFriendlyMode(friendlyMode);
                    }
                }))
            {
                // A refused open clears the session and leaves the menu visible with an
                // explanation.
                _liveControlsSession = null;
                _closeLiveControls = null;
                MenuState.SetConfigStatus(title + " are not available for this mod.");
                return;
            }

            // If the close callback already ran during tryOpen, the token is gone, so the menu is
            // not hidden and the screen is not marked visible.
            if (_liveControlsSession != session) return;
            Hide();
            UiState.MarkVisible(
                "openacai.ui.modConfig",
                title,
                "sonssdk",
                "live:" + entry.Id,
                title + " are visible.");
            // Set last. A close that arrives with returnToOwner true after this point arms the
            // resume for the following frame.
            opened = true;
        }
        catch (Exception ex)
        {
            // Teardown happens only if the session is still this one. Close is attempted with its
            // own errors swallowed, so the original exception is the one reported and logged.
            if (_liveControlsSession == session)
            {
                _liveControlsSession = null;
                _closeLiveControls = null;
                try { close(); } catch { }
            }

            MenuState.SetConfigStatus("Could not open " + title + ": " + ex.Message);
            RuntimeEntryPoint.LogSource?.LogWarning("Could not open " + title + ": " + ex);
        }
        finally
        {
            // Runs on success, refusal and exception alike, so later opens and Show are never left
            // blocked.
            _openingLiveControls = false;
        }
    }

    internal static void OnGUI()
    {
        if (!MenuDispatcher.ShouldDrawFallback(_visible)) return;

        var current = Event.current;
        // Records wheel activity for IsPointerBusy before any early exit in this handler.
        if (current.type == EventType.ScrollWheel) _lastWheelTime = Time.unscaledTime;
        // The view is rebuilt only on Layout, so Layout and Repaint of the same frame see the same
        // controls. A config opened or closed outside this class shows up as _page nullity
        // disagreeing with IsConfigOpen.
        if (current.type == EventType.Layout &&
            (_viewDirty || (_page == null) != MenuState.IsConfigOpen))
        {
            _viewDirty = false;
            BuildView();
        }

        EnsureStyles();
        // Falls back to scale 1 for a zero screen height, which avoids a zero scale.
        var scale = Screen.height > 0 ? Screen.height / ReferenceHeight : 1f;
        var previousMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
        try
        {
            // Width is expressed in reference units. For example, 2560x1440 gives scale 1.333 and
            // a window 1920 wide and 1080 high.
            _windowRect = new Rect(0, 0, Screen.width / scale, ReferenceHeight);
            DrawFullScreen();
        }
        finally
        {
            // The caller's matrix is restored even when drawing throws.
            GUI.matrix = previousMatrix;
        }
    }

    private static void ShowFallback()
    {
        // Shows from a clean state: any config is closed and the last list page is reopened.
        MenuState.CloseConfig();
        MenuState.Open(MenuState.ViewState.LastPage);
        PresentFallback();
    }

    private static void ResumeFallback(string pageKey = null)
    {
        var resumeEntry = MenuState.ConfigEntry;
        MenuState.CloseConfig();
        // Page choice in order: the explicit key, then the page of the mod whose config was open
        // (read before CloseConfig), then the last page.
        MenuState.Open(pageKey ?? (resumeEntry != null ? MenuKeys.Mod(resumeEntry) : MenuState.ViewState.LastPage));
        PresentFallback();
    }

    // Shared by the show and resume paths above.
    private static void PresentFallback()
    {
        _visible = true;
        _result = null;
        // Clearing _publishedView and marking the view dirty forces a rebuild and a fresh publish
        // on the first paint.
        _publishedView = null;
        _viewDirty = true;
        UiState.MarkFallback(
            "openacai.ui.mods",
            "Mods Menu",
            "list",
            "Fallback IMGUI Dortelio mods menu is visible.");
        UiState.SetTooltip("MODS - Select a mod to view details or edit its configuration.");
    }

    private static void HideFallbackForNative()
    {
        // Unlike HideFallback, this keeps the provider open and publishes no hidden state, because
        // the native menu is taking over.
        _visible = false;
        ClearFallbackView();
    }

    private static void HideFallback()
    {
        _visible = false;
        // Closes the open provider and marks both the mods menu and the config view hidden.
        MenuState.CloseProvider();
        ClearFallbackView();
        UiState.SetTooltip("MODS - Select a mod to view details or edit its configuration.");
        UiState.MarkHidden("openacai.ui.modConfig", "Mod Config", "imgui-fallback", "closed", "No mod config is open.");
        UiState.MarkHidden("openacai.ui.mods", "Mods Menu", "imgui-fallback", "closed", "Dortelio mods menu is not visible.");
    }

    // Drop the cached view so a reopened menu rebuilds on its first paint
    // rather than republishing a screen that was never really shown.
    private static void ClearFallbackView()
    {
        _drafts.Clear();
        _page = null;
        _pageKey = null;
        _publishedView = null;
        _jumpPending = false;
        _jumpToPage = false;
        _viewDirty = true;
    }

    private static void UpdateFallback()
    {
        if (!MenuDispatcher.ShouldDrawFallback(_visible)) return;
        var now = Time.unscaledTime;
        // Polling runs only on a provider page, never while the config editor is open.
        if (MenuState.IsProviderOpen && !MenuState.IsConfigOpen)
        {
            // Shell-change notifications are immediate, but a polled diff also
            // covers providers that change without publishing one. Rebuilding
            // while LMB/wheel is active makes scrollbar dragging release
            // unpredictably.
            if (now >= _nextProviderRefresh || MenuState.ProviderContentNotified)
            {
                // The next poll is scheduled before the check, so a busy pointer pushes the check
                // to at least the next interval.
                _nextProviderRefresh = now + ProviderRefreshInterval;
                if (!IsPointerBusy(now) && MenuState.RefreshProviderSnapshotsIfChanged(true))
                {
                    // If the refresh left no provider open, the view falls back to the home page.
                    if (!MenuState.IsProviderOpen) MenuState.Open("home");
                    _viewDirty = true;
                }
            }
        }

        _configDirty = MenuState.IsConfigDirty;
    }

    /// <summary>
    /// Busy for 0.3 s after a wheel event or while the left button is held. A wheel event at t=10.0
    /// counts as busy at 10.2 and as free at 10.35.
    /// </summary>
    private static bool IsPointerBusy(float now) =>
        now - _lastWheelTime < 0.3f || Input.GetMouseButton(0);

    /// <summary>
    /// Rebuilds, in order: nav rows, filter-chip labels, the page, draft handling, scroll key, the
    /// jump request, header text, and the UiState publish.
    /// </summary>
    private static void BuildView()
    {
        var entry = MenuState.ConfigEntry;
        var chip = MenuViewBuilder.ChipViewName(MenuViewBuilder.ActiveChip());
        using var timing = Timings.Measure(
            "ui.mods-menu",
            entry != null ? "rebuild-config" : "rebuild-list",
            entry != null ? entry.DisplayName ?? "none" : chip);
        // Fill the preallocated nav list rather than allocating a new one.
        _navRows.Clear();
        AddNavRows(MenuViewBuilder.BuildNav());
        var entries = MenuState.Inventory?.Entries;
        _chipLabels.Clear();
        // Each chip label is its name, two spaces, and the count of inventory entries that filter
        // keeps, such as a name followed by "  12".
        foreach (var item in MenuViewBuilder.FilterChips)
            _chipLabels.Add(MenuViewBuilder.ChipViewName(item) + "  " +
                MenuState.FilterEntries(entries, item).Length.ToString(CultureInfo.InvariantCulture));
        // There is no list page while a config is open; its key comes from the entry instead.
        _page = entry != null ? null : MenuViewBuilder.BuildPage();

        var key = entry != null ? "config:" + MenuKeys.EntryId(entry) : _page.Key;
        if (!string.Equals(key, _pageKey, StringComparison.Ordinal))
        {
            // A different page key discards every draft, so typed text never carries over to
            // another page's rows.
            _drafts.Clear();
            _pageKey = key;
        }
        // Keep a draft until its value is really live. Applying a setting is
        // asynchronous by design, so dropping its draft on the click would
        // repaint the stale value for the whole apply window.
        else DropSettledDrafts();

        _scrollKey = ScrollPrefix + key;
        // The jump request moves into the drawing pass here and is cleared from pending.
        _jumpToPage = _jumpPending;
        _jumpPending = false;
        _breadcrumb = MenuViewBuilder.Breadcrumb(_page, entry);
        _statusLine = MenuText.StatusLine(MenuState.Inventory, "0.4.2-net11-preview");
        PublishView(entry, chip);
    }

    // Preorder walk of the nav tree; children of collapsed items are skipped.
    private static void AddNavRows(IReadOnlyList<MenuNavItem> items)
    {
        foreach (var item in items)
        {
            _navRows.Add(item);
            if (!item.Collapsed) AddNavRows(item.Children);
        }
    }

    private static void DropSettledDrafts()
    {
        // Only InputLive drafts settle this way. A draft is dropped once it equals the live value,
        // with null counted as "". A draft of "5" against a live "4" is kept; against a live "5"
        // it is dropped.
        foreach (var section in _page?.Sections ?? Array.Empty<MenuSection>())
        foreach (var row in section.Rows)
        {
            if (row.Control.Kind != MenuControlKind.InputLive) continue;
            if (_drafts.TryGetValue(row.Key, out var draft) &&
                string.Equals(draft, row.Value ?? "", StringComparison.Ordinal))
                _drafts.Remove(row.Key);
        }
    }

    private static void PublishView(ModInventoryEntry config, string chip)
    {
        // The config key includes ConfigStatus, so a new status republishes. The list key changes
        // only with the chip.
        var key = config != null ? "config:" + config.DisplayName + "\n" + MenuState.ConfigStatus : "list:" + chip;
        if (string.Equals(key, _publishedView, StringComparison.Ordinal)) return;

        _publishedView = key;
        if (config != null)
        {
            UiState.MarkFallback("openacai.ui.mods", "Mods Menu", "config", "Fallback IMGUI Dortelio mods config view is visible.");
            UiState.MarkFallback(
                "openacai.ui.modConfig",
                "Mod Config",
                "config:" + (config.DisplayName ?? "none"),
                MenuState.ConfigStatus ?? "Config editor opened.");
        }
        else
        {
            UiState.MarkFallback("openacai.ui.mods", "Mods Menu", "list:" + chip, "Fallback IMGUI Dortelio mods list is visible.");
            UiState.MarkHidden("openacai.ui.modConfig", "Mod Config", "imgui-fallback", "closed", "No mod config is open.");
        }
    }

    private static void DrawFullScreen()
    {
        DrawSolid(_windowRect, _windowTex);
        // Width is the window minus 116 (twice the 58 side margin), capped at 1880. A 1920-wide
        // window gives 1804; a 3000-wide one gives 1880.
        var panelWidth = Mathf.Min(_windowRect.width - 116f, MaxPanelWidth);
        // Height leaves the 26-unit margin at both top and bottom.
        var panel = new Rect((_windowRect.width - panelWidth) * 0.5f, PanelMarginY, panelWidth, _windowRect.height - 52f);
        DrawSolid(panel, _panelTex);

        // Content is inset 34 on each side (68 in total) and 18 at top and bottom (36).
        var content = new Rect(panel.x + ContentInset, panel.y + 18f, panel.width - 68f, panel.height - 36f);
        DrawHeader(content);
        // The body starts 92 below the header and leaves 62 at the bottom, which holds the 46-high
        // footer.
        var body = new Rect(content.x, content.y + 92f, content.width, content.height - 92f - 62f);
        if (MenuState.IsConfigOpen) DrawConfigEditor(body);
        else DrawColumn(body);
        DrawFooter(new Rect(content.x, content.yMax - 46f, content.width, 46f));
    }

    private static void DrawHeader(Rect rect)
    {
        GUI.Label(new Rect(rect.x, rect.y, 130f, 40f), "MODS", _titleStyle);
        GUI.Label(new Rect(rect.x + 130f, rect.y + 4f, rect.width - 130f, 34f), _breadcrumb ?? "", _breadcrumbStyle);
        GUI.Label(new Rect(rect.x, rect.y + 46f, rect.width, 26f), _statusLine ?? "", _statusLineStyle);
        DrawSolid(new Rect(rect.x, rect.y + 80f, rect.width, 1f), _lineTex);
    }

    private static void DrawColumn(Rect rect)
    {
        var chips = MenuViewBuilder.FilterChips;
        var active = MenuViewBuilder.ActiveChip();
        const float chipGap = 6f;
        // Chips share the width evenly, but none is wider than 210. Six chips in 1736 units each
        // get 210, minus the 6 gap.
        var chipWidth = Mathf.Min(210f, rect.width / chips.Length);
        // Bounded by both lists, so a chip set that changed since the last BuildView does not
        // index past the labels.
        for (var index = 0; index < chips.Length && index < _chipLabels.Count; index++)
        {
            var chip = chips[index];
            var selected = string.Equals(chip, active, StringComparison.OrdinalIgnoreCase);
            if (GUI.Button(
                    new Rect(rect.x + index * chipWidth, rect.y, chipWidth - chipGap, 34f),
                    _chipLabels[index],
                    selected ? _buttonActiveStyle : _buttonStyle))
            {
                MenuState.SetFilter(chip);
                _viewDirty = true;
                PublishTooltip(MenuState.TabTooltip(MenuState.TabIndex(chip)));
            }
        }

        GUI.Label(new Rect(rect.x, rect.y + 44f, 90f, 30f), "SEARCH", _headerStyle);
        var search = MenuState.ViewState.SearchText ?? "";
        // The search field accepts at most 128 characters. Any edit rebuilds the filtered view.
        var changed = GUI.TextField(new Rect(rect.x + 90f, rect.y + 44f, 460f, 30f), search, 128, _inputStyle);
        if (!string.Equals(changed, search, StringComparison.Ordinal))
        {
            MenuState.SetSearch(changed);
            _viewDirty = true;
        }

        var scroll = new Rect(rect.x, rect.y + 86f, rect.width, rect.height - 86f);
        var state = MenuState.ViewState;
        var offset = state.GetScrollOffset(_scrollKey);
        GUILayout.BeginArea(scroll);
        // The vertical scrollbar is always shown, so the content width stays the same when the
        // page gets longer.
        var next = GUILayout.BeginScrollView(new Vector2(0f, offset), false, true, GUILayout.Height(scroll.height));
        DrawNav();
        // A zero-size rect marks where the page begins below the nav. Its y is the offset used for
        // a jump.
        var contentTop = GUILayoutUtility.GetRect(0f, 0f);
        DrawPage();
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        // Only a real change from the user is written back to the stored offset.
        if (next.y != offset) state.SetScrollOffset(_scrollKey, next.y);
        if (_jumpToPage && Event.current.type == EventType.Repaint)
        {
            _jumpToPage = false;
            // The page's position is only final in the repaint pass.
            state.SetScrollOffset(_scrollKey, contentTop.y);
        }
    }

    private static void DrawNav()
    {
        GUILayout.Label("BROWSE", _sectionStyle, GUILayout.Height(28f));
        var selected = MenuState.ViewState.SelectedNavKey;
        // _navRows was flattened by BuildView; walk it rather than the tree.
        foreach (var item in _navRows)
        {
            const float indent = 24f;
            var depth = item.Depth * indent;
            // Groups and items with children get a "+" or "-" marker. Other rows get four spaces
            // so the labels line up.
            var folder = item.Kind == MenuNavKind.Group || item.Children.Count > 0;
            var style = item.Kind == MenuNavKind.Group
                ? _navGroupStyle
                : string.Equals(item.Target, selected, StringComparison.OrdinalIgnoreCase) ? _navActiveStyle : _navStyle;
            GUILayout.BeginHorizontal(GUILayout.Height(28f));
            GUILayout.Space(depth);
            // The button narrows by the indent so the detail column lines up. At depth 2, 48 units
            // of indent leave a 512-wide button.
            if (GUILayout.Button((folder ? (item.Collapsed ? "+  " : "-  ") : "    ") + MenuText.Shorten(item.Label, 56), style, GUILayout.Width(NavWidth - depth), GUILayout.Height(28f)))
                OnNavClick(item);
            GUILayout.Label(item.Detail ?? "", ToneStyle(item.Tone, _mutedStyle), GUILayout.Width(220f), GUILayout.Height(28f));
            GUILayout.EndHorizontal();
        }
    }

    private static void DrawPage()
    {
        var page = _page;
        if (page == null) return;
        GUILayout.Space(22f);
        // The home page draws no title line.
        if (page.Kind != MenuPageKind.Home) GUILayout.Label((page.Title ?? "").ToUpperInvariant(), _pageTitleStyle, GUILayout.Height(34f));
        if (!string.IsNullOrWhiteSpace(page.Meta)) GUILayout.Label(page.Meta, _metaStyle);
        if (!string.IsNullOrWhiteSpace(page.Description)) GUILayout.Label(page.Description, _wrapStyle);
        foreach (var section in page.Sections) DrawSection(section);
    }

    private static void DrawSection(MenuSection section)
    {
        if (!string.IsNullOrWhiteSpace(section.Title))
        {
            GUILayout.Space(10f);
            var text = section.Title.ToUpperInvariant();
            // Only titled, collapsible sections get a clickable header. An untitled section always
            // shows its rows.
            if (!section.Collapsible) GUILayout.Label(text, _sectionStyle, GUILayout.Height(28f));
            else if (GUILayout.Button((section.Collapsed ? "+  " : "-  ") + text, _sectionButtonStyle, GUILayout.Height(28f)))
            {
                MenuState.SetCollapsed(section.Key, !section.Collapsed);
                _viewDirty = true;
            }
            if (section.Collapsed) return;
        }

        foreach (var row in section.Rows) DrawRow(row);
    }

    private static void DrawRow(MenuRow row)
    {
        GUILayout.BeginHorizontal(_rowStyle, GUILayout.MinHeight(34f));
        // A row that published stat-grid cells owns the row outright; the
        // label and control slots belong to form rows.
        if (row.Stats.Count > 0)
        {
            foreach (var stat in row.Stats)
                GUILayout.Label(stat.Value + "  " + stat.Label, ToneStyle(stat.Tone, _labelStyle),
                    GUILayout.Height(26f), GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            return;
        }

        // For Open rows the label itself is the button that navigates.
        if (row.Control.Kind == MenuControlKind.Open)
        {
            if (GUILayout.Button(MenuText.Shorten(row.Label, 44) + "  >", _framelessButtonStyle,
                    GUILayout.Width(LabelWidth), GUILayout.Height(26f)))
            {
                Invoke(row, null);
            }
        }
        else GUILayout.Label(row.Label ?? "", _labelStyle, GUILayout.Width(LabelWidth), GUILayout.MinHeight(26f));

        GUILayout.BeginHorizontal(GUILayout.Width(ControlWidth));
        DrawControl(row);
        GUILayout.EndHorizontal();
        GUILayout.Label(row.Status ?? "", ToneStyle(row.Tone, _mutedStyle), GUILayout.Width(StatusWidth), GUILayout.Height(26f));
        GUILayout.Label(row.Detail ?? "", _wrapStyle, GUILayout.MinHeight(26f), GUILayout.ExpandWidth(true));
        GUILayout.EndHorizontal();
    }

    private static void DrawControl(MenuRow row)
    {
        var control = row.Control;
        switch (control.Kind)
        {
            case MenuControlKind.Toggle:
                // A null or unparsable value counts as off. A click sends the opposite state as
                // the string "true" or "false".
                var enabled = LoaderConfig.TryParseBoolean(row.Value, out var parsed) && parsed;
                if (GUILayout.Button(MenuText.BoolDisplay(enabled), enabled ? _buttonActiveStyle : _buttonStyle, GUILayout.Width(ControlWidth), GUILayout.Height(28f)))
                    Invoke(row, enabled ? "false" : "true");
                break;
            case MenuControlKind.Choice:
                if (GUILayout.Button("<", _buttonStyle, GUILayout.Width(32f), GUILayout.Height(28f)))
                    Invoke(row, MenuText.AdjacentOption(control.Options, row.Value, -1));
                GUILayout.Label(row.Value ?? "", _valueStyle, GUILayout.Width(264f), GUILayout.Height(28f));
                if (GUILayout.Button(">", _buttonStyle, GUILayout.Width(32f), GUILayout.Height(28f)))
                    Invoke(row, MenuText.AdjacentOption(control.Options, row.Value, 1));
                break;
            case MenuControlKind.Slider:
            // Sliders use the same draft-and-apply path as text.
            case MenuControlKind.TextApply:
                DrawTextApply(row);
                break;
            case MenuControlKind.InputLive:
                DrawInput(row);
                break;
            case MenuControlKind.Run:
                if (GUILayout.Button("RUN", _buttonStyle, GUILayout.Width(96f), GUILayout.Height(28f)))
                    Invoke(row, null);
                GUILayout.FlexibleSpace();
                break;
            case MenuControlKind.Open:
                GUILayout.FlexibleSpace();
                break;
            // Unknown kinds show the value as read-only wrapped text.
            default:
                GUILayout.Label(row.Value ?? "", _wrapStyle, GUILayout.Width(ControlWidth), GUILayout.MinHeight(26f));
                break;
        }
    }

    // Text that only takes effect when submitted. The draft stays local, so a
    // half-edited number never reaches the provider's setter; the steppers and
    // APPLY submit it.
    private static void DrawTextApply(MenuRow row)
    {
        var control = row.Control;
        var value = row.Value ?? "";
        var draft = _drafts.TryGetValue(row.Key, out var current) ? current : value;
        var stepped = MenuText.IsStepped(control);
        string step = null;
        // Minus steps from the draft as it was before this frame's typing. Plus, drawn after the
        // field, steps from the text typed this frame.
        if (stepped && GUILayout.Button("-", _buttonStyle, GUILayout.Width(30f), GUILayout.Height(28f)))
            step = MenuText.StepNumber(control, draft, value, -1);

        var max = control.MaxLength > 0 ? control.MaxLength : DefaultMaxLength;
        var next = GUILayout.TextField(draft, max, _inputStyle, GUILayout.Height(28f), GUILayout.ExpandWidth(true));
        if (stepped && GUILayout.Button("+", _buttonStyle, GUILayout.Width(30f), GUILayout.Height(28f)))
            step = MenuText.StepNumber(control, next, value, 1);
        // APPLY submits the typed text as it is.
        if (GUILayout.Button("APPLY", _buttonStyle, GUILayout.Width(76f), GUILayout.Height(28f)))
            step = next;

        // A draft is kept only while it differs from the live value. Typing back "10" over a live
        // "10" removes it.
        if (string.Equals(next, value, StringComparison.Ordinal)) _drafts.Remove(row.Key);
        else _drafts[row.Key] = next;

        // Invoke runs after the draft is stored, so a successful apply can remove it again inside
        // Invoke.
        if (step != null) Invoke(row, step);
    }

    private static void DrawInput(MenuRow row)
    {
        var control = row.Control;
        var value = _drafts.TryGetValue(row.Key, out var draft) ? draft : row.Value ?? "";
        var enabled = GUI.enabled;
        // A field that is not editable is drawn disabled. The previous GUI.enabled is restored
        // right after.
        GUI.enabled = enabled && control.Editable;
        var max = control.MaxLength > 0 ? control.MaxLength : DefaultMaxLength;
        var next = GUILayout.TextField(value, max, _inputStyle, GUILayout.Height(28f), GUILayout.ExpandWidth(true));
        GUI.enabled = enabled;
        if (enabled && control.Editable && !string.Equals(next, value, StringComparison.Ordinal))
        {
            _drafts[row.Key] = next;
            // Each change is sent at once. The draft stays until DropSettledDrafts sees the live
            // value match, or until SetInput rejects it.
            Invoke(row, next);
        }
    }

    private static void DrawConfigEditor(Rect rect)
    {
        var entry = MenuState.ConfigEntry;
        GUILayout.BeginArea(rect);
        GUILayout.Label((entry.DisplayName ?? "").ToUpperInvariant(), _pageTitleStyle, GUILayout.Height(34f));
        GUILayout.Label(MenuText.ConfigFileMeta(entry), _metaStyle);
        // A mod without a config file path gets an explanation instead of an editor.
        if (!entry.HasConfig || string.IsNullOrWhiteSpace(entry.ConfigPath))
        {
            GUILayout.Space(16f);
            GUILayout.Label("No file-backed config was detected for this mod. Some RedLoader mods register live settings only after they are hosted.", _wrapStyle);
            GUILayout.EndArea();
            return;
        }

        // A config that cannot be saved shows only its status text.
        if (!MenuState.ConfigCanSave)
        {
            GUILayout.Space(16f);
            GUILayout.Label(MenuState.ConfigStatus ?? "", _wrapStyle);
            GUILayout.EndArea();
            return;
        }

        var state = MenuState.ViewState;
        var offset = state.GetScrollOffset(_scrollKey);
        // The editor is 100 shorter than the body, which leaves room for the title, meta line and
        // button row.
        var next = GUILayout.BeginScrollView(new Vector2(0f, offset), false, true, GUILayout.Height(rect.height - 100f));
        var text = MenuState.ConfigText ?? "";
        var changed = GUILayout.TextArea(text, GUILayout.ExpandHeight(true));
        if (!string.Equals(changed, text, StringComparison.Ordinal)) MenuState.SetConfigText(changed);
        GUILayout.EndScrollView();
        if (next.y != offset) state.SetScrollOffset(_scrollKey, next.y);

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("SAVE", _buttonActiveStyle, GUILayout.Width(110f), GUILayout.Height(32f)))
            SaveConfig();
        if (GUILayout.Button("REVERT", _buttonStyle, GUILayout.Width(110f), GUILayout.Height(32f)))
            RevertConfig();
        // The flag comes from Update's copy, so the label can trail an edit by one frame.
        GUILayout.Label(_configDirty ? "UNSAVED" : "", _statusWarningStyle, GUILayout.Width(90f), GUILayout.Height(32f));
        GUILayout.Label("Most RedLoader and BepInEx config changes require a restart or mod reload.", _mutedStyle, GUILayout.Height(32f));
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    private static void DrawFooter(Rect rect)
    {
        if (GUI.Button(new Rect(rect.x, rect.y, 150f, rect.height), "BACK", _footerButtonStyle)) GoBack();
        // Footer text priority: the config status in the editor, then the page's footer status,
        // then the last result.
        var task = MenuState.IsConfigOpen ? MenuState.ConfigStatus : _page?.FooterStatus;
        GUI.Label(new Rect(rect.x + 170f, rect.y, rect.width - 380f, rect.height), !string.IsNullOrWhiteSpace(task) ? task : _result ?? "", _metaStyle);
        if (GUI.Button(new Rect(rect.xMax - 190f, rect.y, 190f, rect.height), "REFRESH", _footerButtonStyle))
        {
            MenuState.Refresh(out var refreshStatus);
            SetStatus(refreshStatus);
        }
    }

    private static void Invoke(MenuRow row, string value)
    {
        // Handles a row action by its intent kind. Intent kinds not listed here do nothing.
        switch (row.Intent.Kind)
        {
            case MenuIntentKind.Open:
                OpenPage(row.Intent.Key);
                PublishTooltip(row.Tooltip);
                break;
            case MenuIntentKind.SetFilter:
                MenuState.SetFilter(row.Intent.Key);
                _viewDirty = true;
                PublishTooltip(row.Tooltip);
                break;
            case MenuIntentKind.Expand:
            case MenuIntentKind.Collapse:
                MenuState.SetCollapsed(row.Intent.Key, row.Intent.Kind == MenuIntentKind.Collapse);
                _viewDirty = true;
                break;
            case MenuIntentKind.ApplySetting:
                // Ignored unless the intent names the provider that is open now (ids compared
                // case-insensitively).
                if (!IsOpenProvider(row.Intent.ProviderId)) return;
                // The draft is removed only on success, so rejected text stays in the field.
                if (MenuState.ApplySetting(row.Intent.Scope, row.Intent.Key, value ?? "", out var applyStatus)) _drafts.Remove(row.Key);
                SetStatus(applyStatus);
                break;
            case MenuIntentKind.ApplyConfigValue:
                if (MenuState.ApplyConfigValue(row.Intent.ProviderId, row.Intent.Key, value ?? "", out var configStatus)) _drafts.Remove(row.Key);
                SetStatus(configStatus);
                break;
            case MenuIntentKind.SetInput:
                // A rejected input drops its draft; an accepted one stays until
                // the live value catches up.
                if (IsOpenProvider(row.Intent.ProviderId) &&
                    !MenuState.SetInput(row.Intent.ProviderId, row.Intent.Scope, row.Intent.FieldId, value ?? ""))
                    _drafts.Remove(row.Key);
                break;
            case MenuIntentKind.RunCommand:
                // A command runs only from a Run control on the open provider.
                if (row.Control.Kind != MenuControlKind.Run || !IsOpenProvider(row.Intent.ProviderId)) return;
                MenuState.RunCommand(row.Intent.CommandId, out var runtimeStatus);
                SetStatus(runtimeStatus);
                break;
            case MenuIntentKind.OpenConfigFile:
                OpenConfig(MenuState.FindEntry(row.Intent.EntryId));
                PublishTooltip(row.Tooltip);
                break;
            case MenuIntentKind.OpenLiveSettings:
                OpenFallbackLiveControls(row.Intent.EntryId, OpenLiveSettings);
                break;
            case MenuIntentKind.OpenModActions:
                OpenFallbackLiveControls(row.Intent.EntryId, OpenModActions);
                break;
        }
    }

    private static bool IsOpenProvider(string providerId) =>
        string.Equals(MenuState.ProviderEntry?.Id, providerId, StringComparison.OrdinalIgnoreCase);

    // A foldout toggles in place: expanding one must not scroll to its page,
    // or every expansion would keep losing the rows just opened.
    private static void OnNavClick(MenuNavItem item)
    {
        if (item.Kind == MenuNavKind.Group)
        {
            MenuState.SetCollapsed(item.Key, !item.Collapsed);
            _viewDirty = true;
            return;
        }

        // A provider with children folds instead of navigating: its row stays
        // put and its subsections disclose in place.
        if (MenuState.FoldNavItem(item))
        {
            _viewDirty = true;
            return;
        }

        OpenPage(item.Target);
        PublishTooltip(item.Label);
    }

    private static void OpenPage(string pageKey)
    {
        MenuState.CloseConfig();
        MenuState.Open(pageKey);
        _result = null;
        _viewDirty = true;
        // Asks the next paint to scroll the newly opened page to the top of the view.
        _jumpPending = true;
    }

    // Unity's TextFields still hold keyboardControl while an action map owns
    // Tab and arrows, so they would swallow the semantic Back the rest of this
    // screen receives. The first press blurs the field and keeps the page;
    // only an unfocused one navigates.
    private static void NavigateBack()
    {
        if (GUIUtility.keyboardControl != 0)
        {
            GUIUtility.keyboardControl = 0;
            return;
        }

        GoBack();
    }

    private static void GoBack()
    {
        // The config editor closes first. Otherwise MenuState.Back goes back a step, and when it
        // returns false the whole menu hides.
        if (MenuState.IsConfigOpen) MenuState.CloseConfig();
        else if (!MenuState.Back())
        {
            Hide();
            return;
        }

        _result = null;
        _viewDirty = true;
    }

    private static void OpenConfig(ModInventoryEntry entry)
    {
        if (entry == null) return;
        MenuState.CloseConfig();
        MenuState.OpenConfig(entry, MaxConfigEditorBytes);
        // A config opened from a row always starts with friendly mode off.
        MenuState.SetFriendlyMode(false);
        _viewDirty = true;
    }

    private static void OpenFallbackLiveControls(string entryId, Action open)
    {
        if (OpenLiveControlsFor(entryId, open, out var status)) SetStatus(status);
    }

    private static void SaveConfig()
    {
        // The inventory refresh is passed in, so the entry list can pick up the saved file.
        MenuState.SaveConfig(() => RuntimeEntryPoint.RefreshModInventory(), out var status);
        SetStatus(status);
    }

    private static void RevertConfig()
    {
        // Focus is dropped first, because a focused TextArea keeps its own edit buffer and would
        // keep showing the text that was just reverted.
        GUIUtility.keyboardControl = 0;
        MenuState.RevertConfig();
        SetStatus("REVERT - Reverted unsaved config edits.");
    }

    private static void SetStatus(string text)
    {
        _result = text;
        _viewDirty = true;
        PublishTooltip(text);
    }

    private static void PublishTooltip(string text)
    {
        // A blank text leaves the current tooltip in place.
        if (!string.IsNullOrWhiteSpace(text)) UiState.SetTooltip(text);
    }

    /// <summary>
    /// Neutral tone falls back to the style the caller passes, so each call site keeps its own
    /// default.
    /// </summary>
    private static GUIStyle ToneStyle(MenuTone tone, GUIStyle neutral) => tone switch
    {
        MenuTone.Info => _statusHostedStyle,
        MenuTone.Good => _statusReadyStyle,
        MenuTone.Bad => _statusMissingStyle,
        MenuTone.Warn => _statusWarningStyle,
        _ => neutral
    };

    private static void EnsureStyles()
    {
        if (_rowStyle != null) return;
        _windowTex = MakeTexture(new Color(0.035f, 0.04f, 0.042f, 1f));
        _panelTex = MakeTexture(new Color(0.015f, 0.014f, 0.012f, 0.93f));
        _rowTex = MakeTexture(new Color(1f, 1f, 1f, 0.075f));
        _lineTex = MakeTexture(new Color(0.3f, 0.62f, 0.72f, 0.55f));
        _buttonTex = MakeTexture(new Color(0.09f, 0.1f, 0.1f, 0.92f));
        _buttonHoverTex = MakeTexture(new Color(0.16f, 0.17f, 0.16f, 0.96f));
        _buttonSelectedTex = MakeTexture(new Color(0.32f, 0.29f, 0.18f, 0.98f));
        // Text colour used for hover and active states of frameless and active buttons.
        var action = new Color(1f, 0.92f, 0.62f, 1f);

        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
        _pageTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
        _breadcrumbStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.72f, 0.74f, 0.72f, 1f) } };
        _statusLineStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.72f, 0.8f, 0.78f, 1f) } };
        _sectionStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
        _metaStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, normal = { textColor = new Color(0.72f, 0.8f, 0.78f, 1f) } };
        _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
        _valueStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        _mutedStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.74f, 0.78f, 0.77f, 1f) } };
        _wrapStyle = new GUIStyle(_mutedStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
        _headerStyle = new GUIStyle(_mutedStyle) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.78f, 0.88f, 0.86f, 1f) } };
        // The row box uses one background in every state, so rows do not flash on hover or focus.
        _rowStyle = new GUIStyle(GUI.skin.box) { padding = new RectOffset(10, 10, 6, 6), margin = new RectOffset(0, 0, 2, 2) };
        SetStyleBackground(_rowStyle, _rowTex);

        _framelessButtonStyle = new GUIStyle(GUIStyle.none) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white }, hover = { textColor = action }, active = { textColor = action } };
        _sectionButtonStyle = new GUIStyle(_framelessButtonStyle) { fontSize = 17 };
        _navStyle = new GUIStyle(_framelessButtonStyle) { fontSize = 15, fontStyle = FontStyle.Normal };
        _navActiveStyle = new GUIStyle(_navStyle) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.96f, 0.84f, 0.48f, 1f) } };
        _navGroupStyle = new GUIStyle(_framelessButtonStyle) { fontSize = 13, normal = { textColor = new Color(0.78f, 0.88f, 0.86f, 1f) } };
        _footerButtonStyle = new GUIStyle(_framelessButtonStyle) { fontSize = 24, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.68f, 0.68f, 0.66f, 1f) } };
        _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white }, hover = { textColor = Color.white }, active = { textColor = Color.white }, padding = new RectOffset(8, 8, 4, 4), border = new RectOffset(1, 1, 1, 1) };
        SetButtonBackgrounds(_buttonStyle, _buttonTex, _buttonHoverTex, _buttonHoverTex);
        _buttonActiveStyle = new GUIStyle(_buttonStyle) { normal = { textColor = new Color(0.96f, 0.84f, 0.48f, 1f) }, hover = { textColor = action }, active = { textColor = action } };
        SetButtonBackgrounds(_buttonActiveStyle, _buttonSelectedTex, _buttonSelectedTex, _buttonSelectedTex);
        _statusReadyStyle = CreateStatusStyle(new Color(0.42f, 0.95f, 0.64f, 1f));
        _statusHostedStyle = CreateStatusStyle(new Color(0.35f, 0.82f, 1f, 1f));
        _statusWarningStyle = CreateStatusStyle(new Color(1f, 0.78f, 0.34f, 1f));
        _statusMissingStyle = CreateStatusStyle(new Color(1f, 0.36f, 0.32f, 1f));
        _inputStyle = new GUIStyle(GUI.skin.textField) { richText = false, fontSize = 14, alignment = TextAnchor.MiddleLeft };

        // Rich text is turned off on these styles, so markup in mod-supplied labels is shown
        // literally. _statusLineStyle is left out and keeps rich text.
        foreach (var style in new[] {
            _titleStyle, _pageTitleStyle, _breadcrumbStyle, _sectionStyle, _metaStyle,
            _labelStyle, _valueStyle, _mutedStyle, _wrapStyle, _headerStyle,
            _framelessButtonStyle, _sectionButtonStyle, _navStyle, _navActiveStyle, _navGroupStyle, _footerButtonStyle, _buttonStyle, _buttonActiveStyle
        })
        {
            style.richText = false;
        }
    }

    private static void SetStyleBackground(GUIStyle style, Texture2D texture)
    {
        style.normal.background = texture;
        style.hover.background = texture;
        style.active.background = texture;
        style.focused.background = texture;
        style.onNormal.background = texture;
        style.onHover.background = texture;
        style.onActive.background = texture;
        style.onFocused.background = texture;
    }

    /// <summary>
    /// Toggled "on" states use the active texture, and focus reuses the hover texture.
    /// </summary>
    private static void SetButtonBackgrounds(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active)
    {
        style.normal.background = normal;
        style.hover.background = hover;
        style.active.background = active;
        style.focused.background = hover;
        style.onNormal.background = active;
        style.onHover.background = active;
        style.onActive.background = active;
        style.onFocused.background = active;
    }

    private static GUIStyle CreateStatusStyle(Color color) => new(GUI.skin.label)
    {
        richText = false,
        fontSize = 11,
        fontStyle = FontStyle.Bold,
        alignment = TextAnchor.MiddleLeft,
        normal = { textColor = color }
    };

    private static Texture2D MakeTexture(Color color)
    {
        var texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, color);
        // Apply uploads the single set pixel; without it the texture would not show the colour.
        texture.Apply();
        return texture;
    }

    private static void DrawSolid(Rect rect, Texture texture)
    {
        // A texture that is not created yet is skipped instead of drawn.
        if (texture != null) GUI.DrawTexture(rect, texture);
    }

    /// <summary>
    /// Cleared and refilled by BuildView, so one list is reused for the whole lifetime of the menu.
    /// </summary>
    private static readonly List<MenuNavItem> _navRows = new();
    private static readonly List<string> _chipLabels = new();
    /// <summary>
    /// Unsubmitted text per row key, compared ordinally. Cleared on page change and on hide.
    /// </summary>
    private static readonly Dictionary<string, string> _drafts = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts true, so the very first paint builds the view.
    /// </summary>
    private static bool _viewDirty = true;
}
