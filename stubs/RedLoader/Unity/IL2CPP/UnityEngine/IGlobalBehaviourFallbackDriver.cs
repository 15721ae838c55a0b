// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.UnityEngine.IGlobalBehaviourFallbackDriver): the members its Dortelio implementers provide.
namespace RedLoader.Unity.IL2CPP.UnityEngine;

public partial interface IGlobalBehaviourFallbackDriver
{
    void Initialize();

    void Maintain(GlobalBehaviour behaviour);

    void OnStart(GlobalBehaviour behaviour);

    void OnUpdate(GlobalBehaviour behaviour);

    void OnDestroy(GlobalBehaviour behaviour);

    void OnApplicationQuit(GlobalBehaviour behaviour);

    void OnApplicationDefiniteQuit(GlobalBehaviour behaviour);

    void OnFixedUpdate(GlobalBehaviour behaviour);

    void OnLateUpdate(GlobalBehaviour behaviour);

    void OnGui(GlobalBehaviour behaviour);
}
