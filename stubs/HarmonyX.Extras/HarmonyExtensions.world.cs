// Stand-in for the HarmonyX additions to HarmonyLib (Harmony.Patch with an IL manipulator slot): only the members Dortelio calls.
using System.Reflection;

namespace HarmonyLib;

public static partial class HarmonyExtensions
{
    extension(Harmony harmony)
    {
        /// <summary>
        /// HarmonyX's six-slot Patch. Lib.Harmony has no IL manipulators, so the call goes on with
        /// the other five and an IL manipulator is refused.
        /// </summary>
        public MethodInfo Patch(MethodBase original, HarmonyMethod? prefix, HarmonyMethod? postfix,
            HarmonyMethod? transpiler, HarmonyMethod? finalizer, HarmonyMethod? ilmanipulator)
        {
            if (ilmanipulator != null)
                throw new NotSupportedException("IL manipulators are not supported by this Harmony.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
