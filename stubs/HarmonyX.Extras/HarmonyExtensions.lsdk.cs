// Stand-in for the HarmonyX additions to HarmonyLib (Harmony.PatchAll(Type)): only the members Dortelio calls.
using System.Reflection;

namespace HarmonyLib;

public static partial class HarmonyExtensions
{
    extension(Harmony harmony)
    {
        /// <summary>
        /// Applies each [HarmonyPatch(type, name, argument types)] method of the type: as a prefix
        /// when it is marked [HarmonyPrefix], a transpiler when [HarmonyTranspiler], else a postfix.
        /// </summary>
        public void PatchAll(Type type)
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                var info = HarmonyMethod.Merge(method.GetCustomAttributes<HarmonyPatch>(true).Select(attribute => attribute.info).ToList());
                if (info.declaringType == null || info.methodName == null) continue;
                MethodBase target = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes)
                    ?? throw new MissingMethodException(info.declaringType.FullName, info.methodName);
                var patch = new HarmonyMethod(method);
                if (method.IsDefined(typeof(HarmonyPrefix), true)) harmony.Patch(target, prefix: patch);
                else if (method.IsDefined(typeof(HarmonyTranspiler), true)) harmony.Patch(target, transpiler: patch);
                else harmony.Patch(target, postfix: patch);
            }
        }
    }
}
