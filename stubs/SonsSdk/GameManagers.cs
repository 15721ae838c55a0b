// Stand-in for SonsSdk (SonsSdk.GameManagers): only the members Dortelio calls.
using UnityEngine;

namespace SonsSdk;

/// <summary>The game's manager root of the active world, looked up through the game manager driver.</summary>
public partial class GameManagers
{
    /// <summary>The current world's managers; null outside a world.</summary>
    public static GameManagers? _instance;

    public Transform? _gameManagersTr;

    public GameManagers()
    {
    }

    public GameManagers(Transform gameManagersTr)
    {
        _gameManagersTr = gameManagersTr;
    }

    private static ISdkGameManagerDriver Driver =>
        SdkEvents.LifecycleDriver?.GameManagers ?? RedLoader.FallbackDrivers.Create<ISdkGameManagerDriver>("SdkGameManagerFallback");

    public static void Init() => Driver.Initialize();

    public static void Create() => Driver.Create();

    public static T? GetManager<T>(string managerName) where T : Component => Driver.GetManager<T>(managerName);
}
