/*
 * Shows an in-game panel that lists a registered mod's panel actions as buttons and runs the one
 * the user clicks. HasActions inspects a mod's type by reflection, caching the answer per type.
 * TryOpen matches an inventory entry to one registered mod, builds the panel through SUI and
 * stores it in the static _current, so at most one panel is open. Update must run each frame while
 * a panel is open: it closes the panel when the mod, scene or panel stops being valid, or when the
 * back binding is pressed. Close tears everything down and calls onClosed once with whether
 * control returns to the owner; failures are mostly logged as warnings rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using SonsSdk;
using SonsSdk.Attributes;
using SUI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Dortelio.Loader
{
    sealed class ModActions
    {
    /// <summary>
    /// Keyed by Type, computed on first request for a type and reused afterwards; the weak table
    /// does not keep the type alive.
    /// </summary>
    static readonly ConditionalWeakTable<Type, ActionAvailability> ActionTypes = new ConditionalWeakTable<Type, ActionAvailability>();

    sealed class ActionAvailability
    {
        /// <summary>
        /// Available becomes true at the first instance method, public or not, that is non-generic,
        /// non-abstract, returns void, takes one parameter accepting an SBgButtonOptions, and
        /// carries a ModPanelActionAttribute with a non-blank Name.
        /// </summary>
        internal ActionAvailability(Type type)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.ContainsGenericParameters || method.IsAbstract || method.ReturnType != typeof(void))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                // IsAssignableFrom also accepts a parameter declared as a base type or interface
                // of SBgButtonOptions.
                if (parameters.Length != 1 || !parameters[0].ParameterType.IsAssignableFrom(typeof(SBgButtonOptions)))
                {
                    continue;
                }

                var attribute = method.GetCustomAttribute<ModPanelActionAttribute>(true);
                if (attribute != null && !string.IsNullOrWhiteSpace(attribute.Name))
                {
                    Available = true;
                    break;
                }
            }
        }

        internal bool Available { get; }
    }

    /// <summary>
    /// Also serves as the identity check in IsValid and Close: an instance that is no longer
    /// current cannot close or run anything.
    /// </summary>
    static ModActions _current;
    /// <summary>
    /// The GUID in "N" form makes the id unique per instance, so RemovePanel removes only this
    /// panel.
    /// </summary>
    readonly string _panelId = "OpenACAI.ModActions." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Captured at construction; once the active scene changes, IsValid fails and the panel closes.
    /// </summary>
    readonly int _sceneHandle = SceneManager.GetActiveScene().handle;
    readonly Dictionary<string, Action<SBgButtonOptions>> _actions;
    SonsMod _mod;
    SPanelOptions _panel;
    SLabelOptions _status;
    Action<bool> _onClosed;
    /// <summary>
    /// Set while an action runs so a click raised from inside that action is ignored.
    /// </summary>
    bool _invoking;

    ModActions(SonsMod mod, Dictionary<string, Action<SBgButtonOptions>> actions, Action<bool> onClosed)
    {
        _mod = mod;
        _actions = actions;
        _onClosed = onClosed;
    }

    internal static bool HasActions(ModInventoryEntry entry)
    {
        try
        {
            SonsMod mod = FindMod(entry);
            // Any exception, including one from the reflection scan, is logged and reported as no
            // actions.
            return mod != null && ActionTypes.GetValue(mod.GetType(), static (Type type) => new ActionAvailability(type)).Available;
        }
        catch (Exception exception)
        {
            ReportFailure("Could not inspect mod actions for " + entry?.Id, exception);
            return false;
        }
    }

    internal static bool TryOpen(ModInventoryEntry entry, Action<bool> onClosed)
    {
        // Refuses to open a second panel, or any panel before SUI has a viewport.
        if (_current != null || !SUI.SUI.IsInitialized || !SUI.SUI.SUIViewport)
        {
            return false;
        }

        SonsMod mod = FindMod(entry);
        if (mod == null)
        {
            return false;
        }

        var actions = mod.GetModPanelActions();
        if (actions.Count == 0 || !mod.Registered)
        {
            return false;
        }

        var panel = new ModActions(mod, actions, onClosed);
        // Set before CreatePanel because Close only acts when _current is this instance, so the
        // cleanup below would otherwise do nothing.
        _current = panel;
        try
        {
            panel.CreatePanel(entry.DisplayName);
            return true;
        }
        catch
        {
            try
            {
                panel.Close(false);
            }
            catch (Exception exception)
            {
                ReportFailure("Could not finish closing mod actions", exception);
            }

            // After cleanup, which calls onClosed with false, the original exception still reaches
            // the caller.
            throw;
        }
    }

    internal static void Close()
    {
        if (_current != null)
        {
            _current.Close(true);
        }
    }

    /// <summary>
    /// Returns true whenever a panel was open at the start of the call, including the call that
    /// closes it.
    /// </summary>
    internal static bool Update()
    {
        ModActions panel = _current;
        if (panel == null)
        {
            return false;
        }

        if (!panel.IsValid())
        {
            panel.Close(false);
        }
        else if (InputBindings.IsPressed("openacai.ui.back"))
        {
            panel.Close(true);
        }

        return true;
    }

    void CreatePanel(string title)
    {
        _panel = SUI.SUI.RegisterNewPanel(_panelId, true);
        // Kept hidden while children are added and only shown at the end of CreatePanel.
        _panel.Active(false);
        _panel.OverrideSorting(200)
            .Dock(EDockType.Middle)
            .Size(-160f, -100f)
            .Background(new Color(0.07f, 0.07f, 0.08f, 0.98f));

        var titleLabel = (SLabelOptions)SUI.SUI.SLabel.Text(title)
            .Dock(EDockType.TopMiddle)
            .Size(-120f, 60f)
            .Position(0f, -30f)
            .FontSize(28)
            .FontColor(Color.white)
            .FontSpacing(0f);
        // Auto-sizing lets a long title shrink from 28 down to 16 rather than overflow.
        titleLabel.TextObject.enableAutoSizing = true;
        titleLabel.TextObject.fontSizeMin = 16f;
        titleLabel.TextObject.fontSizeMax = 28f;
        _panel.Add(titleLabel);

        var actionsScroll = SUI.SUI.SScrollContainer
            .Dock(EDockType.Middle)
            .Margin(60f, 60f, 110f, 150f);
        actionsScroll.ContainerObject.Spacing(6f);
        _panel.Add(actionsScroll);

        // Buttons follow the dictionary's enumeration order; each lambda captures its own loop
        // variable, so each button invokes its own entry.
        foreach (string name in _actions.Keys)
        {
            var button = (SBgButtonOptions)SUI.SUI.SBgButton
                .Text(name)
                .PHeight(48f)
                .MHeight(48f)
                .FlexHeight(0f)
                .FontSize(20)
                .Color(new Color(0.16f, 0.17f, 0.18f))
                .FontColor(Color.white);
            actionsScroll.Add(button);
            button.TextObject.enableAutoSizing = true;
            button.TextObject.fontSizeMin = 12f;
            button.TextObject.fontSizeMax = 20f;
            button.TextObject.margin = new Vector4(12f, 4f, 12f, 4f);
            button.Notify(context => Invoke(name, context));
        }

        _status = (SLabelOptions)SUI.SUI.SLabel.Text(string.Empty)
            .Dock(EDockType.BottomMiddle)
            .Size(-120f, 36f)
            .Position(0f, 100f)
            .FontSize(18)
            .FontColor(new Color(1f, 0.7f, 0.65f))
            .FontSpacing(0f);
        _panel.Add(_status);

        // The Back button closes with returnToOwner true, like the back binding in Update.
        _panel.Add(((SBgButtonOptions)SUI.SUI.SBgButton
            .Text("Back")
            .Pivot(new float?(0.0f), new float?(0.0f))
            .Anchor(AnchorType.BottomLeft)
            .Position(60f, 40f)
            .Size(180f, 48f)
            .FontSize(20)
            .Color(new Color(0.35f, 0.08f, 0.09f))
            .FontColor(Color.white))
            .Notify(() => Close(true)));

        _panel.Active(true);
    }

    /// <summary>
    /// Looks the action up by name at click time, so after Close clears _actions a late click does
    /// nothing.
    /// </summary>
    void Invoke(string name, SBgButtonOptions button)
    {
        if (_invoking)
        {
            return;
        }

        if (!IsValid())
        {
            Close(false);
            return;
        }

        if (!_actions.TryGetValue(name, out Action<SBgButtonOptions> action))
        {
            return;
        }

        try
        {
            _invoking = true;
            // Clears the previous failure message before each run.
            _status.Text(string.Empty);
            action(button);
        }
        catch (Exception exception)
        {
            ReportFailure("Mod action '" + name + "' failed", exception);
            // The action may itself have closed the panel, which nulls _status, so the message is
            // written only if the panel is still valid.
            if (IsValid())
            {
                _status.Text("Action failed. See the loader log.");
            }
        }
        finally
        {
            _invoking = false;
        }
    }

    /// <summary>
    /// Valid only while this is the current panel, the mod is still registered as this exact
    /// instance, the same scene is active, and the panel root exists and is active; a destroyed
    /// Unity root converts to false.
    /// </summary>
    bool IsValid()
    {
        try
        {
            return _current == this
                && _mod?.Registered == true
                && IsRegisteredInstance(_mod)
                && SceneManager.GetActiveScene().handle == _sceneHandle
                && _panel?.Root
                && _panel.Root.activeInHierarchy;
        }
        catch (Exception exception)
        {
            ReportFailure("Mod action panel lost its native owner", exception);
            return false;
        }
    }

    /// <summary>
    /// shouldReturn is computed before _current is cleared, since IsValid requires _current to be
    /// this instance.
    /// </summary>
    void Close(bool returnToOwner)
    {
        if (_current != this)
        {
            return;
        }

        bool shouldReturn = returnToOwner && IsValid();
        _current = null;
        // The callback is taken and nulled so it fires at most once.
        Action<bool> onClosed = _onClosed;
        _onClosed = null;
        _mod = null;
        _actions.Clear();

        try
        {
            _panel?.Active(false);
        }
        catch (Exception exception)
        {
            // Any teardown failure turns the result into false, so the owner is not told to
            // resume.
            shouldReturn = false;
            ReportFailure("Could not hide mod actions", exception);
        }
        finally
        {
            // Removal is attempted even when hiding failed.
            try
            {
                SUI.SUI.RemovePanel(_panelId);
            }
            catch (Exception exception)
            {
                shouldReturn = false;
                ReportFailure("Could not remove mod actions", exception);
            }

            _panel = null;
            _status = null;
            try
            {
                onClosed?.Invoke(shouldReturn);
            }
            catch (Exception exception)
            {
                ReportFailure("Mod action close callback failed", exception);
            }
        }
    }

    /// <summary>
    /// Compares references, so another instance with the same ID does not count.
    /// </summary>
    static bool IsRegisteredInstance(SonsMod candidate)
    {
        foreach (SonsMod mod in SonsMod.RegisteredMods)
        {
            if (ReferenceEquals(mod, candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches on ordinal ID and on the full assembly path, ignoring case; returns null when
    /// nothing matches or when two registered mods match, e.g. the same ID loaded twice from one
    /// path.
    /// </summary>
    static SonsMod FindMod(ModInventoryEntry entry)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.AssemblyPath))
        {
            return null;
        }

        string path;
        try
        {
            path = Path.GetFullPath(entry.AssemblyPath);
        }
        catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException || exception is IOException)
        {
            return null;
        }

        SonsMod result = null;
        foreach (SonsMod mod in SonsMod.RegisteredMods)
        {
            if (mod == null || !mod.Registered || !string.Equals(mod.ID, entry.Id, StringComparison.Ordinal))
            {
                continue;
            }

            System.Reflection.Assembly assembly = mod.ModAssembly;
            if (assembly == null || string.IsNullOrWhiteSpace(assembly.Location)
                || !string.Equals(Path.GetFullPath(assembly.Location), path, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (result != null)
            {
                return null;
            }

            result = mod;
        }

        return result;
    }

    /// <summary>
    /// Logging failures are swallowed so reporting never throws into the caller.
    /// </summary>
    static void ReportFailure(string message, Exception exception)
    {
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(message + ": " + exception);
        }
        catch
        {
        }
    }
}

}
