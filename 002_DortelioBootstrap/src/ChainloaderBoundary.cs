/*
 * Records a snapshot of the bootstrap's chainloader stage as a JSON file in the runtime directory.
 * WriteState fills blank paths with defaults derived from the game root and checks which
 * assemblies and which preloader state file exist. It then decides readiness and the execution
 * path from mode and status, and hands the assembled text to WriteStateFile. WriteStateFile writes
 * a uniquely named temporary file beside the target and moves it over the target. WriteState
 * swallows every exception, so callers never learn whether the file was written; WriteStateFile
 * itself lets failures propagate after removing its temporary file.
 */
using System;
using System.IO;

namespace Dortelio.Bootstrap
{
    // Bootstrap-local state writer. It deliberately does not depend on the
    // loader or SolmeRelCore plugin assemblies, so it can run before either of
    // those are eligible to load.
    internal static class ChainloaderBoundary
    {
        /// <summary>
        /// Both state file names resolve inside the runtime directory; only the chainloader file is
        /// written here, and the preloader file is only checked for existence.
        /// </summary>
        const string StateFileName = "openacai-chainloader-state.json";
        const string Il2CppPreloaderStateFileName = "openacai-il2cpp-preloader-state.json";
        const string RuntimeCoreAssemblyName = "Dortelio.Loader.dll";
        const string BootstrapAssemblyName = "Dortelio.Bootstrap.dll";

        internal static void WriteState(
            string gameRoot,
            string runtimeDirectory,
            string compatibilityDirectory,
            string bepInExCoreDirectory,
            string enteredUtc,
            string mode,
            string status,
            string compatibilityBridgeAssembly,
            bool delegatedToCompatibilityBridge,
            bool compatibilityBridgeReturned,
            string exceptionType,
            string detail,
            bool solmeRelIl2CppChainloaderPortComplete = false,
            bool pluginExecutionStarted = false)
        {
            try {
                // The defaults are chained and must stay in this order, because each one uses the
                // value resolved just before it. With gameRoot /g and every path blank, the core
                // directory becomes /g/BepInEx/core and the bridge assembly
                // /g/BepInEx/core/BepInEx.Unity.IL2CPP.dll; the runtime directory comes from
                // RootLayout and Compatibility sits under it.
                if (string.IsNullOrWhiteSpace(gameRoot)) gameRoot = Environment.CurrentDirectory;
                runtimeDirectory = string.IsNullOrWhiteSpace(runtimeDirectory)
                    ? RootLayout.RuntimeDirectory(gameRoot)
                    : runtimeDirectory;
                compatibilityDirectory = string.IsNullOrWhiteSpace(compatibilityDirectory)
                    ? Path.Combine(runtimeDirectory, "Compatibility")
                    : compatibilityDirectory;
                bepInExCoreDirectory = string.IsNullOrWhiteSpace(bepInExCoreDirectory)
                    ? Path.Combine(gameRoot, "BepInEx", "core")
                    : bepInExCoreDirectory;
                compatibilityBridgeAssembly = string.IsNullOrWhiteSpace(compatibilityBridgeAssembly)
                    ? Path.Combine(bepInExCoreDirectory, "BepInEx.Unity.IL2CPP.dll")
                    : compatibilityBridgeAssembly;
                string statePath = Path.GetFullPath(Path.Combine(runtimeDirectory, StateFileName));
                string bootstrapPath = Path.Combine(runtimeDirectory, BootstrapAssemblyName);
                string runtimeCorePath = Path.Combine(runtimeDirectory, RuntimeCoreAssemblyName);
                // Existence flags are a snapshot taken at write time; files that appear later show
                // up only on the next write.
                bool compatibilityBridgeExists = File.Exists(compatibilityBridgeAssembly);
                bool runtimeCoreExists = File.Exists(runtimeCorePath);
                bool bootstrapExists = File.Exists(bootstrapPath);
                string preloaderStatePath = Path.Combine(runtimeDirectory,
                    Il2CppPreloaderStateFileName);
                bool preloaderStateExists = File.Exists(preloaderStatePath);
                // Only the exact mode "solmerel-native" (any case) selects native orchestration;
                // every other value, including null, is treated as delegated.
                bool solmeRelPreloaderOrchestrationOwned = string.Equals(
                    mode, "solmerel-native", StringComparison.OrdinalIgnoreCase);
                // Ready requires status READY in any case, plus either native mode or delegated,
                // returned and an existing bridge file all at once; the non-short-circuit &
                // operators give the same result as &&. Example: status Ready, any other mode,
                // delegated true and returned false yields false.
                bool chainloaderReady = string.Equals(status, "READY", StringComparison.OrdinalIgnoreCase)
                    && (solmeRelPreloaderOrchestrationOwned
                        || (((delegatedToCompatibilityBridge & compatibilityBridgeReturned)
                            & compatibilityBridgeExists)));
                // Native mode keeps the bridge only as a fallback and reports the direct-core
                // path; every other mode reports the delegated chain through the bridge.
                string compatibilityBridgeMode = solmeRelPreloaderOrchestrationOwned
                    ? "fallback-only"
                    : "delegated-bepinex-il2cpp";
                string executionPath = solmeRelPreloaderOrchestrationOwned
                    ? "dortelio-native-host -> dortelio-bootstrap -> il2cpp-preloader-phase-runner -> direct-core-trigger -> Dortelio.Loader.RuntimeEntryPoint.Load (fallback: bepInEx-il2cpp-chainloader-instance)"
                    : "dortelio-native-host -> dortelio-bootstrap -> compatibility-bridge -> bepInEx-il2cpp-chainloader -> dortelio-loader-plugin";

                // A blank detail gets a fixed message so the written field is never empty.
                string safeDetail = string.IsNullOrWhiteSpace(detail) ? "Dortelio chainloader boundary recorded." : detail;
                // The document is built by concatenation, with each caller-supplied or path string
                // passed through StateJson.Escape and each flag through StateJson.JsonBool, so new
                // fields follow the same pattern. updatedUtc is the write time in round-trip O
                // format, while enteredUtc passes through unchanged. Several fields are fixed
                // literals, and the phase-runner and component-reflection flags both mirror the
                // native-mode flag. Lines end with Environment.NewLine, so line endings follow the
                // platform.
                string json = "{" + Environment.NewLine +
                    "  \"schema\": 1," + Environment.NewLine +
                    "  \"serviceKey\": \"solmerel.loader.chainloader\"," + Environment.NewLine +
                    "  \"enteredUtc\": \"" + StateJson.Escape(enteredUtc) + "\"," + Environment.NewLine +
                    "  \"updatedUtc\": \"" + DateTimeOffset.UtcNow.ToString("O") + "\"," + Environment.NewLine +
                    "  \"status\": \"" + StateJson.Escape(status) + "\"," + Environment.NewLine +
                    "  \"detail\": \"" + StateJson.Escape(safeDetail) + "\"," + Environment.NewLine +
                    "  \"exceptionType\": \"" + StateJson.Escape(exceptionType) + "\"," + Environment.NewLine +
                    "  \"owner\": \"SolmeRel\"," + Environment.NewLine +
                    "  \"mode\": \"" + StateJson.Escape(mode) + "\"," + Environment.NewLine +
                    "  \"chainloaderReady\": " + StateJson.JsonBool(chainloaderReady) + "," + Environment.NewLine +
                    "  \"pluginExecutionStarted\": " + StateJson.JsonBool(pluginExecutionStarted) + "," + Environment.NewLine +
                    "  \"doorstopTargetOwnedBySolmeRel\": true," + Environment.NewLine +
                    "  \"nativeHostOwnedBySolmeRel\": true," + Environment.NewLine +
                    "  \"managedBootstrapOwnedBySolmeRel\": true," + Environment.NewLine +
                    "  \"solmeRelPreloaderOrchestrationOwned\": " + StateJson.JsonBool(solmeRelPreloaderOrchestrationOwned) + "," + Environment.NewLine +
                    "  \"solmeRelIl2CppPreloaderPhaseRunnerOwned\": " + StateJson.JsonBool(solmeRelPreloaderOrchestrationOwned) + "," + Environment.NewLine +
                    "  \"solmeRelPreloaderPortComplete\": false," + Environment.NewLine +
                    "  \"solmeRelIl2CppChainloaderPortComplete\": " + StateJson.JsonBool(solmeRelIl2CppChainloaderPortComplete) + "," + Environment.NewLine +
                    "  \"bepInExPreloaderRunApiDependencyUsed\": false," + Environment.NewLine +
                    "  \"bepInExIl2CppComponentReflectionUsed\": " + StateJson.JsonBool(solmeRelPreloaderOrchestrationOwned) + "," + Environment.NewLine +
                    "  \"delegatedToCompatibilityBridge\": " + StateJson.JsonBool(delegatedToCompatibilityBridge) + "," + Environment.NewLine +
                    "  \"compatibilityBridgeReturned\": " + StateJson.JsonBool(compatibilityBridgeReturned) + "," + Environment.NewLine +
                    "  \"compatibilityBridgeMode\": \"" + StateJson.Escape(compatibilityBridgeMode) + "\"," + Environment.NewLine +
                    "  \"nextPortBoundary\": \"solmerel-owned-preloader-and-il2cpp-chainloader\"," + Environment.NewLine +
                    "  \"currentExecutionPath\": \"" + StateJson.Escape(executionPath) + "\"," + Environment.NewLine +
                    "  \"bootstrapAssembly\": \"" + StateJson.Escape(bootstrapPath) + "\"," + Environment.NewLine +
                    "  \"bootstrapAssemblyExists\": " + StateJson.JsonBool(bootstrapExists) + "," + Environment.NewLine +
                    "  \"runtimeCoreAssembly\": \"" + StateJson.Escape(runtimeCorePath) + "\"," + Environment.NewLine +
                    "  \"runtimeCoreAssemblyExists\": " + StateJson.JsonBool(runtimeCoreExists) + "," + Environment.NewLine +
                    "  \"il2CppPreloaderStateFile\": \"" + StateJson.Escape(preloaderStatePath) + "\"," + Environment.NewLine +
                    "  \"il2CppPreloaderStateFileExists\": " + StateJson.JsonBool(preloaderStateExists) + "," + Environment.NewLine +
                    "  \"compatibilityBridgeAssembly\": \"" + StateJson.Escape(compatibilityBridgeAssembly) + "\"," + Environment.NewLine +
                    "  \"compatibilityBridgeAssemblyExists\": " + StateJson.JsonBool(compatibilityBridgeExists) + "," + Environment.NewLine +
                    "  \"runtimeDirectory\": \"" + StateJson.Escape(runtimeDirectory) + "\"," + Environment.NewLine +
                    "  \"compatibilityDirectory\": \"" + StateJson.Escape(compatibilityDirectory) + "\"," + Environment.NewLine +
                    "  \"bepInExCoreDirectory\": \"" + StateJson.Escape(bepInExCoreDirectory) + "\"," + Environment.NewLine +
                    "  \"plannedStages\": [" + Environment.NewLine +
                    "    \"solmerel.resolve-runtime-layout\"," + Environment.NewLine +
                    "    \"solmerel.install-managed-resolvers\"," + Environment.NewLine +
                    "    \"solmerel.prepare-doorstop-environment\"," + Environment.NewLine +
                    "    \"solmerel.run-il2cpp-preloader-phases\"," + Environment.NewLine +
                    "    \"solmerel.plan-direct-core-invocation\"," + Environment.NewLine +
                    "    \"solmerel.arm-direct-core-invocation-trigger\"," + Environment.NewLine +
                    "    \"solmerel.execute-direct-core-runtime\"," + Environment.NewLine +
                    "    \"compatibility.invoke-bepinex-il2cpp-chainloader-instance\"," + Environment.NewLine +
                    "    \"solmerel.load-core-runtime-plugin\"" + Environment.NewLine +
                    "  ]" + Environment.NewLine +
                    "}" + Environment.NewLine;

                // Any exception from here or from WriteStateFile lands in the empty catch below.
                WriteStateFile(statePath, json);
            }
            catch {
                // Bootstrap must never fail a host spawn because state reporting failed.
            }
        }

        // Replace the visible state only after the complete document exists.
        // A crash or power loss must leave either the prior state or the new
        // one, never a torn JSON object for monitors to interpret as final.
        internal static void WriteStateFile(string statePath, string json)
        {
            string temporaryPath = null;
            try {
                // Normalizing first puts the temporary file in the same directory as the target,
                // so the final step is a rename within one directory.
                statePath = Path.GetFullPath(statePath);
                string directory = Path.GetDirectoryName(statePath)!;
                // Missing parent directories are created; a root path, whose directory name is
                // null, skips this.
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

                // A random GUID suffix keeps concurrent writers from sharing a temporary file, and
                // CreateNew throws rather than overwriting if the name already exists.
                string candidatePath = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var stream = new FileStream(candidatePath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None)) {
                    // temporaryPath is set only after this call has created the file, so the
                    // cleanup below never deletes a file it did not create.
                    temporaryPath = candidatePath;
                    // Disposing the writer and the stream at the end of this block flushes all
                    // text before the move; StreamWriter writes UTF-8 without a byte order mark by
                    // default.
                    using var writer = new StreamWriter(stream);
                    writer.Write(json);
                }
                // overwrite: true replaces an existing state file; without it every write after
                // the first would throw because the target exists.
                File.Move(temporaryPath, statePath, overwrite: true);
            }
            finally {
                // After a successful move the temporary path no longer exists and File.Delete does
                // nothing. After a failure it removes the partial file, and any delete error is
                // ignored so the original exception still propagates.
                if (temporaryPath is not null) {
                    try { File.Delete(temporaryPath); }
                    catch { }
                }
            }
        }
    }
}
