// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.UnityEngine.IGlobalBehaviourHost, a seam of the fork): only the members Dortelio calls.
namespace RedLoader.Unity.IL2CPP.UnityEngine;

/// <summary>Creates the global behaviour and keeps it alive for the loader.</summary>
public partial interface IGlobalBehaviourHost
{
    void Create();

    void Maintain(GlobalBehaviour behaviour);
}
