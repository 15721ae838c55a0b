// Stand-in for RedLoader (RedLoader.IModRegistrationCallbacks, the fork's registration seam): only the members Dortelio calls.
namespace RedLoader;

/// <summary>The steps of a mod's registration that the mod itself carries out; ModBase implements them.</summary>
public partial interface IModRegistrationCallbacks
{
    void SetRegistered(bool registered);

    void RegisterCallbacks();

    void EarlyInitialize();

    bool RegisterInternal();

    void PrintLoadInfo();

    void SubscribeInitialization();

    void Initialize();

    void SubscribeLateInitialization();

    void LateInitialize();
}
