/*
 * Keeps a capped in-memory list of mod load outcomes and uses it, together with the loader's
 * current inventory, to answer the host's mod listing and server requirements commands. Both
 * commands first take a snapshot of inventory entries on the calling thread. They then do the file
 * work, which is manifest reads, SHA-256 hashing and JSON writing, in a Task.Run task, and report
 * back through HostCommands.Respond. Requirements generation keeps only enabled native mods whose
 * client requirement is "required" and builds JSON from them. It checks that JSON with
 * ModRequirements.TryParse and writes the document's canonical bytes to the generated requirements
 * path. Load records are guarded by one lock, and assembly hashes are cached in a concurrent
 * dictionary shared by both commands.
 */
namespace Dortelio.Loader;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dortelio.Diagnostics;

/// <summary>Records mod load results and answers the host's mod listing and server requirements commands.</summary>
internal static class HostMods
{
    /// <summary>
    /// Once 1024 records exist, RecordLoad drops further records but still emits its event and
    /// marks status changed.
    /// </summary>
    private const int MaxLoads = 1024;
    /// <summary>
    /// Errors are cut to their first line and then to at most 512 characters.
    /// </summary>
    private const int MaxErrorLength = 512;
    /// <summary>
    /// Manifest files over 262,144 bytes are not parsed and read as having no facts.
    /// </summary>
    private const int MaxManifestBytes = 262_144;
    private const string DefaultRequirementsName = "Dortelio server";

    /// <summary>
    /// Sync guards only Loads, because Hashes is already a concurrent dictionary.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly List<HostModLoad> Loads = new();
    /// <summary>
    /// Length and last write time are part of the key, so a rewritten assembly gets rehashed. Older
    /// keys stay cached because nothing here removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Path, long Length, DateTime WriteTime), string> Hashes = new();

    internal static IReadOnlyList<HostModLoad> LoadResults
    {
        get
        {
            lock (Sync)
            {
                // Returns a copy so callers can enumerate without holding the lock while
                // RecordLoad appends.
                return Loads.ToArray();
            }
        }
    }

    internal static void RecordLoad(string? id, string? name, string? version, string? loader, string? assemblyPath,
        string? status, double loadMs, string? error)
    {
        // A null id becomes an empty string, and loadMs is rounded to three decimals, so 12.34567
        // becomes 12.346.
        HostModLoad load = new(id ?? "", name, version, loader, assemblyPath, status, Math.Round(loadMs, 3), FirstLine(error));
        lock (Sync)
        {
            if (Loads.Count < MaxLoads)
            {
                Loads.Add(load);
            }
        }
        // The event fires only for the exact status "failed" once the host is initialized, even
        // when the cap dropped the record.
        if (status == "failed" && Host.Initialized)
        {
            HostEvents.Emit("mod-error", new { id = load.Id, name = load.Name, loader = load.Loader, error = load.Error });
        }
        HostStatus.MarkChanged();
    }

    /// <summary>
    /// Tries an exact full-path match first, across load records and then inventory entries. Only
    /// if neither matches does it fall back to the bare file name, so two mods with the same DLL
    /// name in different folders are told apart where possible.
    /// </summary>
    internal static HostModLoad? FindByAssembly(string? assemblyPath)
    {
        if (string.IsNullOrWhiteSpace(assemblyPath))
        {
            return null;
        }
        IReadOnlyList<HostModLoad> loads = LoadResults;
        ModInventoryEntry[] entries = LoaderState.CurrentInventory?.Entries ?? Array.Empty<ModInventoryEntry>();
        string? fullPath = FullPath(assemblyPath);
        string fileName = Path.GetFileName(assemblyPath);
        return Find(loads, entries, path => string.Equals(FullPath(path), fullPath, StringComparison.OrdinalIgnoreCase)) ??
            Find(loads, entries, path => string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Load records win over inventory entries, and FirstOrDefault picks the earliest matching
    /// record. An inventory match becomes a record with null status, zero load time and no error.
    /// </summary>
    private static HostModLoad? Find(IReadOnlyList<HostModLoad> loads, ModInventoryEntry[] entries, Func<string, bool> matches)
    {
        HostModLoad? load = loads.FirstOrDefault(item => !string.IsNullOrEmpty(item.AssemblyPath) && matches(item.AssemblyPath));
        if (load is not null)
        {
            return load;
        }
        ModInventoryEntry? entry = entries.FirstOrDefault(item =>
            item is not null && !string.IsNullOrEmpty(item.AssemblyPath) && matches(item.AssemblyPath));
        if (entry is not null)
        {
            return new HostModLoad(entry.Id ?? "", entry.DisplayName, entry.Version, LoaderName(entry.LoaderType),
                entry.AssemblyPath, null, 0d, null);
        }
        return null;
    }

    /// <summary>
    /// The snapshot, load results, game root and console lines are captured before Task.Run, so the
    /// background work sees one fixed view. Describing each mod reads manifests and hashes
    /// assemblies, and any exception there becomes a failed response.
    /// </summary>
    internal static void RunMods(ConsoleSubmission request)
    {
        ModFacts[] mods = Snapshot();
        IReadOnlyList<HostModLoad> loads = LoadResults;
        string? root = GameRoot();
        string[] lines = ConsoleHub.Read(long.MaxValue, 1).Mods;
        string human = lines.Length == 0 ? "No mods have been discovered yet." : string.Join(Environment.NewLine, lines);
        Task.Run(() =>
        {
            try
            {
                object[] described = mods.Select(mod => Describe(mod, loads, root)).ToArray();
                HostCommands.Respond(request, true, human, new { mods = described }, null);
            }
            catch (Exception ex)
            {
                HostCommands.Respond(request, false, "Could not list mods: " + ex.Message, null, null);
            }
        });
    }

    /// <summary>
    /// Goes through the same path as a typed "requirements generate", so the default name is used.
    /// </summary>
    internal static void GenerateOnReady()
    {
        RunRequirements(new ConsoleSubmission("requirements", false, "generate", ConsoleOrigin.Host));
    }

    internal static void RunRequirements(ConsoleSubmission request)
    {
        // Bad arguments get an immediate "invalid-arguments" response, and no task is started.
        if (!TryReadName(request.Arguments, out string name))
        {
            HostCommands.Respond(request, false, "Usage: requirements generate [--name <text>]", null, "invalid-arguments");
            return;
        }
        ModFacts[] mods = Snapshot();
        string? root = GameRoot();
        Task.Run(() =>
        {
            try
            {
                GenerateRequirements(request, name, mods, root);
            }
            catch (Exception ex)
            {
                HostCommands.Respond(request, false, "Could not write server requirements: " + ex.Message, null, null);
            }
        });
    }

    private static void GenerateRequirements(ConsoleSubmission request, string name, ModFacts[] mods, string? root)
    {
        List<(ModFacts Mod, string? Sha256)> included = new();
        List<object> excluded = new();
        // Accepted ids are compared case-insensitively, so "Foo" and "foo" count as duplicates.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (ModFacts mod in mods)
        {
            // Mods are checked in inventory order, so the first mod with a given id is kept and
            // later ones are excluded.
            string? reason = ExcludeReason(mod, ids, included.Count);
            if (reason is not null)
            {
                excluded.Add(new { id = mod.Id, loader = LoaderName(mod.LoaderType) ?? mod.LoaderType, reason });
            }
            else
            {
                // The hash only goes into the response's package list; WriteRequirements never
                // writes it into the requirements JSON.
                included.Add((mod, HashAssembly(mod.AssemblyPath)));
            }
        }
        // The generated JSON is parsed back before anything is written. On failure the response
        // still carries the excluded list with code "failed", and no file is touched.
        if (!ModRequirements.TryParse(WriteRequirements(name, included.Select(package => package.Mod)),
            out ModRequirementsDocument document, out string error))
        {
            HostCommands.Respond(request, false, "Could not generate server requirements: " + error, new { excluded }, "failed");
            return;
        }
        // The file gets the parsed document's canonical bytes rather than the string built above,
        // and the response's requirements field reparses those same bytes.
        byte[] bytes = document.GetCanonicalUtf8();
        string path = LoaderPaths.GeneratedRequirementsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        HostOutput.WriteFileAtomic(path, bytes);
        string relative = Relative(path, root);
        int count = document.Packages.Count;
        // A count of 1 reads "1 required package", and a count of 3 reads "3 required packages".
        HostCommands.Respond(request, true, "Wrote " + count + (count == 1 ? " required package" : " required packages") +
            " to " + relative + ". Copy it to the Admin mod folder as RequiredModsFile.", new
            {
                path = relative,
                requirements = JsonNode.Parse(bytes),
                packages = included.Select(package => new
                {
                    id = package.Mod.Id,
                    version = package.Mod.Version,
                    sha256 = package.Sha256,
                    installSource = package.Mod.InstallSource
                }).ToArray(),
                excluded
            }, null);
    }

    /// <summary>
    /// Checks run in a fixed order and return the first reason that applies. The id is added to ids
    /// only after the loader, kind, enabled, id, version and client checks pass, so a disabled copy
    /// does not block a later enabled mod with the same id.
    /// </summary>
    private static string? ExcludeReason(ModFacts mod, HashSet<string> ids, int count)
    {
        if (LoaderName(mod.LoaderType) != "dortelio")
        {
            return "not a native Dortelio package";
        }
        if (KindName(mod.LoaderType) != "mod")
        {
            return "library";
        }
        if (!mod.Enabled)
        {
            return "disabled";
        }
        if (string.IsNullOrWhiteSpace(mod.Id))
        {
            return "no id";
        }
        if (string.IsNullOrWhiteSpace(mod.Version))
        {
            return "no version";
        }
        // This overload reads the manifest from disk again for each mod.
        string client = ClientRequirement(mod);
        if (client != "required")
        {
            return "client requirement is " + client;
        }
        if (!ids.Add(mod.Id))
        {
            return "duplicate id";
        }
        // count is how many mods were accepted so far, so once it reaches MaxPackages every later
        // mod is excluded.
        return count < ModRequirements.MaxPackages ? null : "package limit reached";
    }

    private static string WriteRequirements(string name, IEnumerable<ModFacts> packages)
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("format", "dortelio.server-requirements");
            writer.WriteNumber("schemaVersion", 1);
            writer.WriteString("name", name);
            writer.WriteStartArray("packages");
            foreach (ModFacts package in packages)
            {
                writer.WriteStartObject();
                writer.WriteString("loader", "dortelio");
                writer.WriteString("id", package.Id);
                writer.WriteString("version", package.Version);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The stream is read only after the inner using block has disposed the writer; before
        // that, buffered output might not have reached it.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// "generate" must be the first word and matches case-insensitively, while "--name" is
    /// case-sensitive. "generate" yields the default name, "Generate --name My Server" yields "My
    /// Server", and "generated" or "generate --name" with no text fail.
    /// </summary>
    private static bool TryReadName(string? arguments, out string name)
    {
        name = DefaultRequirementsName;
        string text = (arguments ?? "").Trim();
        // && binds tighter than ||, so a longer text fails only when its ninth character is not
        // whitespace.
        if (!text.StartsWith("generate", StringComparison.OrdinalIgnoreCase) || text.Length > 8 && !char.IsWhiteSpace(text[8]))
        {
            return false;
        }
        string rest = text.Substring(8).Trim();
        if (rest.Length == 0)
        {
            return true;
        }
        if (!rest.StartsWith("--name", StringComparison.Ordinal) || rest.Length <= 6 || !char.IsWhiteSpace(rest[6]))
        {
            return false;
        }
        name = rest.Substring(6).Trim();
        return name.Length > 0;
    }

    /// <summary>
    /// Status comes from the latest matching load. With no load record, a disabled mod shows
    /// "skipped", an enabled one shows null, and ok falls back to Enabled. The manifest is read
    /// once here and reused for the client requirement.
    /// </summary>
    private static object Describe(ModFacts mod, IReadOnlyList<HostModLoad> loads, string? root)
    {
        string? loader = LoaderName(mod.LoaderType);
        HostModLoad? load = LatestLoad(loads, mod.Id, mod.LoaderType, mod.AssemblyPath);
        string? status = load?.Status ?? (mod.Enabled ? null : "skipped");
        ManifestFacts manifest = ReadManifest(mod.ManifestPath);
        return new
        {
            id = mod.Id,
            name = mod.Name,
            version = mod.Version,
            author = mod.Author,
            description = manifest.Description,
            minLoaderVersion = manifest.MinLoaderVersion,
            loader,
            kind = KindName(mod.LoaderType),
            enabled = mod.Enabled,
            status,
            ok = load?.Ok ?? mod.Enabled,
            loadMs = load?.LoadMs,
            error = load?.Error,
            sha256 = HashAssembly(mod.AssemblyPath),
            path = Relative(mod.AssemblyPath, root),
            client = ClientRequirement(mod, manifest),
            installSource = mod.InstallSource
        };
    }

    /// <summary>
    /// The load result a mod's listing reads. The latest record for the same full path wins.
    /// Failing that, the latest record with the same id is used, provided its loader matches or is
    /// null.
    /// </summary>
    internal static HostModLoad? LatestLoad(IReadOnlyList<HostModLoad> loads, string? id, string? loaderType, string? assemblyPath)
    {
        string? loader = LoaderName(loaderType);
        string? fullPath = FullPath(assemblyPath);
        HostModLoad? load = fullPath is null ? null : loads.LastOrDefault(item =>
            string.Equals(FullPath(item.AssemblyPath), fullPath, StringComparison.OrdinalIgnoreCase));
        // If the mod's loader type maps to null, only records whose loader is also null pass the
        // loader check.
        return load ?? (string.IsNullOrEmpty(id) ? null : loads.LastOrDefault(item =>
            string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase) && (item.Loader is null || item.Loader == loader)));
    }

    /// <summary>
    /// Predicates are tried in order, and any loader type none of them accepts maps to null.
    /// </summary>
    internal static string? LoaderName(string? loaderType)
    {
        if (ModLoaderTypes.IsOpenAcai(loaderType))
        {
            return "dortelio";
        }
        if (ModLoaderTypes.IsLegacyRedLoader(loaderType))
        {
            return "redloader";
        }
        return ModLoaderTypes.IsLegacyBepInEx(loaderType) ? "bepinex" : null;
    }

    /// <summary>
    /// The library check runs first, so a library reports "library" even if it is also a BepInEx
    /// type.
    /// </summary>
    private static string KindName(string? loaderType)
    {
        if (ModLoaderTypes.IsLibrary(loaderType))
        {
            return "library";
        }
        return ModLoaderTypes.IsLegacyBepInEx(loaderType) ? "plugin" : "mod";
    }

    private static string ClientRequirement(ModFacts mod) => ClientRequirement(mod, ReadManifest(mod.ManifestPath));

    /// <summary>
    /// An explicit manifest value wins. Otherwise RedLoader mods whose platform is "Server" and all
    /// libraries are "server", native mods default to "required", and anything else is "unknown".
    /// </summary>
    private static string ClientRequirement(ModFacts mod, ManifestFacts manifest)
    {
        if (manifest.Client is not null)
        {
            return manifest.Client;
        }
        if (ModLoaderTypes.IsLegacyRedLoader(mod.LoaderType) &&
            string.Equals(manifest.Platform, "Server", StringComparison.OrdinalIgnoreCase))
        {
            return "server";
        }
        if (ModLoaderTypes.IsLibrary(mod.LoaderType))
        {
            return "server";
        }
        return ModLoaderTypes.IsOpenAcai(mod.LoaderType) ? "required" : "unknown";
    }

    /// <summary>
    /// A missing, oversized, malformed or non-object manifest yields no facts. An exception raised
    /// after some fields were read still returns what was gathered, because the catch block falls
    /// through to the final return.
    /// </summary>
    private static ManifestFacts ReadManifest(string? manifestPath)
    {
        string? client = null;
        string? platform = null;
        string? description = null;
        string? minLoaderVersion = null;
        try
        {
            if (string.IsNullOrWhiteSpace(manifestPath))
            {
                return ManifestFacts.None;
            }
            FileInfo file = new(manifestPath);
            if (!file.Exists || file.Length > MaxManifestBytes)
            {
                return ManifestFacts.None;
            }
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(file.FullName), new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return ManifestFacts.None;
            }
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // Non-string values are ignored whatever their key.
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                string value = property.Value.GetString()!;
                // "client" matches case-sensitively and only for these three values, so any other
                // value leaves the requirement to the fallback rules. Other keys match
                // case-insensitively, and a repeated key keeps its last value.
                if (property.Name == "client" && (value == "required" || value == "optional" || value == "server"))
                {
                    client = value;
                    continue;
                }
                if (string.Equals(property.Name, "platform", StringComparison.OrdinalIgnoreCase))
                {
                    platform = value;
                }
                else if (string.Equals(property.Name, "description", StringComparison.OrdinalIgnoreCase))
                {
                    description = ModManifestText.Description(value);
                }
                else if (string.Equals(property.Name, "minLoaderVersion", StringComparison.OrdinalIgnoreCase))
                {
                    minLoaderVersion = value.Trim();
                }
            }
        }
        catch
        {
        }
        return new ManifestFacts(client, platform, description, minLoaderVersion);
    }

    /// <summary>
    /// Returns uppercase hex, or null for a missing path, a missing file or any read failure.
    /// ConcurrentDictionary.GetOrAdd may run the hashing factory more than once when two threads
    /// race on the same key.
    /// </summary>
    private static string? HashAssembly(string? assemblyPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                return null;
            }
            FileInfo file = new(assemblyPath);
            if (!file.Exists)
            {
                return null;
            }
            return Hashes.GetOrAdd((file.FullName, file.Length, file.LastWriteTimeUtc), key =>
            {
                using FileStream stream = File.OpenRead(key.Path);
                return Convert.ToHexString(SHA256.HashData(stream));
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies inventory entries into immutable records so background tasks never read the live
    /// inventory objects; null entries are dropped.
    /// </summary>
    private static ModFacts[] Snapshot() =>
        (LoaderState.CurrentInventory?.Entries ?? Array.Empty<ModInventoryEntry>())
            .Where(entry => entry is not null)
            .Select(entry => new ModFacts(entry.Id, entry.DisplayName, entry.Version, entry.Author, entry.LoaderType,
                entry.Enabled, entry.AssemblyPath, entry.ManifestPath, entry.InstallSource))
            .ToArray();

    /// <summary>
    /// If the root path cannot be read, this returns null, and Relative then reports full paths.
    /// </summary>
    private static string? GameRoot()
    {
        try
        {
            return FullPath(BepInEx.Paths.GameRootPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// With root C:\Game, C:\Game\mods\A.dll becomes "mods/A.dll". A path outside the root is
    /// returned in full with its original separators.
    /// </summary>
    private static string? Relative(string? path, string? root)
    {
        string? fullPath = FullPath(path);
        if (fullPath is null || string.IsNullOrEmpty(root))
        {
            return fullPath ?? path;
        }
        // Appending the separator keeps root C:\Game from matching C:\GameData.
        string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }
        return fullPath.Substring(prefix.Length).Replace('\\', '/');
    }

    /// <summary>
    /// If GetFullPath throws, the raw input is returned, so comparisons still fall back to the text
    /// as given.
    /// </summary>
    private static string? FullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// "  Boom\r\n   at X" becomes "Boom", and blank input becomes null.
    /// </summary>
    private static string? FirstLine(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return null;
        }
        string line = error.Trim();
        int end = line.IndexOfAny(new[] { '\r', '\n' });
        if (end >= 0)
        {
            line = line.Substring(0, end).TrimEnd();
        }
        return line.Length <= MaxErrorLength ? line : line.Substring(0, MaxErrorLength);
    }

    /// <summary>
    /// None stands for an unreadable or absent manifest, with every field null.
    /// </summary>
    private sealed record ManifestFacts(string? Client, string? Platform, string? Description, string? MinLoaderVersion)
    {
        internal static readonly ManifestFacts None = new(null, null, null, null);
    }

    /// <summary>
    /// A flat copy of one inventory entry's fields, taken at snapshot time.
    /// </summary>
    private sealed record ModFacts(string? Id, string? Name, string? Version, string? Author, string? LoaderType,
        bool Enabled, string? AssemblyPath, string? ManifestPath, string? InstallSource);
}
