/*
 * Builds a one-shot inventory of installed mods by walking the game's native package folder, the
 * RedLoader Mods and Libs folders and an optional BepInEx plugin folder, and turning each manifest
 * or assembly found into a ModInventoryEntry. Scan drives the whole pass: each scanner lazily
 * yields entries, CreateSourceState tags where each came from (Vortex, native or manual), and
 * ApplyStatus then assigns status and issue codes across the combined list before totals are
 * counted. Any file-system or parse failure is recorded through ReportDiscoveryError instead of
 * aborting, and the config-file cache and the settings delegate live on the instance. Because of
 * this, each scan needs a fresh scanner, as Create provides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RedLoader;

namespace Dortelio.Loader;

/// <summary>
/// Holds per-scan state only, so it is created and used once through Create rather than kept
/// between scans.
/// </summary>
internal sealed class ModInventoryScanner
{
    /// <summary>
    /// Deepest recursion level searched for manifests: the root is depth 0, so five directory
    /// levels are read in total, and at depth 4 files are checked but subfolders are not entered.
    /// </summary>
    private const int MaxManifestDepth = 4;

    /// <summary>
    /// Readable error lines in first-seen order; an empty list at the end is what marks the
    /// inventory as DiscoveryComplete.
    /// </summary>
    private readonly List<string> _discoveryErrors = new();
    /// <summary>
    /// Guards _discoveryErrors against repeats, since the same path can fail more than once when
    /// several scanners walk overlapping folders.
    /// </summary>
    private readonly HashSet<string> _reportedDiscoveryErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// Cache of config file listings keyed by config root, filled by FindConfigPath's fallback pass
    /// so each root is enumerated at most once per scan.
    /// </summary>
    private readonly Dictionary<string, string[]> _configFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reflection-bound settings lookup, bound lazily by HasLiveSettings; it stays null when the
    /// settings registry type or method cannot be found.
    /// </summary>
    private Func<string, bool> _hasSettings;

    /// <summary>
    /// Entry point; a new scanner per call keeps error lists and caches from leaking between
    /// inventories.
    /// </summary>
    internal static ModInventoryState Create(
        string gameRoot,
        string bepinexPluginRoot,
        IReadOnlyCollection<RedLoader.ModBase> hostedMods)
    {
        return new ModInventoryScanner().Scan(gameRoot, bepinexPluginRoot, hostedMods);
    }

    /// <summary>
    /// Errors are keyed by the full "path: Type: message" text, so the same failure on the same
    /// path is listed once, while different failures on one path are each kept.
    /// </summary>
    private void ReportDiscoveryError(string path, Exception error)
    {
        string readable = path + ": " + error.GetType().Name + ": " + error.Message;
        if (_reportedDiscoveryErrors.Add(readable))
        {
            _discoveryErrors.Add(readable);
        }
    }

    /// <summary>
    /// Runs every scanner, applies statuses, then builds the sorted entries and summary counts;
    /// DiscoveryErrors is read only after all lazy scans have been drained by AddRange, so it is
    /// complete by then.
    /// </summary>
    private ModInventoryState Scan(
        string gameRoot,
        string bepinexPluginRoot,
        IReadOnlyCollection<RedLoader.ModBase> hostedMods)
    {
        // The Vortex index is loaded first because every scanner asks it, through
        // CreateSourceState, whether a package was deployed by Vortex.
        var vortex = VortexDeploymentIndex.Load(gameRoot, ReportDiscoveryError);
        var entries = new List<ModInventoryEntry>();
        // Full paths of assemblies already loaded for hosted mods; null mods or mods without a
        // location drop out through the null-conditional chain and the null filter, and matching
        // ignores case.
        var hostedAssemblyPaths = new HashSet<string>(
            hostedMods
                .Select(mod => SafeFullPath(mod?.ModAssembly?.Location))
                .Where(path => path != null),
            StringComparer.OrdinalIgnoreCase);

        entries.AddRange(ScanOpenAcaiPackages(gameRoot, LoaderPaths.ModsDirectory, vortex, hostedAssemblyPaths));
        entries.AddRange(ScanRedLoaderPackages(gameRoot, "Mods", loaderType: "redloader-mod", expectedLocation: "Mods", vortex, hostedAssemblyPaths));
        // Materialized with ToArray because the same library entries are both added to the list
        // and handed to the loose-assembly pass below, which must not enumerate and rescan them
        // again.
        ModInventoryEntry[] libraries = ScanRedLoaderPackages(gameRoot, "Libs", loaderType: "redloader-library", expectedLocation: "Libs", vortex, hostedAssemblyPaths).ToArray();
        entries.AddRange(libraries);
        // Loose DLLs directly under Libs that no manifest-backed library already claims, for
        // example Libs/Foo.dll when no Libs/Foo/manifest.json resolved to it.
        entries.AddRange(ScanRedLoaderLibraryAssemblies(gameRoot, "Libs", vortex, hostedAssemblyPaths, libraries));
        entries.AddRange(ScanBepInExPlugins(gameRoot, bepinexPluginRoot, vortex, hostedAssemblyPaths));
        // Status must be applied to the combined list so duplicate-id detection sees RedLoader
        // entries from both Mods and Libs together.
        ApplyStatus(entries);

        foreach (ModInventoryEntry entry in entries)
        {
            // Computed after ApplyStatus, so whatever HasActions reads already holds the final
            // Status, Hostable and issue fields.
            entry.ModActionsAvailable = ModActions.HasActions(entry);
        }

        // Sorted by display name, falling back to id and then empty, with the assembly or manifest
        // path as tiebreaker so equal names still have a stable order.
        ModInventoryEntry[] ordered = entries
            .OrderBy(entry => entry.Name ?? entry.Id ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.AssemblyPath ?? entry.ManifestPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // RedLoader mods exclude libraries, and the same counts fill both the RedLoader/BepInEx
        // and LegacyRedLoader/LegacyBepInEx summary fields.
        int legacyRedLoaderCount = ordered.Count(entry => IsRedLoader(entry.LoaderType) && !ModLoaderTypes.IsLibrary(entry.LoaderType));
        int legacyBepInExCount = ordered.Count(entry => IsBepInEx(entry.LoaderType));
        return new ModInventoryState
        {
            Schema = 1,
            GeneratedUtc = DateTimeOffset.UtcNow.ToString("O"),
            DiscoveryComplete = _discoveryErrors.Count == 0,
            DiscoveryErrors = _discoveryErrors.ToArray(),
            VortexDeploymentDetected = vortex.IsDetected,
            VortexStagingPath = vortex.StagingPath,
            Summary = new ModInventorySummary
            {
                Total = ordered.Length,
                OpenAcai = ordered.Count(entry => IsOpenAcai(entry.LoaderType) && !ModLoaderTypes.IsLibrary(entry.LoaderType)),
                RedLoader = legacyRedLoaderCount,
                BepInEx = legacyBepInExCount,
                Libraries = ordered.Count(entry => ModLoaderTypes.IsLibrary(entry.LoaderType)),
                LegacyRedLoader = legacyRedLoaderCount,
                LegacyBepInEx = legacyBepInExCount,
                Vortex = ordered.Count(entry => string.Equals(entry.InstallSource, "vortex", StringComparison.OrdinalIgnoreCase)),
                NativeOrManual = ordered.Count(entry => string.Equals(entry.InstallSource, "openacai", StringComparison.OrdinalIgnoreCase) || string.Equals(entry.InstallSource, "native", StringComparison.OrdinalIgnoreCase) || string.Equals(entry.InstallSource, "manual", StringComparison.OrdinalIgnoreCase)),
                Hostable = ordered.Count(entry => entry.Hostable),
                Hosted = ordered.Count(entry => entry.HostedByOpenAcai),
                Configurable = ordered.Count(entry => entry.HasControls),
                LiveSettings = ordered.Count(entry => entry.LiveSettingsAvailable)
            },
            Issues = new ModInventoryIssues
            {
                Total = ordered.Count(entry => !string.IsNullOrWhiteSpace(entry.IssueCode)),
                MissingAssemblies = ordered.Count(entry => string.Equals(entry.IssueCode, "missing-assembly", StringComparison.OrdinalIgnoreCase)),
                DuplicateIds = ordered.Count(entry => entry.DuplicateId),
                Disabled = ordered.Count(entry => !entry.Enabled)
            },
            Entries = ordered
        };
    }

    /// <summary>
    /// Yields one entry per manifest.json found under the given RedLoader root; a manifest whose
    /// type is "Library" becomes a library entry even when found under Mods.
    /// </summary>
    private IEnumerable<ModInventoryEntry> ScanRedLoaderPackages(
        string gameRoot,
        string relativeRoot,
        string loaderType,
        string expectedLocation,
        VortexDeploymentIndex vortex,
        ISet<string> hostedAssemblyPaths)
    {
        string root = Path.Combine(gameRoot, relativeRoot);
        // Each manifest is handled in its own try block so one unreadable package is reported and
        // skipped while the rest still appear.
        foreach (string manifestPath in FindManifestFiles(root, 0))
        {
            ModInventoryEntry entry;
            // The entry is built inside try and yielded after it because C# does not allow yield
            // return inside a try that has a catch clause.
            try
            {
                string packagePath = Path.GetDirectoryName(manifestPath);
                // Manifests at a root without a directory name, or inside a .vs folder, are not
                // packages and are skipped silently.
                if (string.IsNullOrWhiteSpace(packagePath) || IsIgnoredPackagePath(packagePath))
                {
                    continue;
                }

                Dictionary<string, string> manifest = ReadManifest(manifestPath);
                string manifestType = ReadManifestValue(manifest, "type");
                string actualLoaderType = string.Equals(manifestType, "Library", StringComparison.OrdinalIgnoreCase)
                    ? "redloader-library"
                    : loaderType;
                string assemblyPath = FindRedLoaderAssembly(packagePath);
                (string installSource, string store, string vortexPackage) = CreateSourceState(gameRoot, packagePath, assemblyPath, vortex, actualLoaderType);
                // The package folder name stands in for a missing id, and the id stands in for a
                // missing name, so every entry has both.
                string id = ReadManifestValue(manifest, "id") ?? Path.GetFileName(packagePath);
                string name = ReadManifestValue(manifest, "name") ?? id ?? Path.GetFileName(packagePath);
                string author = ReadManifestAuthor(manifest);
                // Tries the id, the display name, the assembly file name and the folder name as
                // config names under the game's UserData folder; a null assembly name is filtered
                // out inside FindConfigPath.
                string configPath = FindConfigPath(Path.Combine(gameRoot, "UserData"), id, name, Path.GetFileNameWithoutExtension(assemblyPath), Path.GetFileName(packagePath));

                entry = new ModInventoryEntry
                {
                    Id = id,
                    Name = name,
                    Version = ReadManifestValue(manifest, "version"),
                    Author = author,
                    SourceFamily = "legacy-redloader",
                    LoaderType = actualLoaderType,
                    ManifestType = manifestType ?? "Mod",
                    ExpectedLocation = expectedLocation,
                    InstallSource = installSource,
                    Store = store,
                    VortexPackage = vortexPackage,
                    Enabled = !IsDisabledPath(packagePath) && !IsDisabledPath(assemblyPath),
                    HostedByOpenAcai = assemblyPath != null && hostedAssemblyPaths.Contains(SafeFullPath(assemblyPath)),
                    ManifestPath = manifestPath,
                    PackagePath = packagePath,
                    AssemblyPath = assemblyPath,
                    HasAssembly = !string.IsNullOrWhiteSpace(assemblyPath) && File.Exists(assemblyPath),
                    HasConfig = !string.IsNullOrWhiteSpace(configPath),
                    LiveSettingsAvailable = HasLiveSettings(id),
                    ConfigPath = configPath,
                    ConfigFormat = GetConfigFormat(configPath),
                    ConfigSource = !string.IsNullOrWhiteSpace(configPath) ? "RedLoader UserData" : null,
                    AssemblyVersion = GetAssemblyVersion(assemblyPath),
                    AssemblySize = GetAssemblySize(assemblyPath)
                };
            }
            catch (Exception error)
            {
                // Any failure reading this package, including a malformed manifest, becomes a
                // discovery error keyed by the manifest path.
                ReportDiscoveryError(manifestPath, error);
                continue;
            }

            yield return entry;
        }
    }

    /// <summary>
    /// Lists DLLs sitting directly in the Libs root that have no manifest, treating each as a
    /// RedLoader library named after its file.
    /// </summary>
    private IEnumerable<ModInventoryEntry> ScanRedLoaderLibraryAssemblies(
        string gameRoot,
        string relativeRoot,
        VortexDeploymentIndex vortex,
        ISet<string> hostedAssemblyPaths,
        IEnumerable<ModInventoryEntry> manifestBackedEntries)
    {
        string root = Path.Combine(gameRoot, relativeRoot);
        if (!Directory.Exists(root))
        {
            yield break;
        }

        // Assemblies already attributed to manifest-backed libraries, normalized to full paths so
        // they compare with the enumerated files regardless of relative segments or case.
        var manifestBackedAssemblies = new HashSet<string>(
            (manifestBackedEntries ?? Array.Empty<ModInventoryEntry>())
                .Select(entry => SafeFullPath(entry.AssemblyPath))
                .Where(path => path != null),
            StringComparer.OrdinalIgnoreCase);

        foreach (string assemblyPath in DiscoveryFiles.EnumerateFiles(root, "*.dll", SearchOption.TopDirectoryOnly, ReportDiscoveryError))
        {
            string fullAssemblyPath = SafeFullPath(assemblyPath);
            // Disabled DLLs are skipped outright rather than listed, which is why every entry
            // yielded here is Enabled and HasAssembly.
            if (fullAssemblyPath == null
                || manifestBackedAssemblies.Contains(fullAssemblyPath)
                || IsDisabledPath(fullAssemblyPath))
            {
                continue;
            }

            string id = Path.GetFileNameWithoutExtension(fullAssemblyPath);
            string packagePath = Path.GetDirectoryName(fullAssemblyPath);
            (string installSource, string store, string vortexPackage) = CreateSourceState(gameRoot, packagePath, fullAssemblyPath, vortex, "redloader-library");
            yield return new ModInventoryEntry
            {
                Id = id,
                Name = id,
                SourceFamily = "legacy-redloader",
                LoaderType = "redloader-library",
                ManifestType = "Library",
                ExpectedLocation = relativeRoot,
                InstallSource = installSource,
                Store = store,
                VortexPackage = vortexPackage,
                Enabled = true,
                HostedByOpenAcai = hostedAssemblyPaths.Contains(fullAssemblyPath),
                PackagePath = packagePath,
                AssemblyPath = fullAssemblyPath,
                HasAssembly = true,
                LiveSettingsAvailable = HasLiveSettings(id),
                AssemblyVersion = GetAssemblyVersion(fullAssemblyPath),
                AssemblySize = GetAssemblySize(fullAssemblyPath)
            };
        }
    }

    /// <summary>
    /// Yields one entry per native package manifest under the loader's Mods directory, marking it
    /// as a mod or a library from the manifest's type field.
    /// </summary>
    private IEnumerable<ModInventoryEntry> ScanOpenAcaiPackages(
        string gameRoot,
        string root,
        VortexDeploymentIndex vortex,
        ISet<string> hostedAssemblyPaths)
    {
        foreach (string manifestPath in FindOpenAcaiManifestFiles(root, 0))
        {
            ModInventoryEntry entry;
            try
            {
                string packagePath = Path.GetDirectoryName(manifestPath);
                if (string.IsNullOrWhiteSpace(packagePath) || IsIgnoredPackagePath(packagePath))
                {
                    continue;
                }

                Dictionary<string, string> manifest = ReadManifest(manifestPath);
                string manifestType = ReadManifestValue(manifest, "type");
                string assemblyPath = FindOpenAcaiAssembly(packagePath, manifest);
                // Only consulted when no usable assembly was found: a disabled DLL in the package
                // means the entry is reported as disabled rather than as missing its assembly.
                bool hasDisabledAssembly = assemblyPath == null && HasDisabledAssembly(packagePath);
                string loaderType = IsOpenAcaiLibraryManifestType(manifestType) ? "openacai-library" : "openacai-mod";
                (string installSource, string store, string vortexPackage) = CreateSourceState(gameRoot, packagePath, assemblyPath, vortex, loaderType);
                string id = ReadManifestValue(manifest, "id") ?? Path.GetFileName(packagePath);
                string name = ReadManifestValue(manifest, "name") ?? id ?? Path.GetFileName(packagePath);
                // Native configs are looked up under the loader's own UserData directory rather
                // than the game's.
                string configPath = FindConfigPath(LoaderPaths.UserDataDirectory, id, name, Path.GetFileNameWithoutExtension(assemblyPath), Path.GetFileName(packagePath));

                entry = new ModInventoryEntry
                {
                    Id = id,
                    Name = name,
                    Version = ReadManifestValue(manifest, "version"),
                    Author = ReadManifestAuthor(manifest),
                    SourceFamily = "openacai",
                    LoaderType = loaderType,
                    ManifestType = manifestType ?? (ModLoaderTypes.IsLibrary(loaderType) ? "OpenACAILibrary" : "OpenACAIMod"),
                    ExpectedLocation = "Dortelio/Mods",
                    InstallSource = installSource,
                    Store = store,
                    VortexPackage = vortexPackage,
                    Enabled = !IsDisabledPath(packagePath)
                        && !IsDisabledPath(assemblyPath)
                        && !hasDisabledAssembly,
                    HostedByOpenAcai = ModRuntime.IsLoaded(manifestPath, assemblyPath)
                        || (assemblyPath != null && hostedAssemblyPaths.Contains(SafeFullPath(assemblyPath))),
                    ManifestPath = manifestPath,
                    PackagePath = packagePath,
                    AssemblyPath = assemblyPath,
                    HasAssembly = !string.IsNullOrWhiteSpace(assemblyPath) && File.Exists(assemblyPath),
                    DataOnly = ModLoaderTypes.IsLibrary(loaderType) && assemblyPath == null && !hasDisabledAssembly && !ReadManifestAssemblies(manifest).Any(),
                    HasConfig = !string.IsNullOrWhiteSpace(configPath),
                    LiveSettingsAvailable = false,
                    ConfigPath = configPath,
                    ConfigFormat = GetConfigFormat(configPath),
                    ConfigSource = !string.IsNullOrWhiteSpace(configPath) ? "Dortelio UserData" : null,
                    AssemblyVersion = GetAssemblyVersion(assemblyPath),
                    AssemblySize = GetAssemblySize(assemblyPath)
                };
            }
            catch (Exception error)
            {
                ReportDiscoveryError(manifestPath, error);
                continue;
            }

            yield return entry;
        }
    }

    /// <summary>
    /// Yields one entry per plugin DLL from the BepInEx plugin root, reading the author from the
    /// file's version resource instead of from a manifest.
    /// </summary>
    private IEnumerable<ModInventoryEntry> ScanBepInExPlugins(
        string gameRoot,
        string pluginRoot,
        VortexDeploymentIndex vortex,
        ISet<string> hostedAssemblyPaths)
    {
        if (string.IsNullOrWhiteSpace(pluginRoot) || !Directory.Exists(pluginRoot))
        {
            yield break;
        }

        foreach (string assemblyPath in DiscoveryFiles.GetPluginFiles(pluginRoot, ReportDiscoveryError))
        {
            // Loader-owned folders and files outside the plugin root are not user plugins and are
            // left out of the inventory.
            if (IsBepInExSupportAssembly(pluginRoot, assemblyPath))
            {
                continue;
            }

            // A DLL in a subfolder is grouped under its top-level folder; a DLL directly in the
            // root uses its own path as the package path.
            string packagePath = ResolveBepInExPackagePath(pluginRoot, assemblyPath);
            (string installSource, string store, string vortexPackage) = CreateSourceState(gameRoot, packagePath, assemblyPath, vortex, "bepinex-plugin");
            string id = Path.GetFileNameWithoutExtension(assemblyPath);
            // BepInEx configs are looked up under BepInEx/config by assembly name and by package
            // folder or file name.
            string configPath = FindConfigPath(Path.Combine(gameRoot, "BepInEx", "config"), id, Path.GetFileName(packagePath));
            string author = GetAssemblyAuthor(assemblyPath);
            string assemblyVersion = GetAssemblyVersion(assemblyPath);
            yield return new ModInventoryEntry
            {
                Id = id,
                Name = id,
                Version = assemblyVersion,
                Author = author,
                SourceFamily = "legacy-bepinex",
                LoaderType = "bepinex-plugin",
                ManifestType = "BepInExPlugin",
                ExpectedLocation = "BepInEx/plugins",
                InstallSource = installSource,
                Store = store,
                VortexPackage = vortexPackage,
                Enabled = !IsDisabledPath(packagePath) && !IsDisabledPath(assemblyPath),
                HostedByOpenAcai = hostedAssemblyPaths.Contains(SafeFullPath(assemblyPath)),
                PackagePath = packagePath,
                AssemblyPath = assemblyPath,
                HasAssembly = File.Exists(assemblyPath),
                HasConfig = !string.IsNullOrWhiteSpace(configPath),
                LiveSettingsAvailable = false,
                ConfigPath = configPath,
                ConfigFormat = GetConfigFormat(configPath),
                ConfigSource = !string.IsNullOrWhiteSpace(configPath) ? "BepInEx config" : null,
                AssemblyVersion = assemblyVersion,
                AssemblySize = GetAssemblySize(assemblyPath)
            };
        }
    }

    /// <summary>
    /// Recursively yields native manifest files under root, checking three file names in each
    /// folder before descending; a folder holding more than one of these names yields each of them.
    /// </summary>
    private IEnumerable<string> FindOpenAcaiManifestFiles(string root, int depth)
    {
        if (string.IsNullOrWhiteSpace(root) || depth > MaxManifestDepth)
        {
            yield break;
        }

        if (!Directory.Exists(root))
        {
            yield break;
        }

        foreach (string name in new[] { "openacai.mod.json", "openacai.json", "manifest.json" })
        {
            string candidate = Path.Combine(root, name);
            // The _Disabled segment check needs separators on both sides, so candidates anywhere
            // beneath a _Disabled folder are excluded.
            if (File.Exists(candidate) && !IsDisabledPath(candidate))
            {
                yield return candidate;
            }
        }

        // At the maximum depth this folder's own manifests are still returned, but its subfolders
        // are not searched.
        if (depth == MaxManifestDepth)
        {
            yield break;
        }

        foreach (string directory in DiscoveryFiles.GetDirectories(root, ReportDiscoveryError))
        {
            string directoryName = Path.GetFileName(directory);
            // _Disabled folders and Visual Studio .vs folders are pruned whole, so nothing beneath
            // them is ever visited.
            if (string.Equals(directoryName, "_Disabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(directoryName, ".vs", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (string manifestPath in FindOpenAcaiManifestFiles(directory, depth + 1))
            {
                yield return manifestPath;
            }
        }
    }

    /// <summary>
    /// Same depth-limited walk as the native search, but only manifest.json is collected, and files
    /// are listed through DiscoveryFiles with ReportDiscoveryError as the callback.
    /// </summary>
    private IEnumerable<string> FindManifestFiles(string root, int depth)
    {
        if (string.IsNullOrWhiteSpace(root) || depth > MaxManifestDepth)
        {
            yield break;
        }

        if (!Directory.Exists(root))
        {
            yield break;
        }

        foreach (string candidate in DiscoveryFiles.EnumerateFiles(root, "manifest.json", SearchOption.TopDirectoryOnly, ReportDiscoveryError))
        {
            yield return candidate;
        }

        if (depth == MaxManifestDepth)
        {
            yield break;
        }

        foreach (string directory in DiscoveryFiles.GetDirectories(root, ReportDiscoveryError))
        {
            string directoryName = Path.GetFileName(directory);
            if (string.Equals(directoryName, "_Disabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(directoryName, ".vs", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (string manifestPath in FindManifestFiles(directory, depth + 1))
            {
                yield return manifestPath;
            }
        }
    }

    /// <summary>
    /// Returns only top-level string properties, keyed case-insensitively; numbers, arrays and
    /// nested objects are dropped.
    /// </summary>
    private static Dictionary<string, string> ReadManifest(string manifestPath)
    {
        // The StreamReader's byte-order-mark detection strips a leading BOM before the text
        // reaches the JSON parser.
        using var reader = new StreamReader(new MemoryStream(ModHost.ReadManifestBytes(manifestPath)), Encoding.UTF8, true);
        using JsonDocument document = JsonDocument.Parse(reader.ReadToEnd(), new JsonDocumentOptions
        {
            MaxDepth = 16
        });

        JsonElement root = document.RootElement;
        // Keys that differ only in case, such as "id" and "ID", make ToDictionary throw, so such a
        // manifest is reported as an error instead of producing an entry.
        return root
            .EnumerateObject()
            .Where(property => property.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(property => property.Name, property => property.Value.GetString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank or whitespace values count as absent, so callers can fall through to the next key or
    /// default with ??.
    /// </summary>
    private static string ReadManifestValue(IReadOnlyDictionary<string, string> manifest, string key)
    {
        return manifest != null && manifest.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    /// <summary>
    /// Returns the first non-blank of several author-like keys, in the order listed.
    /// </summary>
    private static string ReadManifestAuthor(IReadOnlyDictionary<string, string> manifest)
    {
        return ReadManifestValue(manifest, "author")
            ?? ReadManifestValue(manifest, "creator")
            ?? ReadManifestValue(manifest, "createdBy")
            ?? ReadManifestValue(manifest, "created_by")
            ?? ReadManifestValue(manifest, "owner");
    }

    /// <summary>
    /// Prefers a DLL next to the package folder with the folder's name, e.g. Mods/Foo.dll for
    /// Mods/Foo/manifest.json; otherwise returns the first DLL found anywhere inside the folder, or
    /// null.
    /// </summary>
    private string FindRedLoaderAssembly(string packagePath)
    {
        string packageName = Path.GetFileName(packagePath);
        string parent = Path.GetDirectoryName(packagePath);
        string sameName = !string.IsNullOrWhiteSpace(parent) && !string.IsNullOrWhiteSpace(packageName)
            ? Path.Combine(parent, packageName + ".dll")
            : null;
        if (!string.IsNullOrWhiteSpace(sameName) && File.Exists(sameName))
        {
            return sameName;
        }

        if (!Directory.Exists(packagePath))
        {
            return null;
        }

        return DiscoveryFiles.EnumerateFiles(packagePath, "*.dll", SearchOption.AllDirectories, ReportDiscoveryError)
            .FirstOrDefault();
    }

    /// <summary>
    /// Collects the assembly names a manifest may declare under any of four keys, in priority
    /// order, with blanks removed.
    /// </summary>
    private static IEnumerable<string> ReadManifestAssemblies(IReadOnlyDictionary<string, string> manifest)
    {
        return new[]
            {
                ReadManifestValue(manifest, "assembly"),
                ReadManifestValue(manifest, "entryAssembly"),
                ReadManifestValue(manifest, "mainAssembly"),
                ReadManifestValue(manifest, "dll")
            }
            .Where(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// The "*.dll*" pattern also matches .dll.disabled and .dll.pending; a match counts only if
    /// IsDisabledPath flags it, by its suffix or by a _Disabled folder.
    /// </summary>
    private bool HasDisabledAssembly(string packagePath)
    {
        return Directory.Exists(packagePath)
            && DiscoveryFiles.EnumerateFiles(packagePath, "*.dll*", SearchOption.AllDirectories, ReportDiscoveryError).Any(path =>
                IsDisabledPath(path)
                && (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".dll.pending", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Manifest-declared assembly names are tried first through their candidate locations; without
    /// a usable hit, the first non-disabled DLL anywhere in the package is used, and results are
    /// returned as full paths.
    /// </summary>
    private string FindOpenAcaiAssembly(string packagePath, IReadOnlyDictionary<string, string> manifest)
    {
        foreach (string manifestAssembly in ReadManifestAssemblies(manifest))
        {
            foreach (string candidate in GetOpenAcaiAssemblyCandidates(packagePath, manifestAssembly))
            {
                if (File.Exists(candidate) && !IsDisabledPath(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
        }

        if (!Directory.Exists(packagePath))
        {
            return null;
        }

        return DiscoveryFiles.EnumerateFiles(packagePath, "*.dll", SearchOption.AllDirectories, ReportDiscoveryError)
            .Where(path => !IsDisabledPath(path))
            .Select(Path.GetFullPath)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds the candidate paths for one declared assembly name, appending ".dll" when missing and
    /// searching the package root and its bin and managed subfolders in a fixed order.
    /// </summary>
    private static IEnumerable<string> GetOpenAcaiAssemblyCandidates(string packagePath, string manifestAssembly)
    {
        string assemblyFileName = manifestAssembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? manifestAssembly
            : manifestAssembly + ".dll";
        foreach (string candidatePath in new[]
        {
            Path.Combine(packagePath, assemblyFileName),
            Path.Combine(packagePath, "bin", assemblyFileName),
            Path.Combine(packagePath, "bin", "net11.0", assemblyFileName),
            Path.Combine(packagePath, "bin", "net10.0", assemblyFileName),
            Path.Combine(packagePath, "managed", assemblyFileName),
            Path.Combine(packagePath, "Managed", assemblyFileName)
        })
        {
            string fullPath = SafeFullPath(candidatePath);
            // Candidates that resolve outside the package are dropped; for package /m/Pack a
            // declared "../Other/x" becomes /m/Other/x.dll and is not yielded.
            if (IsInsideDirectory(packagePath, fullPath))
            {
                yield return fullPath;
            }
        }
    }

    /// <summary>
    /// Classifies an entry's origin: Vortex if the index knows the assembly or package or a Vortex
    /// marker file is present, otherwise native packages as "openacai", BepInEx plugins as
    /// "manual", and anything else as "native".
    /// </summary>
    private (string InstallSource, string Store, string VortexPackage) CreateSourceState(
        string gameRoot,
        string packagePath,
        string assemblyPath,
        VortexDeploymentIndex vortex,
        string loaderType)
    {
        // The assembly path is tried first and the package path second, with the flag passed to
        // FindPackage differing between the two lookups.
        string vortexPackage = vortex.FindPackage(assemblyPath, false) ?? vortex.FindPackage(packagePath, true);
        if (!string.IsNullOrWhiteSpace(vortexPackage) || HasVortexMarker(packagePath))
        {
            return ("vortex", "Nexus Mods / Vortex", vortexPackage);
        }

        if (ModLoaderTypes.IsOpenAcai(loaderType))
        {
            return ("openacai", "Dortelio native package", null);
        }

        string installSource = ModLoaderTypes.IsLegacyBepInEx(loaderType) ? "manual" : "native";
        return (installSource, installSource == "native" ? "Dortelio native store" : "Manual / local", null);
    }

    /// <summary>
    /// Searches the whole package tree for the marker file, so for a BepInEx DLL in the plugin
    /// root, whose package path is a file, this is false.
    /// </summary>
    private bool HasVortexMarker(string path)
    {
        return !string.IsNullOrWhiteSpace(path)
            && Directory.Exists(path)
            && DiscoveryFiles.EnumerateFiles(path, "__folder_managed_by_vortex", SearchOption.AllDirectories, ReportDiscoveryError).Any();
    }

    /// <summary>
    /// True for a .vs folder itself or any path that passes through one.
    /// </summary>
    private static bool IsIgnoredPackagePath(string packagePath)
    {
        return string.Equals(Path.GetFileName(packagePath), ".vs", StringComparison.OrdinalIgnoreCase)
            || packagePath.IndexOf(Path.DirectorySeparatorChar + ".vs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Assigns Hostable, Status and issue fields to every entry; checks run in priority order and
    /// the first matching issue wins, so a disabled duplicate reports "disabled", not
    /// "duplicate-id".
    /// </summary>
    private static void ApplyStatus(IReadOnlyCollection<ModInventoryEntry> entries)
    {
        // Duplicate ids are counted among RedLoader entries only, ignoring case and including
        // disabled or broken packages; two packages with ids "Foo" and "foo" give a count of 2 for
        // that id.
        var duplicateCounts = entries
            .Where(entry => IsRedLoader(entry.LoaderType) && !string.IsNullOrWhiteSpace(entry.Id))
            .GroupBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        foreach (ModInventoryEntry entry in entries)
        {
            // Hostable needs an enabled RedLoader non-library with an assembly, and the separate
            // ManifestType check also excludes entries whose manifest says Library.
            entry.Hostable = entry.Enabled
                && IsRedLoader(entry.LoaderType)
                && !ModLoaderTypes.IsLibrary(entry.LoaderType)
                && !string.Equals(entry.ManifestType, "Library", StringComparison.OrdinalIgnoreCase)
                && entry.HasAssembly;

            if (!entry.Enabled)
            {
                entry.Status = "disabled";
                entry.IssueCode = "disabled";
                entry.Issue = "Package or assembly is disabled";
                continue;
            }

            // Native entries lacking an assembly are missing unless they are data-only libraries.
            if (IsOpenAcai(entry.LoaderType) && !entry.HasAssembly && !entry.DataOnly)
            {
                entry.Status = "missing";
                entry.IssueCode = "missing-assembly";
                entry.Issue = "Dortelio manifest was found but no matching assembly was detected";
                continue;
            }

            if (IsRedLoader(entry.LoaderType) && !entry.HasAssembly)
            {
                entry.Status = "missing";
                entry.IssueCode = "missing-assembly";
                entry.Issue = "Manifest was found but no matching assembly was detected";
                continue;
            }

            if (IsRedLoader(entry.LoaderType)
                && !string.IsNullOrWhiteSpace(entry.Id)
                && duplicateCounts.TryGetValue(entry.Id, out int count))
            {
                entry.DuplicateId = true;
                entry.Status = "warning";
                entry.IssueCode = "duplicate-id";
                entry.Issue = "Duplicate RedLoader id appears in " + count + " packages";
                continue;
            }

            // Hosted applies only to entries that passed every issue check above.
            if (entry.HostedByOpenAcai)
            {
                entry.Status = "hosted";
                continue;
            }

            // Entries with no issue end as "ready" when Hostable, otherwise "available".
            entry.Status = entry.Hostable ? "ready" : "available";
        }
    }

    /// <summary>
    /// A path is disabled when it passes through a _Disabled folder or ends with .disabled or
    /// .pending; e.g. Mods/Foo.dll.pending is disabled while Mods/Foo.dll is not.
    /// </summary>
    private static bool IsDisabledPath(string path)
    {
        return !string.IsNullOrWhiteSpace(path)
            && (path.IndexOf(Path.DirectorySeparatorChar + "_Disabled" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0
                || path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".pending", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts the plain "Library" type and three spellings of the native library type, ignoring
    /// case; a missing type means a mod.
    /// </summary>
    private static bool IsOpenAcaiLibraryManifestType(string manifestType)
    {
        if (string.IsNullOrWhiteSpace(manifestType))
        {
            return false;
        }

        return string.Equals(manifestType, "Library", StringComparison.OrdinalIgnoreCase)
            || string.Equals(manifestType, "OpenACAILibrary", StringComparison.OrdinalIgnoreCase)
            || string.Equals(manifestType, "OpenACAI.Library", StringComparison.OrdinalIgnoreCase)
            || string.Equals(manifestType, "OpenACAI-Library", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A path that cannot be made relative to the plugin root is treated as support and skipped, as
    /// are files under the listed top-level folders or under a _Disabled segment bounded by
    /// separators.
    /// </summary>
    private static bool IsBepInExSupportAssembly(string pluginRoot, string assemblyPath)
    {
        string relativePath = RelativeTo(pluginRoot, assemblyPath);
        if (relativePath == null)
        {
            return true;
        }

        string topLevelFolder = relativePath
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        return BepInExSupportFolders.Contains(topLevelFolder, StringComparer.OrdinalIgnoreCase)
            || relativePath.IndexOf(Path.DirectorySeparatorChar + "_Disabled" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static readonly string[] BepInExSupportFolders =
    {
        "OpenACAILoader"
    };

    /// <summary>
    /// For plugins/Pack/sub/Foo.dll this returns plugins/Pack; for plugins/Foo.dll, which has no
    /// separator in its relative path, it returns the DLL path itself.
    /// </summary>
    private static string ResolveBepInExPackagePath(string pluginRoot, string assemblyPath)
    {
        string relativePath = RelativeTo(pluginRoot, assemblyPath);
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0)
        {
            return assemblyPath;
        }

        string firstSegment = relativePath
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        return string.IsNullOrWhiteSpace(firstSegment) ? assemblyPath : Path.Combine(pluginRoot, firstSegment);
    }

    /// <summary>
    /// Two passes: first exact files for each candidate name with .cfg, .json and .toml in that
    /// order, then a cached listing of the root matched by file name without extension, ignoring
    /// case regardless of the file system.
    /// </summary>
    private string FindConfigPath(string configRoot, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(configRoot) || !Directory.Exists(configRoot))
        {
            return null;
        }

        // Expanded names are de-duplicated ignoring case; "My Mod" yields "My Mod", "MyMod" and
        // "My_Mod", while the underscore-stripped form equals the first and is dropped.
        string[] candidateNames = names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .SelectMany(ExpandConfigName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (string name in candidateNames)
        {
            foreach (string extension in new[] { ".cfg", ".json", ".toml" })
            {
                string candidate = Path.Combine(configRoot, name + extension);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        // The listing is fetched once per config root and reused for every later entry sharing
        // that root in this scan.
        if (!_configFiles.TryGetValue(configRoot, out string[] configFiles))
        {
            configFiles = DiscoveryFiles.EnumerateFiles(configRoot, "*.*", SearchOption.TopDirectoryOnly, ReportDiscoveryError)
                .Where(path => IsConfigExtension(Path.GetExtension(path)))
                .ToArray();
            _configFiles.Add(configRoot, configFiles);
        }

        foreach (string candidate in candidateNames)
        {
            string match = configFiles
                .FirstOrDefault(path => string.Equals(Path.GetFileNameWithoutExtension(path), candidate, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Produces name variants for config matching after trimming and removing characters not
    /// allowed in file names; a name left blank after cleaning yields nothing.
    /// </summary>
    private static IEnumerable<string> ExpandConfigName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            yield break;
        }

        string trimmed = RemoveInvalidPathNameCharacters(name.Trim());
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            yield break;
        }

        yield return trimmed;
        // The underscore-free variant comes from the original trimmed text, so "My_Mod" also tries
        // "MyMod".
        yield return trimmed.Replace(" ", "");
        yield return trimmed.Replace(" ", "_");
        yield return trimmed.Replace("_", "");
    }

    private static string RemoveInvalidPathNameCharacters(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(value.Where(ch => !invalid.Contains(ch)).ToArray());
    }

    private static bool IsConfigExtension(string extension)
    {
        return string.Equals(extension, ".cfg", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".toml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reports the extension as upper case without the dot, e.g. "Foo.toml" gives "TOML".
    /// </summary>
    private static string GetConfigFormat(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? null : Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
    }

    /// <summary>
    /// Asks the settings registry, found by reflection, whether an id has registered settings; any
    /// reflection or call failure means false.
    /// </summary>
    private bool HasLiveSettings(string id)
    {
        if (id == null)
        {
            return false;
        }

        try
        {
            // A found method is bound once and reused; when the type or method is absent the
            // delegate stays null and the lookup is repeated on the next call.
            if (_hasSettings == null)
            {
                Type type = Type.GetType("SUI.SettingsRegistry, SonsSdk", throwOnError: false);
                MethodInfo method = type?.GetMethod("HasSettings", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                _hasSettings = method?.CreateDelegate<Func<string, bool>>();
            }

            return _hasSettings != null && _hasSettings(id);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// AssemblyName.GetAssemblyName reads the version from metadata; a null path, a missing file or
    /// a non-.NET file throws and yields null.
    /// </summary>
    private static string GetAssemblyVersion(string assemblyPath)
    {
        try
        {
            return AssemblyName.GetAssemblyName(assemblyPath).Version?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads CompanyName, falling back to LegalCopyright, from the file's version resource; missing
    /// files and read failures give null.
    /// </summary>
    private static string GetAssemblyAuthor(string assemblyPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
            {
                return null;
            }

            // Do not load plugin assemblies while scanning.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assemblyPath);
            return FirstNonBlank(info.CompanyName, info.LegalCopyright);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when none
    /// qualifies.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// File length in bytes, or null for a blank path, a missing file or an access failure.
    /// </summary>
    private static long? GetAssemblySize(string assemblyPath)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(assemblyPath) && File.Exists(assemblyPath)
                ? new FileInfo(assemblyPath).Length
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsRedLoader(string loaderType)
    {
        return ModLoaderTypes.IsLegacyRedLoader(loaderType);
    }

    private static bool IsBepInEx(string loaderType)
    {
        return ModLoaderTypes.IsLegacyBepInEx(loaderType);
    }

    private static bool IsOpenAcai(string loaderType)
    {
        return ModLoaderTypes.IsOpenAcai(loaderType);
    }

    /// <summary>
    /// Normalizes a path for set lookups, turning blank input or a path GetFullPath rejects into
    /// null rather than an exception.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefix test on full paths with a trailing separator on the root, so /a/Foo does not count as
    /// containing /a/FooBar/x.dll.
    /// </summary>
    private static bool IsInsideDirectory(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            string fullRoot = AppendDirectorySeparator(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the path relative to root, which starts with ".." for paths outside it, or null if
    /// either path cannot be normalized.
    /// </summary>
    private static string RelativeTo(string root, string path)
    {
        try
        {
            string fullRoot = Path.GetFullPath(root);
            string fullPath = Path.GetFullPath(path);
            return Path.GetRelativePath(fullRoot, fullPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds the platform separator only when it is not already the last character.
    /// </summary>
    private static string AppendDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? path
            : path + Path.DirectorySeparatorChar;
    }
}
