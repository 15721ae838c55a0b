/*
 * Creates the screen-space overlay canvas and its child event system that SUI draws into, then
 * hands them to SUI.SUI.PublishViewport. Create returns early only when the viewport, raycaster
 * and event system object all exist; otherwise it builds a complete new set. Objects are recorded
 * as they are created and destroyed newest first if a step throws. SetEventSystemActive toggles
 * the published event system, which starts inactive.
 */
using SonsSdk;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dortelio.Loader;

internal sealed class UiViewport : SUI.ISdkUiViewportDriver
{
    internal static readonly UiViewport Instance = new();

    private UiViewport()
    {
    }

    public void Create()
    {
        // If any one of the three is missing, a whole new set is built and any survivors are left
        // as they are.
        if (SUI.SUI.SUIViewport && SUI.SUI.SUIRaycaster && SUI.SUI._eventSystemObject) return;
        var createdObjects = new System.Collections.Generic.List<GameObject>(2);
        try
        {
            var suiCanvasObject = new GameObject("SUICanvas");
            createdObjects.Add(suiCanvasObject);
            var suiCanvas = suiCanvasObject.AddComponent<Canvas>();
            suiCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var suiCanvasScaler = suiCanvasObject.AddComponent<CanvasScaler>();
            suiCanvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            suiCanvasScaler.referenceResolution = new Vector2(1920, 1080);
            suiCanvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With a match of 1, scaling follows height only: at 2560x1440 the scale is 1440/1080,
            // about 1.33.
            suiCanvasScaler.matchWidthOrHeight = 1f;
            suiCanvasScaler.referencePixelsPerUnit = 100;
            var suiCanvasRaycaster = suiCanvasObject.AddComponent<GraphicRaycaster>();

            var suiEventSystemObject = new GameObject("EventSystem");
            createdObjects.Add(suiEventSystemObject);
            // Parented under the canvas so that DontDestroyOnLoad on the canvas also keeps the
            // event system.
            suiEventSystemObject.transform.SetParent(suiCanvasObject.transform);
            // Starts inactive; only SetEventSystemActive turns it on.
            suiEventSystemObject.SetActive(false);
            suiEventSystemObject.AddComponent<EventSystem>();
            suiEventSystemObject.AddComponent<StandaloneInputModule>();
            suiEventSystemObject.AddComponent<BaseInput>();

            suiCanvasObject.DontDestroyOnLoad();
            // Published only after every component exists; if publishing throws, both objects are
            // destroyed.
            SUI.SUI.PublishViewport(suiCanvas, suiCanvasRaycaster, suiEventSystemObject);
        }
        catch
        {
            DiscardCreatedObjects(createdObjects);
            throw;
        }
    }

    public void SetEventSystemActive(bool active)
    {
        if (SUI.SUI._eventSystemObject) SUI.SUI._eventSystemObject.SetActive(active);
    }

    private static void DiscardCreatedObjects(System.Collections.Generic.List<GameObject> createdObjects)
    {
        // Reverse order destroys the event system before its parent canvas.
        for (var i = createdObjects.Count - 1; i >= 0; i--)
        {
            var createdObject = createdObjects[i];
            // Each step is guarded separately, so one failure doesn't stop the remaining cleanup.
            try { createdObject.SetActive(false); }
            catch (System.Exception exception) { ReportCleanupFailure(exception); }
            try { UnityEngine.Object.Destroy(createdObject); }
            catch (System.Exception exception) { ReportCleanupFailure(exception); }
        }
    }

    private static void ReportCleanupFailure(System.Exception exception)
    {
        try { RedLoader.RLog.Warning($"Failed to clean up an incomplete SUI viewport: {exception}"); }
        catch { }
    }
}
