// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.Preloader): only the members Dortelio calls.
namespace BepInEx.Unity.IL2CPP;

public static partial class Preloader
{
    /// <summary>The chainloader of this run; the bootstrap binds it before Initialize.</summary>
    internal static IL2CPPChainloader? Chainloader { get; set; }
}
