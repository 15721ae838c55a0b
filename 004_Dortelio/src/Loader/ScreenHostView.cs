/*
 * Builds one shared full-screen overlay for a host session and manages the input state that goes
 * with it. ScreenHostSnapshot is an immutable, timestamped record of a session's state.
 * ScreenHostView builds the canvas hierarchy on demand (a click blocker, a left shade, and a frame
 * holding a themed left panel and a content area) and rebuilds it when the theme tier changes.
 * Prepare must run before Show, because it creates the objects that Show, Tick and Hide touch.
 * ScreenHostInput saves the cursor and UI selection in Enter, checks the input block in Hold each
 * frame, and restores both in Exit.
 */
using System;
using Dortelio.Sons;
using TheForest.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SonsInput = global::Sons.Input;

namespace Dortelio.Loader;

/// <summary>
/// Immutable record with a private constructor, so Create is the only way to build one outside the
/// class.
/// </summary>
public sealed class ScreenHostSnapshot
{
    private ScreenHostSnapshot(string ownerId, ScreenHostState state,
        ScreenHostOrigin origin, string tier, string detail, string updatedUtc)
    {
        OwnerId = ownerId;
        State = state;
        Origin = origin;
        Tier = tier;
        Detail = detail;
        UpdatedUtc = updatedUtc;
    }

    public string OwnerId { get; }
    public ScreenHostState State { get; }
    public ScreenHostOrigin Origin { get; }
    public string Tier { get; }
    public string Detail { get; }
    public string UpdatedUtc { get; }

    /// <summary>
    /// A null, empty or whitespace tier is stored as "plain". UpdatedUtc is the current UTC time in
    /// the round-trip "O" format, which ends in a +00:00 offset.
    /// </summary>
    internal static ScreenHostSnapshot Create(string ownerId, ScreenHostState state,
        ScreenHostOrigin origin, string tier, string detail)
    {
        return new ScreenHostSnapshot(ownerId, state, origin,
            string.IsNullOrWhiteSpace(tier) ? "plain" : tier, detail,
            DateTimeOffset.UtcNow.ToString("O"));
    }
}

/// <summary>
/// Every field is static, so only one overlay and one session can be shown at a time. A second
/// Prepare replaces the session held by the first.
/// </summary>
internal static class ScreenHostView
{
    private static readonly Color ShadeColor = new Color(0f, 0f, 0f, 0.7f);
    /// <summary>
    /// Nearly transparent but marked as a raycast target, so the full-screen blocker catches
    /// pointer clicks over the whole screen without visibly darkening it.
    /// </summary>
    private static readonly Color BlockerColor = new Color(0f, 0f, 0f, 0.001f);

    /// <summary>
    /// Screen-space overlay canvases with a lower sorting order are drawn beneath this one.
    /// </summary>
    private const int SortingOrder = 4700;
    /// <summary>
    /// With matchWidthOrHeight set to 1, scaling follows screen height only. A 2160-pixel-tall
    /// screen therefore renders the UI at twice the size it has at 1080.
    /// </summary>
    private const float ReferenceHeight = 1080f;

    private static GameObject _root;
    private static Canvas _canvas;
    private static GameObject _capture;
    private static RectTransform _shade;
    private static RectTransform _frame;
    private static RectTransform _left;
    private static LayoutElement _leftElement;
    private static RectTransform _content;
    private static RawImage _stageImage;
    private static MenuLabel _title;
    private static MenuLabel _subtitle;
    private static MenuLabel _status;
    private static MenuLabel _hints;
    private static Button _back;
    private static MenuScroll _scroll;
    private static ScreenPanel _panel;
    private static ScreenHostSession _session;
    private static string _customHints;
    private static string _themeTier = "plain";
    /// <summary>
    /// -1 never equals real geometry, so the first ApplyGeometry after creation or Release always
    /// lays out the frame.
    /// </summary>
    private static float _inset = -1f;
    private static float _navWidth = -1f;
    /// <summary>
    /// Last screen size passed to ApplyGeometry. Tick compares against it to detect a resize.
    /// </summary>
    private static int _screenWidth;
    private static int _screenHeight;

    /// <summary>
    /// Unity's overloaded null comparison also treats destroyed objects as null, so this turns
    /// false once the root has been destroyed.
    /// </summary>
    internal static bool IsAlive => _root != null && _canvas != null;
    internal static string Tier => _themeTier;
    internal static ScreenPanel Panel => _panel;
    internal static RectTransform LeftPanel => _left;
    internal static RectTransform ContentRect => _content;

    /// <summary>
    /// Rebuilds the hierarchy if needed and clears text left from the previous session. The root
    /// stays hidden until Show. A null title becomes an empty header, and custom hints are dropped
    /// so the default hints return.
    /// </summary>
    internal static void Prepare(ScreenHostSession session)
    {
        EnsureCreated();
        _session = session;
        _customHints = null;
        _title.Set((session.Title ?? "").ToUpperInvariant());
        _subtitle.Show(session.Subtitle);
        _status.Set("");
        RefreshHints(session);
        _stageImage.texture = null;
        _stageImage.gameObject.SetActive(false);
        _capture.SetActive(false);
        _root.SetActive(false);
        _panel.Begin(session.OwnerId);
    }

    /// <summary>
    /// Geometry is recomputed before activation so a screen size change since Prepare is applied
    /// before the first visible frame.
    /// </summary>
    internal static void Show(ScreenHostSession session)
    {
        ApplyGeometry();
        _root.SetActive(true);
        _panel.Show();
    }

    /// <summary>
    /// Panel timing uses unscaled time, so it keeps advancing while the game's time scale is zero.
    /// </summary>
    internal static void Tick()
    {
        if (Screen.width != _screenWidth || Screen.height != _screenHeight) ApplyGeometry();
        MenuScroll.Tick(false);
        _panel.Tick(Time.unscaledTime);
    }

    /// <summary>
    /// Each object is null-checked because Hide can run before anything is created or after
    /// Release. The hierarchy is only deactivated and is kept for reuse.
    /// </summary>
    internal static void Hide()
    {
        _session = null;
        _customHints = null;
        _panel?.End();
        if (_stageImage != null)
        {
            _stageImage.texture = null;
            _stageImage.gameObject.SetActive(false);
        }
        if (_capture != null) _capture.SetActive(false);
        if (_root != null) _root.SetActive(false);
    }

    internal static void SetCapture(bool active)
    {
        if (_capture != null) _capture.SetActive(active);
    }

    internal static void SetStatus(string text)
    {
        _status?.Set(text ?? "");
    }

    /// <summary>
    /// The text overrides the default hints until Prepare or Hide clears it. Passing null returns
    /// to the generated hints.
    /// </summary>
    internal static void SetHints(ScreenHostSession session, string text)
    {
        _customHints = text;
        RefreshHints(session);
    }

    /// <summary>
    /// The default hint uses the name of the key bound to the back binding, or Escape when no
    /// binding is found. Drag and zoom hints are added only when the session has a stage.
    /// </summary>
    internal static void RefreshHints(ScreenHostSession session)
    {
        if (_hints == null) return;
        if (_customHints != null)
        {
            _hints.Set(_customHints);
            return;
        }
        var back = InputBindings.Snapshot().TryGetValue("openacai.ui.back",
            out KeybindSnapshot snapshot) ? snapshot.KeyName : KeyCode.Escape.ToString();
        _hints.Set(session?.Stage != null
            ? back + " back     Drag rotate     Wheel zoom     Middle-drag raise     Double-click reset"
            : back + " back");
    }

    /// <summary>
    /// The stage view draws into the shared stage image inside the content rect, so only one stage
    /// can be shown at a time.
    /// </summary>
    internal static ScreenStageView CreateStageView(PreviewStage stage, bool disposeOnClose)
    {
        return new ScreenStageView(stage, disposeOnClose, _stageImage, _content, _canvas);
    }

    /// <summary>
    /// A null camera is correct for a screen-space overlay canvas. The check is false while the
    /// overlay is inactive.
    /// </summary>
    internal static bool PointerOverContent()
    {
        return _content != null && _root != null && _root.activeInHierarchy
            && RectTransformUtility.RectangleContainsScreenPoint(_content, Input.mousePosition, null);
    }

    /// <summary>
    /// IsChildOf is also true for the root itself.
    /// </summary>
    internal static bool Contains(GameObject target)
    {
        return _root != null && target != null && target.transform.IsChildOf(_root.transform);
    }

    /// <summary>
    /// Destroying the root destroys every child, so only the static references need clearing.
    /// Resetting the cached geometry to -1 forces the next build to lay out again.
    /// </summary>
    internal static void Release()
    {
        _scroll?.Release();
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _canvas = null;
        _capture = null;
        _shade = null;
        _frame = null;
        _left = null;
        _leftElement = null;
        _content = null;
        _stageImage = null;
        _title = null;
        _subtitle = null;
        _status = null;
        _hints = null;
        _back = null;
        _scroll = null;
        _panel = null;
        _session = null;
        _customHints = null;
        _inset = -1f;
        _navWidth = -1f;
    }

    /// <summary>
    /// Screen size is recorded before the early return, so Tick does not call this again every
    /// frame when the size changed but the geometry did not. The shade is anchored to the left edge
    /// across the full height, so inset 40 and nav 420 give a shade 460 units wide.
    /// </summary>
    private static void ApplyGeometry()
    {
        _screenWidth = Screen.width;
        _screenHeight = Screen.height;
        MenuRenderer.PanelGeometry(out float inset, out float inner, out float nav);
        if (inset == _inset && nav == _navWidth) return;
        _inset = inset;
        _navWidth = nav;
        MenuWidgets.Stretch(_frame, inset, inner, inset, inner);
        _leftElement.minWidth = nav;
        _leftElement.preferredWidth = nav;
        _shade.sizeDelta = new Vector2(inset + nav, 0f);
    }

    /// <summary>
    /// The hierarchy is reused while it is alive and the theme tier still matches. A tier change
    /// destroys it and builds it again with the new theme. The root is inactive while it is built.
    /// Later siblings draw on top, so the blocker sits under the shade, and the frame draws above
    /// both.
    /// </summary>
    private static void EnsureCreated()
    {
        if (IsAlive && _themeTier == MenuTheme.TierName) return;
        Release();
        using (Timings.Measure("ui.screen-host", "create", MenuTheme.TierName))
        {
            _themeTier = MenuTheme.TierName;
            _root = new GameObject("Dortelio Screen Host");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.SetActive(false);
            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = SortingOrder;
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, ReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
            _root.AddComponent<GraphicRaycaster>();
            CreateCapture(_root.transform);

            var blocker = MenuWidgets.CreateImage("Blocker", _root.transform, BlockerColor);
            MenuWidgets.Stretch(blocker.rectTransform, 0f, 0f, 0f, 0f);
            blocker.raycastTarget = true;

            _shade = MenuWidgets.CreateImage("Shade", _root.transform, ShadeColor).rectTransform;
            _shade.anchorMin = Vector2.zero;
            _shade.anchorMax = new Vector2(0f, 1f);
            _shade.pivot = new Vector2(0f, 0.5f);
            _shade.anchoredPosition = Vector2.zero;

            _frame = MenuWidgets.CreateRect("Frame", _root.transform);
            // The left panel takes its fixed nav width from its LayoutElement, and the flexible
            // content area fills the rest of the row.
            var frameRow = _frame.gameObject.AddComponent<HorizontalLayoutGroup>();
            frameRow.spacing = 16f;
            frameRow.childControlWidth = true;
            frameRow.childForceExpandWidth = false;
            frameRow.childControlHeight = true;
            frameRow.childForceExpandHeight = true;
            CreateLeftPanel(_frame);

            _content = MenuWidgets.CreateRect("Content", _frame);
            MenuWidgets.Flexible(_content.gameObject, 1f);
            var stage = new GameObject("Stage");
            stage.transform.SetParent(_content, false);
            _stageImage = stage.AddComponent<RawImage>();
            _stageImage.color = Color.white;
            _stageImage.raycastTarget = true;
            MenuWidgets.Stretch(_stageImage.rectTransform, 0f, 0f, 0f, 0f);
            // The stage stays hidden until a stage view assigns a texture to it.
            stage.SetActive(false);

            // Built last, because it needs the scroll and back button that CreateLeftPanel
            // assigns.
            _panel = new ScreenPanel(_scroll, _back);
            ApplyGeometry();
        }
    }

    /// <summary>
    /// Lays out a vertical column: header, a scroll list that grows to fill the height, a status
    /// strip, and a footer with the back button and key hints.
    /// </summary>
    private static void CreateLeftPanel(Transform parent)
    {
        var image = MenuWidgets.CreateImage("Panel", parent, Color.clear);
        MenuTheme.ApplyPanelBackground(image);
        _left = image.rectTransform;
        _leftElement = image.gameObject.AddComponent<LayoutElement>();
        _leftElement.flexibleWidth = 0f;
        var layout = image.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(28, 28, 0, 0);
        layout.spacing = 4f;
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;

        var headerRow = MenuRenderer.Band(image.transform, "Header", 76f, false);
        var titles = MenuWidgets.Column(headerRow, "Titles", 1f);
        _title = MenuLabel.Create(titles, "Title", 28f, MenuWidgets.TextColor, true, false, 0);
        _subtitle = MenuLabel.Create(titles, "Subtitle", 15f, MenuWidgets.MutedColor, false, false, 0);
        // Rich text is off, so markup in the session subtitle is shown literally.
        _subtitle.Text.richText = false;

        _scroll = MenuScroll.Create(image.transform, "PanelScroll", 60f, true);
        _scroll.Primary = true;
        MenuRenderer.Grow(_scroll.Root);

        var statusRow = MenuRenderer.Band(image.transform, "StatusStrip", 52f, true);
        _status = MenuLabel.Create(statusRow, "Status", 15f, MenuWidgets.MutedColor, false, true, 2);
        _status.Text.richText = false;
        MenuWidgets.Flexible(_status.Text.gameObject, 1f);

        var footer = MenuRenderer.Band(image.transform, "Footer", 84f, false);
        _back = MenuWidgets.CreateButton(footer, "BACK", 160f, out _);
        _back.onClick.AddListener(new Action(OnBack));
        _hints = MenuLabel.Create(footer, "KeyHints", 14f, MenuWidgets.MutedColor, false, true, 2);
        _hints.Text.alignment = TextAlignmentOptions.MidlineLeft;
        MenuWidgets.Flexible(_hints.Text.gameObject, 1f);
    }

    /// <summary>
    /// The game's cursor and action-map components sit on an inactive child, so they take effect
    /// only when SetCapture activates it. If adding them throws, a warning is logged and the
    /// overlay is built without them.
    /// </summary>
    private static void CreateCapture(Transform parent)
    {
        _capture = new GameObject("Input");
        _capture.transform.SetParent(parent, false);
        _capture.SetActive(false);
        try
        {
            var cursor = _capture.AddComponent<SonsInput.InputCursorState>();
            cursor._enabled = true;
            cursor._hardwareCursor = true;
            cursor._priority = 100;
            var actions = _capture.AddComponent<SonsInput.InputActionMapState>();
            // Requests the Blocked input state, the same state that Hold polls to confirm the
            // capture is working.
            actions._applyState = InputState.Blocked;
        }
        catch (Exception ex)
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Screen host cursor and input state are unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// The session is read once into a local. A click only goes back while that session is still
    /// current and open.
    /// </summary>
    private static void OnBack()
    {
        var session = _session;
        if (session != null && ScreenHost.IsCurrent(session)
            && session.State == ScreenHostState.Open)
        {
            ScreenHost.Back(session);
        }
    }
}

/// <summary>
/// Holds static state for the single open session between Enter and Exit.
/// </summary>
internal static class ScreenHostInput
{
    private const string SurfaceKind = "screen-host";

    private static EventSystem _eventSystem;
    private static GameObject _returnSelection;
    private static TMP_InputField _focusedInput;
    private static bool _inputWasFocused;
    private static bool _leavingInput;
    private static bool _cursorVisible;
    private static CursorLockMode _cursorLock;

    /// <summary>
    /// Repeat calls return true without a second acquire. When acquisition fails, Focus stays null.
    /// </summary>
    internal static bool TryAcquire(ScreenHostSession session)
    {
        if (session.Focus != null) return true;
        if (!InputBindings.TryAcquireFocus(session.OwnerId, out IDisposable focus,
            session.AllowedKeybindIds))
            return false;
        session.Focus = focus;
        return true;
    }

    internal static void MarkSurface(ScreenHostSession session, string view)
    {
        UiState.MarkVisible(session.SurfaceId, session.Title, SurfaceKind, view,
            "theme=" + session.Tier);
        session.SurfaceShown = true;
    }

    /// <summary>
    /// Saves the current selection and cursor state for Exit, then enables the capture and frees
    /// the cursor. The pending re-assert is cleared.
    /// </summary>
    internal static void Enter(ScreenHostSession session)
    {
        var eventSystem = EventSystem.current;
        _eventSystem = eventSystem;
        _returnSelection = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        _focusedInput = null;
        _inputWasFocused = false;
        _leavingInput = false;
        _reassertFrame = -1;
        _cursorVisible = Cursor.visible;
        _cursorLock = Cursor.lockState;
        ScreenHostView.SetCapture(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        MarkSurface(session, "open:" + session.Origin);
    }

    /// <summary>
    /// Returns false once the event system has changed or been disabled. During the opening frame
    /// and the one after it, or while input is Blocked, it returns true. Otherwise it toggles the
    /// capture off and on once and allows that frame and the next: a re-assert at frame 100 returns
    /// true on 100 and 101, then false from 102 unless Blocked returns.
    /// </summary>
    internal static bool Hold(ScreenHostSession session)
    {
        var eventSystem = EventSystem.current;
        if (eventSystem == null || eventSystem != _eventSystem || !eventSystem.isActiveAndEnabled)
            return false;
        TrackTextField(eventSystem);
        if (Time.frameCount <= session.OpenedFrame + 1
            || SonsInput.InputSystem.GetState(InputState.Blocked))
        {
            _reassertFrame = -1;
            return true;
        }
        if (_reassertFrame >= 0) return Time.frameCount <= _reassertFrame + 1;
        _reassertFrame = Time.frameCount;
        ScreenHostView.SetCapture(false);
        ScreenHostView.SetCapture(true);
        return true;
    }

    internal static bool BackPressed() =>
        InputBindings.IsPressed("openacai.ui.back");

    /// <summary>
    /// True for one call after Hold saw a text field focused, or saw one that lost focus since the
    /// previous Hold. It closes the field and clears the tracking.
    /// </summary>
    internal static bool LeaveTextField()
    {
        if (!_leavingInput) return false;
        if (_focusedInput != null) _focusedInput.DeactivateInputField(false);
        _focusedInput = null;
        _inputWasFocused = false;
        _leavingInput = false;
        return true;
    }

    /// <summary>
    /// Focus is cleared before disposal, so a throwing Dispose cannot leave it on the session. The
    /// finally block still hides the surface and resets shared state.
    /// </summary>
    internal static void Exit(ScreenHostSession session, bool wasOpen, ScreenHostCloseReason reason)
    {
        var focus = session.Focus;
        session.Focus = null;
        try
        {
            focus?.Dispose();
        }
        finally
        {
            if (session.SurfaceShown)
            {
                UiState.MarkHidden(session.SurfaceId, session.Title, SurfaceKind, "closed",
                    "Closed: " + reason + ".");
            }
            session.SurfaceShown = false;
            if (wasOpen)
            {
                RestoreSelection();
                // The saved cursor is restored only if the cursor is still visible and unlocked.
                // This leaves alone any change made by other code while the overlay was open.
                if (Cursor.visible && Cursor.lockState == CursorLockMode.None)
                {
                    Cursor.lockState = _cursorLock;
                    Cursor.visible = _cursorVisible;
                }
            }
            _eventSystem = null;
            _returnSelection = null;
            _focusedInput = null;
            _inputWasFocused = false;
            _leavingInput = false;
        }
    }

    /// <summary>
    /// Records whether a text field inside the overlay has focus. The leaving flag also stays set
    /// for the first Hold after the field loses focus: focused at frame 10 and not at 11 still
    /// gives true at 11.
    /// </summary>
    private static void TrackTextField(EventSystem system)
    {
        var selected = system.currentSelectedGameObject;
        var input = selected != null && ScreenHostView.Contains(selected)
            ? selected.GetComponent<TMP_InputField>() : null;
        _focusedInput = input != null && input.isFocused ? input : null;
        _leavingInput = _focusedInput != null || _inputWasFocused;
        _inputWasFocused = _focusedInput != null;
    }

    /// <summary>
    /// Acts only when the same event system is still current. The selection is changed only if it
    /// is empty or inside the overlay, and the saved object is restored only if it is still active.
    /// </summary>
    private static void RestoreSelection()
    {
        var eventSystem = _eventSystem;
        if (eventSystem == null || eventSystem != EventSystem.current) return;
        var selected = eventSystem.currentSelectedGameObject;
        if (selected == null || ScreenHostView.Contains(selected))
        {
            eventSystem.SetSelectedGameObject(_returnSelection != null && _returnSelection.activeInHierarchy
                ? _returnSelection : null);
        }
    }

    /// <summary>
    /// -1 means no re-assert is pending. Otherwise it holds the frame of the last capture toggle.
    /// </summary>
    private static int _reassertFrame = -1;
}
