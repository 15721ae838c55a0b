/*
 * Captures the game's SUI prefabs and styling assets (fonts, font materials, sprites and the
 * options panel's active and inactive colors) so other menu code can build UI that matches the
 * game. Capture must run before the template getters return anything. Until then, or after Unity
 * destroys an object, Live turns the value into null, and fonts and sprites fall back to game
 * resources or to the row sprite. Tier summarizes how much was captured, and ApplyPanelBackground
 * styles a panel image with the dark grey background or a plain color.
 */
using Sons.Gui.Options;
using SUI;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using TMPro;

namespace Dortelio.Loader;

internal static class MenuTheme
{
    internal const string BoldFontName = "RobotoCondensed-Bold SDF";
    internal const string RegularFontName = "RobotoCondensed-Regular SDF";

    private const string OptionsPanelName = "OptionsPanel";

    // Native SUI templates. Components live on the prefab roots.
    private static GameObject? _scrollContainer;
    private static GameObject? _options;
    private static GameObject? _slider;
    private static GameObject? _labelDivider;
    private static GameObject? _input;
    private static GameObject? _button;
    private static GameObject? _menuButton;

    // Assets taken from the native templates and the options panel.
    private static TMP_FontAsset? _headingFont;
    private static Material? _headingMaterial;
    private static TMP_FontAsset? _bodyFont;
    private static Material? _bodyMaterial;
    private static Sprite? _rowSprite;
    private static Sprite? _buttonSprite;
    private static Sprite? _inputSprite;
    private static bool _hasOptionColors;
    private static Color _activeColor;
    private static Color _inactiveColor;

    /// <summary>
    /// Near-black at 92% opacity, used only when no panel sprite is available.
    /// </summary>
    private static readonly Color PlainPanelColor = new(0.078f, 0.078f, 0.078f, 0.92f);

    internal static GameObject? ScrollContainerTemplate => Live(_scrollContainer);
    internal static GameObject? OptionsTemplate => Live(_options);
    internal static GameObject? SliderTemplate => Live(_slider);
    internal static GameObject? LabelDividerTemplate => Live(_labelDivider);
    internal static GameObject? InputTemplate => Live(_input);
    internal static GameObject? ButtonTemplate => Live(_button);
    internal static GameObject? MenuButtonTemplate => Live(_menuButton);

    /// <summary>
    /// A captured font wins; otherwise the game's font is looked up by name on each read.
    /// </summary>
    internal static TMP_FontAsset? HeadingFont =>
        Live(_headingFont) ?? Live(SonsSdk.GameResources.GetFont(BoldFontName));
    /// <summary>
    /// The material is returned only while its captured font is live, so a fallback font is never
    /// paired with a material taken from a different font.
    /// </summary>
    internal static Material? HeadingMaterial => Live(_headingFont) is null ? null : Live(_headingMaterial);
    internal static TMP_FontAsset? BodyFont =>
        Live(_bodyFont) ?? Live(SonsSdk.GameResources.GetFont(RegularFontName));
    internal static Material? BodyMaterial => Live(_bodyFont) is null ? null : Live(_bodyMaterial);
    internal static Sprite? RowSprite => Live(_rowSprite);
    /// <summary>
    /// Button and input sprites fall back to the row sprite, which may itself be null.
    /// </summary>
    internal static Sprite? ButtonSprite => Live(_buttonSprite) ?? RowSprite;
    internal static Sprite? InputSprite => Live(_inputSprite) ?? RowSprite;
    internal static Sprite? PanelSprite => Live(SUI.SUI.GetBackgroundSprite(EBackground.DarkGrey));
    internal static Material? PanelMaterial => Live(SonsSdk.GameResources.GetMaterial("DarkGreyBackground"));
    internal static bool HasOptionColors => _hasOptionColors;
    internal static Color ActiveColor => _activeColor;
    internal static Color InactiveColor => _inactiveColor;

    internal static MenuThemeTier Tier
    {
        get
        {
            // Counts the live templates out of seven. Zero gives Plain. All seven, plus both
            // captured fonts and the panel sprite and material, gives Native. Anything else gives
            // Mixed, for example all seven templates but no body font.
            var live = Count(_scrollContainer) + Count(_options) + Count(_slider) + Count(_labelDivider)
                + Count(_input) + Count(_button) + Count(_menuButton);
            if (live == 0) return MenuThemeTier.Plain;
            return live == 7 && Live(_headingFont) is not null && Live(_bodyFont) is not null
                && PanelSprite is not null && PanelMaterial is not null
                ? MenuThemeTier.Native
                : MenuThemeTier.Mixed;
        }
    }

    internal static string TierName => Tier switch
    {
        MenuThemeTier.Native => "native",
        MenuThemeTier.Mixed => "mixed",
        _ => "plain",
    };

    internal static void Capture()
    {
        var optionsPanel = FindOptionsPanel();
        // The heading font source prefers the first options-group label that has a font, and falls
        // back to the label divider prefab's ScreenLabel.
        var headingSource = FindGroupLabel(optionsPanel) ?? Find<TMP_Text>(SUI.SUI._labelDividerPrefab, "ScreenLabel");
        var bodySource = Find<TMP_Text>(SUI.SUI._optionsPrefab, "LabelPanel/Label");
        var inputSource = Find<TMP_InputField>(SUI.SUI._inputPrefab, "InputPanel/InputField");
        var buttonSource = SUI.SUI._buttonPrefab ? SUI.SUI._buttonPrefab.GetComponent<Button>() : null;

        // Every field is overwritten on each call, so a later Capture replaces earlier values,
        // with nulls if a prefab is missing.
        _scrollContainer = SUI.SUI._scrollContainerPrefab;
        _options = SUI.SUI._optionsPrefab;
        _slider = SUI.SUI._sliderPrefab;
        _labelDivider = SUI.SUI._labelDividerPrefab;
        _input = SUI.SUI._inputPrefab;
        _button = SUI.SUI._buttonPrefab;
        _menuButton = SUI.SUI._menuButtonPrefab;
        _headingFont = headingSource is not null ? headingSource.font : null;
        _headingMaterial = headingSource is not null ? headingSource.fontSharedMaterial : null;
        _bodyFont = bodySource is not null ? bodySource.font : null;
        _bodyMaterial = bodySource is not null ? bodySource.fontSharedMaterial : null;
        _rowSprite = SpriteOf(Find<Image>(SUI.SUI._optionsPrefab, "DropdownPanel/DropdownBacking"));
        _buttonSprite = buttonSource != null ? SpriteOf(buttonSource.image) : null;
        _inputSprite = inputSource is not null ? SpriteOf(inputSource.image) : null;
        // The colors are meaningful only when the options panel was found. Otherwise they are
        // default (transparent black) and HasOptionColors is false.
        _hasOptionColors = optionsPanel is not null;
        _activeColor = optionsPanel is not null ? optionsPanel._activeColor : default;
        _inactiveColor = optionsPanel is not null ? optionsPanel._inactiveColor : default;
    }

    internal static void ApplyPanelBackground(Image image)
    {
        // With a sprite, the color is set to white so the sprite shows untinted. The material is
        // applied whether or not a sprite was found.
        if (PanelSprite is { } sprite)
        {
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.color = Color.white;
        }
        else image.color = PlainPanelColor;

        if (PanelMaterial is { } material) image.material = material;
    }

    private static OptionsGuiManager? FindOptionsPanel()
    {
        // FindObjectsOfTypeAll also returns inactive objects and objects not in any scene; the
        // first one named OptionsPanel wins.
        foreach (var panel in Resources.FindObjectsOfTypeAll<OptionsGuiManager>())
        {
            if (panel != null && panel.name == OptionsPanelName) return panel;
        }
        return null;
    }

    private static TMP_Text? FindGroupLabel(OptionsGuiManager? optionsPanel)
    {
        var groups = optionsPanel != null ? optionsPanel._optionGroups : null;
        if (groups is null) return null;
        // Null groups, null labels and labels without a font are skipped, so the first usable
        // label is returned.
        for (var i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            var label = group != null ? group._groupLabel : null;
            if (label != null && label.font != null) return label;
        }
        return null;
    }

    private static T? Find<T>(GameObject? root, string path) where T : Component
    {
        // Unity's bool conversion is false both for null and for destroyed objects.
        if (!root) return null;
        var transform = root.transform.Find(path);
        return transform != null ? Live(transform.GetComponent<T>()) : null;
    }

    private static Sprite? SpriteOf(Image? image) => image != null ? Live(image.sprite) : null;

    /// <summary>
    /// Contributes 1 to Tier's count only for a live object.
    /// </summary>
    private static int Count(Object? value) => value ? 1 : 0;

    /// <summary>
    /// Turns a destroyed Unity object, which is not a C# null, into a real null so that ?? and `is
    /// null` checks behave.
    /// </summary>
    private static T? Live<T>(T? value) where T : Object => value ? value : null;
}
