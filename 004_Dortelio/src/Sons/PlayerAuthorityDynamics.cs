/*
 * Binds one server-side movement and stamina owner to a single player entity whose native stats
 * and vitals are held disabled. It feeds a ground motor with ground, swim and stamina parameters
 * derived from those live native fields each time the motor asks. Enrollment runs through
 * TryCreate, or through TryPrepareFromRestoredSnapshot, which chains profile creation, TryCreate
 * and motor preparation. Enrollment checks identity and state, records the instance in a static
 * per-entity registry and binds it to the carrier, and Dispose undoes those links. Every read
 * re-validates the captured object graph through RequireCurrent, which throws on any drift. Static
 * helpers capture, validate and restore a numeric snapshot of the native survival stats, checking
 * a readback after each restore.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Reflection;
using Dortelio.Loader;
using Sons.Gameplay.GameSetup; using Sons.Input; using Sons.Physics; using Sons.StatSystem;
using UnityEngine;
namespace Dortelio.Sons;
public sealed class PlayerAuthorityDynamics:IDisposable
{
    /// <summary>
    /// Keyed by the entity's native pointer. TryCreate refuses an entity already present, so at
    /// most one live instance exists per entity. Dispose removes an entry only while it still maps
    /// to that same instance.
    /// </summary>
    private static readonly Dictionary<nint,PlayerAuthorityDynamics> Owners=new();
    /// <summary>
    /// These references form an identity snapshot taken at construction. RequireCurrent compares
    /// each one against the live object graph on every read, so none of them is ever refreshed.
    /// </summary>
    private readonly PlayerBridge _bridge; private readonly PlayerCarrier _carrier; private readonly BoltEntity _entity; private readonly Transform _root; private readonly PlayerStats _stats; private readonly Vitals _vitals; private readonly Func<PlayerAuthorityActionState> _readActions; private readonly Animator _animator; private readonly CoopMecanimReplicator _replicator;
    private readonly HealthStat _health; private readonly StaminaStat _stamina; private readonly VitalityStat _vitality; private readonly HydrationStat _hydration; private readonly FullnessStat _fullness; private readonly RestedStat _rested; private readonly SicknessStat _sickness; private readonly StrengthStat _strength; private readonly TemperatureStat _temperature;
    /// <summary>
    /// _thread pins all use to the constructing thread: Dispose, OwnsCarrier and RequireCurrent
    /// reject calls from any other thread. The instance IDs let RequireCurrent notice a native
    /// object swapped for another while a reference still looks alive.
    /// </summary>
    private readonly int _thread=Environment.CurrentManagedThreadId,_entityId,_statsId,_vitalsId,_animatorId;
    /// <summary>
    /// _overallFrame starts at -1, so the first speed read updates the value. _canRun is a latch:
    /// an accepted Run press with Sprint held and no crouch sets it, and entering a crouch or the
    /// end of an exhaustion stop clears it. The two ordinals only grow, so each press and each
    /// input is consumed once.
    /// </summary>
    private float _overallSpeed; private int _overallFrame=-1; private PlayerGroundMovement _movement; private bool _canRun,_wasCrouched,_exhaustionPending,_disposed; private uint _lastRunPress,_lastRunPressInput;
    public PlayerAuthorityDynamicsProfile Profile{get;}
    public PlayerStaminaProfile StaminaProfile=>Profile.Stamina;
    public bool IsDisposed=>_disposed;
    public string FailureReason{get;private set;}
    /// <summary>
    /// _wasCrouched compares the collider height to the crouching height exactly. An actor enrolled
    /// while crouched therefore starts with running disabled, even when the profile's InitialCanRun
    /// is set.
    /// </summary>
    private PlayerAuthorityDynamics(PlayerBridge bridge,PlayerCarrier carrier,PlayerStats stats,Func<PlayerAuthorityActionState> readActions,CoopMecanimReplicator replicator,PlayerAuthorityDynamicsProfile profile)
    { _bridge=bridge;_carrier=carrier;_entity=carrier.Entity;_root=_entity.transform;_stats=stats;_vitals=stats._vitals;_readActions=readActions;_animator=stats._animator;_replicator=replicator;Profile=profile;_health=_vitals._health;_stamina=_vitals._stamina;_vitality=_vitals._vitality;_hydration=_vitals._hydration;_fullness=_vitals._fullness;_rested=_vitals._rested;_sickness=_vitals._sickness;_strength=_vitals._strength;_temperature=_vitals._temperature;_entityId=_entity.GetInstanceID();_statsId=stats.GetInstanceID();_vitalsId=_vitals.GetInstanceID();_animatorId=_animator.GetInstanceID();_overallSpeed=profile.Ground.OverallSpeed;_wasCrouched=carrier.PrimaryCollider.height==carrier.Profile.Geometry.CrouchingHeight;_canRun=profile.InitialCanRun&&!_wasCrouched; }

    public static bool TryCreate(PlayerBridge bridge,PlayerCarrier carrier,PlayerStats serverStats,Func<PlayerAuthorityActionState> readActions,PlayerAuthorityDynamicsProfile profile,Func<PlayerCarrierProfile,PlayerAuthorityDynamicsProfile,bool> approveProfile,out PlayerAuthorityDynamics dynamics,out string detail)
    {
        // This message is returned by any early false that sets no message of its own.
        // ReadReadiness overwrites detail, so conditions failing after that call report its text
        // instead.
        dynamics=null; detail="An explicitly approved profile and exact paused server stats/action owners are required.";
        // These checks run outside the try and need no cleanup. Enrollment is refused inside a
        // fixed physics step and while the carrier's physics is active, and the restored survival
        // runtime must equal the profile's own Runtime.
        if(!PlayerRoles.IsAvailable||!GameBuild.IsRecognized||bridge?.IsServer!=true||carrier==null||carrier.IsDisposed||carrier.IsPhysicsActive||Time.inFixedTimeStep||approveProfile==null||readActions==null||!ValidProfile(profile)||!carrier.IsSurvivalRestored||carrier.RestoredSurvival.Runtime!=profile.Runtime)return false;
        PlayerAuthorityDynamics candidate=null;
        try{
            // The stats and vitals must be disabled (held) and parented under the entity. An
            // entity already in Owners is refused here, before anything is constructed.
            if(!bridge.TryReadCurrentTarget(out var entity)||!Same(entity,carrier.Entity)||carrier.ReadReadiness(out detail)!=BoltMigrationAdmission.Ready||!PlayerRoles.IsCurrentCarrier(entity)||Owners.ContainsKey(entity.Pointer)||!Alive(serverStats)||!Alive(serverStats._vitals)||!Alive(serverStats._animator)||serverStats.enabled||serverStats._vitals.enabled||!serverStats.transform.IsChildOf(entity.transform)||!serverStats._vitals.transform.IsChildOf(entity.transform))return false;
            // Crouch detection compares collider height to CrouchingHeight, so a standing height
            // at or below it would make standing and crouching indistinguishable.
            if(carrier.Profile.Observations.ForceStopRun||carrier.Profile.Observations.IsJumping||!carrier.Profile.Grounded||profile.Stamina.ExhaustionWaitRemaining!=0||carrier.Profile.Geometry.StandingHeight<=carrier.Profile.Geometry.CrouchingHeight){detail="Authority enrollment requires settled ground and no pending source exhaustion wait.";return false;}
            // The approval callback can run arbitrary code, so the carrier's stats are read again
            // afterwards and must still be the same object.
            if(!approveProfile(carrier.Profile,profile)){detail="Server policy did not approve the actor's movement and stamina profile.";return false;}
            if(!carrier.TryReadServerStats(out var approvedStats)||!Same(approvedStats,serverStats)){detail="The approved carrier's prepared native stats are no longer current.";return false;}
            var replicators=entity.GetComponentsInChildren<CoopMecanimReplicator>(true);
            // Exactly one replicator, one PlayerStats and one Vitals must exist under the entity,
            // including inactive children. The replicator must drive the stats' animator, and no
            // PlayerAnimatorControl may be present.
            if(replicators.Length!=1||!Alive(replicators[0])||!Same(replicators[0].GetTargetAnimator(),serverStats._animator)||entity.GetComponentsInChildren<PlayerStats>(true).Length!=1||entity.GetComponentsInChildren<Vitals>(true).Length!=1||entity.GetComponentsInChildren<PlayerAnimatorControl>(true).Length!=0)return false;
            // Scans every parameter without stopping early; a match needs both the name and the
            // Float type.
            bool hasSpeed=false; foreach(var p in serverStats._animator.parameters){if(p!=null&&p.name=="overallSpeed"&&p.type==AnimatorControllerParameterType.Float)hasSpeed=true;}
            if(!hasSpeed){detail="The carrier has no native overallSpeed float parameter.";return false;}
            // The constructor registers nothing. The early returns that follow can therefore drop
            // the candidate without disposing it.
            candidate=new PlayerAuthorityDynamics(bridge,carrier,serverStats,readActions,replicators[0],profile);
            if(serverStats._playerIsDowned||serverStats._dyingState!= PlayerStats.DyingState.Healthy||serverStats._respawning||serverStats._doFinalDeath||serverStats._vitals._hasDied){detail="A native life transition prevents runtime-state restoration.";return false;}
            // Throws InvalidOperationException on mismatch; the catch below turns that message
            // into detail and disposes the candidate.
            candidate.ValidateApprovedRuntime();
            if(!carrier.RestoredSurvival.MatchesRestored(serverStats)){detail="The already-restored survival configuration changed before dynamics enrollment.";return false;}
            if(!candidate.ReadActionPermissions().CanMove){detail="The carrier's current life/action state is not ordinary locomotion.";return false;}
            // Called only for its checks: it throws if the binding is stale or the native recovery
            // multiplier is out of range, and its result is discarded.
            candidate.ReadStaminaConditions();
            // Past Owners.Add, any failure must reach the catch. There Dispose removes the
            // registry entry and releases the carrier binding.
            candidate.RequireCurrent(true);Owners.Add(entity.Pointer,candidate);
            if(!carrier.TryBindAuthorityDynamics(candidate))throw new InvalidOperationException("The exact carrier could not bind its approved dynamics owner.");
            // Subscribing Dispose means retiring the bridge tears this owner down; Dispose
            // unsubscribes itself.
            bridge.Retired+=candidate.Dispose;dynamics=candidate;
            detail="Live actor-local dynamics and native stamina condition providers bound; survival writers remain aggregate-owned.";return true;
        }catch(Exception error){candidate?.Dispose();detail=error is InvalidOperationException?error.Message:"Authority dynamics enrollment failed ("+error.GetType().Name+").";return false;}
    }

    /// <summary>Fail-closed aggregate path: enrolls, prepares the unstarted motor and relinquishes ownership only on success.</summary>
    public static bool TryPrepareFromRestoredSnapshot(PlayerBridge bridge,PlayerCarrier carrier,PlayerMovementModeSettings waterSettings,Func<PlayerAuthorityActionState> readActions,Func<PlayerCarrierProfile,PlayerAuthorityDynamicsProfile,bool> approveProfile,out PlayerAuthorityDynamics dynamics,out PlayerGroundMovement movement,out string detail,StepHelper stepHelper=null,Func<bool> stepHelperAllowed=null)
    {
        // TryCreateDynamicsProfile overwrites detail, so a failed profile build reports its own
        // reason.
        dynamics=null;movement=null;detail="Restore and approve the exact carrier's canonical survival baseline before preparing dynamics.";
        if(carrier==null||!carrier.IsSurvivalRestored||!carrier.TryReadServerStats(out var stats)||!carrier.RestoredSurvival.TryCreateDynamicsProfile(carrier.Profile,out var profile,out detail))return false;
        if(!TryCreate(bridge,carrier,stats,readActions,profile,approveProfile,out var owner,out detail))return false;
        // TryPrepareMovement may already have disposed the owner on its own failure paths. Calling
        // Dispose again is harmless because _disposed makes it return at once.
        if(!owner.TryPrepareMovement(waterSettings,out movement,out detail,stepHelper,stepHelperAllowed)){owner.Dispose();return false;}
        dynamics=owner;return true;
    }
    /// <summary>
    /// Unlike RequireCurrent this never throws. It checks only disposal, thread, reference identity
    /// and that the registry still maps the entity to this instance.
    /// </summary>
    internal bool OwnsCarrier(PlayerCarrier carrier,PlayerBridge bridge)=>!_disposed&&Environment.CurrentManagedThreadId==_thread&&ReferenceEquals(_carrier,carrier)&&ReferenceEquals(_bridge,bridge)&&Owners.TryGetValue(_entity.Pointer,out var owner)&&ReferenceEquals(owner,this);
    internal bool OwnsYieldedMotor(PlayerCarrier carrier,PlayerBridge bridge)
    {
        // The motor must be active and yielded to a native mode that is not Ground, with a valid
        // key. A transition sequence of 0 is refused, so the sequence-1 below cannot wrap.
        if(!OwnsCarrier(carrier,bridge)||_movement?.IsActive!=true||!_movement.IsYieldedToNativeMode||_movement.YieldedNativeMode is not PlayerClientMovement.NativeModeKey key||key.Mode==PlayerClientMovement.NativeMode.Ground||key.TransitionSequence==0||!PlayerBridgeProtocol.IsValidMovementModeKey(key))return false;
        // Accepts the exact committed key or a Ground key one sequence on either side. Example: a
        // yielded key at sequence 5 matches a committed key 5, Ground(4) or Ground(6). At
        // uint.MaxValue the +1 probe is skipped to avoid wrapping to 0.
        return bridge.IsCommittedMovementMode(key)||bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(key.TransitionSequence-1))||(key.TransitionSequence<uint.MaxValue&&bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(key.TransitionSequence+1)));
    }
    public bool TryStartMovement(PlayerMovementModeSettings waterSettings,out PlayerGroundMovement movement,out string detail)
        =>TryStartMovement(waterSettings,out movement,out detail,null,null);
    public bool TryStartMovement(PlayerMovementModeSettings waterSettings,out PlayerGroundMovement movement,out string detail,StepHelper stepHelper,Func<bool> stepHelperAllowed)
    {
        movement=null;detail="An approved held carrier with no previously started motor is required.";
        // The step-helper test parses as (stepHelper==null)!=(stepHelperAllowed==null), so both
        // must be given or both omitted. Returns false here leave the owner alive.
        try{RequireCurrent();if(_movement!=null||_carrier.IsPhysicsActive||stepHelper==null!=(stepHelperAllowed==null))return false;
            // Method groups are passed, so the motor pulls fresh, re-validated values on each read
            // instead of a frozen copy. A failed start records FailureReason and disposes this
            // owner.
            if(!PlayerGroundMovement.TryStartNative(_bridge,_carrier,waterSettings,SupportedModesAllowed,ReadGroundDynamics,ReadSwimDynamics,_stats,StaminaProfile,ReadStaminaConditions,out movement,out detail,stepHelper,stepHelperAllowed)){FailureReason=detail;Dispose();return false;}
            // _movement is set before animation is enabled, so a failure there can dispose the
            // motor and then the owner.
            _movement=movement;if(!movement.TryEnableLocomotionAnimation(out detail)){movement.Dispose();FailureReason=detail;Dispose();return false;}
            detail="Exact actor motor, locomotion animation and selected-input Run re-arm feedback bound.";return true;
        }catch(Exception error){movement?.Dispose();detail=Fail(error);return false;}
    }
    public bool TryPrepareMovement(PlayerMovementModeSettings waterSettings,out PlayerGroundMovement movement,out string detail,StepHelper stepHelper=null,Func<bool> stepHelperAllowed=null)
    {
        movement=null;detail="An approved held carrier with no existing motor is required.";
        try{RequireCurrent();if(_movement!=null||_carrier.IsPhysicsActive||stepHelper==null!=(stepHelperAllowed==null))return false;
            // Same preconditions as TryStartMovement, but the motor is only prepared. The cast on
            // null selects the overload that takes a water continuation and passes none.
            if(!PlayerGroundMovement.TryPrepare(_bridge,_carrier,waterSettings,SupportedModesAllowed,ReadGroundDynamics,ReadSwimDynamics,_stats,StaminaProfile,ReadStaminaConditions,out movement,out detail,stepHelper,stepHelperAllowed,(PlayerWaterContactAuthority.ServerContinuation)null)){FailureReason=detail;Dispose();return false;}
            _movement=movement;detail="Actor-local motor prepared with physics and stamina timers held; aggregate activation is still required.";return true;
        }catch(Exception error){movement?.Dispose();detail=Fail(error);return false;}
    }
    /// <summary>
    /// The public overload observes exhaustion before reading permissions. ObserveSelectedRunPress
    /// passes false, so there the exhaustion edge is applied by the ReadPermissionsCore call that
    /// follows, after the press.
    /// </summary>
    public bool TryObserveRunPress(PlayerMotionInput acceptedInput,uint pressOrdinal,out string detail)
        =>TryObserveRunPress(acceptedInput,pressOrdinal,true,out detail);
    private bool TryObserveRunPress(PlayerMotionInput acceptedInput,uint pressOrdinal,bool observeExhaustion,out string detail)
    {detail="A current, newer authenticated Run press ordinal is required.";
        try{RequireCurrent();
            // The accepted input must be exactly the bridge's current input for this plan,
            // generation and network id. Its sequence and the press ordinal must both be newer
            // than the last consumed ones, and the ordinal must equal RunPressSequence and not
            // exceed the sequence. Example: with last press 7, an input of sequence 13 carrying
            // RunPressSequence 9 passes with ordinal 9; ordinal 8 fails.
            if(_movement==null||!_bridge.TryPeekCurrentInput(out var input)||input!=acceptedInput||input.MigrationId!=_bridge.Plan.Id||input.Generation!=_bridge.Plan.Generation||input.NetworkId!=_bridge.NetworkId||input.Sequence==0||input.Sequence<=_lastRunPressInput||pressOrdinal==0||pressOrdinal<=_lastRunPress||pressOrdinal>input.Sequence||pressOrdinal!=input.RunPressSequence)
                return false;
            // Both ordinals are recorded even when the press does not re-arm running, so a refused
            // press is still consumed.
            var permissions=ReadPermissionsCore(observeExhaustion);_lastRunPress=pressOrdinal;_lastRunPressInput=input.Sequence;
            // A press can only set the latch; clearing happens in ReadPermissionsCore and
            // ObserveExhaustion.
            if(permissions.CanMove&&!Crouched(input)&&(input.MoveButtons&PlayerMoveButtons.Sprint)!=0)_canRun=true;
            detail="Run press consumed without changing native controls or acknowledging simulation.";return true;
        }catch(Exception error){detail=Fail(error);return false;}
    }
    public PlayerNativeGroundDynamics ReadGroundDynamics()
    {
        // The selected input's Run press is consumed first, so the permissions read just after
        // already reflect a newly re-armed latch.
        RequireCurrent(); ObserveSelectedRunPress(); PlayerAuthorityPermissions p=ReadPermissionsCore(); bool terrain=GroundTouchesTerrain();
        // The record copy keeps every profile ground value and overrides only the live fields.
        // Terrain contact swaps in the terrain slide angles, and the slippery-slope and
        // gravity-disable flags are always cleared.
        var ground=Profile.Ground; return ground with{CanRun=p.CanRun,CanJump=p.CanJump,OverallSpeed=ReadOverallSpeed(),InputBlocked=!p.CanMove,SlideStartAngle=terrain?Profile.TerrainSlideStartAngle:ground.SlideStartAngle,SlideEndAngle=terrain?Profile.TerrainSlideEndAngle:ground.SlideEndAngle,OnSlipperySlope=false,DisableGravity=false};
    }
    public PlayerSwimDynamics ReadSwimDynamics()
    {
        // A movement block throws here rather than returning a blocked result.
        RequireCurrent();ObserveSelectedRunPress();var p=ReadPermissionsCore();if(!p.CanMove)throw new InvalidOperationException("The actor's current action blocks swimming.");float speed=ReadOverallSpeed();
        // Running while swimming needs run permission, stamina above zero and smoothed speed at or
        // above the walk-to-run threshold. Example: threshold 0.5, speed 0.6, stamina 10 →
        // allowed; speed 0.4 → refused.
        return Profile.Swim with{RunningAllowed=p.CanRun&&_stamina._currentValue>0&&speed>=Profile.Ground.WalkToRunThreshold,SwimmingJumpTimerRunning=false};
    }
    public PlayerStaminaConditions ReadStaminaConditions()
    {
        // The recovery multiplier starts at 1 and is multiplied by each applicable penalty.
        RequireCurrent();var p=ReadPermissionsCore();float rate=1f;
        // The cold penalty applies only while cold or freezing. Example: cold modifier 0.5 and
        // stat modifier 0.8 under Normal settings give 1×0.5×0.8 = 0.4.
        if(p.Cold||p.Freezing)rate*=Penalty(GameSetupManager.GetColdPenaltiesSetting(),_stats._staminaRegenColdModifierSurvivalNormal,_stats._staminaRegenColdModifierSurvivalHard);
        rate*=Penalty(GameSetupManager.GetStatRegenerationPenaltySetting(),_stats._staminaRegenStatModifierSurvivalNormal,_stats._staminaRegenStatModifierSurvivalHard);
        // Each factor is already limited to 0–1000, but their product can leave that range, so it
        // is checked again.
        if(!Range(rate,0,1000))throw new InvalidOperationException("The native recovery multiplier is invalid.");
        return new PlayerStaminaConditions(p.CanRun,ReadOverallSpeed(),Profile.Ground.WalkToRunThreshold,rate);
    }
    public PlayerAuthorityPermissions ReadActionPermissions(){RequireCurrent();return ReadPermissionsCore();}
    /// <summary>
    /// Static and read-only: derives the action gates straight from native state, without an
    /// enrolled instance.
    /// </summary>
    public static bool TryReadCarrierActions(PlayerCarrier carrier,out PlayerAuthorityActionState actions,out string detail)
    {
        actions=default;detail="The exact restored server actor and committed action state are required.";
        if(!PlayerRoles.IsAvailable||!GameBuild.IsRecognized||carrier==null||carrier.IsDisposed||!carrier.IsSurvivalRestored)return false;
        try{
            if(!PlayerRoles.IsCurrentCarrier(carrier.Entity)||!carrier.TryReadServerStats(out var stats)||!Alive(stats._animator))return false;
            // The stats' cached player state must be the entity's current state object, compared
            // by native pointer.
            var state=carrier.Entity.GetState<IPlayerState>();if(state==null||state.WasCollected||stats._playerStateCache==null||stats._playerStateCache.WasCollected||stats._playerStateCache.Pointer!=state.Pointer)return false;
            var animator=stats._animator;var vitals=stats._vitals;bool alive=!vitals._hasDied&&vitals._health._currentValue>0&&!stats._playerIsDowned&&stats._dyingState==PlayerStats.DyingState.Healthy&&!stats._respawning&&!stats._doFinalDeath&&state.Dying==0&&state.TiedUpState==0&&!state.IsInMidAction&&!state.IsWaitingToSleep&&!state.InMenus&&!state.DisableBodyColliders&&!state.DrivingGolfCart&&!state.PassengerGolfCart&&!state.onRaft&&!state.zipLineAttach&&!stats._isSeated&&!stats._isExplode;
            // Requires CurrentView to equal 2. The layer count is bounded to 1–32 before
            // iterating, and any layer in transition blocks actions but not movement.
            bool view=state.CurrentView==2;bool transition=false;int layers=animator.layerCount;if(layers<=0||layers>32)return false;for(int i=0;i<layers;i++)transition|=animator.IsInTransition(i);
            // Movement needs life and view only. The inventory and attack gates also need no
            // animator transition and no healing in progress.
            bool move=alive&&view,action=move&&!transition&&!stats._healing&&!stats._isHealing;
            // Re-reads stats, animator and state pointer to confirm nothing was replaced while the
            // gates were being read.
            if(!carrier.TryReadServerStats(out var current)||!Same(stats,current)||!Same(animator,stats._animator)||carrier.Entity.GetState<IPlayerState>()?.Pointer!=state.Pointer)return false;
            // The first three arguments take the movement gate and the last two the action gate.
            actions=new PlayerAuthorityActionState(move,move,move,action,action);
            detail="Exact actor native action gates read; aggregate custody and special-mode restrictions still apply.";return true;
        }catch(Exception error){detail="Actor action state unavailable ("+error.GetType().Name+").";return false;}
    }
    /// <summary>
    /// Acts only when a motor exists and the selected input carries a newer press. A rejected press
    /// throws, so the surrounding read fails instead of silently skipping it.
    /// </summary>
    private void ObserveSelectedRunPress(){if(_movement!=null&&_bridge.TryPeekSelectedInput(out var input)&&input.RunPressSequence>_lastRunPress&&!TryObserveRunPress(input,input.RunPressSequence,false,out var d))throw new InvalidOperationException(d);}
    private PlayerAuthorityPermissions ReadPermissionsCore(bool observeExhaustion=true)
    {
        // Exhaustion is observed before the actions callback, so a stop that has just ended clears
        // the latch before this read computes canRun.
        if(observeExhaustion)ObserveExhaustion();
        // RequireCurrent runs after the callback because the callback can run arbitrary code that
        // changes the bound objects.
        var actions=_readActions();RequireCurrent();
        // roleAlive covers only the life state. alive below also excludes exploding and needs the
        // callback's CanMove.
        bool roleAlive=!_vitals._hasDied&&_health._currentValue>0&&!_stats._playerIsDowned&&_stats._dyingState==PlayerStats.DyingState.Healthy&&!_stats._respawning&&!_stats._doFinalDeath;
        bool alive=roleAlive&&!_stats._isExplode&&actions.CanMove;
        bool crouched=_carrier.PrimaryCollider.height==_carrier.Profile.Geometry.CrouchingHeight;
        // Only the transition into crouch clears the latch. Standing up again does not restore
        // running; a new Run press is needed.
        if(crouched&&!_wasCrouched)_canRun=false;_wasCrouched=crouched;
        bool canRun=alive&&actions.CanRun&&!crouched&&_canRun;
        // Inventory and attack readiness ignore CanMove but exclude healing.
        bool ready=roleAlive&&!_stats._isExplode&&!_stats._healing&&!_stats._isHealing;
        // StatFactor maps hydration, fullness and rested onto 0–1 between each stat's minimum and
        // maximum.
        return new PlayerAuthorityPermissions(roleAlive,alive,alive&&actions.CanJump&&!crouched&&Profile.AllowJump,canRun,ready&&actions.CanUseInventory,ready&&actions.CanAttack,_vitals._isCold,_stats._IsFreezing_k__BackingField,_health._currentValue,_stamina._currentValue,_vitality._currentValue,StatFactor(_hydration),StatFactor(_fullness),StatFactor(_rested));
    }
    /// <summary>
    /// Any failure is routed through Fail, which disposes this owner, and the modes are then
    /// reported as not allowed.
    /// </summary>
    public bool SupportedModesAllowed(){try{return ReadActionPermissions().CanMove;}catch(Exception error){Fail(error);return false;}}
    /// <summary>
    /// Watches ForceStopRun for a falling edge. Example: true on one read and false on the next
    /// clears _canRun until a new press. Losing the motor's stamina state throws.
    /// </summary>
    private void ObserveExhaustion(){if(_movement==null)return;if(!_movement.TryReadStaminaState(out var state))throw new InvalidOperationException("The bound motor's stamina ownership ended.");if(_exhaustionPending&&!state.ForceStopRun)_canRun=false;_exhaustionPending=state.ForceStopRun;}
    /// <summary>
    /// Updates at most once per rendered frame, never inside a fixed step, and only while the motor
    /// is active and not yielded; otherwise it returns the last value, first the profile's
    /// OverallSpeed. Example: horizontal speed 3 over maximum 6 gives raw 0.5; from 0.2 with delta
    /// 0.02 and blend 10, t = 0.2 and the value becomes 0.26.
    /// </summary>
    private float ReadOverallSpeed(){if(_movement?.IsActive==true&&!_movement.IsYieldedToNativeMode&&!Time.inFixedTimeStep&&_overallFrame!=Time.frameCount){var v=_carrier.Body.velocity;float delta=Time.deltaTime;float raw=Mathf.Sqrt(v.x*v.x+v.z*v.z)/Profile.MaximumAnimationInputSpeed;if(!Range(raw,0,1000)||!Range(delta,0,1))throw new InvalidOperationException("The carrier's live locomotion speed or time is invalid.");_overallSpeed=Mathf.Lerp(_overallSpeed,raw,delta*Profile.OverallSpeedBlend);_overallFrame=Time.frameCount;}return _overallSpeed;}
    /// <summary>
    /// A contact list larger than 256 is treated as unusable and throws. Any live TerrainCollider
    /// contact counts as terrain.
    /// </summary>
    private bool GroundTouchesTerrain(){var contacts=_carrier.Contacts._contacts;if(contacts==null||contacts.WasCollected||contacts.Count>256)throw new InvalidOperationException("The carrier's native contact list is unavailable.");for(int i=0;i<contacts.Count;i++)if(Alive(contacts[i].otherCollider)&&contacts[i].otherCollider.TryCast<TerrainCollider>()!=null)return true;return false;}
    /// <summary>
    /// Both modifiers are validated even when only one is used. A setting that is neither Normal
    /// nor Hard yields 1, no penalty.
    /// </summary>
    private static float Penalty(SurvivalSetting setting,float normal,float hard){if(!Range(normal,0,1000)||!Range(hard,0,1000))throw new InvalidOperationException("The actor's native stamina penalties are invalid.");return setting._intValue==SurvivalSetting.Normal._intValue?normal:setting._intValue==SurvivalSetting.Hard._intValue?hard:1;}
    /// <summary>
    /// Example: minimum 0, maximum 100, current 25 → 0.25. Callers reach it after RequireCurrent
    /// has checked maximum &gt; minimum for the live stats.
    /// </summary>
    private static float StatFactor(Stat stat)=>(stat._currentValue-stat._min)/(stat._max-stat._min);
    private static bool Crouched(PlayerMotionInput i)=>(i.MoveButtons&PlayerMoveButtons.Crouch)!=0;
    /// <summary>
    /// Throws rather than returning false, so every read fails as soon as the thread, the bridge
    /// target, any captured component, its instance id, its parenting, any stat's native pointer
    /// or, with requireState, any stat's bounds no longer match, or the motor is disposed.
    /// </summary>
    private void RequireCurrent(bool requireState=true){if(_disposed||Environment.CurrentManagedThreadId!=_thread||!GameBuild.IsRecognized||_bridge.IsDisposed||!_bridge.IsServer||!_bridge.TryReadCurrentTarget(out var entity)||!Same(entity,_entity)||!Alive(_entity)||_entity.GetInstanceID()!=_entityId||!_carrier.IsCurrentForMotor||!Alive(_root)||!Same(_entity.transform,_root)||!Alive(_stats)||_stats.GetInstanceID()!=_statsId||_stats.enabled||!Alive(_vitals)||_vitals.GetInstanceID()!=_vitalsId||_vitals.enabled||!Alive(_animator)||_animator.GetInstanceID()!=_animatorId||!Same(_stats._vitals,_vitals)||!Same(_stats._animator,_animator)||!Alive(_replicator)||!Same(_replicator.entity,_entity)||!Same(_replicator.GetTargetAnimator(),_animator)||!_stats.transform.IsChildOf(_root)||!_vitals.transform.IsChildOf(_root)||!_animator.transform.IsChildOf(_root)||!SameStat(_vitals._health,_health,requireState)||!SameStat(_vitals._stamina,_stamina,requireState)||!SameStat(_vitals._vitality,_vitality,requireState)||!SameStat(_vitals._hydration,_hydration,requireState)||!SameStat(_vitals._fullness,_fullness,requireState)||!SameStat(_vitals._rested,_rested,requireState)||!SameStat(_vitals._sickness,_sickness,requireState)||!SameStat(_vitals._strength,_strength,requireState)||!SameStat(_vitals._temperature,_temperature,requireState)||_movement?.IsDisposed==true)throw new InvalidOperationException("The actor's approved authority dynamics binding is no longer current.");}
    /// <summary>
    /// Stats are compared by native pointer. With requireState, the live stat also needs finite
    /// bounds, maximum above minimum, and a current value inside them.
    /// </summary>
    private static bool SameStat(Stat actual,Stat expected,bool requireState=true)=>actual!=null&&expected!=null&&!actual.WasCollected&&!expected.WasCollected&&actual.Pointer==expected.Pointer&&(!requireState||(float.IsFinite(actual._min)&&float.IsFinite(actual._max)&&actual._max>actual._min&&Range(actual._currentValue,actual._min,actual._max)));
    /// <summary>
    /// Checks for null, for a collected wrapper, and then uses Unity's boolean conversion, which is
    /// false for a destroyed object.
    /// </summary>
    private static bool Alive(UnityEngine.Object value)=>value!=null&&!value.WasCollected&&value;
    private static bool Same(UnityEngine.Object a,UnityEngine.Object b)=>Alive(a)&&Alive(b)&&a.Pointer==b.Pointer;
    private static bool Range(float value,float min,float max)=>float.IsFinite(value)&&value>=min&&value<=max;
    /// <summary>
    /// Keeps the first recorded reason (??=), so later failures do not overwrite it, and disposes
    /// the owner.
    /// </summary>
    private string Fail(Exception error){FailureReason??=error is InvalidOperationException?error.Message:"Authority dynamics failed ("+error.GetType().Name+").";Dispose();return FailureReason;}
    /// <summary>
    /// Calls from another thread return silently. The survival runtime is disposed before _disposed
    /// is set, and the registry entry is removed only if it still points to this instance.
    /// </summary>
    public void Dispose(){if(_disposed||Environment.CurrentManagedThreadId!=_thread)return;_survival?.Dispose();_disposed=true;_carrier.ReleaseAuthorityDynamics(this);_bridge.Retired-=Dispose;if(Owners.TryGetValue(_entity.Pointer,out var owner)&&ReferenceEquals(owner,this))Owners.Remove(_entity.Pointer);}
    /// <summary>
    /// _survivalPrepared is one-shot: after a survival runtime has been bound once, TryBindSurvival
    /// refuses again even after ReleaseSurvival clears _survival.
    /// </summary>
    private PlayerSurvivalRuntime _survival;private bool _survivalPrepared;
    internal static bool ValidProfile(PlayerAuthorityDynamicsProfile p)
    {
        // The profile's runtime snapshot must be a living state: positive health, no death,
        // downed, dying, respawn or final-death flags.
        if(p==null||!ValidRuntime(p.Runtime))return false;
        var g=p.Ground;var s=p.Stamina;
        // Each value must be finite and inside a fixed range. Both pairs of slide angles need end
        // above start. The ground and swim copies must not start mid-jump, on a slippery slope or
        // with gravity disabled.
        bool ok=Range(g.CurrentSpeed,0,100)&&Range(g.WalkSpeed,0,100)&&Range(g.RunSpeed,0,100)&&Range(g.CrouchSpeed,0,100)&&Range(g.BackwardSpeedMultiplier,0,10)&&Range(g.MaximumVelocityChange,0,1000)&&Range(g.InputClamp,0,100)&&Range(g.MaximumVelocity,0.01f,1000)&&Range(g.Gravity,0,1000)&&Range(g.JumpHeight,0,100)&&Range(g.JumpMultiplier,0,100)&&Range(g.GroundStickiness,0,1000)&&Range(g.WalkToRunThreshold,0,1000)&&Range(g.OverallSpeed,0,1000)&&Range(p.MaximumAnimationInputSpeed,.001f,1000)&&Range(p.OverallSpeedBlend,0,1000)&&Range(g.SlideStartAngle,0,180)&&Range(g.SlideEndAngle,0,180)&&g.SlideEndAngle>g.SlideStartAngle&&!g.OnSlipperySlope&&!g.DisableGravity&&Range(p.TerrainSlideStartAngle,0,180)&&Range(p.TerrainSlideEndAngle,0,180)&&p.TerrainSlideEndAngle>p.TerrainSlideStartAngle&&PlayerMovementModes.ValidDynamics(p.Swim)&&!p.Swim.SwimmingJumpTimerRunning&&(p.Swim.WaterJump is not {} jump||(!jump.IsJumping&&!jump.BlockWaterJump&&!jump.OnSlipperySlope));
        // The exhaustion wait must be exactly zero, matching TryCreate's settled-ground rule.
        return ok&&Range(s.RunCostPerSecond,0,10000)&&Range(s.TimeToRecover,0,600)&&Range(s.RecoveryRemaining,-600,600)&&s.ExhaustionWaitRemaining==0;
    }
    public static bool TryCaptureRuntimeState(PlayerStats source,out PlayerAuthorityRuntimeState state,out string detail)
        =>TryCaptureRuntimeState(source,null,out state,out detail);
    public static bool TryCaptureRuntimeState(PlayerStats source,PlayerLifecycle lifecycle,out PlayerAuthorityRuntimeState state,out string detail)
    {state=null;detail="A current native actor's complete stats and scaled action timestamp are required.";if(!PlayerRoles.IsAvailable||!GameBuild.IsRecognized)return false;
        // The stamina action time is stored as an age, measured from the lifecycle's paused game
        // time when one is given, otherwise from Time.time.
        try{if(!RuntimeCaptureHeld(source,lifecycle))return false;var frame=Time.frameCount;var v=source._vitals;var before=new Stat[]{v._health,v._sickness,v._stamina,v._vitality,v._hydration,v._fullness,v._rested,v._strength,v._temperature};float age=(lifecycle?.PausedGameTime??Time.time)-source._staminaActionTime;
            // A negative age, from an action time later than now, is refused.
            if(!Range(age,0,10000000))return false;
            var captured=new PlayerAuthorityRuntimeState(CaptureStat(before[0]),CaptureStat(before[1]),CaptureStat(before[2]),CaptureStat(before[3]),CaptureStat(before[4]),CaptureStat(before[5]),CaptureStat(before[6]),CaptureStat(before[7]),CaptureStat(before[8]),source._jumpStaminaCost,source._staminaRecoverRate,age,source._staminaRegenColdModifierSurvivalNormal,source._staminaRegenColdModifierSurvivalHard,source._staminaRegenStatModifierSurvivalNormal,source._staminaRegenStatModifierSurvivalHard,v._targetHealth,v._maxVitalityLostWhenFreezing,v._coldFactor,v._isCold,source._IsFreezing_k__BackingField,v._hasDied,source._playerIsDowned,(int)source._dyingState,source._respawning,source._doFinalDeath,v._currentHydrationBuffFactor,v._currentFullnessBuffFactor,v._currentRestedBuffFactor,v._lastCachedHydrationFactor,v._lastCachedFullnessFactor,v._lastCachedRestedFactor);
            // The checks are repeated after capture: still held, same vitals, same frame and
            // unchanged stat pointers. This keeps the snapshot consistent within one frame.
            if(!RuntimeCaptureHeld(source,lifecycle)||!Same(source._vitals,v)||frame!=Time.frameCount||!ValidRuntimeStorage(captured)||!SameStat(v._health,before[0])||!SameStat(v._sickness,before[1])||!SameStat(v._stamina,before[2])||!SameStat(v._vitality,before[3])||!SameStat(v._hydration,before[4])||!SameStat(v._fullness,before[5])||!SameStat(v._rested,before[6])||!SameStat(v._strength,before[7])||!SameStat(v._temperature,before[8]))return false;
            state=captured;detail="Native numerical runtime state captured; explicit server approval and separate survival/effect authority are still required.";return true;
        }catch(Exception error){detail="Native runtime capture failed ("+error.GetType().Name+").";return false;}
    }
    private static bool RuntimeCaptureHeld(PlayerStats source,PlayerLifecycle lifecycle)
    {if(!Alive(source)||!Alive(source._vitals))return false;if(lifecycle==null)return !source.enabled&&!source._vitals.enabled;
        var original=lifecycle.OriginalEntity;return lifecycle.IsPaused&&Alive(original)&&original.isAttached&&original.isOwner&&source.transform.IsChildOf(original.transform)&&source._vitals.transform.IsChildOf(original.transform);
    }
    private void ValidateApprovedRuntime()
    {
        var expected=Profile.Runtime;
        RequireCurrent(requireState:true);
        // Record equality compares every field except StaminaActionAge, which is overwritten first
        // because it grows with elapsed time.
        if(!TryCaptureRuntimeState(_stats,out var current,out var detail)||current with{StaminaActionAge=expected.StaminaActionAge}!=expected)
            throw new InvalidOperationException("The carrier must already contain its approved survival baseline.");
    }
    internal static void RestoreRuntime(PlayerStats stats,PlayerAuthorityRuntimeState s,float now)
    {
        // The target stats must be held (disabled) so native updates cannot write while values are
        // restored.
        if(!ValidRuntimeStorage(s)||!Alive(stats)||!Alive(stats._vitals)||stats.enabled||stats._vitals.enabled)throw new InvalidOperationException("Complete approved storage and held actor stats are required.");
        // The stored age is rebased onto the caller's clock. Example: now 500 and age 12 restore
        // an action time of 488.
        var v=stats._vitals;float originalTime=now-s.StaminaActionAge;if(!float.IsFinite(originalTime))throw new InvalidOperationException("The rebased stamina action time is invalid.");
        RestoreStat(v._health,s.Health);RestoreStat(v._sickness,s.Sickness);RestoreStat(v._stamina,s.Stamina);RestoreStat(v._vitality,s.Vitality);RestoreStat(v._hydration,s.Hydration);RestoreStat(v._fullness,s.Fullness);RestoreStat(v._rested,s.Rested);RestoreStat(v._strength,s.Strength);RestoreStat(v._temperature,s.Temperature);
        stats._jumpStaminaCost=s.JumpStaminaCost;stats._staminaRecoverRate=s.StaminaRecoveryRate;stats._staminaActionTime=originalTime;stats._staminaRegenColdModifierSurvivalNormal=s.ColdRecoveryNormal;stats._staminaRegenColdModifierSurvivalHard=s.ColdRecoveryHard;stats._staminaRegenStatModifierSurvivalNormal=s.StatRecoveryNormal;stats._staminaRegenStatModifierSurvivalHard=s.StatRecoveryHard;
        v._targetHealth=s.TargetHealth;v._maxVitalityLostWhenFreezing=s.MaximumVitalityLostWhenFreezing;v._coldFactor=s.ColdFactor;v._isCold=s.Cold;stats._IsFreezing_k__BackingField=s.Freezing;v._hasDied=s.HasDied;stats._playerIsDowned=s.Downed;stats._dyingState=(PlayerStats.DyingState)s.DyingState;stats._respawning=s.Respawning;stats._doFinalDeath=s.FinalDeath;v._currentHydrationBuffFactor=s.HydrationBuff;v._currentFullnessBuffFactor=s.FullnessBuff;v._currentRestedBuffFactor=s.RestedBuff;v._lastCachedHydrationFactor=s.LastHydrationFactor;v._lastCachedFullnessFactor=s.LastFullnessFactor;v._lastCachedRestedFactor=s.LastRestedFactor;
        // Reads everything back and compares it with the stored state, ignoring only the age, and
        // checks the exact rebased time; any difference throws.
        if(!TryCaptureRuntimeState(stats,out var readback,out var detail)||readback with{StaminaActionAge=s.StaminaActionAge}!=s||stats._staminaActionTime!=originalTime)throw new InvalidOperationException("Approved actor stat restoration did not retain its values.");
    }
    private static PlayerAuthorityStatState CaptureStat(Stat stat){if(stat==null||stat.WasCollected)throw new InvalidOperationException("A native stat is missing.");return new(stat._currentValue,stat._baseValue,stat._min,stat._max,stat._defaultValue,stat._fadeRate,stat._regenRate);}
    /// <summary>
    /// Bounds are written before the current value, so the bounds already hold their restored
    /// values when the current value is set.
    /// </summary>
    private static void RestoreStat(Stat stat,PlayerAuthorityStatState s){if(stat==null||stat.WasCollected)throw new InvalidOperationException("A native stat was replaced during restoration.");stat._min=s.Minimum;stat._max=s.Maximum;stat._defaultValue=s.Default;stat._baseValue=s.Base;stat._fadeRate=s.FadeRate;stat._regenRate=s.RegenRate;stat._currentValue=s.Current;}
    /// <summary>
    /// The current and default values must lie within the stat's bounds; the other fields only need
    /// to be finite and inside ±1,000,000.
    /// </summary>
    private static bool ValidStat(PlayerAuthorityStatState s)=>Range(s.Minimum,-1000000,1000000)&&Range(s.Maximum,s.Minimum,1000000)&&s.Maximum>s.Minimum&&Range(s.Current,s.Minimum,s.Maximum)&&Range(s.Default,s.Minimum,s.Maximum)&&Range(s.Base,-1000000,1000000)&&Range(s.FadeRate,-1000000,1000000)&&Range(s.RegenRate,-1000000,1000000);
    /// <summary>
    /// Adds the living requirements on top of storage validity; the dying state must equal 0.
    /// </summary>
    private static bool ValidRuntime(PlayerAuthorityRuntimeState s)=>ValidRuntimeStorage(s)&&s.Health.Current>0&&!s.HasDied&&!s.Downed&&s.DyingState==0&&!s.Respawning&&!s.FinalDeath;
    /// <summary>
    /// Storage validity covers all nine stats, a defined dying state, and ranged numbers. The
    /// target health must fit within the health bounds, and the vitality freezing loss must not
    /// exceed the vitality maximum.
    /// </summary>
    internal static bool ValidRuntimeStorage(PlayerAuthorityRuntimeState s)
    {return s!=null&&ValidStat(s.Health)&&ValidStat(s.Sickness)&&ValidStat(s.Stamina)&&ValidStat(s.Vitality)&&ValidStat(s.Hydration)&&ValidStat(s.Fullness)&&ValidStat(s.Rested)&&ValidStat(s.Strength)&&ValidStat(s.Temperature)&&Enum.IsDefined(typeof(PlayerStats.DyingState),s.DyingState)&&Range(s.StaminaActionAge,0,10000000)&&Range(s.JumpStaminaCost,0,10000)&&Range(s.StaminaRecoveryRate,0,10000)&&Range(s.ColdRecoveryNormal,0,1000)&&Range(s.ColdRecoveryHard,0,1000)&&Range(s.StatRecoveryNormal,0,1000)&&Range(s.StatRecoveryHard,0,1000)&&Range(s.TargetHealth,s.Health.Minimum,s.Health.Maximum)&&Range(s.MaximumVitalityLostWhenFreezing,0,s.Vitality.Maximum)&&Range(s.ColdFactor,0,1)&&Range(s.HydrationBuff,-1000,1000)&&Range(s.FullnessBuff,-1000,1000)&&Range(s.RestedBuff,-1000,1000)&&Range(s.LastHydrationFactor,0,1)&&Range(s.LastFullnessFactor,0,1)&&Range(s.LastRestedFactor,0,1);}
    internal bool TryBindSurvival(PlayerSurvivalRuntime survival,PlayerCarrier carrier,PlayerBridge bridge)
    {RequireCurrent();if(_survivalPrepared||_survival!=null||!ReferenceEquals(_carrier,carrier)||!ReferenceEquals(_bridge,bridge))return false;_survivalPrepared=true;_survival=survival;return true;}
    internal bool SurvivalCurrent(PlayerSurvivalRuntime survival){RequireCurrent();return ReferenceEquals(_survival,survival);}
    /// <summary>
    /// Releasing a runtime that is not the bound one is ignored.
    /// </summary>
    internal void ReleaseSurvival(PlayerSurvivalRuntime survival){if(ReferenceEquals(_survival,survival))_survival=null;}
    /// <summary>
    /// With no survival runtime bound, writers are never deferred.
    /// </summary>
    public bool MustDeferSurvivalWriters=>_survival?.MustDeferStatWriters==true;
    internal bool TryBindSwimmingTransitions(PlayerBridge bridge,PlayerLifeAuthority life,PlayerLifeRoute route,PlayerWaterPresentation publisher,out string detail)
    {detail="Bind the prepared dynamics' exact swimming motor after life and water preparation.";if(!ReferenceEquals(bridge,_bridge)||_disposed||FailureReason!=null||_movement==null)return false;RequireCurrent();return _movement.TryBindSwimmingTransitions(bridge,life,route,publisher,out detail);}
    internal bool HasPendingSwimmingEntry=>_movement?.HasPendingSwimmingEntry==true;
    internal bool TryReadSurvivalEnvironmentSwimming(PlayerBridge bridge,PlayerCarrier carrier,out bool swimming)
    {swimming=false;if(!OwnsCarrier(carrier,bridge)||FailureReason!=null||_movement==null)return false;RequireCurrent();if(_movement.IsYieldedToNativeMode&&!OwnsYieldedMotor(carrier,bridge))return false;return _movement.TryReadSurvivalEnvironmentSwimming(bridge,carrier,out swimming);}
    internal bool TryReadSurvivalEnvironmentWater(PlayerBridge bridge,PlayerCarrier carrier,PlayerWaterContactAuthority.ServerContinuation waterContacts,out bool underwater,out bool swimming,out string detail)
    {underwater=swimming=false;detail="The environment reader must retain this actor's exact dynamics, motor and native water owner.";if(!OwnsCarrier(carrier,bridge)||FailureReason!=null||_movement==null)return false;try{RequireCurrent();return _movement.TryReadSurvivalEnvironmentWater(bridge,carrier,waterContacts,out underwater,out swimming,out detail);}catch(Exception error){detail="Movement water state is unavailable ("+error.GetType().Name+").";return false;}}
    public static bool TryPrepareFromRestoredSnapshot(PlayerBridge bridge,PlayerCarrier carrier,PlayerWaterContactAuthority.ServerContinuation waterContacts,Func<PlayerAuthorityActionState> readActions,Func<PlayerCarrierProfile,PlayerAuthorityDynamicsProfile,bool> approveProfile,out PlayerAuthorityDynamics dynamics,out PlayerGroundMovement movement,out string detail,StepHelper stepHelper=null,Func<bool> stepHelperAllowed=null)
    {dynamics=null;movement=null;detail="The held carrier's restored survival baseline and exact native water owner are required.";if(carrier==null||!carrier.IsSurvivalRestored||waterContacts==null||!ReferenceEquals(waterContacts.Carrier,carrier)||waterContacts.IsActive||waterContacts.FailureReason!=null||!carrier.TryReadServerStats(out var stats)||!carrier.RestoredSurvival.TryCreateDynamicsProfile(carrier.Profile,out var profile,out detail))return false;
        if(!TryCreate(bridge,carrier,stats,readActions,profile,approveProfile,out var owner,out detail))return false;
        // A failed preparation disposes the owner, as in the overload without a water
        // continuation.
        if(!owner.TryPrepareMovement(waterContacts,out movement,out detail,stepHelper,stepHelperAllowed)){owner.Dispose();return false;}
        dynamics=owner;return true;}
    public bool TryPrepareMovement(PlayerWaterContactAuthority.ServerContinuation waterContacts,out PlayerGroundMovement movement,out string detail,StepHelper stepHelper=null,Func<bool> stepHelperAllowed=null)
    {movement=null;detail="An approved held carrier and its exact native water continuation are required.";try{RequireCurrent();if(_movement!=null||_carrier.IsPhysicsActive||waterContacts==null||!ReferenceEquals(waterContacts.Carrier,_carrier)||stepHelper==null!=(stepHelperAllowed==null))return false;
        // A failed preparation records the reason and disposes this owner; success stores the
        // motor so later prepare calls are refused.
        if(!PlayerGroundMovement.TryPrepare(_bridge,_carrier,waterContacts,SupportedModesAllowed,ReadGroundDynamics,ReadSwimDynamics,_stats,StaminaProfile,ReadStaminaConditions,out movement,out detail,stepHelper,stepHelperAllowed)){FailureReason=detail;Dispose();return false;}
        _movement=movement;detail="Actor-local motor and native water binding prepared with physics and timers held.";return true;
    }catch(Exception error){movement?.Dispose();detail=Fail(error);return false;}}
}
