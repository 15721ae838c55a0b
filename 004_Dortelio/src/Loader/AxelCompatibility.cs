/*
 * Patches one exact build of a hosted RedLoader mod so that its WorldEdit initialization assigns
 * the built-in "Untagged" tag instead of its own tag string, and keeps the rest of that
 * initialization. Install finds the assembly among the hosted mods, checks its identity by module
 * version id and file hash, and checks the shape of the target method. It then runs FindTagOperand
 * on the unpatched IL before it applies a Harmony transpiler. The transpiler calls FindTagOperand
 * again on the instructions Harmony passes it and rewrites the one string operand it finds.
 * Failures are reported through the startup-warning callback, and a transpiler that was already
 * applied is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;

namespace Dortelio.Loader;

internal static class AxelCompatibility
{
    // SHA-256 of the exact AxelModMenu managed binary used for the patch contract.
    private const string KnownAssemblySha256 = "BC8BAE4B9EF642D96A5609A208A8D5D6BBACE0CBA561D58485F98BA3426A3134";
    private static readonly Guid KnownModuleVersionId = new("cb44b5ac-8211-40f3-afe7-a8980096025a");
    /// <summary>
    /// Set only after a successful patch, so a skipped or failed attempt leaves later calls free to
    /// try again.
    /// </summary>
    private static bool _installed;

    internal static void Install(RedLoaderHostResult hostResult, Action<string> addStartupWarning)
    {
        if (_installed || hostResult == null)
        {
            return;
        }

        // Declared outside the try so that the catch block can undo a patch Harmony applied before
        // it threw.
        Harmony harmony = null;
        MethodInfo original = null;
        // Becomes true just before Patch is called. Only then does the catch try to unpatch,
        // because nothing has been applied before that point.
        var attempted = false;
        try
        {
            Assembly assembly = null;
            // Takes the first hosted mod whose assembly simple name matches ordinally, and skips
            // null mods and mods without an assembly. If none match, the method returns without a
            // warning.
            foreach (var mod in hostResult.HostedMods)
            {
                var hosted = mod?.ModAssembly;
                if (hosted != null && string.Equals(hosted.GetName().Name, "AxelModMenu", StringComparison.Ordinal))
                {
                    assembly = hosted;
                    break;
                }
            }

            if (assembly == null)
            {
                return;
            }

            // A build that does not match produces a warning rather than an exception, and
            // _installed stays false.
            if (!MatchesKnownAssembly(assembly))
            {
                addStartupWarning?.Invoke("AxelModMenu does not match the supported WorldEdit repair build; leaving its initialization unpatched.");
                return;
            }

            // With throwOnError, a missing type surfaces as an exception that the catch below
            // handles.
            var type = assembly.GetType("AxelModMenu.WorldEdit", throwOnError: true);
            original = AccessTools.DeclaredMethod(type, "Init", Type.EmptyTypes);
            if (original == null || !original.IsStatic || original.ReturnType != typeof(void) || original.ContainsGenericParameters)
            {
                throw new InvalidOperationException("AxelModMenu.WorldEdit.Init does not match the supported method contract.");
            }

            // Runs the IL pattern check on the original method before any Harmony object exists.
            // An unexpected method body therefore throws here, and nothing is patched or
            // unpatched.
            _ = FindTagOperand(PatchProcessor.GetOriginalInstructions(original));

            harmony = new Harmony("com.solmerel.sotf.endnightloader.axel-worldedit-compatibility");
            attempted = true;
            harmony.Patch(
                original: original,
                transpiler: new HarmonyMethod(typeof(AxelCompatibility), nameof(WorldEditInitTranspiler)));
            _installed = true;
            RuntimeEntryPoint.TraceCompat("Installed exact-build AxelModMenu WorldEdit tag repair; original initialization retained.");
        }
        catch (Exception ex)
        {
            if (attempted)
            {
                try
                {
                    harmony.Unpatch(original, HarmonyPatchType.Transpiler, harmony.Id);
                }
                catch (Exception cleanupException)
                {
                    addStartupWarning?.Invoke("AxelModMenu WorldEdit repair cleanup failed: " + cleanupException.Message);
                }
            }

            _installed = false;
            addStartupWarning?.Invoke("AxelModMenu WorldEdit repair failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks the cheap module version id first, and only on a match reads and hashes the file at
    /// Location. An empty Location, such as for an assembly loaded from bytes, returns false.
    /// </summary>
    private static bool MatchesKnownAssembly(Assembly assembly)
    {
        if (assembly.ManifestModule.ModuleVersionId != KnownModuleVersionId ||
            string.IsNullOrEmpty(assembly.Location))
        {
            return false;
        }

        using var stream = File.OpenRead(assembly.Location);
        // Convert.ToHexString yields uppercase hex, which matches the uppercase constant under
        // ordinal comparison.
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(actual, KnownAssemblySha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Harmony calls this with the original IL. If FindTagOperand throws here, Patch fails and
    /// Install moves into its cleanup path.
    /// </summary>
    private static IEnumerable<CodeInstruction> WorldEditInitTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var tagOperand = FindTagOperand(code);
        code[tagOperand].operand = "Untagged";
        return code;
    }

    /// <summary>
    /// Returns the index of the ldstr that holds the tag text. The method must contain exactly one
    /// call to the GameObject.tag setter, in the sequence dup, ldstr with the expected literal,
    /// callvirt set_tag, then stsfld into the static GameObject field on the WorldEdit type. For
    /// example, dup at 10, ldstr at 11, callvirt at 12 and stsfld at 13 returns 11. A second
    /// set_tag call anywhere throws, even when one call matches.
    /// </summary>
    private static int FindTagOperand(IReadOnlyList<CodeInstruction> code)
    {
        var setTag = AccessTools.PropertySetter(typeof(GameObject), nameof(GameObject.tag));
        if (setTag == null)
        {
            throw new MissingMethodException("UnityEngine.GameObject.set_tag");
        }

        var setTagCalls = 0;
        var operandIndex = -1;
        for (var i = 0; i < code.Count; i++)
        {
            if (!code[i].Calls(setTag))
            {
                continue;
            }

            setTagCalls++;
            // These bounds checks guard the lookups at i - 2 and i + 1 at the start and end of the
            // list.
            if (i >= 2 &&
                i + 1 < code.Count &&
                code[i].opcode == OpCodes.Callvirt &&
                code[i - 2].opcode == OpCodes.Dup &&
                code[i - 1].opcode == OpCodes.Ldstr &&
                string.Equals(code[i - 1].operand as string, "AxelWorldEdit", StringComparison.Ordinal) &&
                code[i + 1].opcode == OpCodes.Stsfld &&
                code[i + 1].operand is FieldInfo setTarget &&
                setTarget.IsStatic &&
                setTarget.FieldType == typeof(GameObject) &&
                setTarget.Name == "AxelWorldEdit" &&
                setTarget.DeclaringType?.FullName == "AxelModMenu.WorldEdit")
            {
                operandIndex = i - 1;
            }
        }

        if (setTagCalls != 1 || operandIndex < 0)
        {
            throw new InvalidOperationException("AxelModMenu.WorldEdit.Init no longer has the single supported tag assignment.");
        }

        return operandIndex;
    }
}
