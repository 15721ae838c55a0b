// Stand-in for SonsSdk (SonsGameManager.ModSettingsUi): only the members Dortelio calls.
using SUI;
using UnityEngine;
using UnityEngine.UI;

namespace SonsGameManager;

/// <summary>The page that shows a mod's settings; the settings registration driver builds and fills it.</summary>
public static partial class ModSettingsUi
{
    public static bool Created { get; private set; }

    /// <summary>Set once the page's elements exist.</summary>
    public static bool _initialized;

    /// <summary>The page's background.</summary>
    public static SUI.SUI.BackgroundDefinition MainBg =>
        new(SUI.SUI.ColorFromString("#0d0d0df2"), SUI.SUI.GetBackgroundSprite(EBackground.DarkGrey), Image.Type.Sliced);

    /// <summary>The background of the page's buttons.</summary>
    public static SUI.SUI.BackgroundDefinition ButtonBg =>
        new(SUI.SUI.ColorFromString("#1a1a1acc"), SUI.SUI.GetBackgroundSprite(EBackground.DarkGrey), Image.Type.Sliced);

    /// <summary>The page's raycaster, for tooltips.</summary>
    public static GraphicRaycaster? Raycaster;

    /// <summary>The page's title.</summary>
    public static readonly Observable<string> Title = new("MOD SETTINGS");

    /// <summary>The scroll container the open mod's entries are parented to.</summary>
    public static SScrollContainerOptions _mainContainer = null!;

    /// <summary>Told whether the page closed back to its owner.</summary>
    public static Action<bool>? _onClosed;

    public static void Create() => Created = true;
}
