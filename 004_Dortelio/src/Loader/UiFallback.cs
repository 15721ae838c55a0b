/*
 * Implements SUI's UI fallback interface by running one-time UI startup and forwarding panel,
 * viewport and menu-button calls to UiPanels, UiViewport and UiMenuButtons. InitPrefabs returns at
 * once when SUI is already initialized. Otherwise it loads bundle content, builds prefabs, creates
 * the viewport, publishes the initialized state and subscribes to scene initialization. The event
 * system is reference counted with a counter owned by the caller and passed by ref.
 */
using System;
using System.Collections.Generic;
using RedLoader;
using RedLoader.Utils;
using SonsSdk;
using SUI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Sons.Gui;

namespace Dortelio.Loader;

internal sealed class UiFallback : SUI.ISdkUiFallbackDriver
{
    private static readonly UiFallback Driver = new();

    internal static SUI.ISdkUiFallbackDriver Create() => Driver;

    public void InitPrefabs(ISdkLifecycleDriver driver)
    {
        TimingLogger timing = TimingLogger.StartNew("SUI.InitPrefabs", true);

        if (SUI.SUI.IsInitialized)
        {
            return;
        }

        SUI.SUI.InitBundleContentForFallback();

        // A null lifecycle driver means prefabs come from the local UiPrefabs singleton instead.
        if (driver is not null)
        {
            driver.UiPrefabs.Initialize();
        }
        else
        {
            InitializePrefabs();
        }

        SUI.SUI.PrintSpritesForFallback();
        SUI.SUI.CreateViewport();
        SUI.SUI.PublishInitialized();

        // The early return skips everything once SUI is initialized, so this subscription is added
        // only on the run that performs initialization.
        SdkEvents.OnSonsSceneInitialized.Subscribe(SUI.SUI.OnSonsScene);

        timing.Stop();
    }

    private static void InitializePrefabs()
    {
        UiPrefabs.Instance.Initialize();
    }

    public void CreateViewport()
    {
        UiViewport.Instance.Create();
    }

    public void SetEventSystemActive(bool active)
    {
        UiViewport.Instance.SetEventSystemActive(active);
    }

    /// <summary>
    /// This is an iterator, so the raycast runs when enumeration starts rather than at the call,
    /// and it uses the mouse position at that moment.
    /// </summary>
    public IEnumerable<GameObject> GetHoveredUiObjects(GraphicRaycaster raycaster)
    {
        EventSystem eventSystem = EventSystem.current;
        if (!raycaster || !eventSystem)
        {
            yield break;
        }

        var results = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        raycaster.Raycast(new PointerEventData(eventSystem)
        {
            position = Input.mousePosition
        }, results);

        // Results whose game object has been destroyed test false and are skipped.
        foreach (var result in results)
        {
            var gameObject = result.gameObject;
            if (gameObject)
            {
                yield return gameObject;
            }
        }
    }

    public void OnEventSystemEnabled(ref int activeEnablers)
    {
        // The counter is incremented even when the system is already on, so each enable needs a
        // matching disable.
        activeEnablers++;
        RLog.Msg("Enabling event system");
        SUI.SUI.SetEventSystemActive(true);
    }

    public void OnEventSystemDisabled(ref int activeEnablers)
    {
        activeEnablers--;
        // Only reaching exactly zero turns the system off. For example, two enables followed by
        // two disables go 2→1, which keeps it on, then 1→0, which turns it off.
        if (activeEnablers == 0)
        {
            RLog.Msg("No more active enablers, disabling event system");
            SUI.SUI.SetEventSystemActive(false);
        }
    }

    public SPanelOptions RegisterPanel(string id, Transform parent, bool enableInput, KeyCode? toggleKey)
    {
        return UiPanels.Instance.Register(id, parent, enableInput, toggleKey);
    }

    public SPanelOptions GetPanel(string id)
    {
        return UiPanels.Find(id);
    }

    public bool TogglePanel(string id)
    {
        var panel = SUI.SUI.GetPanel(id);
        if (panel is null)
        {
            return false;
        }

        panel.Toggle();
        // Returns the panel's active state after toggling, so true means it is now shown; an
        // unknown id also returns false, the same as a hidden panel.
        return panel.Root.activeSelf;
    }

    public SPanelOptions? TogglePanel(string id, bool show)
    {
        var panel = SUI.SUI.GetPanel(id);
        if (panel is null)
        {
            return null;
        }

        // Sets the state explicitly rather than flipping it, then returns the panel; an unknown id
        // returns null.
        panel.Active(show);
        return panel;
    }

    public bool RemovePanel(string id)
    {
        return UiPanels.Instance.Remove(id);
    }

    public void ReleasePanel(SPanelOptions panel)
    {
        UiPanels.Release(panel);
    }

    public void OnSceneInitialized(ESonsScene scene)
    {
        UiMenuButtons.Instance.OnSceneInitialized(scene);
    }

    public void OnPauseMenuCreated(PauseMenu menu)
    {
        UiMenuButtons.Instance.OnPauseMenuCreated(menu);
    }

    public void RegisterMenuButton(Func<SUiElement> generator, string id, ESonsScene scene, int index)
    {
        UiMenuButtons.Instance.Register(generator, id, scene, index);
    }
}
