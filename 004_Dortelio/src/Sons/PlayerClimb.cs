/*
 * Wraps the local player's native rope, wall and crane climb actions so that numbered commands can
 * drive them after the local rig has been kept across a client-side migration. TryCapture records
 * the rig's components while nothing is climbing. TryBind ties that record to a PlayerBridge whose
 * original network entity is gone. TryExecuteAuthorized then runs Preflight and InvokeNative for
 * each strictly increasing sequence number. TryRead reports native climb and physics flags, and
 * TryRelease or the bridge's Retired event ends the binding through Dispose. Every call must come
 * from the constructing thread, and a static table keyed by the root's native pointer allows one
 * binding per rig.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using global::Bolt;
using global::TheForest.Items.Inventory;
using global::TheForest.Player.Actions;
using global::TheForest.Utils;
using global::UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
namespace Dortelio.Sons;
public sealed class PlayerClimb:IDisposable
{
    /// <summary>
    /// BoundRigs maps a root's native pointer to its bound instance. TryBind refuses a pointer that
    /// is already present, and Current requires the entry to be this very instance. _thread is
    /// captured at construction and gates every public method.
    /// </summary>
    static readonly Dictionary<nint,PlayerClimb>BoundRigs=[];readonly int _thread=Environment.CurrentManagedThreadId;PlayerRigBindings _bindings;readonly GameObject _root,_actions;readonly nint _rootPointer;
    readonly FirstPersonCharacter _character;readonly PlayerAnimatorControl _animation;readonly Animator _animator;readonly PlayerInventory _inventory;readonly Rigidbody _body;readonly Collider _primary;readonly Camera _camera;readonly Transform _cameraTransform;
    /// <summary>
    /// _lastIssuedSequence starts at 0, so the first accepted command is 1. _busy blocks re-entry
    /// while a native call runs. _uncertain is raised before invoking and cleared only on a
    /// confirmed success.
    /// </summary>
    readonly PlayerClimbRopeAction _rope;readonly PlayerClimbWallAction _wall;readonly playerCraneClimbAction _crane;readonly int _scene;PlayerBridge _bridge;uint _lastIssuedSequence;bool _busy,_uncertain,_disposed;
    public bool IsDisposed=>_disposed;
    public bool NativeCallUncertain=>_uncertain;
    public string StopReason{get;private set;}
    /// <summary>
    /// Every cached reference comes from LocalPlayer at capture time, and SameRig later compares
    /// each one against the live values. Any of the three action components may be absent here.
    /// </summary>
    private PlayerClimb(PlayerRigBindings bindings){_bindings=bindings;_root=bindings.Root;_rootPointer=_root.Pointer;_actions=LocalPlayer.SpecialActions;_character=LocalPlayer.FpCharacter;_animation=LocalPlayer.AnimControl;_animator=LocalPlayer.Animator;_inventory=LocalPlayer.Inventory;_body=LocalPlayer.Rigidbody;_primary=_character._primaryCollider;_camera=LocalPlayer.MainCam;_cameraTransform=LocalPlayer.MainCamTr;_scene=_root.scene.handle;_rope=_actions.GetComponent<PlayerClimbRopeAction>();_wall=_actions.GetComponent<PlayerClimbWallAction>();_crane=_actions.GetComponent<playerCraneClimbAction>();}
    /// <summary>
    /// Succeeds only if the original entity is the attached, owned local entity with the recorded
    /// network id, the root is the local player object, and the rig is fully idle. Any exception
    /// yields false, with the exception type in detail.
    /// </summary>
    public static bool TryCapture(PlayerRigBindings bindings,out PlayerClimb climb,out string detail)
    {
        // detail is set first so that every early false return carries this explanation.
        climb=null;detail="Capture requires the attached original local rig at an idle climb boundary.";
        if(!GameBuild.IsRecognized||!PlayerRoles.IsAvailable||bindings==null)return false;
        try{BoltEntity entity=bindings.OriginalEntity;
            if(!Same(entity,LocalPlayer.Entity)||!entity.isAttached||!entity.isOwner||entity.networkId.PackedValue!=bindings.OriginalNetworkId||!Same(bindings.Root,LocalPlayer.GameObject)||!Alive(LocalPlayer.SpecialActions)||!Alive(LocalPlayer.FpCharacter))return false;
            PlayerClimb candidate=new(bindings);if(!candidate.SameRig()||!candidate.NativeIdle())return false;climb=candidate;detail="Original climb actions, input rig and camera identities retained without mutation.";return true;
        }catch(Exception e){detail="Climb capture failed ("+e.GetType().Name+").";return false;}
    }
    /// <summary>
    /// Client-only and usable once. The bridge plan's old id must equal the captured one, and the
    /// bridge's current target must be the local entity and differ from the original. The original
    /// must be fully gone: detached, its inner _entity null, and unfound by id in both lookups. On
    /// success the instance registers in BoundRigs and hooks Dispose to Retired.
    /// </summary>
    public bool TryBind(PlayerBridge bridge,out string detail)
    {
        detail="An idle retained rig and its exact completed client migration are required.";
        if(!OnThread()||_disposed||_busy||_bridge!=null||bridge==null||bridge.IsServer||bridge.Plan.OldNetworkId!=_bindings.OriginalNetworkId)return false;
        try{if(!bridge.TryReadCurrentTarget(out BoltEntity target)||!SameRig()||!NativeIdle()||BoundRigs.ContainsKey(_rootPointer)||!Same(LocalPlayer.Entity,target)||Same(target,_bindings.OriginalEntity)||_bindings.OriginalEntity.isAttached||_bindings.OriginalEntity._entity!=null||BoltNetwork.FindEntity(new NetworkId(_bindings.OriginalNetworkId))!=null||BoltCore.FindEntity(new NetworkId(_bindings.OriginalNetworkId))!=null)return false;_bridge=bridge;BoundRigs.Add(_rootPointer,this);bridge.Retired+=Dispose;detail="Climb transitions bound to this retained player; no server movement coverage is implied.";return true;
        }catch(Exception e){detail="Climb binding failed ("+e.GetType().Name+").";return false;}
    }
    /// <summary>
    /// The command must carry the plan's id and generation, the bridge's network id, and exactly
    /// the next sequence. For example, after 4 only 5 is accepted. 0 is always refused, and once
    /// uint.MaxValue has been issued no further command passes.
    /// </summary>
    public bool TryExecuteAuthorized(Guid migrationId,ulong generation,ulong networkId,uint sequence,PlayerClimbAction action,Transform target,out string detail)
    {
        detail="A current retained binding and the next authenticated climb command are required.";
        if(!OnThread()||_disposed||_busy||_uncertain||_bridge==null||migrationId!=_bridge.Plan.Id||generation!=_bridge.Plan.Generation||networkId!=_bridge.NetworkId||sequence==0||_lastIssuedSequence==uint.MaxValue||sequence!=_lastIssuedSequence+1)return false;
        // _busy is set before the try so the finally always clears it. TryRead, TryRelease and
        // re-entrant executes refuse while it is set.
        _busy=true;
        // Current is checked on both sides of Preflight because Preflight calls game code. The
        // sequence is consumed and _uncertain raised before invoking, so a throwing or failed
        // native call cannot be resent under the same number and leaves further commands and
        // TryRelease refused.
        try{if(!Current()||!Preflight(action,target,out detail)||!Current())return false;_lastIssuedSequence=sequence;_uncertain=true;
            // _uncertain stays raised here, so later commands and TryRelease keep refusing.
            bool ok=InvokeNative(action,target);if(!Current()){detail="The rig changed during the native climb call; do not replay it.";return false;}
            // Only RopeExitBottom can report failure from the native side. This is the only place
            // _uncertain is lowered.
            if(!ok){detail="The native climb exit refused after invocation; its side effects are not rolled back.";return false;}_uncertain=false;detail="Native climb transition issued once; poll readback and drain native actions before migration.";return true;
        }catch(Exception e){detail="Climb transition failed ("+e.GetType().Name+"); do not replay an invoked command.";return false;}finally{_busy=false;}
    }
    /// <summary>
    /// Missing action components read as false or null. Only _busy blocks this call, not
    /// _uncertain, so the state can still be read after a failed command.
    /// </summary>
    public bool TryRead(out PlayerClimbReadback state,out string detail)
    {
        state=default;detail="The exact retained player binding must still be current.";if(!OnThread()||_disposed||_busy)return false;
        try{if(!Current())return false;
            state=new(Alive(_rope)&&_rope._isClimbing,Alive(_wall)&&_wall.doingClimb,Alive(_crane)&&_crane._onCrane,_animation.onRope,_animation.useRootMotion,_animation.lockGravity,_body.isKinematic,_body.detectCollisions,_primary.enabled,_primary.isTrigger,AnimatorInTransition(),Alive(_rope)?_rope._currentRopeRoot:null,Alive(_rope)?_rope._bottomTriggerTr:null,Alive(_crane)?_crane._triggerTr:null,_root.transform.position,_root.transform.rotation,_body.velocity,_lastIssuedSequence,_uncertain);
            detail="Native climb/physics state read; this is not authoritative movement or deferred-cleanup acknowledgement.";return true;
        }catch(Exception e){detail="Climb readback failed ("+e.GetType().Name+").";return false;}
    }
    /// <summary>
    /// Refused while _uncertain is raised. Such a binding then ends only through Dispose, either
    /// called directly or raised by the bridge's Retired event.
    /// </summary>
    public bool TryRelease(out string detail)
    {
        detail="Finish the native exit/reset and drain action callbacks before releasing the climb binding.";if(!OnThread()||_disposed||_busy||_uncertain)return false;
        try{if(!Current()||!NativeIdle())return false;Dispose();detail="Idle climb binding released without changing the original rig.";return true;}
        catch(Exception e){detail="Climb release failed ("+e.GetType().Name+").";return false;}
    }
    /// <summary>
    /// The binding is current while the bridge is live and client-side, its current target is the
    /// local entity, the rig is unchanged, and the BoundRigs slot holds this instance.
    /// </summary>
    bool Current()=>!_disposed&&OnThread()&&_bridge!=null&&!_bridge.IsDisposed&&!_bridge.IsServer&&_bridge.TryReadCurrentTarget(out BoltEntity e)&&Same(LocalPlayer.Entity,e)&&SameRig()&&BoundRigs.TryGetValue(_rootPointer,out PlayerClimb c)&&ReferenceEquals(c,this);
    /// <summary>
    /// Each cached component must still be the identical native object LocalPlayer reports, and the
    /// cross-links among character, animator control, rigidbody and collider must agree. Key
    /// transforms must sit under the root, and the root must be active in the captured scene.
    /// Action components must live on the special-actions object, at least one must be alive, and
    /// any rope or wall _player must be the captured inventory.
    /// </summary>
    bool SameRig()=>OnThread()&&PlayerRoles.IsAvailable&&Alive(_root)&&_root.activeInHierarchy&&_root.scene.handle==_scene&&Same(_root,LocalPlayer.GameObject)&&Same(_actions,LocalPlayer.SpecialActions)&&_actions.activeInHierarchy&&Same(_character,LocalPlayer.FpCharacter)&&Same(_animation,LocalPlayer.AnimControl)&&Same(_animator,LocalPlayer.Animator)&&Same(_inventory,LocalPlayer.Inventory)&&Same(_body,LocalPlayer.Rigidbody)&&Same(_primary,_character._primaryCollider)&&Same(_body,_character._rigidbody)&&Same(_body,_primary.attachedRigidbody)&&Same(_camera,LocalPlayer.MainCam)&&Same(_cameraTransform,LocalPlayer.MainCamTr)&&Same(_animator,_animation._animator)&&Same(_body,_animation.rb)&&Same(_root.transform,_animation.rootTr)&&Same(_inventory,_animation.player)&&Owned(_actions.transform)&&Owned(_character.transform)&&Owned(_animation.transform)&&Same(_body.gameObject,_root)&&ActionMatches(_rope)&&ActionMatches(_wall)&&ActionMatches(_crane)&&(Alive(_rope)||Alive(_wall)||Alive(_crane))&&(!Alive(_rope)||_rope._player==null||Same(_rope._player,_inventory))&&(!Alive(_wall)||_wall._player==null||Same(_wall._player,_inventory));
    /// <summary>
    /// A null reference counts as a match because the component was absent at capture. A non-null
    /// one must be alive and sit on _actions.
    /// </summary>
    bool ActionMatches(Component action)=>action is null||Alive(action)&&Same(action.gameObject,_actions);
    bool Owned(Transform transform)=>Alive(transform)&&(Same(transform,_root.transform)||transform.IsChildOf(_root.transform));
    /// <summary>
    /// Idle means no climb flag is set, no rope, cliff, root-motion or gravity-lock animation flag
    /// is on, and the character is not mid-action. The body must also be dynamic and colliding, the
    /// primary collider enabled and solid, and no animator layer transitioning.
    /// </summary>
    bool NativeIdle()=>(!Alive(_rope)||!_rope._isClimbing)&&(!Alive(_wall)||!_wall.doingClimb)&&(!Alive(_crane)||!_crane._onCrane)&&!_animation.onRope&&!_animation.cliffClimb&&!_animation.useRootMotion&&!_animation.lockGravity&&!_character._isInMidAction&&!_body.isKinematic&&_body.detectCollisions&&_primary.enabled&&!_primary.isTrigger&&!AnimatorInTransition();
    /// <summary>
    /// An animator with zero layers counts as not in transition.
    /// </summary>
    bool AnimatorInTransition(){for(int i=0;i<_animator.layerCount;i++)if(_animator.IsInTransition(i))return true;return false;}
    bool OnThread()=>Environment.CurrentManagedThreadId==_thread;
    /// <summary>
    /// Checks the managed wrapper, its collection flag, the native pointer, and Unity's overloaded
    /// null test for destroyed objects.
    /// </summary>
    static bool Alive(UnityEngine.Object value)=>value is not null&&!value.WasCollected&&value.Pointer!=nint.Zero&&value!=null;
    /// <summary>
    /// Both the native pointer and the instance ID must match, so an object recreated at a reused
    /// address still fails.
    /// </summary>
    static bool Same(UnityEngine.Object left,UnityEngine.Object right)=>Alive(left)&&Alive(right)&&left.Pointer==right.Pointer&&left.GetInstanceID()==right.GetInstanceID();
    /// <summary>
    /// Repeated calls do nothing, and a call from another thread is silently ignored. The table
    /// entry is removed only if it still maps to this instance.
    /// </summary>
    public void Dispose(){if(!OnThread()||_disposed)return;_disposed=true;if(_bridge!=null)_bridge.Retired-=Dispose;if(BoundRigs.TryGetValue(_rootPointer,out PlayerClimb current)&&ReferenceEquals(current,this))BoundRigs.Remove(_rootPointer);StopReason="Climb command binding retired; native gameplay and any pending cleanup remain with the original rig.";}
    bool Preflight(PlayerClimbAction action,Transform target,out string detail)
    {
        detail="The exact native action and an appropriate live trigger are required.";
        // Enter actions need a fully idle rig. RopeExitTop and WallExitTop also need a target but
        // can be issued mid-climb.
        bool idleRequired=action is PlayerClimbAction.RopeEnterBottom or PlayerClimbAction.RopeEnterTop or PlayerClimbAction.WallEnterBottom or PlayerClimbAction.WallEnterTop or PlayerClimbAction.CraneEnter;
        bool targeted=idleRequired||action is PlayerClimbAction.RopeExitTop or PlayerClimbAction.WallExitTop;
        // A target must be live, active, in the captured scene and outside the player's own
        // hierarchy. Untargeted actions must pass null.
        if(targeted&&(!Alive(target)||!target.gameObject.activeInHierarchy||target.gameObject.scene.handle!=_scene||Owned(target)))return false;
        if(!targeted&&target is not null)return false;
        if(idleRequired&&(!NativeIdle()||!_character.enabled||!_animation.enabled||!_animator.enabled))return false;
        switch(action)
        {
            // Beyond the component checks, this defers to the trigger's own checks: the static
            // PlayerIsBusy must be false, the rope must be long enough, and the player must be
            // aligned.
            case PlayerClimbAction.RopeEnterBottom:{activateClimb trigger=target.GetComponent<activateClimb>();return Alive(_rope)&&_rope.isActiveAndEnabled&&Alive(trigger)&&trigger.isActiveAndEnabled&&!activateClimb.PlayerIsBusy()&&trigger.IsRopeLongEnough()&&trigger.PlayerIsAligned();}
            case PlayerClimbAction.RopeEnterTop:{activateClimbTop trigger=target.GetComponent<activateClimbTop>();return Alive(_rope)&&_rope.isActiveAndEnabled&&Alive(trigger)&&trigger.isActiveAndEnabled&&!activateClimbTop.PlayerIsBusy()&&trigger.IsRopeLongEnough()&&trigger.PlayerCanReachRope();}
            // The target's parent must be the rope currently climbed, and CheckForCeiling(true)
            // must return false.
            case PlayerClimbAction.RopeExitTop:return Alive(_rope)&&_rope._isClimbing&&Same(target.parent,_rope._currentRopeRoot)&&!_rope.CheckForCeiling(true);
            // Exit and reset apply only to an active rope climb with no wall or crane climb
            // running at the same time.
            case PlayerClimbAction.RopeExitBottom:case PlayerClimbAction.RopeReset:return Alive(_rope)&&_rope._isClimbing&&!(Alive(_wall)&&_wall.doingClimb)&&!(Alive(_crane)&&_crane._onCrane);
            // Wall and crane entries need only an enabled component beyond the shared idle and
            // target checks.
            case PlayerClimbAction.WallEnterBottom:case PlayerClimbAction.WallEnterTop:return Alive(_wall)&&_wall.isActiveAndEnabled;
            case PlayerClimbAction.WallExitGround:case PlayerClimbAction.WallExitTop:case PlayerClimbAction.WallReset:return Alive(_wall)&&_wall.doingClimb&&!(Alive(_rope)&&_rope._isClimbing)&&!(Alive(_crane)&&_crane._onCrane);
            case PlayerClimbAction.CraneEnter:return Alive(_crane)&&_crane.isActiveAndEnabled;
            case PlayerClimbAction.CraneExit:case PlayerClimbAction.CraneReset:return Alive(_crane)&&_crane._onCrane&&!(Alive(_rope)&&_rope._isClimbing)&&!(Alive(_wall)&&_wall.doingClimb);
            // Unrecognised values stop here, so InvokeNative's throw is never reached through
            // TryExecuteAuthorized.
            default:return false;
        }
    }
    /// <summary>
    /// Makes exactly one native call. Every action except RopeExitBottom counts as successful once
    /// its call returns.
    /// </summary>
    bool InvokeNative(PlayerClimbAction action,Transform target)
    {
        switch(action)
        {case PlayerClimbAction.RopeEnterBottom:_rope.EnterClimbRopeFromBottom(target.GetComponent<activateClimb>());break;case PlayerClimbAction.RopeEnterTop:_rope.EnterClimbRopeFromTop(target.GetComponent<activateClimbTop>());break;case PlayerClimbAction.RopeExitBottom:return _rope.ExitClimbRopeAtBottom(false);case PlayerClimbAction.RopeExitTop:_rope.ExitClimbRopeAtTop(target);break;case PlayerClimbAction.RopeReset:_rope.resetClimbRope();break;case PlayerClimbAction.WallEnterBottom:_wall.enterClimbWall(target);break;case PlayerClimbAction.WallEnterTop:_wall.enterClimbWallTop(target);break;case PlayerClimbAction.WallExitGround:_wall.exitClimbWallGround();break;case PlayerClimbAction.WallExitTop:_wall.exitClimbWallTop(target);break;case PlayerClimbAction.WallReset:_wall.resetClimbWall();break;case PlayerClimbAction.CraneEnter:_crane.EnterCraneClimb(target);break;case PlayerClimbAction.CraneExit:_crane.ExitCraneClimb();break;case PlayerClimbAction.CraneReset:_crane.ForceCraneReset();break;default:throw new InvalidOperationException("Unknown climb action.");}return true;
    }
}
