/*
 * Resolves a method by exact parameter types and patches it with named static methods of
 * ServerConstruction.
 */
using System;
using AccessTools = HarmonyLib.AccessTools;
using Harmony = HarmonyLib.Harmony;
using HarmonyMethod = HarmonyLib.HarmonyMethod;
using Priority = HarmonyLib.Priority;

namespace Dortelio.Sons;

public static partial class ServerConstruction
{
    /// <summary>
    /// Throws MissingMethodException when the overload is absent, which lets the caller mark its
    /// hook Failed. Prefixes get Priority.First, and postfixes and finalizers keep priority 0.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string name, Type[] parameters,
        string? prefix, string? postfix, string? finalizer)
    {
        var method = AccessTools.Method(type, name, parameters)
            ?? throw new MissingMethodException(type.FullName, name);
        harmony.Patch(method, prefix: NewHarmonyMethod(prefix, Priority.First),
            postfix: NewHarmonyMethod(postfix), transpiler: null,
            finalizer: NewHarmonyMethod(finalizer));
    }

    private static HarmonyMethod? NewHarmonyMethod(string? method, int priority = 0) =>
        method is null ? null : new HarmonyMethod(typeof(ServerConstruction), method)
        { priority = priority };
}
