// Stand-in for HarmonyX (HarmonyLib.Harmony.UnpatchSelf): HarmonyX's instance call, on Lib.Harmony's Harmony.
namespace HarmonyLib;

public static partial class HarmonyXExtensions
{
    /// <summary>Removes every patch this Harmony instance applied, and no other.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
