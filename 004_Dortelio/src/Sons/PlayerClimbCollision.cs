/*
 * Answers collision questions on the server for a migrated player actor without reading
 * LocalPlayer. One query tests rope-ceiling overlap at a fixed height above an action origin, and
 * the other sweeps the actor's body to shorten requested root motion at contacts. TryCreate binds
 * a server PlayerBridge, its PlayerCarrier and an origin transform under the carrier's entity,
 * then hooks Dispose to the bridge's Retired event. Each query rechecks Current around its physics
 * work. It returns false instead of an answer when the thread, binding, inputs or result buffer
 * make the answer unreliable.
 */
#nullable disable
using System;
using global::UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
namespace Dortelio.Sons;
public sealed class PlayerClimbCollision:IDisposable
{
    readonly int _thread=Environment.CurrentManagedThreadId;readonly PlayerBridge _bridge;readonly PlayerCarrier _carrier;readonly BoltEntity _entity;readonly Transform _root,_actionOrigin;
    /// <summary>
    /// The entity and origin instance IDs are captured so that Current can detect replaced objects.
    /// _overlaps is a reused 32-slot buffer.
    /// </summary>
    readonly int _entityId,_originId,_scene,_ceilingLayers;readonly Il2CppReferenceArray<Collider> _overlaps=new(32);bool _disposed;
    private PlayerClimbCollision(PlayerBridge bridge,PlayerCarrier carrier,Transform actionOrigin,int ceilingLayers){_bridge=bridge;_carrier=carrier;_entity=carrier.Entity;_root=_entity.transform;_actionOrigin=actionOrigin;_entityId=_entity.GetInstanceID();_originId=actionOrigin.GetInstanceID();_scene=_entity.gameObject.scene.handle;_ceilingLayers=ceilingLayers;}
    public static bool TryCreate(PlayerBridge bridge,PlayerCarrier carrier,Transform actionOrigin,int serverCeilingLayers,out PlayerClimbCollision collision,out string detail)
    {
        collision=null;detail="A current server carrier and its qualified native rope-action origin/layer mask are required.";
        // A zero layer mask is refused because the overlap query would then match nothing.
        if(!GameBuild.IsRecognized||!PlayerRoles.IsAvailable||bridge?.IsServer!=true||carrier==null||!Alive(actionOrigin)||serverCeilingLayers==0)return false;
        try{if(!carrier.IsCurrentForMotor)return false;PlayerClimbCollision value=new(bridge,carrier,actionOrigin,serverCeilingLayers);if(!value.Current())return false;bridge.Retired+=value.Dispose;collision=value;
            detail="Native rope ceiling geometry bound to the server actor, without LocalPlayer access.";return true;
        }catch(Exception e){detail="Climb collision binding failed ("+e.GetType().Name+").";return false;}
    }
    public bool TryCheckRopeCeiling(bool exitAtTop,out bool blocked,out Vector3 checkedOrigin,out string detail)
    {
        blocked=false;checkedOrigin=default;detail="The server actor's climb collision binding is no longer current.";if(Environment.CurrentManagedThreadId!=_thread||_disposed)return false;
        // Overlap sphere of radius 0.2 that ignores triggers and tests only the ceiling layers.
        // Its centre is 1.4 above the origin for a top exit and 1.1 otherwise; for example, an
        // origin at y=10 exiting at the top tests centre y=11.4.
        try{if(!Current())return false;checkedOrigin=_actionOrigin.position;if(!Finite(checkedOrigin))return false;int count=Physics.OverlapSphereNonAlloc(checkedOrigin+Vector3.up*(exitAtTop?1.4f:1.1f),0.2f,_overlaps,_ceilingLayers,QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped colliders, so no answer is given.
            if(count>=_overlaps.Length){detail="Ceiling overlap storage filled; clearance is unknown.";return false;}
            // Colliders on the carrier's own body or inside the actor's hierarchy are ignored, and
            // any other collider marks the space blocked. A single dead collider aborts the whole
            // query.
            for(int i=0;i<count;i++){Collider collider=_overlaps[i];if(!Alive(collider))return false;if(!Same(collider.attachedRigidbody,_carrier.Body)&&!Same(collider.transform,_root)&&!collider.transform.IsChildOf(_root))blocked=true;}
            // The origin must not have moved during the query, or the answer no longer applies.
            if(!Current()||_actionOrigin.position!=checkedOrigin)return false;detail=blocked?"Native rope ceiling volume is occupied.":"Native rope ceiling volume is clear.";return true;
        }catch(Exception e){detail="Climb collision observation failed ("+e.GetType().Name+").";return false;}
    }
    internal bool Matches(PlayerBridge bridge,PlayerCarrier carrier)=>Environment.CurrentManagedThreadId==_thread&&ReferenceEquals(bridge,_bridge)&&ReferenceEquals(carrier,_carrier)&&Current();
    /// <summary>
    /// The result is false unless the carrier is current, physics-active and current for the motor.
    /// allowed is the requested delta, shortened where the sweep or ceiling stops it.
    /// </summary>
    public bool TryConstrainRootMotion(Vector3 requested,bool rope,out Vector3 allowed,out bool blocked,out string detail)
    {
        allowed=default;blocked=false;detail="A current dynamic server capsule and a finite root-motion delta are required.";if(Environment.CurrentManagedThreadId!=_thread||_disposed||!Finite(requested))return false;
        try{if(!Current()||!_carrier.IsPhysicsActive||!_carrier.IsCurrentForMotor)return false;Rigidbody body=_carrier.Body;Vector3 start=body.position;allowed=requested;
            // For upward rope motion only, an occupied ceiling zeroes the vertical part while
            // horizontal motion is kept.
            if(rope&&requested.y>0f){if(!TryCheckRopeCeiling(false,out blocked,out _,out detail))return false;if(blocked)allowed.y=0;}
            float distance=allowed.magnitude;if(!float.IsFinite(distance))return false;
            if(distance>0)
            {Vector3 direction=allowed/distance;float offset=_carrier.PrimaryCollider.contactOffset;if(!float.IsFinite(offset)||offset<0)return false;
                // The sweep reaches contactOffset past the move, and travel becomes the hit
                // distance minus that offset, clamped to the range from 0 to the move's length.
                // For example, a 1.0 move with offset 0.02 hitting at 0.5 travels 0.48 and is
                // marked blocked.
                if(body.SweepTest(direction,out RaycastHit hit,distance+offset,QueryTriggerInteraction.Ignore)){if(!float.IsFinite(hit.distance)||hit.distance<0)return false;
                    float travel=Mathf.Min(distance,Mathf.Max(0,hit.distance-offset));blocked|=travel<distance;allowed=direction*travel;}
            }
            // The body must not have moved during the call, otherwise the computed delta is
            // discarded.
            if(!Current()||!start.Equals(body.position))return false;detail=blocked?"Actor root motion constrained by a server collision.":"Actor root-motion sweep clear.";return true;
        }catch(Exception e){detail="Root-motion sweep failed ("+e.GetType().Name+").";return false;}
    }
    /// <summary>
    /// The binding is current while the bridge is live, on the server, and targets this entity,
    /// which is still the current carrier with its original IDs. The origin must remain under the
    /// root, both objects must be active in the captured scene, and that scene must use the default
    /// physics scene.
    /// </summary>
    bool Current()=>!_disposed&&!_carrier.IsDisposed&&!_bridge.IsDisposed&&PlayerRoles.IsAvailable&&_bridge.IsServer&&_bridge.TryReadCurrentTarget(out BoltEntity current)&&Same(_entity,current)&&Same(_carrier.Entity,_entity)&&_entity.GetInstanceID()==_entityId&&PlayerRoles.IsCurrentCarrier(_entity)&&Same(_entity.transform,_root)&&Alive(_actionOrigin)&&_actionOrigin.GetInstanceID()==_originId&&(Same(_actionOrigin,_root)||_actionOrigin.IsChildOf(_root))&&_entity.gameObject.activeInHierarchy&&_actionOrigin.gameObject.activeInHierarchy&&_entity.gameObject.scene.handle==_scene&&_actionOrigin.gameObject.scene.handle==_scene&&_entity.gameObject.scene.GetPhysicsScene()==Physics.defaultPhysicsScene;
    /// <summary>
    /// Repeated calls do nothing, and a call from another thread is silently ignored.
    /// </summary>
    public void Dispose(){if(Environment.CurrentManagedThreadId!=_thread||_disposed)return;_disposed=true;_bridge.Retired-=Dispose;}
    static bool Finite(Vector3 value)=>float.IsFinite(value.x)&&float.IsFinite(value.y)&&float.IsFinite(value.z);
    /// <summary>
    /// These are the same liveness and identity checks as the climb binding's: the native pointer
    /// and the instance ID must both agree.
    /// </summary>
    static bool Alive(UnityEngine.Object value)=>value is not null&&!value.WasCollected&&value.Pointer!=nint.Zero&&value!=null;static bool Same(UnityEngine.Object left,UnityEngine.Object right)=>Alive(left)&&Alive(right)&&left.Pointer==right.Pointer&&left.GetInstanceID()==right.GetInstanceID();
}
