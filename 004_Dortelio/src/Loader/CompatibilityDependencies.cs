/*
 * Checks whether four assemblies that older RedLoader and SonsSdk mods depend on are shipped in
 * both the runtime compatibility directory and the bootstrap mirror, at or above a baseline
 * version, and whether an older copy is already loaded in the process. Refresh runs Probe, which
 * scans the loaded assemblies once, then reads each descriptor's two files and folds the results
 * into per-dependency entries and one combined warning list. The resulting immutable snapshot is
 * stored under a lock and published through Modding.SetService. Every read-only property returns
 * that stored snapshot and never probes on its own. Until the first Refresh, readers see an empty
 * Unknown snapshot with all flags false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dortelio.Loader
{
    public static class CompatibilityDependencies
    {
        /// <summary>
        /// Key under which Refresh publishes each new snapshot; it is also stamped into the
        /// snapshot itself.
        /// </summary>
        public const string ServiceKey = "solmerel.loader.compatibilityDependencies";

        /// <summary>
        /// Guards only reads and writes of LastSnapshot; probing itself runs outside the lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Fixed list that drives every probe. FindLoadedAssemblies keys a case-insensitive
        /// dictionary by these assembly names, so two entries whose names differ only by case would
        /// make ToDictionary throw.
        /// </summary>
        private static readonly DependencyDescriptor[] RequiredDependencies = new[]
        {
            new DependencyDescriptor("Tomlet", "Tomlet.dll", new Version(5, 4, 0, 0), "Legacy RedLoader TOML config files"),
            new DependencyDescriptor("SemanticVersioning", "SemanticVersioning.dll", new Version(3, 0, 0, 0), "Legacy RedLoader metadata and version APIs"),
            new DependencyDescriptor("Alt.Json", "Alt.Json.dll", new Version(1, 0, 0, 0), "RedLoader/SonsSdk manifest and SDK helper APIs"),
            new DependencyDescriptor("GLTF", "GLTF.dll", new Version(0, 8, 6, 0), "SonsSdk asset helper APIs")
        };

        /// <summary>
        /// Replaced wholesale by Refresh; it starts as an Unknown snapshot so readers never get
        /// null.
        /// </summary>
        private static CompatibilityDependencySnapshot LastSnapshot =
            CompatibilityDependencySnapshot.Unknown(ServiceKey);

        public static CompatibilityDependencySnapshot Snapshot
        {
            // Returns the last stored snapshot, not a fresh probe; call Refresh to update it.
            get { return CreateState(); }
        }

        public static bool Ready
        {
            // Ready, Entries and Warnings each read the snapshot separately, so a Refresh between
            // two reads can make them describe different probes; read Snapshot once to get a
            // consistent view.
            get { return Snapshot.AllReady; }
        }

        public static IReadOnlyCollection<CompatibilityDependencyEntry> Entries
        {
            get { return Snapshot.Dependencies; }
        }

        public static IReadOnlyCollection<string> Warnings
        {
            get { return Snapshot.Warnings; }
        }

        /// <summary>
        /// Probes first and takes the lock only to swap the reference, so concurrent callers may
        /// probe in parallel, and the last one to store wins the field.
        /// </summary>
        public static CompatibilityDependencySnapshot Refresh()
        {
            CompatibilityDependencySnapshot snapshot = Probe();
            lock (SyncRoot)
            {
                LastSnapshot = snapshot;
            }

            // Publishes the instance just stored, so service consumers and Snapshot see the same
            // data until the next Refresh.
            Modding.SetService(ServiceKey, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Startup path: refreshes, then forwards each snapshot warning, in order, to the callback.
        /// A null callback still refreshes and publishes but reports nothing.
        /// </summary>
        internal static CompatibilityDependencySnapshot Publish(Action<string> addStartupWarning)
        {
            CompatibilityDependencySnapshot snapshot = Refresh();
            foreach (string warning in snapshot.Warnings)
            {
                if (addStartupWarning != null)
                {
                    addStartupWarning(warning);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// The lock pairs with the write in Refresh, so the reference is read consistently.
        /// </summary>
        internal static CompatibilityDependencySnapshot CreateState()
        {
            lock (SyncRoot)
            {
                return LastSnapshot;
            }
        }

        /// <summary>
        /// Builds one snapshot. It looks up loaded assemblies first, then makes one entry per
        /// descriptor in list order, with enumeration warnings placed ahead of per-dependency
        /// warnings.
        /// </summary>
        private static CompatibilityDependencySnapshot Probe()
        {
            List<string> warnings = new List<string>();
            Dictionary<string, LoadedDependencyAssembly> loadedAssemblies =
                FindLoadedAssemblies(warnings);

            CompatibilityDependencyEntry[] entries = RequiredDependencies
                .Select(delegate (DependencyDescriptor descriptor)
                {
                    // The indexer cannot miss, because FindLoadedAssemblies seeds a key for every
                    // descriptor, with null meaning not loaded.
                    return ProbeDependency(descriptor, loadedAssemblies[descriptor.AssemblyName]);
                })
                .ToArray();

            warnings.AddRange(entries.SelectMany(delegate (CompatibilityDependencyEntry dependency)
            {
                return dependency.Warnings;
            }));

            // With the four fixed descriptors, allPackaged is true only if every dependency has
            // both files, and allReady only if both files also reach the baseline.
            bool allPackaged = entries.All(delegate (CompatibilityDependencyEntry dependency) { return dependency.Packaged; });
            bool allReady = entries.All(delegate (CompatibilityDependencyEntry dependency) { return dependency.Ready; });
            // The timestamp is UTC, written in the round-trip "O" format.
            return new CompatibilityDependencySnapshot(
                ServiceKey,
                DateTimeOffset.UtcNow.ToString("O"),
                LoaderPaths.RuntimeCompatibilityDirectory,
                LoaderPaths.BootstrapMirrorDirectory,
                allPackaged,
                allReady,
                entries,
                warnings);
        }

        /// <summary>
        /// Combines the two packaged files and any loaded copy into one entry. Only the files
        /// decide Ready: both must exist and both must reach RequiredVersion. The loaded copy feeds
        /// only Present, BestVersion and the binding-conflict flag.
        /// </summary>
        private static CompatibilityDependencyEntry ProbeDependency(
            DependencyDescriptor descriptor,
            LoadedDependencyAssembly loaded)
        {
            string runtimePath = Path.Combine(
                LoaderPaths.RuntimeCompatibilityDirectory,
                descriptor.FileName);
            string mirrorPath = Path.Combine(
                LoaderPaths.BootstrapMirrorDirectory,
                descriptor.FileName);
            ProbedDependencyFile runtimeFile = ProbeFile(runtimePath, descriptor.AssemblyName);
            ProbedDependencyFile mirrorFile = ProbeFile(mirrorPath, descriptor.AssemblyName);

            string loadedPath = loaded == null ? null : loaded.Path;
            Version loadedVersion = loaded == null ? null : loaded.Version;
            Version packagedVersion = MaxVersion(runtimeFile.BestVersion, mirrorFile.BestVersion);
            Version bestVersion = MaxVersion(packagedVersion, loadedVersion);
            bool present = runtimeFile.Present || mirrorFile.Present || loaded != null;
            bool packaged = runtimeFile.Present && mirrorFile.Present;
            bool meetsBaseline = MeetsBaseline(runtimeFile.BestVersion, descriptor.RequiredVersion) &&
                                 MeetsBaseline(mirrorFile.BestVersion, descriptor.RequiredVersion);
            bool loadedMeetsBaseline = loaded != null &&
                                       MeetsBaseline(loadedVersion, descriptor.RequiredVersion);
            // Set when both packaged files are good but a loaded copy is below the baseline or has
            // no known version, meaning the older assembly is already in the process.
            bool bindingConflict = loaded != null && !loadedMeetsBaseline && meetsBaseline;
            bool ready = packaged && meetsBaseline;
            List<string> warnings = new List<string>();
            AddFileWarnings(warnings, descriptor, runtimeFile, "runtime compatibility directory");
            AddFileWarnings(warnings, descriptor, mirrorFile, "bootstrap mirror");
            string bindingDetail = bindingConflict
                ? descriptor.FileName + " is packaged at the Dortelio baseline, but an older loaded assembly is already present from " + loadedPath + "."
                : null;
            // Detail reflects only Ready; the specific cause is in the per-file warnings.
            string detail = ready
                ? descriptor.FileName + " is packaged for Dortelio compatibility."
                : descriptor.FileName + " is not fully packaged with the expected assembly identity and version in both runtime roots.";

            return new CompatibilityDependencyEntry(
                descriptor.AssemblyName,
                descriptor.FileName,
                descriptor.Purpose,
                VersionToString(descriptor.RequiredVersion),
                present,
                packaged,
                meetsBaseline,
                ready,
                runtimeFile.Path,
                runtimeFile.Present,
                VersionToString(runtimeFile.BestVersion),
                mirrorFile.Path,
                mirrorFile.Present,
                VersionToString(mirrorFile.BestVersion),
                loadedPath,
                loaded != null,
                VersionToString(loadedVersion),
                VersionToString(bestVersion),
                detail,
                loadedMeetsBaseline,
                bindingConflict,
                bindingDetail,
                warnings);
        }

        /// <summary>
        /// A missing file yields one warning and stops. A read issue yields a warning and stops if
        /// no version was recovered; otherwise the version check still runs.
        /// </summary>
        private static void AddFileWarnings(
            List<string> warnings,
            DependencyDescriptor descriptor,
            ProbedDependencyFile file,
            string location)
        {
            if (!file.Present)
            {
                warnings.Add("Dortelio compatibility dependency is missing from the " + location +
                             ": " + descriptor.FileName + ".");
                return;
            }

            if (file.Issue != null)
            {
                warnings.Add("Dortelio compatibility dependency metadata issue at '" + file.Path + "': " + file.Issue);
                // A name mismatch, or a failed read before any version was found, leaves
                // BestVersion null; stopping here avoids also reporting the file as below the
                // baseline.
                if (file.BestVersion == null)
                {
                    return;
                }
            }

            if (!MeetsBaseline(file.BestVersion, descriptor.RequiredVersion))
            {
                warnings.Add("Dortelio compatibility dependency is below the expected version in the " + location +
                             ": " + descriptor.AssemblyName + " " +
                             (file.BestVersion == null ? "unknown" : VersionToString(file.BestVersion)) +
                             " < " + VersionToString(descriptor.RequiredVersion) + ".");
            }
        }

        /// <summary>
        /// Sets Present to true as soon as the file exists, even if reading it fails, so
        /// AddFileWarnings reports a read problem rather than a missing file.
        /// </summary>
        private static ProbedDependencyFile ProbeFile(string path, string assemblyName)
        {
            Version assemblyVersion = null;
            string productVersion = null;
            string fileVersion = null;
            string issue = null;
            bool present = false;

            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    present = true;
                    AssemblyName metadata = AssemblyName.GetAssemblyName(path);
                    // Identity check: a file with the right file name but a different assembly
                    // name returns with no version, so it can never meet the baseline.
                    if (!string.Equals(metadata.Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new ProbedDependencyFile(
                            path,
                            true,
                            null,
                            "Expected assembly '" + assemblyName + "', found '" + metadata.Name + "'.");
                    }

                    assemblyVersion = metadata.Version;
                    // The assembly version is captured before this call, so if reading the file
                    // version info throws, the fallback below still uses it.
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                    productVersion = info.ProductVersion;
                    fileVersion = info.FileVersion;
                }
            }
            catch (Exception exception)
            {
                // Only the exception type name is kept in the issue text.
                issue = "The dependency metadata could not be read (" + exception.GetType().Name + ").";
            }

            Version bestVersion = ParseVersion(productVersion) ??
                                  ParseVersion(fileVersion) ??
                                  NormalizeVersion(assemblyVersion);
            return new ProbedDependencyFile(path, present, bestVersion, issue);
        }

        /// <summary>
        /// Maps each required name to the first loaded assembly with that name, or to null.
        /// </summary>
        private static Dictionary<string, LoadedDependencyAssembly> FindLoadedAssemblies(List<string> warnings)
        {
            Dictionary<string, LoadedDependencyAssembly> loaded = RequiredDependencies.ToDictionary(
                delegate (DependencyDescriptor descriptor) { return descriptor.AssemblyName; },
                delegate (DependencyDescriptor _) { return (LoadedDependencyAssembly)null; },
                StringComparer.OrdinalIgnoreCase);
            // Names are compared case-insensitively, matching the name comparison in ProbeFile.
            Assembly[] assemblies;

            try
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            catch (Exception exception)
            {
                warnings.Add("Dortelio could not enumerate loaded compatibility dependencies (" + exception.GetType().Name + ").");
                // Returns all-null entries, so every dependency is reported as not loaded.
                return loaded;
            }

            int remaining = loaded.Count;
            foreach (Assembly assembly in assemblies)
            {
                try
                {
                    AssemblyName name = assembly.GetName();
                    LoadedDependencyAssembly existing;
                    // The existing == null test keeps the first match when the same name is loaded
                    // more than once.
                    if (!string.IsNullOrEmpty(name.Name) && loaded.TryGetValue(name.Name, out existing) && existing == null)
                    {
                        loaded[name.Name] = new LoadedDependencyAssembly(
                            SafeAssemblyLocation(assembly),
                            NormalizeVersion(name.Version));
                        // Stops scanning once every required name has been found.
                        remaining--;
                        if (remaining == 0)
                        {
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An assembly that fails to inspect is reported and skipped, and the scan
                    // continues.
                    warnings.Add("Dortelio could not inspect a loaded assembly for compatibility dependencies (" + exception.GetType().Name + ").");
                }
            }

            return loaded;
        }

        /// <summary>
        /// Returns null for assemblies without a file location, such as those loaded from bytes,
        /// which report an empty Location. It also returns null when reading Location throws.
        /// </summary>
        private static string SafeAssemblyLocation(Assembly assembly)
        {
            try
            {
                string location = assembly == null ? null : assembly.Location;
                return string.IsNullOrWhiteSpace(location) ? null : location;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Normalizes each version before comparing and ignores nulls; returns null if every input
        /// is null.
        /// </summary>
        private static Version MaxVersion(params Version[] versions)
        {
            Version max = null;
            foreach (Version version in versions)
            {
                Version normalized = NormalizeVersion(version);
                if (normalized == null)
                {
                    continue;
                }
                if (max == null || normalized.CompareTo(max) > 0)
                {
                    max = normalized;
                }
            }
            return max;
        }

        /// <summary>
        /// False when either side is null, so an unknown version never passes.
        /// </summary>
        private static bool MeetsBaseline(Version version, Version requiredVersion)
        {
            Version normalized = NormalizeVersion(version);
            Version required = NormalizeVersion(requiredVersion);
            return normalized != null && required != null && normalized.CompareTo(required) >= 0;
        }

        /// <summary>
        /// Skips any leading characters that are neither digits nor dots, then parses the first run
        /// of digits and dots. Example: "v5.4.0+build" skips 'v', stops at '+', parses "5.4.0" and
        /// normalizes it to 5.4.0.0. Text with no digits gives an empty span and null. A lone "5"
        /// fails Version.TryParse, which needs at least two components.
        /// </summary>
        private static Version ParseVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            int start = 0;
            while (start < value.Length && !char.IsDigit(value[start]) && value[start] != '.')
            {
                start++;
            }

            int end = start;
            while (end < value.Length && (char.IsDigit(value[end]) || value[end] == '.'))
            {
                end++;
            }

            Version parsed;
            // Trimming dots lets runs such as "5.4." or ".5.4" parse; a leading or trailing
            // separator would otherwise fail.
            if (!Version.TryParse(value.AsSpan(start, end - start).Trim('.'), out parsed))
            {
                return null;
            }

            return NormalizeVersion(parsed);
        }

        private static Version NormalizeVersion(Version version)
        {
            if (version == null || (version.Build >= 0 && version.Revision >= 0))
            {
                return version;
            }

            return new Version(
                Math.Max(version.Major, 0),
                Math.Max(version.Minor, 0),
                Math.Max(version.Build, 0),
                Math.Max(version.Revision, 0));
        }

        private static string VersionToString(Version version)
        {
            Version normalized = NormalizeVersion(version);
            return normalized == null ? null : normalized.ToString();
        }

        /// <summary>
        /// Static description of one required dependency: assembly name, file name in both
        /// directories, baseline version and a readable purpose.
        /// </summary>
        private sealed class DependencyDescriptor
        {
            internal DependencyDescriptor(string assemblyName, string fileName, Version requiredVersion, string purpose)
            {
                AssemblyName = assemblyName;
                FileName = fileName;
                RequiredVersion = requiredVersion;
                Purpose = purpose;
            }

            internal string AssemblyName { get; }
            internal string FileName { get; }
            internal Version RequiredVersion { get; }
            internal string Purpose { get; }
        }

        /// <summary>
        /// Result of reading one file; Path is kept even when the file is absent.
        /// </summary>
        private sealed class ProbedDependencyFile
        {
            internal ProbedDependencyFile(string path, bool present, Version bestVersion, string issue)
            {
                Path = path;
                Present = present;
                BestVersion = bestVersion;
                Issue = issue;
            }

            internal string Path { get; }
            internal bool Present { get; }
            internal Version BestVersion { get; }
            internal string Issue { get; }
        }

        /// <summary>
        /// A copy found loaded in the current AppDomain; Path is null when no file location is
        /// available.
        /// </summary>
        private sealed class LoadedDependencyAssembly
        {
            internal LoadedDependencyAssembly(string path, Version version)
            {
                Path = path;
                Version = version;
            }

            internal string Path { get; }
            internal Version Version { get; }
        }
    }

    /// <summary>
    /// Immutable result of one probe. The constructor copies both collections into read-only
    /// arrays, treats null as empty, and computes the counts from them up front.
    /// </summary>
    public sealed class CompatibilityDependencySnapshot
    {
        internal CompatibilityDependencySnapshot(
            string serviceKey,
            string generatedUtc,
            string runtimeCompatibilityDirectory,
            string bootstrapMirrorDirectory,
            bool allPackaged,
            bool allReady,
            IReadOnlyCollection<CompatibilityDependencyEntry> dependencies,
            IReadOnlyCollection<string> warnings)
        {
            ServiceKey = serviceKey;
            GeneratedUtc = generatedUtc;
            RuntimeCompatibilityDirectory = runtimeCompatibilityDirectory;
            BootstrapMirrorDirectory = bootstrapMirrorDirectory;
            AllPackaged = allPackaged;
            AllReady = allReady;
            Dependencies = Array.AsReadOnly((dependencies ?? Array.Empty<CompatibilityDependencyEntry>()).ToArray());
            Warnings = Array.AsReadOnly((warnings ?? Array.Empty<string>()).ToArray());
            DependencyCount = Dependencies.Count;
            ReadyDependencyCount = Dependencies.Count(delegate (CompatibilityDependencyEntry dependency) { return dependency.Ready; });
            PackagedDependencyCount = Dependencies.Count(delegate (CompatibilityDependencyEntry dependency) { return dependency.Packaged; });
            WarningCount = Warnings.Count;
            BindingConflictCount = Dependencies.Count(delegate (CompatibilityDependencyEntry dependency) { return dependency.BindingConflict; });
        }

        public string ServiceKey { get; }
        public string GeneratedUtc { get; }
        public string RuntimeCompatibilityDirectory { get; }
        public string BootstrapMirrorDirectory { get; }
        public bool AllPackaged { get; }
        public bool AllReady { get; }
        public int DependencyCount { get; }
        public int ReadyDependencyCount { get; }
        public int PackagedDependencyCount { get; }
        public int WarningCount { get; }
        public int BindingConflictCount { get; }
        public IReadOnlyCollection<CompatibilityDependencyEntry> Dependencies { get; }
        public IReadOnlyCollection<string> Warnings { get; }

        /// <summary>
        /// Placeholder used before the first Refresh: null timestamp and directories, false flags
        /// and zero counts.
        /// </summary>
        internal static CompatibilityDependencySnapshot Unknown(string serviceKey)
        {
            return new CompatibilityDependencySnapshot(
                serviceKey,
                null,
                null,
                null,
                false,
                false,
                Array.Empty<CompatibilityDependencyEntry>(),
                Array.Empty<string>());
        }
    }

    /// <summary>
    /// Per-dependency result with versions already rendered as strings; a version field is null
    /// where no version is known.
    /// </summary>
    public sealed class CompatibilityDependencyEntry
    {
        internal CompatibilityDependencyEntry(
            string assemblyName,
            string fileName,
            string purpose,
            string requiredVersion,
            bool present,
            bool packaged,
            bool meetsBaseline,
            bool ready,
            string runtimePath,
            bool runtimePresent,
            string runtimeVersion,
            string bootstrapMirrorPath,
            bool bootstrapMirrorPresent,
            string bootstrapMirrorVersion,
            string loadedPath,
            bool loaded,
            string loadedVersion,
            string bestVersion,
            string detail,
            bool loadedMeetsBaseline,
            bool bindingConflict,
            string bindingDetail,
            IReadOnlyCollection<string> warnings)
        {
            AssemblyName = assemblyName;
            FileName = fileName;
            Purpose = purpose;
            RequiredVersion = requiredVersion;
            Present = present;
            Packaged = packaged;
            MeetsBaseline = meetsBaseline;
            Ready = ready;
            RuntimePath = runtimePath;
            RuntimePresent = runtimePresent;
            RuntimeVersion = runtimeVersion;
            BootstrapMirrorPath = bootstrapMirrorPath;
            BootstrapMirrorPresent = bootstrapMirrorPresent;
            BootstrapMirrorVersion = bootstrapMirrorVersion;
            LoadedPath = loadedPath;
            Loaded = loaded;
            LoadedVersion = loadedVersion;
            BestVersion = bestVersion;
            Detail = detail;
            LoadedMeetsBaseline = loadedMeetsBaseline;
            BindingConflict = bindingConflict;
            BindingDetail = bindingDetail;
            // Copied so that later changes to the caller's list do not reach the entry.
            Warnings = Array.AsReadOnly((warnings ?? Array.Empty<string>()).ToArray());
        }

        public string AssemblyName { get; }
        public string FileName { get; }
        public string Purpose { get; }
        public string RequiredVersion { get; }
        public bool Present { get; }
        public bool Packaged { get; }
        public bool MeetsBaseline { get; }
        public bool Ready { get; }
        public string RuntimePath { get; }
        public bool RuntimePresent { get; }
        public string RuntimeVersion { get; }
        public string BootstrapMirrorPath { get; }
        public bool BootstrapMirrorPresent { get; }
        public string BootstrapMirrorVersion { get; }
        public string LoadedPath { get; }
        public bool Loaded { get; }
        public string LoadedVersion { get; }
        public string BestVersion { get; }
        public string Detail { get; }
        public bool LoadedMeetsBaseline { get; }
        public bool BindingConflict { get; }
        public string BindingDetail { get; }
        public IReadOnlyCollection<string> Warnings { get; }
    }
}
