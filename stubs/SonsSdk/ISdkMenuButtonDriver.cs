// Stand-in for SonsSdk (SonsSdk.ISdkMenuButtonDriver): the members its Dortelio implementers provide.
using SUI;

namespace SonsSdk;

public partial interface ISdkMenuButtonDriver
{
    void Register(Func<SUiElement> generator, string id, ESonsScene scene, int index);

    void OnSceneInitialized(ESonsScene scene);

    void OnPauseMenuCreated(global::Sons.Gui.PauseMenu menu);
}
