/*
 * Keeps one hidden, scene-persistent GlobalBehaviour alive and turns its Unity lifecycle callbacks
 * into the loader's global events. Initialize registers the type with the Il2Cpp runtime and
 * resolves the native sibling call before it creates an instance. Each callback ignores a
 * behaviour that is not the current Instance, and raises events only while HasExternalLifecycle is
 * false. An application-quit callback sets isQuitting, and that flag decides whether a later
 * destroy rebuilds the object or ends the process.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using RedLoader;
using RedLoader.Unity.IL2CPP.UnityEngine;
using RedLoader.Utils;
using UnityEngine;

namespace Dortelio.Loader;

internal sealed class RedGlobalBehaviourFallback : RedLoader.Unity.IL2CPP.UnityEngine.IGlobalBehaviourFallbackDriver, IGlobalBehaviourHost
{
    /// <summary>
    /// One shared driver; Create hands out this same object on every call.
    /// </summary>
    private static readonly RedGlobalBehaviourFallback Driver = new();

    internal static RedLoader.Unity.IL2CPP.UnityEngine.IGlobalBehaviourFallbackDriver Create() => Driver;

    public void Initialize()
    {
        ClassInjector.RegisterTypeInIl2Cpp<GlobalBehaviour>();
        // Resolved before the instance exists, because Maintain calls through this delegate.
        GlobalBehaviour.SetAsLastSiblingDelegateField = IL2CPP.ResolveICall<GlobalBehaviour.SetAsLastSiblingDelegate>(
            "UnityEngine.Transform::SetAsLastSibling");

        // Repeated Initialize calls leave an existing instance in place.
        if (GlobalBehaviour.Instance != null)
        {
            return;
        }

        GlobalBehaviour.Create();
    }

    void IGlobalBehaviourHost.Create()
    {
        var gameObject = new GameObject();
        GameObject.DontDestroyOnLoad(gameObject);
        // The object survives scene loads and unused-asset unloading, and is left out of saves.
        gameObject.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave;
        // AddComponent returns the Il2Cpp Component; TryCast gives the managed GlobalBehaviour
        // wrapper.
        GlobalBehaviour.Instance = gameObject
            .AddComponent(Il2CppType.Of<GlobalBehaviour>())
            .TryCast<GlobalBehaviour>();
        GlobalBehaviour.Instance.SiblingFix();
    }

    public void Maintain(GlobalBehaviour behaviour)
    {
        // Moves the object to the end of its sibling list through the resolved internal call,
        // passing the native pointer of its transform.
        GlobalBehaviour.SetAsLastSiblingDelegateField(
            IL2CPP.Il2CppObjectBaseToPtrNotNull(behaviour.gameObject.transform));
        GlobalBehaviour.SetAsLastSiblingDelegateField(
            IL2CPP.Il2CppObjectBaseToPtrNotNull(behaviour.transform));
    }

    public void OnStart(GlobalBehaviour behaviour)
    {
        // When Instance is null, any behaviour passes this guard; otherwise callbacks from other
        // copies are ignored.
        if (GlobalBehaviour.Instance != null && GlobalBehaviour.Instance != behaviour)
        {
            return;
        }
        behaviour.SiblingFix();
        if (!GlobalBehaviour.HasExternalLifecycle)
        {
            GlobalEvents.OnApplicationLateStart.Invoke();
        }
    }

    public void OnUpdate(GlobalBehaviour behaviour)
    {
        if (GlobalBehaviour.Instance != null && GlobalBehaviour.Instance != behaviour)
            return;
        // Cleared every frame, so a quit that is followed by further updates no longer counts if
        // the object is destroyed later.
        behaviour.isQuitting = false;
        behaviour.SiblingFix();
        if (!GlobalBehaviour.HasExternalLifecycle)
        {
            RedLoader.Support.SceneHandler.OnUpdate();
            GlobalEvents.OnUpdate.Invoke();
        }
        // The script manager is updated even when an external lifecycle owns the other events.
        if (CorePreferences.EnableScriptLoader.Value)
        {
            RedLoader.Scripting.RedScriptManager.Update();
        }
    }

    public void OnDestroy(GlobalBehaviour behaviour)
    {
        if (GlobalBehaviour.Instance != null && GlobalBehaviour.Instance != behaviour)
        {
            return;
        }
        // Destroyed outside a quit, the behaviour is recreated; destroyed while quitting, it ends
        // the application.
        if (!behaviour.isQuitting)
        {
            GlobalBehaviour.Create();
        }
        else
        {
            behaviour.OnApplicationDefiniteQuit();
        }
    }

    public void OnApplicationQuit(GlobalBehaviour behaviour)
    {
        if (GlobalBehaviour.Instance != null && GlobalBehaviour.Instance != behaviour)
            return;
        behaviour.isQuitting = true;
        if (!GlobalBehaviour.HasExternalLifecycle)
        {
            GlobalEvents.OnApplicationQuit.Invoke();
        }
    }

    public void OnApplicationDefiniteQuit(GlobalBehaviour behaviour)
    {
        if (GlobalBehaviour.HasExternalLifecycle)
            return;
        // Saves configuration and raises the final event, then waits 200 ms before ending the
        // process outright.
        ConfigSystem.Save();
        GlobalEvents.OnApplicationDefiniteQuit.Invoke();
        Thread.Sleep(200);
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }

    public void OnFixedUpdate(GlobalBehaviour behaviour)
    {
        if (GlobalBehaviour.HasExternalLifecycle)
            return;
        if (GlobalBehaviour.Instance != null && GlobalBehaviour.Instance != behaviour)
            return;
        GlobalEvents.OnFixedUpdate.Invoke();
    }

    public void OnLateUpdate(GlobalBehaviour behaviour)
    {
        if (GlobalBehaviour.HasExternalLifecycle)
            return;
        if (GlobalBehaviour.Instance != null && GlobalBehaviour.Instance != behaviour)
            return;
        GlobalEvents.OnLateUpdate.Invoke();
    }

    public void OnGui(GlobalBehaviour behaviour)
    {
        if (GlobalBehaviour.HasExternalLifecycle)
            return;
        if (GlobalBehaviour.Instance != null && GlobalBehaviour.Instance != behaviour)
            return;
        GlobalEvents.OnGUI.Invoke();
    }
}
