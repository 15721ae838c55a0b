/*
 * Turns a settled Unity Animator on a Bolt player entity into a bounded, versioned binary capture,
 * then checks or restores that capture on a replacement entity. The capture holds the controller
 * schema, the parameters and the layers. Restoration decodes the payload, proves the live
 * controller has the same schema, and then does one of two things. On the local client's Animator
 * it only verifies state. On any other Animator it writes parameters, layer weights, layer states
 * and speed, re-checking Animator and controller identity before each write, and finally reads
 * everything back. The shared `_busy` flag, set through `Enter`, blocks reentry. Restoration also
 * has to run before the Animator gets an entry in `RuntimeAnimationBindings`.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SonsSdk;
using UnityEngine;
using TheForest.Utils;

namespace Dortelio.Sons;

/// <summary>
/// Bounded capture and guarded restoration for the migrating player identity.
/// </summary>
public static partial class PlayerPreservation
{
    /// <summary>
    /// Performs only the full structural decode against the expected source id. A true result says
    /// nothing about whether a live controller will accept the payload.
    /// </summary>
    public static bool TryValidateSettledAnimationState(
        ReadOnlySpan<byte> payload, ulong expectedSourceNetworkId, out string detail)
    {
        try
        {
            _ = DecodeAnimation(payload, expectedSourceNetworkId);
            detail = "Settled animation payload is structurally valid; live controller/schema matching " +
                     "remains required.";
            return true;
        }
        catch (Exception ex)
        {
            detail = Describe(ex);
            return false;
        }
    }

    /// <summary>
    /// Decodes the whole payload just to return its Animator speed. `speed` stays 0 whenever
    /// decoding throws, so callers must check the return value.
    /// </summary>
    internal static bool TryReadAnimationResumeSpeed(ReadOnlySpan<byte> payload, ulong expectedSourceNetworkId,
        out float speed, out string detail)
    {
        speed = 0;
        try
        {
            speed = DecodeAnimation(payload, expectedSourceNetworkId).Speed;
            detail = "Playback speed read from the exact canonical animation capture.";
            return true;
        }
        catch (Exception ex)
        {
            detail = Describe(ex);
            return false;
        }
    }

    /// <summary>
    /// Returns Rejected for any failure before the first Animator write. After that point a failure
    /// returns Unconfirmed, because some writes may already have landed.
    /// </summary>
    public static BoltMigrationMutationResult TryRestoreSettledAnimationState(ControlPeer peer,
        BoltEntity replacement, ulong expectedSourceNetworkId, ReadOnlySpan<byte> payload, out string detail)
    {
        detail = "Settled animation restoration is unavailable or reentrant.";
        // This early return comes before the try block, so the finally that clears `_busy` does
        // not run for this call.
        if (!Enter()) return BoltMigrationMutationResult.Rejected;
        var sourceControl = false;
        try
        {
            RequireContext(peer);
            AnimationData expected = DecodeAnimation(payload, expectedSourceNetworkId);
            PlayerState? state = RequireState(replacement);
            var id = replacement.networkId.PackedValue;
            // The replacement must carry a different network id than the captured source, but its
            // PlayerState type id must equal the captured one.
            Require(id != expected.SourceId && expected.StateType == state!.Meta.TypeId.Value,
                "Animator restoration requires a distinct identity with the same PlayerState schema.");
            Animator? animator = RequireSettledAnimator(state);
            // The controller reference is taken once here, and every later identity check compares
            // the live controller's pointer against it.
            UnityEngine.RuntimeAnimatorController controller = animator!.runtimeAnimatorController;
            // The client owns the retained player's Animator. Preserve it in place and only prove
            // that the same settled runtime state survived migration.
            var retainedClient = IsRetainedClientAnimator(animator);
            // A live endpoint binding for this Animator must not exist yet; any prepared binding
            // makes restoration refuse.
            Require(!RuntimeAnimationBindings.ContainsKey(animator.Pointer),
                "Restore settled animation before preparing its live animation endpoint.");
            RequirePreservationAnimatorLocation(replacement, animator);
            AnimationData actual = CaptureAnimation(replacement, state, animator!);
            RequireAnimationSchema(expected, actual);
            // A captured state hash of 0 means no state, so the live layer must also read 0. Any
            // other hash must exist on the same layer index of the destination controller.
            for (var i = 0; i < expected.Layers.Length; i++)
                Require(expected.Layers[i].State == 0
                        ? actual.Layers[i].State == 0
                        : animator.HasState(i, expected.Layers[i].State),
                    "The destination controller lacks a captured layer state.");
            // For the local client's own Animator, a full readback match is the only result that
            // counts as Applied, and nothing is written.
            if (retainedClient)
            {
                VerifyAnimation(expected, actual);
                RequireAnimationIdentity(replacement, state, id, animator, controller);
                detail = "The original client Animator remains in place with matching settled state; " +
                             "no Animator writes were made.";
                return BoltMigrationMutationResult.Applied;
            }
            RequireAnimationIdentity(replacement, state, id, animator, controller);
            // This is set before the first write so that any later exception is reported as
            // Unconfirmed instead of Rejected.
            sourceControl = true;
            // Curve-owned parameters cannot be written independently of the interrupted evaluation graph.
            foreach (AnimationParameter parameter in expected.Parameters)
            {
                // Identity is re-checked before every write, so a swapped Animator or controller
                // stops the loop before the next write lands.
                RequireAnimationIdentity(replacement, state, id, animator, controller);
                Require(!IsRetainedClientAnimator(animator), "The destination became the retained client Animator.");
                // Triggers are reset rather than set, because a capture never holds a pending
                // trigger. Curve-driven parameters are skipped, so their live values must already
                // equal the captured ones or the final readback fails.
                if (parameter.Kind == AnimatorControllerParameterType.Trigger)
                    animator!.ResetTrigger(parameter.Hash);
                else if (!parameter.Curve) WriteAnimationParameter(animator!, parameter);
            }
            // Layer index i of the payload maps directly to Animator layer i, an order that the
            // schema check confirmed through layer names.
            for (var i = 0; i < expected.Layers.Length; i++)
            {
                RequireAnimationIdentity(replacement, state, id, animator, controller);
                Require(!IsRetainedClientAnimator(animator), "The destination became the retained client Animator.");
                AnimationLayer layer = expected.Layers[i];
                animator!.SetLayerWeight(i, layer.Weight);
                // `Play` receives the captured normalized time. Layers that were captured with
                // state 0 only get their weight set.
                if (layer.State != 0) animator.Play(layer.State, i, layer.Time);
            }
            RequireAnimationIdentity(replacement, state, id, animator, controller);
            Require(!IsRetainedClientAnimator(animator), "The destination became the retained client Animator.");
            animator!.speed = expected.Speed;
            // A zero-delta update applies the queued `Play` calls, so the readback below sees the
            // new states without advancing time.
            animator.Update(0);
            RequireAnimationIdentity(replacement, state, id, animator, controller);
            // A fresh capture must match the payload field by field, with time and length allowed
            // a small float tolerance.
            VerifyAnimation(expected, CaptureAnimation(replacement, state, animator!));
            RequireAnimationIdentity(replacement, state, id, animator, controller);
            detail = "Settled Animator layers, normalized times, weights, speed and parameters restored " +
                     "and read back.";
            return BoltMigrationMutationResult.Applied;
        }
        catch (Exception ex)
        {
            detail = Describe(ex);
            return sourceControl ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Compares native pointers, so two wrappers of the same Animator count as equal. A null,
    /// collected or destroyed `LocalPlayer.Animator` always yields false.
    /// </summary>
    private static bool IsRetainedClientAnimator(Animator animator)
    {
        Animator? retained = LocalPlayer.Animator;
        return retained != null && !retained.WasCollected && retained &&
            retained.Pointer == animator.Pointer;
    }

    /// <summary>
    /// Only Animators other than the local client's go through `CapturePose`, with the entity
    /// transform and the Animator transform.
    /// </summary>
    private static void RequirePreservationAnimatorLocation(BoltEntity entity, Animator animator)
    {
        if (!IsRetainedClientAnimator(animator))
            CapturePose(entity.transform, animator.transform, "PlayerState.Animator");
    }

    /// <summary>
    /// An Animator counts as settled only when it is live and initialized with a live controller,
    /// has no bound playables, is not recording and is not target matching. It must also have
    /// between 1 and `MaximumElements` layers, none of them in a transition.
    /// </summary>
    private static Animator RequireSettledAnimator(PlayerState? state)
    {
        Animator? animator = state?.Animator;
        Require(animator != null && !animator.WasCollected && animator && animator!.isInitialized &&
                     animator.runtimeAnimatorController != null &&
                     !animator.runtimeAnimatorController.WasCollected && animator.runtimeAnimatorController,
            "An initialized, live bound player Animator is required.");
        // Playables, recording and target matching would each keep driving the Animator outside
        // its controller state, so a capture taken during them could not be replayed.
        Require(!animator!.hasBoundPlayables && animator.recorderMode == AnimatorRecorderMode.Offline &&
            !animator.isMatchingTarget,
            "Playable, recording or target-matching animation has not settled.");
        Require(animator.layerCount > 0 && animator.layerCount <= MaximumElements,
            "Unsupported Animator layer count.");
        for (var i = 0; i < animator.layerCount; i++)
            Require(!animator.IsInTransition(i), $"Animator layer {i} is in transition; drain it before " +
                                                 "capture or restore.");
        return animator!;
    }

    /// <summary>
    /// Confirms that the entity is still current for this id. It also confirms that the PlayerState
    /// still points at the same Animator and that the Animator still runs the exact controller
    /// captured at the start of restoration.
    /// </summary>
    private static void RequireAnimationIdentity(BoltEntity entity, PlayerState? state, ulong id,
        Animator? animator, UnityEngine.RuntimeAnimatorController? controller)
    {
        RequireCurrent(entity, state, id);
        Require(animator != null && !animator.WasCollected && animator && animator!.isInitialized &&
                state?.Animator.Pointer == animator!.Pointer &&
                animator.runtimeAnimatorController != null &&
                animator.runtimeAnimatorController!.Pointer == controller?.Pointer,
            "Player Animator/controller identity changed during preservation.");
    }

    /// <summary>
    /// Re-validates settlement against the PlayerState's current Animator, which must be the
    /// Animator passed in. It then records each parameter's name, hash, kind, default, curve flag
    /// and current value, plus each layer's current state info and weight.
    /// </summary>
    private static AnimationData CaptureAnimation(BoltEntity source, PlayerState state, Animator animator)
    {
        Require(RequireSettledAnimator(state).Pointer == animator!.Pointer,
            "The bound player Animator changed.");
        Il2CppReferenceArray<AnimatorControllerParameter>? parameters = animator.parameters;
        // The parameter array must agree with `parameterCount` and stay within `MaximumElements`,
        // otherwise capture stops.
        Require(parameters != null && !parameters.WasCollected && parameters.Length == animator.parameterCount &&
                     parameters.Length <= MaximumElements,
            "Animator parameter schema is unavailable.");
        var result = new AnimationParameter[parameters!.Length];
        var names = new HashSet<int>();
        for (var i = 0; i < parameters.Length; i++)
        {
            AnimatorControllerParameter parameter = parameters[i];
            // Names must be non-empty, hashes unique, and each hash equal to `StringToHash(name)`,
            // so a parameter can be addressed unambiguously by hash alone.
            Require(parameter != null && !parameter.WasCollected && !string.IsNullOrEmpty(parameter.name) &&
                    names.Add(parameter.nameHash) && parameter.nameHash == Animator.StringToHash(
                        parameter.name), "Animator parameter names or hashes are ambiguous.");
            AnimatorControllerParameterType kind = parameter.type;
            Require(IsAnimationParameterKind(kind), "Unsupported Animator parameter type.");
            // Defaults are stored as raw ints in the same encoding as values: float bits, the
            // integer itself, 1 or 0 for bools, and 0 for triggers.
            var defaultValue = kind switch
            {
                AnimatorControllerParameterType.Float =>
                    BitConverter.SingleToInt32Bits(parameter.defaultFloat),
                AnimatorControllerParameterType.Int => parameter.defaultInt,
                AnimatorControllerParameterType.Bool => parameter.defaultBool ? 1 : 0,
                _ => 0
            };
            // Triggers are never flagged as curve-controlled, which matches the decoder's rule
            // that a trigger cannot carry curve state.
            result[i] = new AnimationParameter(parameter.name, parameter.nameHash, kind, defaultValue,
                kind != AnimatorControllerParameterType.Trigger &&
                animator.IsParameterControlledByCurve(parameter.nameHash),
                ReadAnimationParameter(animator, parameter.nameHash, kind));
        }
        // Transitions are checked again per layer, because the Animator could have started one
        // after `RequireSettledAnimator` ran.
        var layers = new AnimationLayer[animator.layerCount];
        for (var i = 0; i < layers.Length; i++)
        {
            Require(!animator.IsInTransition(i), "Animator entered a transition during capture.");
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(i);
            layers[i] = new AnimationLayer(animator.GetLayerName(i), info.fullPathHash,
                info.shortNameHash, info.tagHash, info.loop, info.normalizedTime,
                animator.GetLayerWeight(i), info.length, info.speed, info.speedMultiplier);
        }
        return new AnimationData(
            source.networkId.PackedValue, state!.Meta.TypeId.Value, CaptureControllerSchema(animator),
            animator.speed, result, layers);
    }

    private static bool IsAnimationParameterKind(AnimatorControllerParameterType kind) =>
        kind == AnimatorControllerParameterType.Float || kind == AnimatorControllerParameterType.Int ||
        kind == AnimatorControllerParameterType.Bool || kind == AnimatorControllerParameterType.Trigger;

    /// <summary>
    /// Floats are returned as their IEEE bits, so readback comparison is exact; 0.5f, for example,
    /// becomes 0x3F000000. Triggers always read as 0.
    /// </summary>
    private static int ReadAnimationParameter(Animator animator, int hash,
        AnimatorControllerParameterType kind) => kind switch
        {
            AnimatorControllerParameterType.Float => BitConverter.SingleToInt32Bits(
                animator.GetFloat(hash)),
            AnimatorControllerParameterType.Int => animator.GetInteger(hash),
            AnimatorControllerParameterType.Bool => animator.GetBool(hash) ? 1 : 0,
            _ => 0
        };

    private static void WriteAnimationParameter(Animator animator, AnimationParameter parameter) =>
        WriteAnimationParameter(animator, parameter.Hash, parameter.Kind, parameter.Value);

    /// <summary>
    /// Reverses the `ReadAnimationParameter` encoding. Trigger kinds fall through the switch and
    /// write nothing.
    /// </summary>
    private static void WriteAnimationParameter(Animator animator, int hash,
        AnimatorControllerParameterType kind, int value)
    {
        switch (kind)
        {
            case AnimatorControllerParameterType.Float:
                animator.SetFloat(hash, BitConverter.Int32BitsToSingle(value));
                break;
            case AnimatorControllerParameterType.Int: animator.SetInteger(hash, value); break;
            case AnimatorControllerParameterType.Bool: animator.SetBool(hash, value != 0); break;
        }
    }

    /// <summary>
    /// Compares only the parts that must not change: controller schema bytes, counts, per-parameter
    /// name, hash, kind and default, and layer names in order. Live values are left out.
    /// </summary>
    private static void RequireAnimationSchema(AnimationData expected, AnimationData actual)
    {
        Require(expected.ControllerSchema.AsSpan().SequenceEqual(actual.ControllerSchema) &&
                expected.Parameters.Length == actual.Parameters.Length &&
                expected.Layers.Length == actual.Layers.Length,
            "Animator controller, avatar, settings or schema changed.");
        for (var i = 0; i < expected.Parameters.Length; i++)
        {
            AnimationParameter a = expected.Parameters[i], b = actual.Parameters[i];
            Require(a.Name == b.Name && a.Hash == b.Hash && a.Kind == b.Kind && a.DefaultValue == b.DefaultValue,
                $"Animator parameter schema changed at {a.Name}.");
        }
        for (var i = 0; i < expected.Layers.Length; i++)
            Require(expected.Layers[i].Name == actual.Layers[i].Name, "Animator layer ordering changed.");
    }

    /// <summary>
    /// Exact equality applies to speed, parameter values and curve flags, layer hashes, loop,
    /// weight, speed and multiplier. Only normalized time and length use the float tolerance.
    /// </summary>
    private static void VerifyAnimation(AnimationData expected, AnimationData actual)
    {
        RequireAnimationSchema(expected, actual);
        Require(expected.Speed == actual.Speed, "Animator speed readback differs.");
        for (var i = 0; i < expected.Parameters.Length; i++)
        {
            AnimationParameter a = expected.Parameters[i], b = actual.Parameters[i];
            Require(a.Curve == b.Curve && a.Value == b.Value, $"Animator parameter readback differs at {a.Name}.");
        }
        for (var i = 0; i < expected.Layers.Length; i++)
        {
            AnimationLayer a = expected.Layers[i], b = actual.Layers[i];
            Require(a.State == b.State && a.ShortName == b.ShortName && a.Tag == b.Tag && a.Loop == b.Loop &&
                    AnimationFloatMatches(a.Time, b.Time) && a.Weight == b.Weight &&
                    AnimationFloatMatches(a.Length, b.Length) && a.Speed == b.Speed &&
                    a.Multiplier == b.Multiplier,
                $"Animator layer readback differs at {a.Name}; do not retry partial writes.");
        }
    }

    /// <summary>
    /// The tolerance is the larger of 1e-5 and two float steps at `a`. At a=1 the step is about
    /// 1.19e-7, so 1e-5 applies. At a=1000 the step is about 6.1e-5, giving about 1.22e-4. Any NaN
    /// or infinity fails, even against itself.
    /// </summary>
    private static bool AnimationFloatMatches(float a, float b) =>
        float.IsFinite(a) && float.IsFinite(b) &&
        MathF.Abs(a - b) <= MathF.Max(0.00001f, 2 * MathF.Abs(MathF.BitIncrement(a) - a));

    /// <summary>
    /// Writes the same field order that `DecodeAnimation` reads. Values go through the decoder's
    /// own validation first, so a capture the decoder would reject is never emitted.
    /// </summary>
    private static byte[] EncodeAnimation(AnimationData data)
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Utf8, true))
        {
            writer.Write(AnimationStateMagic);
            writer.Write(2u);
            writer.Write(data.SourceId);
            writer.Write(data.StateType);
            WriteStateBytes(writer, data.ControllerSchema);
            WriteFloat(writer, data.Speed);
            writer.Write(Count(data.Parameters.Length));
            foreach (AnimationParameter parameter in data.Parameters)
            {
                ValidateAnimationValue(parameter.Kind, parameter.DefaultValue);
                ValidateAnimationValue(parameter.Kind, parameter.Value);
                WriteString(writer, parameter.Name);
                writer.Write(parameter.Hash);
                writer.Write((int)parameter.Kind);
                writer.Write(parameter.DefaultValue);
                writer.Write(parameter.Curve);
                writer.Write(parameter.Value);
            }
            writer.Write(Count(data.Layers.Length));
            foreach (AnimationLayer layer in data.Layers)
            {
                WriteString(writer, layer.Name);
                writer.Write(layer.State);
                writer.Write(layer.ShortName);
                writer.Write(layer.Tag);
                writer.Write(layer.Loop);
                WriteFloat(writer, layer.Time);
                WriteFloat(writer, layer.Weight);
                WriteFloat(writer, layer.Length);
                WriteFloat(writer, layer.Speed);
                WriteFloat(writer, layer.Multiplier);
            }
            // The size bound is checked after the whole payload is built, so oversize data throws
            // instead of being truncated.
            Require(memory.Length <= MaximumPayloadBytes,
                "Animation payload exceeds its bound.");
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Reads the format version 2 layout strictly. Magic, version and source id must all match,
    /// counts are bounded through `ReadCount`, and trailing bytes are rejected. The state type id
    /// is only checked later, against the live PlayerState.
    /// </summary>
    private static AnimationData DecodeAnimation(ReadOnlySpan<byte> payload, ulong sourceId)
    {
        // The 20-byte minimum equals the fixed header: 4 bytes of magic, 4 of version, 8 of source
        // id and 4 of state type. A source id of 0 is always refused.
        Require(sourceId != 0 && payload.Length >= 20 && payload.Length <= MaximumPayloadBytes,
            "Invalid animation payload size or identity.");
        using var memory = new MemoryStream(payload.ToArray(), false);
        using var reader = new BinaryReader(memory, Utf8, true);
        Require(reader.ReadUInt32() == AnimationStateMagic &&
                reader.ReadUInt32() == 2u && reader.ReadUInt64() == sourceId,
            "Animation payload version or source identity differs.");
        var stateType = reader.ReadInt32();
        var controllerSchema = ReadStateBytes(reader);
        // The nested controller schema is parsed fully here, but only its structure is checked;
        // whether it matches a live controller is left to `RequireAnimationSchema`.
        ValidateControllerSchema(controllerSchema);
        var speed = ReadFloat(reader);
        var parameters = new AnimationParameter[ReadCount(reader, 21)];
        var names = new HashSet<string>(StringComparer.Ordinal);
        var hashes = new HashSet<int>();
        for (var i = 0; i < parameters.Length; i++)
        {
            var name = ReadString(reader);
            var hash = reader.ReadInt32();
            var kind = (AnimatorControllerParameterType)reader.ReadInt32();
            var defaultValue = reader.ReadInt32();
            var curve = ReadBoolean(reader);
            var value = reader.ReadInt32();
            Require(!string.IsNullOrEmpty(name) && names.Add(name) && hashes.Add(hash) &&
                    IsAnimationParameterKind(kind),
                "Invalid or duplicate Animator parameter schema.");
            // Names must be unique by ordinal comparison and hashes unique as well. The decoder
            // does not check a hash against its name; the live schema comparison does that.
            Require(kind != AnimatorControllerParameterType.Trigger || !curve,
                "A trigger cannot carry curve state.");
            ValidateAnimationValue(kind, defaultValue);
            ValidateAnimationValue(kind, value);
            parameters[i] = new AnimationParameter(name, hash, kind, defaultValue, curve, value);
        }
        var layers = new AnimationLayer[ReadCount(reader, 37)];
        Require(layers.Length != 0, "Animation payload has no layers.");
        // The name set is cleared before layers, so a layer may share a name with a parameter but
        // not with another layer.
        names.Clear();
        for (var i = 0; i < layers.Length; i++)
        {
            var name = ReadString(reader);
            var stateHash = reader.ReadInt32();
            var shortName = reader.ReadInt32();
            var tag = reader.ReadInt32();
            var loop = ReadBoolean(reader);
            var time = ReadFloat(reader);
            var weight = ReadFloat(reader);
            var length = ReadFloat(reader);
            var layerSpeed = ReadFloat(reader);
            var multiplier = ReadFloat(reader);
            // Weight must lie in [0, 1] and length must not be negative. Normalized time is
            // range-checked only by what `ReadFloat` itself enforces.
            Require(!string.IsNullOrEmpty(name) && names.Add(name) && weight >= 0 && weight <= 1 &&
                    length >= 0,
                "Invalid Animator layer schema or values.");
            layers[i] = new AnimationLayer(name, stateHash, shortName, tag, loop, time,
                weight, length, layerSpeed, multiplier);
        }
        Require(memory.Position == memory.Length, "Animation payload contains trailing data.");
        return new AnimationData(sourceId, stateType, controllerSchema, speed, parameters, layers);
    }

    /// <summary>
    /// Ints accept any value. Floats must decode to finite numbers, bools must be exactly 0 or 1,
    /// and triggers must be 0.
    /// </summary>
    private static void ValidateAnimationValue(AnimatorControllerParameterType kind, int value)
    {
        Require(IsAnimationParameterKind(kind), "Unsupported Animator parameter type.");
        if (kind == AnimatorControllerParameterType.Float)
            Require(float.IsFinite(BitConverter.Int32BitsToSingle(value)),
                "Animation parameter is not finite.");
        if (kind == AnimatorControllerParameterType.Bool)
            Require(value is 0 or 1, "Non-canonical Animator boolean.");
        if (kind == AnimatorControllerParameterType.Trigger)
            Require(value == 0, "Pending trigger state must be drained, not serialized.");
    }

    /// <summary>
    /// Fingerprints the controller, avatar, Animator settings and clip list into bytes that are
    /// compared byte for byte. A renamed clip or a changed culling mode therefore counts as a
    /// schema change.
    /// </summary>
    private static byte[] CaptureControllerSchema(Animator animator)
    {
        UnityEngine.RuntimeAnimatorController controller = animator.runtimeAnimatorController;
        // Override controllers are refused outright rather than having their mappings
        // fingerprinted.
        Require(controller.TryCast<UnityEngine.AnimatorOverrideController>() == null,
            "Animator override mappings are not supported by the native player schema.");
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Utf8, true))
        {
            // The field order here must stay in step with `ValidateControllerSchema`, which reads
            // these fields back in exactly this sequence.
            WriteString(writer, controller.GetIl2CppType().FullName);
            WriteString(writer, controller.name);
            UnityEngine.Avatar? avatar = animator.avatar;
            Require(avatar == null || !avatar.WasCollected && avatar, "Animator avatar is stale.");
            WriteString(writer, avatar?.name);
            writer.Write(animator.isHuman);
            writer.Write(animator.applyRootMotion);
            writer.Write((int)animator.updateMode);
            writer.Write((int)animator.cullingMode);
            writer.Write(animator.linearVelocityBlending);
            writer.Write(animator.stabilizeFeet);
            writer.Write(animator.layersAffectMassCenter);
            writer.Write(animator.fireEvents);
            Il2CppReferenceArray<AnimationClip>? clips = controller.animationClips;
            Require(clips != null && !clips.WasCollected && clips.Length <= MaximumElements,
                "Animator clip schema is unavailable.");
            writer.Write(clips!.Length);
            for (var i = 0; i < clips.Length; i++)
            {
                AnimationClip clip = clips[i];
                Require(clip != null && !clip.WasCollected && clip, "Animator clip schema is stale.");
                WriteString(writer, clip.name);
                WriteFloat(writer, clip.length);
                WriteFloat(writer, clip.frameRate);
                writer.Write((int)clip.wrapMode);
                writer.Write(clip.legacy);
                writer.Write(clip.humanMotion);
            }
            // The schema carries its own 65536-byte bound, separate from the outer payload bound.
            Require(memory.Length <= 65536,
                "Animator controller schema exceeds its bound.");
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Walks the schema bytes in capture order. It requires non-empty type and controller names,
    /// update and culling modes from 0 to 2, a bounded clip count, a non-null name and non-negative
    /// length and frame rate for each clip, and no trailing bytes.
    /// </summary>
    private static void ValidateControllerSchema(byte[] schema)
    {
        using var memory = new MemoryStream(schema, false);
        using var reader = new BinaryReader(memory, Utf8, true);
        Require(!string.IsNullOrEmpty(ReadString(reader)) && !string.IsNullOrEmpty(ReadString(reader)),
            "Controller schema identity is absent.");
        // The avatar name is skipped unchecked, since capture writes it even when there is no
        // avatar.
        _ = ReadString(reader);
        _ = ReadBoolean(reader);
        _ = ReadBoolean(reader);
        var update = reader.ReadInt32();
        var culling = reader.ReadInt32();
        Require(update is >= 0 and <= 2 && culling is >= 0 and <= 2, "Invalid Animator update/culling mode.");
        _ = ReadBoolean(reader);
        _ = ReadBoolean(reader);
        _ = ReadBoolean(reader);
        _ = ReadBoolean(reader);
        var clips = ReadCount(reader, 18);
        for (var i = 0; i < clips; i++)
        {
            Require(ReadString(reader) != null, "Missing Animator clip name.");
            // Because `&&` short-circuits, a negative length skips reading the frame rate, but
            // `Require` then throws anyway, so the misaligned position is never used.
            Require(ReadFloat(reader) >= 0 && ReadFloat(reader) >= 0, "Invalid Animator clip timing.");
            _ = reader.ReadInt32();
            _ = ReadBoolean(reader);
            _ = ReadBoolean(reader);
        }
        Require(memory.Position == memory.Length, "Controller schema has trailing data.");
    }
}
