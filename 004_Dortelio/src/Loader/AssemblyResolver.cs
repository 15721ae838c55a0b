/*
 * Hooks AppDomain.AssemblyResolve so that, when the runtime cannot find a managed dependency, the
 * dependency is looked up by simple name as a top-level .dll in an ordered list of directories.
 * Install builds that list once, under a lock, from fixed loader, BepInEx, game and mod roots plus
 * scanned package subfolders, and records each rejected directory with a reason;
 * AddPluginDirectories can append more later. Each change publishes a fresh array snapshot that
 * Resolve and TryFindAssemblyPath read without locking. A lookup tries the requesting assembly's
 * own directory first, then the snapshot in order, and loads the first file whose name, culture
 * and public key token match. CreateState exposes both lists for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace Dortelio.Loader
{
    // Keeps Dortelio's managed helpers, plugin code, and always-visible addon folders resolvable on the hot path.
    internal static class AssemblyResolver
    {
        /// <summary>
        /// TryFindAssemblyPathInDirectory compares against this exact text, so it is the only
        /// exclusion reason that the requesting assembly's own directory may bypass.
        /// </summary>
        private const string ReservedCompanionDirectoryReason = "Reserved Dortelio companion directory is not part of the public loader resolver list.";

        /// <summary>
        /// Guards SearchDirectories, SkippedDirectories, SearchDirectoryKeys and _installed. The
        /// directory builders only run from Install and AddPluginDirectories, which both hold it.
        /// </summary>
        private static readonly object SearchDirectoriesLock = new();
        /// <summary>
        /// An immutable copy of SearchDirectories, republished after each change. It is volatile so
        /// lock-free readers see the newest array, and readers copy the reference once so a
        /// concurrent append cannot change a search partway through.
        /// </summary>
        private static volatile ResolverSearchDirectory[] _searchDirectoriesSnapshot = Array.Empty<ResolverSearchDirectory>();
        /// <summary>
        /// Priority order: earlier entries win, and each entry's Order is its index at insertion.
        /// </summary>
        private static readonly List<ResolverSearchDirectory> SearchDirectories = new();
        private static readonly List<ResolverSkippedDirectory> SkippedDirectories = new();
        /// <summary>
        /// Holds the full, trimmed paths already in SearchDirectories, compared case-insensitively.
        /// A directory reached from two sources therefore keeps only its first, higher-priority
        /// entry, and the duplicate is not recorded as skipped.
        /// </summary>
        private static readonly HashSet<string> SearchDirectoryKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Folder names inside a mod package that are treated as dependency folders. Such a folder
        /// may hold DLLs one nested level deep, and one with a top-level DLL also marks its parent
        /// as a package.
        /// </summary>
        private static readonly HashSet<string> RedLoaderDependencyDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Dependencies",
            "Deps",
            "Lib",
            "Libs",
            "Libraries",
            "Managed",
            "Mods"
        };
        /// <summary>
        /// Used with the slash checks in IsSimpleAssemblyName, so that requestedName + ".dll" is a
        /// single file name directly inside the searched directory.
        /// </summary>
        private static readonly char[] InvalidAssemblyNameCharacters = Path.GetInvalidFileNameChars();

        private static ManualLogSource _log;
        private static bool _installed;

        /// <summary>
        /// Per-thread set of names currently being resolved. [ThreadStatic] runs no initializer on
        /// other threads, so Resolve creates the set lazily.
        /// </summary>
        [ThreadStatic]
        private static HashSet<string> _resolvingNames;

        /// <summary>
        /// Runs once; later calls return without touching the lists or hooking the event again. The
        /// order of the Add calls sets search priority: this assembly's directory, the loader
        /// runtime folders, the BepInEx folders, the game's managed folder, the mod and legacy
        /// roots, and then the scanned subfolders.
        /// </summary>
        internal static void Install(ManualLogSource log)
        {
            int searchDirectoryCount;
            lock (SearchDirectoriesLock)
            {
                if (_installed)
                    return;

                _log = log;
                SearchDirectories.Clear();
                SkippedDirectories.Clear();
                SearchDirectoryKeys.Clear();
                Add("openacai.bridge", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                Add("openacai.runtime", LoaderPaths.RuntimeDirectory);
                Add("openacai.runtime-compatibility", LoaderPaths.RuntimeCompatibilityDirectory);
                Add("openacai.bootstrap-mirror", LoaderPaths.BootstrapMirrorDirectory);
                Add("bepinex.core", Path.Combine(Paths.BepInExRootPath, "core"));
                Add("bepinex.interop", Path.Combine(Paths.BepInExRootPath, "interop"));
                Add("bepinex.unity-libs", Path.Combine(Paths.BepInExRootPath, "unity-libs"));
                Add("unity.managed", Paths.ManagedPath);
                Add("openacai.mods-root", LoaderPaths.ModsDirectory);
                Add("redloader.libs", Path.Combine(Paths.GameRootPath, "Libs"));
                Add("redloader.mods-root", Path.Combine(Paths.GameRootPath, "Mods"));
                Add("redloader.legacy-root", Path.Combine(Paths.GameRootPath, "_RedLoader"));
                Add("redloader.legacy-net6", Path.Combine(Paths.GameRootPath, "_RedLoader", "net6"));
                Add("redloader.legacy-root-altcase", Path.Combine(Paths.GameRootPath, "_Redloader"));
                Add("redloader.legacy-net6-altcase", Path.Combine(Paths.GameRootPath, "_Redloader", "net6"));
                AddSubdirectories("openacai.runtime-subdir", LoaderPaths.RuntimeDirectory, 1);
                AddSubdirectories("openacai.bootstrap-mirror-subdir", LoaderPaths.BootstrapMirrorDirectory, 1);
                AddSubdirectories("openacai.mod-package", LoaderPaths.ModsDirectory, 2);
                AddRedLoaderPackageDirectories(Path.Combine(Paths.GameRootPath, "Mods"));
                _searchDirectoriesSnapshot = SearchDirectories.ToArray();
                searchDirectoryCount = _searchDirectoriesSnapshot.Length;
                // Hooked only after the snapshot is published, so the first resolve already sees
                // the full list.
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                _installed = true;
            }

            // Logged after the lock is released, using the count captured inside it.
            log?.LogDebug($"Dortelio assembly resolver installed with {searchDirectoryCount} search directories.");
        }

        /// <summary>
        /// Appends directories after Install at the lowest priority, labelled
        /// "bepinex.dynamic-plugin". Invalid, missing, excluded and duplicate entries are handled
        /// as in Add. Later resolves read the republished snapshot.
        /// </summary>
        internal static void AddPluginDirectories(IEnumerable<string> directories)
        {
            lock (SearchDirectoriesLock)
            {
                foreach (var directory in directories)
                    Add("bepinex.dynamic-plugin", directory);
                _searchDirectoriesSnapshot = SearchDirectories.ToArray();
            }
        }

        /// <summary>
        /// Returns the paths alone, in priority order, from the current snapshot. No lock is needed
        /// because the array is never mutated.
        /// </summary>
        internal static string[] SearchDirectoriesSnapshot()
        {
            return _searchDirectoriesSnapshot.Select(entry => entry.Path).ToArray();
        }

        /// <summary>
        /// Finds, without loading, the file the resolver would choose for a simple name: the
        /// requesting directory first, with reserved companion directories allowed there, then the
        /// snapshot. No culture or token is requested, so only the file's assembly name is checked;
        /// source reports which entry matched.
        /// </summary>
        internal static bool TryFindAssemblyPath(string requestedName, string requestingDirectory, out string path, out string source)
        {
            var snapshot = _searchDirectoriesSnapshot;
            path = null;
            source = null;
            if (!IsSimpleAssemblyName(requestedName))
                return false;

            if (!string.IsNullOrWhiteSpace(requestingDirectory) && TryFindAssemblyPathInDirectory(requestingDirectory, "requesting-assembly", requestedName, true, out path, out source))
                return true;

            foreach (var directory in snapshot)
            {
                if (TryFindAssemblyPathInDirectory(directory.Path, directory.Source, requestedName, false, out path, out source))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an anonymous diagnostics object under the lock so the counts and lists agree.
        /// compatibilityDirectories are listed whether or not they exist or were accepted.
        /// </summary>
        internal static object CreateState()
        {
            lock (SearchDirectoriesLock)
            {
                return new
                {
                    schemaVersion = 1,
                    installed = _installed,
                    owner = "Dortelio Loader",
                    runtimeDirectory = LoaderPaths.RuntimeDirectory,
                    modsDirectory = LoaderPaths.ModsDirectory,
                    compatibilityDirectories = new[]
                    {
                        Path.Combine(Paths.GameRootPath, "Mods"),
                        Path.Combine(Paths.GameRootPath, "Libs"),
                        LoaderPaths.BootstrapMirrorDirectory,
                        Paths.PluginPath
                    },
                    searchDirectoryCount = SearchDirectories.Count,
                    searchDirectories = SearchDirectories.Select(entry => entry.CreateState()).ToArray(),
                    skippedDirectoryCount = SkippedDirectories.Count,
                    skippedDirectories = SkippedDirectories.Select(entry => entry.CreateState()).ToArray()
                };
            }
        }

        /// <summary>
        /// Normalises path to a full path without a trailing separator. It accepts the path only if
        /// it exists, has no exclusion reason and is not already listed. Each rejection except a
        /// duplicate goes into SkippedDirectories with a reason code (invalid-path, missing or
        /// excluded). Returns true only when a new entry was appended.
        /// </summary>
        private static bool Add(string source, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string fullPath;
            try
            {
                // Trimming the separator lets "X\Mods\" and "X\Mods" share one key.
                fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            }
            catch (Exception error)
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(path, source, "invalid-path", error.Message));
                return false;
            }

            if (!Directory.Exists(fullPath))
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(fullPath, source, "missing", "Directory does not exist."));
                return false;
            }

            var exclusionReason = GetResolverPathExclusionReason(fullPath);
            if (!string.IsNullOrWhiteSpace(exclusionReason))
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(fullPath, source, "excluded", exclusionReason));
                return false;
            }

            if (SearchDirectoryKeys.Add(fullPath))
            {
                SearchDirectories.Add(new ResolverSearchDirectory(SearchDirectories.Count, source, fullPath));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the subfolders of root down to maxDepth levels, but not root itself. With maxDepth
        /// 2 and the tree Mods/A/lib, it adds Mods/A and then Mods/A/lib; a maxDepth of zero or
        /// less adds nothing.
        /// </summary>
        private static void AddSubdirectories(string source, string root, int maxDepth)
        {
            if (string.IsNullOrWhiteSpace(root) || maxDepth <= 0)
                return;

            string fullRoot;
            try { fullRoot = Path.GetFullPath(root); }
            catch (Exception error)
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(root, source, "invalid-path", error.Message));
                return;
            }

            if (!Directory.Exists(fullRoot))
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(fullRoot, source, "missing", "Directory does not exist."));
                return;
            }

            var exclusionReason = GetResolverPathExclusionReason(fullRoot);
            if (!string.IsNullOrWhiteSpace(exclusionReason))
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(fullRoot, source, "excluded", exclusionReason));
                return;
            }

            foreach (var directory in EnumerateDirectoriesSafe(fullRoot, source))
            {
                Add(source, directory);
                // Descends only into children without an exclusion reason, so nothing under a
                // disabled or build-output folder is scanned. Add has already logged such a child
                // itself as excluded.
                if (maxDepth > 1 && string.IsNullOrWhiteSpace(GetResolverPathExclusionReason(directory)))
                    AddSubdirectories(source, directory, maxDepth - 1);
            }
        }

        // Let managed helpers prefer the same mod folder as their owned native payload.
        private static void AddRedLoaderPackageDirectories(string root)
        {
            if (string.IsNullOrWhiteSpace(root))
                return;

            string fullRoot;
            try { fullRoot = Path.GetFullPath(root); }
            catch (Exception error)
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(root, "redloader.mod-package", "invalid-path", error.Message));
                return;
            }

            if (!Directory.Exists(fullRoot))
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(fullRoot, "redloader.mod-package", "missing", "Directory does not exist."));
                return;
            }

            // Each immediate child of the game's Mods folder is judged as a package on its own.
            foreach (var packageDirectory in EnumerateDirectoriesSafe(fullRoot, "redloader.mod-package"))
                AddRedLoaderPackageDirectory(packageDirectory);
        }

        /// <summary>
        /// Excluded folders are passed to Add only so they appear in SkippedDirectories as
        /// excluded; Add then rejects them. A folder that does not look like a package is logged as
        /// non-package. Otherwise the package folder and its dependency folders are added.
        /// </summary>
        private static void AddRedLoaderPackageDirectory(string packageDirectory)
        {
            if (!string.IsNullOrWhiteSpace(GetResolverPathExclusionReason(packageDirectory)))
            {
                Add("redloader.mod-package", packageDirectory);
                return;
            }

            if (!IsLikelyRedLoaderPackageDirectory(packageDirectory))
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(
                    SafeFullPath(packageDirectory),
                    "redloader.mod-package",
                    "non-package",
                    "No RedLoader manifest or assembly-shaped dependency folder was detected."));
                return;
            }

            Add("redloader.mod-package", packageDirectory);
            AddRedLoaderDependencyDirectories(packageDirectory);
        }

        /// <summary>
        /// Scans the package's immediate subfolders. A subfolder named in
        /// RedLoaderDependencyDirectoryNames is added if it has a DLL directly inside, and so is
        /// each of its own subfolders that has one. Any other subfolder is added only if it holds a
        /// DLL itself, and it is not descended into. For example, Pkg/Libs/x64/a.dll adds
        /// Pkg/Libs/x64, but Pkg/Other/x64/a.dll adds nothing.
        /// </summary>
        private static void AddRedLoaderDependencyDirectories(string packageDirectory)
        {
            foreach (var directory in EnumerateDirectoriesSafe(packageDirectory, "redloader.mod-dependency"))
            {
                if (!string.IsNullOrWhiteSpace(GetResolverPathExclusionReason(directory)))
                {
                    Add("redloader.mod-dependency", directory);
                    continue;
                }

                var name = Path.GetFileName(directory);
                if (!RedLoaderDependencyDirectoryNames.Contains(name))
                {
                    if (HasTopLevelDll(directory))
                        Add("redloader.mod-dependency", directory);
                    continue;
                }

                if (HasTopLevelDll(directory))
                    Add("redloader.mod-dependency", directory);

                // Match RedLoader's own dependency scan: dependency folders can
                // contain one more level of folders. We deliberately stop there.
                foreach (var nestedDirectory in EnumerateDirectoriesSafe(directory, "redloader.mod-dependency"))
                {
                    if (HasTopLevelDll(nestedDirectory))
                        Add("redloader.mod-dependency", nestedDirectory);
                }
            }
        }

        /// <summary>
        /// A folder counts as a package if it has manifest.json, a top-level DLL, or a
        /// dependency-named subfolder with a top-level DLL. A DLL found only deeper than that is
        /// not enough.
        /// </summary>
        private static bool IsLikelyRedLoaderPackageDirectory(string packageDirectory)
        {
            if (File.Exists(Path.Combine(packageDirectory, "manifest.json")))
                return true;

            if (HasTopLevelDll(packageDirectory))
                return true;

            foreach (var directory in EnumerateDirectoriesSafe(packageDirectory, "redloader.mod-package"))
            {
                if (RedLoaderDependencyDirectoryNames.Contains(Path.GetFileName(directory)) && HasTopLevelDll(directory))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only for an existing directory with at least one *.dll directly inside. A failure
        /// counts as no DLL and is logged under the "redloader.mod-package" source, whichever
        /// caller asked.
        /// </summary>
        private static bool HasTopLevelDll(string directory)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(directory) &&
                       Directory.Exists(directory) &&
                       Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly).Any();
            }
            catch (Exception error)
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(SafeFullPath(directory), "redloader.mod-package", "enumeration-failed", error.Message));
                return false;
            }
        }

        /// <summary>
        /// Materialises the immediate subfolders and sorts them case-insensitively inside the try.
        /// Enumeration errors therefore surface here rather than in the caller's loop, and scan
        /// order, and with it search priority, does not depend on file-system order. On failure it
        /// logs the error and returns an empty list.
        /// </summary>
        private static IEnumerable<string> EnumerateDirectoriesSafe(string directory, string source)
        {
            try { return Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray(); }
            catch (Exception error)
            {
                SkippedDirectories.Add(new ResolverSkippedDirectory(SafeFullPath(directory), source, "enumeration-failed", error.Message));
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Gives a best-effort full path for log entries: null for blank input, and the raw input
        /// if it cannot be normalised.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path); }
            catch { return path; }
        }

        /// <summary>
        /// Checks every separator-split segment of the path. A _Disabled segment, a native-history
        /// segment, a pending segment directly under Runtime, or a .vs, .git, bin or obj segment
        /// returns its reason at once. A reserved companion name only records a reason, which is
        /// returned if no later segment matches one of those. For example, ...\Runtime\pending\x is
        /// excluded as a queued change, while ...\OpenACAIAdmin\bin returns the build-output
        /// reason. Null means the path is usable.
        /// </summary>
        private static string GetResolverPathExclusionReason(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            string reservedReason = null;
            string parent = null;
            foreach (var segment in path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }))
            {
                if (string.Equals(segment, "_Disabled", StringComparison.OrdinalIgnoreCase))
                    return "Disabled mod/plugin directory.";

                if (string.Equals(segment, "native-history", StringComparison.OrdinalIgnoreCase) ||
                    (string.Equals(segment, "pending", StringComparison.OrdinalIgnoreCase) && string.Equals(parent, "Runtime", StringComparison.OrdinalIgnoreCase)))
                {
                    return "Native installer history or queued change.";
                }

                // Updated after the pending check, so that check sees the previous segment rather
                // than the current one.
                parent = segment;

                if (string.Equals(segment, ".vs", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(segment, ".git", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(segment, "bin", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(segment, "obj", StringComparison.OrdinalIgnoreCase))
                {
                    return "Development metadata/build output directory.";
                }

                if (string.Equals(segment, "OpenACAIAdminTool", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(segment, "OpenACAIAdmin", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(segment, "OpenACAIAntiCheat", StringComparison.OrdinalIgnoreCase))
                {
                    reservedReason = ReservedCompanionDirectoryReason;
                }
            }

            return reservedReason;
        }

        /// <summary>
        /// Handler for AppDomain.AssemblyResolve. Returning null leaves the request to other
        /// handlers or to the load failure the runtime reports.
        /// </summary>
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var snapshot = _searchDirectoriesSnapshot;
            AssemblyName requestedIdentity;
            try
            {
                requestedIdentity = new AssemblyName(args.Name);
            }
            catch
            {
                // A display name that cannot be parsed is declined rather than letting the
                // exception escape the event.
                return null;
            }

            var requestedName = requestedIdentity.Name;
            if (!IsSimpleAssemblyName(requestedName))
                return null;

            // An already loaded assembly with a matching name, culture and token is returned
            // first, so a second copy is not loaded from disk. Version is not compared.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (MatchesRequestedIdentity(requestedIdentity, loaded.GetName()))
                    return loaded;
            }

            // Guards against re-entry: if loading this name triggers another resolve for the same
            // name on this thread, the inner call returns null instead of recursing. The finally
            // clears the mark even when loading throws.
            _resolvingNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!_resolvingNames.Add(requestedName))
                return null;

            try
            {
                return ResolveFromDirectories(requestedIdentity, args.RequestingAssembly, snapshot);
            }
            finally
            {
                _resolvingNames.Remove(requestedName);
            }
        }

        private static Assembly ResolveFromDirectories(AssemblyName requestedIdentity, Assembly requestingAssembly, ResolverSearchDirectory[] directories)
        {
            // Mods and runtime helpers that ship their own native piece often
            // need the directory that asked for the dependency before falling
            // back to the broader mirror/runtime directories.
            var requestingDirectory = SafeAssemblyDirectory(requestingAssembly);
            if (!string.IsNullOrWhiteSpace(requestingDirectory))
            {
                // Passing true lets a reserved companion directory serve its own assemblies; every
                // other exclusion still applies.
                var local = TryLoadFromDirectory(requestingDirectory, "requesting-assembly", requestedIdentity, true);
                if (local != null)
                    return local;
            }

            // Snapshot order decides priority: the first match is loaded, and later directories
            // are not consulted.
            foreach (var directory in directories)
            {
                var loaded = TryLoadFromDirectory(directory.Path, directory.Source, requestedIdentity);
                if (loaded != null)
                    return loaded;
            }

            return null;
        }

        /// <summary>
        /// Looks for a matching file and loads it with Assembly.LoadFrom. A failed load is logged
        /// and returns null, so the caller moves on to the next directory.
        /// </summary>
        private static Assembly TryLoadFromDirectory(string directory, string source, AssemblyName requestedIdentity, bool allowReservedOpenAcaiDirectory = false)
        {
            if (!TryFindAssemblyPathInDirectory(directory, source, requestedIdentity.Name, allowReservedOpenAcaiDirectory, out var candidate, out _, requestedIdentity))
                return null;

            try
            {
                return Assembly.LoadFrom(candidate);
            }
            catch (Exception error)
            {
                _log?.LogWarning($"Failed to load dependency '{requestedIdentity.Name}' from '{candidate}' ({source}): {error.Message}");
                return null;
            }
        }

        /// <summary>
        /// Accepts a directory only if its normalised path has no exclusion reason, or has only the
        /// reserved-companion reason while allowReservedOpenAcaiDirectory is set. The only
        /// candidate is &lt;directory&gt;\&lt;requestedName&gt;.dll. Its metadata name must equal
        /// requestedName, ignoring case, and when requestedIdentity is given its culture and public
        /// key token must match too. Any I/O or metadata error returns false, and a blank source is
        /// reported as "resolver".
        /// </summary>
        private static bool TryFindAssemblyPathInDirectory(string directory, string source, string requestedName, bool allowReservedOpenAcaiDirectory, out string path, out string resolvedSource, AssemblyName requestedIdentity = null)
        {
            path = null;
            resolvedSource = null;
            if (string.IsNullOrWhiteSpace(directory) || !IsSimpleAssemblyName(requestedName))
                return false;

            try { directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)); }
            catch (Exception) { return false; }

            var exclusionReason = GetResolverPathExclusionReason(directory);
            if (!string.IsNullOrWhiteSpace(exclusionReason) &&
                (!allowReservedOpenAcaiDirectory || exclusionReason != ReservedCompanionDirectoryReason))
            {
                return false;
            }

            string candidate;
            try
            {
                candidate = Path.Combine(directory, requestedName + ".dll");
                if (!File.Exists(candidate))
                    return false;

                // Reads the assembly name from the file's metadata without loading the file into
                // the domain.
                var candidateIdentity = AssemblyName.GetAssemblyName(candidate);
                if (!string.Equals(candidateIdentity.Name, requestedName, StringComparison.OrdinalIgnoreCase) ||
                    (requestedIdentity != null && !MatchesRequestedIdentity(requestedIdentity, candidateIdentity)))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            path = candidate;
            resolvedSource = string.IsNullOrWhiteSpace(source) ? "resolver" : source;
            return true;
        }

        /// <summary>
        /// Rejects blank names and names containing characters invalid in file names or either
        /// slash.
        /// </summary>
        private static bool IsSimpleAssemblyName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                   name.IndexOfAny(InvalidAssemblyNameCharacters) < 0 &&
                   name.IndexOf('/') < 0 &&
                   name.IndexOf('\\') < 0;
        }

        /// <summary>
        /// Compares name and culture case-insensitively, treating a null culture as the neutral "",
        /// and compares public key tokens byte by byte, treating null as an empty token. Version is
        /// ignored, so a request for version 2.0 accepts a 1.0 file with the same name, culture and
        /// token.
        /// </summary>
        private static bool MatchesRequestedIdentity(AssemblyName requested, AssemblyName candidate)
        {
            if (!string.Equals(requested.Name, candidate.Name, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(requested.CultureName ?? "", candidate.CultureName ?? "", StringComparison.OrdinalIgnoreCase))
                return false;

            var requestedToken = requested.GetPublicKeyToken() ?? Array.Empty<byte>();
            var candidateToken = candidate.GetPublicKeyToken() ?? Array.Empty<byte>();
            return requestedToken.AsSpan().SequenceEqual(candidateToken);
        }

        /// <summary>
        /// Returns the directory of an assembly's file, or null for a null assembly, an empty
        /// Location, or any exception.
        /// </summary>
        private static string SafeAssemblyDirectory(Assembly assembly)
        {
            try
            {
                var location = assembly?.Location;
                return string.IsNullOrWhiteSpace(location) ? null : Path.GetDirectoryName(location);
            }
            catch { return null; }
        }

        /// <summary>
        /// One accepted search directory; Order is its index in SearchDirectories at the time it
        /// was inserted.
        /// </summary>
        private sealed class ResolverSearchDirectory
        {
            internal ResolverSearchDirectory(int order, string source, string path)
            {
                Order = order;
                Source = source;
                Path = path;
            }

            internal int Order { get; }
            internal string Source { get; }
            internal string Path { get; }

            internal object CreateState() => new
            {
                order = Order,
                source = Source,
                path = Path
            };
        }

        /// <summary>
        /// One rejected directory. Reason is a short code such as missing, excluded, non-package or
        /// enumeration-failed, and Detail is the message or exception text.
        /// </summary>
        private sealed class ResolverSkippedDirectory
        {
            internal ResolverSkippedDirectory(string path, string source, string reason, string detail)
            {
                Path = path;
                Source = source;
                Reason = reason;
                Detail = detail;
            }

            internal string Path { get; }
            internal string Source { get; }
            internal string Reason { get; }
            internal string Detail { get; }

            internal object CreateState() => new
            {
                source = Source,
                path = Path,
                reason = Reason,
                detail = Detail
            };
        }
    }
}
