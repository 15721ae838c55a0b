// Stand-in for SonsSdk (SonsGameManager.ModSettingsUi): only the members Dortelio calls.
using RedLoader;
using SUI;
using UnityEngine.UI;

namespace SonsGameManager;

/// <summary>
/// The one mod settings panel: its state (the open page and who gets control back) and the calls
/// that open, close and revert it, which the settings driver carries out.
/// </summary>
public static partial class ModSettingsUi
{
    public static bool _initialized;

    public static SettingsRegistry.SettingsEntry? _currentEntry;

    public static Action<bool>? _onClosed;

    public static SScrollContainerOptions? _mainContainer;

    /// <summary>The panel's raycaster, which the tooltips follow while the panel is open.</summary>
    public static GraphicRaycaster? Raycaster;

    public static readonly Observable<string> Title = new("MOD SETTINGS");

    public static global::SUI.SUI.BackgroundDefinition MainBg =>
        new(global::SUI.SUI.ColorFromString("#0d0d0df2"), global::SUI.SUI.GetBackgroundSprite(EBackground.DarkGrey),
            Image.Type.Sliced);

    public static global::SUI.SUI.BackgroundDefinition ButtonBg =>
        new(global::SUI.SUI.ColorFromString("#796C4E"),
            global::SUI.SUI.GetBackgroundSprite(EBackground.klei_btn_ui_hover), Image.Type.Sliced);

    public static void Create() => SettingsRegistry.Driver.CreatePanel();

    /// <summary>Opens the page of a mod; false when it could not be opened.</summary>
    public static bool TryOpen(string id, Action<bool> onClosed) =>
        SettingsRegistry.Driver.TryOpenPanel(id, onClosed);

    /// <summary>Closes the open page and gives control back to its owner.</summary>
    public static void Close() => SettingsRegistry.Driver.ClosePanel(true);

    public static void RevertSettings() => SettingsRegistry.Driver.RevertPanel();

    /// <summary>Lets the driver see each frame while the panel exists (Escape closes the page).</summary>
    public static void SubscribeEvents()
    {
        GlobalEvents.OnUpdate.Unsubscribe(Update);
        GlobalEvents.OnUpdate.Subscribe(Update);
    }

    private static void Update() => SettingsRegistry.Driver.UpdatePanel();
}
