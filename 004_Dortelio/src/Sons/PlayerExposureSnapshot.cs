/*
 * Holds one player's exposure observation as immutable, validated data and converts it to and from
 * a bounded little-endian binary record. The constructor copies the override and graph arrays and
 * runs Valid, so an instance that TryImport produces has passed the same checks as one built
 * directly. Export writes the fields in a fixed order and TryImport reads them back in that order.
 * Decoding checks the size before and after parsing and reports failure as false plus a detail
 * message rather than throwing.
 */
using System;
using System.IO;

namespace Dortelio.Sons;

/// <summary>
/// One per-component override inside a snapshot; Valid requires a nonzero Identity that is unique
/// within the snapshot, non-empty bounded texts, a ComponentIndex from 0 to 63, and finite Wetness
/// and Rain.
/// </summary>
internal readonly record struct PlayerExposureOverride(
    ulong Identity,
    string ScenePath,
    string Hierarchy,
    int ComponentIndex,
    float Wetness,
    float Rain);

/// <summary>
/// One player's exposure observation with a bounded binary form.
/// Decoding it does not authenticate its source.
/// </summary>
internal sealed class PlayerExposureSnapshot
{
    internal const int MaximumOverrides = 64;
    /// <summary>
    /// Bound on the whole encoded record: the 2097152-byte graph limit plus 65536 bytes of room for
    /// the header and the overrides.
    /// </summary>
    internal const int MaximumBytes = 2162688;

    private const int MaximumGraphBytes = 2097152;
    /// <summary>
    /// Texts are limited both in UTF-16 characters and in UTF-8 bytes; the byte limit also keeps
    /// every length inside the ushort prefix that WriteText emits.
    /// </summary>
    private const int MaximumTextCharacters = 4096;
    private const int MaximumTextBytes = 4096;

    /// <summary>
    /// Strict UTF-8 without a BOM: invalid byte sequences throw on decode instead of being
    /// replaced, and TryImport turns that into a refusal.
    /// </summary>
    private static readonly System.Text.UTF8Encoding TextEncoding = new(false, true);
    private readonly PlayerExposureOverride[] _overrides;
    private readonly byte[] _graph;

    /// <summary>
    /// Returns a copy, so callers cannot alter the bytes that SameObservation and Export read.
    /// </summary>
    internal byte[] CopyGraph() => (byte[])_graph.Clone();

    internal Guid CaptureId { get; }

    internal ulong SourceNetworkId { get; }

    internal ulong Sequence { get; }

    internal int SourceFrame { get; }

    internal PlayerExposureWriter Writer { get; }

    internal float RawWetness { get; }

    internal float RainIntensity { get; }

    internal float ExternalWetness { get; }

    internal bool Raining { get; }

    internal bool Snowing { get; }

    internal int OverrideCount => _overrides.Length;

    internal PlayerExposureOverride OverrideAt(int index) => _overrides[index];

    /// <summary>
    /// Field-by-field equality, including the graph bytes and each override in order; the floats
    /// are compared exactly.
    /// </summary>
    internal bool SameObservation(PlayerExposureSnapshot other)
    {
        if (other == null ||
            CaptureId != other.CaptureId ||
            SourceNetworkId != other.SourceNetworkId ||
            Sequence != other.Sequence ||
            SourceFrame != other.SourceFrame ||
            Writer != other.Writer ||
            RawWetness != other.RawWetness ||
            RainIntensity != other.RainIntensity ||
            ExternalWetness != other.ExternalWetness ||
            Raining != other.Raining ||
            Snowing != other.Snowing ||
            OverrideCount != other.OverrideCount ||
            !_graph.AsSpan().SequenceEqual(other._graph))
        {
            return false;
        }
        // The counts already matched above, so indexing other._overrides stays in range.
        for (int index = 0; index < OverrideCount; index++)
        {
            if (_overrides[index] != other._overrides[index])
                return false;
        }
        return true;
    }

    internal PlayerExposureSnapshot(
        Guid capture,
        ulong source,
        ulong sequence,
        int frame,
        PlayerExposureWriter writer,
        float rawWetness,
        float rainIntensity,
        float externalWetness,
        bool raining,
        bool snowing,
        PlayerExposureOverride[]? overrides,
        byte[]? graph)
    {
        CaptureId = capture;
        SourceNetworkId = source;
        Sequence = sequence;
        SourceFrame = frame;
        Writer = writer;
        RawWetness = rawWetness;
        RainIntensity = rainIntensity;
        ExternalWetness = externalWetness;
        Raining = raining;
        Snowing = snowing;
        // The arrays are cloned so later changes by the caller cannot get past validation; a null
        // array stays null, so Valid rejects it and the constructor throws.
        _overrides = overrides == null ? null! : (PlayerExposureOverride[])overrides.Clone();
        _graph = graph == null ? null! : (byte[])graph.Clone();
        if (!Valid())
            throw new ArgumentException("Invalid actor exposure observation.");
    }

    internal byte[] Export()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // Fixed header value that TryImport checks before reading anything else.
            writer.Write(0x32585845u);
            writer.Write(CaptureId.ToByteArray());
            writer.Write(SourceNetworkId);
            writer.Write(Sequence);
            writer.Write(SourceFrame);
            // Writer is stored as a single byte; Valid limits it to 0 through 8.
            writer.Write((byte)Writer);
            writer.Write(RawWetness);
            writer.Write(RainIntensity);
            writer.Write(ExternalWetness);
            // Flags byte: bit 0 is Raining and bit 1 is Snowing; TryImport rejects any other bit.
            writer.Write((byte)((Raining ? 1 : 0) | (Snowing ? 2 : 0)));
            // The count fits in a byte because Valid caps it at 64.
            writer.Write((byte)_overrides.Length);
            foreach (PlayerExposureOverride overrideValue in _overrides)
            {
                writer.Write(overrideValue.Identity);
                WriteText(writer, overrideValue.ScenePath);
                WriteText(writer, overrideValue.Hierarchy);
                writer.Write(overrideValue.ComponentIndex);
                writer.Write(overrideValue.Wetness);
                writer.Write(overrideValue.Rain);
            }
            // The length prefix lets the importer require that the graph runs exactly to the end
            // of the record.
            writer.Write(_graph.Length);
            writer.Write(_graph);
            writer.Flush();
            // Uses the same bound that TryImport enforces, so Export never returns a record that
            // import would refuse for its size.
            if (stream.Length > MaximumBytes)
                throw new InvalidOperationException("Exposure observation exceeds the transfer bound.");
            return stream.ToArray();
        }
    }

    internal static bool TryImport(byte[]? bytes, out PlayerExposureSnapshot? value,
        out string detail)
    {
        value = null;
        detail = "Exposure observation is malformed or exceeds its bound.";
        // 67 bytes is the smallest valid record: 59 bytes of fixed header and graph length prefix,
        // plus the 8-byte minimum graph, with no overrides.
        if (bytes == null || bytes.Length < 67 ||
            bytes.Length > MaximumBytes)
        {
            return false;
        }
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            using var reader = new BinaryReader(stream, TextEncoding);
            if (reader.ReadUInt32() != 0x32585845u)
                return false;
            Guid capture = new(reader.ReadBytes(16));
            ulong source = reader.ReadUInt64();
            ulong sequence = reader.ReadUInt64();
            int frame = reader.ReadInt32();
            var writer = (PlayerExposureWriter)reader.ReadByte();
            float raw = reader.ReadSingle();
            float rain = reader.ReadSingle();
            float external = reader.ReadSingle();
            byte flags = reader.ReadByte();
            byte count = reader.ReadByte();
            // Unknown flag bits, or more than 64 overrides, end decoding before the override array
            // is allocated.
            if ((flags & ~3) != 0 || count > MaximumOverrides)
                return false;
            var overrides = new PlayerExposureOverride[count];
            for (int index = 0; index < count; index++)
            {
                overrides[index] = new PlayerExposureOverride
                {
                    Identity = reader.ReadUInt64(),
                    ScenePath = ReadText(reader),
                    Hierarchy = ReadText(reader),
                    ComponentIndex = reader.ReadInt32(),
                    Wetness = reader.ReadSingle(),
                    Rain = reader.ReadSingle(),
                };
            }
            // The length must equal the bytes left exactly, so truncated or trailing data is
            // refused; for example, 100 remaining bytes require a graphLength of 100.
            int graphLength = reader.ReadInt32();
            if (graphLength < 8 || graphLength > MaximumGraphBytes ||
                graphLength != stream.Length - stream.Position)
            {
                return false;
            }
            byte[] graph = reader.ReadBytes(graphLength);
            // Confirms that ReadBytes consumed the whole remainder.
            if (stream.Position != stream.Length)
                return false;
            // The constructor reruns Valid, so the semantic rules also apply to imported data:
            // nonzero ids, the writer/sequence pairing and no duplicate identities. Its
            // ArgumentException lands in the catch below.
            value = new PlayerExposureSnapshot(
                capture,
                source,
                sequence,
                frame,
                writer,
                raw,
                rain,
                external,
                (flags & 1) != 0,
                (flags & 2) != 0,
                overrides,
                graph);
            detail = "Exposure observation decoded; this does not authenticate its source or approve its history.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException or InvalidDataException)
        {
            // Short reads surface as EndOfStreamException, which is an IOException; bad UTF-8
            // surfaces as an ArgumentException from the strict decoder, and bad text lengths as
            // InvalidDataException. Other exception types propagate.
            detail = $"Exposure import refused: {ex.Message}";
            return false;
        }
    }

    private bool Valid()
    {
        // Writer/sequence pairing: a Capture writer needs Sequence 0 and every other writer a
        // nonzero Sequence, because the check rejects whenever (Sequence == 0) differs from
        // (Writer == Capture).
        if (CaptureId == Guid.Empty || SourceNetworkId == 0 || SourceFrame < 0 ||
            (byte)Writer > 8 || Sequence == 0 != (Writer == PlayerExposureWriter.Capture) ||
            !Unit(RawWetness) || !float.IsFinite(RainIntensity) ||
            !float.IsFinite(ExternalWetness) || _overrides == null ||
            _overrides.Length > MaximumOverrides || _graph == null ||
            _graph.Length < 8 || _graph.Length > MaximumGraphBytes)
        {
            return false;
        }
        // Recomputes the encoded size as 59 fixed bytes plus the graph, then for each override 24
        // fixed bytes plus both texts' UTF-8 bytes. For example, a 100-byte graph and one override
        // with 10- and 20-byte texts give 59 + 100 + 54 = 213.
        int size = 59 + _graph.Length;
        for (int index = 0; index < _overrides.Length; index++)
        {
            PlayerExposureOverride overrideValue = _overrides[index];
            if (overrideValue.Identity == 0 || !TextValid(overrideValue.ScenePath) ||
                !TextValid(overrideValue.Hierarchy) || overrideValue.ComponentIndex is < 0 or > 63 ||
                !float.IsFinite(overrideValue.Wetness) || !float.IsFinite(overrideValue.Rain))
            {
                return false;
            }
            size += 24 + System.Text.Encoding.UTF8.GetByteCount(overrideValue.ScenePath) +
                System.Text.Encoding.UTF8.GetByteCount(overrideValue.Hierarchy);
            if (size > MaximumBytes)
                return false;
            // Quadratic duplicate-identity check, kept small by the 64-override cap.
            for (int previous = 0; previous < index; previous++)
            {
                if (_overrides[previous].Identity == overrideValue.Identity)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only RawWetness must lie in [0, 1]; the other snapshot floats only need to be finite.
    /// </summary>
    private static bool Unit(float value)
        => float.IsFinite(value) && value >= 0f && value <= 1f;

    private static bool TextValid(string text)
        => !string.IsNullOrEmpty(text) && text.Length <= MaximumTextCharacters &&
           System.Text.Encoding.UTF8.GetByteCount(text) <= MaximumTextBytes;

    /// <summary>
    /// Writes a 2-byte length followed by the raw UTF-8 bytes; the text must already have passed
    /// TextValid so that its length fits the ushort.
    /// </summary>
    private static void WriteText(BinaryWriter writer, string text)
    {
        byte[] encoded = System.Text.Encoding.UTF8.GetBytes(text);
        writer.Write((ushort)encoded.Length);
        writer.Write(encoded);
    }

    private static string ReadText(BinaryReader reader)
    {
        // A zero-length text is refused here, matching TextValid's rejection of empty text in the
        // constructor.
        int length = reader.ReadUInt16();
        if (length is < 1 or > MaximumTextBytes)
            throw new InvalidDataException("Invalid exposure identity length.");
        byte[] encoded = reader.ReadBytes(length);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // read is turned into an exception here.
        if (encoded.Length != length)
            throw new EndOfStreamException();
        return TextEncoding.GetString(encoded);
    }
}
