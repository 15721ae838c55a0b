/*
 * Builds and manages per-mod settings pages for a shared mod settings panel. Create reflects over
 * a settings type, GenerateUi turns each supported config member into a docked row with a revert
 * button, and BindConfig or BindKeybind keeps each control and its config entry in step; the
 * finished entry is then published in SettingsRegistry, and the entry it replaces is released.
 * CreatePanel, TryOpenPanel and ClosePanel share the ModSettingsUi state (initialized flag,
 * current entry, close callback), so CreatePanel must run before any page can open. Binding detach
 * actions are stored per container so ReleaseEntry can undo them. Multi-step teardown goes through
 * CleanupSettings or RunSettingsStep so one failing step does not stop the rest.
 */
using HarmonyLib;
using Dortelio.Loader;
using Newtonsoft.Json;
using RedLoader;
using SonsSdk;
using SonsSdk.Attributes;
using SUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Dortelio.Loader;

internal sealed class SettingsRegistration : ISdkSettingsRegistrationDriver
{
    /// <summary>
    /// Single shared driver; the private constructor below keeps it the only instance.
    /// </summary>
    internal static readonly SettingsRegistration Instance = new();

    private SettingsRegistration()
    {
    }

    /// <summary>
    /// Builds the new page completely before touching the registry, so a failure leaves any
    /// existing page for this mod registered and usable. The replaced page is released only after
    /// the new one is published.
    /// </summary>
    public void Create(
        ModBase mod,
        object settingsObject,
        Type settingsType,
        bool changesNeedRestart,
        Action callback,
        SContainerOptions userContent)
    {
        ArgumentNullException.ThrowIfNull(mod, nameof(mod));
        ArgumentNullException.ThrowIfNull(settingsType, nameof(settingsType));
        var id = mod.ID;
        ArgumentNullException.ThrowIfNull(id, nameof(id));

        var existingEntry = SettingsRegistry.GetEntry(id);

        Action? configClassCallback = null;
        // Looks for an OnSettingsUiClosed method of any visibility on the settings type or its
        // base types. A static method is bound with no target, and an instance method is bound to
        // settingsObject.
        var onSettingsUiClosedMethod = AccessTools.FindIncludingBaseTypes(settingsType, type =>
            type.GetMember("OnSettingsUiClosed", MemberTypes.Method, AccessTools.all).FirstOrDefault()) != null
            ? AccessTools.Method(settingsType, "OnSettingsUiClosed")
            : null;
        if (onSettingsUiClosedMethod != null)
        {
            // An instance callback has nothing to bind to without a settings object, so
            // registration fails before any UI is built.
            if (!onSettingsUiClosedMethod.IsStatic && settingsObject == null)
            {
                throw new ArgumentNullException(
                    nameof(settingsObject),
                    "Instance settings callbacks require a settings object.");
            }

            configClassCallback = onSettingsUiClosedMethod.IsStatic
                ? onSettingsUiClosedMethod.CreateDelegate<Action>()
                : onSettingsUiClosedMethod.CreateDelegate<Action>(settingsObject);
        }

        // The first declared field typed SettingsEntry receives the new entry. Its previous value
        // is kept so the catch block can restore it if registration fails.
        var settingsEntryField = AccessTools.GetDeclaredFields(settingsType)
            .FirstOrDefault(field => field.FieldType == typeof(SettingsRegistry.SettingsEntry));
        var previousFieldValue = settingsEntryField?.GetValue(settingsObject);

        var panel = SUI.SUI.SContainer;
        var configEntries = new List<SettingsRegistry.SettingsConfigEntry>();
        var entry = new SettingsRegistry.SettingsEntry(panel, changesNeedRestart, callback, configEntries)
        {
            ConfigClassCallback = configClassCallback,
            UserContentContainer = userContent
        };

        // These flags record which side effects have already happened, so the catch block undoes
        // exactly those and no others.
        Transform? contentParent = null;
        var contentIndex = 0;
        var movedContent = false;
        var publishedEntry = false;
        try
        {
            // The page root is hidden and kept across scene loads until TryOpenPanel parents its
            // rows into the shared panel.
            panel.Root.DontDestroyOnLoad().HideAndDontSave().SetActive(false);
            panel.Name($"{id}SettingsPanel");
            GenerateUi(mod, settingsObject, settingsType, panel, configEntries);

            // If the page being replaced is on screen, it is closed first without returning to its
            // owner. This keeps it from being shown while it is released.
            if (existingEntry != null && SonsGameManager.ModSettingsUi._currentEntry == existingEntry)
            {
                ClosePanel(false);
            }

            // ClosePanel runs save and callback code that may re-register this id or open a page
            // again. If either happened, this registration is abandoned instead of overwriting the
            // newer state.
            if (SettingsRegistry.GetEntry(id) != existingEntry ||
                (existingEntry != null && SonsGameManager.ModSettingsUi._currentEntry == existingEntry))
            {
                throw new InvalidOperationException($"Settings for '{id}' changed during registration.");
            }

            // The caller's container is moved under the new page. Its old parent and sibling index
            // are recorded so a failure can put it back exactly.
            if (userContent != null)
            {
                contentParent = userContent.RectTransform.parent;
                contentIndex = userContent.RectTransform.GetSiblingIndex();
                movedContent = true;
                userContent.RectTransform.SetParent(panel.RectTransform, false);
            }

            if (settingsEntryField != null)
            {
                settingsEntryField.SetValue(settingsObject, entry);
                publishedEntry = true;
            }

            // Publishing to the registry is the last step, so every exception above leaves the
            // registry unchanged.
            SettingsRegistry.SettingsEntries[id] = entry;
        }
        catch
        {
            // Each undo runs through CleanupSettings, so a failing undo cannot hide the original
            // exception, which is rethrown below.
            if (publishedEntry)
            {
                CleanupSettings(() => settingsEntryField!.SetValue(settingsObject, previousFieldValue));
            }

            if (movedContent)
            {
                CleanupSettings(() =>
                {
                    userContent!.RectTransform.SetParent(contentParent, false);
                    userContent.RectTransform.SetSiblingIndex(contentIndex);
                });
            }

            // User content is detached from the entry before release, because ReleaseEntry would
            // otherwise deactivate and unparent the caller's container that was just restored to
            // its old place.
            entry.UserContentContainer = null;
            ReleaseEntry(entry);
            throw;
        }

        if (existingEntry != null)
        {
            // When the new page reuses the same user content, the old entry must not deactivate or
            // unparent it during release.
            if (existingEntry.UserContentContainer == userContent)
            {
                existingEntry.UserContentContainer = null;
            }

            ReleaseEntry(existingEntry);
        }
    }

    /// <summary>
    /// Tears a page down in order: binding detach actions first, so no handler touches removed
    /// controls, then keybind rebinds, rows, headers, dividers, user content, and finally the page
    /// container. Each step is isolated, so one failure does not stop the rest.
    /// </summary>
    private static void ReleaseEntry(SettingsRegistry.SettingsEntry entry)
    {
        if (ConfigBindings.TryGetValue(entry.Container, out var disposers))
        {
            // The list is removed from the table before the detach actions run, so a second
            // release of the same container finds nothing to run.
            ConfigBindings.Remove(entry.Container);
            foreach (var disposer in disposers)
            {
                CleanupSettings(disposer);
            }
        }

        foreach (var config in entry.ConfigEntries)
        {
            if (config.WrappedElement is SKeybindOptions keybind)
            {
                CleanupSettings(keybind.CancelRebind);
            }

            CleanupSettings(config.UiElement.Remove);

            foreach (var header in config.HeaderElements)
            {
                CleanupSettings(header.Remove);
            }
        }

        if (entry._dividers != null)
        {
            foreach (var divider in entry._dividers.Values)
            {
                CleanupSettings(divider.divider.Remove);
            }
        }

        // Root is tested as a Unity object, so user content whose root is already destroyed is
        // skipped.
        if (entry.UserContentContainer is { } content && content.Root)
        {
            CleanupSettings(() =>
            {
                content.Root.SetActive(false);
                content.RectTransform.SetParent(null, false);
            });
        }

        CleanupSettings(entry.Container.Remove);
    }

    /// <summary>
    /// Runs a cleanup step and swallows any exception after logging a warning. Even a failing log
    /// call is swallowed, so callers can chain cleanup steps without guarding each one.
    /// </summary>
    internal static void CleanupSettings(Action cleanup)
    {
        try
        {
            cleanup();
        }
#pragma warning disable CA1031
        catch (Exception exception)
        {
            try { RLog.Warning($"Failed to clean up settings UI: {exception}"); } catch { }
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Builds a new background definition on every access rather than sharing one instance.
    /// </summary>
    private static SUI.SUI.BackgroundDefinition ButtonBg =>
        new(
            SUI.SUI.ColorFromString("#796C4E"),
            SUI.SUI.GetBackgroundSprite(EBackground.klei_btn_ui_hover),
            Image.Type.Sliced);

    #region Dortelio Settings UI

    /// <summary>
    /// Generates UI elements based on the fields and properties of the given settings object.
    /// </summary>
    public void GenerateUi(ModBase mod, object settingsObject, Type settingsType, SContainerOptions container,
        List<SettingsRegistry.SettingsConfigEntry> outConfigList)
    {
        // Row height for single-line controls; colour rows use 200 instead.
        var prefHeight = 65f;

        // Members arrive as all fields first and then all properties, and rows are added in that
        // order.
        var members = GetMembers(settingsType);

        foreach (var member in members)
        {
            var headerAttribute =
                member.Attributes.FirstOrDefault(x => x is SettingsUiHeader) as SettingsUiHeader;
            var spacingAttribute = member.Attributes.OfType<SettingsUiSpacing>().FirstOrDefault();

            // Types are matched exactly, so members of any other type, including subclasses of
            // these entry types, produce no row. Null member values are skipped too.
            if (member.Type == typeof(ConfigEntry<float>))
            {
                var floatEntry = (ConfigEntry<float>)member.GetValue(settingsObject);
                if (floatEntry is not null)
                {
                    var value = new Observable<float>(floatEntry.Value);

                    // A missing Min or Max falls back to 0 or 10, so an entry with no bounds
                    // slides over 0 to 10.
                    var floatSlider = To<SSliderOptions>(SUI.SUI.SSlider, container)
                        .Text(floatEntry.DisplayName)
                        .Range(floatEntry.Min ?? 0, floatEntry.Max ?? 10)
                        .Format("0.00")
                        .Value(value.Value)
                        .Bind(value)
                        .FlexWidth(1);
                    // Non-finite slider values are rejected before they reach the config. The
                    // value passes through unchanged in both directions.
                    BindConfig(container, floatSlider, floatEntry, value,
                        static value => RequireFinite(value),
                        static value => value);

                    if (!string.IsNullOrEmpty(floatEntry.Description))
                        floatSlider.Tooltip(floatEntry.Description);

                    var floatWrappedElement =
                        Dock(floatSlider, floatEntry, prefHeight, null, container);

                    container.Add(floatWrappedElement);

                    outConfigList.Add(new SettingsRegistry.SettingsConfigEntry(floatEntry, floatWrappedElement,
                        floatSlider, headerAttribute, spacingAttribute));
                }
            }
            else if (member.Type == typeof(ConfigEntry<int>))
            {
                var intEntry = (ConfigEntry<int>)member.GetValue(settingsObject);
                if (intEntry is not null)
                {
                    // The slider works in floats, so the int value is held in a float observable
                    // and converted at the boundary.
                    var value = new Observable<float>(intEntry.Value);

                    var intSlider = To<SSliderOptions>(SUI.SUI.SSlider, container)
                        .Text(intEntry.DisplayName)
                        .Range(intEntry.Min ?? 0, intEntry.Max ?? 10)
                        .IntStep()
                        .Value(value.Value)
                        .Bind(value)
                        .FlexWidth(1);
                    // Converts slider to config by rounding, then clamping through double into int
                    // range. 3.6 becomes 4, 2.5 becomes 2 because MathF.Round rounds halves to
                    // even, and 3e10 clamps to int.MaxValue. A NaN or infinity throws instead.
                    BindConfig(container, intSlider, intEntry, value,
                        static value => (int)Math.Clamp((double)MathF.Round(RequireFinite(value)), int.MinValue, int.MaxValue),
                        static value => (float)value);

                    if (!string.IsNullOrEmpty(intEntry.Description))
                        intSlider.Tooltip(intEntry.Description);

                    var intWrappedElement =
                        Dock(intSlider, intEntry, prefHeight, null, container);

                    container.Add(intWrappedElement);

                    outConfigList.Add(new SettingsRegistry.SettingsConfigEntry(intEntry, intWrappedElement,
                        intSlider, headerAttribute, spacingAttribute));
                }
            }
            else if (member.Type == typeof(ConfigEntry<bool>))
            {
                var boolEntry = (ConfigEntry<bool>)member.GetValue(settingsObject);
                if (boolEntry is not null)
                {
                    var value = new Observable<bool>(boolEntry.Value);

                    var boolToggle = To<SToggleOptions>(SUI.SUI.SToggle, container)
                        .Text(boolEntry.DisplayName)
                        .Value(value.Value)
                        .Bind(value)
                        .FlexWidth(1);
                    BindConfig(container, boolToggle, boolEntry, value);

                    if (!string.IsNullOrEmpty(boolEntry.Description))
                        boolToggle.Tooltip(boolEntry.Description);

                    var boolWrappedElement =
                        Dock(boolToggle, boolEntry, prefHeight, null, container);

                    container.Add(boolWrappedElement);

                    outConfigList.Add(new SettingsRegistry.SettingsConfigEntry(boolEntry, boolWrappedElement,
                        boolToggle, headerAttribute, spacingAttribute));
                }
            }
            else if (member.Type == typeof(ConfigEntry<string>))
            {
                var stringEntry = (ConfigEntry<string>)member.GetValue(settingsObject);
                if (stringEntry is not null)
                {
                    var value = new Observable<string>(stringEntry.Value);

                    // Entries with an option list get a choice control; free-form strings get a
                    // text box.
                    if (stringEntry.HasOptions)
                    {
                        var stringOptions = To<SOptionsOptions>(SUI.SUI.SOptions, container)
                            .Text(stringEntry.DisplayName)
                            .Options(stringEntry.Options.ToArray())
                            .Value(value.Value)
                            .Bind(value)
                            .FlexWidth(1);
                        BindConfig(container, stringOptions, stringEntry, value);

                        var stringOptionsWrappedElement =
                            Dock(stringOptions, stringEntry, prefHeight, null, container);

                        if (!string.IsNullOrEmpty(stringEntry.Description))
                            stringOptions.Tooltip(stringEntry.Description);

                        container.Add(stringOptionsWrappedElement);

                        outConfigList.Add(new SettingsRegistry.SettingsConfigEntry(stringEntry,
                            stringOptionsWrappedElement, stringOptions,
                            headerAttribute, spacingAttribute));
                    }
                    else
                    {
                        var stringTextBox = To<STextboxOptions>(SUI.SUI.STextbox, container)
                            .Text(stringEntry.DisplayName)
                            .Value(value.Value)
                            .Bind(value)
                            .FlexWidth(1);
                        BindConfig(container, stringTextBox, stringEntry, value);

                        var stringtextboxWrappedElement =
                            Dock(stringTextBox, stringEntry, prefHeight, null, container);

                        if (!string.IsNullOrEmpty(stringEntry.Description))
                            stringTextBox.Tooltip(stringEntry.Description);

                        container.Add(stringtextboxWrappedElement);

                        outConfigList.Add(new SettingsRegistry.SettingsConfigEntry(stringEntry,
                            stringtextboxWrappedElement, stringTextBox,
                            headerAttribute, spacingAttribute));
                    }
                }
            }
            else if (member.Type == typeof(KeybindConfigEntry))
            {
                var keybindEntry = (KeybindConfigEntry)member.GetValue(settingsObject);
                if (keybindEntry is not null)
                {
                    // The keybind control reads the entry directly instead of through an
                    // observable, so it is kept current by BindKeybind. Its revert button uses the
                    // control's own RevertToDefault in place of the entry's ResetToDefault.
                    var keybindBinding = To<SKeybindOptions>(SUI.SUI.SKeybind, container)
                        .Text(keybindEntry.DisplayName.ToUpper())
                        .Config(keybindEntry)
                        .BindingInputHeight(55f);
                    BindKeybind(container, keybindBinding, keybindEntry);

                    var keybindWrappedElement = Dock(
                        keybindBinding,
                        keybindEntry,
                        prefHeight,
                        keybindBinding.RevertToDefault,
                        container);

                    if (!string.IsNullOrEmpty(keybindEntry.Description))
                        keybindBinding.Tooltip(keybindEntry.Description);

                    container.Add(keybindWrappedElement);

                    outConfigList.Add(new SettingsRegistry.SettingsConfigEntry(keybindEntry, keybindWrappedElement,
                        keybindBinding, headerAttribute, spacingAttribute));
                }
            }
            else if (member.Type == typeof(ConfigEntry<Color>))
            {
                var colorEntry = (ConfigEntry<Color>)member.GetValue(settingsObject);
                if (colorEntry is not null)
                {
                    var initialColor = colorEntry.Value;
                    // The wheel works on opaque colours, so the alpha of the stored colour is left
                    // out of the observable.
                    var value = new Observable<Color>(
                        new Color(initialColor.r, initialColor.g, initialColor.b));

                    var colorWheelLabel = To<SLabelOptions>(SUI.SUI.SLabel, container)
                        .Text(colorEntry.DisplayName)
                        .FontAutoSize(false)
                        .FontSize(20)
                        .UpperCase()
                        .FontColor(new Color(0.834f, 0.7804f, 0.7804f))
                        .Alignment(TMPro.TextAlignmentOptions.MidlineLeft)
                        .Dock(EDockType.Fill);

                    var colorWheel = To<SColorWheelOptions>(SUI.SUI.SColorWheel, container)
                        .Bind(value)
                        .Pivot(1, 0.5f)
                        .Anchor(AnchorType.MiddleRight)
                        .BgActive(false)
                        .Size(200, 200);

                    // When the wheel writes back, the alpha currently stored in the entry is kept.
                    // For example, a stored (1, 0, 0, 0.5) and a picked (0, 1, 0) save as (0, 1,
                    // 0, 0.5). This converter reads colorEntry, so it cannot be static.
                    BindConfig(container, colorWheel, colorEntry, value,
                        colorValue => new Color(colorValue.r, colorValue.g, colorValue.b, colorEntry.Value.a),
                        static colorValue => new Color(colorValue.r, colorValue.g, colorValue.b));

                    // Label and wheel share one container, which is docked as a single 200-high
                    // row.
                    var colorWrappedElement = To<SContainerOptions>(SUI.SUI.SContainer, container)
                        .Dock(EDockType.Fill)
                        .FlexWidth(1)
                        .Add(colorWheelLabel)
                        .Add(colorWheel);

                    if (!string.IsNullOrEmpty(colorEntry.Description))
                        colorWheelLabel.Tooltip(colorEntry.Description);

                    var colorWrapped = Dock(colorWrappedElement, colorEntry,
                        200f, null, container);

                    container.Add(colorWrapped);

                    // The wheel itself is passed as the control argument; RefreshColorsAfterLayout
                    // later reads it back as WrappedElement via As<SColorWheelOptions>.
                    outConfigList.Add(new SettingsRegistry.SettingsConfigEntry(colorEntry, colorWrapped,
                        colorWheel, headerAttribute, spacingAttribute));
                }
            }
        }
    }

    /// <summary>
    /// Re-applies the entry to the keybind control whenever the entry's value changes. When the
    /// control's root is gone or the control now shows another entry, the handler unsubscribes
    /// itself instead. The Detach action is recorded under the container so ReleaseEntry can
    /// unsubscribe it as well.
    /// </summary>
    private static void BindKeybind(SContainerOptions container, SKeybindOptions control, KeybindConfigEntry entry)
    {
        var detached = false;
        LemonAction<string, string>? configChanged = null;
        // Declared before assignment so that Detach, defined below, can unsubscribe this same
        // delegate.
        configChanged = (_, _) =>
        {
            if (detached)
            {
                return;
            }

            if (!control.Root || control._keybindConfig != entry)
            {
                Detach();
                return;
            }

            control.Config(entry);
        };

        void Detach()
        {
            // The detached flag makes Detach idempotent, since both the handler and ReleaseEntry
            // may call it.
            if (detached)
            {
                return;
            }

            detached = true;
            entry.OnValueChanged.Unsubscribe(configChanged);
        }
        ConfigBindings.GetOrCreateValue(container).Add(Detach);
        entry.OnValueChanged.Subscribe(configChanged);
    }

    /// <summary>
    /// Rejects NaN and both infinities. The thrown exception reaches OnControlChanged in
    /// BindConfig, which resets the control from the config before rethrowing.
    /// </summary>
    private static float RequireFinite(float value)
    {
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Settings sliders require a finite value.");
        }

        return value;
    }

    /// <summary>
    /// Same-type binding: both conversions are the identity.
    /// </summary>
    private static void BindConfig<TWidget, T>(
        SContainerOptions container,
        SUiElement<TWidget, T> control,
        ConfigEntry<T> entry,
        Observable<T> observable)
    {
        BindConfig(container, control, entry, observable, static value => value, static value => value);
    }

    /// <summary>
    /// Two-way binding. A control edit raises the observable, then OnControlChanged writes the
    /// converted value to the config and pulls it back, so the control shows the normalized value
    /// (an int slider at 3.6 then shows 4). A config change reaches PullFromConfig through
    /// configChanged. The refreshing flag stops the observable write in PullFromConfig from echoing
    /// into the config.
    /// </summary>
    private static void BindConfig<TWidget, TConfig, TValue>(
        SContainerOptions container,
        SUiElement<TWidget, TValue> control,
        ConfigEntry<TConfig> entry,
        Observable<TValue> observable,
        Func<TValue, TConfig> toConfig,
        Func<TConfig, TValue> toControl)
    {
        var detached = false;
        var refreshing = false;
        LemonAction<TConfig, TConfig>? configChanged = null;

        void Detach()
        {
            if (detached)
                return;
            detached = true;
            observable.OnValueChanged -= OnControlChanged;
            entry.OnValueChanged.Unsubscribe(configChanged!);
            if (control.Root)
                control.Unbind();
        }

        // Once the control's root is destroyed, the first config change detaches the whole binding
        // instead of writing to a dead control.
        void PullFromConfig()
        {
            if (detached)
                return;
            if (!control.Root)
            {
                Detach();
                return;
            }

            // The earlier flag value is restored rather than false, so a nested pull does not end
            // the outer pull's suppression early.
            var previous = refreshing;
            refreshing = true;
            try
            {
                observable.Value = toControl(entry.Value);
            }
            finally
            {
                refreshing = previous;
            }
        }

        void OnControlChanged(TValue value)
        {
            if (refreshing || detached)
                return;
            try
            {
                // Reads the observable rather than the handler argument, so the value written is
                // the observable's current one.
                entry.Value = toConfig(observable.Value);
            }
            catch
            {
                // On a rejected value, the control is put back to the config's value and the
                // original exception is rethrown; a failure during that reset is dropped.
                try { PullFromConfig(); } catch { }
                throw;
            }

            // Syncs the control back after a successful write, so rounding or clamping done by
            // toConfig becomes visible.
            PullFromConfig();
        }

        configChanged = (_, _) => PullFromConfig();
        // The detach action is registered before any subscription, and the final pull sets the
        // control from the config as it is at bind time.
        ConfigBindings.GetOrCreateValue(container).Add(Detach);
        observable.OnValueChanged += OnControlChanged;
        entry.OnValueChanged.Subscribe(configChanged);
        PullFromConfig();
    }

    /// <summary>
    /// Gets all fields or properties of the type, unless they have the [SettingsUiIgnore] annotation.
    /// </summary>
    private static List<MemberInfo> GetMembers(Type type)
    {
        // In the default blacklist mode every member is listed unless marked SettingsUiIgnore; in
        // any other mode only members marked SettingsUiInclude are listed.
        var members = new List<MemberInfo>();

        // Get the fields and properties of the class type.
        var fields = type.GetFields(
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var properties = type.GetProperties(
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        var mode = type.GetCustomAttribute<SettingsUiMode>()?.Mode ?? SettingsUiMode.ESettingsUiMode.Blacklist;

        // Iterate through each field.
        foreach (var field in fields)
        {
            // Storage fields of auto-properties carry this suffix and are skipped, so the same
            // value is not listed twice, once as a field and again as its property.
            if (field.Name.EndsWith("__BackingField"))
            {
                continue;
            }

            if (mode == SettingsUiMode.ESettingsUiMode.Blacklist)
            {
                if (field.GetCustomAttribute<SettingsUiIgnore>() != null)
                    continue;
            }
            else if (field.GetCustomAttribute<SettingsUiInclude>() == null)
                continue;

            members.Add(new FieldMemberInfo(field));
        }

        // Iterate through each property.
        foreach (var property in properties)
        {
            // Write-only properties and indexers are skipped, because GetValue needs a getter and
            // passes no index arguments.
            if (!property.CanRead || property.GetIndexParameters().Length > 0)
                continue;

            if (mode == SettingsUiMode.ESettingsUiMode.Blacklist)
            {
                if (property.GetCustomAttribute<SettingsUiIgnore>() != null)
                    continue;
            }
            else if (property.GetCustomAttribute<SettingsUiInclude>() == null)
                continue;

            members.Add(new PropertyMemberInfo(property));
        }

        return members;
    }


    /// <summary>
    /// Builds the shared panel once, guarded by the initialized flag. The raycaster stored here and
    /// the scroll container's content area are what TryOpenPanel uses later, so that method refuses
    /// to run until this one has.
    /// </summary>
    public void CreatePanel()
    {
        // If the _initialized flag is true, return, as it has already been initialized.
        if (SonsGameManager.ModSettingsUi._initialized)
            return;

        // Create a container for the panel that holds all the mod settings UI elements.
        var panel = (SContainerOptions)SUI.SUI.RegisterNewPanel("ModSettingsPanel", false)
            .OverrideSorting(200)
            .Background(SonsGameManager.ModSettingsUi.MainBg)
            .Material(GameResources.GetMaterial("DarkGreyBackground"))
            .Dock(EDockType.Fill)
            .Size(-400, -100);

        // Set panel to inactive initially.
        panel.Active(false);

        // Keep the panel's graphic raycaster for the tooltip provider.
        SonsGameManager.ModSettingsUi.Raycaster = panel.Root.GetComponent<GraphicRaycaster>();

        // The title label is bound to the Title observable that TryOpenPanel sets for each opened
        // page, and it is created inactive.
        panel.Add(SUI.SUI.SLabel.Bind(SonsGameManager.ModSettingsUi.Title)
            .Dock(EDockType.Top)
            .Size(0, 60)
            .Position(0, -30)
            .FontColor(Color.white.WithAlpha(0.3f))
            .Font(SUI.SUI.EFont.LiberationSans)
            .FontSpacing(3.0f)
            .Active(false));

        // Create the main container that has the settings inside it.
        SonsGameManager.ModSettingsUi._mainContainer = (SUI.SUI.SScrollContainer
            .Margin(100, 100, 100, 160))
            .As<SScrollContainerOptions>();
        // Padding applied to the scroll container's content area, the area that open pages are
        // parented into.
        SonsGameManager.ModSettingsUi._mainContainer.ContainerObject.Padding(2f, 4f, 0, 0);
        panel.Add(SonsGameManager.ModSettingsUi._mainContainer);

        // Create back button.
        panel.Add(SUI.SUI.SBgButton
            .Background(SonsGameManager.ModSettingsUi.ButtonBg)
            .Background("#990508")
            .Ppu(3)
            .Pivot(0, 0)
            .Anchor(AnchorType.BottomLeft)
            .Position(80, 80)
            .Size(300, 60)
            .RichText("\uf060 Back")
            .FontColor("#ff5856")
            .UpperCase()
            .FontSize(20)
            .Notify(SonsGameManager.ModSettingsUi.Close)
        );

        // Create revert button.
        panel.Add(SUI.SUI.SBgButton
            .Background(SonsGameManager.ModSettingsUi.ButtonBg)
            .Background("#796C4E")
            .Ppu(3)
            .Pivot(0, 0)
            .Anchor(AnchorType.BottomLeft)
            .Position(390, 80)
            .Size(200, 60)
            .RichText("Revert \uf0e2")
            .FontColor("#c3ba8b")
            .UpperCase()
            .FontSize(20)
            .Notify(SonsGameManager.ModSettingsUi.RevertSettings)
        );

        // Subscribe the events now that UI elements have been created.
        SonsGameManager.ModSettingsUi.SubscribeEvents();

        // Set initialization flag to true.
        SonsGameManager.ModSettingsUi._initialized = true;
    }

    /// <summary>
    /// Escape closes an open page and asks to return to its owner.
    /// </summary>
    public void UpdatePanel()
    {
        if (SonsGameManager.ModSettingsUi._currentEntry is not null && Input.GetKeyDown(KeyCode.Escape))
            ClosePanel(true);
    }

    /// <summary>
    /// Returns false when the panel was never created or the id has no registered page. Otherwise
    /// it opens the page and records onClosed for ClosePanel.
    /// </summary>
    public bool TryOpenPanel(string id, Action<bool> onClosed)
    {
        if (!SonsGameManager.ModSettingsUi._initialized ||
            SettingsRegistry.GetEntry(id) is not { } entry)
        {
            return false;
        }

        // Close any settings page that is already open before opening this one.
        if (SonsGameManager.ModSettingsUi._currentEntry is not null)
        {
            // Closing runs save code and callbacks that may open another page or re-register this
            // id. The open state is therefore checked again and the entry fetched again before
            // continuing.
            ClosePanel(false);
            if (SonsGameManager.ModSettingsUi._currentEntry is not null)
                return false;
            if (SettingsRegistry.GetEntry(id) is not { } replacementEntry)
                return false;
            entry = replacementEntry;
        }

        try
        {
            // The page is marked current only after every step succeeds, so a failure leaves
            // nothing marked open; the catch block undoes the parenting, panel toggle and
            // raycasting.
            entry.ParentTo(SonsGameManager.ModSettingsUi._mainContainer.ContainerObject.RectTransform);

            SonsGameManager.ModSettingsUi.Title.Value = $"MOD SETTINGS <color=#ea2f4e>[{id}]</color>";
            SUI.SUI.TogglePanel("ModSettingsPanel", true);
            TooltipProvider.RaycastFor(SonsGameManager.ModSettingsUi.Raycaster);
            SonsGameManager.ModSettingsUi._currentEntry = entry;
            SonsGameManager.ModSettingsUi._onClosed = onClosed;
            return true;
        }
        catch
        {
            CleanupSettings(entry.Unparent);
            CleanupSettings(() => SUI.SUI.TogglePanel("ModSettingsPanel", false));
            CleanupSettings(TooltipProvider.StopRaycasting);
            throw;
        }
    }

    /// <summary>
    /// Clears the shared state first, so reentrant calls from callbacks see no page open. Each
    /// later step records only the first failure. Saving and callbacks run only after a clean
    /// teardown, the restart dialog appears only when no other page was opened meanwhile, and
    /// onClosed is still called when set. The first failure is rethrown at the end with its
    /// original stack.
    /// </summary>
    public void ClosePanel(bool returnToOwner)
    {
        var entry = SonsGameManager.ModSettingsUi._currentEntry;
        var onClosed = SonsGameManager.ModSettingsUi._onClosed;

        // With nothing open and no pending close callback, closing is a no-op, so repeated calls
        // are harmless.
        if (entry == null && onClosed == null)
        {
            return;
        }

        SonsGameManager.ModSettingsUi._currentEntry = null;
        SonsGameManager.ModSettingsUi._onClosed = null;
        var showRestartPrompt = false;
        ExceptionDispatchInfo? failure = null;
        if (entry != null)
        {
            RunSettingsStep(entry.Unparent, ref failure);
        }

        RunSettingsStep(() => SUI.SUI.TogglePanel("ModSettingsPanel", false), ref failure);
        RunSettingsStep(TooltipProvider.StopRaycasting, ref failure);

        if (failure == null && entry != null)
        {
            RunSettingsStep(() =>
            {
                entry.Save();
                entry.InvokeCallbacks();
                // The restart prompt is shown only for pages registered with changesNeedRestart
                // and only when CheckForChanges reports a change.
                showRestartPrompt =
                    entry.ChangesNeedRestart && entry.CheckForChanges();
            }, ref failure);
        }

        if (failure == null && showRestartPrompt && SonsGameManager.ModSettingsUi._currentEntry == null)
        {
            RunSettingsStep(() =>
                GenericModalDialog.ShowDialog("Restart",
                        "You need to restart the game for the changes to take effect.")
                    .SetOption1("Ok", () => { }),
                ref failure);
        }

        if (onClosed != null)
        {
            // The owner is restored only if the caller asked for it, nothing failed, no restart
            // dialog is showing and no other page was opened by a callback.
            var restoreOwner = returnToOwner && failure == null && !showRestartPrompt &&
                               SonsGameManager.ModSettingsUi._currentEntry == null;
            RunSettingsStep(() => onClosed(restoreOwner), ref failure);
        }

        failure?.Throw();
    }

    public void RevertPanel()
    {
        SonsGameManager.ModSettingsUi._currentEntry?.RevertSettings();
    }

    /// <summary>
    /// True as soon as any config on the page reports HasChanged; a page with no configs returns
    /// false.
    /// </summary>
    public bool CheckEntryForChanges(SettingsRegistry.SettingsEntry entry)
    {
        foreach (var config in entry.ConfigEntries)
            if (config.ConfigEntry.HasChanged)
                return true;

        return false;
    }

    /// <summary>
    /// Creates one divider per category the first time that category is seen, leaving existing
    /// dividers untouched. A divider that fails mid-setup is removed before the exception
    /// propagates.
    /// </summary>
    private static void ValidateDividers(SettingsRegistry.SettingsEntry entry)
    {
        entry._dividers ??= new();

        // Create category dividers.
        foreach (var config in entry.ConfigEntries)
        {
            if (entry._dividers.ContainsKey(config.CategoryName))
            {
                continue;
            }

            var divider = SUI.SUI.SLabelDivider;
            try
            {
                divider.SetParent(entry.Container);
                divider
                    .RichText("\uf0d7 " + config.CategoryName)
                    .FontColor("#ea2f4e40")
                    .OnClick(() =>
                        entry.ToggleCategory(config.CategoryName, !entry._dividers[config.CategoryName].show));

                entry._dividers.Add(config.CategoryName, (divider, true));
            }
            catch
            {
                CleanupSettings(divider.Remove);
                throw;
            }
        }
    }

    /// <summary>
    /// Waits 0.1 seconds of real time, which is unaffected by time scale. Then, if the parent and
    /// the page container still exist, it calls OnEnable on each active colour wheel still parented
    /// to that parent, so pages moved elsewhere are skipped.
    /// </summary>
    private static IEnumerator RefreshColorsAfterLayout(
        SettingsRegistry.SettingsEntry entry, Transform parent)
    {
        yield return new WaitForSecondsRealtime(0.1f);
        if (!parent || !entry.Container.Root)
        {
            yield break;
        }

        foreach (var config in entry.ConfigEntries)
        {
            if (config.ConfigEntry is ConfigEntry<Color>
                && config.UiElement.Root
                && config.UiElement.Root.activeInHierarchy
                && config.UiElement.RectTransform.parent == parent)
            {
                var colorWheel = config.WrappedElement.As<SColorWheelOptions>();
                if (colorWheel != null && colorWheel.ColorWheelControl)
                    colorWheel.ColorWheelControl.OnEnable();
            }
        }
    }

    /// <summary>
    /// Moves a page's rows under the given parent category by category, a divider followed by that
    /// category's headers and rows. GroupBy keeps first-appearance order, so configs in categories
    /// A, B, A become divider A, A1, A3, divider B, B2. User content goes last.
    /// </summary>
    public void ParentEntry(SettingsRegistry.SettingsEntry entry, Transform parent)
    {
        ValidateDividers(entry);

        var groups = entry.ConfigEntries.GroupBy(config => config.CategoryName);

        foreach (var group in groups)
        {
            // Set divider parent.
            entry._dividers[group.Key].divider.RectTransform.SetParent(parent, false);

            foreach (var config in group)
            {
                foreach (var header in config.HeaderElements)
                {
                    header.RectTransform.SetParent(parent, false);
                }

                config.UiElement.RectTransform.SetParent(parent, false);

                config.RefreshVisibility();
            }
        }

        // If user content container exists, set parent.
        entry.UserContentContainer?.RectTransform.SetParent(parent, false);

        CoroutineExtensions.RunCoro(RefreshColorsAfterLayout(entry, parent));
    }

    /// <summary>
    /// Moves every element back under the page's own container. Rows and headers are hidden; user
    /// content and dividers keep their active state. Every step is attempted and the first failure
    /// is rethrown.
    /// </summary>
    public void UnparentEntry(SettingsRegistry.SettingsEntry entry)
    {
        // Park every element of the page before reporting the first failure.
        ExceptionDispatchInfo? failure = null;
        var parent = entry.Container.RectTransform;

        RunSettingsStep(() => ParkElement(entry.UserContentContainer, parent, false), ref failure);

        foreach (var config in entry.ConfigEntries)
        {
            if (config.WrappedElement is SKeybindOptions keybind)
                RunSettingsStep(keybind.CancelRebind, ref failure);

            RunSettingsStep(() => ParkElement(config.UiElement, parent, true), ref failure);

            foreach (var header in config.HeaderElements)
                RunSettingsStep(() => ParkElement(header, parent, true), ref failure);
        }

        if (entry._dividers != null)
        {
            foreach (var divider in entry._dividers.Values)
                RunSettingsStep(() => ParkElement(divider.divider, parent, false), ref failure);
        }

        failure?.Throw();
    }

    /// <summary>
    /// Null elements and elements with a destroyed root are skipped.
    /// </summary>
    private static void ParkElement(SUiElement element, Transform parent, bool hide)
    {
        if (element is null || !element.Root)
            return;
        if (hide)
            element.Root.SetActive(false);
        element.RectTransform.SetParent(parent, false);
    }

    /// <summary>
    /// Keybind rows revert through their control's RevertToDefault; all other rows reset their
    /// config entry, and the subscriptions made in BindConfig push the reset value back to the
    /// controls.
    /// </summary>
    public void RevertEntry(SettingsRegistry.SettingsEntry entry)
    {
        foreach (var config in entry.ConfigEntries)
            if (config.WrappedElement is SKeybindOptions keybindOptions)
                keybindOptions.RevertToDefault();
            else
                config.ConfigEntry.ResetToDefault();
    }

    /// <summary>
    /// Sets visibility on every row in the category, swaps the divider's leading glyph, and stores
    /// the new show flag read by the divider's click handler.
    /// </summary>
    public void ToggleEntryCategory(SettingsRegistry.SettingsEntry entry, string identifier, bool show)
    {
        ValidateDividers(entry);


        var (divider, _) = entry._dividers[identifier];

        foreach (var config in entry.ConfigEntries)
            if (config.CategoryName == identifier)
                config.ShouldBeVisible = show;

        divider.RichText((show ? "\uf0d7 " : "\uf0da ") + identifier);

        entry._dividers[identifier] = (divider, show);
    }

    /// <summary>
    /// Configs are grouped by their Category, so each distinct category is saved once even when
    /// several rows share it.
    /// </summary>
    public void SaveEntry(SettingsRegistry.SettingsEntry entry)
    {
        foreach (var configCategory in
                 entry.ConfigEntries.GroupBy(config => config.ConfigEntry.Category)
                     .Select(group => group.Key))
            configCategory.SaveToFile(true);
    }

    /// <summary>
    /// Both callbacks run even if the first one throws, and the first failure is rethrown
    /// afterwards.
    /// </summary>
    public void InvokeEntryCallbacks(SettingsRegistry.SettingsEntry entry)
    {
        ExceptionDispatchInfo? failure = null;

        // One callback failing does not prevent the other from running.
        if (entry.Callback != null)
            RunSettingsStep(entry.Callback, ref failure);
        if (entry.ConfigClassCallback != null)
            RunSettingsStep(entry.ConfigClassCallback, ref failure);

        failure?.Throw();
    }

    /// <summary>
    /// Runs a step and keeps only the first exception seen; later ones are dropped. The captured
    /// exception keeps its original stack trace when thrown again.
    /// </summary>
    private static void RunSettingsStep(Action action, ref ExceptionDispatchInfo? failure)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            failure ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    #region Members

    /// <summary>
    /// Nested type that hides System.Reflection.MemberInfo inside this class; GetMembers returns
    /// these wrappers. Fields and properties are read the same way through them.
    /// </summary>
    private abstract class MemberInfo
    {
        public abstract Type Type { get; }
        public abstract object GetValue(object obj);

        /// <summary>
        /// Filled once at construction with every custom attribute on the wrapped member.
        /// </summary>
        public List<Attribute> Attributes { get; init; }
    }

    private class FieldMemberInfo : MemberInfo
    {
        private readonly FieldInfo _fieldInfo;

        public FieldMemberInfo(FieldInfo fieldInfo)
        {
            _fieldInfo = fieldInfo;

            Attributes = fieldInfo.GetCustomAttributes().ToList();
        }

        public override Type Type => _fieldInfo.FieldType;

        public override object GetValue(object obj)
        {
            return _fieldInfo.GetValue(obj);
        }
    }

    private class PropertyMemberInfo : MemberInfo
    {
        private readonly PropertyInfo _propertyInfo;

        public PropertyMemberInfo(PropertyInfo propertyInfo)
        {
            _propertyInfo = propertyInfo;

            Attributes = propertyInfo.GetCustomAttributes().ToList();
        }

        public override Type Type => _propertyInfo.PropertyType;

        public override object GetValue(object obj)
        {
            return _propertyInfo.GetValue(obj);
        }
    }

    #endregion

    #endregion

    #region Settings UI API

    // Keys are held weakly so the binding lists do not keep the containers alive.
    private static readonly ConditionalWeakTable<SContainerOptions, List<Action>> ConfigBindings = new();
    /// <summary>
    /// Parents the element to the container and returns it with its own type, so fluent setup calls
    /// can continue.
    /// </summary>
    private static T To<T>(T element, SContainerOptions container) where T : SUiElement
    {
        element.SetParent(container);
        return element;
    }

    /// <summary>
    /// Builds a horizontal row: the control first, then a 100-wide column holding a Revert button.
    /// The button runs customRevertAction when given and the config's ResetToDefault otherwise.
    /// </summary>
    private static SContainerOptions Dock(SUiElement element, ConfigEntry config, float prefHeight,
        Action? customRevertAction = null, SContainerOptions parent = null)
    {
        var wrappedElement = To<SContainerOptions>(SUI.SUI.SContainer, parent)
            .Horizontal(0f, "CE")
            .PHeight(prefHeight)
            .Add(element)
            .Add(To<SContainerOptions>(SUI.SUI.SContainer, parent)
                .PWidth(100f) - To<SBgButtonOptions>(SUI.SUI.SBgButton, parent)
                .Text("Revert")
                .UpperCase()
                .FontSize(16)
                .FontColor("#c3ba8b")
                .Background(ButtonBg)
                .Ppu(3)
                .Notify(customRevertAction ?? config.ResetToDefault)
                .Dock(EDockType.Fill)
                .Margin(7, 0, 7, 7));
        return wrappedElement;
    }

    #endregion
}
