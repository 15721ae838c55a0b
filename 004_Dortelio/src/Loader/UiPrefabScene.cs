using UnityEngine.SceneManagement;

namespace Dortelio.Loader;

/// <summary>
/// A temporary copy of the game's options menu scene, loaded beside the open scenes so the SUI
/// prefabs can be taken from it, and unloaded again on Dispose.
/// </summary>
internal sealed class UiPrefabScene : IDisposable
{
    private Scene _scene;
    private bool _loaded;

    internal void Load()
    {
        if (_loaded)
            return;
        _scene = SceneManager.LoadScene(global::Sons.Loading.SonsSceneManager.OptionsMenuSceneName, LoadSceneMode.Additive);
        _loaded = true;
    }

    public void Dispose()
    {
        if (!_loaded)
            return;
        // Cleared first, so a second Dispose does not unload again.
        _loaded = false;
        if (_scene.IsValid() && _scene.isLoaded)
            SceneManager.UnloadSceneAsync(_scene);
    }
}
