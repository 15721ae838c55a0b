// Stand-in for BepInEx.Unity.Common (BepInEx.Unity.Common.UnityInfo): only the members Dortelio calls.
namespace BepInEx.Unity.Common;

/// <summary>Unity player facts; the bootstrap fills them and sets <see cref="initialized"/>.</summary>
public static partial class UnityInfo
{
    internal static bool initialized;

    public static string PlayerPath { get; internal set; } = "";

    public static string GameDataPath { get; internal set; } = "";

    public static UnityVersion Version { get; internal set; }
}
