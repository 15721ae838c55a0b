// Stand-in for SUI (SUI.SUI: the prefabs, background sprites, element factories and panel switches): only the members Dortelio calls.
using System.Globalization;
using RedLoader;
using SonsSdk;
using UnityEngine;

namespace SUI;

public static partial class SUI
{
    // The templates the elements are cloned from; the host's prefab driver fills them.
    public static GameObject? _sliderPrefab;
    public static GameObject? _optionsPrefab;
    public static GameObject? _textPrefab;
    public static GameObject? _labelDividerPrefab;
    public static GameObject? _inputPrefab;
    public static GameObject? _buttonPrefab;
    public static GameObject? _bgButtonPrefab;
    public static GameObject? _menuButtonPrefab;
    public static GameObject? _scrollContainerPrefab;
    public static GameObject? _keybindPrefab;
    public static GameObject? _togglePrefab;
    public static GameObject? _maskedImagePrefab;
    public static GameObject? _tabControllerPrefab;
    public static GameObject? _colorWheelPrefab;

    public static Sprite? _sonsBackgroundSprite;
    public static Sprite? _roundBackgroundSprite;

    /// <summary>The mod menu buttons, added again each time a title or pause menu binds.</summary>
    public static readonly List<MenuButtonRegistration> _registeredMenuButtons = new();

    public static Transform? _titleMenuButtonsContainer;

    public static global::Sons.Gui.PauseMenu? _pauseMenu;

    private static readonly Dictionary<EBackground, Sprite> BackgroundSprites = new();

    /// <summary>The bundle's background sprite at 400 pixels per unit.</summary>
    public static Sprite? SpriteBackground400ppu { get; set; }

    /// <summary>The bundle's rounded background sprite.</summary>
    public static Sprite? SpriteBackground { get; set; }

    public static SContainerOptions SContainer => new(new GameObject("SContainer"));

    public static SSliderOptions SSlider => new(new GameObject("SSlider"));

    public static SToggleOptions SToggle => new(new GameObject("SToggle"));

    public static SOptionsOptions SOptions => new(new GameObject("SOptions"));

    public static STextboxOptions STextbox => new(new GameObject("STextbox"));

    public static SColorWheelOptions SColorWheel => new(new GameObject("SColorWheel"));

    public static SLabelDividerOptions SLabelDivider => new(new GameObject("SLabelDivider"));

    public static SKeybindOptions SKeybind => new(new GameObject("SKeybind"));

    /// <summary>The sprite loaded for a background, or null before the bundle content is in.</summary>
    public static Sprite? GetBackgroundSprite(EBackground background) =>
        BackgroundSprites.TryGetValue(background, out var sprite) ? sprite : null;

    /// <summary>"#RRGGBB" or "#RRGGBBAA" (the # is optional); anything else is white.</summary>
    public static Color ColorFromString(string hex)
    {
        var digits = (hex ?? "").TrimStart('#');
        if ((digits.Length != 6 && digits.Length != 8)
            || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return Color.white;
        if (digits.Length == 6)
            value = (value << 8) | 0xFF;
        return new Color(((value >> 24) & 0xFF) / 255f, ((value >> 16) & 0xFF) / 255f,
            ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
    }

    public static SPanelOptions? GetPanel(string id) => TryGetPanel(id, out var panel) ? panel : null;

    /// <summary>Shows or hides a registered panel; null when no panel has the id.</summary>
    public static SPanelOptions? TogglePanel(string id, bool show)
    {
        var panel = GetPanel(id);
        panel?.Active(show);
        return panel;
    }

    /// <summary>Switches the viewport's own event system on or off.</summary>
    public static void SetEventSystemActive(bool active)
    {
        if (SdkEvents.LifecycleDriver?.UiViewport is { } viewport)
            viewport.SetEventSystemActive(active);
        else
            UiFallbackDriver.SetEventSystemActive(active);
    }

    /// <summary>Builds the prefabs, the background sprites and the viewport once the game's UI is up.</summary>
    public static void InitPrefabs() => UiFallbackDriver.InitPrefabs(SdkEvents.LifecycleDriver!);

    /// <summary>Builds the canvas SUI panels hang under.</summary>
    public static void CreateViewport()
    {
        if (SdkEvents.LifecycleDriver?.UiViewport is { } viewport)
            viewport.Create();
        else
            UiFallbackDriver.CreateViewport();
    }

    /// <summary>A scene finished loading: the mod menu buttons of its menu are placed.</summary>
    public static void OnSonsScene(ESonsScene scene)
    {
        if (SdkEvents.LifecycleDriver?.MenuButtons is { } buttons)
            buttons.OnSceneInitialized(scene);
        else
            UiFallbackDriver.OnSceneInitialized(scene);
    }

    /// <summary>The host's fallback UI driver.</summary>
    private static ISdkUiFallbackDriver UiFallbackDriver => FallbackDrivers.Create<ISdkUiFallbackDriver>("UiFallback");

    /// <summary>
    /// Loads the sprites SUI draws its backgrounds with. The stand-in has no asset bundle: each
    /// background gets an empty sprite of its name, so lookups and themes find a live object, and the
    /// colour wheel a blank object with its control.
    /// </summary>
    public static void InitBundleContentForFallback()
    {
        foreach (var background in Enum.GetValues<EBackground>())
        {
            if (!BackgroundSprites.TryGetValue(background, out var sprite) || !sprite)
                BackgroundSprites[background] = NewSprite(background.ToString());
        }

        if (!SpriteBackground400ppu)
            SpriteBackground400ppu = NewSprite("background400ppu");
        if (!SpriteBackground)
            SpriteBackground = NewSprite("background");
        if (!_colorWheelPrefab)
            _colorWheelPrefab = new GameObject("ColorWheel", typeof(ColorWheelControl));
    }

    /// <summary>Logs the background sprites that were loaded.</summary>
    public static void PrintSpritesForFallback()
    {
        foreach (var (background, sprite) in BackgroundSprites)
            RLog.Msg($"SUI sprite {background}: {(sprite ? sprite.name : "missing")}");
    }

    /// <summary>Marks SUI ready once its prefabs and viewport exist.</summary>
    public static void PublishInitialized() => IsInitialized = true;

    private static Sprite NewSprite(string name)
    {
        var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
