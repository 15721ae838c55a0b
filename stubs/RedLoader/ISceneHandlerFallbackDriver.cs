// Stand-in for RedLoader (RedLoader.ISceneHandlerFallbackDriver): the members its Dortelio implementers provide.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RedLoader;

public partial interface ISceneHandlerFallbackDriver
{
    void Initialize();

    void OnSceneLoad(Scene scene, LoadSceneMode mode);

    void OnSceneUnload(Scene scene);

    void OnUpdate();
}
