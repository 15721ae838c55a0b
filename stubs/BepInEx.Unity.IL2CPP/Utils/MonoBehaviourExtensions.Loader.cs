// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.Utils.MonoBehaviourExtensions): only the members Dortelio calls.
namespace BepInEx.Unity.IL2CPP.Utils;

public static partial class MonoBehaviourExtensions
{
}
