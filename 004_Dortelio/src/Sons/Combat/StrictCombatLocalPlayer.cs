/*
 * Captures the local player's game objects once, after checking the world state, the Bolt client
 * session, the actor network id and the loaded scene. Every later read is guarded by IsCurrent,
 * which compares each cached reference by native pointer against the live singletons. A mismatch,
 * world change or exception retires the instance and clears its references; a retired instance
 * never becomes current again. TryRead copies validated health, sickness and death flags into a
 * snapshot. TryGetArmour, TryReadPresentationPosition and TryGetLifeBarrierObjects hand out
 * objects under the same checks.
 */
using System;
using Bolt;
using global::Sons.StatSystem;
using global::Sons.Multiplayer;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dortelio.Sons.Combat;

internal sealed partial class StrictCombatLocalPlayer
{
    private readonly StrictCombatBinding _binding;
    /// <summary>
    /// World event count at capture. Any later difference makes IsCurrent retire the instance with
    /// WorldChanged.
    /// </summary>
    private readonly int _worldEventCount;
    /// <summary>
    /// Handle of the entity's scene at capture. IsCurrent requires the same handle, so a reloaded
    /// scene counts as a world change.
    /// </summary>
    private readonly int _sceneHandle;
    private TheForest.Utils.LocalPlayer? _local;
    private BoltEntity? _entity;
    private Bolt.Entity? _attachment;
    private PlayerStats _stats;
    private Vitals _vitals;
    private global::Sons.StatSystem.StatsManager? _statsManager;
    private HealthStat? _health;
    private SicknessStat? _sickness;
    /// <summary>
    /// Once true, IsCurrent returns false at once, before touching any of the cleared references.
    /// </summary>
    private bool _retired;
    /// <summary>
    /// Static flags passed by ref to ReportOnce. They are shared by all instances, one flag for
    /// read failures and one for currency-check failures.
    /// </summary>
    private static int _readFailureReported;
    private static int _currentFailureReported;

    private StrictCombatLocalPlayer(
        StrictCombatBinding binding,
        int worldEventCount,
        int sceneHandle,
        TheForest.Utils.LocalPlayer local,
        BoltEntity entity,
        Bolt.Entity attachment,
        PlayerStats stats,
        Vitals vitals,
        HealthStat health,
        SicknessStat sickness)
    {
        _binding = binding;
        _worldEventCount = worldEventCount;
        _sceneHandle = sceneHandle;
        _local = local;
        _entity = entity;
        _attachment = attachment;
        _stats = stats;
        _vitals = vitals;
        // The stats manager is taken from vitals, not passed in. IsCurrent later requires vitals
        // to still point at this same manager.
        _statsManager = vitals._statsManager;
        _health = health;
        _sickness = sickness;
    }

    /// <summary>
    /// Returns false with a default position if the entity is not current, the transform is dead,
    /// or any coordinate is NaN or infinite.
    /// </summary>
    internal bool TryReadPresentationPosition(out Vector3 position)
    {
        position = default;
        if (!IsCurrent(out StrictCombatLocalReadStatus freshness))
        {
            return false;
        }
        var transform = _entity!.transform;
        if (!Live(transform))
        {
            return false;
        }
        Vector3 read = transform.position;
        // Currency and transform identity are checked again after the read, so a position read
        // from a replaced entity or transform is discarded.
        if (!float.IsFinite(read.x) || !float.IsFinite(read.y) || !float.IsFinite(read.z)
            || !IsCurrent(out freshness)
            || !Same(transform, _entity!.transform))
        {
            return false;
        }
        position = read;
        return true;
    }

    internal static bool TryCapture(
        in StrictCombatBinding binding,
        out StrictCombatLocalPlayer? player,
        out StrictCombatLocalReadStatus status)
    {
        player = null;
        // Every early return below reports PlayerUnavailable unless a later branch sets a more
        // specific status.
        status = StrictCombatLocalReadStatus.PlayerUnavailable;
        try
        {
            GameState state = GameRuntime.State;
            if (!state.IsInWorld
                || !TheForest.Utils.LocalPlayer.IsInWorld
                || !BoltNetwork.isRunning
                || !BoltNetwork.isClient)
            {
                return false;
            }
            // The frame is recorded so that a capture spanning a frame boundary can be rejected at
            // the end.
            int frame = Time.frameCount;
            var local = TheForest.Utils.LocalPlayer._instance;
            var entity = TheForest.Utils.LocalPlayer.Entity;
            var stats = TheForest.Utils.LocalPlayer.Stats;
            var vitals = TheForest.Utils.LocalPlayer.Vitals;
            if (!Live(local) || !Live(entity) || !entity!.isAttached || !Live(stats)
                || !Live(vitals) || !Same(stats!._vitals, vitals))
            {
                return false;
            }
            var attachment = entity!._entity;
            var health = vitals!._health;
            var sickness = vitals!._sickness;
            if (!Live(attachment) || !Live(health) || !Live(sickness))
            {
                return false;
            }
            // A live, attached player whose packed network id differs from the binding is reported
            // as ActorMismatch, not as unavailable.
            if (entity.networkId.PackedValue != binding.ActorNetworkId)
            {
                status = StrictCombatLocalReadStatus.ActorMismatch;
                return false;
            }
            Scene sceneValue = entity.gameObject.scene;
            if (!sceneValue.IsValid() || !sceneValue.isLoaded)
            {
                return false;
            }
            var captured = new StrictCombatLocalPlayer(
                binding,
                state.WorldEventCount,
                sceneValue.handle,
                local!,
                entity,
                attachment!,
                stats!,
                vitals!,
                health,
                sickness!);
            // The new instance must also pass IsCurrent, which adds the registered-stats scan. If
            // IsCurrent succeeded but the frame advanced, the Success status is rewritten to
            // Unavailable, and the instance is retired either way.
            if (!captured.IsCurrent(out status) || frame != Time.frameCount)
            {
                captured.Retire();
                if (status == StrictCombatLocalReadStatus.Success)
                {
                    status = StrictCombatLocalReadStatus.Unavailable;
                }
                return false;
            }
            player = captured;
            status = StrictCombatLocalReadStatus.Success;
            return true;
        }
        catch (Exception)
        {
            // No instance escapes on an exception, and player stays null.
            status = StrictCombatLocalReadStatus.Failed;
            return false;
        }
    }

    internal bool Matches(in StrictCombatBinding binding)
    {
        return binding.SameBinding(in _binding);
    }

    /// <summary>
    /// Reads the armour system, re-checks currency, then re-reads the field. If the pointer changed
    /// in between, the result is AttachmentChanged.
    /// </summary>
    internal bool TryGetArmour(
        out global::Sons.Wearable.Armour.PlayerArmourSystem? armour,
        out StrictCombatLocalReadStatus status)
    {
        armour = null;
        if (!IsCurrent(out status))
        {
            return false;
        }
        try
        {
            var value = _stats._armourSystem;
            if (!Live(value))
            {
                status = StrictCombatLocalReadStatus.PlayerUnavailable;
                return false;
            }
            if (!IsCurrent(out status))
            {
                return false;
            }
            if (!Same(value, _stats._armourSystem))
            {
                status = StrictCombatLocalReadStatus.AttachmentChanged;
                return false;
            }
            armour = value;
            return true;
        }
        catch (Exception)
        {
            status = StrictCombatLocalReadStatus.Failed;
            return false;
        }
    }

    /// <summary>
    /// Objects are handed out only when the six listed vitals stats are live, and no healing or
    /// final-death flag is set. None of the pending calls may be scheduled, and no active respawn
    /// timer GUI may exist. A last IsCurrent decides the result after all these checks.
    /// </summary>
    internal bool TryGetLifeBarrierObjects(
        out PlayerStats? stats,
        out MultiplayerRespawnTimer? timer,
        out Vitals? vitals,
        out HealthStat? health,
        out SicknessStat? sickness)
    {
        stats = null;
        timer = null;
        vitals = null;
        health = null;
        sickness = null;

        if (!IsCurrent(out _))
        {
            return false;
        }
        if (!Live(_vitals._strength)
            || !Live(_vitals._vitality)
            || !Live(_vitals._stamina)
            || !Live(_vitals._hydration)
            || !Live(_vitals._fullness)
            || !Live(_vitals._rested))
        {
            return false;
        }
        if (_stats._healing || _stats._isHealing || _stats._doFinalDeath)
        {
            return false;
        }
        foreach (string name in StrictCombatLifePendingCalls.Names)
        {
            if (_stats.IsInvoking(name))
            {
                return false;
            }
        }
        var respawnTimer = _stats._mpRespawnTimerGui;
        // A missing timer passes and is returned as null. A collected or destroyed timer, or one
        // active in the hierarchy, blocks the handout.
        if (respawnTimer != null
            && (respawnTimer.WasCollected || !respawnTimer
                || respawnTimer.gameObject.activeInHierarchy))
        {
            return false;
        }
        stats = _stats;
        timer = respawnTimer;
        vitals = _vitals;
        health = _health;
        sickness = _sickness;
        return IsCurrent(out _);
    }

    internal bool TryRead(
        StrictCombatClient owner,
        in StrictCombatBinding binding,
        in StrictCombatSnapshot state,
        out StrictCombatLocalSnapshot? snapshot,
        out StrictCombatLocalReadStatus status)
    {
        snapshot = null;
        // A different binding retires this instance permanently, so the caller must capture a new
        // player.
        if (!Matches(in binding))
        {
            status = StrictCombatLocalReadStatus.AttachmentChanged;
            Retire();
            return false;
        }
        if (!IsCurrent(out status))
        {
            return false;
        }
        try
        {
            int frame = Time.frameCount;
            var vitals = _vitals;
            var health = _health;
            var sickness = _sickness;
            // Every field is copied once before validation, so the range checks and the snapshot
            // use the same values.
            float currentHealth = health._currentValue;
            float minimumHealth = health._min;
            float maximumHealth = health._max;
            float targetHealth = vitals._targetHealth;
            float sicknessValue = sickness._currentValue;
            int dyingState = (int)_stats._dyingState;
            bool hasDied = vitals._hasDied;
            bool downed = _stats._playerIsDowned;
            bool respawning = _stats._respawning;
            // Values must be finite, max above zero, min ≤ current ≤ max, and sickness ≥ 0. For
            // example, min 0, max 100, current 100 passes, while current 100.5 fails. InvalidState
            // does not retire the instance.
            if (!float.IsFinite(currentHealth) || !float.IsFinite(minimumHealth)
                || !float.IsFinite(maximumHealth) || !float.IsFinite(targetHealth)
                || !float.IsFinite(sicknessValue) || maximumHealth <= 0f
                || minimumHealth > maximumHealth || currentHealth < minimumHealth
                || currentHealth > maximumHealth || sicknessValue < 0f)
            {
                status = StrictCombatLocalReadStatus.InvalidState;
                return false;
            }
            if (!IsCurrent(out status))
            {
                return false;
            }
            // A read that crossed a frame boundary is rejected, so a snapshot's frame always
            // matches the frame its values came from.
            if (frame != Time.frameCount)
            {
                status = StrictCombatLocalReadStatus.Unavailable;
                return false;
            }
            snapshot = new StrictCombatLocalSnapshot(
                owner,
                this,
                frame,
                binding,
                state,
                currentHealth,
                minimumHealth,
                maximumHealth,
                targetHealth,
                sicknessValue,
                dyingState,
                hasDied,
                downed,
                respawning);
            status = StrictCombatLocalReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            // The exception is reported at most once across all instances, and the instance is
            // retired.
            StrictCombatDiagnostics.ReportOnce(
                ref _readFailureReported,
                "local player read",
                exception);
            Retire();
            status = StrictCombatLocalReadStatus.Failed;
            return false;
        }
    }

    internal bool IsCurrent(out StrictCombatLocalReadStatus status)
    {
        // Preset so that any identity mismatch below reports AttachmentChanged. World and scene
        // changes overwrite it with WorldChanged.
        status = StrictCombatLocalReadStatus.AttachmentChanged;
        if (_retired)
        {
            return false;
        }
        try
        {
            GameState state = GameRuntime.State;
            if (!state.IsInWorld
                || state.WorldEventCount != _worldEventCount
                || !TheForest.Utils.LocalPlayer.IsInWorld
                || !BoltNetwork.isRunning
                || !BoltNetwork.isClient)
            {
                Retire();
                status = StrictCombatLocalReadStatus.WorldChanged;
                return false;
            }
            // Each cached object must still be the same native object, compared by pointer, as the
            // live singleton or parent field. The actor id and the stats registration must also be
            // unchanged.
            if (!Same(_local, TheForest.Utils.LocalPlayer._instance)
                || !Same(_entity, TheForest.Utils.LocalPlayer.Entity)
                || !_entity!.isAttached
                || !Same(_attachment, _entity._entity)
                || _entity.networkId.PackedValue != _binding.ActorNetworkId
                || !Same(_stats, TheForest.Utils.LocalPlayer.Stats)
                || !Same(_vitals, TheForest.Utils.LocalPlayer.Vitals)
                || !Same(_stats._vitals, _vitals)
                || !Same(_health, _vitals._health)
                || !Same(_sickness, _vitals._sickness)
                || !Same(_statsManager, _vitals._statsManager)
                || !HasRegisteredHealth())
            {
                Retire();
                return false;
            }
            Scene sceneValue = _entity.gameObject.scene;
            if (!sceneValue.IsValid() || !sceneValue.isLoaded
                || sceneValue.handle != _sceneHandle)
            {
                Retire();
                status = StrictCombatLocalReadStatus.WorldChanged;
                return false;
            }
            status = StrictCombatLocalReadStatus.Success;
            return true;
        }
        catch (Exception exception)
        {
            StrictCombatDiagnostics.ReportOnce(
                ref _currentFailureReported,
                "local player check",
                exception);
            Retire();
            status = StrictCombatLocalReadStatus.Failed;
            return false;
        }
    }

    /// <summary>
    /// Clears every reference, including the non-nullable _stats and _vitals. The _retired check in
    /// IsCurrent keeps guarded methods from reaching these nulls.
    /// </summary>
    internal void Retire()
    {
        _retired = true;
        _local = null;
        _entity = null;
        _attachment = null;
        _stats = null!;
        _vitals = null!;
        _statsManager = null;
        _health = null;
        _sickness = null;
    }

    /// <summary>
    /// Scans the stats manager's list, skipping null entries and failing on any collected one. The
    /// list must contain exactly one HealthStat and one SicknessStat, each being the cached
    /// instance. For example, two HealthStats return false.
    /// </summary>
    private bool HasRegisteredHealth()
    {
        var stats = _statsManager!._stats;
        if (!Live(stats))
        {
            return false;
        }
        int count = stats.Count;
        bool foundHealth = false;
        bool foundSickness = false;
        for (int i = 0; i < count; i++)
        {
            var stat = stats[i];
            if (stat is null)
            {
                continue;
            }
            if (!Live(stat))
            {
                return false;
            }
            if (stat.TryCast<HealthStat>() is not null)
            {
                if (foundHealth || !Same(stat, _health))
                {
                    return false;
                }
                foundHealth = true;
            }
            else if (stat.TryCast<SicknessStat>() is not null)
            {
                if (foundSickness || !Same(stat, _sickness))
                {
                    return false;
                }
                foundSickness = true;
            }
        }
        // The count and list identity are checked again, so a list replaced or resized during the
        // scan is rejected.
        return foundHealth && foundSickness && count == stats.Count
            && Same(stats, _statsManager!._stats);
    }

    private static bool Live(Il2CppObjectBase? value)
    {
        return value is not null && !value.WasCollected;
    }

    /// <summary>
    /// Besides the null and collection checks, Unity's bool conversion is false for destroyed
    /// objects.
    /// </summary>
    private static bool Live(UnityEngine.Object? value)
    {
        return value != null && !value!.WasCollected && value;
    }

    /// <summary>
    /// Both references must be live, so two dead or null references never count as the same object.
    /// </summary>
    private static bool Same(Il2CppObjectBase? first, Il2CppObjectBase? second)
    {
        return Live(first) && Live(second) && first!.Pointer == second!.Pointer;
    }

    private static bool Same(UnityEngine.Object? first, UnityEngine.Object? second)
    {
        return Live(first) && Live(second) && first!.Pointer == second!.Pointer;
    }
}
