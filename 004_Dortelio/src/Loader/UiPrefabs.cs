/*
 * Builds the SUI prefab set once from the game's own options and dialog UI. FindPrefabs points
 * SUI.SUI's static fields at live scene objects, and CopyPrefabs validates them and swaps most for
 * detached, hidden copies. PreparePrefabs strips localization from the copies and resets them, and
 * then the toggle, masked image and tab controller prefabs are created. Every object made along
 * the way is recorded, so if any step throws, the earlier field values are restored and the new
 * objects are destroyed newest first before the exception is rethrown. _prepared is set only after
 * full success, so a failed Initialize can be run again.
 */
using SonsSdk;
using Sons.Gui;
using Sons.Gui.Options;
using Sons.UiElements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.PropertyVariants;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dortelio.Loader;

internal sealed class UiPrefabs : SUI.ISdkUiPrefabDriver
{
    internal static readonly UiPrefabs Instance = new();
    /// <summary>
    /// True only after a fully successful build; once set, Initialize returns at once and also
    /// skips the theme capture.
    /// </summary>
    private bool _prepared;

    private UiPrefabs()
    {
    }

    public void Initialize()
    {
        if (_prepared) return;
        // Snapshot of every field the steps below overwrite; the last eight are grouped in a
        // nested tuple and unpacked the same way in the catch.
        var previousPrefabs = (SUI.SUI._sonsBackgroundSprite, SUI.SUI._roundBackgroundSprite,
            SUI.SUI._sliderPrefab, SUI.SUI._optionsPrefab, SUI.SUI._textPrefab,
            SUI.SUI._labelDividerPrefab, SUI.SUI._inputPrefab,
            (SUI.SUI._buttonPrefab, SUI.SUI._bgButtonPrefab, SUI.SUI._menuButtonPrefab,
             SUI.SUI._scrollContainerPrefab, SUI.SUI._keybindPrefab, SUI.SUI._togglePrefab,
             SUI.SUI._maskedImagePrefab, SUI.SUI._tabControllerPrefab));
        // Records objects in creation order, so that a rollback can destroy them newest first.
        var createdObjects = new System.Collections.Generic.List<GameObject>();
        GameObject staging = null;
        try
        {
            FindPrefabs();
            // Instantiating under an inactive parent leaves copies inactive in the hierarchy, so
            // they don't wake up before CopyPrefab deactivates and detaches them.
            staging = new GameObject("SUI Prefab Staging");
            staging.SetActive(false);
            CopyPrefabs(staging.transform, createdObjects);
            PreparePrefabs();
            // Each object is added to the list only after its factory returns, so a throwing
            // factory adds nothing.
            SUI.SUI._togglePrefab = SUI.SUI.CreateTogglePrefab();
            createdObjects.Add(SUI.SUI._togglePrefab);
            SUI.SUI._maskedImagePrefab = SUI.SUI.CreateMaskedImagePrefab();
            createdObjects.Add(SUI.SUI._maskedImagePrefab);
            SUI.SUI._tabControllerPrefab = SUI.SUI.CreateTabControllerPrefab();
            createdObjects.Add(SUI.SUI._tabControllerPrefab);
            _prepared = true;
        }
        catch
        {
            // Restores the snapshot so that a failed attempt leaves the SUI fields as they were
            // before this call.
            var (background, roundBackground, slider, options, text, divider,
                input, scrollPrefabs) = previousPrefabs;
            SUI.SUI._sonsBackgroundSprite = background;
            SUI.SUI._roundBackgroundSprite = roundBackground;
            SUI.SUI._sliderPrefab = slider;
            SUI.SUI._optionsPrefab = options;
            SUI.SUI._textPrefab = text;
            SUI.SUI._labelDividerPrefab = divider;
            SUI.SUI._inputPrefab = input;
            (SUI.SUI._buttonPrefab, SUI.SUI._bgButtonPrefab, SUI.SUI._menuButtonPrefab,
                SUI.SUI._scrollContainerPrefab, SUI.SUI._keybindPrefab, SUI.SUI._togglePrefab,
                SUI.SUI._maskedImagePrefab, SUI.SUI._tabControllerPrefab) = scrollPrefabs;
            // Walks backwards to destroy the newest objects first.
            for (var i = createdObjects.Count - 1; i >= 0; i--)
                Discard(createdObjects[i]);
            throw;
        }
        finally
        {
            // Runs on success and failure alike; copies were already detached from staging, so
            // destroying it doesn't take them with it, and a null staging is skipped by Discard.
            Discard(staging);
        }

        try
        {
            // Reached only after success; a failure here is logged with its message only and
            // neither undoes the prefabs nor clears _prepared.
            MenuTheme.Capture();
        }
        catch (System.Exception exception)
        {
            RedLoader.RLog.Warning($"Failed to capture the Dortelio menu theme: {exception.Message}");
        }
    }

    /// <summary>
    /// Assigns the game's live UI objects without copying them; nothing is modified until
    /// CopyPrefabs has cloned them.
    /// </summary>
    private static void FindPrefabs()
    {
        //Prefab picking
        var optionsManager = Resources.FindObjectsOfTypeAll<OptionsGuiManager>()
            .FirstWithName("OptionsPanel");

        // The three option groups are picked out by panel name from the options manager.
        var displayOptions = optionsManager._optionGroups._items
            .FirstWithName("DisplayPanel");
        var gameplayOptions = optionsManager._optionGroups._items
            .FirstWithName("GameplayPanel");
        var controlsOptions = optionsManager._optionGroups._items
            .FirstWithName("ControlsPanel");
        //Can get pretty much anywhere as all modal dialog panels are the same
        var modalDialog = ModalDialogManager._instance.transform.Find("DynamicModalDialogGui/Panel");

        // Frame-rate slider root item
        SUI.SUI._sonsBackgroundSprite = SUI.SUI.SpriteBackground400ppu;
        SUI.SUI._roundBackgroundSprite = SUI.SUI.SpriteBackground;
        // The frame-rate option's root object serves as the slider template.
        SUI.SUI._sliderPrefab = displayOptions.Get<TargetFrameRateOptionGui>()._optionGuiRoot;

        // Fullscreen root item
        SUI.SUI._optionsPrefab = displayOptions.Get<FullscreenOptionGui>()._optionGuiRoot;

        // Fov slider panel seperator
        SUI.SUI._labelDividerPrefab = gameplayOptions.Get<FovOffsetOptionGui>()._optionGuiRoot.transform.parent.parent.Find("LabelPanel")
            .gameObject;

        // Modal Dialog Box description text
        SUI.SUI._textPrefab = modalDialog.Find("Content").gameObject;

        // Modal Dialog Box input text
        SUI.SUI._inputPrefab = modalDialog.Find("InputField").gameObject;

        // Modal Dialog Box button
        SUI.SUI._buttonPrefab = modalDialog.Find("ButtonsLayout/BackButton").gameObject;

        // Options menu scroll container
        SUI.SUI._scrollContainerPrefab = SUI.SUI._labelDividerPrefab.transform.parent.parent.parent.parent.parent
            .gameObject;

        //Keybinding button
        SUI.SUI._keybindPrefab = controlsOptions.GetComponentInChildren<RebindingInputOptionGui>(true).gameObject;

        // Title menu button
        var template = GameMenuBridge.FindTitleTemplate();
        // A missing title template leaves the field null, and CheckForNull in CopyPrefabs then
        // reports it by name.
        SUI.SUI._menuButtonPrefab = (template != null) ? template.gameObject : null;
    }

    /// <summary>
    /// Validates every source before the first copy, so a missing source throws before anything is
    /// instantiated.
    /// </summary>
    private static void CopyPrefabs(Transform staging, System.Collections.Generic.List<GameObject> createdObjects)
    {
        CheckForNull(SUI.SUI._sonsBackgroundSprite, nameof(SUI.SUI._sonsBackgroundSprite));
        CheckForNull(SUI.SUI._roundBackgroundSprite, nameof(SUI.SUI._roundBackgroundSprite));
        CheckForNull(SUI.SUI._sliderPrefab, nameof(SUI.SUI._sliderPrefab));
        CheckForNull(SUI.SUI._optionsPrefab, nameof(SUI.SUI._optionsPrefab));
        CheckForNull(SUI.SUI._textPrefab, nameof(SUI.SUI._textPrefab));
        CheckForNull(SUI.SUI._labelDividerPrefab, nameof(SUI.SUI._labelDividerPrefab));
        CheckForNull(SUI.SUI._inputPrefab, nameof(SUI.SUI._inputPrefab));
        CheckForNull(SUI.SUI._buttonPrefab, nameof(SUI.SUI._buttonPrefab));
        CheckForNull(SUI.SUI._menuButtonPrefab, nameof(SUI.SUI._menuButtonPrefab));
        CheckForNull(SUI.SUI._scrollContainerPrefab, nameof(SUI.SUI._scrollContainerPrefab));
        // The color wheel is required here even though FindPrefabs does not assign it, so it must
        // already be set when Initialize runs.
        CheckForNull(SUI.SUI._colorWheelPrefab, nameof(SUI.SUI._colorWheelPrefab));
        CheckForNull(SUI.SUI._keybindPrefab, nameof(SUI.SUI._keybindPrefab));

        //Copy prefabs
        SUI.SUI._sliderPrefab = CopyPrefab(SUI.SUI._sliderPrefab, staging, createdObjects);
        SUI.SUI._optionsPrefab = CopyPrefab(SUI.SUI._optionsPrefab, staging, createdObjects);
        SUI.SUI._textPrefab = CopyPrefab(SUI.SUI._textPrefab, staging, createdObjects);
        SUI.SUI._labelDividerPrefab = CopyPrefab(SUI.SUI._labelDividerPrefab, staging, createdObjects);
        SUI.SUI._inputPrefab = CopyPrefab(SUI.SUI._inputPrefab, staging, createdObjects);
        SUI.SUI._buttonPrefab = CopyPrefab(SUI.SUI._buttonPrefab, staging, createdObjects);

        //Generate prefabs
        SUI.SUI._bgButtonPrefab = new GameObject("BgButton");
        // Built from scratch rather than copied, and added to the list at once so a rollback
        // destroys it.
        createdObjects.Add(SUI.SUI._bgButtonPrefab);
        SUI.SUI._bgButtonPrefab.DontDestroyOnLoad().HideAndDontSave();

        // The title template is cloned through GameMenuBridge rather than CopyPrefab, so it isn't
        // staged under the inactive parent.
        SUI.SUI._menuButtonPrefab = GameMenuBridge.CloneInactiveTemplate(SUI.SUI._menuButtonPrefab, true);
        createdObjects.Add(SUI.SUI._menuButtonPrefab);
        SUI.SUI._menuButtonPrefab.DontDestroyOnLoad().HideAndDontSave();
        SUI.SUI._scrollContainerPrefab = CopyPrefab(SUI.SUI._scrollContainerPrefab, staging, createdObjects);
        SUI.SUI._keybindPrefab = CopyPrefab(SUI.SUI._keybindPrefab, staging, createdObjects);
        // The color wheel is marked persistent in place; it is not copied, recorded in
        // createdObjects or included in the snapshot.
        SUI.SUI._colorWheelPrefab.DontDestroyOnLoad().HideAndDontSave();
    }

    /// <summary>
    /// Edits only the copies made by CopyPrefabs and so must run after it; each prefab is left
    /// inactive and given a fixed name.
    /// </summary>
    private static void PreparePrefabs()
    {
        //Remove localization and other unwanted components
        //Slider label
        RemoveComponent<LocalizeStringEvent>(SUI.SUI._sliderPrefab.FindGet<TextMeshProUGUI>("LabelPanel/Label")
            .gameObject);

        //Strip things from the slider prefab
        SUI.SUI._sliderPrefab.SetActive(false);
        SUI.SUI._sliderPrefab.name = "Slider";

        // Page Option root
        var dropdown = SUI.SUI._optionsPrefab.FindGet<SonsDropdown>("DropdownPanel/Dropdown");

        // Remove localisation
        RemoveComponent<LocalizeStringEvent>(SUI.SUI._optionsPrefab.FindGet<TextMeshProUGUI>("LabelPanel/Label")
            .gameObject);
        RemoveComponent<GameObjectLocalizer>(dropdown.gameObject);

        //Remove dropdown items
        dropdown.ClearOptions();
        // Options are cleared both through ClearOptions and through both list accessors, so the
        // template keeps no game entries.
        dropdown.m_Options.options.Clear();
        dropdown.options.Clear();

        SUI.SUI._optionsPrefab.SetActive(false);
        SUI.SUI._optionsPrefab.name = "Options";

        //Label divider
        RemoveComponent<LocalizeStringEvent>(SUI.SUI._labelDividerPrefab.FindGet<TextMeshProUGUI>("ScreenLabel")
            .gameObject);
        SUI.SUI._labelDividerPrefab.SetActive(false);
        SUI.SUI._labelDividerPrefab.name = "Divider";

        //Text
        var textComponent = SUI.SUI._textPrefab.GetComponent<TextMeshProUGUI>();
        RemoveComponent<LocalizeStringEvent>(textComponent.gameObject);
        RemoveComponent<LayoutElement>(textComponent.gameObject);
        RemoveComponent<ContentSizeFitter>(textComponent.gameObject);
        // Margins are zeroed and wrapping is disabled. Because autosizing is off, the 0 and 60 min
        // and max sizes matter only if a caller turns autosizing back on.
        textComponent.margin = new Vector4(0, 0, 0, 0);
        textComponent.enableWordWrapping = false;
        textComponent.fontSizeMin = 0;
        textComponent.fontSizeMax = 60;
        textComponent.enableAutoSizing = false;
        textComponent.alignment = TextAlignmentOptions.Center;
        SUI.SUI._textPrefab.SetActive(false);
        SUI.SUI._textPrefab.name = "Label";


        //TextBox
        var textBox = SUI.SUI._inputPrefab.FindGet<TMP_InputField>("InputPanel/InputField");
        var placeholder = textBox.placeholder.GetComponent<TextMeshProUGUI>();
        // The inner field and label are forced active while the root is deactivated below, so they
        // show as soon as an instance's root is activated.
        textBox.gameObject.SetActive(true);

        var textBoxLabel = SUI.SUI._inputPrefab.FindGet<TextMeshProUGUI>("Label");
        RemoveComponent<LocalizeStringEvent>(textBoxLabel.gameObject);
        textBoxLabel.gameObject.SetActive(true);

        var container = SUI.SUI._inputPrefab.GetComponent<HorizontalLayoutGroup>();
        container.padding = new RectOffset(0, 0, 0, 0);
        container.spacing = 0;
        container.childForceExpandWidth = true;

        // Placeholder text is white at 20% alpha.
        placeholder.color = new Color(1, 1, 1, 0.2f);
        textBoxLabel.enableAutoSizing = false;
        textBoxLabel.fontSize = 20;
        SUI.SUI._inputPrefab.SetActive(false);
        SUI.SUI._inputPrefab.name = "TextBox";

        //Button
        var text = SUI.SUI._buttonPrefab.FindGet<TextMeshProUGUI>("ContentPanel/TextBase");
        text.fontSize = 30;
        text.text = "Button";
        text.margin = new Vector4(0, 0, 0, 0);

        RemoveComponent<LocalizeStringEvent>(SUI.SUI._buttonPrefab);
        // A fresh event drops any persistent listeners copied from the dialog's back button, so
        // clicks do nothing until callers add their own.
        SUI.SUI._buttonPrefab.GetComponent<Button>().onClick = new Button.ButtonClickedEvent();
        SUI.SUI._buttonPrefab.SetActive(false);
        SUI.SUI._buttonPrefab.name = "Button";

        //Keybinding
        SUI.SUI._keybindPrefab.FindGet<Button>("InputSelectionPanel/Panel/InputButton01").onClick =
            new Button.ButtonClickedEvent();
        SUI.SUI._keybindPrefab.SetActive(false);

        //Scrollable container
        var contentContainer = SUI.SUI._scrollContainerPrefab.transform.Find("Viewport/Content");
        // Iterates backwards because DestroyImmediate removes each child at once and shifts the
        // indices; with 3 children, i goes 2, 1, 0.
        for (int i = contentContainer.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(contentContainer.GetChild(i).gameObject);
        }

        SUI.SUI._scrollContainerPrefab.SetActive(false);
        SUI.SUI._scrollContainerPrefab.name = "SUI_ScrollContainer";
    }

    /// <summary>
    /// Unity's bool conversion counts destroyed objects as missing too; the message names the
    /// field.
    /// </summary>
    private static void CheckForNull(UnityEngine.Object value, string memberName)
    {
        if (!value)
            throw new System.InvalidOperationException($"Required SUI prefab source is unavailable: {memberName}");
    }

    private static GameObject CopyPrefab(GameObject source, Transform staging,
        System.Collections.Generic.List<GameObject> createdObjects)
    {
        // The copy is created under the inactive staging parent, deactivated, and then moved to
        // the scene root with worldPositionStays false.
        var prefab = UnityEngine.Object.Instantiate(source, staging, false);
        createdObjects.Add(prefab);
        prefab.SetActive(false);
        prefab.transform.SetParent(null, false);
        // The object returned by the persistence chain is the one stored in the SUI field.
        return prefab.DontDestroyOnLoad().HideAndDontSave();
    }

    private static void RemoveComponent<T>(GameObject gameObject) where T : Component
    {
        var component = gameObject.GetComponent<T>();
        // DestroyImmediate removes the component before the next edit; an absent component is
        // ignored.
        if (component) Object.DestroyImmediate(component);
    }

    private static void Discard(GameObject gameObject)
    {
        // A null or already destroyed object is skipped.
        if (!gameObject) return;
        try { gameObject.SetActive(false); }
        catch (System.Exception exception) { ReportCleanupFailure(exception); }
        // Deactivated first because Destroy takes effect at the end of the frame; each step is
        // guarded so one failure doesn't stop the other.
        try { Object.Destroy(gameObject); }
        catch (System.Exception exception) { ReportCleanupFailure(exception); }
    }

    private static void ReportCleanupFailure(System.Exception exception)
    {
        try { RedLoader.RLog.Warning($"Failed to clean up an incomplete SUI prefab: {exception}"); }
        catch { }
    }
}
