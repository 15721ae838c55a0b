// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.ICompatibilityChainloader, a seam of the fork): only the members Dortelio calls.
namespace BepInEx.Unity.IL2CPP;

/// <summary>The host part that sets up logging and arms the hook that later calls IL2CPPChainloader.Execute.</summary>
public partial interface ICompatibilityChainloader
{
    void InitializeLoggers();

    void Arm();
}
