// Stand-in for SonsSdk (SonsSdk.ISdkLifecycleDriver): the members its Dortelio implementers provide.
using Sons.Save;
using SonsSdk.Building;
using SonsSdk.Networking;
using SUI;

namespace SonsSdk;

public partial interface ISdkLifecycleDriver
{
    ISdkOverlayDriver Overlay { get; }
    ISdkPanelBlurDriver Blur { get; }
    ISdkUiPrefabDriver UiPrefabs { get; }
    ISdkUiViewportDriver UiViewport { get; }
    ISdkUiPanelDriver UiPanels { get; }
    ISdkMenuButtonDriver MenuButtons { get; }
    ISdkInputIconDriver InputIcons { get; }
    ISdkKeybindDriver Keybinds { get; }
    ISdkGlobalInputDriver GlobalInput { get; }
    ISdkSettingsRegistrationDriver Settings { get; }
    ISdkModalDialogDriver Dialogs { get; }
    ISdkTooltipDriver Tooltips { get; }
    ISdkBlueprintRegistrationDriver Blueprints { get; }
    ISdkNetworkPrefabDriver NetworkPrefabs { get; }
    ISdkPacketDriver Packets { get; }
    ISdkServerCommandDriver ServerCommands { get; }
    ISdkGameManagerDriver GameManagers { get; }

    void OnSceneInitialized(int sceneIndex, string sceneName);

    void OnUpdate();

    void OnGameStart();

    void InitializeBootstrapPatches();

    void PatchMaxPlayerLimit();

    void RegisterCommands(Type targetType, object instance);

    void RegisterCommand(string command, Func<string, bool> callback);

    void OnApplicationLateStart();

    void OnSdkInitialized(bool createModManagerUi);

    void OnSdkGameStart();

    void OnCheatsEnabledChanged(bool isEnabled);

    void RegisterGameEvents();

    void PatchGameplayEvents();

    void BeforeLoad(string directory, SaveGameType saveGameType);

    void AfterLoad(string directory, SaveGameType saveGameType);

    void BeforeSave(string directory, string gameName, bool savePlayerOnly);

    void AfterSave(string directory, string gameName, bool savePlayerOnly);
}
