// Stand-in for UnityEngine.CoreModule (UnityEngine.SceneManagement.LoadSceneMode): replace or add a scene.
namespace UnityEngine.SceneManagement;

public enum LoadSceneMode
{
    Single = 0,
    Additive = 1,
}
