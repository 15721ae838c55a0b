/*
 * Adds a MODS button to the title screen and to the pause menu by cloning one of the game's own
 * buttons, and drops those references when their scenes unload. Scene loads bind the title screen
 * through BindTitleScene, and pause-menu availability binds the pause menu. Both paths create the
 * button through CreateButton, hand it to UiMenuButtons and report each step to MenuBridgeState.
 * Static fields cache the title template, the two created buttons and the handles of their scenes,
 * so OnSceneUnloaded clears only the matching side. Failures are recorded and logged, not thrown.
 */
using Sons.Gui;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Dortelio.Loader;

internal static class GameMenuBridge
{
    internal const string TitleSceneName = "SonsTitleScene";
    internal const string PauseButtonPath = "Panel/BottomMenuPanel/LeftPanel";
    private const string ButtonName = "OpenACAI_MODS";
    private static Button? _titleTemplate;
    private static GameObject? _titleButton;
    private static GameObject? _pauseButton;
    private static int _titleSceneHandle;
    private static int _pauseSceneHandle;

    internal static void OnSceneLoaded(Scene scene)
    {
        // Dedicated servers get no button. The title scene and SonsMain are both recorded, but
        // only the title scene is bound here.
        if (RedLoader.Utils.LoaderEnvironment.IsDedicatedServer
            || (scene.name != TitleSceneName && scene.name != "SonsMain"))
        {
            return;
        }
        Sons.MenuBridgeState.MarkScene(scene.name);
        if (scene.name == TitleSceneName) BindTitleScene(scene);
    }

    internal static void OnSceneUnloaded(Scene scene)
    {
        // Matching is by scene handle rather than name. Each handle is reset to 0 once cleared, so
        // a later unload does not clear the same side again.
        if (scene.handle == _titleSceneHandle)
        {
            _titleTemplate = null;
            _titleButton = null;
            _titleSceneHandle = 0;
            UiMenuButtons.ClearTitle();
            Sons.MenuBridgeState.MarkButtonCleared("title.mods", "Title scene unloaded.");
        }
        if (scene.handle == _pauseSceneHandle)
        {
            _pauseButton = null;
            _pauseSceneHandle = 0;
            UiMenuButtons.ClearPause();
            Sons.MenuBridgeState.MarkButtonCleared("pause.mods", "Pause menu scene unloaded.");
        }
        // The renderer is told about every unload, whether or not a button lived in that scene.
        MenuRenderer.OnSceneUnloaded(scene.handle);
    }

    internal static Button? FindTitleTemplate()
    {
        // Unity's overloaded comparison treats a destroyed Button as null, so a stale cache falls
        // through to a fresh search.
        if (_titleTemplate != null) return _titleTemplate;
        var scene = SceneManager.GetSceneByName(TitleSceneName);
        if (!scene.IsValid() || !scene.isLoaded) return null;
        // Inactive objects are searched too. The first SinglePlayerButton that has a parent is
        // taken, because that parent becomes the container for the new button. Its scene handle is
        // stored so the unload can be matched later.
        foreach (var root in scene.GetRootGameObjects())
        {
            foreach (var button in root.GetComponentsInChildren<Button>(true))
            {
                if (button != null && button.name == "SinglePlayerButton" && button.transform.parent != null)
                {
                    _titleTemplate = button;
                    _titleSceneHandle = scene.handle;
                    return button;
                }
            }
        }
        return null;
    }

    internal static void BindTitleScene(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded || scene.name != TitleSceneName) return;
        var stopwatch = Stopwatch.StartNew();
        const string id = "title.mods";
        try
        {
            var source = FindTitleTemplate();
            if (source == null)
            {
                Sons.MenuBridgeState.MarkButtonSkipped(id, "Title scene button is not available yet.");
                return;
            }
            var parent = source.transform.parent;
            // The button is created once per title scene. Later calls for the same scene only
            // rebind UiMenuButtons to the container.
            if (_titleButton == null)
            {
                Sons.MenuBridgeState.MarkButtonAttempt(id, "Attaching", "Binding to the title scene menu.");
                // The index 3 and the null menu are passed through to UiMenuButtons.Attach; the
                // pause path passes -1 and its PauseMenu.
                _titleButton = CreateButton(source, parent, 3, null);
                MarkAttached(id, parent, stopwatch.Elapsed);
            }
            UiMenuButtons.BindTitle(parent);
        }
        catch (Exception exception) { RecordFailure(id, exception); }
    }

    internal static void OnPauseMenuAvailable(PauseMenu menu)
    {
        if (menu == null || RedLoader.Utils.LoaderEnvironment.IsDedicatedServer) return;
        var stopwatch = Stopwatch.StartNew();
        const string id = "pause.mods";
        try
        {
            Sons.GameRuntime.ObservePauseMenu();
            var parent = menu.transform.Find(PauseButtonPath);
            if (parent == null) throw new InvalidOperationException("Pause menu button container was not found.");
            // A new button is made when none exists, when the cached one was destroyed (it then
            // compares equal to null), or when it sits under a different container, as happens
            // with a new PauseMenu instance.
            if (_pauseButton == null || _pauseButton.transform.parent != parent)
            {
                Sons.MenuBridgeState.MarkButtonAttempt(id, "Attaching", "Binding to the game's pause menu instance.");
                var source = FindPauseTemplate(parent);
                if (source == null) throw new InvalidOperationException("Pause menu has no native button template.");
                _pauseButton = CreateButton(source, parent, -1, menu);
                // The handle comes from the menu's own scene, so OnSceneUnloaded drops the button
                // when that scene goes.
                _pauseSceneHandle = menu.gameObject.scene.handle;
                MarkAttached(id, parent, stopwatch.Elapsed);
            }
            UiMenuButtons.BindPause(menu, parent);
        }
        catch (Exception exception) { RecordFailure(id, exception); }
    }

    private static Button? FindPauseTemplate(Transform parent)
    {
        // Returns the first child with a Button whose name does not start with OpenACAI, so the
        // added button is never used as its own template. Children without a Button are skipped.
        for (var i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.name.StartsWith("OpenACAI", StringComparison.Ordinal)) continue;
            var button = child.GetComponent<Button>();
            if (button != null) return button;
        }
        return null;
    }

    private static GameObject CreateButton(Button source, Transform parent, int index, PauseMenu? menu)
    {
        // If the container already holds a child named OpenACAI_MODS, that object is returned
        // unchanged, which keeps repeated binding from adding duplicates.
        var existing = parent.Find(ButtonName);
        if (existing != null) return existing.gameObject;
        GameObject? clone = null;
        try
        {
            clone = CloneInactiveTemplate(source.gameObject, clearButton: true);
            clone.name = ButtonName;
            // Every TMP and legacy Text label, inactive ones included, is set to MODS, and TMP
            // margins are zeroed.
            foreach (var text in clone.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                text.text = "MODS";
                text.margin = Vector4.zero;
            }
            foreach (var text in clone.GetComponentsInChildren<Text>(true)) text.text = "MODS";
            var button = clone.GetComponent<Button>();
            button.interactable = true;
            // A fresh event replaces every copied listener, so a click only opens MenuController.
            button.onClick = new();
            button.onClick.AddListener((Action)MenuController.Show);
            UiMenuButtons.Attach(clone, parent, index, menu);
            return clone;
        }
        catch
        {
            // A partially constructed clone would otherwise survive unbound.
            if (clone != null) UnityEngine.Object.Destroy(clone);
            throw;
        }
    }

    internal static GameObject CloneInactiveTemplate(GameObject source, bool clearButton)
    {
        var staging = new GameObject("Dortelio Template Staging");
        // The staging parent is inactive so the clone's Awake/OnEnable do not
        // run while it is being prepared.
        staging.SetActive(false);
        // The staging object is destroyed on every path by the finally block. On failure the clone
        // is destroyed as well and the exception is rethrown to the caller.
        GameObject? clone = null;
        try
        {
            // Instantiating under the inactive parent keeps the clone inactive in the hierarchy
            // while it is prepared. It is then deactivated itself before being unparented, so it
            // stays inactive until a caller activates it.
            clone = UnityEngine.Object.Instantiate(source, staging.transform, false);
            clone.SetActive(false);
            PrepareMenuTemplate(clone);
            if (clearButton) ClearPersistentEvents(clone);
            clone.transform.SetParent(null, false);
            return clone;
        }
        catch
        {
            if (clone != null) UnityEngine.Object.Destroy(clone);
            throw;
        }
        finally { UnityEngine.Object.Destroy(staging); }
    }

    private static void PrepareMenuTemplate(GameObject root)
    {
        // Localization and selection bindings copied from the template are
        // removed; the explicitly supplied MODS label is used instead.
        // Localizers are disabled before destruction.
        foreach (var localize in root.GetComponentsInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>(true))
            RemoveBinding(localize);
        foreach (var localize in root.GetComponentsInChildren<UnityEngine.Localization.PropertyVariants.GameObjectLocalizer>(true))
            RemoveBinding(localize);
        // SetSelectable components are removed just like the localizers. Each OnSelectUi keeps its
        // component but gets an empty _onSelect event.
        foreach (var selectable in root.GetComponentsInChildren<SetSelectable>(true)) RemoveBinding(selectable);
        foreach (var select in root.GetComponentsInChildren<OnSelectUi>(true)) select._onSelect = new();
    }

    private static void ClearPersistentEvents(GameObject root)
    {
        // Replaces the click and value-changed events on every descendant, inactive ones included,
        // so no listener copied from the template survives.
        foreach (var button in root.GetComponentsInChildren<Button>(true)) button.onClick = new();
        foreach (var dropdown in root.GetComponentsInChildren<TMPro.TMP_Dropdown>(true)) dropdown.onValueChanged = new();
    }

    private static void RemoveBinding(Behaviour component)
    {
        component.enabled = false;
        // DestroyImmediate removes the component within this call instead of at frame end, so
        // later preparation steps on the clone no longer find it.
        UnityEngine.Object.DestroyImmediate(component);
    }

    private static void MarkAttached(string id, Transform parent, TimeSpan duration)
    {
        // Builds the container's full hierarchy path by walking up to the root and then reversing.
        // For example, root Canvas, child Panel and container LeftPanel give
        // Canvas/Panel/LeftPanel.
        var path = new System.Collections.Generic.List<string>();
        for (var node = parent; node != null; node = node.parent) path.Add(node.name);
        path.Reverse();
        Sons.MenuBridgeState.MarkButtonAttached(id, string.Join("/", path), "native-lifecycle");
        Timings.RecordDuration("ui.sons-menu-bridge", "attach", duration, id);
        RuntimeEntryPoint.RequestLoaderStateRefresh("menu-button-attached:" + id, false);
        RuntimeEntryPoint.LogSource?.LogInfo("Attached Dortelio Mods button to " + parent.name + ".");
    }
    private static void RecordFailure(string id, Exception exception)
    {
        // Only the exception message is kept; the exception itself ends here, because both callers
        // catch it.
        Sons.MenuBridgeState.MarkButtonFailed(id, exception.Message);
        RuntimeEntryPoint.LogSource?.LogWarning("Menu button attachment failed (" + id + "): " + exception.Message);
    }
}
