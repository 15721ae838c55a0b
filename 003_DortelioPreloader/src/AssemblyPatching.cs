/*
 * Runs a patcher engine over a directory of interop assemblies and records its counts and outcome
 * in a shared state object. It also reads three preloader config switches and finds assembly files
 * by name across a directory tree. Run discovers patcher plugins, reads the assemblies, then
 * patches and loads them, copying the engine context's counts into AssemblyPatchingState after
 * each step. Once all three steps are done it derives Status and Detail from the failure and skip
 * counters held in the state. AssemblySearch walks directories breadth-first and resolves links so
 * that a link back to an ancestor is skipped instead of looped over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace Dortelio.Preloader;



// Runs the compatibility patcher engine over the interop assemblies.
using BepInEx.Core;
using BepInEx.Core.Logging.Interpolation;







    internal static class AssemblyPatching {
        /// <summary>
        /// The three engine calls run in a fixed order: plugins must be discovered before
        /// assemblies are read, and assemblies must be read before PatchAndLoad can patch them.
        /// Each count is read straight after the step that fills the matching context collection.
        /// </summary>
        internal static void Run(string interopDirectory, AssemblyPatchingState state, Func<byte[], string, Assembly> loadAssembly = null) {
            // Status and Detail are set only after this block disposes the patcher, so any counter
            // changed during disposal is still reflected in them.
            using (var patcher = new AssemblyPatcher(state, loadAssembly)) {
                patcher.DiscoverPatchers(Paths.PatcherPluginPath);
                state.PatcherCount = patcher.Context.PatcherPlugins.Count;
                AssemblyPatcherDiagnostics.Write(() => PreloaderLog.Log.LogInfo($"{state.PatcherCount} patcher plugins loaded"));

                patcher.ReadAssemblies(interopDirectory);
                state.AvailableAssemblyCount = patcher.Context.AvailableAssemblies.Count;
                AssemblyPatcherDiagnostics.Write(() => PreloaderLog.Log.LogInfo($"{state.AvailableAssemblyCount} assemblies discovered"));

                patcher.PatchAndLoad();
                state.LoadedAssemblyCount = patcher.Context.LoadedAssemblies.Count;
            }

            // Failures take priority over skips. With FailureCount 1 and SkippedPatchCount 2 the
            // result is "completed-with-errors". With no failures and EarlyLoadedAssemblyCount 1
            // it is "completed-with-skips".
            state.Status = state.FailureCount != 0 ? "completed-with-errors" : state.SkippedPatchCount != 0 || state.EarlyLoadedAssemblyCount != 0 ? "completed-with-skips" : "completed";
            state.Detail = $"Dortelio patcher engine completed: {state.PatcherCount} plugins, {state.AppliedPatchCount} patch applications, {state.LoadedAssemblyCount} assemblies loaded, {state.FailureCount} failures, {state.SkippedPatchCount} skipped patches, {state.EarlyLoadedAssemblyCount} assemblies already loaded too early. See the preloader log for details.";
        }
    }

    public sealed class AssemblyPatchingState {
        public bool CompatibilityEngineUsed { get; internal set; }
        public int PatcherCount { get; internal set; }
        public int AvailableAssemblyCount { get; internal set; }
        public int PatchDefinitionCount { get; internal set; }
        public int AppliedPatchCount { get; internal set; }
        public int LoadedAssemblyCount { get; internal set; }
        public int DiscoveryFailureCount { get; internal set; }
        public int LifecycleFailureCount { get; internal set; }
        public int PatchFailureCount { get; internal set; }
        public int AssemblyLoadFailureCount { get; internal set; }
        public int DumpFailureCount { get; internal set; }
        public int CleanupFailureCount { get; internal set; }
        public int SkippedPatchCount { get; internal set; }
        public int EarlyLoadedAssemblyCount { get; internal set; }
        /// <summary>
        /// Only the six failure counters are summed. Skipped patches and early-loaded assemblies
        /// are left out, so they can only lead to "completed-with-skips".
        /// </summary>
        public int FailureCount => DiscoveryFailureCount + LifecycleFailureCount + PatchFailureCount + AssemblyLoadFailureCount + DumpFailureCount + CleanupFailureCount;
        public string Status { get; internal set; }
        public string Detail { get; internal set; }
        /// <summary>
        /// True only for the three values Run assigns. A null Status, or any other value, means the
        /// run did not reach its end.
        /// </summary>
        internal bool Completed => Status == "completed" || Status == "completed-with-errors" || Status == "completed-with-skips";

    }

    internal sealed class AssemblyPatchingOptions {
        private readonly BepInEx.Configuration.ConfigEntry<bool> _dumpAssemblies;
        private readonly BepInEx.Configuration.ConfigEntry<bool> _loadDumpedAssemblies;
        private readonly BepInEx.Configuration.ConfigEntry<bool> _breakBeforeLoad;

        internal AssemblyPatchingOptions() {
            var config = BepInEx.Configuration.ConfigFile.CoreConfig;
            _dumpAssemblies = config.Bind("Preloader", "DumpAssemblies", false, "Save patched assemblies into BepInEx/DumpedAssemblies for inspection and debugging.");
            _loadDumpedAssemblies = config.Bind("Preloader", "LoadDumpedAssemblies", false, "Load patched assemblies from BepInEx/DumpedAssemblies instead of memory for debugging. Also enables DumpAssemblies.");
            _breakBeforeLoad = config.Bind("Preloader", "BreakBeforeLoadAssemblies", false, "Call Debugger.Break before loading patched assemblies, allowing a debugger to install breakpoints.");
        }

        /// <summary>
        /// Loading from the dump folder needs the dumped files to exist, so turning on
        /// LoadDumpedAssemblies also forces dumping on.
        /// </summary>
        internal bool DumpAssemblies => _dumpAssemblies.Value || _loadDumpedAssemblies.Value;
        internal bool LoadDumpedAssemblies => _loadDumpedAssemblies.Value;
        internal bool BreakBeforeLoad => _breakBeforeLoad.Value;
    }

    internal static class AssemblySearch {
        /// <summary>
        /// Returns the first non-null result of load, trying candidates in order: root .dll, root
        /// .exe, then each subdirectory's .dll and .exe in breadth-first order. It returns null if
        /// the directory is missing or no candidate loads.
        /// </summary>
        internal static T FindAndLoad<T>(AssemblyName name, string directory, Func<string, T> load) where T : class {
            if (!Directory.Exists(directory)) return null;

            foreach (var path in EnumeratePaths(name.Name, directory)) {
                if (!File.Exists(path)) continue;
                try {
                    var loaded = load(path);
                    if (loaded != null) return loaded;
                } catch (Exception) {
                    // Try the next candidate; a corrupt file should not hide a valid one.
                }
            }

            return null;
        }

        /// <summary>
        /// The enumeration is lazy, so FindAndLoad stops the directory walk as soon as a candidate
        /// loads.
        /// </summary>
        private static IEnumerable<string> EnumeratePaths(string name, string directory) {
            var dllName = name + ".dll";
            yield return Path.Combine(directory, dllName);
            var exeName = name + ".exe";
            yield return Path.Combine(directory, exeName);

            // Modules are distributed in their own folders, so every
            // subdirectory below the search root is searched as well.
            foreach (var child in EnumerateDirectories(directory)) {
                // EnumerateDirectories yields the root first, and the root's two candidates were
                // already produced above.
                if (child == directory) continue;
                yield return Path.Combine(child, dllName);
                yield return Path.Combine(child, exeName);
            }
        }

        /// <summary>
        /// Path is the path as reached through the tree. Identity is its resolved real location,
        /// which is used only to spot cycles. Directories that cannot be read, or that link back to
        /// an ancestor, are reported and neither yielded nor descended into.
        /// </summary>
        internal static IEnumerable<string> EnumerateDirectories(string directory,
                                                                 Action<string, Exception> reportFailure = null) {
            var pending = new Queue<SearchDirectory>();
            // The root starts with its own path as identity. TryResolveDirectory replaces that
            // with the resolved full path before any comparison.
            pending.Enqueue(new SearchDirectory(directory, directory, null));

            while (pending.TryDequeue(out var current)) {
                if (!TryResolveDirectory(current, reportFailure)) continue;

                yield return current.Path;
                foreach (var child in GetChildDirectories(current.Path, reportFailure)) {
                    // A child's identity is built from the parent's resolved identity, so a link
                    // nested inside a linked folder resolves against that folder's real location.
                    pending.Enqueue(new SearchDirectory(
                        child,
                        Path.Combine(current.Identity, Path.GetFileName(child)),
                        current));
                }
            }
        }

        private static string[] GetChildDirectories(string directory, Action<string, Exception> reportFailure) {
            try {
                return Directory.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                ReportDirectoryFailure(directory, e, reportFailure);
                return Array.Empty<string>();
            }
        }

        private static bool TryResolveDirectory(SearchDirectory directory, Action<string, Exception> reportFailure) {
            try {
                var directoryInfo = new DirectoryInfo(directory.Identity);
                // returnFinalTarget follows a chain of links to its last target, so a link to a
                // link compares as the real directory.
                var resolved = (directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0
                    ? directoryInfo.ResolveLinkTarget(returnFinalTarget: true)
                    : null;
                // Trailing separators are trimmed so that "C:\a\" and "C:\a" compare equal in the
                // ancestor check.
                directory.Identity = Path.TrimEndingDirectorySeparator(resolved?.FullName ?? directoryInfo.FullName);
                for (var ancestor = directory.Parent; ancestor != null; ancestor = ancestor.Parent) {
                    // Only the ancestor chain is checked, not siblings. Two links to the same
                    // non-ancestor folder are therefore both searched, but a folder root/a/loop
                    // linking to root matches root's identity and is skipped.
                    if (!string.Equals(ancestor.Identity, directory.Identity, StringComparison.OrdinalIgnoreCase)) continue;

                    ReportDirectoryFailure(
                        directory.Path,
                        new IOException("Skipping assembly directory link to an ancestor."),
                        reportFailure);
                    return false;
                }
                return true;
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                ReportDirectoryFailure(directory.Path, e, reportFailure);
                return false;
            }
        }

        private static void ReportDirectoryFailure(string directory, Exception error, Action<string, Exception> reportFailure) {
            // With no callback the failure only goes to the debug log. With a callback it is
            // passed through the patcher diagnostics writer instead.
            if (reportFailure == null) {
                InteropGenerationDiagnostics.Log(LogLevel.Debug,
                    "Could not search assembly directory: " + directory, error, null);
                return;
            }

            AssemblyPatcherDiagnostics.Write(() => reportFailure(directory, error));
        }

        /// <summary>
        /// Identity is settable because TryResolveDirectory overwrites it with the resolved path.
        /// Parent links form the chain walked by the cycle check.
        /// </summary>
        private sealed class SearchDirectory {
            internal SearchDirectory(string path, string identity, SearchDirectory parent) {
                Path = path;
                Identity = identity;
                Parent = parent;
            }

            internal string Path { get; }
            internal string Identity { get; set; }
            internal SearchDirectory Parent { get; }
        }
    }
