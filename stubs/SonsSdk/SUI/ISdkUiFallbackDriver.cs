// Stand-in for SUI (SUI.ISdkUiFallbackDriver): the members its Dortelio implementers provide.
using SonsSdk;
using UnityEngine;
using UnityEngine.UI;

namespace SUI;

public partial interface ISdkUiFallbackDriver
{
    void InitPrefabs(ISdkLifecycleDriver driver);

    void CreateViewport();

    void SetEventSystemActive(bool active);

    IEnumerable<GameObject> GetHoveredUiObjects(GraphicRaycaster raycaster);

    void OnEventSystemEnabled(ref int activeEnablers);

    void OnEventSystemDisabled(ref int activeEnablers);

    SPanelOptions RegisterPanel(string id, Transform parent, bool enableInput, KeyCode? toggleKey);

    SPanelOptions GetPanel(string id);

    bool TogglePanel(string id);

    SPanelOptions? TogglePanel(string id, bool show);

    bool RemovePanel(string id);

    void ReleasePanel(SPanelOptions panel);

    void OnSceneInitialized(ESonsScene scene);

    void OnPauseMenuCreated(global::Sons.Gui.PauseMenu menu);

    void RegisterMenuButton(Func<SUiElement> generator, string id, ESonsScene scene, int index);
}
