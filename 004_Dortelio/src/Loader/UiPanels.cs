/*
 * Creates, looks up and tears down SUI panels keyed by string ID in the shared SUI.SUI._panels
 * dictionary, through the single Instance. Register builds an inactive GameObject, configures it,
 * and optionally adds cursor and input components and a toggle key. It then adds the panel to the
 * dictionary and activates it; if any step throws, it releases and destroys the partial panel and
 * rethrows. Find treats an entry whose Root was destroyed as stale and releases it. Remove and
 * Find both unregister through Release, which removes an entry only if the ID still maps to that
 * same panel object.
 */
using Sons.Input;
using SonsSdk;
using TheForest.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dortelio.Loader;

internal sealed class UiPanels : SUI.ISdkUiPanelDriver
{
    internal static readonly UiPanels Instance = new();

    private UiPanels()
    {
    }

    public SUI.SPanelOptions Register(string id, Transform parent, bool enableInput, KeyCode? toggleKey)
    {
        // Find first purges a stale entry whose root was destroyed, so a dead panel's ID can be
        // reused; a live duplicate throws before anything is created.
        if (Find(id) != null) throw new System.ArgumentException("A panel with this ID is already registered.", nameof(id));
        // Unity's bool conversion treats a destroyed parent like null, so both fall back to the
        // SUI viewport's transform.
        if (!parent)
        {
            if (!SUI.SUI.SUIViewport)
                throw new System.InvalidOperationException("The SUI viewport is not available.");
            parent = SUI.SUI.SUIViewport.transform;
        }

        GameObject panelObject = null;
        SUI.SPanelOptions panel = null;
        try
        {
            panelObject = new GameObject(id);
            // Kept inactive while components are added; it is activated only as the last step,
            // after registration succeeds.
            panelObject.SetActive(false);
            panelObject.AddComponent<RectTransform>();
            panel = new SUI.SPanelOptions(panelObject);
            panel.Id = id;
            panel.Anchor(SUI.AnchorType.Middle);
            panel.SetParent(parent);

            if (enableInput)
            {
                // Fixed settings: cursor state enabled with a hardware cursor and priority 100,
                // and the action map state applies ShowCursor.
                var cursorState = panelObject.AddComponent<InputCursorState>();
                cursorState._enabled = true;
                cursorState._hardwareCursor = true;
                cursorState._priority = 100;
                panelObject.AddComponent<InputActionMapState>()._applyState = InputState.ShowCursor;
                panelObject.AddComponent<SUI.SUI.EventSystemEnabler>();
            }

            if (toggleKey.HasValue) panel.RegisterToggleKey(toggleKey.Value);
            // Dictionary.Add throws if the ID is already present, and the catch below then cleans
            // up.
            SUI.SUI._panels.Add(id, panel);
            panelObject.SetActive(true);
            return panel;
        }
        catch
        {
            // Each cleanup step has its own try, so a failing Release still lets the object be
            // destroyed; the bare throw rethrows the original exception.
            try { if (panel != null) Release(panel); }
            catch (System.Exception exception) { ReportCleanupFailure(exception); }
            try { if (panelObject) Object.Destroy(panelObject); }
            catch (System.Exception exception) { ReportCleanupFailure(exception); }
            throw;
        }
    }

    public bool Remove(string id)
    {
        if (!SUI.SUI._panels.TryGetValue(id, out var panel)) return false;
        // The finally destroys the root even if unbinding inside Release throws.
        try { Release(panel); }
        finally { Object.Destroy(panel.Root); }

        return true;
    }

    internal static SUI.SPanelOptions Find(string id)
    {
        if (!SUI.SUI._panels.TryGetValue(id, out var panel)) return null;
        if (panel.Root) return panel;
        Release(panel);
        return null;
    }

    internal static void Release(SUI.SPanelOptions panel)
    {
        // The identity check stops a stale panel from removing a newer panel registered under the
        // same ID.
        if (panel.Id != null && SUI.SUI._panels.TryGetValue(panel.Id, out var registered) && ReferenceEquals(registered, panel))
            SUI.SUI._panels.Remove(panel.Id);

        try
        {
            panel.UnbindVisibility();
            panel.ReleaseInputBindings();
        }
        finally
        {
            // The root is deactivated even when unbinding throws; a destroyed root is skipped.
            if (panel.Root) panel.Root.SetActive(false);
        }
    }

    private static void ReportCleanupFailure(System.Exception exception)
    {
        // A logging failure is swallowed so that reporting never adds a second exception during
        // cleanup.
        try { RedLoader.RLog.Warning($"Failed to clean up an incomplete SUI panel: {exception}"); }
        catch { }
    }
}
