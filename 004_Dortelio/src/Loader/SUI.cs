/*
 * Adapts the game's UI to three SDK services: menu buttons, input icons and keybinds.
 * UiMenuButtons keeps each button registration in the SDK's shared list and builds it under the
 * title menu container or the pause menu's left panel whenever that container is bound, naming the
 * built object after its id so later binds skip it. InputIcons finds the game's icon database,
 * instantiates icon prefabs for control paths and places keybind icons where a DynamicInputIcon's
 * template sits, destroying the ones replaced. Keybinds caches one ModKeybind per config entry
 * and, on each poll, fires performed and released callbacks, rechecking focus and game state
 * before every callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using RedLoader;
using SUI;
using SonsSdk;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Sons.Gui;
using Sons.Gui.Input;
using Sons.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Sons.Gui;

namespace Dortelio.Loader
{
    internal sealed class UiMenuButtons : ISdkMenuButtonDriver
    {
        internal static readonly UiMenuButtons Instance = new UiMenuButtons();
        /// <summary>
        /// Scene and id pairs whose factory is running right now; stops a factory that re-enters
        /// binding from building the same button twice.
        /// </summary>
        private static readonly HashSet<(ESonsScene, string)> PendingRegistrations = new HashSet<(ESonsScene, string)>();

        private UiMenuButtons() { }

        /// <summary>
        /// Ignores a second registration with the same scene and id. The registration is kept even
        /// when no container exists yet, so BindTitle or BindPause builds it later; if building it
        /// now throws, it is removed again before rethrowing so the failed button is not retried on
        /// later binds.
        /// </summary>
        public void Register(Func<SUiElement> generator, string id, ESonsScene scene, int index)
        {
            ArgumentNullException.ThrowIfNull(generator);
            ArgumentNullException.ThrowIfNull(id);

            if (SUI.SUI._registeredMenuButtons.Any(button => button.Scene == scene && button.Id == id))
            {
                return;
            }

            var registration = new SUI.SUI.MenuButtonRegistration(generator, id, scene, index);
            SUI.SUI._registeredMenuButtons.Add(registration);
            try
            {
                if (scene == ESonsScene.Title && SUI.SUI._titleMenuButtonsContainer != null)
                {
                    AddRegistration(registration, SUI.SUI._titleMenuButtonsContainer, null);
                }
                else if (scene == ESonsScene.Game && SUI.SUI._pauseMenu != null)
                {
                    // A panel path that is not found gives null, which AddRegistration skips while
                    // the registration stays stored.
                    AddRegistration(registration, SUI.SUI._pauseMenu.transform.Find("Panel/BottomMenuPanel/LeftPanel"), SUI.SUI._pauseMenu);
                }
            }
            catch
            {
                SUI.SUI._registeredMenuButtons.Remove(registration);
                throw;
            }
        }

        public void OnSceneInitialized(ESonsScene scene)
        {
            // Only the title scene is bound here; pause-menu buttons are bound through
            // OnPauseMenuCreated.
            if (scene == ESonsScene.Title)
            {
                GameMenuBridge.BindTitleScene(SceneManager.GetSceneByName("SonsTitleScene"));
            }
        }

        public void OnPauseMenuCreated(global::Sons.Gui.PauseMenu menu)
        {
            GameMenuBridge.OnPauseMenuAvailable(menu);
        }

        /// <summary>
        /// Stores the container for later Register calls, then builds every stored title
        /// registration under it.
        /// </summary>
        internal static void BindTitle(Transform parent)
        {
            SUI.SUI._titleMenuButtonsContainer = parent;
            AddRegistrations(ESonsScene.Title, parent, null);
        }

        internal static void BindPause(global::Sons.Gui.PauseMenu menu, Transform parent)
        {
            SUI.SUI._pauseMenu = menu;
            AddRegistrations(ESonsScene.Game, parent, menu);
        }

        /// <summary>
        /// Once a container is cleared, Register only records new buttons instead of building them.
        /// </summary>
        internal static void ClearTitle() => SUI.SUI._titleMenuButtonsContainer = null;

        internal static void ClearPause() => SUI.SUI._pauseMenu = null;

        private static void AddRegistrations(ESonsScene scene, Transform parent, global::Sons.Gui.PauseMenu menu)
        {
            // Iterates a copy because a factory may register more buttons; each failure is logged
            // so one bad button does not stop the rest.
            foreach (var registration in SUI.SUI._registeredMenuButtons.ToArray())
            {
                if (registration.Scene != scene)
                {
                    continue;
                }

                try
                {
                    AddRegistration(registration, parent, menu);
                }
                catch (Exception exception)
                {
                    RuntimeEntryPoint.LogSource?.LogWarning($"Menu button '{registration.Id}' failed: {exception.Message}");
                }
            }
        }

        private static void AddRegistration(SUI.SUI.MenuButtonRegistration registration, Transform parent, global::Sons.Gui.PauseMenu menu)
        {
            // Returns without building when the container is missing or already has a child named
            // after the id, which makes repeated binds add each button once.
            if (parent == null || parent.Find(registration.Id) != null)
            {
                return;
            }

            var pendingKey = (registration.Scene, registration.Id);
            if (!PendingRegistrations.Add(pendingKey))
            {
                return;
            }

            SUiElement element = null;
            GameObject root = null;
            try
            {
                element = registration.ElementFactory();
                root = element?.Root;
                // Unity's bool test also rejects destroyed objects, so a factory that returned a
                // destroyed root, or destroyed the container itself, is caught here.
                if (!root)
                {
                    throw new InvalidOperationException("Menu button factory did not return a live UI element.");
                }
                if (!parent)
                {
                    throw new InvalidOperationException("Menu button container was destroyed by its factory.");
                }

                // The parent.Find check above relies on this name.
                root.name = registration.Id;
                Attach(root, parent, registration.Index, menu);
            }
            catch
            {
                DiscardFailedRegistration(element, root);
                throw;
            }
            finally
            {
                // Released on success and failure alike, so a later bind can try the same button
                // again.
                PendingRegistrations.Remove(pendingKey);
            }
        }

        /// <summary>
        /// Each cleanup step has its own try so a failing step does not skip the ones after it; the
        /// root is destroyed in a finally even if Remove throws.
        /// </summary>
        private static void DiscardFailedRegistration(SUiElement element, GameObject root)
        {
            try
            {
                if (root)
                {
                    root.SetActive(false);
                }
            }
            catch (Exception exception)
            {
                ReportCleanupFailure(exception);
            }

            try
            {
                element?.Remove();
            }
            catch (Exception exception)
            {
                ReportCleanupFailure(exception);
            }
            finally
            {
                try
                {
                    if (root)
                    {
                        UnityEngine.Object.Destroy(root);
                    }
                }
                catch (Exception exception)
                {
                    ReportCleanupFailure(exception);
                }
            }
        }

        private static void ReportCleanupFailure(Exception exception)
        {
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning("Failed to clean up a menu button: " + exception);
            }
            catch
            {
                // Keep an interrupted report path from masking the original failure.
            }
        }

        /// <summary>
        /// A negative index appends the root as the last child; otherwise it takes that sibling
        /// position. For a pause menu the root joins the menu's activate and deactivate lists once
        /// each, and it starts shown only when the menu is active with none of the options,
        /// players, save or load submenus open.
        /// </summary>
        internal static void Attach(GameObject root, Transform parent, int index, global::Sons.Gui.PauseMenu menu)
        {
            root.transform.SetParent(parent, false);
            if (index >= 0)
            {
                root.transform.SetSiblingIndex(index);
            }
            else
            {
                root.transform.SetAsLastSibling();
            }

            var selectable = root.GetComponent<Selectable>();
            if (selectable != null)
            {
                RegisterNavigation(parent, selectable);
            }

            if (menu != null)
            {
                AddOnce(menu._activateForMenu, root);
                AddOnce(menu._deactivateForOptions, root);
                AddOnce(menu._deactivateForPlayers, root);
                AddOnce(menu._deactivateForSave, root);
                AddOnce(menu._deactivateForLoad, root);
            }

            root.SetActive(menu == null || (menu._isActive && !menu._optionsMenuActive && !menu._playersMenuActive && !menu._saveMenuActive && !menu._loadMenuActive));
        }

        /// <summary>
        /// The Contains check keeps repeated binds from adding the same object twice.
        /// </summary>
        private static void AddOnce(Il2CppSystem.Collections.Generic.List<GameObject> targets, GameObject root)
        {
            if (targets != null && !targets.Contains(root))
            {
                targets.Add(root);
            }
        }

        /// <summary>
        /// Offers the selectable to both arrays of every DynamicVerticalNavigation under the
        /// parent's root, inactive ones included. If no array took it, the selectable falls back to
        /// Unity's automatic navigation with its explicit links cleared.
        /// </summary>
        private static void RegisterNavigation(Transform parent, Selectable selectable)
        {
            var registered = false;
            foreach (var controller in parent.root.GetComponentsInChildren<DynamicVerticalNavigation>(true))
            {
                var updated = InsertSelectable(controller._selectables1, parent, selectable);
                var updatedSecond = InsertSelectable(controller._selectables2, parent, selectable);
                if (updated != null)
                {
                    controller._selectables1 = updated;
                    registered = true;
                }

                if (updatedSecond != null)
                {
                    controller._selectables2 = updatedSecond;
                    registered = true;
                }
            }

            if (!registered)
            {
                var navigation = selectable.navigation;
                navigation.mode = Navigation.Mode.Automatic;
                navigation.selectOnUp = null;
                navigation.selectOnDown = null;
                navigation.selectOnLeft = null;
                navigation.selectOnRight = null;
                selectable.navigation = navigation;
            }
        }

        /// <summary>
        /// Returns the same array when the selectable is already listed, null when the array is
        /// null or has no entry under parent, and otherwise a new array with the selectable placed
        /// by sibling order. Example: A at sibling 0 and B at sibling 2 under parent, new button at
        /// sibling 1: A sets insertAt to 1, B is not before it, so the result is A, button, B.
        /// </summary>
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Selectable> InsertSelectable(
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Selectable> source,
            Transform parent,
            Selectable selectable)
        {
            if (source == null)
            {
                return null;
            }

            var items = new List<Selectable>(source.Length + 1);
            var insertAt = -1;
            var siblingIndex = selectable.transform.GetSiblingIndex();
            foreach (var existing in source)
            {
                if (existing == selectable)
                {
                    return source;
                }

                if (existing != null && existing.transform.parent == parent)
                {
                    var before = existing.transform.GetSiblingIndex() < siblingIndex;
                    if (insertAt == -1 || before)
                    {
                        // insertAt starts just before the first entry under parent and moves to
                        // just after each entry whose sibling index is smaller.
                        insertAt = items.Count + (before ? 1 : 0);
                    }
                }

                items.Add(existing);
            }

            if (insertAt == -1)
            {
                return null;
            }

            items.Insert(insertAt, selectable);
            return new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Selectable>(items.ToArray());
        }
    }

    internal sealed class InputIcons : SonsSdk.ISdkInputIconDriver
    {
        internal static readonly InputIcons Instance = new InputIcons();

        private InputIcons() { }

        public IconAssetDatabase IconDatabase
        {
            // Returns the cached database while it is still live; otherwise clears the cache and
            // searches all loaded IconAssetDatabase objects, caching the first live one. Null
            // means none was found, and the next read searches again.
            get
            {
                var database = SonsSdk.InputIconManager._iconDatabase;
                if (IsLive(database))
                {
                    return database;
                }

                SonsSdk.InputIconManager._iconDatabase = null;
                var databases = Resources.FindObjectsOfTypeAll<IconAssetDatabase>();
                foreach (var candidate in databases)
                {
                    if (IsLive(candidate))
                    {
                        SonsSdk.InputIconManager._iconDatabase = candidate;
                        return candidate;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Instantiates the icon prefab for a control path. displayName is the matching control's
        /// display name, or "NA" when no control matches; when the database reports a default
        /// prefab, that name is written into the copy's text. Every early return resets both
        /// outputs, and a copy that fails after instantiation is retired before rethrowing.
        /// </summary>
        public GameObject Get(string path, out string displayName, out bool isDefaultPrefab)
        {
            displayName = null;
            isDefaultPrefab = false;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var database = IconDatabase;
            if (database is null)
            {
                return null;
            }

            var prefab = database.GetIcon(path, out isDefaultPrefab);
            if (!IsLive(prefab))
            {
                isDefaultPrefab = false;
                return null;
            }

            var control = UnityEngine.InputSystem.InputSystem.FindControl(path);
            displayName = control != null && !control.WasCollected ? control.displayName : "NA";
            var icon = UnityEngine.Object.Instantiate(prefab);
            if (!IsLive(icon))
            {
                displayName = null;
                isDefaultPrefab = false;
                return null;
            }

            try
            {
                if (isDefaultPrefab)
                {
                    var text = icon.GetComponentInChildren<TMP_Text>(true);
                    if (IsLive(text))
                    {
                        text.text = displayName;
                    }
                }

                return icon;
            }
            catch
            {
                RetireIcon(icon);
                throw;
            }
        }

        public GameObject Add(string path, Transform parent)
        {
            // A null parent is allowed and leaves the icon unparented; a destroyed parent is
            // rejected, and checked again after Get since building the icon runs in between.
            if (parent is not null && !IsLive(parent))
            {
                return null;
            }

            var icon = Get(path, out _, out _);
            if (!IsLive(icon))
            {
                return null;
            }

            try
            {
                if (parent is not null && !IsLive(parent))
                {
                    RetireIcon(icon);
                    return null;
                }

                var rect = icon.GetComponent<RectTransform>();
                if (!IsLive(rect))
                {
                    throw new InvalidOperationException("Input icons require a RectTransform component.");
                }

                rect.SetParent(parent, worldPositionStays: false);
                // Places the icon 40 units to the left of its anchor position.
                rect.anchoredPosition = new Vector2(-40f, 0f);
                icon.SetActive(true);
                return icon;
            }
            catch
            {
                RetireIcon(icon);
                throw;
            }
        }

        /// <summary>
        /// Builds the replacement first and returns null without touching existing icons if that
        /// fails. Then the dynamic icon's active instance and previous are retired, the template is
        /// never destroyed, and previous is skipped when it is the active instance.
        /// </summary>
        public GameObject CreateKeybindIcon(InputAction action, DynamicInputIcon dynamicIcon, GameObject previous)
        {
            var icon = PrepareKeybindIcon(action, dynamicIcon, out var template, out var activeIcon);
            if (!IsLive(icon))
            {
                return null;
            }

            RetireIcon(activeIcon, template);
            if (IsLive(previous) && (!IsLive(activeIcon) || previous != activeIcon))
            {
                RetireIcon(previous, template);
            }

            return icon;
        }

        /// <summary>
        /// Uses only the action's first bound control. The new icon is parented beside the
        /// template, copies its RectTransform values and takes its sibling index; activeIcon is
        /// read only at the end, so the caller retires whatever is active after the new icon is
        /// placed.
        /// </summary>
        internal GameObject PrepareKeybindIcon(InputAction action, DynamicInputIcon dynamicIcon, out GameObject template, out GameObject activeIcon)
        {
            template = null;
            activeIcon = null;
            if (!IsLive(dynamicIcon) || action == null || action.WasCollected)
            {
                return null;
            }
            template = dynamicIcon._defaultInstance;
            if (!IsLive(template))
            {
                return null;
            }

            var controls = action.controls;
            if (controls.Count == 0)
            {
                return null;
            }

            var control = controls[0];
            if (control == null || control.WasCollected)
            {
                return null;
            }

            var templateRect = template.GetComponent<RectTransform>();
            if (!IsLive(templateRect))
            {
                throw new InvalidOperationException("Keybind icons require RectTransform components.");
            }

            var icon = Get(control.path, out _, out _);
            if (!IsLive(icon))
            {
                return null;
            }

            try
            {
                var iconRect = icon.GetComponent<RectTransform>();
                // Rechecked because Get ran Instantiate and a text update after the first checks.
                if (!IsLive(dynamicIcon) || !IsLive(templateRect) || !IsLive(iconRect))
                {
                    throw new InvalidOperationException("Keybind icons require RectTransform components.");
                }

                iconRect.SetParent(templateRect.parent, worldPositionStays: false);
                CopyRectTransform(templateRect, iconRect);
                iconRect.SetSiblingIndex(templateRect.GetSiblingIndex());
                activeIcon = dynamicIcon._activeInstance;
                return icon;
            }
            catch
            {
                RetireIcon(icon);
                throw;
            }
        }

        /// <summary>
        /// offsetMin and offsetMax are written last, once anchors and pivot match the source, so
        /// they settle the final edges.
        /// </summary>
        private static void CopyRectTransform(RectTransform source, RectTransform target)
        {
            target.localScale = source.localScale;
            target.localRotation = source.localRotation;
            target.localPosition = source.localPosition;
            target.anchorMin = source.anchorMin;
            target.anchorMax = source.anchorMax;
            target.anchoredPosition = source.anchoredPosition;
            target.sizeDelta = source.sizeDelta;
            target.pivot = source.pivot;
            target.offsetMin = source.offsetMin;
            target.offsetMax = source.offsetMax;
        }
        /// <summary>
        /// Live means a non-null reference that is not marked collected and that Unity does not
        /// treat as destroyed.
        /// </summary>
        internal static bool IsLive(UnityEngine.Object value) => value is not null && !value.WasCollected && value;

        /// <summary>
        /// Hides and then destroys the icon, each step in its own try; an icon that is the template
        /// is only hidden, never destroyed.
        /// </summary>
        internal static void RetireIcon(GameObject icon, GameObject template = null)
        {
            try
            {
                if (IsLive(icon))
                {
                    icon.SetActive(false);
                }
            }
            catch (Exception exception)
            {
                ReportCleanupFailure(exception);
            }

            try
            {
                if (IsLive(icon) && (!IsLive(template) || icon != template))
                {
                    UnityEngine.Object.Destroy(icon);
                }
            }
            catch (Exception exception)
            {
                ReportCleanupFailure(exception);
            }
        }

        private static void ReportCleanupFailure(Exception exception)
        {
            try
            {
                RLog.Warning("Failed to clean up an input icon: " + exception);
            }
            catch
            {
                // Cleanup must not hide the original input-icon failure.
            }
        }
    }
    internal sealed class Keybinds : SonsSdk.ISdkKeybindDriver
    {
        internal static readonly Keybinds Instance = new Keybinds();

        private Keybinds() { }

        /// <summary>
        /// Returns the cached keybind for a config entry, or creates, caches and enables a new one,
        /// clearing the snapshot so CheckAll sees it. If subscribing or enabling throws, the cache
        /// entry is removed only if it still holds this keybind, the listener is removed and the
        /// action disposed, each step reporting its own error, then the original exception is
        /// rethrown.
        /// </summary>
        public SonsSdk.ModKeybind GetKeybind(RedLoader.KeybindConfigEntry config)
        {
            ArgumentNullException.ThrowIfNull(config);
            if (SonsSdk.ModInputCache.Keybinds.TryGetValue(config, out var keybind))
            {
                return keybind;
            }

            keybind = new SonsSdk.ModKeybind(config);
            SonsSdk.ModInputCache.Keybinds[config] = keybind;
            SonsSdk.ModInputCache._keybindSnapshot = null;
            try
            {
                config.OnValueChanged.Subscribe(keybind.OnConfigValueChanged, int.MinValue);
                keybind.Enable();
            }
            catch
            {
                if (SonsSdk.ModInputCache.Keybinds.TryGetValue(config, out var current) && ReferenceEquals(current, keybind))
                {
                    SonsSdk.ModInputCache.Keybinds.Remove(config);
                }
                SonsSdk.ModInputCache._keybindSnapshot = null;
                try { config.OnValueChanged.Unsubscribe(keybind.OnConfigValueChanged); } catch (Exception exception) { keybind.ReportFailure("registration unsubscribe", exception); }
                try { keybind.Action.Dispose(); } catch (Exception exception) { keybind.ReportFailure("registration dispose", exception); }
                throw;
            }

            try
            {
                // A failed log line is swallowed because the keybind is already registered and
                // enabled here.
                RLog.Msg("Registered keybind: " + config.Identifier + "::" + config.FullPath);
            }
            catch
            { }

            return keybind;
        }

        /// <summary>
        /// Polls a cached array rebuilt only after GetKeybind clears it, so callbacks that create
        /// keybinds do not change the collection being enumerated.
        /// </summary>
        public void CheckAll()
        {
            foreach (var keybind in SonsSdk.ModInputCache._keybindSnapshot
                ?? (SonsSdk.ModInputCache._keybindSnapshot = SonsSdk.ModInputCache.Keybinds.Values.ToArray()))
            {
                // A disabling/corrupt reader must never stop the remaining bindings.
                try { Check(keybind); }
                catch (Exception exception) { keybind.ReportFailure("poll", exception); }
            }
        }

        /// <summary>
        /// The custom check runs before the state gates, and performed fires before released;
        /// CanInvoke is checked again before released because performed callbacks may change focus
        /// or game state, or disable the action.
        /// </summary>
        public void Check(SonsSdk.ModKeybind keybind)
        {
            if (InputBindings.HasFocus || !keybind.Action.enabled)
            {
                return;
            }

            var custom = keybind.CustomCheck;
            if (custom != null)
            {
                using var scope = PerformanceCapture.MeasureCallback(custom, "input-check");
                if (!custom.Invoke())
                {
                    return;
                }
            }

            if (!CanInvoke(keybind))
            {
                return;
            }

            if (keybind.Action.triggered)
            {
                InvokeCallbacks(keybind, keybind.PerformedCallbacks, "performed");
            }
            if (CanInvoke(keybind) && keybind.Action.WasReleasedThisFrame())
            {
                InvokeCallbacks(keybind, keybind.ReleasedCallbacks, "released");
            }
        }

        /// <summary>
        /// Each flag adds its game-state condition only when set; with NeedsInGame false, IsInGame
        /// is not consulted.
        /// </summary>
        private static bool CanInvoke(SonsSdk.ModKeybind keybind) =>
            !InputBindings.HasFocus
            && keybind.Action.enabled
            && (!keybind.NeedsInGame || SonsSdk.GameState.IsInGame)
            && (!keybind.IgnoreInConsole || !SonsSdk.GameState.IsInConsole)
            && (!keybind.NeedsPlayerControllable || SonsSdk.GameState.IsPlayerControllable);

        /// <summary>
        /// Enumerates the delegate captured at the start and, before each callback, rechecks
        /// CanInvoke and reads the phase's current delegate: dispatch stops if it became null, and
        /// a callback no longer contained in a changed delegate is skipped. A throwing callback is
        /// reported and the rest still run.
        /// </summary>
        private static void InvokeCallbacks(SonsSdk.ModKeybind keybind, Action callbacks, string phase)
        {
            if (callbacks == null) return;
            foreach (var callback in Delegate.EnumerateInvocationList(callbacks))
            {
                if (!CanInvoke(keybind)) return;
                var current = phase == "performed" ? keybind.PerformedCallbacks : keybind.ReleasedCallbacks;
                if (current == null) return;
                if (!ReferenceEquals(current, callbacks) && !ContainsCallback(current, callback)) continue;
                try
                {
                    using var scope = PerformanceCapture.MeasureCallback(callback, "input");
                    callback();
                }
                catch (Exception exception) { keybind.ReportFailure(phase, exception); }
            }
        }
        /// <summary>
        /// Uses delegate equality, which matches the same target and method, not only the same
        /// instance.
        /// </summary>
        private static bool ContainsCallback(Action callbacks, Action expected)
        {
            foreach (var callback in Delegate.EnumerateInvocationList(callbacks))
            {
                if (callback == expected) return true;
            }
            return false;
        }

    }
}
