/*
 * Serializes a transferred player's captured state into a bounded, versioned binary payload and
 * reads it back under strict validation. It also checks at runtime that the networked player
 * schema and animator still match the layout this encoding assumes. Encode writes fields in a
 * fixed order that Decode mirrors exactly, and every count, string, float and boolean is checked
 * on both sides. Any violation throws InvalidOperationException through Require. CheckSchema
 * compares reflected properties against expected names, types and writability, and
 * PrepareAnimatorScalars binds getter-only scalars to animator parameters and native Bolt
 * descriptors through ReadAnimatorProperty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Preserves the authoritative state of a transferred player by PlayerState
/// schema field name rather than raw memory offset.
/// </summary>
public static partial class PlayerPreservation
{
    /// <summary>
    /// Produces the payload that Decode consumes, so each write here must stay in step with the
    /// matching read there; adding, removing or reordering a field breaks every existing payload.
    /// </summary>
    private unsafe static byte[] Encode(StateData data)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Utf8, true))
        {
            // The magic value and version 2 are what Decode checks before reading anything else.
            w.Write(Magic); w.Write(2u); w.Write(data.SourceId); w.Write(data.StateType);
            // Scalars are stored as raw 32-bit values in schema order, with floats and booleans
            // already converted to ints. They are validated before writing so the encoder never
            // emits a value the decoder would reject.
            for (int i = 0; i < Scalars.Length; i++)
            { ValidateScalar(Scalars[i], data.Values[i]); w.Write(data.Values[i]); }
            WriteString(w, data.Name);
            WriteFloat(w, data.Color.r); WriteFloat(w, data.Color.g); WriteFloat(w, data.Color.b); WriteFloat(w, data.Color.a);
            WriteVector(w, data.LoopingPosition); w.Write(data.RaftId);
            // No outer count is written for these arrays; Decode takes their number from
            // IntegerArrays.Length and FloatArrays.Length, so data.Integers and data.Floats must
            // have exactly that many entries.
            foreach (var v in data.Integers) WriteIntegers(w, v);
            foreach (var v in data.Floats)
            { w.Write(Count(v.Length)); foreach (var x in v) WriteFloat(w, x); }
            // Each item record is five 4-byte fields, 20 bytes, which is the per-element minimum
            // Decode passes to ReadCount.
            w.Write(Count(data.Items.Length));
            foreach (var item in data.Items)
            { w.Write(item.Id); w.Write(item.Bonus); WriteFloat(w, item.BonusValue); w.Write(item.IntVal1); WriteFloat(w, item.FloatVal1); }
            w.Write(Count(data.Weapons.Length));
            // A weapon is at least 8 bytes: its item id plus the count prefix of its mod list.
            foreach (var weapon in data.Weapons)
            { w.Write(weapon.ItemId); WriteIntegers(w, weapon.Mods); }
            w.Write(data.PerishableState); WriteFloat(w, data.PerishableTime); w.Write(data.DismemberType);
            // DismemberBloody is a bool and is written as one byte, which ReadBoolean accepts only
            // as 0 or 1.
            w.Write(data.DismemberSeed); w.Write(data.DismemberBloody);
            // TokenCount is written before LoadedAmmo but sizes the StoredTokens array on decode,
            // so StoredTokens must hold exactly that many tokens.
            w.Write(data.StoredId); w.Write(data.StoredCount); w.Write(data.StoredUnique); w.Write(Count(data.TokenCount));
            WriteItemToken(w, data.LoadedAmmo);
            foreach (var token in data.StoredTokens) WriteItemToken(w, token);
            w.Write(data.TransferId); w.Write(data.TransferFrom); w.Write(data.TransferTo);
            // Transforms also carry no count; their number comes from the Transforms schema table.
            foreach (var tr in data.Transforms) WriteTransform(w, tr);
            // The bound is checked only after the whole state is written, so oversized state
            // throws instead of returning a cut-off payload.
            Require(stream.Length <= MaximumPayloadBytes, "Player state payload exceeds its bound.");
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Rebuilds StateData from a payload, refusing it unless it belongs to expectedId, matches the
    /// current schema and is consumed exactly to its last byte.
    /// </summary>
    private unsafe static StateData Decode(ReadOnlySpan<byte> payload, ulong expectedId)
    {
        // 20 bytes is the smallest possible header: 4 for magic, 4 for version, 8 for the source
        // id and 4 for the state type.
        Require(expectedId != 0 && payload.Length >= 20 && payload.Length <= MaximumPayloadBytes,
            "Player state payload size or expected identity is invalid.");
        // A recorded schema error blocks all decoding and becomes the exception message.
        Require(SchemaError.Value == null, SchemaError.Value);
        using var stream = new MemoryStream(payload.ToArray(), false);
        using var r = new BinaryReader(stream, Utf8, true);
        // The && short-circuits, so the version is not read when the magic differs.
        Require(r.ReadUInt32() == Magic && r.ReadUInt32() == 2, "Player state payload version is unsupported.");
        // Array sizes come from the schema tables, not from the payload, so a payload cannot
        // change how many scalars, arrays or transforms are read.
        StateData d = new StateData { SourceId = r.ReadUInt64(), StateType = r.ReadInt32(), Values = new int[Scalars.Length],
            Integers = new int[IntegerArrays.Length][], Floats = new float[FloatArrays.Length][], Transforms = new TransformData[Transforms.Length] };
        // This rejects a well-formed payload captured from a different player than the migration
        // plan names.
        Require(d.SourceId == expectedId, "Player state source identity differs from the migration plan.");
        for (int i = 0; i < Scalars.Length; i++)
        { d.Values[i] = r.ReadInt32(); ValidateScalar(Scalars[i], d.Values[i]); }
        d.Name = ReadString(r);
        d.Color = new Color(ReadFloat(r), ReadFloat(r), ReadFloat(r), ReadFloat(r));
        d.LoopingPosition = ReadVector(r); d.RaftId = r.ReadUInt64();
        for (int i = 0; i < IntegerArrays.Length; i++) d.Integers[i] = ReadIntegers(r);
        for (int i = 0; i < FloatArrays.Length; i++)
        {
            // ReadCount checks that the remaining bytes can hold count × 4 before allocating. A
            // count of 1000 with 100 bytes left throws instead of allocating 1000 floats.
            d.Floats[i] = new float[ReadCount(r, 4)];
            for (int j = 0; j < d.Floats[i].Length; j++) d.Floats[i][j] = ReadFloat(r);
        }
        d.Items = new ItemData[ReadCount(r, 20)];
        for (int i = 0; i < d.Items.Length; i++) d.Items[i] = new ItemData(r.ReadInt32(), r.ReadInt32(), ReadFloat(r), r.ReadInt32(), ReadFloat(r));
        d.Weapons = new WeaponData[ReadCount(r, 8)];
        for (int i = 0; i < d.Weapons.Length; i++) d.Weapons[i] = new WeaponData(r.ReadInt32(), ReadIntegers(r));
        d.PerishableState = r.ReadInt32(); d.PerishableTime = ReadFloat(r); d.DismemberType = r.ReadInt32();
        d.DismemberSeed = r.ReadInt32(); d.DismemberBloody = ReadBoolean(r);
        d.StoredId = r.ReadInt32(); d.StoredCount = r.ReadInt32(); d.StoredUnique = ReadBoolean(r);
        d.TokenCount = Count(r.ReadInt32()); d.LoadedAmmo = ReadItemToken(r);
        // Tokens are assumed to take at least one byte each, so this is a lower bound against the
        // bytes left after LoadedAmmo.
        Require(d.TokenCount <= stream.Length - stream.Position, "Stored item tokens are truncated.");
        d.StoredTokens = new ItemTokenData[d.TokenCount];
        for (int i = 0; i < d.StoredTokens.Length; i++) d.StoredTokens[i] = ReadItemToken(r);
        d.TransferId = r.ReadInt32(); d.TransferFrom = r.ReadInt32(); d.TransferTo = r.ReadInt32();
        for (int i = 0; i < d.Transforms.Length; i++) d.Transforms[i] = ReadTransform(r);
        // Extra bytes mean the writer and reader layouts disagree, so the payload is refused
        // rather than partly trusted.
        Require(stream.Position == stream.Length, "Player state payload contains trailing data.");
        return d;
    }

    /// <summary>
    /// Integer scalars pass unchecked. Float scalars are reinterpreted from their bits; 0x3F800000
    /// is 1.0f and passes, while NaN or infinity bits fail. Boolean scalars must be exactly 0 or 1.
    /// </summary>
    private unsafe static void ValidateScalar(Scalar field, int value)
    {
        if (field.Kind == ScalarKind.Float) Require(float.IsFinite(BitConverter.Int32BitsToSingle(value)),
            field.Name + " is not finite.");
        if (field.Kind == ScalarKind.Boolean) Require(value == 0 || value == 1,
            field.Name + " is not a canonical boolean.");
    }

    /// <summary>
    /// Shared by both directions so a length the encoder accepts is also one the decoder accepts: 0
    /// through MaximumElements.
    /// </summary>
    private static int Count(int count)
    {
        Require(count >= 0 && count <= MaximumElements, "Player state collection length is unsupported.");
        return count;
    }

    /// <summary>
    /// Validates a count and checks that at least count × minimumElementBytes bytes remain. For
    /// example, 3 items at 20 bytes need 60 remaining. The long cast keeps a count near
    /// MaximumElements from overflowing int.
    /// </summary>
    private static int ReadCount(BinaryReader r, int minimumElementBytes)
    {
        int count = Count(r.ReadInt32());
        Require((long)count * minimumElementBytes <= r.BaseStream.Length - r.BaseStream.Position,
            "Player state collection is truncated.");
        return count;
    }

    /// <summary>
    /// Writes a count prefix followed by 4-byte ints, which ReadIntegers reads back with a 4-byte
    /// minimum per element.
    /// </summary>
    private static void WriteIntegers(BinaryWriter w, int[] values)
    { w.Write(Count(values.Length)); foreach (var value in values) w.Write(value); }

    private static int[] ReadIntegers(BinaryReader r)
    {
        var values = new int[ReadCount(r, 4)];
        for (int i = 0; i < values.Length; i++) values[i] = r.ReadInt32();
        return values;
    }

    /// <summary>
    /// Rejecting NaN and infinity on write keeps the encoder from producing what ReadFloat would
    /// refuse.
    /// </summary>
    private static void WriteFloat(BinaryWriter w, float v)
    { Require(float.IsFinite(v), "Player state contains a non-finite value."); w.Write(v); }

    private static float ReadFloat(BinaryReader r)
    { float v = r.ReadSingle(); Require(float.IsFinite(v), "Player state contains a non-finite value."); return v; }

    /// <summary>
    /// Reads one byte and accepts only 0 or 1, so each boolean has a single encoding.
    /// </summary>
    private static bool ReadBoolean(BinaryReader r)
    { byte v = r.ReadByte(); Require(v <= 1, "Player state contains a non-canonical boolean."); return v != 0; }

    private static void WriteVector(BinaryWriter w, Vector3 v)
    { WriteFloat(w, v.x); WriteFloat(w, v.y); WriteFloat(w, v.z); }

    private static Vector3 ReadVector(BinaryReader r)
    { return new Vector3(ReadFloat(r), ReadFloat(r), ReadFloat(r)); }

    /// <summary>
    /// Components are written x, y, z, w, the same order in which ReadRotation passes them to the
    /// Quaternion constructor.
    /// </summary>
    private static void WriteRotation(BinaryWriter w, Quaternion v)
    { WriteFloat(w, v.x); WriteFloat(w, v.y); WriteFloat(w, v.z); WriteFloat(w, v.w); }

    private static Quaternion ReadRotation(BinaryReader r)
    { return new Quaternion(ReadFloat(r), ReadFloat(r), ReadFloat(r), ReadFloat(r)); }

    /// <summary>
    /// Null is encoded as length -1, distinct from an empty string of length 0. The 4096 limit
    /// counts UTF-8 bytes, not characters, so 2000 three-byte characters make 6000 bytes and are
    /// rejected.
    /// </summary>
    private static void WriteString(BinaryWriter w, string value)
    {
        if (value == null)
        {
            w.Write(-1);
            return;
        }
        Require(Utf8.GetByteCount(value) <= 4096, "Player state string exceeds its bound.");
        byte[] bytes = Utf8.GetBytes(value);
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    /// <summary>
    /// Mirrors WriteString: -1 yields null, and any other negative or over-4096 length throws. The
    /// remaining-bytes check runs before ReadBytes, so a large claimed length cannot force a large
    /// read.
    /// </summary>
    private static string ReadString(BinaryReader r)
    {
        int length = r.ReadInt32();
        if (length == -1) return null;
        Require(length >= 0 && length <= 4096, "Player state string length is unsupported.");
        Require(length <= r.BaseStream.Length - r.BaseStream.Position, "Player state string is truncated.");
        byte[] bytes = r.ReadBytes(length);
        // ReadBytes can return fewer bytes at end of stream; this second check catches that case.
        Require(bytes.Length == length, "Player state string is truncated.");
        return Utf8.GetString(bytes);
    }

    /// <summary>
    /// The single failure path for this class; every validation throws InvalidOperationException
    /// with the given message.
    /// </summary>
    private static void Require(bool condition, string message)
    { if (!condition) throw new InvalidOperationException(message); }

    /// <summary>
    /// Messages are passed on only for InvalidOperationException, which Require raises. Any other
    /// exception is reduced to its type name.
    /// </summary>
    private static string Describe(Exception error)
    {
        return error is InvalidOperationException ? error.Message : "Player state preservation failed (" + error.GetType().Name + ").";
    }

    /// <summary>
    /// Builds an integer scalar. Passing no writer marks the field as getter-only, which
    /// PrepareAnimatorScalars treats as animator-bound.
    /// </summary>
    private static Scalar I(string name, Func<PlayerState, int> read, Action<PlayerState, int> write = null)
    { return new Scalar(name, ScalarKind.Integer, read, write); }

    /// <summary>
    /// Builds a float scalar by converting to and from raw bits, so 1.0f travels as 0x3F800000 and
    /// is restored bit-exactly.
    /// </summary>
    private static Scalar F(string name, Func<PlayerState, float> read, Action<PlayerState, float> write = null)
    {
        return new Scalar(name, ScalarKind.Float,
            s => BitConverter.SingleToInt32Bits(read(s)),
            write == null ? null : new Action<PlayerState, int>((s, v) => write(s, BitConverter.Int32BitsToSingle(v))));
    }

    /// <summary>
    /// Builds a boolean scalar that stores true as 1 and false as 0; on write, any non-zero value
    /// becomes true.
    /// </summary>
    private static Scalar B(string name, Func<PlayerState, bool> read, Action<PlayerState, bool> write = null)
    {
        return new Scalar(name, ScalarKind.Boolean,
            s => read(s) ? 1 : 0,
            write == null ? null : new Action<PlayerState, int>((s, v) => write(s, v != 0)));
    }

    /// <summary>
    /// Returns null when the reflected schema matches, otherwise a message naming the first
    /// difference. Scalars are expected to be writable exactly when they have a Write delegate.
    /// Dictionary.Add throws if any name appears twice across the tables.
    /// </summary>
    private static string CheckSchema()
    {
        var fields = new Dictionary<string, (Type Type, bool Writable)>(StringComparer.Ordinal);
        for (int i = 0; i < Scalars.Length; i++)
            fields.Add(Scalars[i].Name, (Scalars[i].Kind == ScalarKind.Float ? typeof(float) : Scalars[i].Kind == ScalarKind.Boolean ? typeof(bool) : typeof(int), Scalars[i].Write != null));
        for (int i = 0; i < IntegerArrays.Length; i++) fields.Add(IntegerArrays[i].Item1, (typeof(NetworkArray_Integer), false));
        for (int i = 0; i < FloatArrays.Length; i++) fields.Add(FloatArrays[i].Item1, (typeof(NetworkArray_Float), false));
        for (int i = 0; i < Transforms.Length; i++) fields.Add(Transforms[i].Item1, (typeof(NetworkTransform), false));
        fields.Add("name", (typeof(string), true));
        fields.Add("PlayerColor", (typeof(Color), true));
        fields.Add("LoopingEventPosition", (typeof(Vector3), true));
        fields.Add("RaftEntity", (typeof(BoltEntity), true));
        fields.Add("OnknockBackTrigger", (typeof(Il2CppSystem.Action), true));
        fields.Add("LoadedAmmoVisualInstance", (typeof(IProtocolToken), true));
        fields.Add("SharableStorage", (typeof(NetworkArray_Objects<ItemInfo>), false));
        fields.Add("HeldItemsWeaponMods", (typeof(NetworkArray_Objects<HeldItemWeaponMods>), false));
        fields.Add("HeldRightHandItemPerishableState", (typeof(PerishableItemInstanceModuleBoltData), false));
        fields.Add("HeldRightHandItemDismemberState", (typeof(DismemberItemInstanceModuleBoltData), false));
        fields.Add("StoringItems", (typeof(StoredItemsData), false));
        fields.Add("HeldItemEquipSlotTransfer", (typeof(HeldItemSlotTransfer), false));
        // PlayerState must declare exactly this set of public properties.
        string error = CheckProperties(typeof(PlayerState), fields);
        if (error != null) return error;
        // IPlayerState must declare the same set minus these five names, so they are removed
        // before the second comparison.
        foreach (var name in new[] { "CharacterScale", "MecanimSpeed", "MecanimLayerHashes", "MecanimLayerWeights", "MecanimLayerTimes" })
            fields.Remove(name);
        error = CheckProperties(typeof(IPlayerState), fields);
        if (error != null) return error;
        // The nested Bolt data types are then checked in turn, stopping at the first error found.
        error = CheckProperties(typeof(ItemInfo), Fields(
            ("Id", typeof(int)), ("Bonus", typeof(int)), ("BonusValue", typeof(float)),
            ("IntVal1", typeof(int)), ("FloatVal1", typeof(float))));
        if (error == null) error = CheckProperties(typeof(HeldItemWeaponMods), Fields(
            ("ItemId", typeof(int)), ("WeaponModIds", typeof(NetworkArray_Integer))));
        if (error == null) error = CheckProperties(typeof(StoredItemsData), Fields(
            ("ItemId", typeof(int)), ("Count", typeof(int)), ("AreUnique", typeof(bool)), ("ItemInstances", typeof(NetworkArray_ProtocolToken))));
        if (error == null) error = CheckProperties(typeof(HeldItemSlotTransfer), Fields(
            ("ItemId", typeof(int)), ("FromSlot", typeof(int)), ("ToSlot", typeof(int))));
        if (error == null) error = CheckProperties(typeof(PerishableItemInstanceModuleBoltData), Fields(
            ("CurrentState", typeof(int)), ("TimeRemainingInState", typeof(float))));
        if (error == null) error = CheckProperties(typeof(DismemberItemInstanceModuleBoltData), Fields(
            ("ActorTypeId", typeof(int)), ("ActorSeed", typeof(int)), ("IsBloody", typeof(bool))));
        return error;
    }

    /// <summary>
    /// Expects every listed property to have a setter except NetworkArray_Integer and
    /// NetworkArray_ProtocolToken fields, which must be getter-only.
    /// </summary>
    private static Dictionary<string, (Type Type, bool Writable)> Fields(params (string Name, Type Type)[] fields)
    {
        var result = new Dictionary<string, (Type Type, bool Writable)>(StringComparer.Ordinal);
        foreach (var f in fields)
            result.Add(f.Name, (f.Type, f.Type != typeof(NetworkArray_Integer) && f.Type != typeof(NetworkArray_ProtocolToken)));
        return result;
    }

    /// <summary>
    /// Looks only at public instance properties declared on the type itself, not inherited ones.
    /// The counts must match, and each property must have an expected name, the exact type, a
    /// getter, and a setter exactly when it is marked writable.
    /// </summary>
    private static string CheckProperties(Type type, Dictionary<string, (Type Type, bool Writable)> expected)
    {
        var properties = type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
        if (properties.Length != expected.Count) return type.Name + " property count changed.";
        foreach (var property in properties)
        {
            if (!expected.TryGetValue(property.Name, out var expectedProperty)
                || property.PropertyType != expectedProperty.Type || property.GetMethod == null
                || (property.SetMethod != null) != expectedProperty.Writable)
                return type.Name + "." + property.Name + " schema changed.";
        }
        return null;
    }

    /// <summary>
    /// Requires exactly one animator parameter with this name, and it must be a float. A missing
    /// name or a duplicate both throw.
    /// </summary>
    private unsafe static void RequireFloatParameter(Animator animator, string name)
    {
        Il2CppReferenceArray<AnimatorControllerParameter> parameters = animator.parameters;
        Require(parameters != null && !parameters.WasCollected && parameters.Length <= MaximumElements, "The locomotion animator parameter schema is unavailable.");
        int count = 0;
        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatorControllerParameter parameter = parameters[i];
            Require(parameter != null && !parameter.WasCollected, "The animator parameter schema is stale.");
            if (string.Equals(parameter.name, name, StringComparison.Ordinal))
            {
                Require(parameter.type == AnimatorControllerParameterType.Float, name + " is not a float parameter.");
                count++;
            }
        }
        Require(count == 1, name + " requires one matching animator parameter.");
    }

    /// <summary>
    /// Builds the animator binding for getter-only scalars, whose values live in animator
    /// parameters rather than settable PlayerState properties. It must run before a runtime binding
    /// exists for this animator, and it checks that each parameter either already holds the decoded
    /// value or can still be set.
    /// </summary>
    private static AnimatorBinding PrepareAnimatorScalars(BoltEntity entity, PlayerState state, int[] values)
    {
        BoltProperties.RequireLayout();
        // Forces the static constructors of these Bolt property classes to run before their
        // instances are inspected.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Bolt.NetworkProperty_Float).TypeHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Bolt.NetworkProperty_Integer).TypeHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Bolt.NetworkProperty_Bool).TypeHandle);
        Animator animator = state.Animator;
        Require(animator != null && !animator.WasCollected && animator && animator.isInitialized,
            "PlayerState requires a live initialized bound animator for scalar restoration.");
        Require(!RuntimeAnimationBindings.ContainsKey(animator.Pointer),
            "Restore scalar state before preparing its live animation endpoint.");
        RuntimeAnimatorController runtimeController = animator.runtimeAnimatorController;
        Require(runtimeController != null && !runtimeController.WasCollected && runtimeController,
            "The bound player animator has no live controller.");
        RequirePreservationAnimatorLocation(entity, animator);
        Il2CppReferenceArray<AnimatorControllerParameter> parameters = animator.parameters;
        Require(parameters != null && !parameters.WasCollected && parameters.Length <= MaximumElements,
            "The player animator parameter schema is unavailable.");
        var descriptors = new List<AnimatorScalarBinding>();
        for (int schemaIndex = 0; schemaIndex < Scalars.Length; schemaIndex++)
        {
            Scalar field = Scalars[schemaIndex];
            // Writable scalars are restored through their setters and are skipped here.
            if (field.Write != null) continue;
            // The returned index is the property slot that ReadAnimatorProperty validates against
            // the native descriptor table.
            state.GetDynamicInternal(field.Name, out int storageIndex);
            var property = ReadAnimatorProperty(state, storageIndex, field, true);
            AnimatorControllerParameterType expectedType = field.Kind switch
            {
                ScalarKind.Integer => AnimatorControllerParameterType.Int,
                ScalarKind.Float => AnimatorControllerParameterType.Float,
                _ => AnimatorControllerParameterType.Bool
            };
            int matches = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                AnimatorControllerParameter parameter = parameters[i];
                Require(parameter != null && !parameter.WasCollected, "The animator parameter schema is stale.");
                if (string.Equals(parameter.name, field.Name, StringComparison.Ordinal))
                {
                    Require(parameter.type == expectedType, field.Name + " animator parameter type differs.");
                    matches++;
                }
            }
            Require(matches == 1, field.Name + " requires one matching animator parameter.");
            // A curve-controlled parameter is driven by animation and cannot be set independently,
            // so its value must already equal the decoded one.
            Require(ReadAnimatorScalar(animator, field) == values[schemaIndex]
                    || !animator.IsParameterControlledByCurve(field.Name),
                field.Name + " is curve-controlled and differs; restore its animation state before scalar restoration.");
            // A retained client animator must already hold the decoded value, whether curve-driven
            // or not.
            Require(!IsRetainedClientAnimator(animator) || ReadAnimatorScalar(animator, field) == values[schemaIndex],
                field.Name + " differs on the retained client Animator; it must be preserved in place.");
            // Records the schema index into values, the property slot, the native property and its
            // storage offset.
            descriptors.Add(new AnimatorScalarBinding(schemaIndex, storageIndex, property, property.OffsetStorage));
        }
        // The current schema has exactly 28 getter-only scalars; any other number means the schema
        // tables changed.
        Require(descriptors.Count == 28, "The getter-only player scalar schema changed.");
        var binding = new AnimatorBinding(animator, runtimeController, descriptors.ToArray());
        RequireAnimatorBinding(entity, state, entity.networkId.PackedValue, binding);
        return binding;
    }

    /// <summary>
    /// Reads the native property descriptor for one scalar straight from the Meta.Properties array.
    /// It then checks that the descriptor belongs to this root PlayerState, has the expected scalar
    /// class, name, offsets and storage slot, and uses animator-parameter mode with the requested
    /// pull direction.
    /// </summary>
    private unsafe static Bolt.NetworkProperty_Mecanim ReadAnimatorProperty(
        PlayerState state, int index, Scalar field, bool ownerPull = true)
    {
        var properties = state.Meta?.Properties;
        var roots = state.RootObjects;
        if (properties == null || properties.WasCollected
            || properties.Length > MaximumElements || index < 0 || index >= properties.Length
            || roots == null || roots.WasCollected)
            throw new InvalidOperationException(field.Name + " has no current root property descriptor.");
        // Entries are read as 32 bytes each after a 32-byte header, so index 3 is read at Pointer
        // + 128. The root index is taken from offset 16 and the property asset pointer from offset
        // 24.
        byte* descriptor = (byte*)properties.Pointer + 32 + 32L * index;
        int rootIndex = *(int*)(descriptor + 16);
        IntPtr asset = *(IntPtr*)(descriptor + 24);
        if (asset == IntPtr.Zero || rootIndex < 0 || rootIndex >= roots.Count || roots[rootIndex]?.Pointer != state.Pointer ||
            state.RootState?.Pointer != state.Pointer)
            throw new InvalidOperationException(field.Name + " is not a property of the current root PlayerState.");
        Bolt.NetworkProperty property = Il2CppObjectPool.Get<Bolt.NetworkProperty>(asset);
        var expected = field.Kind switch
        {
            ScalarKind.Integer => BoltScalarKind.Int32,
            ScalarKind.Float => BoltScalarKind.Single,
            _ => BoltScalarKind.Boolean
        };
        if (BoltProperties.KindOf(property) != expected)
            throw new InvalidOperationException(field.Name + " native scalar class changed.");
        var scalar = property.TryCast<Bolt.NetworkProperty_Mecanim>();
        // The property's own offset plus the state's offset must equal the requested index, tying
        // the descriptor to this exact slot.
        if (scalar == null || scalar.WasCollected
            || !string.Equals(scalar.PropertyName, field.Name, StringComparison.Ordinal)
            || (long)state.OffsetProperties + scalar.OffsetProperties != index
            || scalar.OffsetStorage < 0 || state.OffsetStorage < 0)
            throw new InvalidOperationException(field.Name + " native scalar descriptor changed.");
        var storageValues = state.Storage?.Values;
        if (storageValues == null || storageValues.WasCollected
            || (long)state.OffsetStorage + scalar.OffsetStorage >= storageValues.Length)
            throw new InvalidOperationException(field.Name + " native scalar destination is unavailable.");
        // The owner pulls values from the animator and a replica pushes them, so ownerPull must
        // match what Bolt reports for this state.
        if (scalar.MecanimMode != Bolt.MecanimMode.Parameter
            || scalar.MecanimDirection != Bolt.MecanimDirection.UsingAnimatorMethods
            || scalar.ShouldPullDataFromMecanim(state) != ownerPull)
            throw new InvalidOperationException(field.Name + " has the wrong owner/replica animator direction.");
        return scalar;
    }
}
