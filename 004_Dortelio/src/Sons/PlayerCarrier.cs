/*
 * Wraps a server-owned Bolt player entity that replaces a departed player's body and keeps it
 * held: body kinematic and non-colliding, animator frozen, owner animation publication suppressed.
 * A caller advances it through TryPrepare, TryPrepareServerStats, survival restoration and bridge
 * binding while the bridge is not yet gameplay-active, then TryActivatePhysics and
 * TryResumePresentation. Each step re-proves identity through Current or ReadReadiness, and a
 * failure records FailureReason and re-holds physics and stat receivers. Static tables keyed by
 * native pointers map entities, stat receivers and armour Start observations to their carrier; the
 * Harmony hooks consult them and use instance IDs to reject reused addresses. Install patches
 * native methods once, on one thread, and every instance member must run on the thread that built
 * the carrier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections;
using Dortelio.Loader;
using Sons;
using Sons.Input;
using Sons.Multiplayer;
using Sons.Multiplayer.Client;
using Sons.StatSystem;
using Sons.Weapon;
using Sons.Wearable.Armour;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// A replacement carrier that is native and remote but still held kinematic
/// with exclusive local actor ownership.
/// </summary>
public sealed class PlayerCarrier : IDisposable
{
    // Maintains each prepared carrier's native stat-object ownership,
    // exclusive receiver bindings, capacity chain and disable-invariant hold.
    private readonly int _thread = Environment.CurrentManagedThreadId;

    // Presentation stays held until it is explicitly resumed.
    private bool _presentationHeld = true;

    /// <summary>
    /// Private so only TryPrepare, after qualifying the entity, can build a carrier. Captures
    /// identity handles once; Current and IsCurrentForMotor later compare live values against them,
    /// so a swapped attachment, serializer, state or animator revokes the carrier.
    /// </summary>
    private PlayerCarrier(
        BoltEntity entity,
        PlayerCarrierProfile profile,
        BoltPlayerSetup setup,
        CoopPlayerRemoteSetup remote,
        CoopMecanimReplicator replicator)
    {
        _entity = entity;
        _root = entity.gameObject;
        _attachment = entity._entity;
        // Kept as a raw pointer so later checks detect a replaced serializer by address.
        _serializerPointer = _attachment.Serializer.Pointer;
        _state = entity.GetState<IPlayerState>();
        _setup = setup;
        _remote = remote;
        _replicator = replicator;
        // The animator the replicator drives; PreparePhysics freezes it and
        // ServerStatsBindingsCurrent requires the stat receiver's animator to be this same object.
        _animator = replicator.GetTargetAnimator();
        // Instance ID and packed network ID together detect a different entity now living at the
        // same native address.
        _instance = entity.GetInstanceID();
        _networkId = entity.networkId.PackedValue;
        Profile = profile;
    }

    private readonly BoltEntity _entity;
    private readonly GameObject _root;
    private readonly Entity _attachment;
    private readonly IntPtr _serializerPointer;
    private readonly IPlayerState _state;
    private readonly BoltPlayerSetup _setup;
    private readonly CoopPlayerRemoteSetup _remote;
    private readonly CoopMecanimReplicator _replicator;
    private readonly Animator _animator;
    private readonly int _instance;
    private readonly ulong _networkId;
    /// <summary>
    /// Set at most once by TryBindPrepared; its Retired event disposes this carrier.
    /// </summary>
    private PlayerBridge? _bridge;
    /// <summary>
    /// Created only when the profile carries a material; Dispose destroys it.
    /// </summary>
    private PhysicMaterial? _material;
    /// <summary>
    /// Child object created only when the captured capsule is offset or rotated from the root.
    /// </summary>
    private GameObject? _collisionRoot;
    /// <summary>
    /// True only when PreparePhysics added the component itself, so Dispose destroys only what this
    /// carrier created and leaves prefab components in place.
    /// </summary>
    private bool _ownsBody;
    private bool _ownsCapsule;
    private bool _ownsContacts;
    /// <summary>
    /// Set once by Dispose and never cleared.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set only after PreparePhysics completes in TryPrepare; ReadReadiness rejects until then.
    /// </summary>
    private bool _prepared;
    /// <summary>
    /// True only between a confirmed TryActivatePhysics and the next HoldPhysics.
    /// </summary>
    private bool _physicsActive;
    // Native server stat receivers created beneath this exact carrier root.
    // They are disabled until publication is admitted and remain held during
    // remote presentation handoff. Their exact handles and captured manager
    // gate every poll, teardown and native lifecycle continuation; nothing
    // else in PlayerStats is redefined.
    private PlayerStats? _serverStats;
    /// <summary>
    /// Vitals receiver paired with _serverStats, captured by its Awake prefix.
    /// </summary>
    private Vitals? _serverVitals;
    private StatsManager? _serverStatsManager;
    /// <summary>
    /// The nine Vitals statistics captured in fixed order during initialization; ServerStatsCurrent
    /// compares them by index.
    /// </summary>
    private Stat[]? _serverVitalStats;
    /// <summary>
    /// Instance IDs recorded at Awake; owner lookups and HoldServerStats act only while the live
    /// object still reports them.
    /// </summary>
    private int _serverStatsInstance;
    private int _serverVitalsInstance;
    /// <summary>
    /// Incremented by the Awake prefixes; exactly one is required, and a second Awake also sets
    /// FailureReason.
    /// </summary>
    private int _statsAwakeCount;
    private int _vitalsAwakeCount;
    /// <summary>
    /// One-shot: set before any receiver is added, so even a failed preparation cannot be retried.
    /// </summary>
    private bool _statsPreparationAttempted;
    /// <summary>
    /// Open only around ValidateStats and InitializeStats; the initialization prefix lets the
    /// originals run for an owned Vitals only inside this window.
    /// </summary>
    private bool _initializingServerVitals;
    /// <summary>
    /// Set only by the InitializeStats postfix when the original ran inside the window.
    /// </summary>
    private bool _serverVitalsInitialized;
    /// <summary>
    /// One-shot restore flag, set before the snapshot is applied so a failure is terminal.
    /// </summary>
    private bool _survivalRestoreAttempted;
    /// <summary>
    /// True while TryRestoreSurvival runs; TryBindPrepared refuses during it.
    /// </summary>
    private bool _restoringSurvival;
    /// <summary>
    /// Set only after a fully verified restore; Dispose clears it.
    /// </summary>
    private bool _survivalRestored;
    // Immutable source-derived values retained after a complete approved
    // restoration. They are not native state.
    private PlayerSurvivalSnapshot? _survivalSnapshot;
    // At most one authority dynamics owner may hold this physics instance.
    private PlayerAuthorityDynamics? _authorityDynamics;

    /// <summary>
    /// Captured source settings that PreparePhysics applies and PreparedProfileMatches re-checks.
    /// </summary>
    public PlayerCarrierProfile Profile { get; }
    public BoltEntity Entity => _entity;
    internal BoltPlayerSetup Setup => _setup;
    /// <summary>
    /// Either the prefab's single root Rigidbody or one PreparePhysics added.
    /// </summary>
    public Rigidbody? Body { get; private set; }
    public CapsuleCollider? PrimaryCollider { get; private set; }
    public RigidBodyCollisionFlags? Contacts { get; private set; }
    public bool IsDisposed => _disposed;
    /// <summary>
    /// Disposal hides an active flag that was never cleared.
    /// </summary>
    public bool IsPhysicsActive => !_disposed && _physicsActive;
    /// <summary>
    /// Any recorded failure hides a completed restore.
    /// </summary>
    public bool IsSurvivalRestored => !_disposed && FailureReason == null &&
                                      _survivalRestored;
    // Invariant: only a live, current, non-failed survival restoration exposes
    // its immutable source snapshot. Callers cannot infer this from bridge or
    // animation state, and no later failure retains a stale value here.
    public PlayerSurvivalSnapshot? RestoredSurvival =>
        IsSurvivalRestored ? _survivalSnapshot : null;

    /// <summary>
    /// Once non-null, ReadReadiness, ServerStatsCurrent, IsCurrentForMotor and the owner publisher
    /// hook all reject; nothing here clears it.
    /// </summary>
    public string? FailureReason { get; private set; }

    /// <summary>
    /// Prepares this exact carrier's own isolated stat receivers without
    /// reading or writing any survival state.
    /// </summary>
    /// <param name="serverStats">
    /// The sole prepared receiver whose initialization may occur until held
    /// publication is activated.
    /// </param>
    /// <param name="detail">Bounded inspection or failure detail.</param>
    /// <returns>
    /// True only when this carrier exclusively owns one disabled receiver.
    /// Failure disables all receivers and suppresses activation.
    /// </returns>
    public bool TryPrepareServerStats(out PlayerStats? serverStats,
        out string detail)
    {
        // Output stays null on every path except the final success.
        serverStats = null;
        // Default reason returned when an early guard fails.
        detail = "An initialized, held carrier with no existing stat receivers is required.";
        // The guard short-circuits: an earlier failing check keeps the default detail, while
        // reaching ReadReadiness replaces it with that method's reason. A non-null
        // PreparingServerStats means another preparation is already running on this thread.
        if (Environment.CurrentManagedThreadId != _thread ||
            _statsPreparationAttempted ||
            _physicsActive ||
            !_presentationHeld ||
            PreparingServerStats != null ||
            ReadReadiness(out detail) != BoltMigrationAdmission.Ready)
        {
            return false;
        }

        try
        {
            // Unity runs Awake when a component is added to an active object; on an inactive root
            // the Awake prefixes would not fire, and the count checks below would fail.
            if (!_root.activeInHierarchy)
            {
                detail = "The carrier root must be active so native Awake isolation can be observed synchronously.";
                return false;
            }
            // Receivers whose native Awake already ran cannot be isolated afterwards, so any
            // existing PlayerStats, Vitals or setup binding refuses preparation.
            if (_entity.GetComponentsInChildren<PlayerStats>(true).Length != 0 ||
                _entity.GetComponentsInChildren<Vitals>(true).Length != 0 ||
                _setup._playerStats != null)
            {
                detail = "Pre-existing native stat receivers cannot be adopted after their lifecycle has run.";
                return false;
            }
            // Drops stale owner entries first, because the Add calls in the Awake prefixes throw
            // on a native address still registered to a destroyed receiver.
            PruneServerStatOwners();
            // Marked before any component exists, so a thrown step below still blocks a second
            // attempt.
            _statsPreparationAttempted = true;
            // Thread-static marker the Awake prefixes use to bind new receivers on this root to
            // this carrier.
            PreparingServerStats = this;
            try
            {
                // Prefix interception suppresses each receiver's Awake and
                // records it; any failure makes this descriptor permanently
                // non-active.
                var vitals = _root.AddComponent<Vitals>();
                // Normally the Vitals Awake prefix has already captured the component and this
                // branch is skipped. Otherwise the component is still registered so teardown can
                // find it, and the count check below throws.
                if (_serverVitals == null && Alive(vitals))
                {
                    _serverVitals = vitals;
                    _serverVitalsInstance = vitals.GetInstanceID();
                    ServerVitalsOwners.Add(vitals.Pointer, this);
                }
                // Disabled at once; ServerStatsBindingsCurrent requires both receivers to stay
                // disabled.
                if (Alive(vitals)) vitals.enabled = false;
                // Proves the prefix captured exactly this component and saw one Awake; a count of
                // 0 (no interception) or 2 (repeat Awake) fails.
                if (!Same(vitals, _serverVitals) || _vitalsAwakeCount != 1)
                {
                    throw new InvalidOperationException(
                        "Carrier Vitals Awake isolation was not observed.");
                }

                // Same capture, disable and verify sequence for PlayerStats.
                var stats = _root.AddComponent<PlayerStats>();
                if (_serverStats == null && Alive(stats))
                {
                    _serverStats = stats;
                    _serverStatsInstance = stats.GetInstanceID();
                    ServerStatsOwners.Add(stats.Pointer, this);
                }
                if (Alive(stats)) stats.enabled = false;
                if (!Same(stats, _serverStats) || _statsAwakeCount != 1)
                {
                    throw new InvalidOperationException(
                        "Carrier PlayerStats Awake isolation was not observed.");
                }
            }
            finally
            {
                // Cleared in finally so a thrown check cannot leave later Awakes on this root
                // being captured.
                PreparingServerStats = null;
            }
            // The object-reference bindings the suppressed PlayerStats.Awake
            // would otherwise have set, bound to this carrier.
            _serverStats!._vitals = _serverVitals;
            _serverStats._playerEntityCache = _entity;
            _serverStats._playerStateCache = _state;
            _serverStats._animator = _animator;
            _serverStats._armourSystem = _setup._armourSystem;
            // The native setup now points at the carrier's receiver; Dispose clears this only
            // while it still does.
            _setup._playerStats = _serverStats;

            // The Vitals constructor creates the manager; its suppressed
            // Awake performed no statistic initialization.
            _serverStatsManager = _serverVitals!._statsManager;
            // A missing or collected manager fails preparation before any statistic is touched.
            if (_serverStatsManager == null || _serverStatsManager.WasCollected)
            {
                throw new InvalidOperationException(
                    "The carrier Vitals constructor did not create a stat manager.");
            }

            // Opens the window the initialization prefix checks; it is closed in finally even if a
            // call throws.
            _initializingServerVitals = true;
            try
            {
                _serverVitals.ValidateStats();
                // Fixed order Health, Sickness, Stamina, Vitality, Hydration, Fullness, Rested,
                // Strength, Temperature; ServerStatsCurrent's index switch maps indices 0 to 8 to
                // the same fields.
                _serverVitalStats = [_serverVitals.Health,
                    _serverVitals.Sickness,
                    _serverVitals.Stamina,
                    _serverVitals.Vitality,
                    _serverVitals.Hydration,
                    _serverVitals.Fullness,
                    _serverVitals.Rested,
                    _serverVitals.Strength,
                    _serverVitals.Temperature];
                _serverVitals.InitializeStats();
            }
            finally
            {
                _initializingServerVitals = false;
            }

            // _serverVitalsInitialized is true only if the InitializeStats postfix saw an original
            // run inside the window; the full currency check then confirms the manager and all
            // nine stats.
            if (!_serverVitalsInitialized || !ServerStatsCurrent())
            {
                throw new InvalidOperationException(
                    "Carrier stat initialization or exclusive receiver binding was not confirmed.");
            }
            serverStats = _serverStats;
            detail = "Actor-local native stat receivers initialized and held; approved source state restoration is still required.";
            return true;
        }
        catch (Exception exception)
        {
            // InvalidOperationException messages raised above pass through; any other exception is
            // reduced to its type name.
            var failure = exception is InvalidOperationException
                ? exception.Message
                : "Carrier stat preparation failed (" +
                  exception.GetType().Name + ").";
            detail = failure;
            FailureReason = failure;
            // The failure is terminal: receivers and physics are re-held, and if that throws too,
            // the reason is extended rather than replaced.
            try
            {
                HoldServerStats();
                HoldPhysics();
            }
            catch (Exception shutdown)
            {
                // Updates both the returned detail and FailureReason with the extended text.
                FailureReason = detail += " Carrier hold unconfirmed (" +
                                           shutdown.GetType().Name + ").";
            }
            return false;
        }
    }

    /// <summary>
    /// Re-proves the exact current carrier and each registered actor-local
    /// native stat descriptor without waiting for a Unity update callback.
    /// </summary>
    public bool TryReadServerStats(out PlayerStats? serverStats)
    {
        // Gives out the receiver only while every stat binding re-proves current; a native access
        // exception becomes false.
        serverStats = null;
        if (Environment.CurrentManagedThreadId != _thread) return false;
        try
        {
            if (!ServerStatsCurrent()) return false;
            serverStats = _serverStats!;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Additionally requires a completed survival restore; the flag is checked first, so nothing is
    /// inspected before restoration.
    /// </summary>
    public bool TryReadRestoredServerStats(out PlayerStats? serverStats)
    {
        serverStats = null;
        // Dispose clears _survivalRestored, so a disposed carrier returns false here.
        return _survivalRestored && TryReadServerStats(out serverStats);
    }

    /// <summary>
    /// Restores an approved immutable save-file snapshot into this exact,
    /// prepared carrier while its native writers remain held.
    /// </summary>
    public bool TryRestoreSurvival(PlayerSurvivalSnapshot snapshot,
                                    Func<PlayerCarrier,
                                        PlayerSurvivalSnapshot, bool> approval,
                                    out string detail)
    {
        // Default reason for a failing guard.
        detail = "Survival restoration requires an approved source snapshot and held initialized receivers.";
        // The snapshot must come from the same source network ID, prefab and state type as the
        // profile; a bridge already in gameplay, a repeat attempt or active physics blocks
        // restoration.
        if (Environment.CurrentManagedThreadId != _thread ||
            _disposed ||
            _survivalRestoreAttempted ||
            _physicsActive ||
            !_presentationHeld ||
            snapshot == null ||
            approval == null ||
            snapshot.SourceNetworkId != Profile.SourceNetworkId ||
            snapshot.PrefabId != Profile.PrefabId ||
            snapshot.StateTypeId != Profile.StateTypeId ||
            (_bridge?.IsGameplayActive ?? false))
        {
            return false;
        }

        // Captured by RestoreApproval; only a true value here after the restore counts as
        // approval.
        var approved = false;

        // Passed to the snapshot as its approval gate. It answers true at most once, and re-checks
        // carrier, stat and hold state both before and after the caller's approval, because that
        // callback can run arbitrary code.
        bool RestoreApproval(PlayerCarrier target, PlayerSurvivalSnapshot source)
        {
            if (approved || !ReferenceEquals(target, this) ||
                !ReferenceEquals(source, snapshot) ||
                !Current() || !ServerStatsCurrent() || !PhysicsHeld() ||
                !_presentationHeld || (_bridge?.IsGameplayActive ?? false))
            {
                return false;
            }
            // The caller's decision alone is not enough; the state is re-proved before approved
            // becomes true.
            if (!approval(this, snapshot)) return false;
            // Also confirms the physics settings still match the captured profile.
            approved = Current() && ServerStatsCurrent() && PhysicsHeld() &&
                       PreparedProfileMatches() && _presentationHeld &&
                       !(_bridge?.IsGameplayActive ?? false);
            return approved;
        }

        try
        {
            // Readiness may stop at Pending or Rejected; either leaves the restore unattempted and
            // retryable.
            if (ReadReadiness(out detail) != BoltMigrationAdmission.Ready ||
                !ServerStatsCurrent())
            {
                detail = "The carrier's prepared native receivers are unavailable or no longer held.";
                return false;
            }
            // The snapshot is a caller-owned immutable allocation. Retaining
            // it avoids a second ambiguous parse; a failed transaction is
            // terminal below and is never retried with an unverified state.
            _survivalRestoreAttempted = true;
            // Blocks TryBindPrepared while the snapshot writes into the receivers.
            _restoringSurvival = true;
            // TryRestoreApproved receives the approval gate; a success that never asked it leaves
            // approved false and the check below throws.
            if (!snapshot.TryRestoreApproved(this, RestoreApproval, out detail, null))
            {
                throw new InvalidOperationException(
                    detail ?? "Approved survival restoration was not confirmed.");
            }
            // Re-proves everything after the writes; a change of identity, bindings, hold or
            // profile during restoration fails the whole transaction.
            if (!approved || !Current() || !ServerStatsCurrent() ||
                !PhysicsHeld() || !PreparedProfileMatches() ||
                !_presentationHeld || (_bridge?.IsGameplayActive ?? false))
            {
                throw new InvalidOperationException(
                    "Carrier identity or writer hold changed during survival restoration.");
            }
            // The snapshot is exposed through RestoredSurvival only while IsSurvivalRestored
            // holds.
            _survivalSnapshot = snapshot;
            _survivalRestored = true;
            detail = "Approved source survival state restored to this exact carrier; native writers remain held.";
            return true;
        }
        catch (Exception exception)
        {
            var failure = exception is InvalidOperationException
                ? exception.Message
                : "Carrier survival restoration failed (" +
                  exception.GetType().Name + ").";
            detail = failure;
            FailureReason = failure;
            try
            {
                // Physics and stat receivers are held again, with the same extension of the reason
                // if holding throws.
                HoldPhysics();
                HoldServerStats();
            }
            catch (Exception shutdown)
            {
                FailureReason = detail += " Carrier hold unconfirmed (" +
                                           shutdown.GetType().Name + ").";
            }
            return false;
        }
        finally
        {
            // Always cleared, so a failed restore does not keep TryBindPrepared blocked.
            _restoringSurvival = false;
        }
    }

    /// <summary>
    /// Full currency check for the stat receivers: the carrier is current and not failed,
    /// initialization completed, the receiver bindings hold, and the Vitals still uses the captured
    /// manager with nine captured stats.
    /// </summary>
    bool ServerStatsCurrent()
    {
        if (!Current() || FailureReason != null || !_serverVitalsInitialized ||
            !ServerStatsBindingsCurrent() || _serverStatsManager == null ||
            _serverStatsManager.WasCollected ||
            _serverVitals!._statsManager?.Pointer != _serverStatsManager.Pointer ||
            _serverVitalStats == null || _serverVitalStats.Length != 9)
        {
            return false;
        }
        // Every Vitals statistic is governed by this same captured manager;
        // exact references prevent another native or mod stat from
        // substituting for this player's private state.
        var stats = _serverStatsManager._stats;
        // The manager's list must contain exactly nine entries, one per captured statistic.
        if (stats == null || stats.WasCollected ||
            stats.Count != _serverVitalStats.Length)
        {
            return false;
        }
        // For each index, the live Vitals field must be the captured stat, and that stat must
        // appear exactly once in the manager list. For index 4, _hydration must equal the captured
        // Hydration, and a count of 0 (removed) or 2 (duplicated) rejects.
        for (var i = 0; i < _serverVitalStats.Length; i++)
        {
            Stat expected = i switch
            {
                0 => _serverVitals._health,
                1 => _serverVitals._sickness,
                2 => _serverVitals._stamina,
                3 => _serverVitals._vitality,
                4 => _serverVitals._hydration,
                5 => _serverVitals._fullness,
                6 => _serverVitals._rested,
                7 => _serverVitals._strength,
                _ => _serverVitals._temperature
            };
            var current = expected;
            var captured = _serverVitalStats[i];
            if (captured == null || captured.WasCollected ||
                current == null || current.WasCollected ||
                current.Pointer != captured.Pointer)
            {
                return false;
            }
            var references = 0;
            for (var r = 0; r < stats.Count; r++)
            {
                if (stats[r] != null && !stats[r].WasCollected &&
                    stats[r].Pointer == captured.Pointer)
                {
                    references++;
                }
            }
            // A missing or duplicated entry rejects the whole set.
            if (references != 1) return false;
        }
        return true;
    }

    /// <summary>
    /// Binding check that does not touch the manager. It requires Awake counts of one, both
    /// receivers alive, disabled and with their recorded instance IDs, both on the carrier root,
    /// and wired to this carrier's entity, state, animator and armour. They must not be the local
    /// player's Stats or Vitals, and both owner tables must map them to this carrier.
    /// IsCurrentForMotor uses it alone; ServerStatsCurrent adds the manager checks.
    /// </summary>
    bool ServerStatsBindingsCurrent()
    {
        // A native disable or destroy path can outlive activation. A
        // collected or reparented descriptor revokes the carrier before its
        // old handle is otherwise inspected.
        if (_statsAwakeCount != 1 || _vitalsAwakeCount != 1 ||
            !Alive(_serverStats!) || !Alive(_serverVitals!) ||
            _serverStats!.enabled ||
            _serverVitals!.enabled ||
            _serverStats.GetInstanceID() != _serverStatsInstance ||
            _serverVitals.GetInstanceID() != _serverVitalsInstance ||
            !Same(_serverStats.gameObject, _root) ||
            !Same(_serverVitals.gameObject, _root) ||
            !Same(_serverStats._vitals, _serverVitals) ||
            !Same(_setup._playerStats, _serverStats) ||
            !Same(_serverStats._playerEntityCache, _entity) ||
            _serverStats._playerStateCache?.Pointer != _state.Pointer ||
            !Same(_serverStats._animator, _animator) ||
            !Same(_serverStats._armourSystem, _setup._armourSystem) ||
            Same(_serverStats, TheForest.Utils.LocalPlayer.Stats) ||
            Same(_serverVitals, TheForest.Utils.LocalPlayer.Vitals) ||
            !ServerStatsOwners.TryGetValue(_serverStats.Pointer, out var ownerByStats) ||
            !ReferenceEquals(ownerByStats, this) ||
            !ServerVitalsOwners.TryGetValue(_serverVitals.Pointer, out var ownerByVitals) ||
            !ReferenceEquals(ownerByVitals, this))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Disables each receiver and cancels its Invoke calls and coroutines, acting only while the
    /// object is alive and still reports the instance ID recorded at Awake. Before preparation both
    /// fields are null, and Alive skips them.
    /// </summary>
    void HoldServerStats()
    {
        if (Alive(_serverStats!) && _serverStats!.GetInstanceID() == _serverStatsInstance)
        {
            _serverStats.enabled = false;
            _serverStats.CancelInvoke();
            _serverStats.StopAllCoroutines();
        }
        if (Alive(_serverVitals!) && _serverVitals!.GetInstanceID() == _serverVitalsInstance)
        {
            _serverVitals.enabled = false;
            _serverVitals.CancelInvoke();
            _serverVitals.StopAllCoroutines();
        }
    }

    /// <summary>
    /// Decides whether the carrier may be driven, under the rules of its current mode; any
    /// exception from native access yields false.
    /// </summary>
    internal bool IsCurrentForMotor
    {
        get
        {
            // Cheap rejections first: disposed, unprepared, failed, hooks missing, wrong thread or
            // no player roles.
            if (_disposed || !_prepared || FailureReason != null ||
                !HooksAvailable ||
                Environment.CurrentManagedThreadId != _thread ||
                !PlayerRoles.IsAvailable)
            {
                return false;
            }
            try
            {
                // Once stat preparation has started, broken receiver bindings revoke motor use
                // too.
                if (_statsPreparationAttempted && !ServerStatsBindingsCurrent())
                {
                    return false;
                }
                // Requires server authority, the same attached and locally owned entity with no
                // remote source, matching IDs, attachment and serializer, a distinct object from
                // the local player, this carrier's registry entry, and the captured body, capsule
                // and contact tracker still wired together with the tracker disabled.
                if (BoltNetwork.isServer &&
                    Alive(_entity) && Alive(_root) &&
                    _entity.GetInstanceID() == _instance &&
                    _entity.isAttached && _entity.isOwner &&
                    _entity.source == null &&
                    _entity.networkId.PackedValue == _networkId &&
                    _entity.prefabId.Value == Profile.PrefabId &&
                    !_attachment.WasCollected && !_state.WasCollected &&
                    _attachment.IsAttached &&
                    _entity._entity?.Pointer == _attachment.Pointer &&
                    _attachment.Serializer?.Pointer == _serializerPointer &&
                    Same(_entity.gameObject, _root) &&
                    !Same(_entity, TheForest.Utils.LocalPlayer.Entity) &&
                    !Same(_root, TheForest.Utils.LocalPlayer.GameObject) &&
                    Carriers.TryGetValue(_entity.Pointer, out var owner) &&
                    ReferenceEquals(owner, this) &&
                    Alive(Body!) && Alive(PrimaryCollider!) && Alive(Contacts!) &&
                    Same(Body.gameObject, _root) &&
                    Same(PrimaryCollider.attachedRigidbody, Body) &&
                    Same(Contacts._targetCollider, PrimaryCollider) &&
                    Same(Contacts._capsuleCollider, PrimaryCollider) &&
                    !Contacts.enabled)
                {
                    // Active mode needs a restored survival state, a gameplay-active bridge and a
                    // solid capsule. The body is either dynamic with collisions, an enabled
                    // capsule and the profile's detection mode, or yielded to the bound dynamics
                    // owner. Held mode needs a kinematic, non-colliding body and a disabled
                    // capsule.
                    return _physicsActive
                        ? _survivalRestored &&
                          _bridge?.IsGameplayActive == true &&
                          !PrimaryCollider.isTrigger &&
                          (IsYieldedBodyOwned() ||
                           !Body.isKinematic &&
                           Body.detectCollisions &&
                           PrimaryCollider.enabled &&
                           Body.collisionDetectionMode == Profile.Body.CollisionDetection)
                        : Body.isKinematic &&
                          !Body.detectCollisions &&
                          !PrimaryCollider.enabled;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Accepts one dynamics owner, only after restoration and while physics is still held, and only
    /// if the owner confirms it owns this carrier through the current bridge.
    /// </summary>
    internal bool TryBindAuthorityDynamics(PlayerAuthorityDynamics owner)
    {
        if (Environment.CurrentManagedThreadId != _thread ||
            _authorityDynamics != null ||
            !IsSurvivalRestored || _physicsActive || !IsCurrentForMotor ||
            owner == null || !owner.OwnsCarrier(this, _bridge))
        {
            return false;
        }
        _authorityDynamics = owner;
        return true;
    }

    /// <summary>
    /// Only the currently bound owner, on the carrier's thread, can release the binding; Dispose
    /// also drops it.
    /// </summary>
    internal void ReleaseAuthorityDynamics(PlayerAuthorityDynamics owner)
    {
        if (Environment.CurrentManagedThreadId == _thread &&
            ReferenceEquals(_authorityDynamics, owner))
        {
            _authorityDynamics = null;
        }
    }

    // A kinematic, non-colliding body counts as owned only while the bound
    // dynamics owner claims the yielded motor.
    private bool IsYieldedBodyOwned() =>
        Body!.isKinematic && !Body.detectCollisions &&
        !PrimaryCollider!.enabled &&
        Body.collisionDetectionMode == CollisionDetectionMode.Discrete &&
        _authorityDynamics != null &&
        _authorityDynamics.OwnsYieldedMotor(this, _bridge);

    /// <summary>
    /// Creates an exact native player-shaped held carrier from an already
    /// committed server body replacement. No receiver is enabled.
    /// </summary>
    public static bool TryPrepare(
        BoltEntity replacement,
        PlayerCarrierProfile profile,
        out PlayerCarrier? carrier,
        out string detail)
    {
        // Output stays null unless the carrier object was created.
        carrier = null;
        detail = "Carrier preparation requires installed startup observation and an exact server recreation.";
        // Hooks and player roles must be installed and the profile must validate before the entity
        // is inspected; validation supplies its own detail.
        if (!HooksAvailable || !PlayerRoles.IsAvailable ||
            !PlayerCarrierProfile.ValidateProfile(profile, out detail))
        {
            return false;
        }

        detail = "The replacement must be the exact current server carrier for the approved source profile.";
        try
        {
            // The replacement must be a live server PlayerNetwork entity whose prefab matches the
            // profile, whose network ID differs from the source's, and which is neither the local
            // player nor already a carrier.
            if (!Alive(replacement) || !BoltNetwork.isServer ||
                !PlayerRoles.IsCurrentCarrier(replacement) ||
                replacement.prefabId != BoltPrefabs.PlayerNetwork ||
                replacement.prefabId.Value != profile.PrefabId ||
                replacement.networkId.PackedValue == profile.SourceNetworkId ||
                Same(replacement.gameObject, TheForest.Utils.LocalPlayer.GameObject) ||
                Same(replacement, TheForest.Utils.LocalPlayer.Entity) ||
                Carriers.ContainsKey(replacement.Pointer))
            {
                return false;
            }
            var root = replacement.transform;
            // Requires no parent, a lossy scale within 0.0001 of one on each axis, and the default
            // physics scene, so captured positions and the capsule transform can be applied
            // directly.
            if (root.parent != null || !Unit(root.lossyScale) ||
                replacement.gameObject.scene.GetPhysicsScene() !=
                    Physics.defaultPhysicsScene)
            {
                detail = "The replacement requires an unparented unit-scale native physics root.";
                return false;
            }
            // The serializer must cast to a network state whose meta type ID equals the profile's
            // state type; any null link in the chain rejects.
            if (replacement._entity?.Serializer?.TryCast<NetworkState>()?.Meta?.TypeId
                    .Value != profile.StateTypeId)
            {
                return false;
            }
            // QualifyPrefab sets its own detail on failure.
            if (!QualifyPrefab(replacement, out detail))
            {
                return false;
            }

            var setup = replacement.GetComponent<BoltPlayerSetup>();
            var remotes = replacement.GetComponentsInChildren<CoopPlayerRemoteSetup>(true);
            var replicators = replacement.GetComponentsInChildren<CoopMecanimReplicator>(true);
            // Exactly one remote setup and one replicator, each bound to this entity. The remote
            // setup's animator must be the replicator's target animator.
            if (!Alive(setup) || !Same(setup.entity, replacement) ||
                remotes.Length != 1 || replicators.Length != 1 ||
                !Alive(remotes[0]) || !Alive(replicators[0]) ||
                !Same(remotes[0].entity, replacement) ||
                !Same(replicators[0].entity, replacement) ||
                !Alive(replicators[0].GetTargetAnimator()) ||
                !Same(remotes[0]._playerAnimator, replicators[0].GetTargetAnimator()))
            {
                detail = "The replacement's native setup, remote equipment renderer and animator bindings differ.";
                return false;
            }
            // Local first-person control, a CharacterController or joints would move the body
            // outside the carrier's control.
            if (replacement.GetComponentsInChildren<FirstPersonCharacter>(true).Length != 0 ||
                replacement.GetComponentsInChildren<CharacterController>(true).Length != 0 ||
                replacement.GetComponentsInChildren<Joint>(true).Length != 0)
            {
                detail = "A carrier cannot own a local FPC, CharacterController or joint-driven body.";
                return false;
            }

            // Bodies and contact trackers are searched through children but must sit on the root;
            // capsules are read from the root object only.
            var bodies = replacement.GetComponentsInChildren<Rigidbody>(true);
            var capsules = replacement.GetComponents<CapsuleCollider>();
            var flags = replacement.GetComponentsInChildren<RigidBodyCollisionFlags>(true);
            if (bodies.Length > 1 ||
                (bodies.Length == 1 && !Same(bodies[0].transform, root)) ||
                capsules.Length > 1 || flags.Length > 1 ||
                (flags.Length == 1 && !Same(flags[0].transform, root)))
            {
                detail = "The prefab has unsupported nested or multiple physical bodies/capsules/contact trackers.";
                return false;
            }
            var capsule = capsules.Length == 1 ? capsules[0] : null;
            // Trigger colliders anywhere are allowed; any solid collider other than the root
            // capsule rejects the entity.
            foreach (var collider in replacement.GetComponentsInChildren<Collider>(true))
            {
                if (!Alive(collider) || (!collider.isTrigger && !Same(collider, capsule)))
                {
                    detail = "An additional solid presentation collider needs a qualified collision adapter.";
                    return false;
                }
            }
            // Without an existing root capsule, PreparePhysics creates one on the root or on an
            // offset child as the profile requires.
            if (capsule != null)
            {
                // An existing root capsule can only represent a captured
                // capsule that is aligned with the root.
                if (profile.Geometry.LocalPosition != Vector3.zero ||
                    Quaternion.Angle(profile.Geometry.LocalRotation,
                                     Quaternion.identity) > 0.0001f)
                {
                    detail = "The existing root capsule cannot represent the captured non-root capsule transform.";
                    return false;
                }
            }

            // Registered before PreparePhysics, because Current looks the entity up in Carriers.
            carrier = new PlayerCarrier(replacement, profile, setup, remotes[0], replicators[0]);
            Carriers.Add(replacement.Pointer, carrier);
            // Null slots are filled by PreparePhysics with components this carrier then owns.
            carrier.Body = bodies.Length == 1 ? bodies[0] : null;
            carrier.PrimaryCollider = capsule;
            carrier.Contacts = flags.Length == 1 ? flags[0] : null;
            carrier.PreparePhysics();
            // Set only once physics is configured and held; ReadReadiness rejects until then.
            carrier._prepared = true;
            // Proves that configuring physics did not break identity, the hold or the captured
            // settings.
            if (!carrier.Current() || !carrier.PhysicsHeld() ||
                !carrier.PreparedProfileMatches())
            {
                throw new InvalidOperationException(
                    "Carrier preparation changed its binding, captured settings or physics hold.");
            }
            detail = "Native remote carrier held; wait for read-only startup admission before restoration.";
            return true;
        }
        catch (Exception exception)
        {
            // After registration, the out carrier stays set and registered with FailureReason, and
            // physics is re-held.
            detail = exception is InvalidOperationException
                ? exception.Message
                : "Carrier preparation failed (" + exception.GetType().Name + ").";
            if (carrier != null)
            {
                carrier.FailureReason = detail;
                try { carrier.HoldPhysics(); }
                catch (Exception shutdown)
                {
                    carrier.FailureReason = detail += " Physics hold unconfirmed (" +
                                                      shutdown.GetType().Name + ").";
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Reads native initialization without enabling receivers, publication,
    /// motion or joints.
    /// </summary>
    public BoltMigrationAdmission ReadReadiness(out string detail)
    {
        // Preset to the recorded failure when there is one, so rejections report it.
        detail = FailureReason ?? "The carrier is no longer current or its startup hold changed.";
        if (_disposed || !_prepared || FailureReason != null ||
            Environment.CurrentManagedThreadId != _thread)
        { return BoltMigrationAdmission.Rejected; }
        try
        {
            // Active carriers are judged by motor rules; held carriers must still be held and
            // match the captured profile.
            if (!Current() || _physicsActive && !IsCurrentForMotor ||
                !_physicsActive && (!PhysicsHeld() || !PreparedProfileMatches()))
            {
                return BoltMigrationAdmission.Rejected;
            }
            // Once stat preparation has started, its receivers must stay fully current.
            if (_statsPreparationAttempted && !ServerStatsCurrent())
            {
                detail = "The carrier's isolated native stat receivers are no longer current.";
                return BoltMigrationAdmission.Rejected;
            }
            // Returns the native check's result, which may be Pending while the entity is still
            // initializing.
            return ReadNativeInitialization(_entity, out detail);
        }
        catch (Exception exception)
        {
            detail = "Carrier startup inspection failed (" +
                     exception.GetType().Name + ").";
            return BoltMigrationAdmission.Rejected;
        }
    }

    /// <summary>
    /// Binds the exact, prepared bridge's authoritative endpoint while every
    /// receiver and motion system remains held.
    /// </summary>
    public bool TryBindPrepared(PlayerBridge bridge, out string detail)
    {
        // Default reason for the cheap guard below.
        detail = "A held carrier and its exact prepared server bridge are required.";
        // Binding is refused while restoration runs, after physics or presentation release, or
        // when the bridge already runs gameplay.
        if (Environment.CurrentManagedThreadId != _thread ||
            _disposed || _physicsActive || _restoringSurvival || !_presentationHeld ||
            bridge == null || bridge.IsGameplayActive)
        {
            return false;
        }
        try
        {
            if (ReadReadiness(out detail) != BoltMigrationAdmission.Ready)
            {
                return false;
            }
            // MatchesBridge also rejects a bridge that differs from one already bound.
            if (!MatchesBridge(bridge))
            {
                detail = "The prepared endpoint does not identify this exact carrier and source profile.";
                return false;
            }
            // The first bind subscribes Dispose to Retired; rebinding the same bridge succeeds
            // without a second subscription.
            if (_bridge == null)
            {
                _bridge = bridge;
                bridge.Retired += Dispose;
            }
            detail = "Exact prepared endpoint bound; physics and native publication remain held.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Prepared carrier binding failed (" +
                     exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Enables only this carrier's captured capsule and body while its
    /// presentation handoff remains separately held.
    /// </summary>
    public bool TryActivatePhysics(PlayerBridge bridge, out string detail)
    {
        // MatchesBridge inside ActiveBridgeCurrent also enforces the carrier's thread.
        detail = "Restore approved survival and bind the prepared motor before aggregate activation.";
        if (_physicsActive || !_survivalRestored ||
            !ActiveBridgeCurrent(bridge) ||
            ReadReadiness(out detail) != BoltMigrationAdmission.Ready)
        {
            return false;
        }
        // Only a source that was dynamic, colliding and using an enabled solid capsule may be
        // activated.
        if (Profile.Body.IsKinematic || !Profile.Body.DetectCollisions ||
            !Profile.Geometry.Enabled || Profile.Geometry.IsTrigger)
        {
            detail = "The captured source physics belongs to an inactive or special mode; " +
                     "ground activation is not authorized.";
            return false;
        }

        try
        {
            // The body is placed at the entity transform before it becomes dynamic.
            Body!.position = _entity.transform.position;
            Body.rotation = _entity.transform.rotation;
            Body.isKinematic = false;
            Body.collisionDetectionMode = Profile.Body.CollisionDetection;
            // Starts from the velocities captured in the profile.
            Body.velocity = Profile.Velocity;
            Body.angularVelocity = Profile.AngularVelocity;
            PrimaryCollider!.enabled = true;
            Body.detectCollisions = true;
            // The contact tracker stays disabled; IsCurrentForMotor requires that in both modes.
            Contacts!.enabled = false;
            // Verifies the body really became dynamic and colliding while identity, bridge and
            // stat receivers still hold; otherwise the activation is rolled back.
            if (!Current() || !ActiveBridgeCurrent(bridge) ||
                !ServerStatsCurrent() ||
                Body.isKinematic || !Body.detectCollisions || !PrimaryCollider.enabled)
            {
                throw new InvalidOperationException(
                    "Carrier physics activation was not confirmed.");
            }
            // Set last, so a failure above leaves the carrier held.
            _physicsActive = true;
            detail = "Captured native body and capsule activated; the bound motor owns simulation.";
            return true;
        }
        catch (Exception exception)
        {
            // Activation failure is terminal: the reason is recorded and physics re-held.
            FailureReason = detail = "Carrier activation failed (" +
                                      exception.GetType().Name + ").";
            try { HoldPhysics(); }
            catch (Exception shutdown)
            {
                FailureReason = detail += " Physics hold unconfirmed (" +
                                           shutdown.GetType().Name + ").";
            }
            return false;
        }
    }

    /// <summary>
    /// Releases remote publication last; the owner publisher hook consults
    /// this hold instead of the private primitive being mutated directly.
    /// </summary>
    public bool TryResumePresentation(PlayerBridge bridge, out string detail)
    {
        // Requires restoration and a bound, gameplay-active bridge matching this carrier, plus
        // readiness.
        detail = "A completed exact server bridge and initialized native presentation are required.";
        if (!_presentationHeld || !_survivalRestored || !ActiveBridgeCurrent(bridge) ||
            ReadReadiness(out detail) != BoltMigrationAdmission.Ready)
        {
            return false;
        }
        // One-way release read by BeforeOwnerPublisher; only Dispose sets it back.
        _presentationHeld = false;
        detail = "Native owner animation publication released; remote equipment subscriptions remain intact.";
        return true;
    }

    /// <summary>
    /// True when the bridge is a live server bridge with a valid plan whose old network ID, prefab
    /// and state type match the profile. Its network ID must equal this carrier's, its current
    /// target must be this entity, and any bridge already bound must be the same one.
    /// </summary>
    private bool MatchesBridge(PlayerBridge bridge)
    {
        return Environment.CurrentManagedThreadId == _thread &&
               !_disposed && bridge is { IsServer: true, IsDisposed: false } &&
               bridge.Plan is { IsValid: true } &&
               bridge.NetworkId == _networkId &&
               (_bridge == null || ReferenceEquals(_bridge, bridge)) &&
               bridge.Plan.OldNetworkId == Profile.SourceNetworkId &&
               bridge.Plan.PrefabId == Profile.PrefabId &&
               bridge.Plan.StateTypeId == Profile.StateTypeId &&
               bridge.TryReadCurrentTarget(out var target) &&
               Same(target, _entity);
    }

    /// <summary>
    /// Used after binding: the bridge must be the bound one, gameplay-active and still matching.
    /// </summary>
    private bool ActiveBridgeCurrent(PlayerBridge bridge) =>
        ReferenceEquals(_bridge, bridge) && bridge is { IsGameplayActive: true } &&
        MatchesBridge(bridge);

    /// <summary>
    /// Freezes presentation, ensures a body, capsule and contact tracker exist, holds them, then
    /// writes the captured profile values that PreparedProfileMatches later compares.
    /// </summary>
    private void PreparePhysics()
    {
        // A stopped animator without root motion cannot move the held body.
        _animator.speed = 0f;
        _animator.applyRootMotion = false;
        // Every PlayerAnimatorControl in the hierarchy, including inactive ones, is disabled and
        // its coroutines stopped.
        foreach (var controller in _entity.GetComponentsInChildren<PlayerAnimatorControl>(true))
        {
            controller.enabled = false;
            controller.StopAllCoroutines();
        }
        if (Body == null)
        {
            _ownsBody = true;
            Body = _entity.gameObject.AddComponent<Rigidbody>();
        }

        // Replacement/native defaults must never become active merely because
        // activation did not complete.
        HoldPhysics();

        // Each body field copied here is compared exactly in PreparedProfileMatches, so both lists
        // must change together.
        var body = Profile.Body;
        Body.mass = body.Mass;
        Body.drag = body.Drag;
        Body.angularDrag = body.AngularDrag;
        Body.maxDepenetrationVelocity = body.MaximumDepenetrationVelocity;
        Body.maxLinearVelocity = body.MaximumLinearVelocity;
        Body.maxAngularVelocity = body.MaximumAngularVelocity;
        Body.sleepThreshold = body.SleepThreshold;
        Body.constraints = body.Constraints;
        Body.interpolation = body.Interpolation;
        Body.useGravity = body.UseGravity;
        Body.solverIterations = body.SolverIterations;
        Body.solverVelocityIterations = body.SolverVelocityIterations;

        if (PrimaryCollider == null)
        {
            _ownsCapsule = true;
            // Same 0.0001-degree tolerance as TryPrepare: an aligned capsule goes on the root,
            // otherwise on a child at the captured local pose.
            if (Profile.Geometry.LocalPosition == Vector3.zero &&
                Quaternion.Angle(Profile.Geometry.LocalRotation,
                                 Quaternion.identity) <= 0.0001f)
            {
                PrimaryCollider = _entity.gameObject.AddComponent<CapsuleCollider>();
            }
            else
            {
                _collisionRoot = new GameObject("SolmeRelPlayerCollision");
                _collisionRoot.transform.SetParent(_entity.transform, false);
                // The child uses the profile's capsule layer, matching the layer set on the
                // collider below.
                _collisionRoot.layer = Profile.CapsuleLayer;
                _collisionRoot.transform.localPosition = Profile.Geometry.LocalPosition;
                _collisionRoot.transform.localRotation = Profile.Geometry.LocalRotation;
                PrimaryCollider = _collisionRoot.AddComponent<CapsuleCollider>();
            }
        }
        PrimaryCollider!.enabled = false;
        PrimaryCollider.gameObject.layer = Profile.CapsuleLayer;
        var geometry = Profile.Geometry;
        // Unity's capsule direction 1 is the Y axis; PreparedProfileMatches requires it.
        PrimaryCollider.direction = 1;
        PrimaryCollider.radius = geometry.Radius;
        PrimaryCollider.height = geometry.Height;
        PrimaryCollider.center = geometry.Center;
        PrimaryCollider.isTrigger = geometry.IsTrigger;
        PrimaryCollider.contactOffset = geometry.ContactOffset;
        // Without a profile material, _material stays null, and the assignment below clears any
        // prefab material; PreparedProfileMatches expects null then.
        if (Profile.Material.Present)
        {
            var material = Profile.Material;
            _material = new PhysicMaterial("SolmeRelPlayerCollision")
            {
                staticFriction = material.StaticFriction,
                dynamicFriction = material.DynamicFriction,
                bounciness = material.Bounciness,
                frictionCombine = material.FrictionCombine,
                bounceCombine = material.BounceCombine
            };
        }
        PrimaryCollider.sharedMaterial = _material;

        if (Contacts == null)
        {
            _ownsContacts = true;
            Contacts = _entity.gameObject.AddComponent<RigidBodyCollisionFlags>();
        }
        // The tracker stays disabled and points at this capsule and root transform.
        Contacts.enabled = false;
        Contacts._targetCollider = PrimaryCollider;
        Contacts._capsuleCollider = PrimaryCollider;
        Contacts._transform = _entity.transform;
        Contacts._collType = RigidBodyCollisionFlags.ColliderType.CAPSULE;
        Contacts._heightOffset = Profile.Contacts.HeightOffset;
        Contacts._groundAngleMaxConstruction = Profile.Contacts.GroundAngleMaximumConstruction;
        Contacts._smoothedLayerMask = Profile.Contacts.SmoothedLayerMask;
    }

    /// <summary>
    /// Clears the active flag first, disables the capsule and contact tracker, then makes the body
    /// kinematic with collisions off and discrete detection. It tolerates destroyed components, so
    /// failure paths can always call it.
    /// </summary>
    private void HoldPhysics()
    {
        _physicsActive = false;
        if (Alive(PrimaryCollider!)) PrimaryCollider!.enabled = false;
        if (Alive(Contacts!)) Contacts!.enabled = false;
        if (!Alive(Body!)) return;

        Body.detectCollisions = false;
        // Discrete detection is also what IsYieldedBodyOwned requires of a yielded body.
        Body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        // Velocities are zeroed only while the body is still dynamic, before it turns kinematic.
        if (!Body.isKinematic)
        {
            Body.velocity = Vector3.zero;
            Body.angularVelocity = Vector3.zero;
        }
        Body.isKinematic = true;
    }

    /// <summary>
    /// True when the body sits on the entity object, is kinematic and non-colliding, and the
    /// capsule and contact tracker are disabled and wired to it.
    /// </summary>
    private bool PhysicsHeld() =>
        Alive(Body!) && Same(Body!.gameObject, _entity.gameObject) &&
        Body.isKinematic && !Body.detectCollisions &&
        Alive(PrimaryCollider!) && !PrimaryCollider!.enabled &&
        Same(PrimaryCollider.attachedRigidbody, Body) &&
        Alive(Contacts!) && !Contacts!.enabled &&
        Same(Contacts._targetCollider, PrimaryCollider);

    /// <summary>
    /// Compares live settings with the profile: values copied verbatim must match exactly, while
    /// the collider pose allows 1e-8 squared distance (0.0001 units) and 0.01 degrees. A collider
    /// 0.001 units off its captured local position gives 1e-6 and fails.
    /// </summary>
    private bool PreparedProfileMatches()
    {
        var geometry = Profile.Geometry;
        var body = Profile.Body;
        var material = Profile.Material;
        var contacts = Profile.Contacts;
        var root = _entity.transform;
        var collider = PrimaryCollider!.transform;
        if (PrimaryCollider.direction != 1 ||
            PrimaryCollider.radius != geometry.Radius ||
            PrimaryCollider.height != geometry.Height ||
            !PrimaryCollider.center.Equals(geometry.Center) ||
            PrimaryCollider.isTrigger != geometry.IsTrigger ||
            PrimaryCollider.contactOffset != geometry.ContactOffset ||
            PrimaryCollider.gameObject.layer != Profile.CapsuleLayer ||
            !Unit(collider.lossyScale) || !collider.IsChildOf(root) ||
            (root.InverseTransformPoint(collider.position) - geometry.LocalPosition).sqrMagnitude > 1e-8f ||
            Quaternion.Angle(Quaternion.Inverse(root.rotation) * collider.rotation,
                             geometry.LocalRotation) > 0.01f ||
            Body!.mass != body.Mass || Body.drag != body.Drag ||
            Body.angularDrag != body.AngularDrag ||
            Body.maxDepenetrationVelocity != body.MaximumDepenetrationVelocity ||
            Body.maxLinearVelocity != body.MaximumLinearVelocity ||
            Body.maxAngularVelocity != body.MaximumAngularVelocity ||
            Body.sleepThreshold != body.SleepThreshold ||
            Body.constraints != body.Constraints ||
            Body.interpolation != body.Interpolation ||
            Body.useGravity != body.UseGravity ||
            Body.solverIterations != body.SolverIterations ||
            Body.solverVelocityIterations != body.SolverVelocityIterations ||
            !Same(Contacts!._capsuleCollider, PrimaryCollider) ||
            !Same(Contacts._transform, root) ||
            Contacts._collType != RigidBodyCollisionFlags.ColliderType.CAPSULE ||
            Contacts._heightOffset != contacts.HeightOffset ||
            Contacts._groundAngleMaxConstruction != contacts.GroundAngleMaximumConstruction ||
            Contacts._smoothedLayerMask.value != contacts.SmoothedLayerMask)
        {
            return false;
        }
        // With no profile material the collider must have none; otherwise it must be this
        // carrier's material with the captured values.
        var actual = PrimaryCollider.sharedMaterial;
        if (!material.Present) return actual == null;
        return Same(actual, _material) &&
               actual.staticFriction == material.StaticFriction &&
               actual.dynamicFriction == material.DynamicFriction &&
               actual.bounciness == material.Bounciness &&
               actual.frictionCombine == material.FrictionCombine &&
               actual.bounceCombine == material.BounceCombine;
    }

    /// <summary>
    /// Identity check used by every step. It requires hooks on the owning thread and
    /// current-carrier status, and an entity, attachment, serializer and state that are still the
    /// captured ones and locally owned. The registry entry and all setup, remote and replicator
    /// links must still point here, and the entity must not be the local player.
    /// </summary>
    private bool Current()
    {
        return !_disposed && HooksAvailable &&
               PlayerRoles.IsCurrentCarrier(_entity) &&
               Alive(_entity) && Alive(_root) && Same(_entity.gameObject, _root) &&
               _entity.GetInstanceID() == _instance &&
               _entity.networkId.PackedValue == _networkId &&
               _entity.isAttached && _entity.isOwner &&
               _entity.source == null && !_attachment.WasCollected &&
               _attachment.IsAttached &&
               _entity._entity?.Pointer == _attachment.Pointer &&
               _attachment.Serializer?.Pointer == _serializerPointer &&
               !_state.WasCollected &&
               _entity.GetState<IPlayerState>()?.Pointer == _state.Pointer &&
               Carriers.TryGetValue(_entity.Pointer, out var owner) &&
               ReferenceEquals(owner, this) &&
               Same(_setup.entity, _entity) && Same(_remote.entity, _entity) &&
               Same(_replicator.entity, _entity) &&
               Same(_replicator.GetTargetAnimator(), _animator) &&
               !Same(_entity.gameObject, TheForest.Utils.LocalPlayer.GameObject);
    }

    /// <summary>
    /// Must run on the carrier's thread and is idempotent. Registry entries are left for
    /// AfterCarrierDetached and the owner lookups to drop.
    /// </summary>
    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Dispose the player carrier on its game thread.");
        }
        if (_disposed) return;
        // Flags are set first so hooks and checks reject the carrier before any component is
        // touched.
        _disposed = true;
        _presentationHeld = true;
        _survivalRestored = false;
        _authorityDynamics = null;
        // Unsubscribes so a later bridge retirement does not call back.
        if (_bridge != null) _bridge.Retired -= Dispose;
        try
        {
            // Components are touched only while the entity is the same instance and its attachment
            // is gone or still the captured one.
            if (Alive(_entity) && _entity.GetInstanceID() == _instance)
            {
                if (_entity._entity == null ||
                    _entity._entity.Pointer == _attachment.Pointer)
                {
                HoldPhysics();
                if (Alive(_animator))
                {
                    _animator.speed = 0f;
                    _animator.applyRootMotion = false;
                }
                HoldServerStats();
                // The setup is cleared only if it still points at this carrier's receiver.
                if (Same(_setup._playerStats, _serverStats))
                {
                    _setup._playerStats = null;
                }
                // This instance owns exactly one unattached native stat
                // descriptor. Destroying only the prepared carrier leaves
                // PlayerSetup and any local native owner untouched.
                if (Alive(_serverStats!)) UnityEngine.Object.Destroy(_serverStats);
                if (Alive(_serverVitals!)) UnityEngine.Object.Destroy(_serverVitals);
                // Prefab components stay; only components this carrier added are destroyed.
                if (_ownsContacts && Alive(Contacts!)) UnityEngine.Object.Destroy(Contacts);
                if (_ownsCapsule && Alive(PrimaryCollider!)) UnityEngine.Object.Destroy(PrimaryCollider);
                if (_ownsBody && Alive(Body!)) UnityEngine.Object.Destroy(Body);
                if (Alive(_collisionRoot!)) UnityEngine.Object.Destroy(_collisionRoot);
                }
            }
            // The material is not tied to the entity, so it is destroyed even when the entity is
            // gone.
            if (Alive(_material!)) UnityEngine.Object.Destroy(_material);
        }
        catch (Exception exception)
        {
            // Disposal still counts as done; only the reason records that teardown was
            // unconfirmed.
            FailureReason = "Carrier disposal could not be confirmed (" + exception.GetType().Name + ").";
        }
    }

    /// <summary>
    /// Loads the PlayerNetwork prefab from Bolt's pool and requires an unattached template that is
    /// not a scene object and shares the serializer GUID. Five component kinds must have the same
    /// hierarchy layout in prefab and replacement, and the pool must be the same object after the
    /// lookup.
    /// </summary>
    private static bool QualifyPrefab(BoltEntity entity, out string detail)
    {
        detail = "The exact loaded PlayerNetwork prefab and replacement component topology must match.";
        var pool = BoltCore.PrefabPool;
        if (pool == null || pool.WasCollected) return false;
        GameObject prefab;
        prefab = pool.LoadPrefab(BoltPrefabs.PlayerNetwork);
        if (!Alive(prefab) || Same(prefab, entity.gameObject)) return false;
        var template = prefab.GetComponent<BoltEntity>();
        if (!Alive(template) || template.isAttached || template._entity != null ||
            template.prefabId.Value != BoltPrefabs.PlayerNetwork.Value ||
            !template.sceneGuid.IsNone || template.serializerGuid != entity.serializerGuid)
        {
            return false;
        }
        if (SameTopology<Rigidbody>(prefab, entity.gameObject) &&
            SameTopology<Collider>(prefab, entity.gameObject) &&
            SameTopology<BoltPlayerSetup>(prefab, entity.gameObject) &&
            SameTopology<CoopPlayerRemoteSetup>(prefab, entity.gameObject) &&
            SameTopology<CoopMecanimReplicator>(prefab, entity.gameObject))
        {
            var poolAfterLookup = BoltCore.PrefabPool;
            return poolAfterLookup?.Pointer == pool.Pointer;
        }
        return false;
    }

    /// <summary>
    /// Pairs components by the order GetComponentsInChildren returns them; each pair must have the
    /// same Il2Cpp type name and the same sibling-index path. More than 128 components rejects.
    /// </summary>
    private static bool SameTopology<T>(GameObject prefab, GameObject instance)
        where T : Component
    {
        var source = prefab.GetComponentsInChildren<T>(true);
        var target = instance.GetComponentsInChildren<T>(true);
        if (source.Length != target.Length || target.Length > 128) return false;
        for (var i = 0; i < target.Length; i++)
        {
            if (!Alive(target[i]) || !Alive(source[i]) ||
                target[i].GetIl2CppType().FullName != source[i].GetIl2CppType().FullName ||
                Path(target[i].transform, instance.transform) !=
                    Path(source[i].transform, prefab.transform))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a path of sibling indices from target up to root: a transform at index 2 under the
    /// root's child at index 0 yields "/0/2", and the root itself yields "". It throws if the root
    /// is not reached within 128 levels or a dead transform is met.
    /// </summary>
    private static string Path(Transform target, Transform root)
    {
        var path = "";
        for (var i = 0; i < 128; i++)
        {
            if (Same(target, root)) return path;
            if (!Alive(target)) break;
            path = "/" + target.GetSiblingIndex().ToString(CultureInfo.InvariantCulture) + path;
            target = target.parent;
        }
        throw new InvalidOperationException("A carrier component escaped its prefab hierarchy.");
    }

    /// <summary>
    /// Treats a null reference, a collected interop wrapper, or a destroyed Unity object, which
    /// Unity's equality reports as null, as dead.
    /// </summary>
    private static bool Alive(UnityEngine.Object value) =>
        value != null && !value.WasCollected && value != null;

    /// <summary>
    /// Compares native pointers, so two managed wrappers of one native object count as the same.
    /// </summary>
    private static bool Same(UnityEngine.Object left, UnityEngine.Object right) =>
        Alive(left) && Alive(right) && left.Pointer == right.Pointer;

    /// <summary>
    /// Each axis must lie within 0.0001 of one; a scale of 1.00005 passes, 1.0002 fails.
    /// </summary>
    private static bool Unit(Vector3 value) =>
        Mathf.Abs(value.x - 1f) < .0001f && Mathf.Abs(value.y - 1f) < .0001f &&
        Mathf.Abs(value.z - 1f) < .0001f;

    /// <summary>
    /// Maps each entity's native pointer to its carrier; Current, IsCurrentForMotor and the hooks
    /// require this entry.
    /// </summary>
    private static readonly Dictionary<IntPtr, PlayerCarrier> Carriers = new();
    /// <summary>
    /// Install runs at most once per process, even after failure.
    /// </summary>
    private static bool _installAttempted;
    private static bool _installed;
    /// <summary>
    /// Thread that installed the hooks; HooksAvailable is false on any other.
    /// </summary>
    private static int _ownerThread;
    // Set only while this thread adds a carrier's own stat receivers.
    [ThreadStatic] private static PlayerCarrier? PreparingServerStats;
    /// <summary>
    /// Per-armour-component Start observations, read by ReadNativeInitialization.
    /// </summary>
    private static readonly Dictionary<IntPtr, ArmourStart> ArmourStarts = [];
    /// <summary>
    /// Receiver pointer to carrier; entries are trusted only with a matching instance ID.
    /// </summary>
    private static readonly Dictionary<IntPtr, PlayerCarrier> ServerStatsOwners = [];
    private static readonly Dictionary<IntPtr, PlayerCarrier> ServerVitalsOwners = [];

    /// <summary>
    /// Used by Qualify to get the native game module's base address.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);

    /// <summary>
    /// Hooks and checks act only after a complete install and only on the installing thread.
    /// </summary>
    private static bool HooksAvailable => _installed && Environment.CurrentManagedThreadId == _ownerThread;

    /// <summary>
    /// On any failure, patches applied so far are removed and _installed stays false, so every
    /// carrier entry point rejects.
    /// </summary>
    internal static void Install(HarmonySupportSnapshot? support, Action<string>? warning)
    {
        if (_installAttempted) return;
        _installAttempted = true;
        // Needs the support snapshot's patch flag set to true and a recognized game build;
        // otherwise nothing is patched.
        if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized) return;
        Harmony? harmony = null;
        try
        {
            // Recorded before patching so hooks firing later compare against it.
            _ownerThread = Environment.CurrentManagedThreadId;
            // Each Qualify throws unless the managed method maps to the expected native entry,
            // which aborts the whole install.
            var start = Qualify(typeof(PlayerArmourSystem), "Start", 0x31AFB50);
            var output = Qualify(typeof(CoopMecanimReplicator), "UpdateOwner", 0x30FB4E0);
            var eventOutput = Qualify(typeof(CoopMecanimReplicator),
                "UpdateOwnerEventSync", 0x30FB8F0);
            var detached = Qualify(typeof(BoltPlayerSetup), "Detached", 0x32BBE20);
            harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-player-carrier-startup");
            // Runs last among postfixes so the observation sees the finished Start.
            harmony.Patch(start, postfix: new HarmonyMethod(typeof(PlayerCarrier),
                nameof(AfterArmourStart)) { priority = Priority.Last });
            // One prefix with first priority gates both owner publisher methods.
            var suppressOutput = new HarmonyMethod(typeof(PlayerCarrier),
                nameof(BeforeOwnerPublisher)) { priority = Priority.First };
            harmony.Patch(output, prefix: suppressOutput);
            harmony.Patch(eventOutput, prefix: suppressOutput);
            // Postfix so teardown follows the native detach.
            harmony.Patch(detached, postfix: new HarmonyMethod(typeof(PlayerCarrier),
                nameof(AfterCarrierDetached)) { priority = Priority.Last });
            InstallServerStatsHooks(harmony);
            // Set only after every patch, including the stat hooks, succeeded.
            _installed = true;
        }
        catch (Exception exception)
        {
            try { harmony?.UnpatchSelf(); }
            catch (Exception) { }
            warning?.Invoke("Native player carrier startup unavailable (" +
                            exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Patches PlayerStats and Vitals so carrier-owned receivers never run their lifecycle
    /// natively, and their initialization runs only inside the carrier's window.
    /// </summary>
    private static void InstallServerStatsHooks(Harmony harmony)
    {
        // Carrier-owned PlayerStats and Vitals get complete lifecycle
        // isolation; foreign instances keep their native behaviour.
        void Patch(Type type, string name, int rva, string prefix)
        {
            var method = Qualify(type, name, rva);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(PlayerCarrier),
                prefix) { priority = Priority.First });
        }
        // Awake prefixes capture receivers added during preparation and count repeat calls.
        Patch(typeof(PlayerStats), "Awake", 0x310F490, nameof(BeforeServerStatsAwake));
        // OnEnable, OnDisable, OnDestroy, Start and Update are skipped for owned receivers.
        Patch(typeof(PlayerStats), "OnEnable", 0x310EB70, nameof(BeforeServerStatsLifecycle));
        Patch(typeof(PlayerStats), "OnDisable", 0x310F210, nameof(BeforeServerStatsLifecycle));
        Patch(typeof(PlayerStats), "OnDestroy", 0x3110580, nameof(BeforeServerStatsLifecycle));
        Patch(typeof(PlayerStats), "Start", 0x3110960, nameof(BeforeServerStatsLifecycle));
        Patch(typeof(PlayerStats), "Update", 0x3111330, nameof(BeforeServerStatsLifecycle));
        Patch(typeof(Vitals), "Awake", 0x32A91A0, nameof(BeforeServerVitalsAwake));
        Patch(typeof(Vitals), "Start", 0x32A5DA0, nameof(BeforeServerVitalsLifecycle));
        Patch(typeof(Vitals), "Update", 0x32A63A0, nameof(BeforeServerVitalsLifecycle));
        // A carrier's ValidateStats and InitializeStats run only inside its
        // own initialization window.
        Patch(typeof(Vitals), "ValidateStats", 0x32A5E90, nameof(BeforeServerVitalsInitialization));
        // InitializeStats also gets a postfix, which marks initialization complete.
        var initialize = Qualify(typeof(Vitals), "InitializeStats", 0x32A5F40);
        harmony.Patch(initialize,
            prefix: new HarmonyMethod(typeof(PlayerCarrier),
                nameof(BeforeServerVitalsInitialization)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(PlayerCarrier),
                nameof(AfterServerVitalsInitialization)) { priority = Priority.Last });
    }

    /// <summary>
    /// Returning false skips the native Awake; __runOriginal is false when an earlier prefix
    /// already skipped it, and that is passed through.
    /// </summary>
    private static bool BeforeServerStatsAwake(PlayerStats __instance, bool __runOriginal)
    {
        if (__instance == null) return __runOriginal;
        // An already owned receiver getting Awake again raises its count to 2 and records a
        // failure, which ServerStatsBindingsCurrent then rejects.
        if (TryGetServerStatsOwner(__instance, out var owner))
        {
            owner._statsAwakeCount++;
            owner.FailureReason = "Carrier PlayerStats Awake was invoked more than once.";
            return false;
        }
        // Only a component added to the preparing carrier's own root, while hooks are available,
        // is captured; every other PlayerStats keeps its native Awake.
        var preparing = PreparingServerStats;
        if (preparing == null || !HooksAvailable ||
            !Same(__instance.gameObject, preparing._root))
        {
            return __runOriginal;
        }
        preparing._serverStats = __instance;
        preparing._serverStatsInstance = __instance.GetInstanceID();
        preparing._statsAwakeCount++;
        // Add throws if the address is still registered, so TryPrepareServerStats prunes collected
        // entries first.
        ServerStatsOwners.Add(__instance.Pointer, preparing);
        __instance.enabled = false;
        return false;
    }

    /// <summary>
    /// Same capture and repeat-Awake counting for Vitals.
    /// </summary>
    private static bool BeforeServerVitalsAwake(Vitals __instance, bool __runOriginal)
    {
        if (__instance == null) return __runOriginal;
        if (TryGetServerVitalsOwner(__instance, out var owner))
        {
            owner._vitalsAwakeCount++;
            owner.FailureReason = "Carrier Vitals Awake was invoked more than once.";
            return false;
        }
        var preparing = PreparingServerStats;
        if (preparing == null || !HooksAvailable ||
            !Same(__instance.gameObject, preparing._root))
        {
            return __runOriginal;
        }
        preparing._serverVitals = __instance;
        preparing._serverVitalsInstance = __instance.GetInstanceID();
        preparing._vitalsAwakeCount++;
        ServerVitalsOwners.Add(__instance.Pointer, preparing);
        __instance.enabled = false;
        return false;
    }

    /// <summary>
    /// Owned receivers skip these methods; others keep the earlier prefixes' decision.
    /// </summary>
    private static bool BeforeServerStatsLifecycle(PlayerStats __instance, bool __runOriginal) =>
        __runOriginal && !TryGetServerStatsOwner(__instance, out _);

    private static bool BeforeServerVitalsLifecycle(Vitals __instance, bool __runOriginal) =>
        __runOriginal && !TryGetServerVitalsOwner(__instance, out _);

    /// <summary>
    /// A foreign Vitals keeps its native behaviour. An owned one may run ValidateStats or
    /// InitializeStats only inside its open window, once, and before any failure or disposal.
    /// </summary>
    private static bool BeforeServerVitalsInitialization(Vitals __instance, bool __runOriginal)
    {
        if (__instance == null || !TryGetServerVitalsOwner(__instance, out var owner))
        {
            return __runOriginal;
        }
        return __runOriginal &&
               HooksAvailable && owner._initializingServerVitals &&
               !owner._disposed && !owner._serverVitalsInitialized &&
               owner.FailureReason == null;
    }

    /// <summary>
    /// Marks initialization only when the original actually ran inside the window.
    /// </summary>
    private static void AfterServerVitalsInitialization(Vitals __instance, bool __runOriginal)
    {
        if (!TryGetServerVitalsOwner(__instance, out var owner)) return;
        // Only an original run inside the carrier's initialization window
        // counts as initialized.
        if (HooksAvailable && owner._initializingServerVitals && __runOriginal)
        {
            owner._serverVitalsInitialized = true;
        }
    }

    /// <summary>
    /// Finds the owner by pointer, then requires the recorded instance ID; a mismatched entry is
    /// removed and reported as absent.
    /// </summary>
    private static bool TryGetServerStatsOwner(PlayerStats stats, out PlayerCarrier owner)
    {
        owner = null!;
        if (stats == null || !ServerStatsOwners.TryGetValue(stats.Pointer, out owner))
        {
            return false;
        }
        if (stats.GetInstanceID() == owner._serverStatsInstance) return true;
        // The native object may be recreated at the same address.
        // Discard only a stale matching entry; never use pointer alone.
        ServerStatsOwners.Remove(stats.Pointer);
        owner = null!;
        return false;
    }
    /// <summary>
    /// Same pointer-plus-instance-ID lookup for Vitals.
    /// </summary>
    private static bool TryGetServerVitalsOwner(Vitals vitals, out PlayerCarrier owner)
    {
        owner = null!;
        if (vitals == null || !ServerVitalsOwners.TryGetValue(vitals.Pointer, out owner))
        {
            return false;
        }
        if (vitals.GetInstanceID() == owner._serverVitalsInstance) return true;
        ServerVitalsOwners.Remove(vitals.Pointer);
        owner = null!;
        return false;
    }
    /// <summary>
    /// Iterates copies of the tables, because removing from a Dictionary during its own enumeration
    /// throws.
    /// </summary>
    private static void PruneServerStatOwners()
    {
        // A dictionary can retain a stale native pointer if disposal never
        // observed destruction. Remove only verified collected receivers.
        foreach (var pair in new List<System.Collections.Generic.KeyValuePair<
                     IntPtr, PlayerCarrier>>(ServerStatsOwners))
        {
            if (!Alive(pair.Value._serverStats!))
                ServerStatsOwners.Remove(pair.Key);
        }
        foreach (var pair in new List<System.Collections.Generic.KeyValuePair<
                     IntPtr, PlayerCarrier>>(ServerVitalsOwners))
        {
            if (!Alive(pair.Value._serverVitals!))
                ServerVitalsOwners.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Inspects only the exact current attached replacement's own native setup
    /// and state values.
    /// </summary>
    public static BoltMigrationAdmission ReadNativeInitialization(BoltEntity replacement,
                                                                   out string detail)
    {
        // Default reason for the early rejections and the first Pending.
        detail = "The replacement's native equipment initialization has not been observed.";
        if (!HooksAvailable || !Alive(replacement) || !replacement.isAttached ||
            replacement.prefabId != BoltPrefabs.PlayerNetwork)
        {
            return BoltMigrationAdmission.Rejected;
        }
        try
        {
            // Requires one setup and one remote setup bound to the entity.
            var setup = replacement.GetComponent<BoltPlayerSetup>();
            var remotes = replacement.GetComponentsInChildren<CoopPlayerRemoteSetup>(true);
            if (!Alive(setup) || !Same(setup.entity, replacement) || remotes.Length != 1) return BoltMigrationAdmission.Rejected;
            var remote = remotes[0];
            // Remote setup and native setup must share armour, clothing, race and inventory prop
            // systems, and the remote setup needs a live animator.
            if (!Alive(remote) || !Same(remote.entity, replacement) ||
                !Same(remote._armourSystem, setup._armourSystem) ||
                !Same(remote._clothingSystem, setup._clothingSystem) ||
                !Same(remote._raceSystem, setup._raceSystem) ||
                !Same(remote._inventoryProps, setup._inventoryProps) ||
                !Alive(remote._playerAnimator))
            {
                return BoltMigrationAdmission.Rejected;
            }
            var armour = setup._armourSystem;
            // No recorded armour Start yet means initialization is still pending.
            if (!ArmourStarts.TryGetValue(armour.Pointer, out var observed))
            {
                return BoltMigrationAdmission.Pending;
            }
            // Exactly one completed Start on this same component instance, still subscribed once
            // to its clothing system.
            if (!observed.Completed || observed.Count != 1 ||
                !Same(observed.Component, armour) ||
                observed.Instance != armour.GetInstanceID() ||
                !Same(armour._clothingSystem, setup._clothingSystem) ||
                !HasExactArmourSubscription(armour))
            {
                detail = "Native armour Start or its exact clothing subscription could not be confirmed.";
                return BoltMigrationAdmission.Rejected;
            }
            // The animator's own initialization may still be pending.
            if (!remote._playerAnimator.isInitialized)
            {
                detail = "The replacement animator has not completed native initialization.";
                return BoltMigrationAdmission.Pending;
            }
            // The serializer must cast to PlayerState.
            var state = replacement._entity?.Serializer?.TryCast<PlayerState>();
            if (state == null || state.WasCollected)
            {
                return BoltMigrationAdmission.Rejected;
            }
            // A state not yet bound to an animator is pending; one bound to another animator is
            // rejected.
            if (state.Animator == null)
            {
                detail = "The replacement animator has not been bound to native player state.";
                return BoltMigrationAdmission.Pending;
            }
            if (!Same(state.Animator, remote._playerAnimator))
            {
                detail = "The player state's animator does not belong to this replacement's native presentation.";
                return BoltMigrationAdmission.Rejected;
            }
            detail = "Native armour Start, exact clothing subscription and replacement presentation bindings are initialized.";
            return BoltMigrationAdmission.Ready;
        }
        catch (Exception exception)
        {
            detail = "Native initialization inspection failed (" +
                     exception.GetType().Name + ").";
            return BoltMigrationAdmission.Rejected;
        }
    }

    /// <summary>
    /// Records each armour Start after the original. Dead observations are pruned first, and a new
    /// record replaces one whose instance ID changed.
    /// </summary>
    private static void AfterArmourStart(PlayerArmourSystem __instance, bool __runOriginal)
    {
        if (!HooksAvailable || !Alive(__instance)) return;
        try
        {
            foreach (var pair in new List<System.Collections.Generic.KeyValuePair<IntPtr, ArmourStart>>(ArmourStarts))
            {
                if (!Alive(pair.Value.Component)) ArmourStarts.Remove(pair.Key);
            }
            if (!ArmourStarts.TryGetValue(__instance.Pointer, out var observation) ||
                observation.Instance != __instance.GetInstanceID())
            {
                observation = new ArmourStart(__instance);
                ArmourStarts[__instance.Pointer] = observation;
            }
            // Completed is true only when the original ran, this is the first Start and the
            // subscription is exact; a second Start makes Count 2 and Completed false, and
            // ReadNativeInitialization then rejects.
            observation.Count++;
            observation.Completed = __runOriginal && observation.Count == 1 &&
                HasExactArmourSubscription(__instance);
        }
        catch (Exception)
        {
            // An exception clears completion instead of leaving a stale success.
            if (ArmourStarts.TryGetValue(__instance.Pointer, out var observation))
            {
                observation.Completed = false;
            }
        }
    }

    /// <summary>
    /// True when the clothing system's equipped event holds exactly one handler that is this
    /// armour's OnClothingEquippedEvent(int, ItemInstance).
    /// </summary>
    private static bool HasExactArmourSubscription(PlayerArmourSystem armour)
    {
        // Compares by target pointer, method name, declaring type name and both parameter type
        // names.
        bool Matches(Il2CppSystem.Delegate entry) =>
            entry.Target != null && !entry.Target.WasCollected &&
            entry.Target.Pointer == armour.Pointer &&
            entry.Method != null &&
            string.Equals(entry.Method.Name, nameof(PlayerArmourSystem.OnClothingEquippedEvent),
                          StringComparison.Ordinal) &&
            entry.Method.DeclaringType?.FullName == typeof(PlayerArmourSystem).FullName &&
            entry.Method.GetParameters().Length == 2 &&
            entry.Method.GetParameters()[0].ParameterType.FullName == typeof(int).FullName &&
            entry.Method.GetParameters()[1].ParameterType.FullName ==
                typeof(global::Sons.Inventory.ItemInstance).FullName;
        if (!Alive(armour._clothingSystem)) return false;
        var delegateChain = armour._clothingSystem.OnClothingEquipped;
        if (delegateChain == null || delegateChain.WasCollected) return false;
        // A delegate whose delegates array is null is treated as a single handler and tested
        // directly.
        var multicast = delegateChain.TryCast<Il2CppSystem.MulticastDelegate>();
        var delegates = multicast?.delegates;
        if (delegates == null) return Matches(delegateChain);
        // An empty list or one longer than 256 entries is rejected.
        if (delegates.WasCollected || delegates.Length == 0 || delegates.Length > 256)
        {
            return false;
        }
        var matches = 0;
        foreach (var entry in delegates)
        {
            // Nested multicast entries reject the chain. With three handlers, one match returns
            // true and two matches return false.
            if (entry == null || entry.WasCollected ||
                entry.TryCast<Il2CppSystem.MulticastDelegate>()?.delegates != null)
            {
                return false;
            }
            if (Matches(entry)) matches++;
        }
        return matches == 1;
    }

    /// <summary>
    /// Gates both owner publisher methods; a skip requested by an earlier prefix stays a skip.
    /// </summary>
    private static bool BeforeOwnerPublisher(CoopMecanimReplicator __instance, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        // Without hooks on this thread, or for a null instance, the native method runs.
        if (!HooksAvailable || __instance == null) return true;
        foreach (var carrier in Carriers.Values)
        {
            // A carrier's replicator publishes once presentation is released, or while held if
            // PlayerPreservation allows the call. In both cases the carrier must be live,
            // unfailed, restored, gameplay-active and current for the motor.
            if (carrier._replicator.Pointer == __instance.Pointer)
                return (!carrier._presentationHeld ||
                        PlayerPreservation.AllowsNativeAnimationInvocation(
                            __instance)) &&
                       !carrier._disposed &&
                       carrier.FailureReason == null &&
                       carrier._survivalRestored &&
                       carrier._bridge?.IsGameplayActive == true &&
                       carrier.IsCurrentForMotor;
        }
        // Outputs of other replicators run unless they belong to a current
        // carrier.
        return !PlayerRoles.IsCurrentCarrier(__instance.entity);
    }

    /// <summary>
    /// After a native detach, the carrier whose setup it is gets disposed, is removed from the
    /// registry, and its armour observation is dropped.
    /// </summary>
    private static void AfterCarrierDetached(BoltPlayerSetup __instance, bool __runOriginal)
    {
        if (!HooksAvailable || __instance == null || !__runOriginal) return;
        PlayerCarrier? carrier = null;
        foreach (var candidate in Carriers.Values)
        {
            if (candidate._setup.Pointer == __instance.Pointer)
            {
                carrier = candidate;
                break;
            }
        }
        if (carrier == null) return;
        carrier.Dispose();
        Carriers.Remove(carrier._entity.Pointer);
        if (Alive(__instance._armourSystem))
        {
            ArmourStarts.Remove(__instance._armourSystem.Pointer);
        }
    }

    /// <summary>
    /// Start observation for one armour component: its instance ID, how many Starts were seen, and
    /// whether the first completed with an exact subscription.
    /// </summary>
    private sealed class ArmourStart(PlayerArmourSystem component)
    {
        internal readonly PlayerArmourSystem Component = component;
        internal readonly int Instance = component.GetInstanceID();
        internal int Count;
        internal bool Completed;
    }

    /// <summary>
    /// Accepts only a declared, parameterless, non-static void method. It reads the Il2Cpp method
    /// information pointer from the generated field, and the first pointer stored there must equal
    /// the game module's base address plus the given offset. Any mismatch throws, which aborts
    /// Install.
    /// </summary>
    private static MethodInfo Qualify(Type type, string name, int rva)
    {
        var method = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes);
        if (method == null || method.IsStatic || method.ReturnType != typeof(void))
        {
            throw new MissingMethodException(type.FullName, name);
        }
        var pointerField = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
        object? pointerValue = pointerField?.GetValue(null);
        if (pointerValue is not IntPtr pointer || pointer == IntPtr.Zero)
        {
            throw new InvalidOperationException("Native startup method information is unavailable: " + name);
        }
        var module = GetModuleHandle("GameAssembly.dll");
        if (module == IntPtr.Zero || Marshal.ReadIntPtr(pointer) != IntPtr.Add(module, rva))
        {
            throw new InvalidOperationException("Native startup entry changed: " + name);
        }
        return method;
    }
}
