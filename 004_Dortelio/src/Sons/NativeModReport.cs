/*
 * Defines a binary frame format for mod admission messages and a JSON report of natively loaded
 * mods. ModAdmissionWire writes and parses frames with a 48-byte header, a 32-byte nonce and, for
 * Data frames, one chunk of at most 208 bytes of a document of up to 64 KiB. The same IsValid
 * check gates both writing and reading, so any frame Write emits also passes TryRead.
 * NativeModReport serializes the loader's "dortelio" entries to UTF-8 JSON, and TryRead parses
 * that JSON back under strict rules. Both directions go through ValidateEntry and CreateSnapshot,
 * so limits and ambiguity flags come out the same on either side. ModAdmissionSnapshot holds one
 * peer's admission outcome, fixed at construction.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Dortelio.Sons
{
    /// <summary>
    /// Holds one peer's admission outcome at one moment; every property is get-only and set only in
    /// the constructor.
    /// </summary>
    public sealed class ModAdmissionSnapshot
    {
        /// <summary>
        /// A null name becomes "" and a null report becomes an empty array, but results is stored
        /// as given and may still be null.
        /// </summary>
        internal ModAdmissionSnapshot(ControlPeer peer, ModAdmissionState state,
            string reason, string name, IReadOnlyList<ModRequirementResult> results, IReadOnlyList<Loader.LoadedModEntry> reported)
        {
            Peer = peer;
            State = state;
            EndReason = reason;
            RequirementsName = name ?? "";
            Requirements = results;
            ReportedNativeMods = reported ?? Array.Empty<Loader.LoadedModEntry>();
            // Taken from the clock when the snapshot is built, not when the state it records was
            // reached.
            ObservedAtUtc = DateTimeOffset.UtcNow;
        }
        public ControlPeer Peer { get; }
        public ModAdmissionState State { get; }
        public string EndReason { get; }
        public string RequirementsName { get; }
        public IReadOnlyList<ModRequirementResult> Requirements { get; }
        public IReadOnlyList<Loader.LoadedModEntry> ReportedNativeMods { get; }
        public DateTimeOffset ObservedAtUtc { get; }
    }

    /// <summary>
    /// One decoded frame; Stream is set only for Data and Ack, and Rejection only for Rejected,
    /// otherwise each holds 0.
    /// </summary>
    internal sealed class ModAdmissionFrame
    {
        internal readonly ModAdmissionKind Kind;
        internal readonly ModAdmissionStream Stream;
        internal readonly ModAdmissionRejection Rejection;
        internal readonly int Offset, Total;
        private readonly byte[] _nonce, _data;
        internal ReadOnlySpan<byte> Nonce => _nonce;
        internal ReadOnlySpan<byte> Data => _data;
        internal ModAdmissionFrame(ModAdmissionKind kind, ModAdmissionStream stream,
            ModAdmissionRejection rejection, ReadOnlySpan<byte> nonce, int offset,
            int total, ReadOnlySpan<byte> data)
        {
            Kind = kind;
            Stream = stream;
            Rejection = rejection;
            Offset = offset;
            Total = total;
            // ToArray copies both spans, so the frame stays valid after the caller reuses or
            // releases the payload buffer.
            _nonce = nonce.ToArray();
            _data = data.ToArray();
        }
    }

    /// <summary>
    /// Header layout, little-endian: bytes 0-3 magic, 4-5 version, 6 kind, 7 selector, 8-39 nonce,
    /// 40-43 offset, 44-47 total, then data. The largest frame is 48 + 208 = 256 bytes.
    /// </summary>
    internal static class ModAdmissionWire
    {
        internal const ushort ProtocolVersion = 1;
        internal const int NonceBytes = 32;
        internal const int HeaderBytes = 48;
        internal const int MaxData = 208;
        internal const int MaxDocumentBytes = 64 * 1024;
        private const uint Magic = 0x414D534D; // "MSMA" little-endian.

        /// <summary>
        /// Checks only the first four bytes, so callers can route a payload before it is fully
        /// validated.
        /// </summary>
        internal static bool MatchesMagic(ReadOnlySpan<byte> payload) =>
            payload.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(payload) == Magic;

        /// <summary>
        /// Returns false rather than throwing, and frame stays null on any failure.
        /// </summary>
        internal static bool TryRead(ReadOnlySpan<byte> payload, out ModAdmissionFrame frame)
        {
            frame = null;
            if (payload.Length < HeaderBytes ||
                !MatchesMagic(payload) ||
                BinaryPrimitives.ReadUInt16LittleEndian(payload[4..6]) != ProtocolVersion)
                return false;
            var kind = (ModAdmissionKind)payload[6];
            byte selector = payload[7];
            var nonce = payload[8..(8 + NonceBytes)];
            int offset = BinaryPrimitives.ReadInt32LittleEndian(payload[40..44]);
            int total = BinaryPrimitives.ReadInt32LittleEndian(payload[44..48]);
            // Everything after the header is data; IsValid then requires its length to match
            // exactly what kind, offset and total allow, so trailing bytes cause rejection.
            var data = payload[HeaderBytes..];
            if (!IsValid(kind, selector, nonce, offset, total, data.Length)) return false;
            frame = new ModAdmissionFrame(kind,
                kind is ModAdmissionKind.Data or ModAdmissionKind.Ack ? (ModAdmissionStream)selector : 0,
                kind == ModAdmissionKind.Rejected ? (ModAdmissionRejection)selector : 0,
                nonce, offset, total, data);
            return true;
        }

        /// <summary>
        /// Cuts the chunk at offset from the whole document. For a 500-byte document the valid
        /// offsets are 0, 208 and 416, and the last chunk holds 500 - 416 = 84 bytes.
        /// </summary>
        internal static byte[] WriteData(ReadOnlySpan<byte> nonce, ModAdmissionStream stream, int offset,
            ReadOnlySpan<byte> document)
        {
            // These checks repeat the Data rules in IsValid against the full document, so the
            // Slice below cannot run out of range.
            if (document.Length < 1 || document.Length > MaxDocumentBytes ||
                offset < 0 || offset >= document.Length || offset % MaxData != 0)
                throw new ArgumentException("Invalid mod admission frame fields.");
            var data = document.Slice(offset, Math.Min(MaxData, document.Length - offset));
            return Write(ModAdmissionKind.Data, (byte)stream, nonce, offset, document.Length, data);
        }

        /// <summary>
        /// Offset must be a multiple of 208 or equal total; for a 500-byte document the valid
        /// values are 208, 416 and 500, the end of each possible data chunk.
        /// </summary>
        internal static byte[] WriteAck(ReadOnlySpan<byte> nonce, ModAdmissionStream stream,
            int offset, int total) =>
            Write(ModAdmissionKind.Ack, (byte)stream, nonce, offset, total, ReadOnlySpan<byte>.Empty);

        internal static byte[] WriteAccepted(ReadOnlySpan<byte> nonce) =>
            Write(ModAdmissionKind.Accepted, 0, nonce, 0, 0, ReadOnlySpan<byte>.Empty);

        internal static byte[] WriteRejected(ReadOnlySpan<byte> nonce, ModAdmissionRejection rejection) =>
            Write(ModAdmissionKind.Rejected, (byte)rejection, nonce, 0, 0, ReadOnlySpan<byte>.Empty);

        /// <summary>
        /// Validates before allocating, so invalid fields throw ArgumentException and no partial
        /// frame is returned.
        /// </summary>
        private static byte[] Write(ModAdmissionKind kind, byte selector, ReadOnlySpan<byte> nonce,
            int offset, int total, ReadOnlySpan<byte> data)
        {
            if (!IsValid(kind, selector, nonce, offset, total, data.Length))
                throw new ArgumentException("Invalid mod admission frame fields.");
            var bytes = new byte[HeaderBytes + data.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4, 2), ProtocolVersion);
            bytes[6] = (byte)kind;
            bytes[7] = selector;
            nonce.CopyTo(bytes.AsSpan(8, NonceBytes));
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40, 4), offset);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(44, 4), total);
            data.CopyTo(bytes.AsSpan(HeaderBytes));
            return bytes;
        }

        /// <summary>
        /// Shared by reading and writing. Each kind has its own rules for selector, offset, total
        /// and data length, and every kind requires a 32-byte nonce.
        /// </summary>
        private static bool IsValid(ModAdmissionKind kind, byte selector,
            ReadOnlySpan<byte> nonce, int offset, int total, int dataLength)
        {
            if (nonce.Length != NonceBytes) return false;
            switch (kind)
            {
                case ModAdmissionKind.Data:
                    // Offsets must start on a 208-byte boundary and the data must be exactly the
                    // chunk that starts there; total 300 with offset 208 needs exactly 92 bytes.
                    if (!IsStream(selector) || total is < 1 or > MaxDocumentBytes ||
                        offset < 0 || offset >= total || offset % MaxData != 0 ||
                        dataLength != Math.Min(MaxData, total - offset)) return false;
                    break;
                case ModAdmissionKind.Ack:
                    // Offset 0 is refused, and an offset past total is refused. An offset that is
                    // not a multiple of 208 passes only when it equals total.
                    if (!IsStream(selector) || total is < 1 or > MaxDocumentBytes ||
                        offset is < 1 or > MaxDocumentBytes || offset > total ||
                        (offset != total && offset % MaxData != 0) || dataLength != 0) return false;
                    break;
                case ModAdmissionKind.Accepted:
                    if (selector != 0 || offset != 0 || total != 0 || dataLength != 0) return false;
                    break;
                case ModAdmissionKind.Rejected:
                    // Only selector values 1 through 5 are accepted as a rejection code.
                    if (selector is < 1 or > 5 || offset != 0 || total != 0 || dataLength != 0)
                        return false;
                    break;
                default:
                    return false;
            }
            // After the per-kind checks pass, a nonce made only of zero bytes still fails the
            // frame.
            foreach (byte value in nonce)
                if (value != 0) return true;
            return false;
        }

        private static bool IsStream(byte selector) =>
            selector is (byte)ModAdmissionStream.Requirements or (byte)ModAdmissionStream.Report;
    }

    internal static class NativeModReport
    {
        /// <summary>
        /// Any exception, including a FormatException from ValidateEntry, is caught, and the method
        /// then returns false with the generic error text.
        /// </summary>
        internal static bool TryCapture(out byte[] utf8, out Loader.LoadedModsSnapshot snapshot,
            out string error)
        {
            utf8 = null; snapshot = null; error = "Native mod report capture failed.";
            try
            {
                if (Loader.LoadedMods.TryCapture(out var nativeSnapshot) !=
                    Loader.LoadedModsReadStatus.Success) return false;
                var entries = new List<Loader.LoadedModEntry>();
                foreach (var entry in nativeSnapshot.Entries)
                {
                    // Entries from other loaders are skipped before counting, so they never count
                    // toward MaxEntries.
                    if (entry.Loader != "dortelio") continue;
                    // A 513th matching entry fails the whole capture instead of truncating the
                    // list.
                    if (entries.Count == MaxEntries) return false;
                    ValidateEntry(entry.Id, entry.Version, entry.State, entry.MetadataValid);
                    entries.Add(entry);
                }
                // The JSON is written from the rebuilt snapshot, not the raw entries, so
                // "ambiguous" already includes duplicate ids found by CreateSnapshot.
                var values = CreateSnapshot(entries,
                    nativeSnapshot.NativeLoadCompleted, nativeSnapshot.NativeExecutionEnabled,
                    nativeSnapshot.NativeStopped, nativeSnapshot.Truncated,
                    nativeSnapshot.HasUnreadableEntries);
                using var stream = new MemoryStream();
                using var writer = new Utf8JsonWriter(stream);
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", 1);
                writer.WriteBoolean("nativeLoadCompleted", values.NativeLoadCompleted);
                writer.WriteBoolean("nativeExecutionEnabled", values.NativeExecutionEnabled);
                writer.WriteBoolean("nativeStopped", values.NativeStopped);
                writer.WriteBoolean("truncated", values.Truncated);
                writer.WriteBoolean("hasUnreadableEntries", values.HasUnreadableEntries);
                writer.WriteStartArray("mods");
                foreach (var entry in values.Entries)
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", entry.Id);
                    writer.WriteString("version", entry.Version);
                    writer.WriteNumber("state", (int)entry.State);
                    writer.WriteBoolean("metadataValid", entry.MetadataValid);
                    writer.WriteBoolean("ambiguous", entry.Ambiguous);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
                writer.Flush();
                // The size check runs only after the whole document is written, so an oversized
                // report is detected here and discarded.
                if (stream.Length > MaxBytes) return false;
                utf8 = stream.ToArray(); snapshot = values; error = "";
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Accepts only the exact shape TryCapture writes: the same property names, no extras, and
        /// schema version 1.
        /// </summary>
        internal static bool TryRead(ReadOnlySpan<byte> utf8, out Loader.LoadedModsSnapshot snapshot,
            out string error)
        {
            snapshot = null; error = "Invalid native mod report.";
            if (utf8.Length == 0 || utf8.Length > MaxBytes) return false;
            try
            {
                // The strict encoder throws on malformed UTF-8, so invalid byte sequences fail
                // here before JSON parsing starts.
                StrictUtf8.GetCharCount(utf8);
                using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions
                {
                    MaxDepth = 8, AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow
                });
                var root = ReadFields(document.RootElement,
                    "schemaVersion", "nativeLoadCompleted", "nativeExecutionEnabled", "nativeStopped",
                    "truncated", "hasUnreadableEntries", "mods");
                if (ReadInt(root["schemaVersion"]) != 1) return false;
                bool loadCompleted = ReadBool(root["nativeLoadCompleted"]);
                bool executionEnabled = ReadBool(root["nativeExecutionEnabled"]);
                bool stopped = ReadBool(root["nativeStopped"]);
                bool truncated = ReadBool(root["truncated"]);
                bool unreadable = ReadBool(root["hasUnreadableEntries"]);
                var mods = root["mods"];
                // The array length is checked before the list is allocated, so the initial
                // capacity is at most 512.
                if (mods.ValueKind != JsonValueKind.Array || mods.GetArrayLength() > MaxEntries)
                    return false;
                var entries = new List<Loader.LoadedModEntry>(mods.GetArrayLength());
                foreach (var element in mods.EnumerateArray())
                {
                    var fields = ReadFields(element, "id", "version", "state", "metadataValid", "ambiguous");
                    string id = ReadString(fields["id"]);
                    string version = ReadString(fields["version"]);
                    // The cast accepts any int; ValidateEntry below then rejects values outside
                    // the five listed states.
                    var state = (Loader.ModActivationState)ReadInt(fields["state"]);
                    bool validMetadata = ReadBool(fields["metadataValid"]);
                    bool ambiguous = ReadBool(fields["ambiguous"]);
                    ValidateEntry(id, version, state, validMetadata);
                    // Entries rebuilt from the wire always carry the "dortelio" loader and false
                    // for the two unreported flags, whatever the sender held.
                    entries.Add(new Loader.LoadedModEntry("dortelio", id, version, state,
                        false, false, validMetadata, ambiguous));
                }
                snapshot = CreateSnapshot(entries, loadCompleted, executionEnabled, stopped, truncated, unreadable);
                error = "";
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Requires an object whose property names are exactly the given set under case-sensitive
        /// comparison. An unknown name, a repeated name or a missing name each throw
        /// FormatException.
        /// </summary>
        private static Dictionary<string, JsonElement> ReadFields(JsonElement element, params string[] names)
        {
            if (element.ValueKind != JsonValueKind.Object) throw new FormatException();
            var result = new Dictionary<string, JsonElement>(names.Length, StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                string name = property.Name;
                if (Array.IndexOf(names, name) < 0 || !result.TryAdd(name, property.Value))
                    throw new FormatException();
            }
            if (result.Count != names.Length) throw new FormatException();
            return result;
        }

        private static int ReadInt(JsonElement element)
        {
            // TryGetInt32 fails for fractions or values out of range, such as 1.5 or 3000000000,
            // so those throw as well.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value))
                throw new FormatException();
            return value;
        }

        private static bool ReadBool(JsonElement element)
        {
            if (element.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw new FormatException();
            return element.GetBoolean();
        }

        private static string ReadString(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.String) throw new FormatException();
            return element.GetString();
        }

        /// <summary>
        /// Throws FormatException instead of returning false, so each caller relies on its
        /// surrounding catch.
        /// </summary>
        private static void ValidateEntry(string id, string version,
            Loader.ModActivationState state, bool metadataValid)
        {
            ValidateString(id, MaxIdScalars);
            ValidateString(version, MaxVersionScalars);
            if (state is not Loader.ModActivationState.NativeNotActivated and not
                    Loader.ModActivationState.NativeDeferred and not
                    Loader.ModActivationState.NativeActive and not
                    Loader.ModActivationState.NativeFailed and not
                    Loader.ModActivationState.NativeStopped)
                throw new FormatException();
            // The extra ValidText check runs only for entries that claim valid metadata.
            if (metadataValid &&
                (!Loader.LoadedMods.ValidText(id, MaxIdScalars) ||
                 !Loader.LoadedMods.ValidText(version, MaxVersionScalars)))
                throw new FormatException();
        }

        /// <summary>
        /// The length test is a cheap first bound: an id allows 256 scalars, so any string longer
        /// than 512 UTF-16 units fails before the runes are counted.
        /// </summary>
        private static void ValidateString(string value, int maxScalars)
        {
            if (value == null || value.Length > maxScalars * MaxUtf16CodeUnitsPerScalar)
                throw new FormatException();
            // The strict encoder throws on lone surrogates, which also keeps EnumerateRunes below
            // from meeting invalid data.
            StrictUtf8.GetByteCount(value);
            int scalars = 0;
            // A surrogate pair counts as one scalar, so an id of 256 emoji is accepted even though
            // it is 512 code units long.
            foreach (var _ in value.EnumerateRunes())
                if (++scalars > maxScalars) throw new FormatException();
        }

        /// <summary>
        /// Rebuilds every entry with the "dortelio" loader and false for the two unreported flags,
        /// so captured and parsed snapshots take the same form.
        /// </summary>
        private static Loader.LoadedModsSnapshot CreateSnapshot(
            List<Loader.LoadedModEntry> entries, bool loadCompleted,
            bool executionEnabled, bool stopped, bool truncated, bool unreadable)
        {
            // Comparison ignores case, so "ModA" and "moda" count as the same id. Every copy of
            // such an id is flagged ambiguous, not only the later ones.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
                if (!seen.Add(entry.Id)) duplicated.Add(entry.Id);
            var values = new Loader.LoadedModEntry[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                values[i] = new Loader.LoadedModEntry("dortelio", entry.Id, entry.Version,
                    entry.State, false, false, entry.MetadataValid,
                    entry.Ambiguous || duplicated.Contains(entry.Id));
            }
            return new Loader.LoadedModsSnapshot(
                Array.AsReadOnly(values), loadCompleted, executionEnabled, stopped,
                truncated, unreadable);
        }

        /// <summary>
        /// This matches ModAdmissionWire.MaxDocumentBytes, so a report that passes this limit can
        /// fit in one chunked transfer.
        /// </summary>
        private const int MaxBytes = 64 * 1024;
        private const int MaxEntries = 512;
        private const int MaxIdScalars = 256;
        private const int MaxVersionScalars = 128;
        private const int MaxUtf16CodeUnitsPerScalar = 2;
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    }
}
