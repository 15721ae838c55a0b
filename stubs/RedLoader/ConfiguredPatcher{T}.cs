// Stand-in for RedLoader (RedLoader.ConfiguredPatcher<T>): only the members Dortelio calls.
using System.Reflection;
using HarmonyLib;

namespace RedLoader;

/// <summary>
/// Patches game methods with the static patch methods of T, looked up by name, through one Harmony
/// instance.
/// </summary>
public partial class ConfiguredPatcher<T>(Harmony harmony)
{
    public Harmony Harmony { get; } = harmony ?? throw new ArgumentNullException(nameof(harmony));

    public MethodInfo Prefix<TTarget>(string methodName, string patchName) => Prefix(typeof(TTarget), methodName, patchName);

    public MethodInfo Prefix(Type targetType, string methodName, string patchName) =>
        Harmony.Patch(Target(targetType, methodName), prefix: new HarmonyMethod(PatchMethod(patchName)));

    public MethodInfo Postfix(Type targetType, string methodName, string patchName) =>
        Harmony.Patch(Target(targetType, methodName), postfix: new HarmonyMethod(PatchMethod(patchName)));

    /// <summary>
    /// Patches the target named by the patch method's [HarmonyPatch(type, name)] attribute, as a
    /// postfix when <paramref name="postfix"/> is set, else as a prefix.
    /// </summary>
    public MethodInfo Patch(string patchName, bool postfix)
    {
        MethodInfo patch = PatchMethod(patchName);
        HarmonyPatch attribute = patch.GetCustomAttribute<HarmonyPatch>()
            ?? throw new InvalidOperationException(typeof(T).FullName + "." + patchName + " has no [HarmonyPatch] target.");
        Type targetType = attribute.info.declaringType
            ?? throw new InvalidOperationException(typeof(T).FullName + "." + patchName + " names no target type.");
        MethodBase target = Target(targetType, attribute.info.methodName);
        return postfix
            ? Harmony.Patch(target, postfix: new HarmonyMethod(patch))
            : Harmony.Patch(target, prefix: new HarmonyMethod(patch));
    }

    private static MethodBase Target(Type targetType, string methodName) =>
        AccessTools.Method(targetType, methodName)
        ?? throw new MissingMethodException(targetType.FullName, methodName);

    private static MethodInfo PatchMethod(string patchName) =>
        AccessTools.Method(typeof(T), patchName)
        ?? throw new MissingMethodException(typeof(T).FullName, patchName);
}
