// Stand-in for SonsSdk (SonsSdk.ISdkEventFallbackDriver): the members its Dortelio implementers provide.
using System.Collections;
using System.Reflection;
using Sons.Gui;
using Sons.Save;

namespace SonsSdk;

public partial interface ISdkEventFallbackDriver
{
    void Initialize();

    IEnumerator WaitForPauseMenu();

    void OnSceneInitialized(int sceneIndex, string sceneName);

    void OnUpdate();

    void OnItemPickedUp(Il2CppSystem.Object value);

    void OnItemConsumed(Il2CppSystem.Object value);

    void OnArmorEquipped(object value);

    void OnItemCrafted(Il2CppSystem.Object value);

    void OnGameStart(object value);

    void OnGameActivation();

    void PatchGameplayEvents();

    void OnCheatsSceneInitialized(ESonsScene scene);

    void OnWorldSimActorAdded(WorldSimActor actor, bool onLoad);

    void OnWorldSimActorRemoved(WorldSimActor actor);

    void OnPauseMenuOpened(PauseMenu menu);

    void OnPauseMenuClosed(PauseMenu menu);

    void OnWorldExited();

    void OnMultiplayerCheatsSetting(ref bool result);

    void BeforeLoad(string directory, SaveGameType saveGameType);

    void AfterLoad(string directory, SaveGameType saveGameType);

    void BeforeSave(string directory, string gameName, bool savePlayerOnly);

    void AfterSave(string directory, string gameName, bool savePlayerOnly);

    void PatchSavingCallbacks();

    void ApplySavePatch(MethodInfo target, string prefixName, string postfixName, ref SaveHookPatchState state);
}
