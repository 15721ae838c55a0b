/*
 * Drives one server-side player actor through the Alive, Downed, Reviving and Dead phases by
 * writing native stat, vitals and player-state fields and reading them back. Mutating entry points
 * run only on the creating thread, pass Ready and RequireCurrent, hold _busy while working, and
 * turn any exception into a single recorded FailureReason that blocks later mutation. Each life
 * change goes through Commit, which advances _transitionSequence, builds and verifies
 * PendingTransition and queues it for the source route before survival acknowledges it. Queued
 * commands are served from the front and retired strictly in sequence, while a burning StartDeath
 * also runs the burning timeline.
 */
using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Owns the server-side life of one restored player actor: settles owned stat
/// damage into downing, applies server-created revive requests, reserves and
/// completes final death against inventory custody, runs the burning-death
/// timeline and serves the committed source life commands strictly in order.
/// Source respawn remains fail-closed.
/// </summary>
public sealed partial class PlayerLifeAuthority : IDisposable
{
    /// <summary>
    /// Thread that created the owner; entry points compare against it and refuse or throw on any
    /// other thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// FIFO of committed transitions awaiting source acknowledgement: Commit appends, and index 0
    /// is the command served and retired next.
    /// </summary>
    private readonly System.Collections.Generic.List<PlayerLifeTransition> _sourceTransitions = new(2);
    private PlayerStatProjection? _lifeProjection;
    private PlayerLifeTransition? _burnTransition;
    /// <summary>
    /// Receipt of the single burning stop, meaningful only while _burnCommitted is true; reset to
    /// default by BeginBurningDeath.
    /// </summary>
    private PlayerLifeBurnFrame _burnReceipt;
    /// <summary>
    /// _burnCommitted is set once the fire is stopped; _burnSourceCompleted is set once the source
    /// acknowledges that stop, which StartDeath retirement waits for.
    /// </summary>
    private bool _burnCommitted, _burnSourceCompleted;
    /// <summary>
    /// _burnDue is when the next stage step is due; _burnExpectedTime mirrors _stats._burnTime so
    /// an outside write is detected; _burnLastTime rejects time moving backward.
    /// </summary>
    private float _burnStartedAt, _burnDue, _burnExpectedTime, _burnLastTime;
    /// <summary>
    /// _burnStage is 0 during the first 2 seconds, 1 during the next second and 2 once the death
    /// prompt is reached; _burnLastFrame rejects a second advance in the same frame.
    /// </summary>
    private int _burnStage, _burnLastFrame;
    private PlayerLifeRoute? _sourceRoute;
    /// <summary>
    /// Guards TryPumpServerBoundary against reentry through the survival and route pumps it calls.
    /// </summary>
    private bool _boundaryPumping;
    private readonly PlayerBridge _bridge;
    private readonly PlayerCarrier _carrier;
    private readonly PlayerSurvivalRuntime _survival;
    private PlayerStats? _stats;
    private global::Vitals? _vitals;
    private IPlayerState? _state;
    private PlayerInventoryAuthority? _inventory;
    /// <summary>
    /// _deathTransaction is nonzero only between TryBeginFinalDeath and TryCompleteFinalDeath.
    /// While it is set, revive, forced drops and a second reservation are refused.
    /// </summary>
    private ulong _transitionSequence, _deathTransaction, _deathLastTransaction, _deathBagId;
    /// <summary>
    /// Held for the duration of each mutating call so Ready refuses nested or overlapping
    /// mutations.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// True when no burning death is running or its death prompt has been
    /// reached.
    /// </summary>
    private bool BurningPromptSettled
        => _burnTransition == null || _burnStage == 2;

    /// <summary>
    /// Starts the burning-death timeline for the pending StartDeath
    /// transition of a burning actor.
    /// </summary>
    internal void BeginBurningDeath(
        PlayerLifeTransition transition,
        float time,
        int frame)
    {
        RequireCurrent();
        // Requires that no earlier burn is still short of its prompt and that the transition is
        // the pending StartDeath. The stat fire flag and the player-state fire effect must both be
        // on, with a finite, nonnegative burn time.
        if (_sourceRoute == null
            || _lifeProjection == null
            || !BurningPromptSettled
            || transition != PendingTransition
            || transition.SourceAction
               != PlayerLifeSourceAction.StartDeath
            || !_stats!._isOnFire
            || !float.IsFinite(_stats._burnTime)
            || _stats._burnTime < 0f
            || !float.IsFinite(time)
            || !_state!.FX_Fire)
        {
            throw new InvalidOperationException(
                "Burning death requires its exact active server effect and " +
                "frame clock.");
        }

        _burnTransition = transition;
        _burnStartedAt = _burnLastTime = time;
        _burnLastFrame = frame;
        // Example: starting at time 10, the stage steps at 12 and the death prompt follows at 13.
        _burnDue = time + 2f;
        _burnStage = 0;
        // Snapshot compared on every advance to detect any other writer of _burnTime.
        _burnExpectedTime = _stats._burnTime;
        _burnCommitted = _burnSourceCompleted = false;
        _burnReceipt = default;
    }

    /// <summary>
    /// Advances the burning-death timeline by one rendered frame: burns down
    /// the remaining time and stops the fire when it expires or when the
    /// death prompt is reached.
    /// </summary>
    internal bool AdvanceBurningDeath(
        float seconds,
        float time,
        int frame,
        ulong revision)
    {
        // Returns false with no work when no burn is running or the prompt stage was reached; true
        // means one frame was consumed.
        if (_burnTransition == null || _burnStage == 2) return false;
        RequireCurrent();
        // Before the stop, the fire flags must still be on; after it, both must be off. Any
        // outside change to fire, burn time, phase or pending transition throws instead of
        // continuing.
        if (!float.IsFinite(seconds)
            || seconds < 0f
            || !float.IsFinite(time)
            || time < _burnLastTime
            || frame == _burnLastFrame
            || Phase != PlayerLifePhase.Downed
            || _burnTransition != PendingTransition
            || _stats!._burnTime != _burnExpectedTime
            || _stats._isOnFire == _burnCommitted
            || _state!.FX_Fire == _burnCommitted)
        {
            throw new InvalidOperationException(
                "The retained burning death timeline lost its exact numeric/" +
                "effect owner.");
        }

        _burnLastTime = time;
        _burnLastFrame = frame;
        if (!_burnCommitted)
        {
            // Example: a burn time of 1.5 with 0.5-second frames reaches 0 on the third frame and
            // stops with cause Expired, while the stage timer keeps running.
            _stats._burnTime -= seconds;
            _burnExpectedTime = _stats._burnTime;
            if (_burnExpectedTime <= 0f)
            {
                CommitBurningStop(
                    PlayerLifeBurnCause.Expired,
                    time,
                    revision);
            }
        }

        // Stages follow absolute time, not summed seconds, so even a long frame steps at most one
        // stage per call.
        if (time >= _burnDue)
        {
            if (_burnStage == 0)
            {
                _burnStage = 1;
                _burnDue = time + 1f;
            }
            else
            {
                // If the fire already expired, the stop is not repeated, but the prompt stage is
                // still reached.
                if (!_burnCommitted)
                    CommitBurningStop(
                        PlayerLifeBurnCause.DeathPrompt,
                        time,
                        revision);
                _burnStage = 2;
            }
        }

        return true;
    }

    /// <summary>
    /// Stops the fire once and retains the receipt of that stop.
    /// </summary>
    private void CommitBurningStop(
        PlayerLifeBurnCause cause,
        float time,
        ulong revision)
    {
        // The receipt records the elapsed burning time and the burn time left at the stop, both
        // captured before the fields are cleared.
        var receipt = new PlayerLifeBurnFrame(
            PlayerLifeBurnMessage.Commit,
            Migration,
            _bridge.Plan.Generation,
            ActorNetworkId,
            LifeGeneration,
            _burnTransition!.Sequence,
            revision,
            _lifeProjection!.LifePublishedSequence,
            time - _burnStartedAt,
            _stats!._burnTime,
            cause);
        // A second stop throws, so at most one receipt exists per burning death.
        if (_burnCommitted || !receipt.IsValid)
            throw new InvalidOperationException(
                "The native burning stop has no valid exact receipt.");

        _stats._burnTime = 0f;
        _stats._isOnFire = false;
        _state!.FX_Fire = false;
        // Reads the fields back after writing; a mismatch throws rather than retrying the stop.
        if (_stats._burnTime != 0f || _stats._isOnFire || _state.FX_Fire)
            throw new InvalidOperationException(
                "Server burning stop readback is unconfirmed; never replay.");

        _burnExpectedTime = 0f;
        _burnReceipt = receipt;
        _burnCommitted = true;
    }

    /// <summary>
    /// Returns the committed burning-stop receipt when it matches the given
    /// command.
    /// </summary>
    internal bool TryReadBurningCommit(
        in PlayerLifeFrame command,
        out PlayerLifeBurnFrame receipt)
    {
        RequireCurrent();
        receipt = default;
        // The assignment inside the condition copies the receipt out only after the commit exists
        // and matches the command; otherwise the out value stays default.
        return _burnCommitted && _burnReceipt.MatchesCommand(command)
            && (receipt = _burnReceipt) is { };
    }

    /// <summary>
    /// Records the source's acknowledgement of the committed burning stop
    /// for the current source command.
    /// </summary>
    internal bool TryAcknowledgeBurning(
        PlayerLifeRoute route,
        in PlayerLifeBurnFrame receipt)
    {
        RequireCurrent();
        // The acknowledgement must name the same commit and the source command now at the front of
        // the queue; a mismatch returns false without faulting.
        if (route != _sourceRoute
            || !_burnCommitted
            || receipt.Kind != PlayerLifeBurnMessage.Acknowledgement
            || !_burnReceipt.SameCommit(receipt)
            || !TryReadSourceCommand(out var sourceLife)
            || !receipt.MatchesCommand(sourceLife))
        {
            return false;
        }

        _burnSourceCompleted = true;
        return true;
    }

    /// <summary>
    /// The survival owner's current life intake transaction.
    /// </summary>
    internal ulong IntakeTransaction => _survival.LifeIntakeTransaction;

    /// <summary>
    /// Sequence of the last source life command acknowledged as completed.
    /// </summary>
    public ulong SourceCompletedSequence { get; private set; }

    /// <summary>
    /// Captures the actor's current stat values.
    /// </summary>
    internal PlayerStatValues ReadCommittedSourceValues()
        => PlayerStatValues.Capture(_stats!);

    /// <summary>
    /// Reads the actor's current burn time.
    /// </summary>
    internal float ReadCommittedBurnTime() => _stats!._burnTime;

    /// <summary>
    /// Pumps survival, the life boundary and the source route once per
    /// rendered update, then reports whether numeric publication may
    /// proceed. Any failure faults this owner.
    /// </summary>
    internal PlayerLifeBoundaryResult TryPumpServerBoundary(out string detail)
    {
        detail = FailureReason
            ?? "The exact server life route must be active on its render thread.";
        // Refuses inside a fixed timestep, during reentry or while another mutation is busy; this
        // refusal returns Faulted without recording a failure.
        if (_boundaryPumping || _busy || IsDisposed || FailureReason != null
            || _sourceRoute == null || Environment.CurrentManagedThreadId != _thread
            || Time.inFixedTimeStep)
        {
            return PlayerLifeBoundaryResult.Faulted;
        }

        _boundaryPumping = true;
        try
        {
            RequireCurrent();
            // Order matters: survival advances first, then pending damage or downing settles, then
            // the route pumps, and only then is publication read.
            if (!_survival.TryAdvance(out _, out detail))
            {
                throw new InvalidOperationException(
                    _survival.FailureReason ?? detail);
            }
            var lifeSettled = TrySettleSurvivalBoundary(out detail);
            // An unsettled boundary with no recorded failure is carried forward as Pending instead
            // of being thrown.
            if (!lifeSettled
                && (FailureReason != null || _survival.FailureReason != null))
            {
                throw new InvalidOperationException(
                    FailureReason ?? _survival.FailureReason!);
            }
            if (!_sourceRoute.TryPump(out var routeDetail))
                throw new InvalidOperationException(
                    _sourceRoute.FailureReason ?? routeDetail);
            var lifePublication =
                _survival.ReadLifePublicationBoundary(this, out detail);
            if (lifePublication != PlayerLifeBoundaryResult.Settled)
                return lifePublication;
            // Publication stays pending while a source command, a burn short of its prompt or a
            // forced-drop transition is still retained.
            if (!lifeSettled || HasPendingSourceAction || !BurningPromptSettled
                || _sourceRoute.HasPendingForcedTransition)
            {
                detail = "Life/burning work remains retained; numeric " +
                    "publication is withheld while delivery continues.";
                return PlayerLifeBoundaryResult.Pending;
            }

            detail = "Current rendered survival, life, burning and source " +
                "receipts are settled for stat publication.";
            return PlayerLifeBoundaryResult.Settled;
        }
        catch (Exception ex)
        {
            // Any throw from this owner or its collaborators ends in a recorded fault and a
            // Faulted result.
            Fault("Server life pump is unconfirmed: " + ex.Message, out detail);
            return PlayerLifeBoundaryResult.Faulted;
        }
        finally
        {
            _boundaryPumping = false;
        }
    }

    /// <summary>
    /// Serves the numeric values of the current source command when it equals
    /// the given command. The read does not advance delivery.
    /// </summary>
    internal bool TryReadSourceValues(
        in PlayerLifeFrame command,
        out PlayerLifeValuesFrame values)
    {
        values = default;
        // Only the front command is served; a command for a later queued transition returns false.
        if (!TryReadSourceCommand(out var committed) || committed != command)
            return false;
        var transition = _sourceTransitions[0];
        values = new PlayerLifeValuesFrame(
            Migration,
            _bridge.Plan.Generation,
            ActorNetworkId,
            transition.Sequence,
            transition.IntakeTransaction,
            transition.NumericValues);
        return values.MatchesCommand(command);
    }

    /// <summary>
    /// Binds the source route and stat projection once, before gameplay is
    /// active.
    /// </summary>
    internal bool BindSourceRoute(
        PlayerBridge bridge,
        PlayerLifeRoute route,
        PlayerStatProjection projection)
    {
        // Binding happens once: a second call, a different bridge or already active gameplay
        // returns false.
        if (bridge != _bridge || route is null || projection is null
            || _sourceRoute != null || bridge.IsGameplayActive || IsDisposed
            || FailureReason != null || Environment.CurrentManagedThreadId != _thread)
        {
            return false;
        }

        RequireCurrent();
        _sourceRoute = route;
        _lifeProjection = projection;
        return true;
    }

    /// <summary>
    /// Builds the wire command for the oldest retained source transition.
    /// </summary>
    internal bool TryReadSourceCommand(out PlayerLifeFrame command)
    {
        command = default;
        RequireCurrent();
        // An empty queue returns false; otherwise the front transition is encoded, and an invalid
        // encoding throws.
        if (_sourceTransitions.Count == 0) return false;
        var transition = _sourceTransitions[0];
        command = new PlayerLifeFrame(
            PlayerLifeMessage.Command,
            Migration,
            _bridge.Plan.Generation,
            ActorNetworkId,
            transition.LifeGeneration,
            transition.Sequence,
            transition.SurvivalRevision,
            transition.IntakeTransaction,
            transition.Phase,
            transition.SourceAction,
            transition.DeathTypeSource,
            transition.Health,
            transition.TargetHealth,
            transition.BurnTime);
        if (!command.IsValid)
            throw new InvalidOperationException(
                "The committed life action has no valid wire representation.");
        return true;
    }

    /// <summary>
    /// Retires the exact sent source action and advances the source route
    /// strictly afterward. A burning StartDeath waits for its acknowledged
    /// burning stop; Respawn has no owner here and stays retained; a
    /// completed ResetFromHeal returns the actor to its alive life and
    /// completes the matching survival boundary.
    /// </summary>
    internal bool TryAcknowledgeSourceCommand(
        PlayerLifeRoute route,
        in PlayerLifeFrame acknowledgement,
        out string detail)
    {
        detail = "The exact sent source action must complete before its " +
            "retained queue can advance.";
        if (route != _sourceRoute || route is null
            || !Ready() || acknowledgement.Kind !=
                PlayerLifeMessage.Acknowledgement)
        {
            return false;
        }

        _busy = true;
        try
        {
            RequireCurrent();
            // Commands retire strictly in order: with SourceCompletedSequence at 2, only the
            // acknowledgement for command 3 is accepted.
            if (!TryReadSourceCommand(out var committed)
                || !committed.SameCommand(acknowledgement)
                || committed.Sequence != SourceCompletedSequence + 1ul)
            {
                return false;
            }
            // When the front StartDeath has flag value 4 set in its numeric values, retirement
            // also waits for the prompt stage, the source's burning acknowledgement and a receipt
            // with the same sequence.
            if (committed.Action == PlayerLifeSourceAction.StartDeath
                && (_sourceTransitions[0].NumericValues.Flags & 4u) != 0u
                && (!BurningPromptSettled
                    || !_burnSourceCompleted
                    || _burnReceipt.Sequence != committed.Sequence))
                return false;
            // Respawn is never retired here, so it stays at the front and blocks every later
            // command.
            if (committed.Action == PlayerLifeSourceAction.Respawn)
            {
                detail = "Respawn requires the replacement-life identity and " +
                    "inventory restoration owner.";
                return false;
            }
            if (committed.Action == PlayerLifeSourceAction.ResetFromHeal)
            {
                // A get-up completes only as the sole queued command, while Reviving, with the
                // actor matching its transition.
                if (_sourceTransitions.Count != 1
                    || Phase != PlayerLifePhase.Reviving
                    || !MatchesCurrentLifeState())
                {
                    return false;
                }
                // Retire exact pending numeric damage before the native
                // healing latch is released.
                if (!_survival.TryDrainBeforeLifeChange(this, out detail))
                    return false;
                // Releases the native healing latch and restores the hit-detection mode recorded
                // at preparation.
                _stats!._healing = false;
                _state!.IsInMidAction = false;
                HitDetection = _aliveHitDetection;
                Phase = PlayerLifePhase.Alive;
            }
            // The queue advances before survival completion, so a failed completion faults with
            // the transition already retired.
            SourceCompletedSequence = committed.Sequence;
            _sourceTransitions.RemoveAt(0);
            if (committed.Action == PlayerLifeSourceAction.ResetFromHeal
                && !_survival.TryCompleteSourceLife(
                    this,
                    committed.Sequence,
                    out detail))
            {
                return Fault(
                    "The source get-up completed but its server numeric " +
                    "boundary is unconfirmed: " + detail,
                    out detail);
            }

            detail = "Authenticated completion of the exact native source " +
                "action retained.";
            return true;
        }
        catch (Exception ex)
        {
            return Fault(
                "Source life completion is unconfirmed: " + ex.Message,
                out detail);
        }
        finally
        {
            _busy = false;
        }
    }

    public Guid Migration => _bridge.Plan.Id;
    public ulong ActorNetworkId => _bridge.NetworkId;
    /// <summary>
    /// Always 1; no code here creates a replacement life.
    /// </summary>
    public ulong LifeGeneration { get; } = 1;
    public ulong TransitionSequence => _transitionSequence;
    public PlayerLifePhase Phase { get; private set; }
    public PlayerLifeTransition? PendingTransition { get; private set; }
    public PlayerStatDamageReceipt? LastStatDamage { get; private set; }
    public bool HasPendingSourceAction => _sourceTransitions.Count != 0;
    public int PendingSourceTransitionCount => _sourceTransitions.Count;
    /// <summary>
    /// True unless the actor is a settled alive life: not disposed or
    /// faulted, alive, and without pending source, death or forced-drop work.
    /// </summary>
    public bool BlocksActorActions => IsDisposed || FailureReason != null
        || Phase != PlayerLifePhase.Alive || HasPendingSourceAction
        || _deathTransaction != 0
        || _sourceRoute?.HasPendingForcedTransition == true;
    public bool IsDisposed { get; private set; }
    public string? FailureReason { get; private set; }
    /// <summary>
    /// Turned off on downing and restored to the admitted mode when a get-up retires.
    /// </summary>
    internal bool HitDetection { get; private set; }
    private bool _aliveHitDetection;

    private PlayerLifeAuthority(
        PlayerBridge bridge,
        PlayerCarrier carrier,
        PlayerSurvivalRuntime survival)
    {
        _bridge = bridge;
        _carrier = carrier;
        _survival = survival;
    }

    /// <summary>
    /// Prepares the server life owner for a restored, alive actor and its
    /// not yet active survival owner.
    /// </summary>
    public static bool TryPrepare(
        PlayerBridge bridge,
        PlayerCarrier carrier,
        PlayerSurvivalRuntime survival,
        PlayerLifeAdmission approvedAdmission,
        out PlayerLifeAuthority? owner,
        out string detail)
    {
        owner = null;
        detail = "An exact restored remote server carrier, survival owner " +
            "and approved life/survival pair are required.";
        // Every precondition failure returns false with the default detail; only an exception
        // below changes it.
        if (!GameBuild.IsRecognized || bridge?.IsServer != true
            || bridge.IsDisposed
            || bridge.Peer.ServerSession == null || carrier == null
            || carrier.IsDisposed || carrier.IsPhysicsActive
            || survival is not { IsActive: false, IsDisposed: false }
            || approvedAdmission is null || Time.inFixedTimeStep)
        {
            return false;
        }

        PlayerLifeAuthority? candidate = null;
        try
        {
            // The admission must belong to the source actor's old network id and the restored
            // survival, and the bridge's current target must be the carrier's entity.
            if (approvedAdmission.SourceNetworkId != bridge.Plan.OldNetworkId
                || !approvedAdmission.Matches(carrier.RestoredSurvival)
                || !carrier.TryReadRestoredServerStats(out var stats)
                || !bridge.TryReadCurrentTarget(out var entity)
                || entity!.Pointer != carrier.Entity.Pointer
                || !InitialAlive(stats))
            {
                return false;
            }

            candidate = new PlayerLifeAuthority(bridge, carrier, survival);
            // Survival binds the candidate as its life owner and hands back the stats and
            // inventory it owns.
            if (!survival.TryBindLifeAuthority(
                    candidate,
                    bridge,
                    carrier,
                    out candidate._stats,
                    out candidate._inventory))
            {
                return false;
            }
            candidate._vitals = stats._vitals;
            candidate._state = stats._playerStateCache!;
            candidate.HitDetection = approvedAdmission.HitDetection;
            // Restored when a source get-up completes.
            candidate._aliveHitDetection = approvedAdmission.HitDetection;
            // Verifies the whole identity chain before publishing the owner; any throw disposes
            // the candidate.
            candidate.RequireCurrent();
            // Retiring the bridge disposes the owner, and Dispose removes this handler.
            bridge.Retired += candidate.Dispose;
            owner = candidate;
            detail = "Server life owner prepared. Source life actions and " +
                "subsequent hit-detection mode changes remain separate " +
                "ownership.";
            return true;
        }
        catch (Exception ex)
        {
            candidate?.Dispose();
            detail = "Life preparation refused: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Commits owned stat damage, acknowledges a pending life transition, or
    /// downs an alive actor whose health has reached zero.
    /// </summary>
    public bool TrySettleSurvivalBoundary(out string detail)
    {
        detail = "An active, idle exact life/survival owner is required.";
        if (!Ready()) return false;

        _busy = true;
        try
        {
            RequireCurrent();
            var progress = _survival.Progress;
            // Owned stat damage commits first so the health checked below already includes it.
            if (progress.StatDamageDue > 0f)
            {
                if (!_survival.TryCommitOwnedStatDamage(
                        this,
                        out var damage,
                        out detail))
                {
                    return false;
                }
                LastStatDamage = damage;
            }

            // Outside Alive, this only re-acknowledges the pending transition and faults if the
            // actor drifted from it.
            if (Phase != PlayerLifePhase.Alive)
            {
                if (PendingTransition == null || !MatchesCurrentLifeState())
                    return Fault(
                        "Actor life state changed outside its retained " +
                        "transition.",
                        out detail);
                return _survival.TryAcknowledgeLifeTransition(
                    this,
                    PendingTransition,
                    out detail);
            }

            RequireCurrent();
            // An alive actor carrying healing or death latches was changed by another writer, so
            // the owner faults rather than adopting that state.
            if (_stats!._healing || _stats._isHealing)
                return Fault(
                    "An unowned healing continuation cannot be adopted by " +
                    "the life owner.",
                    out detail);
            if (_vitals!._hasDied || _stats._playerIsDowned
                || _stats._dyingState != PlayerStats.DyingState.Alive
                || _stats._respawning || _stats._doFinalDeath
                || _state!.Dying != (int)PlayerStats.DyingState.Alive)
            {
                return Fault(
                    "An unowned native life transition cannot be adopted as " +
                    "a server commit.",
                    out detail);
            }

            // Health above Mathf.Epsilon counts as alive; zero or a tinier value downs the actor.
            if (_vitals._health._currentValue > Mathf.Epsilon)
            {
                detail = "Exact stat damage settled; the actor remains alive.";
                return true;
            }
            if (Cheats.GodModeEnabled)
            {
                // GodMode keeps the actor alive; the survival owner
                // acknowledges the bypassed death.
                return _survival.TryAcknowledgeGodModeDeathBypass(
                    this,
                    out detail);
            }

            // Probes for sequence overflow before any native write, so a throw here leaves the
            // actor untouched.
            checked
            {
                _ = _transitionSequence + 1ul;
            }

            // The knock-down forced drop settles before the downing commit.
            if (!TrySettleDowningDrop(out detail))
                return false;

            // Writes the native downed latches; Commit then verifies the readback and queues
            // StartDeath.
            _vitals._hasDied = true;
            _stats._playerIsDowned = true;
            _stats._dyingState = PlayerStats.DyingState.Downed;
            _state!.Dying = (int)PlayerStats.DyingState.Downed;
            _state.IsInMidAction = true;
            HitDetection = false;
            Phase = PlayerLifePhase.Downed;
            Commit(PlayerLifeSourceAction.StartDeath, null, null);
            // Releases with the sequence Commit just assigned, the same one passed when the drop
            // was settled.
            if (!_sourceRoute!.TryReleaseForcedDrop(
                    PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop,
                    _transitionSequence,
                    out detail))
            {
                return Fault(
                    "Committed downing lost its forced-drop release: " +
                    detail,
                    out detail);
            }
            return _survival.TryAcknowledgeLifeTransition(
                this,
                PendingTransition!,
                out detail);
        }
        catch (Exception ex)
        {
            return Fault(
                "Life/stat damage commit is unconfirmed: " + ex.Message,
                out detail);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Consumes an open server-created revive request for the current downed
    /// transition and starts the get-up. A wrong generation/transition,
    /// disposal or a request from another source leaves every native
    /// producer untouched.
    /// </summary>
    public bool TryApplyServerReviveRequest(
        PlayerReviveRequest request,
        ulong lifeGeneration,
        ulong downedTransition,
        out string detail)
    {
        detail = "An open exact server-created revive request for this " +
            "retained downed transition is required.";
        // The request must be server-created (no source connection or session), target this actor,
        // be routed to its server session and name the current downed transition.
        if (!Ready() || request is not { IsRejected: false }
            || _deathTransaction != 0 || lifeGeneration != LifeGeneration
            || downedTransition != _transitionSequence
            || !BurningPromptSettled
            || Phase != PlayerLifePhase.Downed
            || request.SourceConnectionId is not null
            || request.SourceSession is not null
            || request.RequestedTargetNetworkId != ActorNetworkId
            || request.RoutedConnectionId
                != _bridge.Peer.ServerSession!.ConnectionId)
        {
            return false;
        }

        _busy = true;
        try
        {
            RequireCurrent();
            // Pending stat damage settles through the survival boundary
            // before a revive can start.
            if (!MatchesCurrentLifeState()
                || _survival.Progress.StatDamageDue > 0f)
                return false;
            // Drains pending survival work before native health changes; a refusal returns false
            // with no life write.
            if (!_survival.TryDrainBeforeLifeChange(this, out detail))
                return false;
            // Revive just above the low-health threshold, within the health
            // bounds and never above what sickness leaves of the bar.
            var currentHealth = _vitals!._health._currentValue;
            // Example: threshold 20, health range 0 to 100 and sickness 30 give health 21 and
            // target min(21, 70) = 21; with sickness 90 the target drops to 10 while health stays
            // 21.
            var floor = _vitals._lowHealthThreshold + 1f;
            var health = Mathf.Clamp(
                floor,
                _vitals._health._min,
                _vitals._health._max);
            var target = MathF.Min(
                floor,
                _vitals._health._max - _vitals._sickness._currentValue);
            // Refuses when either value is nonfinite or not above Epsilon, such as sickness
            // filling the whole bar.
            if (!float.IsFinite(health) || !float.IsFinite(target)
                || health <= Mathf.Epsilon || target <= Mathf.Epsilon)
            {
                return false;
            }
            checked
            {
                _ = _transitionSequence + 1ul;
            }

            // Rejecting consumes the request. It comes after every check, so a refused call leaves
            // the request open, and before any native write.
            if (!request.Reject()) return false;
            _vitals._health._currentValue = health;
            _vitals._targetHealth = target;
            _vitals._hasDied = false;
            // Clears the death count and releases the downed latches while setting the healing
            // latch that the get-up holds until its source command retires.
            _stats!._playerDeathCount = 0;
            _stats._dyingState = PlayerStats.DyingState.Alive;
            _state!.Dying = (int)PlayerStats.DyingState.Alive;
            _stats._playerIsDowned = false;
            _stats._healing = true;
            _state.IsInMidAction = true;
            Phase = PlayerLifePhase.Reviving;
            Commit(
                PlayerLifeSourceAction.ResetFromHeal,
                request,
                null);
            return _survival.TryAcknowledgeLifeTransition(
                this,
                PendingTransition!,
                out detail);
        }
        catch (Exception ex)
        {
            return Fault(
                "Server revive commit is unconfirmed: " + ex.Message,
                out detail);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Begins the inventory death removal for the current downed life and
    /// records its receipt.
    /// </summary>
    public bool TryBeginFinalDeath(
        ulong lifeGeneration,
        ulong downedTransition,
        ulong transaction,
        InventoryDeathBag bag,
        out string detail)
    {
        detail = "Final death needs this exact downed life and settled " +
            "source item custody.";
        if (!Ready() || _deathTransaction != 0
            || lifeGeneration != LifeGeneration
            || !BurningPromptSettled
            || downedTransition != _transitionSequence
            || Phase != PlayerLifePhase.Downed)
        {
            return false;
        }

        _busy = true;
        try
        {
            RequireCurrent();
            // A refusal here returns false without reserving any inventory custody.
            if (!MatchesCurrentLifeState())
                return false;
            // Publish any exact pre-death delta through the committed/reverted
            // underlying owner before consuming the retained projection.
            if (!_survival.TryDrainBeforeLifeChange(this, out detail))
                return false;
            // Exactly one actor lifecycle writer owns source custody.
            if (!_inventory!.TryBeginDeathRemoval(
                    transaction,
                    LifeGeneration,
                    bag,
                    out detail))
            {
                return false;
            }
            // Recorded right after the inventory accepts the reservation. The receipt read below
            // must then agree, or the owner faults while still holding the transaction.
            _deathTransaction = transaction;
            _deathLastTransaction = _inventory.LastTransaction;
            if (!_inventory.TryReadDeathReceipt(
                    transaction,
                    out var receipt)
                || receipt.Restoring
                || receipt.Life != LifeGeneration
                || receipt.LastTransaction != _deathLastTransaction)
            {
                return Fault(
                    "Reserved death custody lost its exact receipt.",
                    out detail);
            }
            // Bag id kept so completion can confirm the same bag was filled.
            _deathBagId = receipt.BagNetworkId;
            return true;
        }
        catch (Exception ex)
        {
            return Fault(
                "Death custody reservation is unconfirmed: " + ex.Message,
                out detail);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Commits final death once the reserved inventory death receipt has been
    /// applied. Source respawn remains a separate owner.
    /// </summary>
    public bool TryCompleteFinalDeath(out string detail)
    {
        detail = "The exact applied inventory death receipt is required; " +
            "source respawn remains separate.";
        // Skips Ready, so only a held death reservation is required here; survival readiness is
        // checked once the receipt is read.
        if (_busy || IsDisposed || FailureReason != null
            || Environment.CurrentManagedThreadId != _thread
            || _deathTransaction == 0 || Time.inFixedTimeStep)
        {
            return false;
        }

        _busy = true;
        try
        {
            RequireCurrent();
            if (!_inventory!.TryReadDeathReceipt(
                    _deathTransaction,
                    out var receipt))
            {
                return false;
            }
            // An unconfirmed removal faults; any other non-applied state returns false so the call
            // can be retried.
            if (receipt.State == InventoryDeathState.Unconfirmed)
                return Fault(receipt.Detail, out detail);
            if (receipt.State != InventoryDeathState.Applied)
                return false;
            // Bag, life, item counts and the inventory's last transaction must equal those
            // recorded at reservation, showing no other custody change intervened.
            if (!_survival.LifeMutationReady(this)
                || receipt.Life != LifeGeneration
                || receipt.Restoring
                || receipt.BagNetworkId != _deathBagId
                || receipt.Completed != receipt.Total
                || receipt.LastTransaction != _deathLastTransaction
                || _inventory.LastTransaction != _deathLastTransaction
                || Phase != PlayerLifePhase.Downed
                || !MatchesCurrentLifeState())
            {
                return Fault(
                    "Applied death custody no longer matches its " +
                    "actor/life/transition.",
                    out detail);
            }
            // Commit/cancel any overlapping source-owned pre-death numeric
            // adjustment before the final life state becomes authoritative.
            if (!_survival.TryDrainBeforeLifeChange(this, out detail))
                return false;

            checked
            {
                _ = _transitionSequence + 1ul;
            }
            _stats!._dyingState = PlayerStats.DyingState.FinalDeath;
            _state!.Dying = (int)PlayerStats.DyingState.FinalDeath;
            _stats._playerIsDowned = false;
            Phase = PlayerLifePhase.Dead;
            // Queues Respawn with the death receipt; this owner never retires it, so it stays
            // pending.
            Commit(
                PlayerLifeSourceAction.Respawn,
                null,
                receipt);
            // Clears the reservation only after Commit succeeded.
            _deathTransaction = 0;
            return _survival.TryAcknowledgeLifeTransition(
                this,
                PendingTransition!,
                out detail);
        }
        catch (Exception ex)
        {
            return Fault(
                "Final death commit is unconfirmed: " + ex.Message,
                out detail);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Recognises only the current exact actor state for the pending
    /// transition.
    /// </summary>
    private bool MatchesCurrentLifeState()
    {
        // Until survival acknowledges the pending transition, the actor must
        // match it exactly; afterwards survival's numeric readback decides.
        if (_survival.AcknowledgedLifeTransition
            != PendingTransition)
        {
            // Before survival acknowledges it, the pending transition must match the actor field
            // by field.
            return MatchesCommittedTransition(PendingTransition);
        }
        return _survival.MatchesNumericLifeState(this);
    }

    internal bool MatchesCommittedTransition(PlayerLifeTransition? transition)
    {
        RequireCurrent();
        // Health and target are compared with exact float equality, so any write to them after
        // Commit breaks the match.
        if (transition == null || transition != PendingTransition
            || !ReferenceEquals(transition.Owner, this)
            || transition.LifeGeneration != LifeGeneration
            || transition.Sequence != _transitionSequence
            || transition.Phase != Phase
            || transition.Health != _vitals!._health._currentValue
            || transition.TargetHealth != _vitals._targetHealth
            || _stats!._respawning || _stats._doFinalDeath
            || _stats._isHealing
            || !_state!.IsInMidAction)
        {
            return false;
        }

        // Each phase requires its own set of latches; Alive never matches.
        return Phase switch
        {
            PlayerLifePhase.Downed =>
                _vitals._hasDied && _stats._playerIsDowned
                && !_stats._healing
                && _stats._dyingState == PlayerStats.DyingState.Downed
                && _state.Dying == (int)PlayerStats.DyingState.Downed,
            PlayerLifePhase.Reviving =>
                !_vitals._hasDied && !_stats._playerIsDowned
                && _stats._healing
                && _stats._dyingState == PlayerStats.DyingState.Alive
                && _state.Dying == (int)PlayerStats.DyingState.Alive,
            PlayerLifePhase.Dead =>
                _vitals._hasDied && !_stats._playerIsDowned
                && !_stats._healing
                && _stats._dyingState == PlayerStats.DyingState.FinalDeath
                && _state.Dying == (int)PlayerStats.DyingState.FinalDeath,
            _ => false,
        };
    }

    private void Commit(
        PlayerLifeSourceAction action,
        PlayerReviveRequest? revive,
        InventoryDeathReceipt? death)
    {
        // Callers probe overflow before their native writes, so this increment is expected not to
        // throw.
        checked
        {
            _transitionSequence += 1ul;
        }
        // Captures the survival revision and the health values just written.
        PendingTransition = new PlayerLifeTransition(
            this,
            _transitionSequence,
            _survival.Progress.Revision,
            Phase,
            action,
            _vitals!._health._currentValue,
            _vitals._targetHealth,
            revive,
            death);
        // A readback mismatch throws, and the caller's handler faults the owner.
        if (!MatchesCommittedTransition(PendingTransition))
        {
            throw new InvalidOperationException(
                "Server life mutation did not retain its exact actor readback.");
        }
        // Starts survival's burning handling only for a StartDeath while the actor is on fire.
        if (action == PlayerLifeSourceAction.StartDeath
            && _stats!._isOnFire)
            _survival.BeginLifeBurning(this, PendingTransition);
        // The next exact command, if any, waits until this transition's
        // source acknowledgement has settled.
        _sourceTransitions.Add(PendingTransition);
    }

    /// <summary>
    /// Returns a copy of the retained source transitions.
    /// </summary>
    public PlayerLifeTransition[] GetPendingSourceTransitions()
    {
        RequireCurrent();
        // A copy, so callers cannot change the queue.
        return [.. _sourceTransitions];
    }

    private bool Ready()
    {
        // Busy, disposed, faulted or wrong-thread calls return false without faulting; only a
        // throwing readiness check faults.
        if (_busy || IsDisposed || FailureReason != null
            || Environment.CurrentManagedThreadId != _thread)
        {
            return false;
        }
        try
        {
            return _survival.LifeMutationReady(this);
        }
        catch (Exception ex)
        {
            return Fault(
                "Life ownership check failed: " + ex.Message,
                out _);
        }
    }

    private void RequireCurrent()
    {
        // Walks the identity chain: server role, survival ownership, the bridge target as the
        // carrier's entity, and stats, vitals and player state at the pointers bound at
        // preparation.
        if (IsDisposed || FailureReason != null
            || Environment.CurrentManagedThreadId != _thread
            || !BoltNetwork.isServer
            || !_survival.LifeOwnerCurrent(this)
            || !_bridge.TryReadCurrentTarget(out var entity)
            || entity!.Pointer != _carrier.Entity.Pointer
            || !_carrier.TryReadRestoredServerStats(out var stats)
            || stats!.Pointer != _stats!.Pointer
            || stats._vitals?.Pointer != _vitals!.Pointer
            || stats._playerStateCache?.Pointer != _state!.Pointer
            || entity.GetState<IPlayerState>()?.Pointer != _state.Pointer
            || _inventory!.IsDisposed || _inventory.IsFaulted)
        {
            throw new InvalidOperationException(
                "The exact server actor life ownership ended.");
        }

        // Health bounds must be finite with max above min, which the revive clamp relies on.
        if (!float.IsFinite(_vitals._health._currentValue)
            || !float.IsFinite(_vitals._targetHealth)
            || !float.IsFinite(_vitals._health._min)
            || !float.IsFinite(_vitals._health._max)
            || _vitals._health._max <= _vitals._health._min
            || !float.IsFinite(_vitals._sickness._currentValue))
        {
            throw new InvalidOperationException(
                "Actor life storage is nonfinite or has invalid health bounds.");
        }
    }

    /// <summary>
    /// Admits only a fully alive actor: positive health, no death, downed, respawn or healing
    /// latch, and a live player state not dying.
    /// </summary>
    private static bool InitialAlive(PlayerStats stats)
        => stats != null && !stats.WasCollected
            && stats._vitals != null && !stats._vitals.WasCollected
            && stats._vitals._health._currentValue > Mathf.Epsilon
            && !stats._vitals._hasDied && !stats._playerIsDowned
            && stats._dyingState == PlayerStats.DyingState.Alive
            && !stats._respawning && !stats._doFinalDeath
            && !stats._healing && !stats._isHealing
            && stats._playerStateCache is { WasCollected: false }
            && stats._playerStateCache.Dying == (int)PlayerStats.DyingState.Alive;

    private bool Fault(string reason, out string detail)
    {
        // Keeps the first reason, and later faults report it instead of their own.
        FailureReason ??= reason;
        detail = FailureReason;
        return false;
    }

    public void Dispose()
    {
        // Only the creating thread disposes; a repeat call or a call from another thread does
        // nothing, and native state is left as it is.
        if (IsDisposed || Environment.CurrentManagedThreadId != _thread) return;
        IsDisposed = true;
        _bridge.Retired -= Dispose;
    }
}
