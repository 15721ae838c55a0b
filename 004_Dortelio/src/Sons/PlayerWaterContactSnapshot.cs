/*
 * Turns a player's water-contact state into a length-prefixed binary blob and back. The blob holds
 * the sensor continuation, collider identities, index lists, tags and an attached runtime record.
 * Export writes fields in a fixed order, and TryImport must read them back in exactly that order.
 * TryImport checks each count, range, flag byte and float while it reads, and rejects the blob
 * unless every byte is used. Both directions share the same helpers for flags, floats, vectors,
 * text and identities.
 */
#nullable enable annotations
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace Dortelio.Sons
{
    /// <summary>
    /// Runtime part of the snapshot, serialized after the main fields; HeightProvider is accepted
    /// from -1 to 2 and FlowProvider from -1 to 1 on import.
    /// </summary>
    internal sealed record WaterContactRuntimeState(bool SensorOnBody, bool SensorOnStay, IReadOnlyList<WaterColliderIdentity> BodyColliders, int HeightProvider, int FlowProvider, IReadOnlyList<Vector3> HeightPositions, IReadOnlyList<Vector3> Heights, IReadOnlyList<Vector3> Normals, IReadOnlyList<Vector3> Velocities, float HeightMinimum, IReadOnlyList<Vector3> FlowPositions, IReadOnlyList<Vector3> Flows, float FlowMinimum);
    /// <summary>
    /// Immutable once built: the constructor copies its arrays into read-only wrappers, so later
    /// changes to the caller's arrays do not reach the snapshot.
    /// </summary>
    public sealed class PlayerWaterContactSnapshot
    {
        /// <summary>
        /// Caps on decoded data: 256 identities, tags and tracked indices, 4096 scratch indices, 4
        /// KiB per encoded string, and 2 MiB per whole export or import.
        /// </summary>
        internal const int MaximumContacts = 256; internal const int MaximumScratch = 4096; internal const int MaximumStringBytes = 4 * 1024; public const int MaximumExportBytes = 2 * 1024 * 1024; private const uint Magic = 0x3243_5750;
        /// <summary>
        /// MaximumVectors caps each runtime vector list at 16 entries; MaximumEnvelopeBytes is the
        /// largest budget TryExportForEnvelope accepts.
        /// </summary>
        private const int MaximumVectors = 16; private const int MaximumEnvelopeBytes = 1024 * 1024;
        /// <summary>
        /// UTF-8 without a byte order mark that throws on invalid bytes, so malformed text in an
        /// import fails decoding instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding TextEncoding = new(false, true);
        /// <summary>
        /// A null runtime throws, so every export ends with a runtime section and ReadRuntime can
        /// read one unconditionally.
        /// </summary>
        private static void WriteRuntime(BinaryWriter w, WaterContactRuntimeState? s) { if (s == null) { throw new InvalidDataException("Water runtime state is required."); } w.Write(s.SensorOnBody); w.Write(s.SensorOnStay); w.Write(s.BodyColliders.Count); foreach (var b in s.BodyColliders) { WriteIdentity(w, b); } w.Write(s.HeightProvider); w.Write(s.FlowProvider); WriteVectors(w, s.HeightPositions); WriteVectors(w, s.Heights); WriteVectors(w, s.Normals); WriteVectors(w, s.Velocities); w.Write(s.HeightMinimum); WriteVectors(w, s.FlowPositions); WriteVectors(w, s.Flows); w.Write(s.FlowMinimum); }
        /// <summary>
        /// The vector lists are read in the same order WriteRuntime writes them, with each minimum
        /// float placed after its group; each body collider must be present, not a null marker.
        /// </summary>
        private static WaterContactRuntimeState ReadRuntime(BinaryReader r) { bool on = B(r), st = B(r); var bodies = new WaterColliderIdentity[Count(r, MaximumContacts, false)]; for (int i = 0; i < bodies.Length; i++) { bodies[i] = ReadIdentity(r) ?? throw new InvalidDataException(); } int hp = r.ReadInt32(), fp = r.ReadInt32(); if (hp < -1 || hp > 2 || fp < -1 || fp > 1) { throw new InvalidDataException(); } return new WaterContactRuntimeState(on, st, Array.AsReadOnly(bodies), hp, fp, ReadVectors(r)!, ReadVectors(r)!, ReadVectors(r)!, ReadVectors(r)!, F(r), ReadVectors(r)!, ReadVectors(r)!, F(r)); }
        /// <summary>
        /// A count of -1 marks a null list, so null and empty lists come back distinct.
        /// </summary>
        private static void WriteVectors(BinaryWriter w, IReadOnlyList<Vector3>? values) { w.Write(values == null ? -1 : values.Count); if (values != null) { foreach (var v in values) { V(w, v); } } }
        /// <summary>
        /// Count allows -1 here and caps at 16, so a hostile count cannot force a large allocation.
        /// </summary>
        private static IReadOnlyList<Vector3>? ReadVectors(BinaryReader r) { int n = Count(r, MaximumVectors, true); if (n < 0) { return null; } var values = new Vector3[n]; for (int i = 0; i < n; i++) { values[i] = V(r); } return Array.AsReadOnly(values); }
        public ulong SourceNetworkId { get; }
        public int PrefabId { get; }
        public int StateTypeId { get; }
        public WaterSensorContinuation State { get; }
        public WaterColliderIdentity StayCollider { get; }
        public IReadOnlyList<WaterColliderIdentity> Identities { get; }
        public IReadOnlyList<int>? Tracked { get; }
        public IReadOnlyList<int>? TrackedOcean { get; }
        public IReadOnlyList<int>? Scratch { get; }
        public IReadOnlyList<string>? Tags { get; }
        public int LastWaterCollider { get; }
        internal WaterContactRuntimeState? Runtime { get; }
        /// <summary>
        /// Identities must be non-null; the other arrays may be null and stay null. Runtime is
        /// stored as given.
        /// </summary>
        internal PlayerWaterContactSnapshot(ulong source, int prefab, int stateType, WaterSensorContinuation state, WaterColliderIdentity stay, WaterColliderIdentity[] identities, int[]? tracked, int[]? ocean, int[]? scratch, string[]? tags, int last, WaterContactRuntimeState? runtime) { SourceNetworkId = source; PrefabId = prefab; StateTypeId = stateType; State = state; StayCollider = stay; Identities = Array.AsReadOnly((WaterColliderIdentity[])identities.Clone()); Tracked = Copy(tracked); TrackedOcean = Copy(ocean); Scratch = Copy(scratch); Tags = tags == null ? null : Array.AsReadOnly((string[])tags.Clone()); LastWaterCollider = last; Runtime = runtime; }
        private static IReadOnlyList<int>? Copy(int[]? values) { return values == null ? null : Array.AsReadOnly((int[])values.Clone()); }
        /// <summary>
        /// Returns false rather than throwing. For example, a budget of 500 with a 600-byte export,
        /// a negative budget, a budget above 1 MiB, or an export that throws InvalidDataException
        /// all return false with bytes null.
        /// </summary>
        public bool TryExportForEnvelope(int remainingBytes, out byte[]? bytes) { bytes = null; if (remainingBytes < 0 || remainingBytes > MaximumEnvelopeBytes) { return false; } try { var exported = Export(); if (exported.Length > remainingBytes) { return false; } bytes = exported; return true; } catch (InvalidDataException) { return false; } }
        /// <summary>
        /// The State fields are written in the exact order of the WaterSensorContinuation
        /// constructor arguments in TryImport; reordering either side corrupts every later field.
        /// The size check runs after all writes, so an oversized snapshot is fully encoded before
        /// it throws.
        /// </summary>
        public byte[] Export() { using var stream = new MemoryStream(); using (var w = new BinaryWriter(stream, TextEncoding, true)) { w.Write(Magic); w.Write(SourceNetworkId); w.Write(PrefabId); w.Write(StateTypeId); var s = State; w.Write(s.SourceFrame); w.Write(s.CacheFrame); w.Write(s.CaveFrame); w.Write(s.CaveInterval); w.Write(s.StayInterval); w.Write(s.StayOffset); w.Write(s.InWater); w.Write(s.InOcean); w.Write(s.InCave); w.Write(s.AutoUpdate); w.Write(s.RefreshOnTrigger); w.Write(s.OceanMode); w.Write(s.WaterMask); w.Write(s.BlockerMask); w.Write(s.CombinedMask); w.Write(s.ObjectWidth); w.Write(s.WaterHeight); w.Write(s.WaterDepth); w.Write(s.VolumeLevel); w.Write(s.OceanSeaLevel); V(w, s.Normal); V(w, s.SurfaceVelocity); V(w, s.LastManualPosition); V(w, s.SensorPosition); Q(w, s.SensorRotation); V(w, s.SensorScale); w.Write(s.HasBody); V(w, s.BodyPosition); Q(w, s.BodyRotation); w.Write(s.HasCaveOverride); w.Write(s.HasHeightHelper); w.Write(s.HasFlowHelper); w.Write(s.RunnerRegistered); WriteIdentity(w, StayCollider); w.Write(Identities.Count); foreach (var i in Identities) { WriteIdentity(w, i); } WriteIndices(w, Tracked); WriteIndices(w, TrackedOcean); WriteIndices(w, Scratch); w.Write(Tags?.Count ?? -1); if (Tags != null) { foreach (var t in Tags) { WriteText(w, t); } } w.Write(LastWaterCollider); WriteRuntime(w, Runtime); if (stream.Length > MaximumExportBytes) { throw new InvalidDataException("Water contact export exceeds its bound."); } return stream.ToArray(); } }
        /// <summary>
        /// Inputs over 2 MiB or under 24 bytes are rejected before parsing. Index lists are bounded
        /// by the identity count just read, so with 3 identities each index must lie in -1..2.
        /// Trailing bytes after the runtime section also fail the import. I/O, argument and format
        /// exceptions become false; UTF-8 decode errors are argument exceptions, so they are
        /// covered too.
        /// </summary>
        public static bool TryImport(ReadOnlySpan<byte> bytes, out PlayerWaterContactSnapshot? snapshot) { snapshot = null; if (bytes.Length > MaximumExportBytes || bytes.Length < 24) { return false; } try { using var source = new MemoryStream(bytes.ToArray(), false); using var r = new BinaryReader(source, TextEncoding); if (r.ReadUInt32() != Magic) { return false; } ulong src = r.ReadUInt64(); int prefab = r.ReadInt32(), stateType = r.ReadInt32(); var state = new WaterSensorContinuation(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), F(r), B(r), B(r), B(r), B(r), B(r), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), F(r), F(r), F(r), F(r), F(r), V(r), V(r), V(r), V(r), Q(r), V(r), B(r), V(r), Q(r), B(r), B(r), B(r), B(r)); if (src == 0 || state.SourceFrame < 0 || state.OceanMode is < 0 or > 2) { return false; } var stay = ReadIdentity(r); int count = Count(r, MaximumContacts, false); var identities = new WaterColliderIdentity[count]; for (int i = 0; i < count; i++) { identities[i] = ReadIdentity(r) ?? throw new InvalidDataException(); } var tracked = ReadIndices(r, MaximumContacts, count); var ocean = ReadIndices(r, MaximumContacts, count); var scratch = ReadIndices(r, MaximumScratch, count); int tagCount = Count(r, MaximumContacts, true); string[]? tags = tagCount < 0 ? null : new string[tagCount]; if (tags != null) { for (int i = 0; i < tags.Length; i++) { tags[i] = ReadText(r); } } int last = r.ReadInt32(); var runtime = ReadRuntime(r); if (last < -1 || last >= count || source.Position != source.Length) { return false; } snapshot = new PlayerWaterContactSnapshot(src, prefab, stateType, state, stay, identities, tracked, ocean, scratch, tags, last, runtime); return true; } catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { return false; } }
        /// <summary>
        /// A leading flag byte marks a null identity. Route, ComponentIndex and GeometryDigest come
        /// last because ReadIdentity sets them in an initializer after the constructor arguments.
        /// </summary>
        private static void WriteIdentity(BinaryWriter w, WaterColliderIdentity? i) { w.Write(i != null); if (i == null) { return; } w.Write((byte)i.Kind); w.Write(i.NetworkId); w.Write(i.PrefabId); w.Write(i.StateTypeId); WriteText(w, i.ScenePath); WriteText(w, i.HierarchyPath); w.Write(i.Shape); w.Write(i.Layer); WriteText(w, i.Tag); w.Write(i.Enabled); w.Write(i.Active); w.Write(i.IsTrigger); w.Write(i.IsOcean); V(w, i.Position); Q(w, i.Rotation); V(w, i.Scale); V(w, i.Center); V(w, i.Size); w.Write(i.Radius); w.Write(i.Height); w.Write(i.Direction); WriteText(w, i.Route); w.Write(i.ComponentIndex); WriteText(w, i.GeometryDigest); }
        /// <summary>
        /// Validation runs only after the whole identity is read, so the reader is already
        /// positioned past it. The two Bolt kinds additionally require a nonzero network id.
        /// </summary>
        private static WaterColliderIdentity? ReadIdentity(BinaryReader r) { if (!B(r)) { return null; } var kind = (WaterColliderIdentityKind)r.ReadByte(); ulong network = r.ReadUInt64(); int prefab = r.ReadInt32(), state = r.ReadInt32(); string? scene = ReadText(r), hierarchy = ReadText(r); int shape = r.ReadInt32(), layer = r.ReadInt32(); string? tag = ReadText(r); var identity = new WaterColliderIdentity(kind, network, prefab, state, scene, hierarchy, shape, layer, tag, B(r), B(r), B(r), B(r), V(r), Q(r), V(r), V(r), V(r), F(r), F(r), r.ReadInt32()) { Route = ReadText(r), ComponentIndex = r.ReadInt32(), GeometryDigest = ReadText(r) }; int kindRaw = (byte)kind; if (kindRaw is < 0 or > 4 || ((kind is WaterColliderIdentityKind.BoltRootCollider or WaterColliderIdentityKind.BoltDescendantCollider) && network == 0) || shape is < 0 or > 4 || layer is < 0 or > 31 || identity.ComponentIndex is < 0 or > MaximumContacts) { throw new InvalidDataException(); } return identity; }
        private static void WriteIndices(BinaryWriter w, IReadOnlyList<int>? values) { w.Write(values == null ? -1 : values.Count); if (values != null) { foreach (int v in values) { w.Write(v); } } }
        /// <summary>
        /// Each value must be -1 or a valid position in the identity array, keeping stored indices
        /// dereferenceable against Identities.
        /// </summary>
        private static int[]? ReadIndices(BinaryReader r, int maximum, int identities) { int n = Count(r, maximum, true); if (n < 0) { return null; } var values = new int[n]; for (int i = 0; i < n; i++) { values[i] = r.ReadInt32(); if (values[i] < -1 || values[i] >= identities) { throw new InvalidDataException(); } } return values; }
        /// <summary>
        /// With nullable set, -1 is allowed and means null; otherwise the count must be 0..maximum.
        /// </summary>
        private static int Count(BinaryReader r, int maximum, bool nullable) { int n = r.ReadInt32(); if (n < (nullable ? -1 : 0) || n > maximum) { throw new InvalidDataException(); } return n; }
        /// <summary>
        /// Text is an int32 byte length followed by UTF-8 bytes: "abc" is written as 3 and then
        /// three bytes, and null as -1 with no bytes.
        /// </summary>
        private static void WriteText(BinaryWriter w, string? text) { if (text == null) { w.Write(-1); return; } var bytes = TextEncoding.GetBytes(text); if (bytes.Length > MaximumStringBytes) { throw new InvalidDataException("Water contact text exceeds its bound."); } w.Write(bytes.Length); w.Write(bytes); }
        /// <summary>
        /// ReadBytes may return fewer bytes at the end of the stream, so a short read is turned
        /// into an end-of-stream error.
        /// </summary>
        private static string? ReadText(BinaryReader r) { int n = Count(r, MaximumStringBytes, true); if (n < 0) { return null; } var bytes = r.ReadBytes(n); if (bytes.Length != n) { throw new EndOfStreamException(); } return TextEncoding.GetString(bytes); }
        /// <summary>
        /// BinaryWriter stores booleans as one byte of 0 or 1; any other value marks the input as
        /// corrupt.
        /// </summary>
        private static bool B(BinaryReader r) { byte v = r.ReadByte(); if (v > 1) { throw new InvalidDataException(); } return v != 0; }
        /// <summary>
        /// NaN and infinities are rejected, so every decoded float, vector and quaternion component
        /// is finite.
        /// </summary>
        private static float F(BinaryReader r) { float v = r.ReadSingle(); if (!float.IsFinite(v)) { throw new InvalidDataException(); } return v; }
        private static void V(BinaryWriter w, System.Numerics.Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        private static void Q(BinaryWriter w, System.Numerics.Quaternion q) { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }
        /// <summary>
        /// Components are read in X, Y, Z order, which C# guarantees for argument evaluation and
        /// which matches the writer.
        /// </summary>
        private static System.Numerics.Vector3 V(BinaryReader r) { return new System.Numerics.Vector3(F(r), F(r), F(r)); }
        /// <summary>
        /// Components are read in X, Y, Z, W order, matching the quaternion writer above.
        /// </summary>
        private static System.Numerics.Quaternion Q(BinaryReader r) { return new System.Numerics.Quaternion(F(r), F(r), F(r), F(r)); }
    }
}
