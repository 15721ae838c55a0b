/*
 * Parses a server requirements JSON document under fixed limits. The document must be at most 64
 * KiB of strict UTF-8 and have exact field sets at each level, the expected format name and
 * schemaVersion 1. It must list 1 to 128 dortelio-loader packages with valid ID and version text
 * and no IDs that repeat case-insensitively. A successful parse re-serializes the accepted values
 * into canonical UTF-8 bytes, which are stored with the document and handed out only as copies.
 * The same file defines the read-only snapshot types, whose CheckNativeRequirement compares one
 * required dortelio package against the captured entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dortelio.Loader;

public static class ModRequirements
{
    /// <summary>
    /// Applies both to the UTF-8 size of the incoming text and to the canonical bytes produced
    /// after parsing.
    /// </summary>
    public const int MaxDocumentBytes = 64 * 1024;
    public const int MaxPackages = 128;

    public static bool TryParse(
        string json,
        out ModRequirementsDocument document,
        out string error) =>
        ModRequirementsDocument.TryParse(json, out document, out error);
}

/// <summary>
/// Canonical neutral server compatibility requirements. Unknown fields fail closed;
/// the canonical UTF-8 JSON text is written with the runtime JSON writer instead of a hand-rolled encoder.
/// </summary>
public sealed class ModRequirementsDocument
{
    private const string Format = "dortelio.server-requirements";
    /// <summary>
    /// Emits no byte-order mark. The throwing flag makes encoding a string with an unpaired
    /// surrogate raise EncoderFallbackException, which TryParse reports as invalid Unicode.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);
    /// <summary>
    /// These are exact, case-sensitive field sets: TryReadFields rejects any other name and
    /// requires every name listed.
    /// </summary>
    private static readonly string[] DocumentFields = ["format", "schemaVersion", "name", "packages"];
    private static readonly string[] PackageFields = ["loader", "id", "version"];

    /// <summary>
    /// Holds the canonical JSON built by WriteCanonicalUtf8, fixed at construction.
    /// </summary>
    private readonly byte[] _canonicalUtf8;

    private ModRequirementsDocument(string name, ModRequirement[] packages, byte[] canonicalUtf8)
    {
        Name = name;
        Packages = Array.AsReadOnly(packages);
        _canonicalUtf8 = canonicalUtf8;
    }

    public string Name { get; }

    public IReadOnlyList<ModRequirement> Packages { get; }

    // Defensive copy; never expose the internal transmission buffer.
    internal byte[] GetCanonicalUtf8() => (byte[])_canonicalUtf8.Clone();

    /// <summary>
    /// Each rejection sets error to a specific message and returns false, with document null; on
    /// success, error is null. Encoding, JSON and invalid-operation exceptions are caught and
    /// turned into messages, so those failures show only through the return value.
    /// </summary>
    internal static bool TryParse(string json, out ModRequirementsDocument document, out string error)
    {
        document = null;
        error = "Invalid server requirements JSON.";
        if (json == null) return false;
        try
        {
            // The character count is checked first because every UTF-16 unit takes at least one
            // UTF-8 byte. A string over 65,536 units therefore cannot fit and is rejected without
            // measuring; otherwise the exact byte count decides.
            if (json.Length > ModRequirements.MaxDocumentBytes ||
                StrictUtf8.GetByteCount(json) > ModRequirements.MaxDocumentBytes)
            {
                error = "Server requirements must be at most 64 KiB of UTF-8 JSON.";
                return false;
            }

            var utf8 = StrictUtf8.GetBytes(json);
            // Caps nesting at four levels, so deeply nested input fails with JsonException before
            // any field checks run. The expected layout of root object, package array and package
            // objects needs only three levels.
            using var parsed = JsonDocument.Parse(
                utf8,
                new JsonDocumentOptions { MaxDepth = 4 });
            // Fails on a root that is not an object, on an unknown or repeated field, or on a
            // missing field.
            if (!TryReadFields(parsed.RootElement, DocumentFields, out var root, out error)) return false;
            // Each value kind is checked before the value is read. A format given as a number, or
            // a schemaVersion given as text, therefore fails here rather than throwing.
            if (root["format"].ValueKind != JsonValueKind.String || root["format"].GetString() != Format ||
                root["schemaVersion"].ValueKind != JsonValueKind.Number ||
                !root["schemaVersion"].TryGetUInt32(out var schemaVersion) ||
                schemaVersion != 1)
            {
                error = "Expected dortelio.server-requirements with schemaVersion 1.";
                return false;
            }

            if (!TryReadText(root["name"], 120, out var name))
            {
                error = "Name must contain 1 to 120 Unicode scalars, without controls or edge whitespace.";
                return false;
            }

            var packagesElement = root["packages"];
            // The pattern check accepts 1 to 128 elements, so an empty array fails as well as an
            // oversized one.
            if (packagesElement.ValueKind != JsonValueKind.Array ||
                packagesElement.GetArrayLength() is < 1 or > ModRequirements.MaxPackages)
            {
                error = "Server requirements must list between 1 and 128 packages.";
                return false;
            }

            // Sized to the array length. Every element either fills the next slot or returns
            // false, so a loop that completes has filled every slot.
            var packages = new ModRequirement[packagesElement.GetArrayLength()];
            var count = 0;
            // An ID must pass two duplicate checks: an ordinal ignore-case comparison, and an
            // ordinal comparison of its invariant lowercase form. For example, "Mod" after "mod"
            // is rejected by the first set.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var collation = new HashSet<string>(StringComparer.Ordinal);
            using (var enumerator = packagesElement.EnumerateArray())
            {
                while (enumerator.MoveNext())
                {
                if (!TryReadFields(enumerator.Current, PackageFields, out var package, out error)) return false;
                if (package["loader"].ValueKind != JsonValueKind.String ||
                    package["loader"].GetString() != "dortelio")
                {
                    error = "Only the dortelio native package loader is supported.";
                    return false;
                }

                if (!TryReadText(package["id"], 256, out var id))
                {
                    error = "Package ID must contain 1 to 256 Unicode scalars, without controls or edge whitespace.";
                    return false;
                }

                if (!TryReadText(package["version"], 128, out var version))
                {
                    error = "Package version must contain 1 to 128 Unicode scalars, without controls or edge whitespace.";
                    return false;
                }

                if (!seen.Add(id) || !collation.Add(id.ToLowerInvariant()))
                {
                    error = "Duplicate package ID (case-insensitive).";
                    return false;
                }

                packages[count++] = new ModRequirement(id, version);
                }
            }

            var canonical = WriteCanonicalUtf8(name, packages);
            if (canonical.Length > ModRequirements.MaxDocumentBytes)
            {
                error = "The canonical requirements exceed 64 KiB. Use a smaller package list.";
                return false;
            }

            document = new ModRequirementsDocument(name, packages, canonical);
            error = null;
            return true;
        }
        catch (EncoderFallbackException)
        {
            error = "Server requirements contain invalid Unicode.";
        }
        catch (JsonException)
        {
            error = "Invalid server requirements JSON.";
        }
        catch (InvalidOperationException)
        {
            error = "Invalid server requirements JSON or Unicode.";
        }

        return false;
    }

    /// <summary>
    /// Builds an ordinal map from field name to value for an object element. JsonDocument keeps
    /// repeated property names, so TryAdd catches duplicates, and the final count check catches
    /// missing fields. The default error message remains for non-objects and for missing fields.
    /// </summary>
    private static bool TryReadFields(
        JsonElement element,
        string[] allowed,
        out Dictionary<string, JsonElement> fields,
        out string error)
    {
        fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        error = "Server requirements must contain objects with exactly the expected fields.";
        if (element.ValueKind != JsonValueKind.Object) return false;
        using var enumerator = element.EnumerateObject();
        while (enumerator.MoveNext())
        {
            var property = enumerator.Current;
            var name = property.Name;
            if (Array.IndexOf(allowed, name) < 0 || !fields.TryAdd(name, property.Value))
            {
                error = "Server requirements contain an unknown or duplicate field.";
                return false;
            }
        }

        if (fields.Count != allowed.Length)
        {
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Requires a JSON string that is non-empty, has no leading or trailing whitespace and no
    /// control characters, holds at most maxScalars scalars and contains only paired surrogates.
    /// The early length test relies on a scalar taking at most two UTF-16 units. With a limit of
    /// 120, text over 240 units cannot pass and is rejected before scanning.
    /// </summary>
    private static bool TryReadText(JsonElement element, int maxScalars, out string value)
    {
        value = null;
        if (element.ValueKind != JsonValueKind.String) return false;
        var text = element.GetString();
        if (string.IsNullOrEmpty(text) || text.Length > maxScalars * 2 ||
            char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1]))
        {
            return false;
        }

        var scalarCount = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // The count goes up before the surrogate check and skips the low half of a pair, so
            // each pair adds one.
            if (char.IsControl(ch) || ++scalarCount > maxScalars)
            {
                return false;
            }

            if (char.IsHighSurrogate(ch))
            {
                if (++i == text.Length || !char.IsLowSurrogate(text[i]))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(ch))
            {
                return false;
            }
        }

        value = text;
        return true;
    }

    /// <summary>
    /// Writes the accepted values in a fixed field order, using the constant loader and schema
    /// values rather than echoing the input. Documents that differ only in whitespace, field order
    /// or escape spelling therefore produce identical bytes.
    /// </summary>
    private static byte[] WriteCanonicalUtf8(string name, ModRequirement[] packages)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
                   stream,
                   new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("format", Format);
            writer.WriteNumber("schemaVersion", 1);
            writer.WriteString("name", name);
            writer.WriteStartArray("packages");
            foreach (var package in packages)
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

        // Runs after the writer has been disposed, which flushes it, so the buffer holds the
        // complete JSON.
        return stream.ToArray();
    }
}

/// <summary>
/// Holds one ID and version accepted by TryReadText during parsing; its constructor is internal.
/// </summary>
public sealed class ModRequirement
{
    internal ModRequirement(string id, string version)
    {
        Id = id;
        Version = version;
    }

    public string Id { get; }

    public string Version { get; }
}

/// <summary>
/// One snapshot row. LoadedMods stores empty strings in place of null IDs and versions and sets
/// MetadataValid when both pass the text rules. It sets Ambiguous when the same loader reports the
/// ID more than once.
/// </summary>
public sealed class LoadedModEntry
{
    internal LoadedModEntry(
        string loader,
        string id,
        string version,
        ModActivationState state,
        bool direct,
        bool normalized,
        bool metadataValid,
        bool ambiguous)
    {
        Loader = loader;
        Id = id;
        Version = version;
        State = state;
        DirectActivation = direct;
        VersionNormalized = normalized;
        MetadataValid = metadataValid;
        Ambiguous = ambiguous;
    }

    public string Loader { get; }

    public string Id { get; }

    public string Version { get; }

    public ModActivationState State { get; }

    public bool DirectActivation { get; }

    public bool VersionNormalized { get; }

    public bool MetadataValid { get; }

    public bool Ambiguous { get; }
}

/// <summary>
/// Immutable capture of the loaded mods together with the native runtime flags; ObservedAtUtc is
/// taken when the snapshot is constructed.
/// </summary>
public sealed class LoadedModsSnapshot
{
    internal LoadedModsSnapshot(
        IReadOnlyList<LoadedModEntry> entries,
        bool nativeLoadCompleted,
        bool nativeExecutionEnabled,
        bool nativeStopped,
        bool truncated,
        bool unreadable)
    {
        Entries = entries;
        NativeLoadCompleted = nativeLoadCompleted;
        NativeExecutionEnabled = nativeExecutionEnabled;
        NativeStopped = nativeStopped;
        Truncated = truncated;
        HasUnreadableEntries = unreadable;
        ObservedAtUtc = DateTimeOffset.UtcNow;
    }

    public int Schema => 1;

    public DateTimeOffset ObservedAtUtc { get; }

    public IReadOnlyList<LoadedModEntry> Entries { get; }

    public bool NativeLoadCompleted { get; }

    public bool NativeExecutionEnabled { get; }

    public bool NativeStopped { get; }

    public bool Truncated { get; }

    public bool HasUnreadableEntries { get; }

    /// <summary>
    /// Deterministic Dortelio-native compatibility check. BepInEx and RedLoader names are non-authoritative.
    /// </summary>
    public NativeRequirementStatus CheckNativeRequirement(string id, string version)
    {
        // The checks run in a fixed order. Malformed requested text is rejected first. Next comes
        // any snapshot condition that makes the list incomplete or shows the native runtime is not
        // running, and only then the lookup.
        if (!LoadedMods.ValidText(id, 256) || !LoadedMods.ValidText(version, 128))
        {
            return NativeRequirementStatus.InvalidRequirement;
        }

        if (Truncated || HasUnreadableEntries || !NativeLoadCompleted || !NativeExecutionEnabled || NativeStopped)
        {
            return NativeRequirementStatus.Unavailable;
        }

        // Scans every entry rather than stopping at the first match. A second dortelio entry with
        // the same ID, or a single entry already flagged as ambiguous, therefore returns
        // Ambiguous.
        LoadedModEntry match = null;
        for (var i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            // Only dortelio entries count. IDs compare case-insensitively, and versions compare
            // ordinally below.
            if (entry.Loader != "dortelio" || !string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (match != null || entry.Ambiguous)
            {
                return NativeRequirementStatus.Ambiguous;
            }
            match = entry;
        }

        if (match == null) return NativeRequirementStatus.Missing;
        // A matched entry whose text failed validation is reported as Unavailable rather than
        // compared.
        if (!match.MetadataValid) return NativeRequirementStatus.Unavailable;
        if (match.State != ModActivationState.NativeActive) return NativeRequirementStatus.Inactive;
        // Versions must match exactly. With an active "Foo" at "1.0", a request for "foo" at "1.0"
        // gives Matched, and "foo" at "1.0.0" gives VersionMismatch.
        return string.Equals(match.Version, version, StringComparison.Ordinal)
            ? NativeRequirementStatus.Matched
            : NativeRequirementStatus.VersionMismatch;
    }
}
