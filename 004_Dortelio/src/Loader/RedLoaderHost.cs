/*
 * Finds RedLoader mod and library packages under a mods folder and an optional libraries folder,
 * turns each into a RedLoaderCandidate, and activates the ones that can be hosted. Discover runs
 * two passes per root: top-level DLLs, paired with the manifest.json in a same-named folder when
 * there is one, then manifest.json files searched a few levels deep, each matched to an assembly.
 * Candidates sharing an assembly (or manifest) path keep the one with the lowest ScoreCandidate
 * value. Load then walks the sorted candidates, skips some through GetSkipReason and activates the
 * rest one at a time, recording every outcome in reports, HostMods and traces. Discovery and
 * reporting failures are collected or swallowed instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using RedLoader;

namespace Dortelio.Loader;

internal static class RedLoaderHost
{
    /// <summary>
    /// Deepest recursion level for FindManifestFiles, counting the root as 0. Manifests are read
    /// from the root and from up to four folders below it, and folders at depth 4 are not entered.
    /// </summary>
    private const int MaxManifestDepth = 4;
    private static readonly JsonDocumentOptions ManifestJsonOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    internal static IReadOnlyList<RedLoaderCandidate> Discover(string modsDirectory)
    {
        // Passing null for the libraries root makes its DiscoverRoot pass yield nothing, so only
        // mods are found.
        return Discover(modsDirectory, null);
    }

    internal static IReadOnlyList<RedLoaderCandidate> Discover(
        string modsDirectory,
        string libsDirectory)
    {
        // Discards the collected discovery error messages.
        return Discover(modsDirectory, libsDirectory, out _);
    }

    internal static IReadOnlyList<RedLoaderCandidate> Discover(
        string modsDirectory,
        string libsDirectory,
        out IReadOnlyList<string> errors)
    {
        // Failures are deduplicated on the full message text, so the same path and error met from
        // both passes or from repeated manifest reads appear once, in first-seen order.
        var failures = new List<string>();
        var seenFailures = new HashSet<string>(StringComparer.Ordinal);
        void Report(string path, Exception error)
        {
            var message = path + ": " + error.GetType().Name + ": " + error.Message;
            if (seenFailures.Add(message)) failures.Add(message);
        }

        var candidates = new List<RedLoaderCandidate>();
        // AddRange drains each lazy DiscoverRoot iterator here, so every Report call has happened
        // before errors is built below. Mod candidates come before library candidates, which
        // decides ties during deduplication.
        candidates.AddRange(DiscoverRoot(modsDirectory, "legacy-root-dll", "manifest-package", "Mod", Report));
        candidates.AddRange(DiscoverRoot(libsDirectory, "legacy-library-root-dll", "library-manifest-package", "Library", Report));

        errors = Array.AsReadOnly(failures.ToArray());
        // Candidates sharing a DeduplicationKey collapse to the one with the lowest score. OrderBy
        // is stable, so on equal scores the earliest discovered wins. Survivors are sorted by Id,
        // then Name, then manifest path, ignoring case, which sets the order Load tries them in.
        return candidates
            .GroupBy(candidate => candidate.DeduplicationKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(candidate => candidate.Score).First())
            .OrderBy(candidate => candidate.Id ?? candidate.Name ?? candidate.ManifestPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lazy iterator; a blank or missing root yields nothing rather than throwing. Each candidate
    /// is built inside its own try, so one bad DLL or manifest is reported and passed over without
    /// ending the pass.
    /// </summary>
    private static IEnumerable<RedLoaderCandidate> DiscoverRoot(string rootDirectory, string rootDllSourceShape, string manifestSourceShape, string defaultManifestType, Action<string, Exception> report)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
        {
            yield break;
        }
        if (!Directory.Exists(rootDirectory))
        {
            yield break;
        }

        foreach (var dllPath in DiscoveryFiles.EnumerateFiles(rootDirectory, "*.dll", SearchOption.TopDirectoryOnly, report))
        {
            // Manifest-less root assemblies are only valid at the first directory level.
            if (IsDisabledPath(dllPath))
            {
                continue;
            }

            RedLoaderCandidate? candidate = null;
            try
            {
                // Looks for <root>/<dllName>/manifest.json; if that file is absent,
                // CreateCandidate builds a manifest-less candidate from the DLL name alone.
                var manifestPath = ResolveLegacyManifestPath(dllPath);
                candidate = CreateCandidate(rootDirectory, manifestPath, dllPath, rootDllSourceShape, defaultManifestType, report);
            }
            catch (Exception error)
            {
                report(dllPath, error);
            }

            if (candidate != null)
                yield return candidate;
        }

        // A manifest found here may resolve to the same DLL as the legacy pass; Discover removes
        // that duplicate later by score.
        foreach (var manifestPath in FindManifestFiles(rootDirectory, 0, report))
        {
            RedLoaderCandidate? candidate = null;
            try
            {
                // May throw, for example from GetPackageRoot or directory enumeration; the catch
                // reports it against the manifest path.
                var assemblyPath = FindAssemblyForManifest(rootDirectory, manifestPath, report);
                candidate = CreateCandidate(rootDirectory, manifestPath, assemblyPath, manifestSourceShape, defaultManifestType, report);
            }
            catch (Exception error)
            {
                report(manifestPath, error);
            }

            if (candidate != null)
                yield return candidate;
        }
    }

    /// <summary>
    /// Splits on commas and semicolons and trims each entry; for example "Foo; Bar,,baz " gives
    /// Foo, Bar and baz, compared ignoring case. Blank input gives an empty set, which Load treats
    /// as no filter.
    /// </summary>
    internal static ISet<string> ParseAllowlist(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        var values =
            from value in rawValue.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            let trimmed = value.Trim()
            where trimmed.Length > 0
            select trimmed;
        return new HashSet<string>(values, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Candidates are tried in the given order, and each produces one report entry and one HostMods
    /// record, whether skipped, failed or loaded.
    /// </summary>
    internal static RedLoaderHostResult Load(IReadOnlyList<RedLoaderCandidate> candidates, ISet<string> allowlist)
    {
        var loadedMods = new List<ModBase>();
        var reports = new List<object>();
        var attemptedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in candidates)
        {
            var skipReason = GetSkipReason(candidate, allowlist, attemptedIds);
            if (skipReason != null)
            {
                reports.Add(candidate.CreateLoadReport("skipped", skipReason, 0));
                RecordHostLoad(candidate, "skipped", 0, skipReason);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(candidate.Id))
            {
                // The id is claimed before activation, so even a candidate whose activation fails
                // blocks later candidates with the same id.
                attemptedIds.Add(candidate.Id);
            }

            TryReport(() => RuntimeEntryPoint.TraceCompat("Dortelio RedLoader host loading " + candidate.AssemblyPath));
            SonsSdk.SonsMod mod;
            // Timing covers only activation; skipped candidates record zero milliseconds.
            var sw = Stopwatch.StartNew();
            try
            {
                mod = RedLoaderModActivation.Activate(candidate.AssemblyPath, candidate.ManifestPath);
            }
            catch (Exception error)
            {
                // The failure is recorded and the loop continues, so one broken mod does not stop
                // the others.
                var failureReason = DescribeLoadFailure(error);
                RecordLoadFailure(candidate, failureReason, reports);
                RecordHostLoad(candidate, "failed", sw.Elapsed.TotalMilliseconds, failureReason);
                TryReport(() => RuntimeEntryPoint.TraceCompat("Dortelio RedLoader host exception for " + candidate.AssemblyPath + ": " + error));
                continue;
            }
            loadedMods.Add(mod);
            // Each loaded candidate counts as exactly one mod type.
            reports.Add(candidate.CreateLoadReport("loaded", null, 1));
            RecordHostLoad(candidate, "loaded", sw.Elapsed.TotalMilliseconds, null);
            TryReport(() => RuntimeEntryPoint.TraceCompat("Dortelio RedLoader host loaded 1 mod type from " + candidate.AssemblyPath));
        }

        return RedLoaderHostResult.SolmeRel(loadedMods, candidates, reports);
    }

    private static void RecordHostLoad(RedLoaderCandidate candidate, string status, double loadMs, string? error)
    {
        // Records under the manifest id when present, otherwise under DisplayName, so mods without
        // an id are keyed by name or file.
        HostMods.RecordLoad(
            !string.IsNullOrWhiteSpace(candidate.Id) ? candidate.Id! : candidate.DisplayName,
            candidate.DisplayName,
            candidate.Version,
            "redloader",
            candidate.AssemblyPath,
            status, loadMs, error);
    }

    private static void RecordLoadFailure(RedLoaderCandidate candidate, string reason, List<object> reports)
    {
        reports.Add(candidate.CreateLoadReport("failed", reason, 0));
        TryReport(() => RuntimeEntryPoint.TraceCompat("Dortelio RedLoader host failed for " + candidate.AssemblyPath + ": " + reason));
        // LogSource may be null; the null-conditional call then logs nothing.
        TryReport(() => RuntimeEntryPoint.LogSource?.LogWarning("RedLoader mod not loaded: " + candidate.DisplayName + " - " + reason));
    }

    private static string DescribeLoadFailure(Exception error)
    {
        try
        {
            // Type load failures carry their useful detail in LoaderExceptions. Their non-empty
            // messages are joined with "; ", falling back to the outer message when none remain.
            if (error is ReflectionTypeLoadException typeLoadError)
            {
                var loaderMessages = (typeLoadError.LoaderExceptions ?? Array.Empty<Exception?>())
                    .Where(exception => exception != null)
                    .Select(exception => exception!.Message)
                    .Where(message => !string.IsNullOrWhiteSpace(message));
                var detail = string.Join("; ", loaderMessages);
                return "Type load failure: " + (detail.Length == 0 ? error.Message : detail);
            }
            return error.Message;
        }
        catch
        {
            // If building the description throws, the exception's type name is used instead.
            return error.GetType().FullName ?? "load failure";
        }
    }

    private static void TryReport(Action report)
    {
        try
        {
            report();
        }
        catch
        {
            // Reporting must never change mod loading behavior.
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match names the reason: disabled, library, missing
    /// assembly, duplicate id, then allowlist. An empty allowlist lets every candidate through.
    /// </summary>
    private static string? GetSkipReason(RedLoaderCandidate candidate, ISet<string> allowlist, ISet<string> attemptedIds)
    {
        if (!candidate.Enabled)
        {
            return "Disabled package or assembly path";
        }

        if (candidate.IsLibrary)
        {
            return "RedLoader library assembly";
        }

        // Together with the two checks above, this matches IsHostable, which CreateState reports
        // as loadable.
        if (string.IsNullOrWhiteSpace(candidate.AssemblyPath) || !File.Exists(candidate.AssemblyPath))
        {
            return "No mod assembly was found for the manifest";
        }

        if (!string.IsNullOrWhiteSpace(candidate.Id) && attemptedIds.Contains(candidate.Id!))
        {
            return "Duplicate RedLoader mod id";
        }

        if (allowlist.Count > 0 && !candidate.MatchesAllowlist(allowlist))
        {
            return "Not included in " + RuntimeEntryPoint.RedLoaderModAllowlistEnvironmentVariableName;
        }

        return null;
    }

    /// <summary>
    /// Builds a candidate from an optional manifest and an optional assembly. The id falls back to
    /// the assembly file name, or to the folder name when there is no assembly. The name falls back
    /// to the id, the platform to Client, and the type to the root's default, Mod or Library.
    /// </summary>
    private static RedLoaderCandidate? CreateCandidate(
        string rootDirectory,
        string? manifestPath,
        string? assemblyPath,
        string sourceShape,
        string defaultManifestType,
        Action<string, Exception>? report)
    {
        var hasManifest = !string.IsNullOrWhiteSpace(manifestPath) && File.Exists(manifestPath);
        // A manifest path that does not exist is dropped, so both the candidate and its score
        // treat it as manifest-less.
        var normalizedManifestPath = hasManifest ? manifestPath : null;
        var manifest = ReadManifest(normalizedManifestPath, report);
        var directoryPath = !string.IsNullOrWhiteSpace(normalizedManifestPath)
            ? Path.GetDirectoryName(normalizedManifestPath)
            : Path.GetDirectoryName(assemblyPath!);
        var assemblyName = !string.IsNullOrWhiteSpace(assemblyPath)
            ? Path.GetFileNameWithoutExtension(assemblyPath)
            : null;
        var fallbackName = assemblyName ?? Path.GetFileName(directoryPath);
        var id = ReadManifestValue(manifest, "id") ?? fallbackName;
        var name = ReadManifestValue(manifest, "name") ?? id;
        var version = ReadManifestValue(manifest, "version");
        var author = ReadManifestAuthor(manifest);
        var platform = ReadManifestValue(manifest, "platform") ?? "Client";
        var type = ReadManifestValue(manifest, "type") ?? defaultManifestType ?? "Mod";
        // Both the package folder and the assembly path are checked. A package folder ending in
        // .disabled, for example, still yields a candidate, which Load then skips as disabled.
        var enabled = !IsDisabledPath(directoryPath) && !IsDisabledPath(assemblyPath);
        var score = ScoreCandidate(rootDirectory, normalizedManifestPath, assemblyPath);
        return new RedLoaderCandidate(
            id,
            name,
            version,
            author,
            platform,
            type,
            normalizedManifestPath,
            directoryPath,
            assemblyPath,
            sourceShape,
            enabled,
            score);
    }

    /// <summary>
    /// Depth-first, lazy walk: it lists the manifest.json files in the current folder first, then
    /// recurses into child folders, skipping any named _Disabled or .vs.
    /// </summary>
    private static IEnumerable<string> FindManifestFiles(string root, int depth, Action<string, Exception> report)
    {
        if (string.IsNullOrWhiteSpace(root) || depth > MaxManifestDepth)
        {
            yield break;
        }
        if (!Directory.Exists(root))
        {
            yield break;
        }

        foreach (var manifestPath in DiscoveryFiles.EnumerateFiles(root, "manifest.json", SearchOption.TopDirectoryOnly, report))
        {
            if (!IsDisabledPath(manifestPath))
            {
                yield return manifestPath;
            }
        }

        // At the deepest level manifests are still read, but no child folders are entered.
        if (depth == MaxManifestDepth)
        {
            yield break;
        }

        foreach (var childDirectory in DiscoveryFiles.GetDirectories(root, report))
        {
            var name = Path.GetFileName(childDirectory);
            if (string.Equals(name, "_Disabled", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(name, ".vs", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var manifestPath in FindManifestFiles(childDirectory, depth + 1, report))
            {
                yield return manifestPath;
            }
        }
    }

    /// <summary>
    /// Tries each plain name taken from the manifest id, the manifest name, the manifest folder and
    /// the package folder. For each name it checks fixed likely locations, then searches the whole
    /// package recursively. The final fallback is the first DLL in the manifest folder. Returns
    /// null when nothing is found, so the candidate is later skipped for a missing assembly.
    /// </summary>
    private static string? FindAssemblyForManifest(string modsDirectory, string manifestPath, Action<string, Exception> report)
    {
        var manifestDirectory = Path.GetDirectoryName(manifestPath);
        if (string.IsNullOrWhiteSpace(manifestDirectory))
        {
            return null;
        }

        var manifest = ReadManifest(manifestPath, report);
        var packageRoot = GetPackageRoot(modsDirectory, manifestDirectory);
        // Being a set, each repeated name is tried once; empty strings from missing fields are
        // filtered out by IsPlainFileName.
        var idCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ReadManifestValue(manifest, "id") ?? string.Empty,
            ReadManifestValue(manifest, "name") ?? string.Empty,
            Path.GetFileName(manifestDirectory),
            Path.GetFileName(packageRoot)
        };

        foreach (var assemblyName in idCandidates.Where(IsPlainFileName))
        {
            foreach (var likelyPath in GetLikelyAssemblyPaths(packageRoot, manifestDirectory, assemblyName))
            {
                if (File.Exists(likelyPath) && !IsDisabledPath(likelyPath))
                {
                    return Path.GetFullPath(likelyPath);
                }
            }

            foreach (var recursivePath in Directory.EnumerateFiles(
                packageRoot,
                assemblyName + ".dll",
                SearchOption.AllDirectories))
            {
                if (!IsDisabledPath(recursivePath))
                {
                    return Path.GetFullPath(recursivePath);
                }
            }
        }

        // Last resort: any non-disabled DLL directly beside the manifest, whatever its name.
        return Directory.EnumerateFiles(
                manifestDirectory,
                "*.dll",
                SearchOption.TopDirectoryOnly)
            .Where(path => !IsDisabledPath(path))
            .Select(Path.GetFullPath)
            .FirstOrDefault();
    }

    internal static bool IsPlainFileName(string name)
    {
        // Manifest IDs come from package data. Only plain file names may
        // participate in path construction; separators, traversals, and
        // Windows invalid-name characters never reach path composition.
        return !string.IsNullOrWhiteSpace(name) &&
            name != "." &&
            name != ".." &&
            name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// Example with packageRoot Mods/Pack, manifestDirectory Mods/Pack/Foo and name Foo:
    /// Mods/Pack/Foo/Foo.dll, then Mods/Pack/Foo.dll (from both the parent and the package root),
    /// then Mods/Pack/Mods/Foo.dll, then Mods/Pack/Mods/Foo/Foo.dll.
    /// </summary>
    private static IEnumerable<string> GetLikelyAssemblyPaths(
        string packageRoot,
        string manifestDirectory,
        string assemblyName)
    {
        var assemblyFileName = assemblyName + ".dll";
        yield return Path.Combine(manifestDirectory, assemblyFileName);
        yield return Path.Combine(Directory.GetParent(manifestDirectory)?.FullName ?? manifestDirectory, assemblyFileName);
        yield return Path.Combine(packageRoot, assemblyFileName);
        yield return Path.Combine(packageRoot, "Mods", assemblyFileName);
        yield return Path.Combine(packageRoot, "Mods", assemblyName, assemblyFileName);
    }

    /// <summary>
    /// For Mods/Foo.dll this gives Mods/Foo/manifest.json, the folder-beside-DLL layout used by
    /// root assemblies.
    /// </summary>
    private static string? ResolveLegacyManifestPath(string? assemblyPath)
    {
        var assemblyName = Path.GetFileNameWithoutExtension(assemblyPath!);
        return Path.Combine(Path.GetDirectoryName(assemblyPath!) ?? "", assemblyName, "manifest.json");
    }

    /// <summary>
    /// Returns the folder directly under the mod root that contains path, or the root itself when
    /// path is the root. For root C:\Game\Mods and path C:\Game\Mods\Pack\Sub it returns
    /// C:\Game\Mods\Pack. The comparison trims trailing separators and ignores case. A path outside
    /// the root walks up to the top and throws.
    /// </summary>
    private static string GetPackageRoot(string modsDirectory, string path)
    {
        var root = Path.GetFullPath(modsDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var current = new DirectoryInfo(Path.GetFullPath(path));
        if (string.Equals(
            current.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            root,
            StringComparison.OrdinalIgnoreCase))
        {
            return current.FullName;
        }

        while (current.Parent != null &&
            !string.Equals(
                current.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                root,
                StringComparison.OrdinalIgnoreCase))
        {
            current = current.Parent;
        }

        if (current.Parent == null)
        {
            throw new ArgumentException("The package path is outside its mod root.", nameof(path));
        }

        return current.FullName;
    }

    /// <summary>
    /// Lower is better when Discover deduplicates. The legacy layout, where the manifest sits in a
    /// same-named folder beside the DLL, scores 0. A DLL sharing the manifest's folder scores 1,
    /// one inside the manifest's package folder 5, and one elsewhere 10. A candidate with no
    /// assembly scores 100.
    /// </summary>
    private static int ScoreCandidate(
        string modsDirectory,
        string? manifestPath,
        string? assemblyPath)
    {
        if (string.IsNullOrWhiteSpace(assemblyPath))
        {
            return 100;
        }

        if (string.Equals(ResolveLegacyManifestPath(assemblyPath), manifestPath, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (string.Equals(Path.GetDirectoryName(assemblyPath), Path.GetDirectoryName(manifestPath!), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        // With no manifest, GetDirectoryName gives null, and the mod root itself serves as the
        // package root.
        var packageRoot = GetPackageRoot(
            modsDirectory,
            Path.GetDirectoryName(manifestPath!) ?? modsDirectory);
        // The appended separator keeps an assembly under a sibling such as Mods/PackB from
        // matching the package Mods/Pack.
        return assemblyPath.StartsWith(packageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? 5
            : 10;
    }

    /// <summary>
    /// Keeps only top-level string properties, with keys compared ignoring case; numbers, arrays
    /// and nested objects are dropped. A missing file gives an empty map and no report.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadManifest(
        string? manifestPath,
        Action<string, Exception>? report)
    {
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            using var document = JsonDocument.Parse(
                File.ReadAllText(manifestPath),
                ManifestJsonOptions);
            var root = document.RootElement;
            return root.EnumerateObject()
                .Where(property => property.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(
                    property => property.Name,
                    property => property.Value.GetString() ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception error)
        {
            // Malformed JSON, a root that is not an object, or two keys differing only in case
            // (which makes ToDictionary throw) are reported and treated as an empty manifest.
            report!(manifestPath, error);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string? ReadManifestValue(IReadOnlyDictionary<string, string>? manifest, string key)
    {
        // Blank or whitespace values count as absent, so the caller's fallback applies.
        if (manifest == null || !manifest.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value;
    }

    private static string? ReadManifestAuthor(IReadOnlyDictionary<string, string>? manifest)
    {
        // The first non-blank value among these keys wins, in the order listed.
        return ReadManifestValue(manifest, "author")
            ?? ReadManifestValue(manifest, "creator")
            ?? ReadManifestValue(manifest, "createdBy")
            ?? ReadManifestValue(manifest, "created_by")
            ?? ReadManifestValue(manifest, "owner");
    }

    private static bool IsDisabledPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // True for any path containing a _Disabled folder segment, or ending in _Disabled,
        // .disabled or .pending, all ignoring case.
        return path!.IndexOf(Path.DirectorySeparatorChar + "_Disabled" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0
            || path.EndsWith(Path.DirectorySeparatorChar + "_Disabled", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".pending", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Immutable record of one discovered package; its paths are turned into full paths on
/// construction.
/// </summary>
internal sealed class RedLoaderCandidate
{
    internal RedLoaderCandidate(
        string? id,
        string? name,
        string? version,
        string? author,
        string? platform,
        string? manifestType,
        string? manifestPath,
        string? packagePath,
        string? assemblyPath,
        string sourceShape,
        bool enabled,
        int score)
    {
        Id = id;
        Name = name;
        Version = version;
        Author = author;
        Platform = platform;
        ManifestType = manifestType;
        ManifestPath = SafeFullPath(manifestPath);
        PackagePath = SafeFullPath(packagePath);
        AssemblyPath = SafeFullPath(assemblyPath);
        SourceShape = sourceShape;
        Enabled = enabled;
        Score = score;
    }

    internal string? Id { get; }
    internal string? Name { get; }
    internal string? Version { get; }
    internal string? Author { get; }
    internal string? Platform { get; }
    internal string? ManifestType { get; }
    internal string? ManifestPath { get; }
    internal string? PackagePath { get; }
    internal string? AssemblyPath { get; }
    internal string SourceShape { get; }
    internal bool Enabled { get; }
    internal int Score { get; }

    /// <summary>
    /// True only when the type is Library; such candidates are listed but never activated.
    /// </summary>
    internal bool IsLibrary =>
        string.Equals(ManifestType, "Library", StringComparison.OrdinalIgnoreCase);

    internal bool IsHostable =>
        Enabled &&
        !IsLibrary &&
        !string.IsNullOrWhiteSpace(AssemblyPath) &&
        File.Exists(AssemblyPath);

    /// <summary>
    /// Falls through name, id and assembly file name to the manifest path.
    /// </summary>
    internal string DisplayName =>
        Name ?? Id ?? Path.GetFileNameWithoutExtension(AssemblyPath) ?? ManifestPath!;

    /// <summary>
    /// The key Discover groups on: the assembly path, or the manifest path when no assembly was
    /// found.
    /// </summary>
    internal string DeduplicationKey =>
        string.IsNullOrWhiteSpace(AssemblyPath)
            ? ManifestPath!
            : AssemblyPath!;

    /// <summary>
    /// An empty or null allowlist, or one containing *, matches everything. Otherwise the id, name
    /// or assembly file name must be listed; matching follows the set's comparer, which
    /// ParseAllowlist makes case-insensitive.
    /// </summary>
    internal bool MatchesAllowlist(ISet<string> allowlist)
    {
        if (allowlist == null || allowlist.Count == 0)
        {
            return true;
        }
        if (allowlist.Contains("*"))
        {
            return true;
        }

        var assemblyName = !string.IsNullOrWhiteSpace(AssemblyPath)
            ? Path.GetFileNameWithoutExtension(AssemblyPath)
            : null;
        return Matches(allowlist, Id) ||
            Matches(allowlist, Name) ||
            Matches(allowlist, assemblyName);
    }

    /// <summary>
    /// Describes the candidate as discovered. loadable is computed from IsHostable at call time, so
    /// it reflects whether the assembly file exists at that moment.
    /// </summary>
    internal object CreateState()
    {
        return new
        {
            id = Id,
            name = Name,
            version = Version,
            author = Author,
            platform = Platform,
            type = ManifestType,
            sourceShape = SourceShape,
            enabled = Enabled,
            loadable = IsHostable,
            manifestPath = ManifestPath,
            packagePath = PackagePath,
            assemblyPath = AssemblyPath
        };
    }

    /// <summary>
    /// Per-attempt entry built by Load with status skipped, failed or loaded, plus the number of
    /// mod types loaded.
    /// </summary>
    internal object CreateLoadReport(string status, string? reason, int loadedTypeCount)
    {
        return new
        {
            id = Id,
            name = Name,
            assembly = AssemblyPath,
            status,
            reason,
            loadedTypeCount
        };
    }

    private static bool Matches(ISet<string> allowlist, string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && allowlist.Contains(value!);
    }

    /// <summary>
    /// Blank paths become null; a path that GetFullPath rejects is kept as given rather than
    /// failing construction.
    /// </summary>
    private static string? SafeFullPath(string? path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path!);
        }
        catch
        {
            return path;
        }
    }
}
