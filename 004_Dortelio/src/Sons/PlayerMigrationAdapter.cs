/*
 * Moves one player entity through a Bolt migration for a source, destination or observer role,
 * holding the old and new entities' native writers between capture and activation. Public phases
 * run between Enter and Exit, which pin them to the construction thread, refuse re-entry and
 * publish Detail; once native state may have changed without proof, _unconfirmed blocks all but
 * cancellation. Each phase requires flags set by earlier ones: references and plan, hold and
 * snapshot with approvals, replacement hold, restore or rebind, reference repair, inventory
 * binding, runtime preparation, activation. Static Harmony prefixes consult shared maps of held
 * writer pointers and expected replacement ids to skip writer frames.
 */
namespace Dortelio.Sons;

using global::System;
using global::System.Collections.Generic;
using global::System.Runtime.InteropServices;
using global::Sons.Multiplayer.Client;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using RedLoader;
using UnityEngine;
using BoltNative = global::Bolt;

/// <summary>
/// Holds the whole state of one transaction for one role. The constructor only records the factory,
/// peer and requested plan; every later phase checks its arguments against those and against flags
/// set by earlier phases, so calling a phase early or a second time fails instead of repeating
/// native work.
/// </summary>
public sealed class PlayerMigrationAdapter : IBoltPlayerMigrationAdapter
{
    /// <summary>
    /// MatchesRequest compares every plan's contract id and version with these values, so a plan
    /// built for any other id or version fails admission, preparation and every snapshot read.
    /// </summary>
    public static Guid PlayerContractId { get; } = new("d9c985b3-fafe-47a7-bf73-91648b94711d");
    public const uint PlayerContractVersion = 9;

    /// <summary>
    /// Shared by all adapters: the native pointer of each held BoltPlayerSetup or
    /// CoopMecanimReplicator maps to its ReplicaHold, two entries per hold. Entries are added by
    /// ReplicaHold.Acquire and removed by ReleaseGates or by PruneReplicaTracking once every native
    /// target of the hold is destroyed; InstallHooks and ReleaseHooksAfterStop both require the map
    /// to be empty.
    /// </summary>
    private static readonly Dictionary<IntPtr, ReplicaHold> ReplicaWriters = [];
    /// <summary>
    /// Maps a replacement network id to the adapter that authorized it. FindReplicaHold uses it to
    /// claim writer custody of a replacement that attaches before its adapter sees it, and
    /// BeforeReplicaAnimationEvent uses it to route animation events to the right adapter; at most
    /// one adapter may own an id.
    /// </summary>
    private static readonly Dictionary<ulong, PlayerMigrationAdapter> ExpectedReplicas = [];

    /// <summary>
    /// The factory and peer are identity tokens: once the factory is disposed or the peer is no
    /// longer current, Enter refuses every call and another adapter may take over this adapter's
    /// expected replacement id.
    /// </summary>
    private readonly PlayerMigrationAdapterFactory _factory;
    private readonly ControlPeer _peer;
    /// <summary>
    /// The requested plan fixed at construction; its old network id, generation, prefab id and
    /// state type id pin every entity and plan check for the adapter's lifetime.
    /// </summary>
    private readonly BoltMigrationPlan _request;
    /// <summary>
    /// Captured on construction; Enter, RequireContext, RetainUnconfirmed and ReadRuntimeActivation
    /// all reject calls from any other managed thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;

    /// <summary>
    /// Invalid until TryBeginPreparation records it after MatchesRequest; holds, replacement
    /// authorization and snapshot reads then require this exact plan.
    /// </summary>
    private BoltMigrationPlan _plan;
    private BoltEntity _original;
    private BoltEntity _replacement;
    /// <summary>
    /// Stored with _original so OriginalCurrent can compare the native attachment pointer and the
    /// Unity instance id, which rejects a different object that later carries the same network id.
    /// </summary>
    private BoltNative.Entity _originalAttachment;
    private int _originalInstance;
    /// <summary>
    /// Zero means no replacement; once an id is authorized or returned by TryQuiesceReplacement it
    /// may only be confirmed, never changed to another value.
    /// </summary>
    private ulong _replacementId;
    /// <summary>
    /// _busy marks a running Enter/Exit call. A nested Enter sets _reentered and fails, and the
    /// outer call's next RequireContext then throws, so the outer phase never completes on top of a
    /// refused nested call.
    /// </summary>
    private bool _busy;
    private bool _reentered;
    /// <summary>
    /// Set before the first native write of a hold; afterwards no second hold, preparation or
    /// reference capture can start, and CancelSource resumes the original instead of only releasing
    /// the capture.
    /// </summary>
    private bool _quiesceAttempted;
    /// <summary>
    /// The source sets it when every source domain is held; other roles set it after holding the
    /// original replica. Replacement authorization, replacement hold and restore require it;
    /// cancellation clears it.
    /// </summary>
    private bool _held;
    private bool _rebindAttempted;
    private bool _rebound;
    /// <summary>
    /// _cancelled is terminal because Enter refuses every call once it is set.
    /// </summary>
    private bool _cancelled;
    /// <summary>
    /// Set whenever native state may have changed without proof of the outcome. Enter then refuses
    /// every call except CancelSource and TryCancelReplica, which pass allowUnconfirmed, and
    /// animation lifetime checks treat it as the end of the lifetime.
    /// </summary>
    private bool _unconfirmed;
    /// <summary>
    /// Keeps a repeated CancelSource from cancelling the source inventory a second time after a
    /// later step returned false.
    /// </summary>
    private bool _sourceInventoryCancelled;
    /// <summary>
    /// Set before the action fence is attempted, so TryCancelAdmissionProtection runs the full
    /// CancelSource even when fence acquisition returned Pending.
    /// </summary>
    private bool _sourceProtectionAttempted;
    private PlayerLifecycle _lifecycle;
    private PlayerRigBindings _rig;
    private PlayerClientMovement.RetainedRig _movementRig;
    private PlayerCarrierProfile _profile;
    private PlayerInventoryEnforcement _sourceInventory;
    private PlayerInventoryEnforcement.HeldOnlySource _sourceHeldOnly;
    private PlayerHeldOnlyAuthority _serverHeldOnly;
    private PlayerArmourAuthority.Snapshot _sourceArmour;
    private PlayerArmourAuthority _serverArmour;
    private PlayerEquipment _sourceEquipment;
    private PlayerMigrationSnapshot _snapshot;
    private IBoltMigrationReferenceRepair _references;
    /// <summary>
    /// Approval results cached by ReadApprovals. A non-null value means that policy already
    /// approved this snapshot and is not asked again; each fingerprint must equal the snapshot's
    /// own fingerprint and each reason must pass ValidReason.
    /// </summary>
    private string _approvedFingerprint;
    private string _inventoryApprovalReason;
    private string _physicsApprovalReason;
    private string _survivalApprovalReason;
    private string _approvedHeldFingerprint;
    private string _heldApprovalReason;
    private string _approvedArmourFingerprint;
    private string _armourApprovalReason;
    /// <summary>
    /// Created by TryBindInventory; its Retired event runs OnInventoryBridgeRetired, which tears
    /// down every runtime owner listed below.
    /// </summary>
    private PlayerBridge _bridge;
    private PlayerInventoryAuthority _serverInventory;
    private InventoryConsumption _serverConsumption;
    private PlayerStatProjection _statProjection;
    private PlayerLifeRoute _lifeRoute;
    private PlayerArmourRoute _armourRoute;
    private PlayerHeldOnlyRoute _heldOnlyRoute;
    private PlayerCombatIngress _combatIngress;
    private PlayerNativeZiplineRoute _ziplineRoute;
    /// <summary>
    /// Attempt flags are set before their native work starts and are never cleared, so a failed
    /// inventory binding, runtime preparation or lifecycle release cannot be replayed; the matching
    /// done flags record success, and the bound, prepared and activated ones are cleared when the
    /// bridge retires.
    /// </summary>
    private bool _inventoryBindingAttempted;
    private bool _inventoryBound;
    private PlayerClientMovement _sourceMovement;
    private bool _runtimePreparationAttempted;
    private bool _runtimePrepared;
    private bool _runtimeActivationBusy;
    private bool _runtimeActivated;
    private bool _sourceLifecycleReleaseAttempted;
    private bool _sourceLifecycleReleased;
    private PlayerCarrier _carrier;
    /// <summary>
    /// _referencesRepaired and _retirementObserved are set only by ReferenceRepair; rebinding,
    /// inventory binding and the animation lifetime all require reference repair first.
    /// </summary>
    private bool _referencesRepaired;
    private bool _retirementObserved;
    private bool _restoreAttempted;
    private bool _restored;
    private bool _controlAssigned;
    /// <summary>
    /// Set by TryRestore: the restored carrier's Animator, its playback speed before it was frozen
    /// at zero, and whether that hold is still in force; TryActivateRuntimeAnimation clears the
    /// hold.
    /// </summary>
    private Animator _restoredAnimator;
    private float _restoredAnimatorSpeed;
    private bool _animatorHeld;
    /// <summary>
    /// The kernel session this adapter bound to; once set, RetainExactSession refuses any other
    /// session object even if it matches.
    /// </summary>
    private BoltMigrationSession _kernelSession;
    private PlayerAuthorityDynamics _serverDynamics;
    private PlayerGroundMovement _serverMovement;
    private PlayerSurvivalEnvironmentClimate _serverClimate;
    private PlayerSurvivalEnvironmentReader _serverEnvironment;
    private PlayerSurvivalEnvironmentTemperature _serverTemperature;
    private PlayerSurvivalRuntime _serverSurvival;
    private PlayerLifeAuthority _serverLife;
    /// <summary>
    /// Makes TryActivateServerMovement a single attempt; a second call returns false.
    /// </summary>
    private bool _serverMovementActivationAttempted;
    private PlayerWaterContactAuthority _sourceWater;
    private PlayerSurvivalEnvironmentExposure _sourceExposure;
    private PlayerWaterContactAuthority.ServerContinuation _serverWater;
    private PlayerSurvivalEnvironmentExposureServer _serverExposure;
    private PlayerWaterPresentation _waterPresentation;
    /// <summary>
    /// _sourceWaterReleased ends the source water hold after cancellation; _sourceEnvironmentSealed
    /// ends it after handoff. Either one makes SourceEnvironmentHeld false.
    /// </summary>
    private bool _sourceWaterReleased;
    private bool _sourceEnvironmentSealed;
    /// <summary>
    /// Non-null only while a cart-to-ground exit is being pumped; cleared once it reports
    /// completion.
    /// </summary>
    private VehiclePreservation.CartPlayerGroundExit _serverPassengerGroundExit;
    /// <summary>
    /// The original's writer hold exists only for non-source roles, created by
    /// ReadOriginalReplicaBoundary; the replacement's is created for any role that registers a
    /// replacement id.
    /// </summary>
    private ReplicaHold _originalReplica;
    private ReplicaHold _replacementReplica;
    /// <summary>
    /// Set by InstallHooks. Every static hook, prune and replica boundary check requires the flag
    /// and this thread, so hooks on any other thread never claim or change custody.
    /// </summary>
    private static int _replicaThread;
    private static bool _replicaHooksInstalled;
    /// <summary>
    /// Per-thread count of hooked native calls whose prefix let the original run; the finalizer
    /// decrements it. Animation preparation, quarantine and retirement wait while it is non-zero.
    /// </summary>
    [ThreadStatic] private static int _replicaNativeDepth;
    /// <summary>
    /// Frame number of the last PumpRuntimeAnimation pass; -1 means none yet, and a second call in
    /// the same frame returns at once.
    /// </summary>
    private int _animationFrame = -1;
    /// <summary>
    /// Frame in which the source water and exposure hooks were prepared; -1 means not yet. Source
    /// admission stays Pending until a later frame starts.
    /// </summary>
    private int _sourceEnvironmentSetupFrame = -1;

    public Guid ContractId => PlayerContractId;
    public uint ContractVersion => PlayerContractVersion;
    public BoltMigrationRole Role { get; }
    public BoltMigrationPlan Plan => _plan;
    /// <summary>
    /// Last outcome text. Exit, FailInventoryBinding, RetainUnconfirmed, RetainReplicaFailure and
    /// the bridge retirement handler all overwrite it.
    /// </summary>
    public string Detail { get; private set; } = "Player transaction has not been prepared.";
    public bool IsUnconfirmed => _unconfirmed;
    public bool IsCancelled => _cancelled;
    public PlayerMigrationSnapshot CapturedSnapshot => _snapshot;
    public string ApprovedInventoryFingerprint => _approvedFingerprint;
    public string InventoryApprovalReason => _inventoryApprovalReason;
    public string ApprovedHeldOnlyFingerprint => _approvedHeldFingerprint;
    public string HeldOnlyApprovalReason => _heldApprovalReason;
    public string ApprovedArmourFingerprint => _approvedArmourFingerprint;
    public string ArmourApprovalReason => _armourApprovalReason;
    public string PhysicsApprovalReason => _physicsApprovalReason;
    public string SurvivalApprovalReason => _survivalApprovalReason;
    /// <summary>
    /// The source movement rig captured with the original; ReadParticipantBoundary requires it to
    /// report ground mode before the source may be admitted.
    /// </summary>
    public PlayerClientMovement.RetainedRig RetainedMovementRig => _movementRig;

    /// <summary>
    /// Records identities only; no native object is read until a phase captures the original.
    /// </summary>
    internal PlayerMigrationAdapter(
        PlayerMigrationAdapterFactory factory,
        BoltMigrationRole role,
        ControlPeer peer,
        BoltMigrationPlan request)
    {
        _factory = factory;
        Role = role;
        _peer = peer;
        _request = request;
    }

    /// <summary>
    /// Source-only fence before admission. The original is captured first; if event routing has not
    /// selected protection, it rejects without touching the lifecycle. If the lifecycle cannot
    /// start its action fence yet the result is Pending and the caller may call again, since the
    /// captured original is accepted on repeat.
    /// </summary>
    internal BoltMigrationAdmission BeginSourceAdmissionProtection(
        BoltEntity original,
        ControlPeer peer,
        BoltMigrationPlan request,
        out string detail)
    {
        if (!Enter(out detail))
        {
            return BoltMigrationAdmission.Rejected;
        }

        try
        {
            // Protection is tied to the exact peer object and the request this adapter was built
            // for, and must come before any hold.
            Require(
                Role == BoltMigrationRole.Source
                && ReferenceEquals(peer, _peer)
                && request == _request
                && !_quiesceAttempted,
                "Protection belongs to the exact authenticated source request.");
            if (!CaptureOriginal(original, out detail))
            {
                return BoltMigrationAdmission.Rejected;
            }

            var selection = PlayerEventRouting.IsProtectionSelected;
            if (!selection)
            {
                return BoltMigrationAdmission.Rejected;
            }

            // Set before the fence attempt, so a partial or pending fence is still released by
            // CancelSource through TryResumeOriginal.
            _sourceProtectionAttempted = true;
            if (!_lifecycle.TryBeginActionFence(out detail))
            {
                return BoltMigrationAdmission.Pending;
            }

            RequireContext();
            return BoltMigrationAdmission.Ready;
        }
        catch (Exception exception)
        {
            detail = Failure("Source protection acquisition rejected", exception);
            return BoltMigrationAdmission.Rejected;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Nothing to undo when protection was never attempted; otherwise the whole source cancellation
    /// runs, and it returns false while the lifecycle still reports callbacks that block release.
    /// </summary>
    internal bool TryCancelAdmissionProtection(out string detail)
    {
        detail = "No source protection was acquired.";
        return !_sourceProtectionAttempted || CancelSource(_original, out detail);
    }

    /// <summary>
    /// True while the source lifecycle still blocks protection release; CancelSource returns false
    /// under the same condition, so callers can poll this before retrying cancellation.
    /// </summary>
    internal bool ProtectionReleasePending =>
        Role == BoltMigrationRole.Source
        && _sourceProtectionAttempted
        && _lifecycle is not null
        && !_lifecycle.CanReleaseProtection;

    /// <summary>
    /// Admission for any role. The original must be capturable and the snapshot, when given, must
    /// decode or equal the one already held. A destination with a snapshot must first pass all five
    /// policy approvals, which may return Pending; the participant boundary decides the final
    /// result.
    /// </summary>
    public BoltMigrationAdmission ReadAdmission(
        BoltEntity original,
        BoltMigrationRole role,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        detail = "Player admission requires its exact role and game thread.";
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return BoltMigrationAdmission.Rejected;
        }

        try
        {
            // Admission is only accepted before the hold, and only for the role fixed at
            // construction.
            Require(
                role == Role && !_quiesceAttempted,
                "Player admission phase or role differs.");
            if (!CaptureOriginal(original, out detail))
            {
                return BoltMigrationAdmission.Rejected;
            }
            if (snapshot is not null && !ReadSnapshot(snapshot, out detail))
            {
                return BoltMigrationAdmission.Rejected;
            }
            if (Role == BoltMigrationRole.Destination
                && _snapshot is not null)
            {
                var approval = ReadApprovals(out detail);
                if (approval != BoltMigrationAdmission.Ready)
                {
                    return approval;
                }
            }

            return ReadParticipantBoundary(out detail);
        }
        catch (Exception exception)
        {
            detail = Failure("Player admission rejected", exception);
            return BoltMigrationAdmission.Rejected;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Preflight with two paths. A destination that already holds its replacement carrier, before
    /// restore, is checked through the replacement: its writer hold, its replica boundary and
    /// carrier readiness must all be Ready. Every other call treats the entity as the original and
    /// re-reads the participant boundary.
    /// </summary>
    public bool CanMigrate(BoltEntity entity, out string detail)
    {
        detail = "Player preflight requires the exact original.";
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return false;
        }

        try
        {
            if (Role == BoltMigrationRole.Destination
                && _held
                && _carrier is not null
                && !_restoreAttempted
                && ReplacementCurrent(entity))
            {
                detail = "The exact destination replacement lost its replica writer hold.";
                return _replacementReplica?.Held() == true
                    && _replacementReplica.ReadBoundary(out detail) ==
                        BoltMigrationAdmission.Ready
                    && _carrier.ReadReadiness(out detail) ==
                        BoltMigrationAdmission.Ready;
            }
            if (!CaptureOriginal(entity, out detail))
            {
                return false;
            }
            return ReadParticipantBoundary(out detail) ==
                BoltMigrationAdmission.Ready;
        }
        catch (Exception exception)
        {
            detail = Failure("Player preflight rejected", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    public bool TryValidatePlayerLifecycle(
        BoltEntity entity,
        BoltMigrationRole role,
        out string detail)
    {
        // The role check comes before Enter, so a role mismatch leaves Detail unchanged.
        if (role != Role)
        {
            detail = "The adapter belongs to a different participant role.";
            return false;
        }
        return CanMigrate(entity, out detail);
    }

    /// <summary>
    /// Verifies the entity is the exact attached player named by the request: network id, prefab
    /// id, PlayerNetwork prefab, Bolt's own lookup returning the same native pointer, and a
    /// serializer state type matching the request. The first success stores the entity, its
    /// attachment and instance id; later calls only confirm the same pointer is still current.
    /// </summary>
    private bool CaptureOriginal(BoltEntity? original, out string detail)
    {
        detail = "The exact current PlayerNetwork attachment is required.";
        if (!Alive(original)
            || !original.isAttached
            || original.networkId.PackedValue != _request.OldNetworkId
            || original.prefabId.Value != _request.PrefabId
            || original.prefabId != BoltPrefabs.PlayerNetwork
            || !Same(BoltNetwork.FindEntity(new BoltNative.NetworkId(_request.OldNetworkId)), original)
            || original._entity?.Serializer?.TryCast<BoltNative.NetworkState>()?.Meta?.TypeId.Value != _request.StateTypeId)
        {
            return false;
        }

        // After the first capture, any other entity is refused even if it passes the request
        // checks.
        if (_original != null)
        {
            return Same(_original, original) && OriginalCurrent();
        }

        if (Role == BoltMigrationRole.Source)
        {
            // The source must own and control the local player's entity and game object and must
            // not be the server. Lifecycle, rig bindings and movement rig are captured in that
            // order, each needing the previous one, and source environment hooks are prepared
            // last.
            if (!original.isOwner
                || !Same(original, TheForest.Utils.LocalPlayer.Entity)
                || _peer.ServerSession is not null
                || !Same(original.gameObject, TheForest.Utils.LocalPlayer.GameObject)
                || !PlayerLifecycle.TryCapture(original, out _lifecycle, out detail)
                || !PlayerRigBindings.TryCapture(original, out _rig, out detail)
                || !PlayerClientMovement.TryCaptureRig(_rig, out _movementRig, out detail)
                || !TryPrepareSourceEnvironment(out detail))
            {
                return false;
            }
        }
        else if (original.isOwner
            || Same(original, TheForest.Utils.LocalPlayer.Entity)
            || (Role == BoltMigrationRole.Destination) != (_peer.ServerSession is not null))
        {
            return false;
        }

        // Only reached after every role check; no native state was written, so a rejection above
        // leaves nothing to undo.
        _original = original;
        _originalAttachment = original._entity;
        _originalInstance = original.GetInstanceID();
        detail = "Exact player attachment and retained source identities captured without native writes.";
        return OriginalCurrent();
    }

    /// <summary>
    /// Records the plan once. It requires an unused plan slot, no hold yet, the same role and peer,
    /// a plan matching the request, a current original and references already captured by
    /// TryPrepareReferences, so reference capture must come first.
    /// </summary>
    public bool TryBeginPreparation(
        BoltMigrationPlan plan,
        BoltMigrationRole role,
        ControlPeer peer,
        out string detail)
    {
        detail = "Preparation requires the captured player and an unused exact plan.";
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return false;
        }

        try
        {
            Require(
                !_plan.IsValid
                && !_quiesceAttempted
                && role == Role
                && ReferenceEquals(peer, _peer)
                && MatchesRequest(plan)
                && OriginalCurrent()
                && _references is not null,
                detail);
            // A snapshot admitted before preparation fixes the plan; preparing with any other plan
            // is refused.
            if (_snapshot is not null)
            {
                Require(_snapshot.Plan == plan, "The prepared plan differs from its admitted snapshot.");
            }
            _plan = plan;
            RequireContext();
            detail = "Exact player plan recorded; native state remains unchanged.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Player preparation rejected", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Source hold. After the boundary is re-read and the carrier profile captured, the flag is set
    /// and the lifecycle paused; water, held-only items, inventory and equipment are then captured
    /// under that pause. A false from any capture leaves the earlier holds in place for
    /// CancelSource to release.
    /// </summary>
    public bool TryQuiesce(BoltEntity entity, out string detail)
    {
        detail = "Source quiescence requires the exact prepared player.";
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return false;
        }

        try
        {
            Require(
                Role == BoltMigrationRole.Source
                && _plan.IsValid
                && !_quiesceAttempted
                && Same(entity, _original)
                && OriginalCurrent(),
                detail);
            if (ReadParticipantBoundary(out detail) != BoltMigrationAdmission.Ready)
            {
                return false;
            }
            if (!PlayerCarrierProfile.CaptureProfile(entity, out _profile, out detail))
            {
                return false;
            }
            // Set before the pause, so a partial hold can never be retried and cancellation
            // resumes the original.
            _quiesceAttempted = true;
            if (!_lifecycle!.TryPause(out detail)
                || !PlayerWaterContactAuthority.TryHoldSource(
                    entity,
                    _lifecycle,
                    HarmonySupport.CreateState(),
                    out _sourceWater,
                    out detail)
                || !_lifecycle.TryCaptureHeldOnlySource(
                    _plan,
                    TheForest.Utils.LocalPlayer.Inventory,
                    out _sourceHeldOnly,
                    out detail)
                || !PlayerInventoryEnforcement.TryCaptureSource(
                    _plan,
                    out _sourceInventory,
                    out detail)
                || !PlayerEquipment.TryCaptureSource(_plan, out _sourceEquipment, out detail))
            {
                return false;
            }

            RequireContext();
            // Re-read after every capture because a capture can run game code; equipment must have
            // no pending work before the hold counts as taken.
            Require(
                _lifecycle.IsPaused
                    && OriginalCurrent()
                    && !_sourceInventory.IsFaulted
                    && !_sourceEquipment.IsFaulted
                    && _sourceEquipment.PendingCount == 0,
                "The retained domains changed during pause acquisition.");
            _held = true;
            detail = "Original rig and inventory held; input objects and camera identities retained.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Player pause rejected or partial", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Builds the source payload under the hold. Inventory and held-only baselines are revalidated,
    /// armour is captured once and then revalidated, survival and life admission are captured and
    /// bound, and water and exposure are read. Player state and settled animation are added, the
    /// snapshot is exported, and the holds are re-checked. A repeat capture must export identical
    /// bytes.
    /// </summary>
    public bool TryCapture(
        BoltEntity entity,
        out byte[]? payload,
        out string detail)
    {
        payload = null;
        detail = "Player capture requires all retained source domains to remain held.";
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return false;
        }

        try
        {
            Require(
                Role == BoltMigrationRole.Source
                && Same(entity, _original)
                && SourceHeld(),
                detail);
            // The inventory baseline must still match local state before anything else is read;
            // the held-only baseline is validated against the paused lifecycle and the local
            // inventory.
            if (!_sourceInventory!.Baseline.TryValidateLocal(out detail)
                || _sourceHeldOnly is null
                || !_sourceHeldOnly.Baseline.TryValidateSource(
                    _lifecycle!,
                    TheForest.Utils.LocalPlayer.Inventory,
                    out detail)
                || !TryCaptureSourceArmour(out detail)
                || !PlayerSurvivalSnapshot.TryCapture(
                    entity,
                    _lifecycle!,
                    out var survival,
                    out detail)
                || !PlayerLifeAdmission.TryCapture(
                    entity,
                    _lifecycle!,
                    survival,
                    out var lifeAdmission,
                    out detail)
                || !survival.TryBindLifeAdmission(lifeAdmission)
                || !TryCaptureSourceEnvironment(survival, out detail))
            {
                return false;
            }
            if (!PlayerPreservation.TryCaptureSupportedState(
                    _peer,
                    entity,
                    out var player,
                    out detail)
                || !PlayerPreservation.TryCaptureSettledAnimationState(
                    _peer,
                    entity,
                    _lifecycle!,
                    out var animation,
                    out detail)
                || !PlayerMigrationSnapshot.TryCreate(
                    _plan,
                    player,
                    animation,
                    _sourceInventory.Baseline,
                    _profile!,
                    survival,
                    _sourceHeldOnly.Baseline,
                    _sourceArmour!,
                    out var created,
                    out detail))
            {
                return false;
            }
            // Exported before the re-checks so the payload is the state read under the hold; the
            // re-checks then prove nothing changed while it was read.
            var encoded = created.Export();
            RequireContext();
            Require(
                SourceHeld() && SourceEnvironmentHeld(out detail),
                "Retained source changed during snapshot capture: " + detail);
            Require(
                _sourceArmour!.TryValidateSource(
                    _lifecycle!,
                    _sourceInventory.Baseline,
                    out detail),
                detail);
            // A second capture is allowed only if its exported bytes equal the first capture byte
            // for byte.
            if (_snapshot is not null)
            {
                Require(
                    encoded.AsSpan().SequenceEqual(_snapshot.Encoded),
                    "The held canonical player payload changed.");
            }
            _snapshot = created;
            payload = encoded;
            detail = "Canonical player, animation, inventory and pre-pause physics captured under one hold.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Player snapshot capture rejected", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Re-validates a snapshot without changing phase. The source confirms its holds, inventory
    /// baseline, armour and environment still match; a destination re-runs the policy approvals,
    /// which finish at once when all are cached; an observer only checks that the snapshot matches.
    /// </summary>
    public bool TryValidateSnapshot(
        BoltMigrationSnapshot snapshot,
        out string detail)
    {
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return false;
        }

        try
        {
            if (!ReadSnapshot(snapshot, out detail))
            {
                return false;
            }
            return Role switch
            {
                BoltMigrationRole.Source =>
                    SourceHeld()
                    && _sourceInventory!.Baseline.TryValidateLocal(out detail)
                    && _sourceArmour is not null
                    && _sourceArmour.TryValidateSource(
                        _lifecycle!,
                        _sourceInventory.Baseline,
                        out detail)
                    && SourceEnvironmentHeld(out detail),
                BoltMigrationRole.Destination =>
                    ReadApprovals(out detail) == BoltMigrationAdmission.Ready,
                _ => true
            };
        }
        catch (Exception exception)
        {
            detail = Failure("Player snapshot validation rejected", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// The first valid snapshot is decoded and cached; later calls require the same plan and
    /// byte-identical payload. Once a plan is recorded, the snapshot's plan must equal it. Null or
    /// a plan that does not match the request is refused.
    /// </summary>
    private bool ReadSnapshot(BoltMigrationSnapshot? snapshot, out string detail)
    {
        detail = "Snapshot does not match this player's contract and transaction.";
        if (snapshot is null
            || !MatchesRequest(snapshot.Plan)
            || _plan.IsValid && snapshot.Plan != _plan)
        {
            return false;
        }
        if (_snapshot is not null)
        {
            var exact = snapshot.Plan == _snapshot.Plan
                && snapshot.PayloadSpan.SequenceEqual(_snapshot.Encoded);
            detail = exact
                ? "Exact canonical player snapshot retained."
                : "The exact canonical player snapshot changed after admission.";
            return exact;
        }
        // Decoding happens only when no snapshot is cached yet, so a received payload is parsed
        // once for the adapter's lifetime.
        if (!PlayerMigrationSnapshot.TryRead(snapshot, out var read, out detail))
        {
            return false;
        }
        _snapshot = read;
        detail = "Correlated canonical player snapshot validated; approval and native coverage are separate.";
        return true;
    }

    /// <summary>
    /// Asks five factory policies in turn: inventory, physics, held-only, survival and armour. Each
    /// result is cached, so a Pending or Rejected return stops at that policy and the next call
    /// resumes there. For example, inventory Ready and physics Pending returns Pending; the next
    /// call skips inventory because its fingerprint is already stored.
    /// </summary>
    private BoltMigrationAdmission ReadApprovals(out string detail)
    {
        detail = "Only the exact destination may approve this received player snapshot.";
        if (Role != BoltMigrationRole.Destination || _snapshot is null)
        {
            return BoltMigrationAdmission.Rejected;
        }
        if (_approvedFingerprint is null)
        {
            var admission = _factory.ApproveInventory(
                _peer,
                _snapshot.Inventory,
                out var fingerprint,
                out var reason,
                out detail);
            // Policy code may run arbitrary game code; RequireContext throws if it re-entered the
            // adapter, the peer changed or the factory was disposed.
            RequireContext();
            if (admission != BoltMigrationAdmission.Ready)
            {
                return admission;
            }
            // The approved fingerprint must be the snapshot's own, and the reason must be
            // non-blank and at most 512 characters.
            Require(
                fingerprint == _snapshot.Inventory.Fingerprint
                && ValidReason(reason),
                "Inventory policy did not approve this exact baseline with an explicit reason.");
            _approvedFingerprint = fingerprint!;
            _inventoryApprovalReason = reason!;
        }
        // Physics approval has no fingerprint; only a reason for the snapshot's carrier profile is
        // kept.
        if (_physicsApprovalReason is null)
        {
            var admission = _factory.ApprovePhysics(
                _peer,
                _snapshot.Plan,
                _snapshot.CarrierProfile,
                out var reason,
                out detail);
            RequireContext();
            if (admission != BoltMigrationAdmission.Ready)
            {
                return admission;
            }
            Require(
                ValidReason(reason),
                "Physics policy did not independently approve the exact carrier profile.");
            _physicsApprovalReason = reason!;
        }
        if (_approvedHeldFingerprint is null)
        {
            var admission = _factory.ApproveHeldOnly(
                _peer,
                _snapshot.HeldOnly,
                out var fingerprint,
                out var reason,
                out detail);
            RequireContext();
            if (admission != BoltMigrationAdmission.Ready)
            {
                return admission;
            }
            Require(
                fingerprint == _snapshot.HeldOnly.Fingerprint
                && ValidReason(reason),
                "Held-only policy did not approve this exact carried inventory with an explicit reason.");
            _approvedHeldFingerprint = fingerprint!;
            _heldApprovalReason = reason!;
        }
        if (_survivalApprovalReason is null)
        {
            var admission = _factory.ApproveSurvival(
                _peer,
                _snapshot.Plan,
                _snapshot.Survival,
                out var reason,
                out detail);
            RequireContext();
            if (admission != BoltMigrationAdmission.Ready)
            {
                return admission;
            }
            Require(
                ValidReason(reason),
                "Survival policy did not approve the exact canonical initial stats.");
            _survivalApprovalReason = reason!;
        }
        if (_approvedArmourFingerprint is null)
        {
            var admission = _factory.ApproveArmour(
                _peer,
                _snapshot.Armour,
                out var fingerprint,
                out var reason,
                out detail);
            RequireContext();
            if (admission != BoltMigrationAdmission.Ready)
            {
                return admission;
            }
            Require(
                fingerprint == _snapshot.Armour.Fingerprint
                && ValidReason(reason),
                "Armour policy did not independently approve this exact worn-state observation.");
            _approvedArmourFingerprint = fingerprint!;
            _armourApprovalReason = reason!;
        }
        detail = "Inventory, carried items, armour, physics and survival observations independently approved for this exact immutable snapshot.";
        return BoltMigrationAdmission.Ready;
    }

    /// <summary>
    /// Armour is read from the local player's stats only on the first capture; later captures check
    /// that the held armour snapshot still matches the lifecycle and inventory baseline.
    /// </summary>
    private bool TryCaptureSourceArmour(out string detail)
    {
        if (_sourceArmour is null)
        {
            return PlayerArmourAuthority.Snapshot.TryCaptureSource(
                _plan,
                _lifecycle!,
                TheForest.Utils.LocalPlayer.Stats,
                _sourceInventory!.Baseline,
                out _sourceArmour,
                out detail);
        }
        return _sourceArmour.TryValidateSource(
            _lifecycle!,
            _sourceInventory!.Baseline,
            out detail);
    }

    /// <summary>
    /// Source cancellation, allowed while unconfirmed but only before any rebind or bridge exists.
    /// It waits for the lifecycle to allow release, detaches equipment, cancels inventory once,
    /// cancels held-only custody, releases the environment, then resumes or releases the lifecycle.
    /// Success sets _cancelled, which ends the adapter.
    /// </summary>
    private bool CancelSource(BoltEntity? original, out string detail)
    {
        detail = "Cancellation requires the exact intact original, before any retirement or repair.";
        if (!Enter(out detail, allowUnconfirmed: true))
        {
            return false;
        }

        try
        {
            Require(
                Role == BoltMigrationRole.Source
                && !_rebindAttempted
                && _bridge is null
                && Same(original, _original)
                && OriginalCurrent(),
                detail);
            // Returning false without marking unconfirmed lets the caller retry once the
            // lifecycle's native callbacks have drained.
            if (!_lifecycle!.CanReleaseProtection)
            {
                detail = "Wait for retained native callbacks before cancelling source protection.";
                return false;
            }
            // Dispose may run again on a retry; success is judged by SubscriptionsDetached, and a
            // failed detach throws with the lifecycle still held.
            _sourceEquipment?.Dispose();
            Require(
                _sourceEquipment is null || _sourceEquipment.SubscriptionsDetached,
                "Source equipment observers did not detach; leave the lifecycle held.");
            if (_sourceInventory is not null && !_sourceInventoryCancelled)
            {
                if (!_sourceInventory.TryCancelBeforeRetirement(out detail))
                {
                    return false;
                }
                _sourceInventoryCancelled = true;
            }
            if (_sourceHeldOnly is not null
                && !_sourceHeldOnly.IsDisposed
                && !_sourceHeldOnly.TryCancelBeforeRetirement(_lifecycle, out detail))
            {
                return false;
            }
            // Water is resumed if its capture is still current, otherwise the uncommitted capture
            // is discarded; exposure is disposed in both cases.
            if (!TryReleaseCancelledEnvironment(out detail))
            {
                return false;
            }
            RequireContext();
            // A pause or protection fence requires TryResumeOriginal; with neither, only the
            // captured lifecycle references are released.
            var result = _quiesceAttempted || _sourceProtectionAttempted
                ? _lifecycle.TryResumeOriginal(out detail)
                : _lifecycle.TryCancelCapture(out detail);
            if (!Successful(result))
            {
                // Only an Unconfirmed result marks the adapter; a Rejected lifecycle result leaves
                // it retryable.
                _unconfirmed |= result == BoltMigrationMutationResult.Unconfirmed;
                return false;
            }
            _held = false;
            RequireContext();
            _cancelled = true;
            detail = "Exact original inventory, callbacks and native lifecycle restored without retiring its rig.";
            return true;
        }
        catch (Exception exception)
        {
            // Any exception here may have left native state half released, so the adapter is
            // marked unconfirmed.
            _unconfirmed = true;
            detail = Failure("Source cancellation unconfirmed", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Shared admission test. The original must be current and the replica hooks installed on this
    /// thread. Non-source roles are decided by the original replica's boundary. The source waits
    /// one full frame after its environment hooks, then needs lifecycle admission, a ground-mode
    /// movement rig, a capturable carrier profile and held-only writers that can be frozen.
    /// </summary>
    private BoltMigrationAdmission ReadParticipantBoundary(out string detail)
    {
        detail = "Read participant readiness against the exact captured player.";
        if (!OriginalCurrent())
        {
            return BoltMigrationAdmission.Rejected;
        }
        // Hooks must exist before admission, because without them a replacement attaching early
        // would run its writer frames unheld.
        if (!_replicaHooksInstalled || Environment.CurrentManagedThreadId != _replicaThread)
        {
            detail = "Exact replica writer hooks must be installed before any participant can retire.";
            return BoltMigrationAdmission.Rejected;
        }
        if (Role != BoltMigrationRole.Source)
        {
            return ReadOriginalReplicaBoundary(out detail);
        }
        // For example, hooks prepared in frame 100 keep returning Pending during frame 100 and
        // admission can proceed from frame 101.
        if (_sourceEnvironmentSetupFrame < 0
            || Time.frameCount <= _sourceEnvironmentSetupFrame)
        {
            detail = "Waiting for a complete native frame after source environment hooks were installed.";
            return BoltMigrationAdmission.Pending;
        }
        var boundary = _lifecycle!.ReadAdmission(out detail);
        if (boundary != BoltMigrationAdmission.Ready)
        {
            return boundary;
        }
        if (_movementRig is null || !_movementRig.GroundMode())
        {
            detail = "The retained sampler cannot start in this player's current native movement mode.";
            return BoltMigrationAdmission.Rejected;
        }
        // The captured profile is discarded; this only proves a profile can be taken. TryQuiesce
        // captures the one that is kept.
        if (!PlayerCarrierProfile.CaptureProfile(_original!, out _, out detail)
            || !_lifecycle.CanFreezeHeldOnlyWriters(
                TheForest.Utils.LocalPlayer.Inventory,
                out detail))
        {
            return BoltMigrationAdmission.Rejected;
        }
        RequireContext();
        detail = "Exact source action boundary, sampler mode and physics profile admitted for reversible inventory capture.";
        return BoltMigrationAdmission.Ready;
    }

    /// <summary>
    /// The source hold is intact only when the original is current, the lifecycle paused, water
    /// held and not released, and held-only, inventory and equipment all undisposed, unfaulted and
    /// without pending custody or work.
    /// </summary>
    private bool SourceHeld() =>
        _held
        && OriginalCurrent()
        && (_lifecycle?.IsPaused == true)
        && _sourceWater is not null
        && !_sourceWaterReleased
        && _sourceHeldOnly is not null
        && !_sourceHeldOnly.IsDisposed
        && _sourceHeldOnly.FailureReason is null
        && _sourceHeldOnly.IsNativeGuardHeld
        && !_sourceHeldOnly.HasPendingCustody
        && _sourceInventory is not null
        && !_sourceInventory.IsDisposed
        && !_sourceInventory.IsFaulted
        && _sourceEquipment is not null
        && !_sourceEquipment.IsDisposed
        && !_sourceEquipment.IsFaulted
        && _sourceEquipment.PendingCount == 0;

    /// <summary>
    /// True only while the stored original is alive, has the same instance id and network id, is
    /// still attached through the same native attachment, and is what Bolt returns for the
    /// requested id.
    /// </summary>
    private bool OriginalCurrent() =>
        Alive(_original)
        && _original.GetInstanceID() == _originalInstance
        && _original.isAttached
        && _original.networkId.PackedValue == _request.OldNetworkId
        && Live(_originalAttachment)
        && _originalAttachment.IsAttached
        && Same(_original._entity, _originalAttachment)
        && Same(
            BoltNetwork.FindEntity(new BoltNative.NetworkId(_request.OldNetworkId)),
            _original);

    /// <summary>
    /// Source and destination accept any plan id with matching contract, old network id,
    /// generation, prefab and state type; an observer also needs the requested plan id.
    /// </summary>
    private bool MatchesRequest(BoltMigrationPlan plan) =>
        plan.IsValid
        && plan.ContractId == ContractId
        && plan.ContractVersion == ContractVersion
        && plan.OldNetworkId == _request.OldNetworkId
        && plan.Generation == _request.Generation
        && plan.PrefabId == _request.PrefabId
        && plan.StateTypeId == _request.StateTypeId
        && (Role != BoltMigrationRole.Observer || plan.Id == _request.Id);

    /// <summary>
    /// Entry gate for every transaction phase: the construction thread, available player roles, a
    /// live factory, a current peer, not cancelled, and not unconfirmed unless allowed. A call made
    /// while another is running fails and marks re-entry. On success the caller must call Exit in
    /// its finally block.
    /// </summary>
    private bool Enter(
        out string detail,
        bool allowUnconfirmed = false)
    {
        detail = "Player adapter requires its exact live peer on the selected game thread.";
        if (Environment.CurrentManagedThreadId != _thread
            || !PlayerRoles.IsAvailable
            || _factory.IsDisposed
            || !_peer.IsCurrent
            || _cancelled
            || !allowUnconfirmed && _unconfirmed)
        {
            return false;
        }
        if (_busy)
        {
            // Recorded so the outer call's next RequireContext throws instead of finishing after a
            // refused nested call.
            _reentered = true;
            detail = "Player adapter cannot re-enter a transaction callback.";
            return false;
        }
        _busy = true;
        _reentered = false;
        return true;
    }

    /// <summary>
    /// Checked after any step that can run outside code, such as policy callbacks or native writes;
    /// it throws, so the caller's catch turns the change into a rejection.
    /// </summary>
    private void RequireContext() =>
        Require(
            !_reentered
            && !_factory.IsDisposed
            && _peer.IsCurrent
            && Environment.CurrentManagedThreadId == _thread
            && PlayerRoles.IsAvailable,
            "Player peer, thread or transaction callback changed.");

    /// <summary>
    /// Publishes the outcome and frees the gate; only called from the finally blocks of calls whose
    /// Enter succeeded, so a failed Enter never clears another call's busy flag.
    /// </summary>
    private void Exit(string detail)
    {
        Detail = detail;
        _busy = false;
    }

    /// <summary>
    /// For example, null, empty or whitespace fails, and so does a 513-character reason.
    /// </summary>
    private static bool ValidReason(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 512;

    /// <summary>
    /// Unchanged and Applied count as success; Rejected and Unconfirmed do not.
    /// </summary>
    private static bool Successful(BoltMigrationMutationResult result) =>
        result is BoltMigrationMutationResult.Unchanged or BoltMigrationMutationResult.Applied;

    /// <summary>
    /// Live means the managed wrapper exists, was not collected and points at a non-zero native
    /// object.
    /// </summary>
    private static bool Live(Il2CppObjectBase? value) =>
        value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero;

    /// <summary>
    /// Also applies Unity's object truth test, which is false for destroyed objects whose wrapper
    /// is still live.
    /// </summary>
    private static bool Alive(UnityEngine.Object? value) => Live(value) && value;

    /// <summary>
    /// Compares native pointers, so two managed wrappers of one native object are the same; either
    /// side dead gives false.
    /// </summary>
    private static bool Same(Il2CppObjectBase? left, Il2CppObjectBase? right) =>
        Live(left) && Live(right) && left.Pointer == right.Pointer;

    /// <summary>
    /// Throws InvalidOperationException; each phase's catch block converts the message through
    /// Failure into its detail.
    /// </summary>
    private static void Require(bool condition, string detail)
    {
        if (!condition)
        {
            throw new InvalidOperationException(detail);
        }
    }

    private static string Failure(string prefix, Exception error) => $"{prefix}: {error.Message}";

    public PlayerBridge? Bridge => _bridge;
    public PlayerInventoryAuthority? ServerInventory => _serverInventory;
    public PlayerInventoryEnforcement? SourceInventory => _sourceInventory;
    public PlayerClientMovement? SourceMovement => _sourceMovement;
    /// <summary>
    /// Binds inventory after completion. The result must be the same object as the session's
    /// LastResult and report Completed. This path uses a completed bridge: a destination only binds
    /// through the prepared path, so a destination arriving here disposes its bridge and is marked
    /// unconfirmed, and an observer is refused.
    /// </summary>
    internal bool TryBindCompletedInventory(
        BoltMigrationSession session,
        BoltMigrationResult result,
        out string detail)
    {
        detail = "Inventory binding requires this session's exact completion result.";
        if (session is null || !ReferenceEquals(session.LastResult, result))
        {
            return false;
        }
        return result.Status == BoltMigrationStatus.Completed
            && TryBindInventory(session, prepared: false, out detail);
    }

    /// <summary>
    /// Binds inventory endpoints once. Requires the retained kernel session, a live replacement and
    /// repaired references. The source binds retained inventory, equipment and held-only custody to
    /// the bridge; the destination binds its prepared carrier, then creates server inventory,
    /// armour and held-only authorities from the approved snapshot. A repeat after success returns
    /// true.
    /// </summary>
    private bool TryBindInventory(
        BoltMigrationSession session,
        bool prepared,
        out string detail)
    {
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return false;
        }
        try
        {
            // The session must match this adapter's plan and payload and have a current bridge
            // lifetime; without preparation it must already be Completed, and its new id must be
            // the authorized replacement.
            Require(
                SessionMatches(session)
                    && session.PlayerBridgeLifetimeCurrent
                    && (prepared || session.Status == BoltMigrationStatus.Completed)
                    && session.NewNetworkId == _replacementId
                    && ReplacementCurrent(_replacement),
                "Inventory binding requires this adapter's exact repaired kernel session and live replacement.");
            Require(
                RetainExactSession(session),
                "The inventory belongs to a different retained kernel session.");
            Require(
                Role != BoltMigrationRole.Observer,
                "Observers have no inventory custody or player input endpoint.");

            // A bound endpoint graph is terminal data. Snapshot readiness,
            // water feedback and upstream packet handling must not be enough to
            // recreate native hooks that game code already observed.
            if (_inventoryBound)
            {
                Require(
                    _bridge is not null
                        && !_bridge.IsDisposed,
                    "The bound inventory bridge is no longer current.");
                detail = "Exact inventory endpoints already bound; no native operation was repeated.";
                return true;
            }
            // A failed earlier attempt cannot be retried, and binding needs reference repair
            // first.
            Require(
                !_inventoryBindingAttempted
                    && _referencesRepaired,
                "Inventory binding cannot replay a failed attempt or precede reference repair.");
            if (Role == BoltMigrationRole.Source)
            {
                // The source must have rebound its rig and callbacks and still hold healthy
                // inventory and equipment.
                Require(
                    _rebound
                        && _lifecycle!.CallbacksRestored
                        && _sourceInventory is not null
                        && !_sourceInventory.IsDisposed
                        && !_sourceInventory.IsFaulted
                        && _sourceEquipment is not null
                        && !_sourceEquipment.IsDisposed
                        && !_sourceEquipment.IsFaulted,
                    "Retained source inventory and repaired callback ownership are required.");
            }
            else
            {
                // The destination must have restored and assigned control, and all five approvals
                // must still match the snapshot.
                Require(
                    _restored
                        && _carrier is not null
                        && _approvedFingerprint == _snapshot!.Inventory.Fingerprint
                        && ValidReason(_inventoryApprovalReason)
                        && ValidReason(_physicsApprovalReason)
                        && ValidReason(_survivalApprovalReason)
                        && _approvedHeldFingerprint == _snapshot.HeldOnly.Fingerprint
                        && ValidReason(_heldApprovalReason)
                        && _approvedArmourFingerprint == _snapshot.Armour.Fingerprint
                        && ValidReason(_armourApprovalReason),
                    "Destination inventory requires exact prior baseline and separate physics and survival approval.");
            }
            // Set before the bridge exists, so any later failure cannot re-enter this binding.
            _inventoryBindingAttempted = true;
            if (!(prepared
                ? PlayerBridge.TryCreatePrepared(session, out _bridge, out detail)
                : PlayerBridge.TryCreate(session, out _bridge, out detail)))
            {
                // No FailInventoryBinding here: the bridge may not exist. Enter refuses every
                // later non-cancel call.
                _unconfirmed = true;
                return false;
            }
            // When the bridge raises Retired, the handler clears bound, prepared and activated
            // state and disposes the runtime owners.
            _bridge.Retired += OnInventoryBridgeRetired;
            if (Role == BoltMigrationRole.Destination
                && (!prepared || !_carrier!.TryBindPrepared(_bridge, out detail)))
            {
                FailInventoryBinding(detail);
                return false;
            }
            if (Role == BoltMigrationRole.Source
                && (!_sourceInventory!.TryBindSource(_bridge, out detail)
                    || !_sourceEquipment!.TryBindSource(_bridge, out detail)
                    || !_sourceHeldOnly!.TryBind(
                        _bridge,
                        _sourceInventory,
                        out detail)))
            {
                FailInventoryBinding(detail);
                return false;
            }
            // Order matters: server inventory is created and accepts the snapshot before
            // enforcement starts; armour and held-only authorities use that inventory; held-only
            // authority is last bound into the enforcement so it can check held-only custody.
            if (Role == BoltMigrationRole.Destination
                && (!PlayerInventoryAuthority.TryCreateServer(
                        _bridge,
                        out _serverInventory,
                        out detail)
                    || !_serverInventory.TryAcceptUnverifiedExistingInventory(
                        _snapshot!.Inventory,
                        _approvedFingerprint!,
                        _inventoryApprovalReason!,
                        out detail)
                    || !_serverInventory.TryEnableMutationEnforcement(out detail)
                    || !PlayerArmourAuthority.TryAcceptUnverifiedExisting(
                        _bridge,
                        _serverInventory,
                        _snapshot.Inventory,
                        _snapshot.Armour,
                        _approvedArmourFingerprint!,
                        _armourApprovalReason!,
                        out _serverArmour,
                        out detail)
                    || !PlayerHeldOnlyAuthority.TryAcceptUnverifiedExisting(
                        _bridge,
                        _snapshot.HeldOnly,
                        _approvedHeldFingerprint!,
                        _heldApprovalReason!,
                        out _serverHeldOnly,
                        out detail)
                    || !_serverInventory.MutationEnforcement!.TryBindHeldOnlyAuthority(
                        _bridge,
                        _serverHeldOnly!,
                        out detail)))
            {
                FailInventoryBinding(detail);
                return false;
            }
            RequireContext();
            // The bridge's target must still be the replacement after all binding, which rejects a
            // swap during the native calls.
            Require(
                _bridge.TryReadCurrentTarget(out var currentTarget)
                    && ReplacementCurrent(currentTarget),
                "Player replacement changed while inventory endpoints were bound.");
            _inventoryBound = true;
            detail = "Exact retained/server inventory endpoints bound; baseline handshake and gameplay activation are separate.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Player inventory binding rejected or unconfirmed", exception);
            // Only after an attempt began is the bridge disposed and the adapter marked
            // unconfirmed; failed preconditions leave it untouched.
            if (_inventoryBindingAttempted)
            {
                FailInventoryBinding(detail);
            }
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Not gated by Enter: it calls TryBindInventory and ReadInventoryReadiness, which enter
    /// themselves. An observer only prepares animation. Other roles bind through a prepared bridge
    /// when needed, wait for armed enforcement, then build runtime owners once. A failure disposes
    /// the bridge, and a repeat after success returns Ready at once.
    /// </summary>
    internal BoltMigrationAdmission ReadRuntimePreparation(
        BoltMigrationSession session,
        BoltMigrationBarrier barrier,
        out string detail)
    {
        detail = "Runtime preparation requires the exact repaired player session.";
        // A stale peer or a different session than the retained one is refused before any
        // preparation.
        if (session is null
            || !session.Peer.IsCurrent
            || !RetainExactSession(session))
        {
            return BoltMigrationAdmission.Rejected;
        }
        if (Role == BoltMigrationRole.Observer)
        {
            // Observers have no native inventory, predicted movement or
            // water owner. Preparation deliberately leaves the exact replica
            // endpoint held; activation later connects that clock/Mecanim
            // boundary and resumes only its writer gate.
            if (!TryPrepareRuntimeAnimation(out detail))
            {
                return BoltMigrationAdmission.Rejected;
            }
            return BoltMigrationAdmission.Ready;
        }
        if (!_inventoryBound)
        {
            // The kernel prepares the bridge for this barrier before binding, so TryBindInventory
            // runs its prepared path here.
            if (!session.TryPreparePlayerBridge(barrier, out detail)
                || !TryBindInventory(session, true, out detail))
            {
                return BoltMigrationAdmission.Rejected;
            }
        }
        // Pending returns before the attempt flag is set, so the call can repeat until enforcement
        // arms.
        var readiness = ReadInventoryReadiness(out detail);
        if (readiness != BoltMigrationAdmission.Ready)
        {
            return readiness;
        }
        if (_runtimePrepared)
        {
            return BoltMigrationAdmission.Ready;
        }
        // After a failed attempt, the held endpoints cannot be recreated and every later call
        // returns Rejected.
        if (_runtimePreparationAttempted)
        {
            detail = "Runtime preparation previously failed; held endpoints cannot be recreated.";
            return BoltMigrationAdmission.Rejected;
        }
        // Set before the first route is created; any failure below leaves the flag set and
        // disposes the bridge.
        _runtimePreparationAttempted = true;
        // The destination binds held-only items against server enforcement, the held-only
        // authority and the carrier; the source only wraps its retained held-only custody.
        var heldOnlyPrepared = Role == BoltMigrationRole.Destination
            ? PlayerHeldOnlyRoute.TryBindServer(
                _bridge!,
                _serverInventory!.MutationEnforcement!,
                _serverHeldOnly!,
                _carrier!,
                out _heldOnlyRoute,
                out detail)
            : PlayerHeldOnlyRoute.TryBindSource(
                _sourceHeldOnly!,
                out _heldOnlyRoute,
                out detail);
        if (!heldOnlyPrepared)
        {
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        if (Role == BoltMigrationRole.Destination)
        {
            // The snapshot's water configuration must fit the carrier's native movement and server
            // water, and the factory must approve it before any consumer of restored stats exists.
            if (!_snapshot!.Survival.Water.TryValidateNativeMovement(
                    _bridge!,
                    _carrier!,
                    _serverWater!,
                    out detail)
                || !ApproveRestoredWater(_carrier!, _snapshot.Survival, _snapshot.Survival.Water))
            {
                FailInventoryBinding(detail);
                return BoltMigrationAdmission.Rejected;
            }
            // Consumption is built on the carrier's restored stats, so they must have been
            // produced by TryRestore.
            if (!_carrier!.TryReadRestoredServerStats(out var restoredStats))
            {
                detail = "Prepared consumption requires this carrier's approved restored stats.";
                FailInventoryBinding(detail);
                return BoltMigrationAdmission.Rejected;
            }
            // Each owner is built from the previous one: consumption from restored stats, stat
            // projection from consumption, the life route from the life authority and stat
            // projection, and swimming transitions from the life route and water presentation.
            if (!_serverInventory!.TryBindConsumptionDefinitions(out detail)
                || !InventoryConsumption.TryPrepareServer(
                    _bridge!,
                    _serverInventory!,
                    restoredStats,
                    restoredStats._vitals,
                    out _serverConsumption,
                    out detail)
                || !TryPrepareServerMovement(out detail)
                || !PlayerWaterPresentation.TryPrepareServer(
                    _bridge!,
                    _serverWater!,
                    out _waterPresentation,
                    out detail)
                || !PlayerStatProjection.TryPrepareServer(
                    _bridge!,
                    _carrier!,
                    _serverConsumption,
                    out _statProjection,
                    out detail)
                || !PlayerLifeRoute.TryPrepareServer(
                    _bridge!,
                    _serverLife!,
                    _statProjection,
                    out _lifeRoute,
                    out detail)
                || !_serverDynamics!.TryBindSwimmingTransitions(
                    _bridge!,
                    _serverLife!,
                    _lifeRoute,
                    _waterPresentation,
                    out detail))
            {
                FailInventoryBinding(detail);
                return BoltMigrationAdmission.Rejected;
            }
        }
        // The source builds water presentation first, then client movement bound to that
        // presentation with swimming enabled; movement receives SourceLocomotionCurrent so it can
        // check the adapter lifetime itself.
        if (Role == BoltMigrationRole.Source
            && (!PlayerWaterPresentation.TryPrepareSource(
                    _bridge!,
                    _sourceWater!,
                    out _waterPresentation,
                    out detail)
                || !PlayerClientMovement.TryPrepare(
                    _bridge!,
                    _movementRig!,
                    _factory.CorrectionLimits,
                    SourceLocomotionCurrent,
                    out _sourceMovement,
                    out detail)
                || !_sourceMovement!.TryBindWater(
                    _bridge!,
                    _waterPresentation,
                    out detail)
                || !_sourceMovement.TryEnableSwimming(out detail)))
        {
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        if (Role == BoltMigrationRole.Source
            && !PlayerStatProjection.TryPrepareSource(
                _bridge!,
                _sourceInventory!,
                out _statProjection,
                out detail))
        {
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        // The life route uses the stat projection created just before; movement is then bound to
        // its source side and to swimming transitions.
        if (Role == BoltMigrationRole.Source
            && (!PlayerLifeRoute.TryPrepareSource(
                    _bridge!,
                    _sourceInventory!,
                    _statProjection!,
                    out _lifeRoute,
                    out detail)
                || !_sourceMovement!.TryBindLife(
                    _bridge!,
                    _lifeRoute.Source!,
                    out detail)
                || !_sourceMovement.TryBindSwimmingTransitions(
                    _bridge!,
                    _lifeRoute,
                    out detail)))
        {
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        // Both roles create an armour route: the destination on the server authorities, the source
        // on its retained inventory and armour snapshot.
        if (!(Role == BoltMigrationRole.Destination
                ? PlayerArmourRoute.TryPrepareServer(
                    _bridge!,
                    _serverArmour!,
                    _serverInventory!,
                    out _armourRoute,
                    out detail)
                : PlayerArmourRoute.TryPrepareSource(
                    _bridge!,
                    _sourceInventory!,
                    _sourceArmour!,
                    out _armourRoute,
                    out detail)))
        {
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        // The restored carrier's native hits are retained for the destination from here on.
        if (Role == BoltMigrationRole.Destination
            && !PlayerCombatIngress.TryBind(
                _bridge!,
                _carrier!.Setup,
                HarmonySupport.CreateState(),
                null,
                out _combatIngress,
                out detail))
        {
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        // Last source step: the input hold is armed with ReadSourceHoldAcceptedWork, so the hold
        // can only start once accepted work has drained.
        if (Role == BoltMigrationRole.Source
            && (!_sourceInventory!.TryBindWaterActionOwner(
                    _bridge!,
                    _waterPresentation!)
                || !_sourceMovement!.TryArmSourceInputHold(
                    _bridge!,
                    _waterPresentation!,
                    _lifecycle!,
                    ReadSourceHoldAcceptedWork,
                    out detail)))
        {
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        // A failure here returns Rejected with the attempt flag set, so later calls also return
        // Rejected; TryPrepareRuntimeAnimation marks the adapter unconfirmed when its own attempt
        // fails.
        if (!TryPrepareRuntimeAnimation(out detail))
        {
            return BoltMigrationAdmission.Rejected;
        }
        _runtimePrepared = true;
        detail = "Inventory and retained movement endpoints prepared; aggregate gameplay admission is still required.";
        return BoltMigrationAdmission.Ready;
    }

    /// <summary>
    /// Handed to source movement as a delegate; false once the adapter is cancelled or unconfirmed,
    /// the peer changes, the bridge is gone, or source inventory is not armed or equipment is
    /// faulted.
    /// </summary>
    private bool SourceLocomotionCurrent() =>
        !_cancelled
            && !_unconfirmed
            && _peer.IsCurrent
            && _bridge is not null
            && !_bridge.IsDisposed
            && _sourceInventory?.IsArmed == true
            && !_sourceInventory.IsDisposed
            && !_sourceInventory.IsFaulted
            && _sourceEquipment is not null
            && !_sourceEquipment.IsDisposed
            && !_sourceEquipment.IsFaulted;

    // This is an admission predicate, deliberately not a migration-layer
    // custody queue. Hold entry must wait until the player, inventory,
    // equipment and life owners have drained their own accepted native work.
    private BoltMigrationAdmission ReadSourceHoldAcceptedWork(out string detail)
    {
        detail = "Source freshness hold requires the exact live inventory, equipment and life owners.";
        var life = _lifeRoute?.Source;
        // Rejected when any owner the hold depends on is missing, disposed or failed, or gameplay
        // is not active; those cases cannot be waited out.
        if (Role != BoltMigrationRole.Source
            || !SourceLocomotionCurrent()
            || _bridge is null
            || !_bridge.IsGameplayActive
            || _lifeRoute is null
            || _lifeRoute.IsDisposed
            || _lifeRoute.FailureReason is not null
            || _armourRoute is null
            || _armourRoute.IsDisposed
            || _armourRoute.FailureReason is not null
            || _waterPresentation is null
            || _waterPresentation.IsDisposed
            || _waterPresentation.FailureReason is not null
            || life is null || life.IsDisposed || life.FailureReason is not null
            || _sourceHeldOnly is null || _sourceHeldOnly.IsDisposed
            || _sourceHeldOnly.FailureReason is not null
            || !_sourceHeldOnly.IsNativeGuardHeld)
        {
            return BoltMigrationAdmission.Rejected;
        }
        // Pending while any owner still has accepted work or is inside a native callback, so the
        // caller polls again instead of failing.
        if (_sourceInventory!.HasPendingCustody
            || _sourceInventory.HasPendingSwimmingStow
            || _sourceInventory.HasPendingHeldOnlyCustody
            || _sourceInventory.HasPendingNativeCraftPresentation
            || _sourceEquipment!.PendingCount != 0
            || _sourceHeldOnly.HasPendingCustody
            || _sourceHeldOnly.HasUnownedForcedCallback
            || _armourRoute.HasPendingCustody
            || _waterPresentation.HasPendingSwimmingTransition
            || _waterPresentation.SwimmingNativeCallbackActive
            || life.HasPendingNativeWork
            || life.NativeCallbackActive)
        {
            detail = "Accepted inventory, held-item, equipment or life work must drain before the source body is held.";
            return BoltMigrationAdmission.Pending;
        }
        detail = "The adapter's accepted action owners are idle; native movement/action observation still owns its boundary.";
        return BoltMigrationAdmission.Ready;
    }

    /// <summary>
    /// Water approval for the destination's own carrier and snapshot; the lifetime is checked
    /// before and after the factory call, because policy code could end it.
    /// </summary>
    private bool ApproveRestoredWater(
        PlayerCarrier carrier,
        PlayerSurvivalSnapshot survival,
        PlayerWaterConfiguration configuration)
    {
        if (!ReferenceEquals(carrier, _carrier)
            || !ReferenceEquals(survival, _snapshot!.Survival)
            || !ReferenceEquals(configuration, survival.Water)
            || Role != BoltMigrationRole.Destination
            || !AnimationLifetimeCurrent()
            || !_factory.ApproveWater(_peer, _snapshot.Plan, survival, configuration)
            || !AnimationLifetimeCurrent())
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Not gated by Enter; it uses its own busy flag and thread check. The session must be the
    /// retained exact session and Completed. Pending during a fixed step. An observer only
    /// activates animation. Other roles activate the bridge, then their movement, water and
    /// presentation owners, then animation; a repeat after success only re-validates.
    /// </summary>
    internal BoltMigrationAdmission ReadRuntimeActivation(
        BoltMigrationSession session,
        out string detail)
    {
        detail = "Runtime activation requires the exact completed player session.";
        // The busy flag stops re-entry during activation; it is cleared in the finally block.
        if (_runtimeActivationBusy
            || Environment.CurrentManagedThreadId != _thread
            || session is null
            || !ReferenceEquals(ReadExactSession(), session)
            || session.Status != BoltMigrationStatus.Completed
            || !AnimationLifetimeCurrent())
        {
            return BoltMigrationAdmission.Rejected;
        }

        // Server arrival / movement epoch / animator clock belong to the next
        // unpaused coordinator fixed step. Later server systems evaluate that
        // same epoch before any client or serialization work. OnEnable bind,
        // Attached, frame callbacks and destination OnLateUpdate all remain
        // ineligible activation windows.
        if (Time.inFixedTimeStep)
        {
            return BoltMigrationAdmission.Pending;
        }
        if (Role == BoltMigrationRole.Observer)
        {
            // Kernel admission is deliberately separate. Only this phase may
            // connect replica clock/Mecanim and release framework, packet and
            // exact-child Animator writers; normal native fixed passes then
            // consume it in receipt order.
            if (!TryActivateRuntimeAnimation(out detail))
            {
                return BoltMigrationAdmission.Rejected;
            }
            return BoltMigrationAdmission.Ready;
        }
        _runtimeActivationBusy = true;
        try
        {
            // All runtime owners from ReadRuntimePreparation must exist and armour must not have
            // failed.
            Require(
                _runtimePrepared
                    && _inventoryBound
                    && _bridge is not null
                    && _lifeRoute is not null
                    && _statProjection is not null
                    && _waterPresentation is not null
                    && _waterPresentation.SwimmingTransitionsPrepared
                    && _armourRoute is not null
                    && !_armourRoute.IsDisposed
                    && _armourRoute.FailureReason is null,
                "All concrete player runtime owners must be prepared before activation.");
            if (_runtimeActivated)
            {
                // A repeat after activation succeeds only if every owner is still active; the
                // animation call then just re-validates the running runtime.
                Require(
                    _bridge.IsGameplayActive
                        && _waterPresentation.IsActive
                        && (Role == BoltMigrationRole.Source
                            ? _sourceMovement?.IsActive == true
                            : _serverMovement?.IsActive == true
                                && _serverWater?.IsActive == true
                                && _serverSurvival?.IsActive == true),
                    "The active player runtime lost one of its exact owners.");
                Require(
                    TryActivateRuntimeAnimation(out detail),
                    detail);
                return BoltMigrationAdmission.Ready;
            }

            // Gameplay on the bridge is activated first; TryActivateServerMovement requires it.
            Require(
                _bridge.TryActivateCompleted(out detail),
                detail);
            if (Role == BoltMigrationRole.Destination)
            {
                Require(TryActivateServerMovement(out detail), detail);
                // Presentation-only fluid feedback is caught up on this exact
                // finite adapter and its HDR reference remains held. Transform
                // and audio widgets stay hidden/removed until final normal
                // native writer ownership has an observation; no Update/fixed
                // callback, frame-local reservation or backlog survives
                // cancellation or completion.
                Require(_waterPresentation.TryActivate(out detail), detail);

                // The replacement was intentionally quiesced to this final
                // boundary, never temporarily spawned as an effect owner.
                // Source retirement at the ordered barrier removes its own
                // effect children. Re-enable exact Attached handlers before
                // Bolt/session code runs and before native GameState or
                // UpdateState owns its first evaluation. Activation is
                // terminal; a transient native/copy admission failure
                // remains Unconfirmed. The hold cannot own a faulted menu.
                Require(_carrier!.TryResumePresentation(_bridge, out detail), detail);
                // Zipline proposals are admitted on the active ground motor; the route retires
                // with the bridge.
                Require(PlayerNativeZiplineRoute.TryCreate(this, _serverMovement!, out _ziplineRoute, out detail), detail);
            }
            else
            {
                if (!_sourceLifecycleReleased)
                {
                    // Release happens once and only while the initial pause and the prepared input
                    // hold are still in place.
                    Require(
                        !_sourceLifecycleReleaseAttempted
                            && _lifecycle?.IsPaused == true
                            && _sourceMovement?.HasSourceInputHold == true,
                        "The original player must retain its initial pause and prepared live hold until the first water observation.");
                    if (!_waterPresentation.TryActivate(out detail))
                    {
                        // A water presentation that is not yet active, yet neither faulted nor
                        // disposed, keeps the phase Pending.
                        Require(
                            _waterPresentation.FailureReason is null
                                && !_waterPresentation.IsDisposed,
                            _waterPresentation.FailureReason ?? detail);
                        // This is deliberately not a timeout. Claiming death
                        // after the lifecycle proof or source hold was released
                        // would let significant outside work race activation.
                        // An exact, faultless plan can keep waiting for one of
                        // the already registered native observation sources.
                        return BoltMigrationAdmission.Pending;
                    }
                    // Set before the release call so a failed release is never attempted again.
                    _sourceLifecycleReleaseAttempted = true;
                    var released = _lifecycle.TryResumeRebound(
                        _replacement!,
                        _replacementId,
                        out detail);
                    Require(
                        released == BoltMigrationMutationResult.Unchanged
                            || released == BoltMigrationMutationResult.Applied,
                        detail);
                    // Movement must acknowledge the exact release result before its input hold may
                    // be pumped.
                    Require(
                        _sourceMovement!.TryAcknowledgeSourceLifecycleRelease(
                            _lifecycle,
                            released,
                            out detail),
                        detail);
                    _sourceLifecycleReleased = true;
                }
                // The lifecycle release above is not repeated, so repeated calls only pump the
                // input hold until it is Ready.
                var releaseAdmission = _sourceMovement!.PumpSourceInputHold(
                    out detail);
                if (releaseAdmission == BoltMigrationAdmission.Pending)
                {
                    return releaseAdmission;
                }
                Require(
                    releaseAdmission == BoltMigrationAdmission.Ready,
                    detail);
                Require(_sourceMovement.TryActivate(out detail), detail);
            }
            // Animation resumes last, after every gameplay owner is active.
            Require(TryActivateRuntimeAnimation(out detail), detail);
            _runtimeActivated = true;
            detail = "Prepared player runtime activated after its exact water observation and owned writer release.";
            return BoltMigrationAdmission.Ready;
        }
        catch (Exception exception)
        {
            detail = Failure(
                "Completed player runtime activation rejected or unconfirmed",
                exception);
            // Any failure after activation began disposes the bridge and leaves the adapter
            // unconfirmed.
            FailInventoryBinding(detail);
            return BoltMigrationAdmission.Rejected;
        }
        finally
        {
            _runtimeActivationBusy = false;
        }
    }

    /// <summary>
    /// Reports whether the bound inventory enforcement is armed: the source's retained inventory or
    /// the server's mutation enforcement. Pending until bound and armed; Rejected when the bridge
    /// or enforcement is disposed or faulted.
    /// </summary>
    public BoltMigrationAdmission ReadInventoryReadiness(out string detail)
    {
        if (!Enter(out detail, allowUnconfirmed: false))
        {
            return BoltMigrationAdmission.Rejected;
        }
        try
        {
            var enforcement = Role == BoltMigrationRole.Source
                ? _sourceInventory
                : _serverInventory?.MutationEnforcement;
            if (!_inventoryBound || enforcement is null)
            {
                detail = "The exact completed inventory endpoints have not been bound.";
                return BoltMigrationAdmission.Pending;
            }
            if (_bridge!.IsDisposed
                || enforcement.IsDisposed
                || enforcement.IsFaulted
                || _serverInventory?.IsFaulted == true)
            {
                // Enforcement's own detail explains the fault.
                detail = enforcement.Detail;
                return BoltMigrationAdmission.Rejected;
            }
            if (!enforcement.IsArmed)
            {
                detail = enforcement.Detail;
                return BoltMigrationAdmission.Pending;
            }
            detail = "Exact baseline handshake armed; this is inventory endpoint readiness, not complete gameplay coverage.";
            return BoltMigrationAdmission.Ready;
        }
        catch (Exception exception)
        {
            detail = Failure("Inventory readiness rejected", exception);
            return BoltMigrationAdmission.Rejected;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Does not call Exit, so it is safe inside a running phase; disposing the bridge leads to the
    /// retirement handler when the bridge raises Retired.
    /// </summary>
    private void FailInventoryBinding(string detail)
    {
        _unconfirmed = true;
        Detail = detail;
        _bridge?.Dispose();
    }

    /// <summary>
    /// Handles bridge retirement: clears bound, prepared and activated state and marks the adapter
    /// unconfirmed; attempt flags stay set, so binding and preparation cannot run again. Routes,
    /// animation, movement and water go first, then source custody and server authorities. The
    /// source lifecycle pause and held custody are not released here.
    /// </summary>
    private void OnInventoryBridgeRetired()
    {
        _inventoryBound = false;
        _runtimePrepared = false;
        _runtimeActivated = false;
        _unconfirmed = true;
        _armourRoute?.Dispose();
        _lifeRoute?.Dispose();
        _heldOnlyRoute?.Dispose();
        _statProjection?.Dispose();
        RetireRuntimeAnimation();
        _sourceMovement?.Dispose();
        _waterPresentation?.Dispose();
        RetireServerMovement();
        _sourceEquipment?.Dispose();
        _sourceHeldOnly?.Dispose();
        _sourceInventory?.Dispose();
        _serverConsumption?.Dispose();
        _serverHeldOnly?.Dispose();
        _serverArmour?.Dispose();
        _serverInventory?.Dispose();
        // Accepted hits stay retained until drained; a drained ingress gives up its carrier.
        if (_combatIngress?.PendingCount == 0) _combatIngress.Dispose();
        Detail = "Player bridge retired; native source custody and lifecycle holds were not released.";
    }

    public PlayerCarrier? Carrier => _carrier;
    /// <summary>
    /// Null unless TryRestore froze the Animator and activation has not yet cleared the hold.
    /// </summary>
    public float? HeldAnimatorResumeSpeed => _animatorHeld ? _restoredAnimatorSpeed : null;

    /// <summary>
    /// Captures loaded Bolt references for the old id and the player's surviving caches, once,
    /// before any hold. The filter passed to TryCaptureLoadedReferences returns false for every
    /// owner. The result is wrapped in ReferenceRepair, which performs retirement proof and cache
    /// repair later.
    /// </summary>
    public bool TryPrepareReferences(
        ulong oldNetworkId,
        out IBoltMigrationReferenceRepair? references,
        out string detail)
    {
        references = null;
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            Require(
                oldNetworkId == _request.OldNetworkId
                && OriginalCurrent()
                && !_quiesceAttempted
                && _references is null,
                "Player references must be captured once before quiescence.");
            if (!BoltMigrationReferences.TryCaptureLoadedReferences(
                oldNetworkId,
                static (_, _, _) => false,
                out var loaded,
                out detail)
                || !PlayerMigrationReferences.TryCapture(
                    _original!,
                    loaded,
                    out var caches,
                    out detail))
            {
                return false;
            }
            Require(OriginalCurrent(), "Player identity changed during reference capture.");
            // Stored so TryBeginPreparation sees references as captured; the same object is
            // returned to the caller.
            _references = references = new ReferenceRepair(this, caches);
            detail = "Loaded Bolt references and surviving player caches captured; unknown reference owners reject.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Player reference capture rejected", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Authorizes the replacement id for any role holding its original under a valid plan. The id
    /// must be non-zero, differ from the old id and equal any id already recorded; for example,
    /// after 42 is authorized, 43 is refused. The id is then registered so hooks can claim the
    /// replacement.
    /// </summary>
    public bool TryAuthorizeReplacementIdentity(ulong networkId, out string detail)
    {
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            Require(
                _held
                && _plan.IsValid
                && networkId != 0
                && networkId != _plan.OldNetworkId
                && (_replacementId == 0 || _replacementId == networkId),
                "Replacement identity conflicts with the held player transaction.");
            _replacementId = networkId;
            ExpectReplacementReplica();
            detail = "Exact replacement ID registered for native writer custody; early receipt does not prove retirement or control.";
            return true;
        }
        catch (Exception exception)
        {
            // Marked unconfirmed only if an id was recorded, because registration or early custody
            // may then have started.
            _unconfirmed |= _replacementId != 0;
            detail = Failure("Player replacement identity rejected or unconfirmed", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Destination replacement hold. It requires the original replica held, no carrier yet, and
    /// inventory, physics and survival approvals. The replacement returned by the native spawn must
    /// be owned and attached, with an id matching any earlier authorization. Its writers are held
    /// before the carrier is prepared from the snapshot's profile.
    /// </summary>
    public bool TryQuiesceReplacement(
        BoltEntity? replacement,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            Require(
                Role == BoltMigrationRole.Destination
                && _held
                && _carrier is null
                && !_restoreAttempted
                && _approvedFingerprint is not null
                && _physicsApprovalReason is not null
                && _survivalApprovalReason is not null,
                "Destination replica hold and independent inventory, physics and survival approval must precede carrier preparation.");
            if (!ReadSnapshot(snapshot, out detail))
            {
                return false;
            }
            Require(
                Alive(replacement)
                && replacement.isOwner
                && replacement.isAttached,
                "The verified native Instantiate return must be the new attached owner.");
            var returned = replacement.networkId.PackedValue;
            Require(
                returned != _plan.OldNetworkId
                && (_replacementId == 0 || _replacementId == returned),
                "The native replacement conflicts with the authorized identity.");
            _replacementId = returned;
            _replacement = replacement;
            // Registration then acquisition: the expected id is recorded and the replacement's
            // setup and replicator writers are held before carrier preparation runs game code.
            ExpectReplacementReplica();
            AcquireReplacementReplica(replacement);
            if (!PlayerCarrier.TryPrepare(
                replacement,
                _snapshot!.CarrierProfile,
                out _carrier,
                out detail))
            {
                // A partly prepared carrier means native state changed, so the adapter is marked
                // unconfirmed; a null carrier leaves it retryable.
                _unconfirmed |= _carrier is not null;
                return false;
            }
            Require(
                ReplacementCurrent(replacement),
                "Player replacement changed during carrier preparation.");
            detail = "Exact server carrier held; ordinary native startup must complete before restoration.";
            return true;
        }
        catch (Exception exception)
        {
            _unconfirmed = true;
            detail = Failure("Player replacement hold unconfirmed", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Admission on the replacement side. Pending until the replacement is current and its writers
    /// are held. A destination then defers to carrier readiness. A source also needs its paused
    /// lifecycle and waits until Bolt no longer finds the original id. An observer uses the
    /// replacement's replica boundary.
    /// </summary>
    public BoltMigrationAdmission ReadReplacementAdmission(
        BoltEntity? replacement,
        BoltMigrationRole role,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        if (!Enter(out detail))
        {
            return BoltMigrationAdmission.Rejected;
        }
        try
        {
            Require(
                role == Role
                && _held
                && !_rebindAttempted
                && !_restoreAttempted,
                "Replacement admission has the wrong role or phase.");
            if (!ReadSnapshot(snapshot, out detail))
            {
                return BoltMigrationAdmission.Rejected;
            }
            if (!ReplacementCurrent(replacement))
            {
                detail = "Waiting for the exact authenticated replacement and expected local role.";
                return BoltMigrationAdmission.Pending;
            }
            // Stored only after ReplacementCurrent passes, and kept, so later checks require this
            // same object.
            _replacement = replacement;
            if (_replacementReplica is null || !_replacementReplica.Held())
            {
                detail = "Waiting for authenticated replacement writer custody.";
                return BoltMigrationAdmission.Pending;
            }
            var boundary = _replacementReplica.ReadBoundary(out detail);
            if (boundary != BoltMigrationAdmission.Ready)
            {
                return boundary;
            }
            if (Role == BoltMigrationRole.Destination)
            {
                return _carrier is null
                    ? BoltMigrationAdmission.Rejected
                    : _carrier.ReadReadiness(out detail);
            }
            if (Role == BoltMigrationRole.Source)
            {
                Require(
                    _lifecycle!.IsPaused,
                    "The retained source lost its native hold.");
                // The original must be gone from Bolt's registry before the source admits the
                // replacement.
                var original = BoltNetwork.FindEntity(
                    new BoltNative.NetworkId(_plan.OldNetworkId));
                if (original != null)
                {
                    detail = "Waiting for retirement of the original player attachment.";
                    return BoltMigrationAdmission.Pending;
                }
                return _replacementReplica.ReadBoundary(out detail);
            }
            return _replacementReplica.ReadBoundary(out detail);
        }
        catch (Exception exception)
        {
            detail = Failure("Player replacement admission rejected", exception);
            return BoltMigrationAdmission.Rejected;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Destination restore, one attempt. It restores settled animation, freezes the Animator,
    /// restores writable player state, stats, survival and water contacts, then assigns native
    /// control to the original peer's server session and proves the controller is that peer's
    /// connection. Any failed step after the attempt flag marks the adapter unconfirmed.
    /// </summary>
    public bool TryRestore(
        BoltEntity? replacement,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            Require(
                Role == BoltMigrationRole.Destination
                && _held
                && !_restoreAttempted
                && ReplacementCurrent(replacement)
                && _carrier is not null,
                "Restore requires the one held destination carrier.");
            if (!ReadSnapshot(snapshot, out detail)
                || _carrier.ReadReadiness(out detail) != BoltMigrationAdmission.Ready)
            {
                return false;
            }
            // Set before the first native write, so a failure below cannot be retried.
            _restoreAttempted = true;
            var restoredState = PlayerPreservation.TryRestoreSettledAnimationState(
                _peer,
                replacement,
                _plan.OldNetworkId,
                _snapshot!.AnimationState,
                out detail);
            if (!Successful(restoredState))
            {
                _unconfirmed = true;
                return false;
            }
            // The Animator comes from the replacement's PlayerState serializer. Its speed is saved
            // and set to zero so the restored pose does not advance through repair.
            _restoredAnimator = ((BoltNative.NetworkState?)replacement._entity.Serializer.TryCast<PlayerState>())?.Animator;
            Require(Alive(_restoredAnimator), "The restored carrier Animator is unavailable.");
            _restoredAnimatorSpeed = _restoredAnimator.speed;
            Require(
                float.IsFinite(_restoredAnimatorSpeed)
                    && _restoredAnimatorSpeed >= 0f,
                "The restored carrier playback speed is invalid.");
            // Set before the speed write, so HeldAnimatorResumeSpeed reports the saved speed even
            // if the write is not confirmed.
            _animatorHeld = true;
            _restoredAnimator.speed = 0f;
            Require(_restoredAnimator.speed == 0f, "Restored carrier animation could not be held through aggregate repair.");
            var restoredPlayer = PlayerPreservation.TryRestoreWritableState(
                _peer,
                replacement,
                _plan.OldNetworkId,
                _snapshot.PlayerState,
                null,
                out detail);
            if (!Successful(restoredPlayer))
            {
                _unconfirmed = true;
                return false;
            }
            // Survival is restored through ApproveRestoredSurvival, which accepts only this
            // carrier and snapshot during this restore.
            if (!_carrier.TryPrepareServerStats(out _, out detail)
                || !_carrier.TryRestoreSurvival(
                    _snapshot.Survival,
                    ApproveRestoredSurvival,
                    out detail))
            {
                _unconfirmed = true;
                return false;
            }
            if (!PlayerWaterContactAuthority.TryRestoreServer(
                _carrier,
                _snapshot.Survival.WaterContacts,
                HarmonySupport.CreateState(),
                out _serverWater,
                out detail))
            {
                _unconfirmed = true;
                return false;
            }

            // Session future owns restored Actions and movement identities.
            // The canonical state value was before Actions, Arrived and the
            // first serializer pass. Only now assign native/session control and
            // let its first complete OnCoordinatorUpdate evaluate authority
            // and broadcast the complete replacement-ID state.
            RequireContext();
            Require(
                ReplacementCurrent(replacement)
                    && Alive(_restoredAnimator)
                    && _restoredAnimator.speed == 0f,
                "Destination or its held animation changed during player restoration.");
            // Control goes to the peer's server session; a failed assignment leaves the carrier
            // without confirmed control and marks the adapter unconfirmed.
            if (!ServerWorld.TryAssignEntityControl(
                    _replacementId,
                    null,
                    _peer.ServerSession!,
                    out var control))
            {
                _unconfirmed = true;
                detail = $"Native player control assignment was not confirmed: {control.Detail}";
                return false;
            }
            RequireContext();
            // The controller's native pointer and connection id must both equal the peer's, so
            // control held by another connection is refused.
            Require(
                ReplacementCurrent(replacement)
                    && !(replacement.controller is null || replacement.controller.WasCollected)
                    && replacement.controller.Pointer == _peer.ConnectionPointer
                    && replacement.controller.ConnectionId == _peer.ConnectionId,
                "The original peer did not retain exact native control after assignment.");
            _controlAssigned = true;
            _restored = true;
            detail = "Canonical state restored and original peer control assigned once; carrier physics remains held.";
            return true;
        }
        catch (Exception exception)
        {
            // Only a failure after the attempt flag can have changed native state.
            _unconfirmed |= _restoreAttempted;
            detail = Failure("Player restoration rejected or unconfirmed", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Survival restore callback; true only during this adapter's restore window (attempted, not
    /// finished) for its own carrier and snapshot, with a valid survival approval and a current
    /// replacement.
    /// </summary>
    private bool ApproveRestoredSurvival(
        PlayerCarrier carrier,
        PlayerSurvivalSnapshot survival)
    {
        RequireContext();
        return Role == BoltMigrationRole.Destination
            && _restoreAttempted
            && !_restored
            && ReferenceEquals(carrier, _carrier)
            && ReferenceEquals(survival, _snapshot?.Survival)
            && ValidReason(_survivalApprovalReason)
            && ReplacementCurrent(carrier.Entity);
    }

    /// <summary>
    /// Source rebind after retirement. Requires the exact original rig, completed reference repair,
    /// observed retirement and a still-paused lifecycle. The retained rig and lifecycle callbacks
    /// move to the replacement id and equipment subscriptions are rebound; writers stay paused, and
    /// any failed step marks the adapter unconfirmed.
    /// </summary>
    public bool TryRebindRetainedPlayer(
        BoltEntity? originalRigEntity,
        BoltEntity? replacement,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            Require(
                Role == BoltMigrationRole.Source
                && Same(originalRigEntity, _original)
                && _referencesRepaired
                && _retirementObserved
                && !_rebindAttempted
                && _lifecycle!.IsPaused
                && ReplacementCurrent(replacement),
                "Retained rebind requires proven retirement and completed reference repair.");
            if (!ReadSnapshot(snapshot, out detail))
            {
                return false;
            }
            // Set before the rig moves, so a partial rebind is never replayed.
            _rebindAttempted = true;
            if (!Successful(_rig!.TryRebind(replacement!, _replacementId, out detail))
                || !Successful(_lifecycle.TryRestoreAfterRebind(replacement!, _replacementId, out detail))
                || !_sourceEquipment!.TryRebindSourceSubscriptions(out detail))
            {
                _unconfirmed = true;
                return false;
            }
            RequireContext();
            // Rebinding runs game code, so the pause, callbacks, replacement and source custody
            // are re-checked afterwards.
            Require(
                _lifecycle.IsPaused
                    && _lifecycle.CallbacksRestored
                    && ReplacementCurrent(replacement)
                    && !_sourceInventory!.IsFaulted
                    && !_sourceEquipment.IsFaulted,
                "Retained lifetime changed during callback repair.");
            _rebound = true;
            detail = "Original rig, camera, inventory and callback sources rebound; native writers remain held.";
            return true;
        }
        catch (Exception exception)
        {
            _unconfirmed |= _rebindAttempted;
            detail = Failure("Retained player rebind rejected or unconfirmed", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Verification only: writes nothing, and requires repaired references, a held replacement and
    /// the role's own rebind (source rebound, destination restored with control assigned, observer
    /// nothing more).
    /// </summary>
    public bool TryRebindReplica(
        BoltEntity? replacement,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            if (!ReadSnapshot(snapshot, out detail))
            {
                return false;
            }
            Require(
                _referencesRepaired
                && ReplacementCurrent(replacement)
                && _replacementReplica?.Held() == true
                && (Role == BoltMigrationRole.Source
                    ? _rebound
                    : Role == BoltMigrationRole.Destination
                        ? _restored && _controlAssigned
                        : true),
                "Peer-local player rebind has not completed for this exact role.");
            detail = "Exact peer-local player rebind verified; no writers resumed.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Player replica rebind rejected", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    public bool TryResume(BoltEntity? entity, out string detail)
    {
        // Cancellation may release only the source that still holds its
        // unchanged exact original. Forward destination handling is never
        // unlocked here; the normal receive hook resumes it only after the
        // complete controlled coordinator driver is active.
        if (Same(entity, _original) && Role == BoltMigrationRole.Source)
        {
            // Cancellation of the untouched original is the only resume this method performs.
            return CancelSource(entity, out detail);
        }
        // All other targets return false; writers are released by runtime activation, not by this
        // call.
        detail = "Player resume requires canonical vitals, complete gameplay authority and prepared runtime endpoints before releasing carrier physics.";
        return false;
    }

    public bool TryResumeRetainedPlayer(
        BoltEntity? originalRigEntity,
        BoltEntity? replacement,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        // Always refuses; retained writers are released only by runtime activation.
        detail = "Retained resume requires complete ingress and gameplay authority with prepared runtime endpoints; no writer hold was released.";
        return false;
    }

    public bool TryResumeReplica(
        BoltEntity? replacement,
        BoltMigrationSnapshot? snapshot,
        out string detail)
    {
        // Always refuses, so replica completion through this path cannot release held writers.
        detail = "Aggregate gameplay activation is not complete; replica writers remain held and completion is rejected.";
        return false;
    }

    /// <summary>
    /// A session matches only with the same peer object and role, a recorded plan equal to its
    /// snapshot's plan, and a snapshot payload byte-identical to the one this adapter holds.
    /// </summary>
    internal bool SessionMatches(BoltMigrationSession? session) =>
        session is not null
        && ReferenceEquals(session.Peer, _peer)
        && session.Role == Role
        && _plan.IsValid
        && session.Snapshot is not null
        && session.Snapshot.Plan == _plan
        && _snapshot is not null
        && session.Snapshot.PayloadSpan.SequenceEqual(_snapshot.Encoded);

    /// <summary>
    /// Returns the retained session while it still matches, otherwise the factory's current session
    /// if it matches, retaining it. Returns null when neither matches; a retained session that
    /// stops matching is not replaced.
    /// </summary>
    private BoltMigrationSession ReadExactSession()
    {
        if (_kernelSession is not null)
        {
            return SessionMatches(_kernelSession) ? _kernelSession : null!;
        }
        var session = _factory.ReadSession();
        if (!SessionMatches(session))
        {
            return null!;
        }
        _kernelSession = session;
        return session;
    }

    /// <summary>
    /// Retains the first matching session; afterwards only that same object is accepted.
    /// </summary>
    private bool RetainExactSession(BoltMigrationSession session)
    {
        if (!SessionMatches(session)
            || (_kernelSession is not null
                && !ReferenceEquals(_kernelSession, session)))
        {
            return false;
        }
        _kernelSession = session;
        return true;
    }

    /// <summary>
    /// Failure path usable outside Enter, from hooks and the per-frame pump. It marks the adapter
    /// unconfirmed, retires animation and disposes the bridge, whose retirement tears down the
    /// runtime owners.
    /// </summary>
    internal void RetainUnconfirmed(string reason)
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Use the player adapter's game thread.");
        }
        _unconfirmed = true;
        Detail = reason;
        RetireRuntimeAnimation();
        _bridge?.Dispose();
    }

    /// <summary>
    /// True only for the attached entity with the authorized id, the plan's prefab and state type,
    /// not the original, the same object as any stored replacement, owned exactly when the role is
    /// destination, controlled when the role is source, and returned by Bolt's lookup.
    /// </summary>
    private bool ReplacementCurrent(BoltEntity? entity)
    {
        return _replacementId != 0
            && Alive(entity)
            && entity.isAttached
            && entity.networkId.PackedValue == _replacementId
            && entity.prefabId.Value == _plan.PrefabId
            && !Same(entity, _original)
            && (_replacement == null || Same(entity, _replacement))
            && entity.isOwner == (Role == BoltMigrationRole.Destination)
            && (Role != BoltMigrationRole.Source || entity.hasControl)
            && entity._entity?.Serializer?.TryCast<BoltNative.NetworkState>()?.Meta?.TypeId.Value == _plan.StateTypeId
            && Same(
                BoltNetwork.FindEntity(new BoltNative.NetworkId(_replacementId)),
                entity);
    }

    /// <summary>
    /// Completes the prepared server owners, once, outside fixed steps: survival with consumption,
    /// then ground movement, server water and water observation. Any failure disposes all server
    /// movement owners.
    /// </summary>
    private bool TryActivateServerMovement(out string detail)
    {
        detail = "The exact prepared server movement, survival and native water owners are required.";
        if (_serverMovementActivationAttempted
            || !ServerMovementLifetimeCurrent()
            || !_bridge!.IsGameplayActive
            || _serverMovement is not { IsPrepared: true }
            || _serverWater is null
            || _serverWater.IsActive
            || _serverLife is null
            || _serverSurvival is null
            || _serverSurvival.IsActive
            || _serverConsumption is null
            || Time.inFixedTimeStep)
        {
            return false;
        }
        _serverMovementActivationAttempted = true;

        // This completes the owner started immediately before bridge
        // completion. No arrival fixed boundary runs while the kernel is
        // Completing; fall damage and consumption after it.
        if (!_serverSurvival.TryActivate(_serverConsumption, out detail)
            || !_serverMovement.TryActivate(out detail)
            || !_serverWater.TryActivate(out detail)
            || !_serverMovement.TryActivateWaterObservation(out detail))
        {
            RetireServerMovement();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds destination server owners from the restored snapshot. Dynamics and ground movement
    /// come first with action and approval callbacks, then climate, temperature, exposure, the
    /// environment reader, the survival runtime and life authority, each taking earlier ones. A
    /// failure disposes them all, and the lifetime is re-checked after building.
    /// </summary>
    private bool TryPrepareServerMovement(out string detail)
    {
        detail = "Server movement requires this adapter's restored actor and approved snapshot.";
        // Only one preparation: existing dynamics or movement make this return false.
        if (Role != BoltMigrationRole.Destination
            || _serverDynamics is not null
            || _serverMovement is not null
            || !ServerMovementLifetimeCurrent())
        {
            return false;
        }
        if (!PlayerAuthorityDynamics.TryPrepareFromRestoredSnapshot(
                _bridge!,
                _carrier!,
                _serverWater!,
                ReadServerMovementActions,
                ApproveRestoredDynamics,
                out _serverDynamics,
                out _serverMovement,
                out detail))
        {
            return false;
        }
        // One Harmony state shared by the temperature and exposure hooks prepared below.
        var hooks = HarmonySupport.CreateState();
        if (!PlayerSurvivalEnvironmentClimate.TryPrepare(out _serverClimate, out detail)
            || !PlayerSurvivalEnvironmentTemperature.TryPrepare(
                _bridge!,
                _carrier!,
                hooks,
                out _serverTemperature,
                out detail)
            || !PlayerSurvivalEnvironmentExposureServer.TryPrepare(
                _bridge!,
                _carrier!,
                _serverClimate,
                hooks,
                out _serverExposure,
                out detail)
            || !PlayerSurvivalEnvironmentReader.TryPrepare(
                _bridge!,
                _carrier!,
                _serverDynamics,
                _serverClimate,
                _serverTemperature,
                _serverExposure,
                _serverWater!,
                _serverInventory!.MutationEnforcement!.HeldOnlyAuthority,
                out _serverEnvironment,
                out detail)
            || !PlayerSurvivalRuntime.TryPrepare(
                _bridge!,
                _carrier!,
                _serverDynamics,
                _serverInventory!,
                ApproveRestoredSurvivalSettings,
                _serverEnvironment!.Read,
                ServerExternalMutationPending,
                out _serverSurvival,
                out detail)
            || !PlayerLifeAuthority.TryPrepare(
                _bridge!,
                _carrier!,
                _serverSurvival,
                _snapshot!.Survival.LifeAdmission,
                out _serverLife,
                out detail))
        {
            RetireServerMovement();
            return false;
        }
        // Building runs game code; if the lifetime ended meanwhile, everything just built is
        // disposed.
        if (ServerMovementLifetimeCurrent())
        {
            return true;
        }
        RetireServerMovement();
        detail = "The player lifetime changed during server movement preparation.";
        return false;
    }

    /// <summary>
    /// Dynamics approval callback: the carrier profile must be the snapshot's own object, and the
    /// dynamics profile must equal the one the snapshot's survival data derives from it.
    /// </summary>
    private bool ApproveRestoredDynamics(
        PlayerCarrierProfile carrier,
        PlayerAuthorityDynamicsProfile dynamics)
    {
        return ServerMovementLifetimeCurrent()
            && ReferenceEquals(carrier, _snapshot!.CarrierProfile)
            && _snapshot.Survival.TryCreateDynamicsProfile(
                    carrier,
                    out var approved,
                    out _)
            && dynamics == approved;
    }

    /// <summary>
    /// Survival settings approval: the exact snapshot survival object and its own settings, with a
    /// valid survival approval reason.
    /// </summary>
    private bool ApproveRestoredSurvivalSettings(
        PlayerSurvivalSnapshot survival,
        PlayerSurvivalSettings settings)
    {
        return ServerMovementLifetimeCurrent()
            && ReferenceEquals(survival, _snapshot!.Survival)
            && ReferenceEquals(settings, survival.Settings)
            && ValidReason(_survivalApprovalReason);
    }

    /// <summary>
    /// Given to the survival runtime; true while anything outside it may still change player state:
    /// a lost lifetime, a missing or failed held-only authority, or pending held-only, armour,
    /// swimming-entry or swimming-transition work.
    /// </summary>
    private bool ServerExternalMutationPending() =>
        !ServerMovementLifetimeCurrent()
        || _serverHeldOnly is null
        || _serverHeldOnly.IsDisposed
        || _serverHeldOnly.FailureReason is not null
        || _serverHeldOnly.HasPendingCustody
        || _serverInventory!.HasPendingArmourCustody
        || _serverDynamics?.HasPendingSwimmingEntry == true
        || _waterPresentation?.HasPendingSwimmingTransition == true
        || _serverInventory.MutationEnforcement!.HasPendingHeldOnlyCustody;

    private bool ServerMovementLifetimeCurrent() =>
        AnimationLifetimeCurrent()
        && Role == BoltMigrationRole.Destination
        && _carrier is { IsDisposed: false, IsSurvivalRestored: true }
        && ReferenceEquals(_carrier.Profile, _snapshot?.CarrierProfile)
        && ReferenceEquals(_carrier.RestoredSurvival, _snapshot?.Survival)
        && ValidReason(_physicsApprovalReason)
        && ValidReason(_survivalApprovalReason)
        && _bridge is not null
        && !_bridge.IsDisposed
        && _serverInventory is not null
        && !_serverInventory.IsDisposed
        && !_serverInventory.IsFaulted;

    /// <summary>
    /// Action state handed to server dynamics. Throws when the lifetime or carrier actions are
    /// unavailable. Inventory use and attacking are blocked while inventory, held-only or armour
    /// custody is pending, life blocks actions, or swimming is starting or changing; other actions
    /// pass through unchanged.
    /// </summary>
    private PlayerAuthorityActionState ReadServerMovementActions()
    {
        if (!ServerMovementLifetimeCurrent()
            || !PlayerAuthorityDynamics.TryReadCarrierActions(
                _carrier,
                out var actions,
                out var detail))
        {
            throw new InvalidOperationException("The migrated player's committed action state is unavailable.");
        }
        // A missing enforcement also blocks, since null != false is true.
        var blocked = _serverInventory.MutationEnforcement?.HasPendingCustody != false
            || _serverInventory.MutationEnforcement.HasPendingHeldOnlyCustody
            || _serverInventory.HasPendingArmourCustody
            || _serverLife?.BlocksActorActions == true
            || _serverDynamics?.HasPendingSwimmingEntry == true
            || _waterPresentation?.HasPendingSwimmingTransition == true;
        return actions with
        {
            CanUseInventory = actions.CanUseInventory && !blocked,
            CanAttack = actions.CanAttack && !blocked
        };
    }

    /// <summary>
    /// Disposes server owners, consumers first and sources last; each call is null-safe, so it can
    /// run after a partial preparation.
    /// </summary>
    private void RetireServerMovement()
    {
        _serverLife?.Dispose();
        _serverSurvival?.Dispose();
        _serverEnvironment?.Dispose();
        _serverExposure?.Dispose();
        _serverTemperature?.Dispose();
        _serverClimate?.Dispose();

        // Disjoint sampling epochs. No boundary/movement/exposure observer
        // from a prepared-only or aborted arrival remains pending.
        _serverMovement?.Dispose();
        _serverDynamics?.Dispose();
        _serverWater?.Dispose();
    }

    /// <summary>
    /// Prepares source water and exposure hooks once and records the frame, so source admission
    /// waits for a complete frame after installation.
    /// </summary>
    private bool TryPrepareSourceEnvironment(out string detail)
    {
        detail = "Source environment hooks already prepared.";
        if (_sourceEnvironmentSetupFrame >= 0)
        {
            return true;
        }

        // Source-side authenticated swim entry appends one occurrence and finishes on
        // the next mutation safe point. Hooks are confirmed here, then the
        // complete frame establishes the first observed cadence boundary.
        var hooks = HarmonySupport.CreateState();
        if (!PlayerWaterContactAuthority.TryPrepareSourceCapture(hooks, out detail)
            || !PlayerSurvivalEnvironmentExposure.EnsureExposureHooks(hooks, out detail))
        {
            return false;
        }
        _sourceEnvironmentSetupFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Called for each capture under the source hold. Water contacts are always read into the
    /// survival snapshot. Exposure is captured on the first call; later calls validate the held
    /// baseline and bind it to the new survival snapshot. Refused after release or sealing.
    /// </summary>
    private bool TryCaptureSourceEnvironment(
        PlayerSurvivalSnapshot survival,
        out string detail)
    {
        detail = "Source environment capture requires the original paused water owner.";
        if (_sourceWater is null
            || _sourceWaterReleased
            || _sourceEnvironmentSealed
            || !survival.TryCaptureWaterContacts(_sourceWater, out _, out detail))
        {
            return false;
        }
        if (_sourceExposure is null)
        {
            return PlayerSurvivalEnvironmentExposure.TryCaptureSource(
                _lifecycle!,
                survival,
                HarmonySupport.CreateState(),
                out _sourceExposure,
                out detail);
        }
        return _sourceExposure.TryValidateHeldBaseline(out detail)
            && survival.TryBindExposureBaseline(_sourceExposure.Baseline, out detail);
    }

    /// <summary>
    /// A missing exposure capture counts as held; water must be held, not released, not sealed, and
    /// still current.
    /// </summary>
    private bool SourceEnvironmentHeld(out string detail)
    {
        detail = "Source water history is not held.";
        return _sourceWater is not null
            && !_sourceWaterReleased
            && !_sourceEnvironmentSealed
            && _sourceWater.IsCurrent(out detail)
            && (_sourceExposure?.TryValidateHeldBaseline(out detail) ?? true);
    }

    /// <summary>
    /// Source environment handoff for a Prepared session, once. The session is retained, armour
    /// revalidated and the exposure handoff completed with the snapshot's exposure capture id.
    /// Sealing ends SourceEnvironmentHeld and further environment capture, and ReferenceRepair
    /// requires it before retiring source water.
    /// </summary>
    internal bool TrySealSourceEnvironment(
        BoltMigrationSession session,
        out string detail)
    {
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            Require(
                Role == BoltMigrationRole.Source
                && SessionMatches(session)
                && session.Status == BoltMigrationStatus.Prepared
                && SourceHeld()
                && _sourceExposure is not null
                && !_sourceEnvironmentSealed,
                "Environment handoff requires the exact prepared original and authenticated retirement boundary.");
            Require(
                RetainExactSession(session),
                "The source environment belongs to a different kernel session.");
            Require(
                _sourceArmour is not null && _sourceArmour.TryValidateSource(
                    _lifecycle!,
                    _sourceInventory!.Baseline,
                    out detail),
                detail);
            if (!SourceEnvironmentHeld(out detail)
                || !_sourceExposure.TryCompleteSourceHandoff(
                    _snapshot!.Survival.ExposureBaseline.CaptureId,
                    out detail))
            {
                return false;
            }
            _sourceEnvironmentSealed = true;
            detail = "Exact environment baseline sealed for this retirement; source writer fences remain held.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Source environment sealing rejected", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Releases source environment holds during cancellation. Water whose capture is still current
    /// resumes; otherwise its uncommitted capture is discarded. Water is marked released once, so a
    /// retry after a later failure skips it; exposure is disposed on every call.
    /// </summary>
    private bool TryReleaseCancelledEnvironment(out string detail)
    {
        detail = "No source environment hold requires release.";
        if (_sourceWater is not null && !_sourceWaterReleased)
        {
            if (_sourceWater.IsCurrent(out _))
            {
                if (!_sourceWater.TryResumeSource(out detail))
                {
                    return false;
                }
            }
            else if (!_sourceWater.TryDiscardUncommittedCapture(out detail))
            {
                return false;
            }
            _sourceWaterReleased = true;
        }
        _sourceExposure?.Dispose();
        return true;
    }

    /// <summary>
    /// Pumps a server-side exit from a golf cart to ground movement, outside fixed steps, only
    /// while server movement is active. An exit starts only when the bridge's pending movement
    /// proposal moves from cart driver or passenger to ground. A faulted exit, or one lost
    /// mid-dispatch, marks the adapter unconfirmed.
    /// </summary>
    internal bool TryPumpServerCartPassengerExit(out string detail)
    {
        detail = "No active yielded server cart exit is ready.";
        if (!Enter(out detail))
        {
            return false;
        }

        try
        {
            if (Time.inFixedTimeStep)
            {
                return false;
            }
            // A completed exit is dropped so the next proposal can start a new one.
            if (_serverPassengerGroundExit?.IsComplete == true)
            {
                _serverPassengerGroundExit = null;
            }
            if (!ServerMovementLifetimeCurrent()
                || _bridge?.IsGameplayActive != true
                || _serverMovement?.IsActive != true)
            {
                // An exit that already dispatched must not be abandoned silently; throwing routes
                // through the catch, which fails the exit and marks the adapter unconfirmed.
                if (_serverPassengerGroundExit?.HasDispatched == true)
                {
                    throw new InvalidOperationException(
                        "The active passenger exit lost its aggregate movement lifetime.");
                }
                return false;
            }

            // This is the exact client-plan handshake, not a cart semantic
            // regex or a replica view. It is installed only for a prepared
            // server plan and disappears on every cancellation/retirement edge.
            if (_serverPassengerGroundExit is null)
            {
                if (!_bridge.TryPeekMovementTransitionProposal(out var candidate)
                    || candidate.Expected.Mode
                        is not (PlayerClientMovement.NativeMode.GolfCartDriver
                            or PlayerClientMovement.NativeMode.GolfCartPassenger)
                    || candidate.Requested.Mode != PlayerClientMovement.NativeMode.Ground)
                {
                    return false;
                }
                if (!VehiclePreservation.CartPlayerGroundExit.TryPrepare(
                        _bridge,
                        _carrier!,
                        _serverMovement,
                        out _serverPassengerGroundExit,
                        out detail))
                {
                    return false;
                }
            }

            // The pump result is returned as is; a fault is judged separately through IsFaulted.
            var success = _serverPassengerGroundExit.TryPump(out detail);
            RequireContext();
            if (_serverPassengerGroundExit.IsFaulted)
            {
                _unconfirmed = true;
                detail = _serverPassengerGroundExit.FailureReason!;
            }
            return success;
        }
        catch (Exception exception)
        {
            detail = Failure("Server passenger ground handoff unconfirmed", exception);
            _serverPassengerGroundExit?.Fail(detail);
            detail = _serverPassengerGroundExit?.FailureReason ?? detail;
            _unconfirmed = true;
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// True while any hooked writer call whose original was allowed is running on this thread.
    /// </summary>
    internal static bool HasActiveReplicaCall => _replicaNativeDepth != 0;

    /// <summary>
    /// Patches native player setup and Mecanim replicator methods with this class's prefixes and
    /// finalizers. The qualify delegate resolves each target method from the arguments given.
    /// Patching is refused while any writer hold or expected replacement exists; the installed flag
    /// is false during patching and set only after every patch succeeds.
    /// </summary>
    internal static void InstallHooks(
        Harmony harmony,
        Func<Type, string, int, bool, Type, Type[], System.Reflection.MethodInfo> qualify)
    {
        if (harmony is null || qualify is null)
        {
            throw new ArgumentNullException();
        }
        Require(
            ReplicaWriters.Count == 0 && ExpectedReplicas.Count == 0,
            "Cannot replace replica hooks while a player hold exists.");
        // If any Patch call throws, the flag stays false, so admission and replacement
        // registration keep refusing.
        _replicaHooksInstalled = false;
        _replicaThread = Environment.CurrentManagedThreadId;
        // Seven per-frame writers: setup Update and UpdateState and five replicator update
        // methods; each gets a skipping prefix and a depth finalizer.
        var frames = new[]
        {
            qualify(
                typeof(BoltPlayerSetup),
                nameof(BoltPlayerSetup.Update),
                53197216,
                false,
                typeof(void),
                []),
            qualify(
                typeof(BoltPlayerSetup),
                nameof(BoltPlayerSetup.UpdateState),
                53230832,
                false,
                typeof(void),
                []),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.LateUpdate),
                51360144,
                false,
                typeof(void),
                []),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.UpdateOwner),
                51360992,
                false,
                typeof(void),
                []),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.UpdateOwnerEventSync),
                51362032,
                false,
                typeof(void),
                []),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.UpdateRemote),
                51369648,
                false,
                typeof(void),
                [typeof(bool)]),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.UpdateMecanimPropertiesFromState),
                51359024,
                false,
                typeof(void),
                [])
        };
        // Four remote transition methods, which fault a held replica rather than letting the
        // transition land.
        var transitions = new[]
        {
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.ApplyTransitionRemote),
                51365968,
                false,
                typeof(void),
                [typeof(int), typeof(int), typeof(bool), typeof(float), typeof(bool), typeof(float)]),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.ApplyHashToRemote),
                51365616,
                false,
                typeof(void),
                [typeof(int), typeof(int), typeof(bool), typeof(float), typeof(bool)]),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.DoCrossFade),
                51368080,
                false,
                typeof(void),
                [typeof(int), typeof(int), typeof(float), typeof(float), typeof(bool)]),
            qualify(
                typeof(CoopMecanimReplicator),
                nameof(CoopMecanimReplicator.SendStateEventsForCurrentState),
                51358432,
                false,
                typeof(void),
                [typeof(int)])
        };
        // The transition send path, patched separately so delayed local transitions can be routed
        // before the hold check.
        var sendTransition = qualify(
            typeof(CoopMecanimReplicator),
            nameof(CoopMecanimReplicator.SendTransitionEvent),
            51364112,
            false,
            typeof(void),
            [typeof(int), typeof(int), typeof(float), typeof(BoltEntity), typeof(bool)]);
        // The authenticated replacement's first spawn and all original
        // retirements occur before Bolt's instance-wide attachment event.
        // Subscribing here keeps delayed survival effects and Update
        // broadcasts behind native entity-child registration.
        var attached = qualify(
            typeof(BoltPlayerSetup),
            nameof(BoltPlayerSetup.Attached),
            53203856,
            false,
            typeof(void),
            []);
        var animationEvent = qualify(
            typeof(CoopClientCallbacks),
            nameof(CoopClientCallbacks.OnEvent),
            49782112,
            false,
            typeof(void),
            [typeof(updateMecanimRemoteState)]);
        // This hook is intentionally the dispatch boundary, not the native
        // receive mutation. Receipt order is stable, while replacement clock
        // and Animator are still held; no original OnEvent body runs.
        harmony.Patch(
            animationEvent,
            prefix: new HarmonyMethod(typeof(PlayerMigrationAdapter), nameof(BeforeReplicaAnimationEvent))
            {
                priority = Priority.First
            });
        // Priority.First puts these prefixes ahead of other prefixes; the finalizer runs even when
        // the original throws, so the depth counter stays balanced.
        foreach (var method in frames)
        {
            harmony.Patch(
                method,
                prefix: new HarmonyMethod(
                    typeof(PlayerMigrationAdapter),
                    nameof(BeforeReplicaFrame))
                {
                    priority = Priority.First
                },
                finalizer: new HarmonyMethod(
                    typeof(PlayerMigrationAdapter),
                    nameof(FinishReplicaCall)));
        }
        foreach (var method in transitions)
        {
            harmony.Patch(
                method,
                prefix: new HarmonyMethod(
                    typeof(PlayerMigrationAdapter),
                    nameof(BeforeReplicaTransition))
                {
                    priority = Priority.First
                },
                finalizer: new HarmonyMethod(
                    typeof(PlayerMigrationAdapter),
                    nameof(FinishReplicaCall)));
        }
        harmony.Patch(
            sendTransition,
            prefix: new HarmonyMethod(
                typeof(PlayerMigrationAdapter),
                nameof(BeforeReplicaSendTransition))
            {
                priority = Priority.First
            },
            finalizer: new HarmonyMethod(
                typeof(PlayerMigrationAdapter),
                nameof(FinishReplicaCall)));
        // Attached is never skipped: its prefix only counts depth, and the postfix at
        // Priority.Last claims an expected replacement after the other postfixes have run.
        harmony.Patch(
            attached,
            prefix: new HarmonyMethod(
                typeof(PlayerMigrationAdapter),
                nameof(BeforeReplicaInitialization)),
            postfix: new HarmonyMethod(
                typeof(PlayerMigrationAdapter),
                nameof(AfterReplicaAttached))
            {
                priority = Priority.Last
            },
            finalizer: new HarmonyMethod(
                typeof(PlayerMigrationAdapter),
                nameof(FinishReplicaCall)));
        _replicaHooksInstalled = true;
    }

    /// <summary>
    /// Lets other code ask whether a component is one of the currently held writers, by pointer and
    /// instance id.
    /// </summary>
    internal static bool IsReplicaWriterHeld(Component? component) =>
        component is not null
        && ReplicaWriters.TryGetValue(component.Pointer, out var hold)
        && hold.Owns(component);

    /// <summary>
    /// Prefix for per-frame writers. Skips when an earlier prefix already skipped, when a vehicle
    /// hold owns the player, or when the component belongs to a held replica and native animation
    /// invocation is not allowed. Otherwise depth is counted and the original runs.
    /// </summary>
    private static bool BeforeReplicaFrame(
        Component __instance,
        bool __runOriginal,
        out bool __state)
    {
        __state = false;
        // __state stays false on every skip, so the finalizer does not decrement depth.
        if (!__runOriginal)
        {
            return false;
        }
        if (VehiclePreservation.IsOccupiedPlayerWriterHeld(__instance))
        {
            return false;
        }
        // FindReplicaHold may acquire custody of an expected replacement as a side effect; it runs
        // only when native animation invocation is not allowed.
        if (!PlayerPreservation.AllowsNativeAnimationInvocation(__instance)
            && FindReplicaHold(__instance, out var hold))
        {
            return false;
        }
        BeforeReplicaInitialization(__runOriginal, out __state);
        return true;
    }

    /// <summary>
    /// Prefix for remote transitions. Allowed native animation and components with no hold run
    /// normally with depth counted. A transition reaching a held replica is skipped and faults that
    /// hold, which marks its adapter unconfirmed.
    /// </summary>
    private static bool BeforeReplicaTransition(
        Component __instance,
        System.Reflection.MethodBase __originalMethod,
        bool __runOriginal,
        out bool __state)
    {
        __state = false;
        if (!__runOriginal)
        {
            return false;
        }
        if (VehiclePreservation.TryBlockOccupiedPlayerEffect(
            __instance,
            __originalMethod.Name))
        {
            return false;
        }
        // Runtime preparations deliberately hold the exact replacement's
        // animation clock/Animator while its native Update and network
        // receive still execute. A delayed local transition proposal is
        // not a native-writer callback and must never close that global
        // ingress while the complete coordinator is waiting to activate.
        // The package consumes it immediately after the final aggregate
        // owner activates; every other held native transition remains
        // sealed below until that activation release.
        if (PlayerPreservation.AllowsNativeAnimationInvocation(__instance))
        {
            BeforeReplicaInitialization(__runOriginal, out __state);
            return true;
        }
        // A null hold from a failed claim skips as well; in that case the owner was already marked
        // unconfirmed.
        if (!FindReplicaHold(__instance, out var hold))
        {
            BeforeReplicaInitialization(__runOriginal, out __state);
            return true;
        }

        // Animation ingress is deliberately closed for every migrated player.
        // A held clock can still leave an older evaluation or continuation
        // entry outside the finite worker replay. Sealing both directions
        // preserves one exact lifetime-wide order instead of guessing which
        // boundary a delayed entry reached. Blocked local/server proposals are
        // then recovered only by the bridge's full imported variables and
        // terminal supplementary animator-state/normalized-time declaration;
        // every fake/ack/message original body stays absent.
        hold?.Fault("A committed animation transition reached a held replica; native ingress was not closed.");
        return false;
    }

    /// <summary>
    /// Prefix for transition sends: vehicle-blocked effects are skipped, delayed transitions
    /// accepted by PlayerPreservation are routed there instead of running, and everything else gets
    /// the ordinary transition decision.
    /// </summary>
    private static bool BeforeReplicaSendTransition(
        CoopMecanimReplicator __instance,
        int __0,
        int __1,
        float __2,
        BoltEntity __3,
        bool __4,
        System.Reflection.MethodBase __originalMethod,
        bool __runOriginal,
        out bool __state)
    {
        __state = false;
        if (!__runOriginal)
        {
            return false;
        }
        if (VehiclePreservation.TryBlockOccupiedPlayerEffect(
            __instance,
            __originalMethod.Name))
        {
            return false;
        }
        // Own-client transition sends are native-writer producers while
        // ingress itself remains closed. Use narrow native-send custody only
        // here; inbound/animator-event receipts must never acquire it.
        if (PlayerPreservation.TryRouteDelayedAnimationTransition(
            __instance,
            __0,
            __1,
            __2,
            __3,
            __4))
        {
            return false;
        }

        // A non-player child replicator counter may belong to the original
        // native attachment. Only an exact held player can claim custody.
        return BeforeReplicaTransition(
            __instance,
            __originalMethod,
            __runOriginal,
            out __state);
    }

    /// <summary>
    /// Counts a native call when the original will run; used directly as the Attached prefix, so it
    /// never skips.
    /// </summary>
    private static void BeforeReplicaInitialization(bool __runOriginal, out bool __state)
    {
        __state = __runOriginal;
        if (__state)
        {
            _replicaNativeDepth++;
        }
    }

    /// <summary>
    /// Harmony finalizer; __state is true only when the prefix counted the call, so every increment
    /// has exactly one decrement, even on exceptions.
    /// </summary>
    private static void FinishReplicaCall(bool __state)
    {
        if (__state)
        {
            _replicaNativeDepth--;
        }
    }

    /// <summary>
    /// Clears shared custody on the hook thread. Writer entries whose hold's native targets are all
    /// destroyed are removed. An expectation is removed only when its owner's factory or peer has
    /// ended and neither its original, replacement nor any hold still has a live native object.
    /// </summary>
    internal static void PruneReplicaTracking()
    {
        if (!_replicaHooksInstalled || Environment.CurrentManagedThreadId != _replicaThread)
        {
            return;
        }
        // Keys are gathered first because a Dictionary cannot be modified while it is enumerated.
        List<IntPtr>? dead = null;
        foreach (var item in ReplicaWriters)
        {
            if (item.Value.NativeTargetsDestroyed())
            {
                (dead ??= []).Add(item.Key);
            }
        }
        if (dead is not null)
        {
            foreach (var key in dead)
            {
                ReplicaWriters.Remove(key);
            }
        }

        // Before a replacement is current this owner alone may bind its
        // exact native object. Afterwards, only positive evidence from native
        // custody, a matching replica hold, failed original identity or a
        // destroyed non-current replacement may remove the stable ID.
        List<ulong>? staleExpectations = null;
        foreach (var item in ExpectedReplicas)
        {
            var owner = item.Value;
            // A missing hold does not keep the entry, since null == false is false.
            if ((!owner._factory.IsDisposed && owner._peer.IsCurrent)
                || Alive(owner._original)
                || Alive(owner._replacement)
                || owner._originalReplica?.NativeTargetsDestroyed() == false
                || owner._replacementReplica?.NativeTargetsDestroyed() == false)
            {
                continue;
            }
            (staleExpectations ??= []).Add(item.Key);
        }
        if (staleExpectations is not null)
        {
            foreach (var key in staleExpectations)
            {
                ExpectedReplicas.Remove(key);
            }
        }
    }

    /// <summary>
    /// Called after Bolt stops: prunes, then requires no running network, no custody records and no
    /// active hooked call. It only clears the installed flag; the patches stay, and without the
    /// flag the static hooks stop claiming custody.
    /// </summary>
    internal static void ReleaseHooksAfterStop()
    {
        PruneReplicaTracking();
        Require(
            !BoltNetwork.isRunning
                && ReplicaWriters.Count == 0
                && ExpectedReplicas.Count == 0
                && !HasActiveReplicaCall,
            "Replica writer custody has not reached native teardown.");
        _replicaHooksInstalled = false;
    }

    /// <summary>
    /// Finds the hold for a writer component: first a direct entry in ReplicaWriters, otherwise an
    /// expected replacement. The component's entity is resolved through setup or replicator, looked
    /// up by network id, and claimed by its live owner. A claim that throws after the owner is
    /// found marks that owner failed and reports true, so the writer stays blocked.
    /// </summary>
    private static bool FindReplicaHold(
        Component? component,
        out ReplicaHold? hold)
    {
        hold = null;
        if (component is null)
        {
            return false;
        }
        // Pointer lookup plus Owns, which also compares the instance id, so a reused native
        // pointer does not match.
        if (ReplicaWriters.TryGetValue(component.Pointer, out hold)
            && hold.Owns(component))
        {
            return true;
        }
        hold = null;
        // Claiming new custody is only possible on the hook thread, with hooks installed and a
        // replacement expected.
        if (!_replicaHooksInstalled
            || ExpectedReplicas.Count == 0
            || Environment.CurrentManagedThreadId != _replicaThread)
        {
            return false;
        }
        PlayerMigrationAdapter? owner = null;
        try
        {
            var entity =
                component.TryCast<BoltPlayerSetup>()?.entity
                ?? component.TryCast<CoopMecanimReplicator>()?.entity;
            // Only an attached entity whose id is expected can be claimed here.
            if (!Alive(entity) || !entity.isAttached || !ExpectedReplicas.TryGetValue(entity.networkId.PackedValue, out owner))
            {
                return false;
            }
            if (!owner._peer.IsCurrent || owner._factory.IsDisposed)
            {
                return false;
            }
            // Acquisition re-checks the full replacement identity and throws on any mismatch,
            // which the catch below turns into a retained failure.
            owner.AcquireReplacementReplica(entity);
            hold = owner._replacementReplica;
            return hold.Owns(component);
        }
        catch (Exception exception)
        {
            if (owner is null)
            {
                return false;
            }
            owner.RetainReplicaFailure($"Authenticated replacement writer hold failed: {exception.Message}");
            return true;
        }
    }

    /// <summary>
    /// Postfix after Attached: claims an expected replacement as soon as its native setup has
    /// attached, so its later writer frames are skipped.
    /// </summary>
    private static void AfterReplicaAttached(
        BoltPlayerSetup __instance,
        bool __runOriginal)
    {
        if (!__runOriginal
            || !_replicaHooksInstalled
            || Environment.CurrentManagedThreadId != _replicaThread)
        {
            return;
        }
        FindReplicaHold(__instance, out _);
    }

    /// <summary>
    /// Used by ReplicaHold faults and failed claims; it only marks the adapter, because hooks
    /// cannot run the full retirement.
    /// </summary>
    private void RetainReplicaFailure(string detail)
    {
        _unconfirmed = true;
        Detail = detail;
    }

    /// <summary>
    /// Non-source boundary on the original replica. The hold is captured lazily once and must
    /// remain current; its ReadBoundary decides Ready, Pending or Rejected.
    /// </summary>
    private BoltMigrationAdmission ReadOriginalReplicaBoundary(out string detail)
    {
        detail = "Replica action hooks must be selected before this player's native initialization.";
        if (!_replicaHooksInstalled || Environment.CurrentManagedThreadId != _replicaThread)
        {
            return BoltMigrationAdmission.Rejected;
        }
        _originalReplica ??= ReplicaHold.Capture(this, _original!, replacement: false);
        if (!_originalReplica.Current())
        {
            return BoltMigrationAdmission.Rejected;
        }
        return _originalReplica.ReadBoundary(out detail);
    }

    /// <summary>
    /// Non-source hold of the original replica under a valid plan, once. The boundary must be
    /// Ready; the hold is then acquired and read back. _held set here enables replacement
    /// authorization and, for a destination, the replacement hold.
    /// </summary>
    public bool TryQuiesceReplica(BoltEntity? original, BoltMigrationRole role, out string detail)
    {
        if (!Enter(out detail))
        {
            return false;
        }
        try
        {
            Require(
                role == Role
                && Role != BoltMigrationRole.Source
                && _plan.IsValid
                && !_quiesceAttempted
                && Same(original, _original)
                && OriginalCurrent(),
                "Replica hold requires the exact prepared non-owner original.");
            if (ReadOriginalReplicaBoundary(out detail) != BoltMigrationAdmission.Ready)
            {
                return false;
            }
            // Set before acquisition, so a partial hold is never retried.
            _quiesceAttempted = true;
            _originalReplica!.Acquire();
            RequireContext();
            Require(_originalReplica.Held(), "Replica hold readback failed.");
            _held = true;
            detail = "Exact original replica clock and setup/Mecanim writers held; callbacks and enabled states unchanged.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Replica hold rejected or partial", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Non-source cancellation, allowed while unconfirmed but only before any rebind or replacement
    /// id. The original replica's clock speed is restored and its writer gates released, and the
    /// adapter becomes cancelled.
    /// </summary>
    public bool TryCancelReplica(BoltEntity? original, out string detail)
    {
        if (!Enter(out detail, allowUnconfirmed: true))
        {
            return false;
        }
        try
        {
            Require(
                Role != BoltMigrationRole.Source
                && !_rebindAttempted
                && _replacementId == 0
                && Same(original, _original)
                && OriginalCurrent(),
                "Only the intact original replica can cancel.");
            // Without an original hold nothing needs releasing and cancellation still completes.
            _originalReplica?.Cancel();
            RequireContext();
            _held = false;
            _cancelled = true;
            detail = "Original replica clock restored and exact writer gates released; no native startup or coroutine replay.";
            return true;
        }
        catch (Exception exception)
        {
            _unconfirmed = true;
            detail = Failure("Replica cancellation unconfirmed", exception);
            return false;
        }
        finally
        {
            Exit(detail);
        }
    }

    /// <summary>
    /// Registers this adapter as the owner of its replacement id. An earlier owner whose factory or
    /// peer has ended is evicted; a live earlier owner makes this throw. If Bolt already knows the
    /// replacement, custody is acquired at once instead of waiting for its Attached hook.
    /// </summary>
    private void ExpectReplacementReplica()
    {
        Require(
            _replicaHooksInstalled && Environment.CurrentManagedThreadId == _replicaThread,
            "Replacement writer hooks are unavailable.");
        if (ExpectedReplicas.TryGetValue(_replacementId, out var existing)
            && !ReferenceEquals(existing, this))
        {
            // A cancelled/fail-closed owner may still retain its private
            // stopped bridge or custody records. Those records can no longer
            // select callbacks, but a cancelled replacement ID may never be
            // reused by the kernel. Remove only a lifetime whose peer/factory
            // token has already ended and let the current owner bind it.
            if (existing._factory.IsDisposed || !existing._peer.IsCurrent)
            {
                ExpectedReplicas.Remove(_replacementId);
            }
        }
        // At most one adapter per id; a second live registration throws.
        if (ExpectedReplicas.TryGetValue(_replacementId, out existing))
        {
            Require(ReferenceEquals(existing, this), "Replacement ID already belongs to another hold.");
        }
        else
        {
            ExpectedReplicas.Add(_replacementId, this);
        }
        var direct = BoltNetwork.FindEntity(new BoltNative.NetworkId(_replacementId));
        if (Alive(direct))
        {
            AcquireReplacementReplica(direct);
        }
    }

    /// <summary>
    /// Takes writer custody of the replacement after checking the full identity: held transaction,
    /// valid plan, current peer and factory, authorized id, plan prefab, not the original,
    /// ownership matching the role, and Bolt's own lookup. The hold is captured once, acquired if
    /// not yet active, and must stay held or in runtime-held mode.
    /// </summary>
    private void AcquireReplacementReplica(BoltEntity replacement)
    {
        Require(
            _held
            && _plan.IsValid
            && _peer.IsCurrent
            && !_factory.IsDisposed
            && _replacementId != 0
            && Alive(replacement)
            && replacement.isAttached
            && replacement.networkId.PackedValue == _replacementId
            && replacement.prefabId.Value == _plan.PrefabId
            && !Same(replacement, _original)
            && replacement.isOwner == (Role == BoltMigrationRole.Destination)
            && Same(
                BoltNetwork.FindEntity(new BoltNative.NetworkId(_replacementId)),
                replacement),
            "Only the authenticated exact replacement can acquire writer custody.");
        // The first capture is kept; a later call with another object of the same id fails the
        // identity check below.
        _replacementReplica ??= ReplicaHold.Capture(this, replacement, replacement: true);
        Require(
            Same(_replacementReplica.Entity, replacement),
            "Replacement object identity changed.");
        if (!_replacementReplica.Active)
        {
            _replacementReplica.Acquire();
        }
        // After runtime animation preparation the replicator is disabled and the clock may run, so
        // plain Held can be false; runtime-held custody is then accepted.
        Require(
            _replacementReplica.Held()
                || _replacementReplica.RuntimeAnimationWritersHeld(),
            "Replacement writer custody changed.");
    }

    // Reference repair is one ordered participant operation. A source first
    // proves retirement and retires its water owner; the surviving player
    // caches are repaired last.
    private sealed class ReferenceRepair(
        PlayerMigrationAdapter owner,
        IBoltMigrationReferenceRepair caches) : IBoltMigrationReferenceRepair
    {
        /// <summary>
        /// Memoizes the single repair: a later call with a current replacement returns the stored
        /// result and detail instead of repeating native work.
        /// </summary>
        private bool _attempted;
        private BoltMigrationMutationResult _result;
        private string _detail;

        /// <summary>
        /// One ordered repair. The source first proves retirement through its lifecycle for the
        /// retained kernel session, requires the sealed environment and retires source water; every
        /// role then repairs the surviving caches. Success sets _referencesRepaired; any other
        /// outcome marks the owner unconfirmed.
        /// </summary>
        public BoltMigrationMutationResult TryRepair(
            BoltEntity replacement,
            out string detail)
        {
            if (!owner.Enter(out detail))
            {
                return BoltMigrationMutationResult.Rejected;
            }

            try
            {
                Require(
                    owner.ReplacementCurrent(replacement),
                    "Reference repair requires the authenticated exact replacement.");
                if (_attempted)
                {
                    detail = _detail;
                    return _result;
                }

                _attempted = true;
                // Preset to Rejected, so an early return after the attempt flag reports Rejected
                // on every later call.
                _result = BoltMigrationMutationResult.Rejected;
                if (owner.Role == BoltMigrationRole.Source)
                {
                    var session = owner.ReadExactSession();
                    Require(
                        owner.SessionMatches(session),
                        "The exact kernel source session is unavailable for retirement proof.");
                    if (!owner._lifecycle!.TryObserveRetirement(
                        session,
                            out detail))
                    {
                        return Finish(_result, detail);
                    }
                    // Recorded before water retirement; rebind requires both this flag and
                    // repaired references.
                    owner._retirementObserved = true;
                    // Environment is last readable content. No water,
                    // exposure, presentation or player mutation administrator
                    // may run after this returns success.
                    Require(
                        owner._sourceEnvironmentSealed
                            && owner._sourceWater is not null,
                        "Source environment handoff was not sealed before retirement.");
                    // Water retirement failure is treated as Unconfirmed because the retirement
                    // may have partly happened.
                    if (!owner._sourceWater!.TryRetireSource(session, out detail))
                    {
                        owner._unconfirmed = true;
                        return Finish(BoltMigrationMutationResult.Unconfirmed, detail);
                    }
                }

                // Caches are repaired last for every role; its result is passed through, and only
                // Unchanged or Applied counts as repaired.
                var refs = caches.TryRepair(replacement, out detail);
                if (Successful(refs))
                {
                    owner._referencesRepaired = true;
                }
                else
                {
                    owner._unconfirmed = true;
                }
                return Finish(refs, detail);
            }
            catch (Exception exception)
            {
                owner._unconfirmed = true;
                detail = Failure("Player reference repair unconfirmed", exception);
                return Finish(BoltMigrationMutationResult.Unconfirmed, detail);
            }
            finally
            {
                owner.Exit(detail);
            }
        }

        /// <summary>
        /// Records the outcome that later calls replay.
        /// </summary>
        private BoltMigrationMutationResult Finish(
            BoltMigrationMutationResult result,
            string detail)
        {
            _result = result;
            _detail = detail;
            return result;
        }
    }

    /// <summary>
    /// Writer custody for one player replica entity: its setup, Mecanim replicator, remote setup
    /// and Animator, with their instance ids, enabled flags and the Animator's speed. Registering
    /// the setup and replicator pointers makes the Harmony prefixes skip their frames, and a zero
    /// Animator speed freezes its clock.
    /// </summary>
    private sealed class ReplicaHold
    {
        private readonly PlayerMigrationAdapter _owner;
        private readonly CoopPlayerRemoteSetup _remote;
        private readonly BoltNative.Entity _attachment;
        private readonly BoltNative.NetworkState _state;
        private readonly UnityEngine.GameObject _root;
        private readonly RuntimeAnimatorController _controller;
        private readonly int _entityInstance;
        private readonly int _setupInstance;
        private readonly int _replicatorInstance;
        private readonly int _animatorInstance;
        private readonly ulong _id;
        /// <summary>
        /// True for a replacement hold: only a replacement may enter runtime animation mode, and
        /// only an original hold may cancel.
        /// </summary>
        private readonly bool _replacement;
        private readonly bool _setupEnabled;
        private readonly bool _replicatorEnabled;
        private readonly bool _animatorEnabled;
        /// <summary>
        /// Animator speed saved at Acquire; Cancel restores it.
        /// </summary>
        private float _speed;
        /// <summary>
        /// First fault message. Once set, the hold rejects its boundary, stops counting as held and
        /// marks its owner unconfirmed.
        /// </summary>
        private string? _fault;
        /// <summary>
        /// Runtime-mode flags. Writers prepared disables the replicator; clock resumed sets the
        /// Animator to the approved speed; quarantined stops the runtime-held state again. Attempt
        /// flags make each of these one-shot.
        /// </summary>
        private bool _runtimeWritersAttempted;
        private bool _runtimeWritersPrepared;
        private bool _runtimeClockAttempted;
        private bool _runtimeClockResumed;
        private bool _runtimeQuarantined;
        /// <summary>
        /// True between Acquire and ReleaseGates, while both writer pointers are registered in
        /// ReplicaWriters.
        /// </summary>
        internal bool Active { get; private set; }
        internal BoltEntity Entity { get; }
        internal BoltPlayerSetup Setup { get; }
        internal CoopMecanimReplicator Replicator { get; }
        internal Animator Animator { get; }

        /// <summary>
        /// Only stores references and baseline values; Capture validates the entity and components
        /// first.
        /// </summary>
        private ReplicaHold(
            PlayerMigrationAdapter owner,
            BoltEntity entity,
            bool replacement,
            BoltPlayerSetup setup,
            CoopMecanimReplicator replicator,
            CoopPlayerRemoteSetup remote,
            Animator animator)
        {
            _owner = owner;
            Entity = entity;
            _replacement = replacement;
            Setup = setup;
            Replicator = replicator;
            _remote = remote;
            Animator = animator;
            _attachment = entity._entity;
            // The serializer state is kept so Current can detect a serializer swap on the same
            // attachment.
            _state = _attachment.Serializer.TryCast<BoltNative.NetworkState>()!;
            _root = entity.gameObject;
            _controller = animator.runtimeAnimatorController;
            _entityInstance = entity.GetInstanceID();
            _setupInstance = setup.GetInstanceID();
            _replicatorInstance = replicator.GetInstanceID();
            _animatorInstance = animator.GetInstanceID();
            _id = entity.networkId.PackedValue;
            // Enabled flags are baselines; Current requires them unchanged, except the replicator
            // after runtime preparation.
            _setupEnabled = setup.enabled;
            _replicatorEnabled = replicator.enabled;
            _animatorEnabled = animator.enabled;
        }

        /// <summary>
        /// Builds a hold for a player entity that is not the local rig. The entity must contain
        /// exactly one setup, replicator, remote setup and Bolt entity and no local-player movement
        /// or animator controller; the replicator's target Animator must be the remote setup's,
        /// with a controller assigned.
        /// </summary>
        internal static ReplicaHold Capture(
            PlayerMigrationAdapter owner,
            BoltEntity entity,
            bool replacement)
        {
            Require(
                Alive(entity)
                && entity.isAttached
                && entity.prefabId == BoltPrefabs.PlayerNetwork
                && !Same(entity.gameObject, TheForest.Utils.LocalPlayer.GameObject),
                "Replica must not own the retained local rig.");
            Il2CppArrayBase<BoltPlayerSetup> setups = entity.GetComponentsInChildren<BoltPlayerSetup>(
                true);
            Il2CppArrayBase<CoopMecanimReplicator> replicators =
                entity.GetComponentsInChildren<CoopMecanimReplicator>(true);
            Il2CppArrayBase<CoopPlayerRemoteSetup> remotes =
                entity.GetComponentsInChildren<CoopPlayerRemoteSetup>(true);
            // Extra or local writers would keep writing outside this hold, so such an entity is
            // refused.
            Require(
                setups.Length == 1
                    && replicators.Length == 1
                    && remotes.Length == 1
                    && entity.GetComponentsInChildren<BoltEntity>(true).Length == 1
                    && entity.GetComponentsInChildren<FirstPersonCharacter>(true).Length == 0
                    && entity.GetComponentsInChildren<PlayerAnimatorControl>(true).Length == 0,
                "Replica contains extra or local player writers requiring their own lifecycle.");
            var animator = replicators[0].GetTargetAnimator();
            Require(
                Alive(animator)
                    && Same(animator, remotes[0]._playerAnimator)
                    && Alive(animator.runtimeAnimatorController),
                "Replica Animator binding is unavailable.");
            var hold = new ReplicaHold(
                owner,
                entity,
                replacement,
                setups[0],
                replicators[0],
                remotes[0],
                animator);
            // Identity is re-checked right after construction; a change during capture throws.
            Require(hold.Current(), "Replica native identities changed during capture.");
            return hold;
        }

        /// <summary>
        /// Compares every captured identity: entity, attachment, serializer state and type, root
        /// object, Bolt's lookup, component and Animator instance ids, the Animator links and
        /// controller, and enabled flags. After runtime preparation the replicator must be
        /// disabled: a captured true then expects false.
        /// </summary>
        internal bool Current()
        {
            return Alive(Entity)
                && Entity.GetInstanceID() == _entityInstance
                && Entity.isAttached
                && Entity.networkId.PackedValue == _id
                && Same(Entity._entity, _attachment)
                && Live(_attachment)
                && _attachment.IsAttached
                && Same(_attachment.Serializer, _state)
                && (int?)_state.Meta?.TypeId.Value == _owner._request.StateTypeId
                && Same(Entity.gameObject, _root)
                && Same(BoltNetwork.FindEntity(new BoltNative.NetworkId(_id)), Entity)
                && Alive(Setup)
                && Setup.GetInstanceID() == _setupInstance
                && Alive(Replicator)
                && Replicator.GetInstanceID() == _replicatorInstance
                && Alive(Animator)
                && Animator.GetInstanceID() == _animatorInstance
                && Same(Replicator.GetTargetAnimator(), Animator)
                && Same(_remote._playerAnimator, Animator)
                && Same(Animator.runtimeAnimatorController, _controller)
                && Setup.enabled == _setupEnabled
                && Replicator.enabled ==
                    (!_runtimeWritersAttempted && _replicatorEnabled)
                && Animator.enabled == _animatorEnabled;
        }

        /// <summary>
        /// Boundary for holding or admitting a replica. Rejected on a fault, changed identity or
        /// components linked to another entity. Otherwise native initialization and the replica
        /// action boundary must be Ready, the Animator must have no playables, recorder, target
        /// matching, odd layer count or bad speed, and any layer still in transition gives Pending.
        /// </summary>
        internal BoltMigrationAdmission ReadBoundary(out string detail)
        {
            detail = _fault ?? "Replica identity, animator or native setup bindings changed.";
            if (_fault is not null
                || !Current()
                || !Same(Setup.entity, Entity)
                || !Same(Replicator.entity, Entity)
                || !Same(_remote.entity, Entity))
            {
                return BoltMigrationAdmission.Rejected;
            }

            // OnAttachedBeforeEntity registered level events and the process
            // roster entry before this hook. OnAttachedBeforeEntityChildren
            // has just completed the owner/basic-state Animator setup. The
            // Update callback is suppressed and no coroutine/late state path
            // has run; the exact clock and every native writer gate remain held.
            var initialized = PlayerCarrier.ReadNativeInitialization(
                Entity,
                out detail);
            if (initialized != BoltMigrationAdmission.Ready)
            {
                return initialized;
            }
            var boundary = PlayerLifecycle.ReadReplicaActionBoundary(
            Setup,
            Replicator,
                out detail);
            if (boundary != BoltMigrationAdmission.Ready)
            {
                return boundary;
            }
            // Layer count must be between 1 and 32 and speed finite and non-negative; anything
            // else is refused, not waited on.
            if (Animator.hasBoundPlayables
                || Animator.recorderMode != AnimatorRecorderMode.Offline
                || Animator.isMatchingTarget
                || Animator.layerCount is < 1 or > 32
                || !float.IsFinite(Animator.speed)
                || Animator.speed < 0f)
            {
                detail = "Replica Animator has an unsupported playback owner.";
                return BoltMigrationAdmission.Rejected;
            }
            // A transition in progress on any layer can finish on its own, so the result is
            // Pending rather than Rejected.
            for (var layer = 0; layer < Animator.layerCount; layer++)
            {
                if (Animator.IsInTransition(layer))
                {
                    detail = "Replica Animator transition has not settled.";
                    return BoltMigrationAdmission.Pending;
                }
            }
            detail = "Exact replica setup, native continuation boundary and presentation writers admitted; not gameplay coverage.";
            return BoltMigrationAdmission.Ready;
        }

        /// <summary>
        /// One-shot: requires an inactive, current, unfaulted hold with neither writer registered
        /// elsewhere. Saves the Animator speed, registers both writer pointers, marks the hold
        /// active, sets speed to zero and confirms it is held.
        /// </summary>
        internal void Acquire()
        {
            Require(
                !Active && Current() && _fault is null,
                "Replica hold cannot be replayed.");
            // Either pointer already registered means another hold owns that writer; two holds
            // must never share one.
            Require(
                !ReplicaWriters.ContainsKey(Setup.Pointer)
                    && !ReplicaWriters.ContainsKey(Replicator.Pointer),
                "An exact replica writer already belongs to another hold.");
            _speed = Animator.speed;
            Require(float.IsFinite(_speed) && _speed >= 0f, "Replica playback speed is invalid.");

            // Registration makes Harmony prefixes abort writer-frame entries,
            // while the retained startup/runtime bodies remain intact. Clock
            // hold intentionally does not freeze the native animator array.
            ReplicaWriters.Add(Setup.Pointer, this);
            ReplicaWriters.Add(Replicator.Pointer, this);
            // Active is set before the speed write so Owns already answers for hooks that run
            // during it.
            Active = true;
            Animator.speed = 0f;
            Require(Held(), "Replica clock hold was not confirmed.");
        }

        /// <summary>
        /// True for the setup or replicator of an active hold when the instance id still matches,
        /// which excludes a new object at a reused pointer.
        /// </summary>
        internal bool Owns(Component component)
        {
            if (!Active
                || component is null
                || component.Pointer != Setup.Pointer
                    && component.Pointer != Replicator.Pointer)
            {
                return false;
            }
            try
            {
                return component.GetInstanceID() ==
                    (component.Pointer == Setup.Pointer
                        ? _setupInstance
                        : _replicatorInstance);
            }
            catch (Exception)
            {
                // An unreadable identity is treated as owned, so the writer stays blocked, and the
                // hold is faulted.
                Fault("An exact replica writer identity became unreadable; its gate remains held.");
                return true;
            }
        }

        /// <summary>
        /// Held means active, unfaulted, current, and the Animator clock stopped at zero.
        /// </summary>
        internal bool Held() =>
            Active
            && _fault is null
            && Current()
            && Animator.speed == 0f;

        /// <summary>
        /// Replacement-only, one-shot step into runtime mode, outside any hooked native call: the
        /// replica action boundary must be Ready, then the replicator component is disabled while
        /// both writer gates and the stopped clock stay held. A failure faults the hold and
        /// rethrows.
        /// </summary>
        internal void PrepareRuntimeAnimationWriters()
        {
            Require(
                _replacement
                    && !_runtimeWritersAttempted
                    && Held()
                    && RuntimeOwnerCurrent()
                    && !HasActiveReplicaCall
                    && !PlayerPreservation.HasActiveNativeAnimationCall,
                "Only the exact held replacement can prepare its animation writer.");
            Require(
                PlayerLifecycle.ReadReplicaActionBoundary(
                    Setup,
                    Replicator,
                    out var detail) == BoltMigrationAdmission.Ready,
                detail);
            // Set before the write, so Current expects a disabled replicator from here on and a
            // failed preparation cannot be retried.
            _runtimeWritersAttempted = true;
            try
            {
                // Disabling native replication still preserves every object
                // that administration/registration owns. Retain only the
                // replacement's lower level writer clock/Mecanim presentation
                // gates; its ordinary native component endpoints may resume
                // once the complete package is connected at package time.
                Replicator.enabled = false;
                Require(
                    Held()
                    && RuntimeOwnerCurrent(),
                    "Replacement animation writer isolation was not confirmed.");
                _runtimeWritersPrepared = true;
            }
            catch (Exception exception)
            {
                Fault($"Replacement animation writer preparation is unconfirmed: {exception.Message}");
                throw;
            }
        }

        /// <summary>
        /// Runtime-held means prepared and not quarantined, active, unfaulted, still owned by its
        /// adapter, current, replicator disabled, both pointers still mapped to this hold, and the
        /// clock either stopped or resumed by ResumeRuntimeAnimationClock.
        /// </summary>
        internal bool RuntimeAnimationWritersHeld()
        {
            return _replacement
                && _runtimeWritersPrepared
                && !_runtimeQuarantined
                && Active
                && _fault is null
                && RuntimeOwnerCurrent()
                && Current()
                && !Replicator.enabled
                && ReplicaWriters.TryGetValue(Setup.Pointer, out var setupHold)
                && ReferenceEquals(setupHold, this)
                && ReplicaWriters.TryGetValue(Replicator.Pointer, out var counterHold)
                && ReferenceEquals(counterHold, this)
                && (_runtimeClockResumed || Animator.speed == 0f);
        }

        /// <summary>
        /// One-shot: sets the Animator to the approved speed once the replica is runtime-held,
        /// still clock-held, outside native calls and reported ready by PlayerPreservation; the
        /// speed must be finite and non-negative. Afterwards Held is false but runtime-held stays
        /// true. A failure faults the hold and rethrows.
        /// </summary>
        internal void ResumeRuntimeAnimationClock(float approvedSpeed)
        {
            Require(
                !_runtimeClockAttempted
                    && RuntimeAnimationWritersHeld()
                    && Held()
                    && !HasActiveReplicaCall
                    && !PlayerPreservation.HasActiveNativeAnimationCall
                    && float.IsFinite(approvedSpeed)
                    && approvedSpeed >= 0f
                    && PlayerPreservation.RuntimeAnimationClockReady(Replicator),
                "Animation clock resume requires the exact prepared, aggregate-active replacement.");
            // Set before the speed write, so a failed resume is never retried.
            _runtimeClockAttempted = true;

            // Unpause the complete native clock at one oracle boundary before
            // resuming only event receipt/publish. No solver, animator vector,
            // sample or camera seed is changed here.
            try
            {
                Animator.speed = approvedSpeed;
                _runtimeClockResumed = true;
                Require(
                    RuntimeAnimationWritersHeld()
                        && Animator.speed == approvedSpeed,
                    "Replacement animation clock restoration was not confirmed.");
            }
            catch (Exception exception)
            {
                Fault($"Replacement animation clock resume is unconfirmed: {exception.Message}");
                throw;
            }
        }

        /// <summary>
        /// Stops a prepared replacement's animation on retirement, outside native calls on the hook
        /// thread. The quarantine flag is set first, so runtime-held reports false even if the
        /// checks below fail; the Animator must still be under the root with both gates mapped
        /// here, its speed returns to zero and the replicator must stay disabled.
        /// </summary>
        internal void QuarantineRuntimeAnimation()
        {
            try
            {
                Require(
                    _replacement
                        && _runtimeWritersPrepared
                        && Active
                        && Environment.CurrentManagedThreadId ==
                            PlayerMigrationAdapter._replicaThread
                        && !HasActiveReplicaCall
                        && !PlayerPreservation.HasActiveNativeAnimationCall,
                    "Animation quarantine requires the prepared replacement outside native callbacks.");
                _runtimeQuarantined = true;
                Require(
                    Alive(Animator)
                        && Animator.GetInstanceID() == _animatorInstance
                        && Alive(_root)
                        && Animator.transform.IsChildOf(_root.transform)
                        && ReplicaWriters.TryGetValue(Setup.Pointer, out var setupHold)
                        && ReferenceEquals(setupHold, this)
                        && ReplicaWriters.TryGetValue(Replicator.Pointer, out var counterHold)
                        && ReferenceEquals(counterHold, this),
                    "Animation quarantine lost the exact replacement animator or writer gates.");
                if (Animator.speed != 0f)
                {
                    Animator.speed = 0f;
                }
                Require(
                    Animator.speed == 0f
                        && Alive(Replicator)
                        && Replicator.GetInstanceID() == _replicatorInstance
                        && !Replicator.enabled,
                    "Replacement animation quarantine was not confirmed.");
            }
            catch (Exception exception)
            {
                Fault($"Replacement animation quarantine is unconfirmed: {exception.Message}");
                throw;
            }
        }

        /// <summary>
        /// The owning adapter must still be live, unconfirmed-free and on the hook thread, and must
        /// still refer to this hold under the same replacement id; all components must still point
        /// at this entity.
        /// </summary>
        private bool RuntimeOwnerCurrent() =>
            PlayerMigrationAdapter._replicaHooksInstalled
                && Environment.CurrentManagedThreadId ==
                    PlayerMigrationAdapter._replicaThread
                && !_owner._cancelled
                && !_owner._unconfirmed
                && !_owner._factory.IsDisposed
                && _owner._peer.IsCurrent
                && _owner._replacementId == _id
                && ReferenceEquals(_owner._replacementReplica, this)
                && Same(Setup.entity, Entity)
                && Same(Replicator.entity, Entity)
                && Alive(_remote)
                && Same(_remote.entity, Entity);

        /// <summary>
        /// True only when every captured native object is destroyed; pruning relies on this before
        /// forgetting custody.
        /// </summary>
        internal bool NativeTargetsDestroyed() =>
            !Alive(Entity)
                && !Alive(_root)
                && !Alive(Setup)
                && !Alive(Replicator)
                && !Alive(Animator)
                && !Alive(_remote);

        /// <summary>
        /// Keeps the first fault message and marks the owning adapter unconfirmed; the writer gates
        /// stay registered.
        /// </summary>
        internal void Fault(string detail)
        {
            _fault ??= detail;
            _owner.RetainReplicaFailure(detail);
        }

        /// <summary>
        /// Releases an original hold only: unfaulted, current and with the owner's original
        /// current. An inactive hold just returns.
        /// </summary>
        internal void Cancel()
        {
            Require(
                !_replacement && _fault is null && Current() && _owner.OriginalCurrent(),
                "Only this unchanged original replica can release its writer hold.");
            if (!Active)
            {
                return;
            }
            // Speed must be either zero from this hold or the saved value; for example, saved 1.0
            // and found 0.5 means another writer changed it, and the release is refused.
            Require(
                Animator.speed == 0f || Animator.speed == _speed,
                "A foreign writer changed replica playback speed.");
            Animator.speed = _speed;
            Require(
                Current() && Animator.speed == _speed,
                "Original replica clock restoration failed.");
            // Gates are released only after the clock is restored and confirmed.
            ReleaseGates();
        }

        /// <summary>
        /// Unregisters both writers so the Harmony prefixes let their frames run again, then marks
        /// the hold inactive.
        /// </summary>
        internal void ReleaseGates()
        {
            ReplicaWriters.Remove(Setup.Pointer);
            ReplicaWriters.Remove(Replicator.Pointer);
            Active = false;
        }
    }

    /// <summary>
    /// One received replica animation transition, kept exactly as received until the runtime
    /// animation can apply it.
    /// </summary>
    private readonly record struct RetainedAnimationTransition(
        ulong Target,
        int Layer,
        int Hash,
        bool AnyState,
        float NormalizedTime);
    /// <summary>
    /// Queue bound; an enqueue at 4096 entries throws, and the event hook turns that into an
    /// unconfirmed adapter.
    /// </summary>
    private const int MaximumRetainedAnimationTransitions = 4096;
    /// <summary>
    /// Runtime animation state. Preparation and activation are one-shot; dispatch bound records the
    /// LateUpdate subscription; retirement deferred records the temporary retirement subscription;
    /// resume speed is read from the snapshot for the clock resume.
    /// </summary>
    private PlayerPreservation.AnimationRuntimeBinding? _runtimeAnimation;
    private bool _animationPreparationAttempted;
    private bool _animationActivationAttempted;
    private bool _animationDispatchBound;
    private bool _animationWritersPrepared;
    private bool _animationRetirementDeferred;
    private float _animationResumeSpeed;
    private IDisposable? _observerEventRoute;
    /// <summary>
    /// Transitions received for the replacement before and during activation, drained strictly in
    /// arrival order.
    /// </summary>
    private Queue<RetainedAnimationTransition>? _retainedAnimationTransitions;
    private bool _drainingAnimationTransitions;

    /// <summary>
    /// Prefix on the client OnEvent dispatch for remote Mecanim state. Events for ids nobody
    /// expects run normally. For an expected id the original is always skipped: a destination or
    /// off-thread event is dropped, and a sender other than the owner peer's connection is dropped.
    /// A valid event is queued and drained at once if animation is active.
    /// </summary>
    private static bool BeforeReplicaAnimationEvent(
        updateMecanimRemoteState __0,
        bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }
        // With no expected replacement the hook cannot apply, so the original runs untouched.
        if (__0 is null || ExpectedReplicas.Count == 0)
        {
            return true;
        }
        PlayerMigrationAdapter? owner = null;
        try
        {
            var target = __0.GetTargetNetworkIdValue().PackedValue;
            if (!ExpectedReplicas.TryGetValue(target, out owner))
            {
                return true;
            }
            if (Environment.CurrentManagedThreadId != _replicaThread
                || owner.Role == BoltMigrationRole.Destination)
            {
                return false;
            }
            // Only events raised by this adapter's own peer connection, compared by pointer and
            // connection id, are accepted.
            var source = __0.RaisedBy;
            if (source is null
                || source.WasCollected
                || !owner._peer.IsCurrent
                || source.Pointer != owner._peer.ConnectionPointer
                || source.ConnectionId != owner._peer.ConnectionId)
            {
                return false;
            }
            // An event outside the repaired replacement lifetime means the state cannot be
            // trusted, so the adapter is marked unconfirmed.
            if (!owner.AnimationLifetimeCurrent()
                || !owner.ReplacementCurrent(__0.Target))
            {
                owner.RetainUnconfirmed("An animation event reached a replacement outside its exact repaired lifetime.");
                return false;
            }

            // MecanimEvent0 uses the instance-wide callback channel. Its
            // record is scoped to the hashed owner; layer/hash primitives
            // cannot be interpreted without that network identity.
            owner.RetainAnimationTransition(new RetainedAnimationTransition(
                target,
                __0.layer,
                __0.hash,
                __0.anyState,
                __0.normalizedTime));

            // A held replacement owns no invocation epoch. It remains
            // receive-armed, so its committed evaluations are attributed and
            // consumed in arrival order. Once its exact owner has played,
            // accepted transitions drain here before their certified
            // authenticated generations return to the package pump.
            if (owner.AnimationGameplayActive()
                && owner._runtimeAnimation?.IsActive == true
                && !owner._drainingAnimationTransitions
                && !owner.TryDrainAnimationTransitions(out var detail))
            {
                owner.RetainUnconfirmed(detail);
            }
            return false;
        }
        catch (Exception exception)
        {
            // Any exception ends the adapter's animation lifetime; the original still does not
            // run.
            owner?.RetainUnconfirmed(Failure(
                "Replacement animation receive unconfirmed",
                exception));
            return false;
        }
    }

    /// <summary>
    /// Rejects a transition for another target, a zero hash, a negative layer or a non-finite
    /// normalized time, then appends it; a full queue throws.
    /// </summary>
    private void RetainAnimationTransition(RetainedAnimationTransition transition)
    {
        if (transition.Target != _replacementId
            || transition.Hash == 0
            || transition.Layer < 0
            || !float.IsFinite(transition.NormalizedTime))
        {
            throw new InvalidOperationException(
                "The retained animation transition is malformed.");
        }
        // No clock decides when a decision/edge/multi-layer or blend epoch is
        // closed. The oracle commits transitions and accumulates time
        // separately; they are never synthesized or reordered here.
        _retainedAnimationTransitions ??= [];
        if (_retainedAnimationTransitions.Count ==
            MaximumRetainedAnimationTransitions)
        {
            throw new InvalidOperationException(
                "Animation activation backlog exceeded its bound; runtime continuation is unconfirmed.");
        }
        _retainedAnimationTransitions.Enqueue(transition);
    }

    /// <summary>
    /// Applies queued transitions through the active runtime, in arrival order, guarded against
    /// re-entry. The count is taken first, so transitions queued during draining wait for the next
    /// call. A failed application returns false with that transition already removed from the
    /// queue.
    /// </summary>
    private bool TryDrainAnimationTransitions(out string detail)
    {
        detail = "Animation transitions require the exact active replica owner.";
        if (_drainingAnimationTransitions
            || !AnimationGameplayActive()
            || _runtimeAnimation?.IsActive != true)
        {
            return false;
        }
        // Blocks the event hook from starting a nested drain while transitions are being applied.
        _drainingAnimationTransitions = true;
        try
        {
            var count = _retainedAnimationTransitions?.Count ?? 0;
            while (count-- > 0)
            {
                var transition = _retainedAnimationTransitions!.Dequeue();
                if (!Successful(_runtimeAnimation.TryApplyReplicaTransition(
                    transition.Target,
                    transition.Layer,
                    transition.Hash,
                    transition.AnyState,
                    transition.NormalizedTime,
                    instantTransition: false,
                    out detail)))
                {
                    return false;
                }
            }
            detail = "Accepted replica animation transitions drained in arrival order.";
            return true;
        }
        finally
        {
            _drainingAnimationTransitions = false;
        }
    }

    // This deliberately is not User Tick-reserved: the game's first frame host
    // may compose the exact captured global/local input and apply the first
    // observer fact before this final normal native-writer connection.
    private bool TryPrepareRuntimeAnimation(out string detail)
    {
        detail = "Animation requires repaired references and the exact held replacement.";
        if (_runtimeAnimation is not null)
        {
            return _runtimeAnimation.TryValidate(out detail);
        }
        // These checks fail before the attempt flag, so a later call may try again.
        if (_animationPreparationAttempted
            || !AnimationLifetimeCurrent()
            || _replacementReplica?.Held() != true
            || !PlayerPreservation.TryReadAnimationResumeSpeed(
                _snapshot!.AnimationState,
                _plan.OldNetworkId,
                out _animationResumeSpeed,
                out detail))
        {
            return false;
        }
        _animationPreparationAttempted = true;
        try
        {
            // Source and destination oracles need exact context/activation
            // scope. Prepare every replacement evaluator writer before that
            // binding while keeping its shared clock and Animator held.
            _replacementReplica!.PrepareRuntimeAnimationWriters();
            _animationWritersPrepared = true;
            // Lifetime, gameplay and writer-held checks are passed as delegates, so the runtime
            // re-evaluates them itself later.
            var success = Role != BoltMigrationRole.Destination
                ? PlayerPreservation.TryPrepareRuntimeAnimation(
                    _peer,
                    _replacement!,
                    Role == BoltMigrationRole.Observer
                        ? PlayerPreservation.AnimationRuntimeRole.ObserverReplica
                        : PlayerPreservation.AnimationRuntimeRole.SourceReplica,
                    AnimationLifetimeCurrent,
                    AnimationGameplayActive,
                    AnimationWritersHeld,
                    out _runtimeAnimation,
                    out detail)
                : PlayerPreservation.TryPrepareServerAnimation(
                    _bridge!,
                    AnimationWritersHeld,
                    out _runtimeAnimation,
                    out detail);
            if (!success)
            {
                RetainUnconfirmed(detail);
            }
            return success;
        }
        catch (Exception exception)
        {
            detail = Failure("Replacement animation preparation unconfirmed", exception);
            RetainUnconfirmed(detail);
            return false;
        }
    }

    /// <summary>
    /// The animation lifetime lasts while the adapter is on its thread, neither cancelled nor
    /// unconfirmed, with a live factory and current peer, repaired references, a current
    /// replacement and an exact kernel session.
    /// </summary>
    private bool AnimationLifetimeCurrent()
    {
        return Environment.CurrentManagedThreadId == _thread
            && !_cancelled
            && !_unconfirmed
            && !_factory.IsDisposed
            && _peer.IsCurrent
            && _referencesRepaired
            && ReplacementCurrent(_replacement)
            && ReadExactSession() is not null;
    }

    /// <summary>
    /// Writers count as held only inside the animation lifetime and while the replacement hold is
    /// runtime-held.
    /// </summary>
    private bool AnimationWritersHeld() =>
        AnimationLifetimeCurrent()
        && _replacementReplica?.RuntimeAnimationWritersHeld() == true;

    private bool AnimationGameplayActive()
    {
        // Local/server active players are hidden by their transition. Only an
        // observer has a normal visible Player Animator and therefore waits for
        // its exact native activation before creating the single runtime.
        if (!AnimationLifetimeCurrent()
            || ReadExactSession()?.Status != BoltMigrationStatus.Completed)
        {
            return false;
        }
        // A completed session is required for all roles; source and destination also need an
        // active bridge.
        return Role == BoltMigrationRole.Observer
            || (_bridge?.IsGameplayActive ?? false);
    }

    /// <summary>
    /// One-shot activation after aggregate activation; an active runtime is only re-validated. An
    /// observer first binds its event route. The clock is resumed with the snapshot speed, the
    /// runtime activated, queued transitions drained for non-destination roles, and the per-frame
    /// pump subscribed last.
    /// </summary>
    private bool TryActivateRuntimeAnimation(out string detail)
    {
        detail = "Prepared animation cannot precede complete aggregate activation.";
        if (_runtimeAnimation?.IsActive == true)
        {
            return _runtimeAnimation.TryValidate(out detail);
        }
        // These checks fail before the attempt flag, so the call can be repeated until gameplay is
        // active.
        if (_animationActivationAttempted
            || _runtimeAnimation is null
            || !AnimationGameplayActive())
        {
            return false;
        }
        _animationActivationAttempted = true;
        try
        {
            if (Role == BoltMigrationRole.Observer
                && !PlayerEventRouting.TryBindObserver(
                    _peer,
                    ReadExactSession(),
                    out _observerEventRoute,
                    out detail))
            {
                RetainUnconfirmed(detail);
                return false;
            }
            // Preparation proved identity, not accepted authority. Unpause the
            // exact predictor/interpolator clock immediately before this
            // activation boundary; late attachment work has already run its
            // own conservative/after-gap checks without losing protection.
            _replacementReplica!.ResumeRuntimeAnimationClock(_animationResumeSpeed);
            // Cleared once the clock is resumed, so HeldAnimatorResumeSpeed reports null from here
            // on.
            _animatorHeld = false;
            if (!_runtimeAnimation.TryActivate(out detail))
            {
                RetainUnconfirmed(detail);
                return false;
            }
            // All native transition sources remained sealed until authority.
            // Evaluate the queued authenticated generations now, before the
            // resumed replica states publish the same connect epoch.
            if (Role != BoltMigrationRole.Destination
                && !TryDrainAnimationTransitions(out detail))
            {
                RetainUnconfirmed(detail);
                return false;
            }
            // GlobalEvents is a separate typed managed-event channel, distinct
            // from the native Harmony hooks. No game update/event/lifecycle
            // subscribers or native callbacks are hooked, wrapped, or
            // suppressed here.
            GlobalEvents.OnLateUpdate.Subscribe(
                (LemonAction)PumpRuntimeAnimation,
                Priority.Last);
            // Recorded so RetireRuntimeAnimation unsubscribes exactly once.
            _animationDispatchBound = true;
            detail = "Replacement animation activated with exclusive native publication and application.";
            return true;
        }
        catch (Exception exception)
        {
            detail = Failure("Replacement animation activation unconfirmed", exception);
            RetainUnconfirmed(detail);
            return false;
        }
    }

    /// <summary>
    /// Per-frame runtime pump after LateUpdate, once per frame. It drains transitions for
    /// non-destination roles, pumps armour except for observers, then life: the destination's
    /// server boundary and water, or the source's life route. Stat projection runs only when life
    /// allows locomotion, then the cart exit, then the runtime publishes or applies state. Any
    /// failure ends the lifetime.
    /// </summary>
    private void PumpRuntimeAnimation()
    {
        try
        {
            if (_animationFrame == Time.frameCount)
            {
                return;
            }
            _animationFrame = Time.frameCount;
            // Losing the lifetime here retires animation and the bridge through RetainUnconfirmed.
            if (!AnimationGameplayActive())
            {
                RetainUnconfirmed("Animation lost its exact completed player lifetime.");
                return;
            }
            if (Role != BoltMigrationRole.Destination
                && !TryDrainAnimationTransitions(out var transitionDetail))
            {
                RetainUnconfirmed(transitionDetail);
                return;
            }
            if (Role != BoltMigrationRole.Observer
                && (_armourRoute is null || !_armourRoute.TryPump(out _)))
            {
                RetainUnconfirmed(_armourRoute?.FailureReason
                    ?? "The prepared armour route is unavailable.");
                return;
            }
            // Only the exact movement owner converts one consumed fact into a
            // cadenced evaluation. An observer never creates a source/movement
            // sampler for an equivalent replica view.
            var lifeAllowsLocomotion = Role != BoltMigrationRole.Observer;
            if (Role == BoltMigrationRole.Destination)
            {
                if (_serverLife is null || _waterPresentation is null)
                {
                    RetainUnconfirmed("The complete server life/water owners are unavailable.");
                    return;
                }
                var life = _serverLife.TryPumpServerBoundary(out var lifeDetail);
                if (life == PlayerLifeBoundaryResult.Faulted)
                {
                    RetainUnconfirmed(lifeDetail);
                    return;
                }
                // Only a Settled life boundary lets stat projection run; any other non-faulted
                // result skips it this frame but state is still published.
                lifeAllowsLocomotion = life == PlayerLifeBoundaryResult.Settled;
                if (!_waterPresentation.TryPump(out var waterDetail))
                {
                    RetainUnconfirmed(waterDetail);
                    return;
                }
            }
            else if (Role == BoltMigrationRole.Source
                // An observer/replica has no retained life owner. Probing the
                // prepared source is now the single exact cue-capable route.
                && (_lifeRoute is null || !_lifeRoute.TryPump(out _)))
            {
                RetainUnconfirmed(_lifeRoute?.FailureReason ?? "The source life route is unavailable.");
                return;
            }
            // The migrated-life cue/action-latch proof still completes before
            // old pending drop or dependent stat reactions. Detailed
            // ownership transfers remain the explicit exceptions below.
            if (lifeAllowsLocomotion
                && (_statProjection is null
                    || !_statProjection.TryPump(out _)))
            {
                RetainUnconfirmed(_statProjection?.FailureReason
                    ?? "The prepared stat stream is unavailable.");
                return;
            }
            if (Role == BoltMigrationRole.Destination)
            {
                // Only the unconfirmed flag matters here; a false return just means no exit was
                // pumped.
                TryPumpServerCartPassengerExit(out var passengerExitDetail);
                if (_unconfirmed)
                {
                    RetainUnconfirmed(passengerExitDetail);
                    return;
                }
            }
            // The destination publishes its own evaluated state; source and observer apply the
            // replica state.
            var success = Role == BoltMigrationRole.Destination
                ? _runtimeAnimation!.TryPublishEvaluatedState(out var detail)
                : _runtimeAnimation!.TryApplyReplicaState(out detail);
            if (!Successful(success))
            {
                RetainUnconfirmed(detail);
            }
        }
        catch (Exception exception)
        {
            RetainUnconfirmed(Failure("Replacement animation update unconfirmed", exception));
        }
    }

    /// <summary>
    /// Retires runtime animation, possibly over several frames. The observer route and pump are
    /// removed at once. While a hooked native call is active or the runtime cannot be disposed, it
    /// subscribes itself to LateUpdate once and retries each frame. Then the clock is quarantined
    /// and the runtime disposed, with failures appended to Detail instead of thrown.
    /// </summary>
    private void RetireRuntimeAnimation()
    {
        _observerEventRoute?.Dispose();
        _observerEventRoute = null;
        // Unsubscribed only when bound, so the pump handler is removed exactly once.
        if (_animationDispatchBound)
        {
            GlobalEvents.OnLateUpdate.Unsubscribe(
                (LemonAction)PumpRuntimeAnimation);
            _animationDispatchBound = false;
        }
        // Disposing inside a native animation call would pull state from under a running writer,
        // so retirement waits.
        if (HasActiveReplicaCall
            || PlayerPreservation.HasActiveNativeAnimationCall
            || _runtimeAnimation?.CanDispose == false)
        {
            if (!_animationRetirementDeferred)
            {
                // Native release and renderer teardown are infrequent. This
                // short-lived typed subscriber confines handle polling to
                // that unwind path, not a steady per-frame observation hook.
                GlobalEvents.OnLateUpdate.Subscribe(
                    (LemonAction)RetireRuntimeAnimation,
                    Priority.Last);
                _animationRetirementDeferred = true;
            }
            return;
        }
        // The retry subscription is removed once retirement can proceed.
        if (_animationRetirementDeferred)
        {
            GlobalEvents.OnLateUpdate.Unsubscribe(
                (LemonAction)RetireRuntimeAnimation);
            _animationRetirementDeferred = false;
        }

        // Quarantine the animator clock while its native setup and
        // authenticated component still identify the exact replica. Endpoint
        // disposal follows even when the quarantine is unconfirmed.
        try
        {
            // Only a hold whose writers were prepared can be quarantined; disposal runs in the
            // finally block even when quarantine throws.
            if (_animationWritersPrepared)
            {
                _replacementReplica?.QuarantineRuntimeAnimation();
            }
        }
        catch (Exception exception)
        {
            Detail = $"{Detail} Animation clock quarantine unconfirmed ({exception.GetType().Name}).";
        }
        finally
        {
            try
            {
                _runtimeAnimation?.Dispose();
                _runtimeAnimation = null;
            }
            catch (Exception exception)
            {
                Detail = $"{Detail} Animation endpoint disposal unconfirmed ({exception.GetType().Name}).";
            }
        }
    }
}
