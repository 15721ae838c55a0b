#nullable disable
// Shared scroll model for every Mods-menu page. One pitch per page (a row
// when content is uniform, a nav-button slot for the left rail), a thin
// scrollbar, and wheel/keys gliding the content toward a clamped target.

using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dortelio.Loader;

/// <summary>
/// Every created region registers in Regions. Tick drops regions whose root, viewport or content
/// has been destroyed, so a region destroyed along with its parent needs no Release.
/// </summary>
internal sealed class MenuScroll
{
    internal const float PagePitch = 60f;     // page row plus spacing
    internal const float NavPitch = 44f;      // nav button height + spacing
    private const float WheelRows = 3f;       // pitches per mouse notch
    private const float MaxNotches = 3f;      // fast-flick notch cap
    private const float SmoothTime = 0.08f;   // SmoothDamp glide, seconds
    private const float PageFraction = 0.9f;  // keys: this much of the viewport
    private const float ScrollbarWidth = 6f;
    private const float ScrollbarSpacing = 6f;
    private const float ContentSpacing = 4f;  // VerticalLayoutGroup rows
    private const float InputSystemNotch = 120f;

    internal static readonly Color TrackColor = new Color(1f, 1f, 1f, 0.04f);
    internal static readonly Color HandleColor = new Color(0.72f, 0.74f, 0.72f, 0.55f);

    private static readonly List<MenuScroll> Regions = new();
    internal static float LastWheelTime { get; private set; } = float.NegativeInfinity;
    private static bool _inputSystemWheel = true;

    internal RectTransform Root { get; }
    internal ScrollRect ScrollRect { get; }
    internal RectTransform Viewport { get; }
    internal RectTransform Content { get; }
    internal Scrollbar Scrollbar { get; }
    internal float BasePitch { get; }

    // Fallback target for keys when neither the pointer nor the selection picks a region.
    internal bool Primary { get; set; }
    // The wheel is ignored while the pointer is over this rect.
    internal RectTransform WheelExclusion { get; set; }
    private float _target;
    private float _velocity;
    // What Animate last wrote; lets a rebuild be told apart from the user.
    private float _written;
    // False once a write lands off-target (list rebuilt under an animation) or
    // the glide settles, so the region stops until the next ScrollTo.
    private bool _animating;

    internal float Position => Content.anchoredPosition.y;
    internal float MaxPosition => Mathf.Max(0f, Content.rect.height - Viewport.rect.height);
    // Either a glide is running or the ScrollRect still carries drag velocity.
    internal bool IsMoving => _animating ? true : ScrollRect.velocity.sqrMagnitude > 1f;
    private bool Alive => Root != null && Content != null && Viewport != null;

    private MenuScroll(RectTransform root, ScrollRect scrollRect, RectTransform viewport,
        RectTransform content, Scrollbar scrollbar, float basePitch)
    {
        Root = root;
        ScrollRect = scrollRect;
        Viewport = viewport;
        Content = content;
        Scrollbar = scrollbar;
        BasePitch = basePitch;
    }

    internal static MenuScroll Create(Transform parent, string name, float basePitch,
        bool isolateContent = false, bool primary = false)
    {
        GameObject rootObject = new GameObject(name);
        rootObject.transform.SetParent(parent, false);
        RectTransform root = rootObject.AddComponent<RectTransform>();
        ScrollRect scrollRect = rootObject.AddComponent<ScrollRect>();

        // The viewport is almost invisible but still a raycast target, so a drag that starts on
        // empty space between rows still reaches the ScrollRect.
        Image viewport = MenuWidgets.CreateImage("Viewport", root, new Color(0f, 0f, 0f, 0.001f));
        viewport.raycastTarget = true;
        MenuWidgets.Stretch(viewport.rectTransform, 0f, 0f, 0f, 0f);
        viewport.rectTransform.pivot = new Vector2(0f, 1f);
        viewport.gameObject.AddComponent<RectMask2D>();

        GameObject contentObject = new GameObject("Content");
        contentObject.transform.SetParent(viewport.transform, false);
        RectTransform content = contentObject.AddComponent<RectTransform>();
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0f, 1f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        VerticalLayoutGroup layout = contentObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = ContentSpacing;
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        contentObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        if (isolateContent)
        {
            // A nested Canvas keeps the content's rebuilds separate from the
            // parent canvas; RectMask2D still clips through the parent chain.
            contentObject.AddComponent<Canvas>();
            contentObject.AddComponent<GraphicRaycaster>();
        }
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.scrollSensitivity = 0f; // wheel is driven by Tick below
        scrollRect.viewport = viewport.rectTransform;
        scrollRect.content = content;

        Scrollbar scrollbar = CreateScrollbar(root);
        scrollRect.verticalScrollbar = scrollbar;
        // When the content fits, the scrollbar hides and the viewport widens into the space it and
        // its spacing used.
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
        scrollRect.verticalScrollbarSpacing = ScrollbarSpacing;

        MenuScroll region = new MenuScroll(root, scrollRect, viewport.rectTransform, content, scrollbar, basePitch);
        region.Primary = primary;
        Regions.Add(region);
        return region;
    }

    internal void Release()
    {
        Regions.Remove(this);
        if (Root != null)
            Object.Destroy(Root.gameObject);
    }

    // --- frame driver ---------------------------------------------------------

    internal static void Tick(bool blocked)
    {
        // This loop walks backwards so that RemoveAt does not skip the next entry.
        for (int i = Regions.Count - 1; i >= 0; i--)
            if (!Regions[i].Alive)
                Regions.RemoveAt(i);
        if (Regions.Count == 0)
            return;

        if (!blocked)
        {
            float notches = ReadWheel();
            if (notches != 0f)
            {
                // This is recorded for any notch while unblocked, even one that no region takes.
                LastWheelTime = Time.unscaledTime;
                Vector2 pointer = Input.mousePosition;
                MenuScroll region = RegionAt(pointer);
                // With no region under the pointer, region?. does nothing. A notch over the
                // exclusion rect is swallowed rather than passed to another region.
                if (region == null || !region.OverExclusion(pointer))
                    region?.Wheel(notches);
            }
            // The anyKeyDown gate keeps the per-key checks off frames where nothing was pressed.
            if (Input.anyKeyDown)
                ReadKeys();
        }
        // Glides run on unscaled time, so they still move when the time scale is zero. They also
        // keep running while blocked, so a glide that has started still finishes.
        float deltaTime = Time.unscaledDeltaTime;
        foreach (MenuScroll region in Regions)
            region.Animate(deltaTime);
    }

    // --- scrolling ---------------------------------------------------------

    internal void ScrollBy(float pixels)
    {
        // Accumulate off the pending target, not the written position, so fast
        // notches add up while the glide is still catching up.
        ScrollTo((_animating ? _target : Position) + pixels);
    }

    internal void Page(int direction)
    {
        // For example, a 500 px viewport pages by 450 px per key press.
        ScrollBy(direction * Viewport.rect.height * PageFraction);
    }

    internal void ScrollToTop() => ScrollTo(0f);
    internal void ScrollToBottom() => ScrollTo(MaxPosition);

    internal void ScrollTo(float position)
    {
        // A glide starting from rest begins at the current position with no
        // velocity; any drag inertia of the ScrollRect is cancelled so it does
        // not fight the glide.
        if (!_animating)
        {
            _written = Position;
            _velocity = 0f;
        }
        // The ScrollRect's velocity is cleared even when a glide is already running, so drag
        // inertia never competes with the target.
        ScrollRect.velocity = Vector2.zero;
        // The target is clamped to the current scroll range. For example, with content 1000 px
        // tall in a 400 px view, ScrollTo(900) aims at 600.
        _target = Mathf.Clamp(position, 0f, MaxPosition);
        _animating = true;
    }

    internal void JumpTo(float position)
    {
        // Cancelling the glide before SetPosition matters: otherwise the next Animate would pull
        // the content back toward the old target.
        _animating = false;
        _velocity = 0f;
        ScrollRect.StopMovement();
        SetPosition(Mathf.Clamp(position, 0f, MaxPosition));
    }

    internal void Save(string viewKey)
    {
        Save(MenuState.ViewState, viewKey);
    }

    // Stores where the region is headed, so a running glide saves its goal.
    internal void Save(MenuViewState state, string viewKey)
    {
        if (Alive)
            state.SetScrollOffset(viewKey, _animating ? _target : Position);
    }

    internal void Restore(string viewKey)
    {
        Restore(MenuState.ViewState, viewKey);
    }

    internal void Restore(MenuViewState state, string viewKey)
    {
        // Layout is rebuilt first so that MaxPosition reflects the current content. Otherwise the
        // saved offset would be clamped against a stale height.
        LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
        JumpTo(state.GetScrollOffset(viewKey));
    }

    // Bring a laid-out row into view, leaving padding. No-op if already fits.
    internal void ScrollIntoView(RectTransform target, float padding = 24f)
    {
        if (TryFit(target, padding, out float position))
            ScrollTo(position);
    }

    internal void JumpIntoView(RectTransform target, float padding = 24f)
    {
        if (TryFit(target, padding, out float position))
            JumpTo(position);
    }

    private bool TryFit(RectTransform target, float padding, out float position)
    {
        position = 0f;
        if (target == null || !target.IsChildOf(Content))
            return false;

        Rect rect = target.rect;
        float top = Depth(target, rect.yMax);
        float bottom = Depth(target, rect.yMin);
        float current = _animating ? _target : Position;
        float viewportHeight = Viewport.rect.height;
        // Every value here is a depth below the content's top edge. The current position is the
        // depth shown at the viewport's top.
        if (top - padding < current)
        {
            position = top - padding;
            return true;
        }
        if (bottom + padding > current + viewportHeight)
        {
            // Prefer keeping the top edge when the row is taller than the view.
            position = Mathf.Min(top - padding, bottom + padding - viewportHeight);
            return true;
        }
        return false;
    }

    // Place a row at the top of the view, minus padding.
    internal void ScrollToChild(RectTransform target, float padding)
    {
        if (target != null && target.IsChildOf(Content))
            ScrollTo(Depth(target, target.rect.yMax) - padding);
    }

    // Distance of a local y in `target` below the content's top edge.
    private float Depth(RectTransform target, float localY)
    {
        // The content pivot sits at its top edge, so local y is zero there and negative below.
        // Negating it gives a depth that grows downward.
        return -Content.InverseTransformPoint(target.TransformPoint(new Vector3(0f, localY, 0f))).y;
    }

    // --- internal ------------------------------------------------------------

    private void Wheel(float notches)
    {
        // The sign is kept and the size capped. For example, with BasePitch 60, a 5-notch flick
        // scrolls by 3 × 3 × 60 = 540 px. A positive notch moves toward the top.
        float clamped = Mathf.Sign(notches) * Mathf.Min(Mathf.Abs(notches), MaxNotches);
        ScrollBy(-clamped * WheelRows * BasePitch);
    }

    private void Animate(float deltaTime)
    {
        if (!_animating)
            return;
        float current = Position;
        // Someone else moved the content (a rebuild or a drag): stop gliding
        // instead of writing the old course over the new position.
        if (Mathf.Abs(current - _written) > 0.5f)
        {
            _animating = false;
            _velocity = 0f;
            return;
        }
        // Re-clamp: the content may have shrunk since the target was set.
        float goal = Mathf.Clamp(_target, 0f, MaxPosition);
        // The speed is unlimited and the unscaled deltaTime is passed explicitly, because
        // SmoothDamp would otherwise read scaled Time.deltaTime.
        float next = Mathf.SmoothDamp(current, goal, ref _velocity, SmoothTime,
            float.PositiveInfinity, deltaTime);
        // Within half a pixel the glide snaps onto the goal and stops, so it never ends on a
        // fraction or creeps on forever.
        if (Mathf.Abs(next - goal) < 0.5f)
        {
            next = goal;
            _animating = false;
            _velocity = 0f;
        }
        SetPosition(next);
    }

    private void SetPosition(float position)
    {
        Content.anchoredPosition = new Vector2(0f, position);
        _written = position;
    }

    private bool OverExclusion(Vector2 pointer)
    {
        // A null camera treats the rect as being on a Screen Space - Overlay canvas.
        return WheelExclusion != null && WheelExclusion.gameObject.activeInHierarchy
            && RectTransformUtility.RectangleContainsScreenPoint(WheelExclusion, pointer, null);
    }

    private static MenuScroll RegionAt(Vector2 pointer)
    {
        // Later-created regions are checked first, so where two viewports overlap, the newer one
        // takes the wheel and the keys.
        for (int i = Regions.Count - 1; i >= 0; i--)
        {
            MenuScroll region = Regions[i];
            if (region.Root.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(region.Viewport, pointer, null))
                return region;
        }
        return null;
    }

    // The region holding the game's current UI selection, if any.
    private static MenuScroll SelectedRegion()
    {
        EventSystem eventSystem = EventSystem.current;
        GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        if (selected == null)
            return null;
        Transform node = selected.transform;
        foreach (MenuScroll region in Regions)
        {
            if (!region.Root.gameObject.activeInHierarchy)
                continue;
            if (node.IsChildOf(region.Content))
                return region;
        }
        return null;
    }

    private static MenuScroll PrimaryRegion()
    {
        foreach (MenuScroll region in Regions)
            if (region.Primary && region.Root.gameObject.activeInHierarchy)
                return region;
        return null;
    }

    internal static float ReadWheel()
    {
        // The legacy axis reports whole notches. When it reports nothing, fall
        // back to the Input System, whose scroll arrives in InputSystemNotch
        // units; a failure there disables the fallback for the session.
        float notches = Input.mouseScrollDelta.y;
        if (notches != 0f || !_inputSystemWheel)
            return notches;
        try
        {
            Mouse mouse = Mouse.current;
            // The value is scaled to notches. For example, a reading of 240 becomes 2 notches,
            // which Wheel then caps at MaxNotches.
            return mouse != null ? mouse.scroll.ReadValue().y / InputSystemNotch : 0f;
        }
        catch (System.Exception exception)
        {
            _inputSystemWheel = false;
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Mods menu wheel: Input System scroll is unavailable: " + exception.Message);
            return 0f;
        }
    }

    // Keys go to the region under the pointer, then the selected one, then
    // the primary one. Typing in a field keeps TMP's caret keys.
    private static void ReadKeys()
    {
        // If both are pressed in one frame, PageDown wins over PageUp.
        int page = Input.GetKeyDown(KeyCode.PageDown) ? 1 : Input.GetKeyDown(KeyCode.PageUp) ? -1 : 0;
        bool home = Input.GetKeyDown(KeyCode.Home);
        bool end = Input.GetKeyDown(KeyCode.End);
        if (page == 0 && !home && !end)
            return;
        // Checked only after a scroll key was seen, so ordinary typing skips the EventSystem
        // lookup.
        if (IsTyping())
            return;
        MenuScroll region = RegionAt(Input.mousePosition) ?? SelectedRegion() ?? PrimaryRegion();
        if (region == null)
            return;
        // Precedence: Home, then End, then paging.
        if (home)
            region.ScrollToTop();
        else if (end)
            region.ScrollToBottom();
        else
            region.Page(page);
    }

    private static bool IsTyping()
    {
        EventSystem eventSystem = EventSystem.current;
        GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
        return field != null && field.isFocused;
    }

    // A thin track at the region's right edge with a handle on it.
    private static Scrollbar CreateScrollbar(RectTransform root)
    {
        Image track = MenuWidgets.CreateImage("Scrollbar Vertical", root, TrackColor);
        track.raycastTarget = true;
        // Child of the root, outside the viewport's mask.
        AnchorRight(track.rectTransform, ScrollbarWidth);

        Scrollbar scrollbar = track.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        MenuWidgets.NoNavigation(scrollbar);
        Image handle = MenuWidgets.CreateImage("Handle", track.transform, HandleColor);
        handle.raycastTarget = true;
        MenuWidgets.Stretch(handle.rectTransform, 0f, 0f, 0f, 0f);
        scrollbar.handleRect = handle.rectTransform;
        scrollbar.targetGraphic = handle;
        return scrollbar;
    }

    // Fixed width at the root's right edge, full height.
    private static void AnchorRight(RectTransform rect, float width)
    {
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, 0f);
    }
}
