/*
 * Captures the supported networked fields of an owned Bolt PlayerNetwork entity into an encoded
 * payload, validates such payloads, and writes them into a distinct replacement entity. It also
 * holds thread-local guards that decide whether native Mecanim animation calls and delayed
 * transitions may proceed during a migration. Capture, preparation and restore each take a
 * per-thread busy flag through Enter and clear it in a finally block. Restore decodes the payload,
 * captures the replacement to check its shapes, and builds every token, transform and raft
 * reference before the first write. It then writes all fields, captures the replacement again and
 * compares the encoded bytes with the expected payload.
 */
using System;
using System.Numerics;
using BepInEx;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using RedLoader;
using SonsSdk;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class PlayerPreservation {
    public const uint PayloadVersion = 2;
    public const int MaximumPayloadBytes = 64 * 1024;
    /// <summary>
    /// False tells callers that only the fields listed as supported are preserved; the success
    /// detail of capture and restore appends RemainingCoverage to say what is left out.
    /// </summary>
    public const bool SupportsCompletePlayerState = false;
    public const string RemainingCoverage =
        "Meaningful-action and knockBackTrigger drain; callback reconstruction; " +
        "unregistered protocol token types, transform roles and custom clampers. " +
        "Settled Animator preservation must run before scalar restoration. " +
        "Rig, inventory, save and lifecycle preservation are separate.";

    const uint Magic = 0x3153_5041u; // "APS1"
    const int MaximumElements = 1024;
    /// <summary>
    /// ThreadStatic gives every thread its own guard. Enter sets _busy and clears _reentered. A
    /// second Enter on the same thread while _busy is set records _reentered, and RequireCurrent
    /// then fails the outer operation.
    /// </summary>
    [ThreadStatic] static bool _busy, _reentered;
    const int MaximumTokenModuleBytes = 32 * 1024;
    const uint TransformStateMagic = 0x3254_5041u;
    const uint SettledStateVersion = 2;
    const uint AnimationStateMagic = 0x3241_5041u;
    /// <summary>
    /// The animation binding of a native call now running on this thread, read by the animation
    /// helpers below; null when no native call is active.
    /// </summary>
    [ThreadStatic] static AnimationRuntimeBinding _nativeAnimationInvocation;
    /// <summary>
    /// The continuation for a delayed animation transition on this thread. Routing and send checks
    /// go through it while it is set.
    /// </summary>
    [ThreadStatic] static AnimationContinuation _delayedAnimationInvocation;
    internal static bool HasActiveNativeAnimationCall =>
        _nativeAnimationInvocation != null
        || _delayedAnimationInvocation != null;

    /// <summary>
    /// Returns true only when this thread's active binding targets the same replicator, matched by
    /// native pointer and then by instance ID, and still validates as active. A validation
    /// exception marks the binding failed and yields false instead of propagating.
    /// </summary>
    internal static bool AllowsNativeAnimationInvocation(Component replicator) {
        var binding = _nativeAnimationInvocation;
        if (binding == null
            || replicator == null
            || replicator.Pointer != binding._replicator.Pointer) {
            return false;
        }
        try {
            binding.Validate(requireActive: true);
            return replicator.GetInstanceID() == binding._replicatorInstance;
        } catch (Exception) {
            binding._failed = true;
            return false;
        }
    }

    internal static bool RuntimeAnimationClockReady(CoopMecanimReplicator replicator) {
        // The null check short-circuits before Enter, so a null replicator returns without taking
        // the busy flag. If Enter refuses, the finally below never runs and the outer holder's
        // flag is left as it was.
        if (replicator == null || !Enter()) return false;
        try {
            var animator = replicator.GetTargetAnimator();
            // The binding is found by the replicator's target animator pointer. It must not
            // already be active and must belong to this exact replicator; any mismatch means the
            // clock is not ready.
            if (animator == null
                || !RuntimeAnimationBindings.TryGetValue(
                    animator.Pointer,
                    out var binding)
                || binding._active
                || binding._replicator.Pointer != replicator.Pointer) {
                return false;
            }
            binding.Validate(requireActive: false);
            Require(
                binding.GameplayActive,
                "Aggregate animation gameplay is not active.");
            // Validation runs again after reading GameplayActive, so a true result means the
            // binding still validated after that read.
            binding.Validate(requireActive: false);
            return true;
        } catch (Exception) {
            return false;
        } finally {
            _busy = false;
        }
    }


    /// <summary>
    /// Creates a continuation only for a server-side binding that passes
    /// AllowsNativeAnimationInvocation; in every other case it returns null. If construction
    /// throws, the binding is marked failed and the exception is rethrown to the caller.
    /// </summary>
    internal static AnimationContinuation CaptureNativeAnimationContinuation(
        CoopMecanimReplicator replicator,
        Il2CppSystem.Collections.IEnumerator? value,
        int hash,
        int layer,
        float time,
        BoltEntity entity,
        bool anyState,
        int delay) {
        var binding = _nativeAnimationInvocation;
        if (binding == null || !binding.IsServer
            || !AllowsNativeAnimationInvocation(replicator)) {
            return null;
        }
        try {
            return new AnimationContinuation(
                binding,
                value,
                hash,
                layer,
                time,
                entity,
                anyState,
                delay);
        } catch (Exception) {
            binding._failed = true;
            throw;
        }
    }

    /// <summary>
    /// Marks the active binding failed only when the replicator is the one it was created for;
    /// calls for any other replicator are ignored.
    /// </summary>
    internal static void FailNativeAnimationInvocation(
        CoopMecanimReplicator replicator) {
        var binding = _nativeAnimationInvocation;
        if (binding != null
            && replicator != null
            && replicator.Pointer == binding._replicator.Pointer) {
            binding._failed = true;
        }
    }

    /// <summary>
    /// Sends a delayed transition through the continuation's binding instead of the caller's path.
    /// It returns false when a native call is active on this thread or no continuation exists. A
    /// publish result other than Applied fails the continuation and throws with the publish detail.
    /// </summary>
    internal static bool TryRouteDelayedAnimationTransition(
        CoopMecanimReplicator replicator,
        int hash,
        int layer,
        float time,
        BoltEntity entity,
        bool anyState) {
        if (_nativeAnimationInvocation != null) return false;
        var continuation = _delayedAnimationInvocation;
        if (continuation == null) return false;
        // RequireSend checks the call's replicator and transition arguments against the
        // continuation before anything is published.
        continuation.RequireSend(
            replicator,
            hash,
            layer,
            time,
            entity,
            anyState);
        // Routing guards against the publish re-entering this method for the same continuation.
        // The finally block clears it even when publishing throws.
        Require(
            !continuation.Routing,
            "Animation continuation dispatch reentered.");
        continuation.Routing = true;
        try {
            if (continuation.Binding.TryPublishTransition(
                    continuation.Binding._id,
                    layer,
                    hash,
                    anyState,
                    time,
                    out var detail)
                != BoltMigrationMutationResult.Applied) {
                continuation.Fail();
                throw new InvalidOperationException(detail);
            }
            return true;
        } finally {
            continuation.Routing = false;
        }
    }
    /// <summary>
    /// Records the outcome of a native transition for the active binding on the same replicator. A
    /// transition that did not run marks the binding failed. One that ran sets
    /// _transitionDispatchObserved, and when a continuation exists its arguments must match before
    /// Sent is set.
    /// </summary>
    internal static void ObserveNativeAnimationTransition(
        CoopMecanimReplicator replicator,
        int hash,
        int layer,
        float time,
        BoltEntity entity,
        bool anyState,
        bool ran) {
        var binding = _nativeAnimationInvocation;
        if (binding == null || replicator == null
            || binding._replicator.Pointer != replicator.Pointer) {
            return;
        }
        if (!ran) {
            binding._failed = true;
            return;
        }
        binding._transitionDispatchObserved = true;
        var continuation = _delayedAnimationInvocation;
        if (continuation == null) return;
        continuation.RequireSend(
            replicator,
            hash,
            layer,
            time,
            entity,
            anyState);
        continuation.Sent = true;
    }
    /// <summary>
    /// Requires a server bridge with a readable current target. The current-check closure compares
    /// the target pointer with the entity read now, so a later change of target turns it false. The
    /// bridge is also passed through as serverBridge.
    /// </summary>
    internal static bool TryPrepareServerAnimation(
        PlayerBridge bridge,
        Func<bool> writersHeld,
        out AnimationRuntimeBinding? binding,
        out string detail) {
        binding = null;
        detail = "An exact prepared server bridge is required for animation.";
        if (bridge?.IsServer != true
            || !bridge.TryReadCurrentTarget(out var entity)) {
            return false;
        }
        return TryPrepareRuntimeAnimation(
            bridge.Peer,
            entity!,
            AnimationRuntimeRole.ServerPublisher,
            () =>
                bridge.TryReadCurrentTarget(out var value)
                && value!.Pointer == entity!.Pointer,
            () => bridge.IsGameplayActive,
            writersHeld,
            out binding,
            out detail,
            bridge);
    }
    /// <summary>
    /// Builds a binding for the replacement's animator and registers it in
    /// RuntimeAnimationBindings, keyed by the animator pointer. A second binding for the same
    /// animator is rejected. Nothing is written to the entity at this stage; activation and writer
    /// holds are left to later steps.
    /// </summary>
    internal static bool TryPrepareRuntimeAnimation(
        ControlPeer? peer,
        BoltEntity replacement,
        AnimationRuntimeRole role,
        Func<bool> current,
        Func<bool> gameplayActive,
        Func<bool> writersHeld,
        out AnimationRuntimeBinding? binding,
        out string detail,
        PlayerBridge? serverBridge = null) {
        binding = null;
        detail = "Runtime animation preparation is unavailable or reentrant.";
        if (!Enter()) return false;
        try {
            // The null-forgiving operator only silences the compiler. RequireContext itself fails
            // on a null peer.
            RequireContext(peer!);
            var prepared = new AnimationRuntimeBinding(
                replacement,
                role,
                current,
                gameplayActive,
                writersHeld,
                serverBridge);
            Require(
                !RuntimeAnimationBindings.ContainsKey(
                    prepared.Animator.Pointer),
                "An animation binding already owns this replacement animator.");
            RuntimeAnimationBindings.Add(prepared.Animator.Pointer, prepared);
            binding = prepared;
            detail = "Animation prepared without writes; gameplay activation and writer holds remain required.";
            return true;
        } catch (Exception error) {
            detail = Describe(error);
            return false;
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Capture without retained rig roots; forwards null to the full overload.
    /// </summary>
    public static bool TryCaptureSupportedState(
        ControlPeer peer,
        BoltEntity source,
        out byte[]? payload,
        out string detail) {
        return TryCaptureSupportedState(peer, source, null,
            out payload, out detail);
    }

    public static bool TryCaptureSupportedState(
        ControlPeer peer,
        BoltEntity source,
        System.Collections.Generic.IReadOnlyDictionary<string, Transform>?
            retainedRigRoots,
        out byte[]? payload,
        out string detail) {
        payload = null;
        detail = "Player state capture is unavailable or reentrant.";
        if (!Enter()) return false;
        try {
            RequireContext(peer);
            ValidateRigRoots(retainedRigRoots);
            // RequireState also checks the entity is current. The network id is read once here and
            // checked again after encoding.
            var state = RequireState(source);
            var id = source.networkId.PackedValue;
            var captured = Capture(source, state, retainedRigRoots);
            var encoded = Encode(captured);
            // The check runs after Encode, so a payload is returned only if the same attachment
            // and serializer survived the whole capture and no reentry happened.
            RequireCurrent(source, state, id);
            payload = encoded;
            detail = "Captured supported player state only. " + RemainingCoverage;
            return true;
        } catch (Exception error) {
            detail = Describe(error);
            return false;
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Only decodes the payload against the expected source id. It takes no busy flag and checks no
    /// peer, build or live entity, so it can run off the game thread's live state.
    /// </summary>
    public static bool TryValidatePayload(
        ReadOnlySpan<byte> payload,
        ulong expectedSourceNetworkId,
        out string detail) {
        try {
            Decode(payload, expectedSourceNetworkId);
            detail = "Supported-state payload is valid; complete migration coverage is not established.";
            return true;
        } catch (Exception error) {
            detail = Describe(error);
            return false;
        }
    }

    /// <summary>
    /// Both payloads must decode against the plan's old network id and carry the plan's state type
    /// id. Passing each decode separately is not enough when the two schemas differ.
    /// </summary>
    internal static bool TryValidateMigrationState(
        BoltMigrationPlan plan,
        ReadOnlySpan<byte> statePayload,
        ReadOnlySpan<byte> animationPayload,
        out string detail) {
        try {
            Require(plan.IsValid, "The player migration identity is invalid.");
            var state = Decode(statePayload, plan.OldNetworkId);
            var animation = DecodeAnimation(
                animationPayload,
                plan.OldNetworkId);
            Require(
                state.StateType == plan.StateTypeId
                && animation.StateType == plan.StateTypeId,
                "The player and animation observations must use the migration's exact state schema.");
            detail = "Correlated player and animation schemas are valid.";
            return true;
        } catch (Exception error) {
            detail = Describe(error);
            return false;
        }
    }

    /// <summary>
    /// Restore without retained rig roots; forwards null to the full overload.
    /// </summary>
    public static BoltMigrationMutationResult TryRestoreWritableState(
        ControlPeer peer,
        BoltEntity replacement,
        ulong expectedSourceNetworkId,
        ReadOnlySpan<byte> payload,
        System.Collections.Generic.IReadOnlyDictionary<ulong, ulong>?
            referenceRemaps,
        out string detail) {
        return TryRestoreWritableState(peer, replacement,
            expectedSourceNetworkId, payload, referenceRemaps, null,
            out detail);
    }

    public static BoltMigrationMutationResult TryRestoreWritableState(
        ControlPeer peer,
        BoltEntity replacement,
        ulong expectedSourceNetworkId,
        ReadOnlySpan<byte> payload,
        System.Collections.Generic.IReadOnlyDictionary<ulong, ulong>?
            referenceRemaps,
        System.Collections.Generic.IReadOnlyDictionary<string, Transform>?
            retainedRigRoots,
        out string detail) {
        detail = "Player state restoration is unavailable or reentrant.";
        if (!Enter()) return BoltMigrationMutationResult.Rejected;
        // Stays false until just before the first write. Any earlier failure returns `Rejected`,
        // meaning the replacement was not modified. After it is set, a failure returns
        // `Unconfirmed`, because some fields may already hold restored values.
        var mayFail = false;
        try {
            RequireContext(peer);
            ValidateRigRoots(retainedRigRoots);
            var data = Decode(payload, expectedSourceNetworkId);
            var state = RequireState(replacement);
            var id = replacement.networkId.PackedValue;
            // Restoring onto the source entity itself would not be a migration, so an equal packed
            // id is rejected before anything is captured.
            Require(
                id != data.SourceId,
                "Restore requires a distinct replacement identity.");
            Require(
                state.Meta.TypeId.Value == data.StateType,
                "PlayerState TypeId changed.");
            // A fresh capture of the replacement supplies the shapes for RequireShape, the current
            // raft reference and the current transform bindings. It also fails early if the
            // replacement has a knockBack callback set.
            var current = Capture(replacement, state, retainedRigRoots);
            RequireShape(data, current);
            // Animator scalar preparation happens before any write, so its failure still yields
            // Rejected.
            var animator = PrepareAnimatorScalars(
                replacement,
                state,
                data.Values);
            // A raft reference that pointed at the source itself is moved to the replacement. For
            // example, source 7 with raft 7 and replacement 12 gives raft 12.
            var raftId = data.RaftId == data.SourceId
                ? id
                : data.RaftId;
            // A foreign raft id is remapped only when the map has an entry. With raft 9 and remap
            // {9: 15} the result is 15, with no entry it stays 9, and a remap to 0 is rejected.
            if (data.RaftId != 0
                && data.RaftId != data.SourceId
                && referenceRemaps != null
                && referenceRemaps.TryGetValue(data.RaftId, out var remapped)) {
                Require(
                    remapped != 0,
                    "RaftEntity remap cannot discard a non-null reference.");
                raftId = remapped;
            }
            // Resolving before the first write means a dead raft target rejects the restore
            // instead of leaving a half-written state; id 0 resolves to null.
            var target = ResolveEntity(raftId);
            // The replacement may have no raft or already hold the target, but it may not point at
            // some other entity.
            Require(
                current.RaftId == 0 || current.RaftId == raftId,
                "RaftEntity already refers to a different live entity.");

            var currentTransforms = PrepareTransforms(replacement,
                data.Transforms, referenceRemaps, retainedRigRoots);
            // Build every protocol-token wrapper from writable native data
            // before the first assignment. A rejected or exceptional token
            // must leave the replacement unchanged.
            var loadedToken = RestoreItemToken(data.LoadedAmmo);
            var storedTokens = new IProtocolToken[data.StoredTokens.Length];
            for (var index = 0; index < storedTokens.Length; index++) {
                storedTokens[index] = RestoreItemToken(data.StoredTokens[index]);
            }
            // Last liveness check before writing; past this point a failure can no longer be
            // reported as Rejected.
            RequireCurrent(replacement, state, id);
            mayFail = true;
            // Animator scalars are written before the scalar table, matching the order stated in
            // RemainingCoverage.
            RestoreAnimatorScalars(
                replacement,
                state,
                id,
                animator,
                data.Values);

            // Entries without a Write delegate are skipped; their values are still read by the
            // later readback capture.
            for (var index = 0; index < Scalars.Length; index++) {
                Scalars[index].Write?.Invoke(state, data.Values[index]);
            }
            state.name = data.Name;
            state.PlayerColor = data.Color;
            state.LoopingEventPosition = data.LoopingPosition;
            // RequireShape has already matched every array length, so indexing by the payload's
            // lengths stays inside the live arrays.
            for (var row = 0; row < IntegerArrays.Length; row++) {
                var value = IntegerArrays[row].Get(state);
                for (var element = 0; element < data.Integers[row].Length; element++) {
                    value[element] = data.Integers[row][element];
                }
            }
            for (var row = 0; row < FloatArrays.Length; row++) {
                var value = FloatArrays[row].Get(state);
                for (var element = 0; element < data.Floats[row].Length; element++) {
                    value[element] = data.Floats[row][element];
                }
            }
            var storage = state.SharableStorage;
            // Items and weapon mods are written into the existing element objects in place; the
            // number of elements was checked by RequireShape.
            for (var index = 0; index < data.Items.Length; index++) {
                var item = storage[index];
                var value = data.Items[index];
                item.Id = value.Id;
                item.Bonus = value.Bonus;
                item.BonusValue = value.BonusValue;
                item.IntVal1 = value.IntVal1;
                item.FloatVal1 = value.FloatVal1;
            }
            var weapons = state.HeldItemsWeaponMods;
            for (var index = 0; index < data.Weapons.Length; index++) {
                var item = weapons[index];
                var value = data.Weapons[index];
                item.ItemId = value.ItemId;
                var ids = item.WeaponModIds;
                for (var element = 0; element < value.Mods.Length; element++) {
                    ids[element] = value.Mods[element];
                }
            }
            var perishable = state.HeldRightHandItemPerishableState;
            perishable.CurrentState = data.PerishableState;
            perishable.TimeRemainingInState = data.PerishableTime;
            var dismember = state.HeldRightHandItemDismemberState;
            dismember.ActorTypeId = data.DismemberType;
            dismember.ActorSeed = data.DismemberSeed;
            dismember.IsBloody = data.DismemberBloody;
            var stored = state.StoringItems;
            stored.ItemId = data.StoredId;
            stored.Count = data.StoredCount;
            stored.AreUnique = data.StoredUnique;
            // Tokens were built before the first write, so only the assignments happen here.
            state.LoadedAmmoVisualInstance = loadedToken;
            for (var index = 0; index < storedTokens.Length; index++) {
                stored.ItemInstances[index] = storedTokens[index];
            }
            var transfer = state.HeldItemEquipSlotTransfer;
            transfer.ItemId = data.TransferId;
            transfer.FromSlot = data.TransferFrom;
            transfer.ToSlot = data.TransferTo;
            // The raft reference is assigned only when it differs, so an already-correct reference
            // is not rewritten.
            if (current.RaftId != raftId) state.RaftEntity = target;
            RestoreTransforms(state, data.Transforms, currentTransforms,
                referenceRemaps, retainedRigRoots);
            RequireCurrent(replacement, state, id);
            VerifyAnimatorScalars(
                replacement,
                state,
                id,
                animator,
                data.Values);
            // The decoded data is rewritten into the form a correct capture of the replacement
            // should give: its own id as source, the resolved raft id, and remapped transform
            // references. Encoding it then yields the expected bytes.
            data.SourceId = id;
            data.RaftId = raftId;
            data.Transforms = RemapTransformReadback(
                data.Transforms,
                referenceRemaps);
            // The readback passes the same rig roots as the first capture, so transform bindings
            // resolve the same way in both.
            var readBack = Encode(Capture(
                replacement,
                state,
                retainedRigRoots));
            // A mismatch leaves the state partially written. The result is then `Unconfirmed`,
            // and the message says not to retry the partial writes.
            Require(
                readBack.AsSpan().SequenceEqual(Encode(data)),
                "Player state readback differs after restoration; do not retry partial writes.");
            // A final check that the attachment did not change during readback before Applied is
            // reported.
            RequireCurrent(replacement, state, id);
            detail = "Supported fields restored and read back. " + RemainingCoverage;
            return BoltMigrationMutationResult.Applied;
        } catch (Exception error) {
            detail = Describe(error);
            return mayFail
                ? BoltMigrationMutationResult.Unconfirmed
                : BoltMigrationMutationResult.Rejected;
        } finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Not reentrant: only the first caller on a thread gets true. Callers clear _busy in their own
    /// finally blocks, and a refused Enter leaves _reentered set for the holder to see.
    /// </summary>
    private static bool Enter() {
        if (_busy) {
            _reentered = true;
            return false;
        }
        _busy = true;
        _reentered = false;
        return true;
    }

    /// <summary>
    /// Requires an enrolled peer whose own snapshot refers back to it, with capability bit 15 (mask
    /// 0x8000) both required and offered. It also requires a recognized game build that is marked
    /// safe for Harmony patches and a schema with no recorded error.
    /// </summary>
    static void RequireContext(ControlPeer peer) {
        Require(peer != null
            && ClientEnrollment.TryRead(peer, out var snapshot) == EnrollmentReadStatus.Success
            && snapshot != null
            && ReferenceEquals(snapshot.Peer, peer)
            && snapshot.State == EnrollmentState.Enrolled
            && (snapshot.RequiredCapabilities & (1ul << 15)) != 0
            && (snapshot.OfferedCapabilities & (1ul << 15)) != 0,
            "The current enrolled game thread and peer with migration capability 15 are required.");
        Require(GameBuild.IsRecognized && HarmonySupport.CreateState() is { SafeForHarmonyPatches: true },
            "The current native game build is not qualified.");
        Require(SchemaError.Value == null, SchemaError.Value);
    }

    /// <summary>
    /// Accepts only a live, attached, locally owned PlayerNetwork entity.
    /// </summary>
    static PlayerState RequireState(BoltEntity? entity) {
        Require(
            entity != null
            && !entity.WasCollected
            && entity
            && entity.isAttached
            && entity.isOwner
            && entity.prefabId == BoltPrefabs.PlayerNetwork,
            "An attached owned PlayerNetwork is required.");
        // TryCast alone would also accept a derived class. Comparing the native class pointer
        // requires the serializer to be exactly PlayerState.
        var state = entity!._entity?.Serializer?.TryCast<PlayerState>();
        Require(
            state != null
            && !state.WasCollected
            && IL2CPP.il2cpp_object_get_class(state.Pointer)
                == Il2CppClassPointerStore<PlayerState>.NativeClassPtr,
            "The exact PlayerState serializer is required.");
        RequireCurrent(entity, state!, entity.networkId.PackedValue);
        return state!;
    }

    /// <summary>
    /// Called around every critical step. It fails on reentry, on a zero id, on a detached, unowned
    /// or collected entity or state, or when the entity's serializer and the state's entity no
    /// longer point at each other. It also fails when the network lookup of the id returns a
    /// different entity.
    /// </summary>
    static void RequireCurrent(BoltEntity entity, PlayerState state, ulong id) {
        Require(!_reentered
            && id != 0
            && entity
            && entity!.isAttached
            && entity.isOwner
            && !entity.Pointer.Equals(IntPtr.Zero)
            && !entity.WasCollected
            && !state.Pointer.Equals(IntPtr.Zero)
            && !state.WasCollected
            && entity.networkId.PackedValue == id
            && entity._entity?.Serializer?.Pointer == state.Pointer
            && state.Entity?.Pointer == entity._entity?.Pointer
            && BoltNetwork.FindEntity(new NetworkId(id))?.Pointer
                == entity.Pointer,
            "The player attachment changed or preservation was reentered.");
    }

    /// <summary>
    /// Id 0 means no reference and yields null. Any other id must resolve to a live attached entity
    /// with that exact packed id, or the call throws.
    /// </summary>
    static BoltEntity? ResolveEntity(ulong id) {
        if (id == 0) return null;
        var entity = BoltNetwork.FindEntity(new NetworkId(id));
        Require(
            entity != null
            && !entity.WasCollected
            && entity
            && entity.isAttached
            && entity.networkId.PackedValue == id,
            "RaftEntity does not resolve to a live attached identity.");
        return entity;
    }

    /// <summary>
    /// Reads every supported field into a StateData snapshot and throws on the first missing part.
    /// Restore calls it both for shape checks and for the final readback, so every field read here
    /// is compared after restoration.
    /// </summary>
    static StateData Capture(
        BoltEntity entity,
        PlayerState state,
        System.Collections.Generic.IReadOnlyDictionary<string, Transform>?
            retainedRigRoots = null) {
        // A set knockBack callback cannot be carried in a payload, so capture refuses the whole
        // state.
        Require(
            state.OnknockBackTrigger == null,
            "OnknockBackTrigger callback is not serializable.");
        var data = new StateData {
            SourceId = entity.networkId.PackedValue,
            StateType = state.Meta.TypeId.Value,
            Values = new int[Scalars.Length],
            Name = state.name,
            Color = state.PlayerColor,
            LoopingPosition = state.LoopingEventPosition,
            Integers = new int[IntegerArrays.Length][],
            Floats = new float[FloatArrays.Length][],
            Transforms = new TransformData[Transforms.Length],
            LoadedAmmo = CaptureItemToken(
                state.LoadedAmmoVisualInstance,
                "LoadedAmmoVisualInstance")
        };
        for (var index = 0; index < Scalars.Length; index++) {
            data.Values[index] = Scalars[index].Read!(state);
        }
        for (var row = 0; row < IntegerArrays.Length; row++) {
            data.Integers[row] = Copy(IntegerArrays[row].Get(state), IntegerArrays[row].Name);
        }
        for (var row = 0; row < FloatArrays.Length; row++) {
            var source = FloatArrays[row].Get(state);
            Require(source != null, FloatArrays[row].Name + " is missing.");
            // Count is applied to each array length; arrays of every kind are copied element by
            // element into new managed arrays.
            data.Floats[row] = new float[Count(source!.Length)];
            for (var element = 0; element < source.Length; element++) {
                data.Floats[row][element] = source[element];
            }
        }
        // The raft id comes from the network-id getter and is then resolved. Its pointer must
        // equal the RaftEntity property, and when both are absent both sides compare as zero.
        data.RaftId = state.GetRaftEntityNetworkIdValue().PackedValue;
        var raft = ResolveEntity(data.RaftId);
        Require((state.RaftEntity?.Pointer ?? IntPtr.Zero) == (raft?.Pointer ?? IntPtr.Zero),
            "RaftEntity raw identity and resolved getter disagree.");
        var items = state.SharableStorage;
        Require(items != null, "SharableStorage is missing.");
        data.Items = new ItemData[Count(items!.Length)];
        for (var index = 0; index < items.Length; index++) {
            var item = items[index];
            Require(item != null, "SharableStorage item is missing.");
            data.Items[index] = new ItemData(
                item!.Id, item.Bonus, item.BonusValue, item.IntVal1, item.FloatVal1);
        }
        var weapons = state.HeldItemsWeaponMods;
        Require(weapons != null, "HeldItemsWeaponMods is missing.");
        data.Weapons = new WeaponData[Count(weapons!.Length)];
        for (var index = 0; index < weapons.Length; index++) {
            var item = weapons[index];
            Require(item != null, "HeldItemsWeaponMods item is missing.");
            data.Weapons[index] = new WeaponData(
                item!.ItemId,
                Copy(item.WeaponModIds, "HeldItemsWeaponMods.WeaponModIds"));
        }
        var perishable = state.HeldRightHandItemPerishableState;
        Require(perishable != null, "HeldRightHandItemPerishableState is missing.");
        data.PerishableState = perishable!.CurrentState;
        data.PerishableTime = perishable.TimeRemainingInState;
        var dismember = state.HeldRightHandItemDismemberState;
        Require(dismember != null, "HeldRightHandItemDismemberState is missing.");
        data.DismemberType = dismember!.ActorTypeId;
        data.DismemberSeed = dismember.ActorSeed;
        data.DismemberBloody = dismember.IsBloody;
        var stored = state.StoringItems;
        Require(stored != null && stored.ItemInstances != null, "StoringItems is missing.");
        data.StoredId = stored!.ItemId;
        data.StoredCount = stored.Count;
        data.StoredUnique = stored.AreUnique;
        // Every stored token slot is captured with its own indexed name so a failure names the
        // exact slot.
        var storedTokens = stored.ItemInstances!;
        data.TokenCount = Count(storedTokens.Length);
        data.StoredTokens = new ItemTokenData[data.TokenCount];
        for (var index = 0; index < storedTokens.Length; index++) {
            data.StoredTokens[index] = CaptureItemToken(storedTokens[index], $"StoringItems.ItemInstances[{index}]");
        }
        var transfer = state.HeldItemEquipSlotTransfer;
        Require(transfer != null, "HeldItemEquipSlotTransfer is missing.");
        data.TransferId = transfer!.ItemId;
        data.TransferFrom = transfer.FromSlot;
        data.TransferTo = transfer.ToSlot;
        // Each transform is captured relative to the entity's own transform, with the retained rig
        // roots passed along.
        for (var index = 0; index < Transforms.Length; index++) {
            data.Transforms[index] = CaptureTransform(
                entity.transform,
                Transforms[index].Get(state),
                Transforms[index].Name,
                retainedRigRoots);
        }
        return data;
    }

    /// <summary>
    /// Copies a native integer array into a new managed array; a missing array throws with the
    /// given name.
    /// </summary>
    static int[] Copy(Bolt.NetworkArray_Integer? source, string name) {
        Require(source != null, name + " is missing.");
        var result = new int[Count(source!.Length)];
        for (var index = 0; index < result.Length; index++) result[index] = source[index];
        return result;
    }

    /// <summary>
    /// Compares only lengths and transform binding compatibility, not values. This keeps every
    /// write loop in restore within the replacement's existing arrays and token slots.
    /// </summary>
    static void RequireShape(StateData data, StateData target) {
        for (var row = 0; row < IntegerArrays.Length; row++) {
            Require(data.Integers[row].Length == target.Integers[row].Length,
                IntegerArrays[row].Name + " length changed.");
        }
        for (var row = 0; row < FloatArrays.Length; row++) {
            Require(data.Floats[row].Length == target.Floats[row].Length,
                FloatArrays[row].Name + " length changed.");
        }
        Require(data.Items.Length == target.Items.Length, "SharableStorage length changed.");
        Require(data.Weapons.Length == target.Weapons.Length, "HeldItemsWeaponMods length changed.");
        for (var index = 0; index < data.Weapons.Length; index++) {
            Require(data.Weapons[index].Mods.Length == target.Weapons[index].Mods.Length,
                "HeldItemsWeaponMods.WeaponModIds length changed.");
        }
        Require(data.TokenCount == target.TokenCount,
            "StoringItems.ItemInstances length changed.");
        // Simulate and Render bindings are checked separately, and the message names the transform
        // role that differs.
        for (var index = 0; index < data.Transforms.Length; index++) {
            RequireBindingCompatible(
                data.Transforms[index].Simulate,
                target.Transforms[index].Simulate,
                Transforms[index].Name + ".Simulate");
            RequireBindingCompatible(
                data.Transforms[index].Render,
                target.Transforms[index].Render,
                Transforms[index].Name + ".Render");
        }
    }
}
