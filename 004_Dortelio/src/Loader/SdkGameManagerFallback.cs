/*
 * Builds the SDK's GameManagers object each time a game activates and looks up manager components
 * under its stored transform by child name.
 */
using UnityEngine;

namespace Dortelio.Loader;

internal sealed class SdkGameManagerFallback : SonsSdk.ISdkGameManagerDriver
{
    private static readonly SdkGameManagerFallback Driver = new();

    internal static SonsSdk.ISdkGameManagerDriver Create() => Driver;

    public void Initialize() => SonsSdk.SdkEvents.OnGameActivated.Subscribe(SonsSdk.GameManagers.Create);
    void SonsSdk.ISdkGameManagerDriver.Create() => SonsSdk.GameManagers._instance = new SonsSdk.GameManagers();

    public T? GetManager<T>(string managerName) where T : Component
    {
        var instance = SonsSdk.GameManagers._instance;
        // Unity's implicit bool is false for a destroyed transform, so a lookup after teardown
        // returns default instead of touching it.
        if (instance is null || !instance._gameManagersTr)
            return default;

        var manager = instance._gameManagersTr!.Find(managerName);
        // No child with that name gives default; otherwise GetComponent<T> runs on the found
        // child.
        return !manager
            ? default
            : manager.GetComponent<T>();
    }
}
