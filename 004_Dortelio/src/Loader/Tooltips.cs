/*
 * Builds and drives a screen-space tooltip: a label bound to TooltipProvider's text, inside a
 * mouse-following container on its own overlay canvas, with the pieces stored in TooltipProvider's
 * static fields. Setup rebuilds only when some piece is missing, first destroying any leftovers.
 * RaycastFor subscribes TooltipProvider.OnUpdate to the global frame event; Update casts the
 * chosen GraphicRaycaster at the mouse and shows the text of the first hit carrying TooltipInfo,
 * otherwise hiding the tooltip. StopRaycasting unsubscribes, drops cached pointer state and hides
 * everything.
 */
using RedLoader;
using SonsSdk;
using SUI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dortelio.Loader;

internal sealed class Tooltips : ISdkTooltipDriver
{
    internal static readonly Tooltips Instance = new();
    /// <summary>
    /// The pointer data, event system and result list are cached between Update calls and rebuilt
    /// only when EventSystem.current changes.
    /// </summary>
    private SLabelOptions _label;
    private EventSystem _eventSystem;
    private PointerEventData _pointerData;
    private Il2CppSystem.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> _raycastResults;

    private Tooltips() { }

    public void Setup()
    {
        // Any missing piece makes ResetSetup destroy the survivors, so a rebuild never sits beside
        // half-built UI.
        if (HasLiveUi)
            return;
        ResetSetup();

        // Objects are recorded in creation order so cleanup can destroy them in reverse: label,
        // container, canvas.
        var createdObjects = new System.Collections.Generic.List<GameObject>(3);
        SLabelOptions label = null;
        try
        {
            GameObject canvasObject = new("TooltipCanvas");
            createdObjects.Add(canvasObject);
            // The canvas survives scene loads and is kept out of the hierarchy and saving.
            Object.DontDestroyOnLoad(canvasObject);
            canvasObject.hideFlags |= HideFlags.HideAndDontSave;
            canvasObject.layer = 5;
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 999 draws it above overlay canvases with lower sorting orders.
            canvas.sortingOrder = 999;
            var canvasScaler = canvasObject.AddComponent<CanvasScaler>();
            canvasScaler.uiScaleMode          = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution  = new Vector2(1920, 1080);
            canvasScaler.screenMatchMode      = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match of 0 scales by width alone: on a 3840-pixel-wide screen the scale factor is
            // 2, whatever the height.
            canvasScaler.matchWidthOrHeight   = 0f;

            var container = SUI.SUI.SContainer;
            // Recorded before configuring, so a throw in the chain below still destroys it.
            createdObjects.Add(container.Root);
            container
                .Pivot(0.0f, 0.0f)
                .Anchor(AnchorType.BottomLeft)
                .Position (0, 0)
                .Size    (400, 100)
                .Background(TooltipProvider.CardButtonBg);
            // Bottom-left pivot and anchor make anchoredPosition the tooltip's lower-left corner
            // measured from the canvas's lower-left corner.
            label = SUI.SUI.SLabel;
            createdObjects.Add(label.Root);
            label
                .Bind    (TooltipProvider._tooltipText)
                .Dock    (EDockType.Fill)
                .FontSize(18)
                .Font    (SUI.SUI.EFont.MouldyCheeseRegular)
                .FontColor("#ea2f4e60")
                .Alignment(TextAlignmentOptions.Center);
            container.Add(label);

            // The label grows to its preferred size, and Show reads that width to size the
            // container.
            var fitter = label.Root.AddComponent<ContentSizeFitter>();
            fitter.verticalFit  = fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            container.Root.AddComponent<FollowMouseHandler>();
            container.SetParent(canvas.transform);
            container.Root.SetActive(false);
            // Both stay hidden until Show or RaycastFor turns them on.
            canvasObject.SetActive(false);

            TooltipProvider._canvas = canvas;
            TooltipProvider._tooltipObject = container.Root;
            TooltipProvider._tooltipRect = container.RectTransform;
            TooltipProvider._textRect = label.RectTransform;
            _label = label;
            // Set last, so a throw anywhere above leaves HasLiveUi false.
            TooltipProvider._initialized = true;
        }
        catch
        {
            DiscardFailedSetup(createdObjects, label);
            throw;
        }
    }

    /// <summary>
    /// Truthiness also catches destroyed Unity objects, so any destroyed piece counts as missing.
    /// </summary>
    private bool HasLiveUi =>
        TooltipProvider._initialized &&
        TooltipProvider._canvas &&
        TooltipProvider._tooltipObject &&
        TooltipProvider._tooltipRect &&
        TooltipProvider._textRect &&
        _label is not null &&
        _label.TextObject;

    private void ResetSetup()
    {
        // Never leave the global frame handler pointing at destroyed UI.
        StopRaycasting();
        var createdObjects = new System.Collections.Generic.List<GameObject>(3);
        if (TooltipProvider._canvas)
            createdObjects.Add(TooltipProvider._canvas.gameObject);
        if (TooltipProvider._tooltipObject)
            createdObjects.Add(TooltipProvider._tooltipObject);
        if (_label is not null && _label.Root)
            createdObjects.Add(_label.Root);

        // Globals are cleared before destruction so no caller can reach the objects being
        // discarded.
        TooltipProvider._initialized = false;
        TooltipProvider._canvas = null;
        TooltipProvider._tooltipObject = null;
        TooltipProvider._tooltipRect = null;
        TooltipProvider._textRect = null;
        var obsoleteLabel = _label;
        _label = null;
        DiscardFailedSetup(createdObjects, obsoleteLabel);
    }

    private static void DiscardFailedSetup(
        System.Collections.Generic.List<GameObject> createdObjects,
        SLabelOptions label)
    {
        // Unbinding first detaches the label from the shared text before its object goes.
        try { label?.Unbind(); }
        catch (System.Exception exception) { ReportCleanupFailure(exception); }

        // Walking backwards destroys children before the canvas that holds them.
        for (var index = createdObjects.Count - 1; index >= 0; index--)
        {
            var gameObject = createdObjects[index];
            if (!gameObject)
                continue;

            try { gameObject.SetActive(false); }
            catch (System.Exception exception) { ReportCleanupFailure(exception); }

            try { Object.Destroy(gameObject); }
            catch (System.Exception exception) { ReportCleanupFailure(exception); }
        }
    }

    private static void ReportCleanupFailure(System.Exception exception)
    {
        try
        {
            RLog.Warning("Failed to clean up an incomplete tooltip: " + exception);
        }
        catch
        {
            // Loader callbacks must never escape while unwinding setup.
        }
    }

    public void Show(string text)
    {
        // Calling Setup here lets Show be used before RaycastFor.
        Setup();
        TooltipProvider._tooltipText.Value = text;

        var mousePosition = Input.mousePosition;

        // Pixels are converted to the 1920-wide reference units by width, matching the scaler: on
        // a 2560×1440 screen the ratio is 0.75, so the mouse at (1280, 720) places the corner at
        // (960, 540).
        TooltipProvider._tooltipRect.anchoredPosition = new(
            mousePosition.x * (1920 / (float)Screen.width),
            mousePosition.y * (1920 / (float)Screen.width)
        );

        var textWidth = TooltipProvider._textRect.rect.width;
        // The container is the label width plus 100 wide and a fixed 100 high.
        TooltipProvider._tooltipRect.sizeDelta = new(textWidth + 100, 100);

        // The canvas is activated too, since Setup and StopRaycasting leave it off.
        TooltipProvider._canvas.gameObject.SetActive(true);
        TooltipProvider._tooltipObject.SetActive(true);
    }

    public void Hide()
    {
        if (TooltipProvider._tooltipObject)
            TooltipProvider._tooltipObject.SetActive(false);
    }

    public void RaycastFor(GraphicRaycaster raycaster)
    {
        // A null or destroyed raycaster is treated as a request to stop.
        if (!raycaster)
        {
            StopRaycasting();
            return;
        }

        Setup();
        Hide();
        TooltipProvider._currentRaycaster = raycaster;
        TooltipProvider._canvas.gameObject.SetActive(true);
        // Unsubscribing first keeps repeated calls from adding a second frame handler.
        GlobalEvents.OnUpdate.Unsubscribe(TooltipProvider.OnUpdate);
        GlobalEvents.OnUpdate.Subscribe(TooltipProvider.OnUpdate);
    }

    public void StopRaycasting()
    {
        GlobalEvents.OnUpdate.Unsubscribe(TooltipProvider.OnUpdate);
        TooltipProvider._currentRaycaster = null;
        // The list is emptied and dropped; Update creates a new one on demand.
        _raycastResults?.Clear();
        _raycastResults = null;
        _pointerData = null;
        _eventSystem = null;
        Hide();
        if (TooltipProvider._canvas)
            TooltipProvider._canvas.gameObject.SetActive(false);
    }

    public void Update()
    {
        if (!HasLiveUi)
        {
            // Destroyed UI is discarded and raycasting stopped; a later RaycastFor builds it
            // again.
            ResetSetup();
            return;
        }
        if (!TooltipProvider._currentRaycaster)
        {
            StopRaycasting();
            return;
        }
        // A disabled raycaster only hides the tooltip and stays subscribed, so it resumes when
        // re-enabled.
        if (!TooltipProvider._currentRaycaster.isActiveAndEnabled)
        {
            Hide();
            return;
        }

        var eventSystem = EventSystem.current;
        if (!eventSystem)
        {
            // Pointer data belongs to one event system, so it is dropped while none exists.
            _pointerData = null;
            _eventSystem = null;
            _raycastResults?.Clear();
            Hide();
            return;
        }

        if (_eventSystem != eventSystem || _pointerData is null)
        {
            _pointerData = new(eventSystem);
            _eventSystem = eventSystem;
        }
        // Reset clears the previous frame's pointer state before the new position is set.
        _pointerData.Reset();
        _pointerData.position = Input.mousePosition;

        var results = _raycastResults ??= new Il2CppSystem.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
        results.Clear();

        try
        {
            // The first result carrying TooltipInfo wins, in the order the raycaster returns them.
            TooltipProvider._currentRaycaster.Raycast(_pointerData, results);

            for (var index = 0; index < results.Count; index++)
            {
                var gameObject = results[index].gameObject;
                if (gameObject && gameObject.TryGetComponent<TooltipInfo>(out var tooltipInfo))
                {
                    Show(tooltipInfo.Text);
                    return;
                }
            }

            // No hit with TooltipInfo hides the tooltip.
            Hide();
        }
        finally
        {
            // Never let stale results survive an exception or early return.
            results.Clear();
        }
    }
}
