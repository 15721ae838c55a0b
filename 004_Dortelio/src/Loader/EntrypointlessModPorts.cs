/*
 * Loads the FasterLogs mod from the mods directory without a RedLoader entry point, runs its
 * static setup methods, and adds a Harmony postfix that overwrites buoyancy settings on each
 * FloatController when it is enabled. On .NET 10 or later the port is skipped unless an
 * environment variable opts in, and a startup warning explains how to enable it.
 */
using System;
using BepInEx.Logging;
using Sons.Gameplay.Swimming;
using HarmonyLib;
using RedLoader;
using RedLoader.Utils;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Dortelio.Loader
{
    internal static class EntrypointlessModPorts
    {
        private const string EnableEntrypointlessPortsEnvVar =
            "SOLMEREL_ENABLE_ENTRYPOINTLESS_REDLOADER_PORTS";
        /// <summary>
        /// Holds the Harmony instance that owns the FloatController postfix.
        /// </summary>
        private static Harmony _compatHarmony;

        internal static void Apply(Action<string> addStartupWarning)
        {
            // When FasterLogs.dll is absent, nothing happens, not even a warning.
            string path = Path.Combine(LoaderEnvironment.ModsDirectory, "FasterLogs.dll");
            if (!File.Exists(path))
            {
                return;
            }

            // Both conditions must hold to skip, so on runtimes below major version 10 the port
            // runs whatever the variable says.
            if (Environment.Version.Major >= 10 &&
                !IsTruthy(Environment.GetEnvironmentVariable(EnableEntrypointlessPortsEnvVar)))
            {
                if (addStartupWarning != null)
                {
                    addStartupWarning(
                        "Entrypointless RedLoader mod ports are disabled on " +
                        CurrentDotnetLabel() +
                        " by default. Set " +
                        EnableEntrypointlessPortsEnvVar +
                        "=1 for diagnostics.");
                }

                return;
            }

            try
            {
                Assembly assembly = Assembly.LoadFrom(path);
                // Type registration happens before Init and Create run.
                RegisterTypeInIl2Cpp.RegisterAssembly(assembly);
                // Null-conditional calls: a missing type or method is skipped silently rather than
                // treated as a failure.
                assembly.GetType("FasterLogs.Config")
                    ?.GetMethod("Init", BindingFlags.Static | BindingFlags.Public)
                    ?.Invoke(null, null);
                assembly.GetType("FasterLogs.FasterLogsUI")
                    ?.GetMethod("Create", BindingFlags.Static | BindingFlags.Public)
                    ?.Invoke(null, null);
                _compatHarmony = new Harmony("com.solmerel.sotf.endnightloader.entrypointless");
                _compatHarmony.Patch(
                    AccessTools.Method(typeof(FloatController), "OnEnable"),
                    postfix: new HarmonyMethod(
                        typeof(FasterLogsFloatControllerPatch),
                        "Apply"));
                RuntimeEntryPoint.LogSource.LogInfo("FasterLogs compatibility patch active.");
            }
            catch (Exception exception)
            {
                // Any failure, including an exception thrown inside Init or Create, is logged and
                // the loader continues; steps already done are not undone.
                RuntimeEntryPoint.LogSource.LogWarning(
                    "FasterLogs compatibility patch failed: " + exception);
            }
        }

        private static string CurrentDotnetLabel()
        {
            return ".NET " + Environment.Version.Major.ToString();
        }

        /// <summary>
        /// Case-insensitive match on 1, true, yes or on; null, empty or any other value is false.
        /// </summary>
        private static bool IsTruthy(string value)
        {
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class FasterLogsFloatControllerPatch
    {
        /// <summary>
        /// Harmony postfix: __instance is the FloatController whose OnEnable just ran, so on every
        /// enable these values replace whatever OnEnable set.
        /// </summary>
        public static void Apply(FloatController __instance)
        {
            if (__instance == null)
            {
                return;
            }

            __instance._activeDrag = 0.175f;
            __instance._buoyancyFactor = 290f;
            __instance._fluidPressure = 3f;
            __instance._fluidDensity = 1400f;
            __instance._maxWaterForce = 14f;
        }
    }
}
