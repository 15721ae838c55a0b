/*
 * Takes snapshots of weapon ballistics, weapon timing, bullet-environment settings and hit-surface
 * materials from the live item database, the held-weapon prefabs and the bullet handler, each tied
 * to one world record and one frame. Every public read follows the same order. It checks context
 * through TryBallisticContext or TryCollisionContext, takes a per-frame read slot, and raises a
 * reentrancy flag that only its own finally block clears. It then captures and validates the data
 * and reads each source object again, comparing native pointers, before it reports Success. The
 * recorded world and frame let IsCurrentBallisticFrame later tell whether a snapshot is stale.
 * Exceptions are caught, passed to ReportFailure and returned as Failed.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RedLoader;
using Sons.Gameplay.GameSetup;
using Sons.Input;
using Sons.Items.Core;
using Sons.Multiplayer;
using Sons.Player;
using Sons.Save;
using Sons.StatSystem;
using Sons.Weapon;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    /// <summary>
    /// Goes from item id to ItemData, then to its held prefab, then to the single RangedWeapon
    /// under that prefab whose _weaponItemId matches, and then to its ammo item and projectile. On
    /// failure the status names the stage that failed: ItemUnavailable, PrefabUnavailable (which
    /// also covers a missing matching weapon), InvalidProfile for duplicate weapons or bad values,
    /// or ContextChanged when a second read differs.
    /// </summary>
    public static bool TryReadBallisticWeapon(int weaponItemId,out BallisticSnapshot snapshot,out BallisticReadStatus status)
    {
        // Cleared first so that every early return leaves the out value null.
        snapshot=null;
        // Records whether this call raised _ballisticReading, so finally only lowers a flag this
        // call set. A call rejected as Busy leaves the other reader's flag in place.
        bool reserved=false;
        try
        {
            // Context is checked before the id, so NotServer or WrongThread takes priority over
            // InvalidRequest.
            if(!TryBallisticContext(out WorldRecordContext world,out int frame,out status))
                return false;
            if(weaponItemId<=0)
            {
                status=BallisticReadStatus.InvalidRequest;
                return false;
            }
            // The slot is counted even if a later step fails, so failed reads still use up this
            // frame's allowance.
            if(!ReserveBallisticRead(world,frame,out status))
                return false;
            _ballisticReading=reserved=true;
            if(!CaptureBallisticFrame(world,frame,out BallisticFrame environment,out Ballistics.BulletHandler handler,out Ballistics.BallisticSettings ballisticSettings,out status))
                return false;

            // Set in advance so each return in this block reports the item stage.
            status=BallisticReadStatus.ItemUnavailable;
            ItemDatabase database=ItemDatabaseManager._instance;
            var items=ItemDatabaseManager._itemsCache;
            // Comparing item._id with the requested key rejects a cache entry that is stored under
            // a different id.
            if(!LiveBallisticObject(database)||items==null||items.WasCollected||!items.TryGetValue(weaponItemId,out ItemData item)
                ||!LiveBallisticObject(item)||item._id!=weaponItemId)
                return false;
            status=BallisticReadStatus.PrefabUnavailable;
            Transform prefab=item._heldPrefab;
            if(!LiveBallisticObject(prefab))
                return false;
            // Passing true includes inactive children, because a held prefab's components may be
            // disabled.
            Il2CppArrayBase<RangedWeapon> candidates=prefab.GetComponentsInChildren<RangedWeapon>(true);
            // More than 16 components is treated as unavailable, which caps this scan.
            if(candidates==null||candidates.WasCollected||candidates.Length==0||candidates.Length>16)
                return false;
            RangedWeapon weapon=null;
            // Exactly one match is needed. If two live components both carry the id, the read
            // fails with InvalidProfile instead of picking the first.
            for(int i=0;i<candidates.Length;i++)
            {
                RangedWeapon candidate=candidates[i];
                if(!LiveBallisticObject(candidate)||candidate._weaponItemId!=weaponItemId)
                    continue;
                if(weapon!=null)
                {
                    status=BallisticReadStatus.InvalidProfile;
                    return false;
                }
                weapon=candidate;
            }
            if(weapon==null)
                return false;

            // Resets from PrefabUnavailable so that ammo failures report ItemUnavailable.
            status=BallisticReadStatus.ItemUnavailable;
            RangedWeapon.Ammo ammo=weapon._ammo;
            if(ammo==null||ammo.WasCollected||ammo._isMissingAmmoProperties)
                return false;
            int ammoItemId=ammo._type;
            if(ammoItemId<=0||!items.TryGetValue(ammoItemId,out ItemData ammoItem)||!LiveBallisticObject(ammoItem)
                ||ammoItem._id!=ammoItemId)
                return false;
            // The weapon's ammo properties must be the same native object as those held by the
            // ammo item, so the weapon and the database agree on the projectile.
            AmmoProperties properties=ammo._properties,resourceProperties=ammoItem._ammoProperties;
            if(!LiveBallisticObject(properties)||!SameBallisticObject(properties,resourceProperties))
                return false;
            ProjectileInfo projectile=properties.ProjectileInfo;
            if(projectile==null||projectile.WasCollected)
                return false;
            // The snapshot keeps the captured frame, so its currency can be checked later through
            // Environment.
            var built=new BallisticSnapshot(environment,weaponItemId,ammoItemId,projectile,item,weapon);
            if(!ValidBallisticSnapshot(built))
            {
                status=BallisticReadStatus.InvalidProfile;
                return false;
            }
            // Every lookup below repeats one taken earlier. A difference means something changed
            // while the snapshot was being built, and the status stays ContextChanged.
            status=BallisticReadStatus.ContextChanged;
            if(!IsCurrentBallisticSnapshot(built)||!SameBallisticObject(database,ItemDatabaseManager._instance))
                return false;
            var currentItems=ItemDatabaseManager._itemsCache;
            // Pointers are compared, not values, so a replaced cache or a re-created object counts
            // as a change even if its contents match.
            if(currentItems==null||currentItems.WasCollected||currentItems.Pointer!=items.Pointer
                ||!currentItems.TryGetValue(weaponItemId,out ItemData currentItem)||!SameBallisticObject(item,currentItem)
                ||!currentItems.TryGetValue(ammoItemId,out ItemData currentAmmoItem)
                ||!SameBallisticObject(ammoItem,currentAmmoItem)
                ||!SameBallisticObject(handler,Ballistics.BulletHandler._instance)||!SameBallisticObject(ballisticSettings,handler.ballisticSettings)
                ||!SameBallisticObject(prefab,item._heldPrefab)||!LiveBallisticObject(weapon)||weapon._weaponItemId!=weaponItemId)
                return false;
            RangedWeapon.Ammo currentAmmo=weapon._ammo;
            // Read from properties again to confirm that the projectile object has not been
            // swapped since the snapshot was built.
            ProjectileInfo currentProjectile=properties.ProjectileInfo;
            if(currentAmmo==null||currentAmmo.WasCollected||currentAmmo.Pointer!=ammo.Pointer||currentAmmo._type!=ammoItemId
                ||currentAmmo._isMissingAmmoProperties||!SameBallisticObject(properties,currentAmmo._properties)
                ||!SameBallisticObject(properties,ammoItem._ammoProperties)
                ||currentProjectile==null||currentProjectile.WasCollected||currentProjectile.Pointer!=projectile.Pointer
                ||!IsCurrentBallisticSnapshot(built))
                return false;
            snapshot=built;
            status=BallisticReadStatus.Success;
            return true;
        }
        catch(Exception error)
        {
            // Any exception leaves snapshot null and reports Failed. The reservation is still
            // released in finally.
            status=BallisticReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
        finally
        {
            // The flag is lowered but the per-frame count is not, so a finished read still counts
            // toward the limit.
            if(reserved)
                _ballisticReading=false;
        }
    }

    /// <summary>
    /// Delegates to the frame check through the snapshot's captured Environment.
    /// </summary>
    public static bool IsCurrentBallisticSnapshot(BallisticSnapshot snapshot)=>snapshot!=null&&IsCurrentBallisticFrame(snapshot.Environment);

    /// <summary>
    /// Captures only the bullet environment. It goes through the same reservation as the weapon
    /// reads and counts against the same per-frame limit. The handler and settings from the capture
    /// are discarded.
    /// </summary>
    public static bool TryReadBallisticFrame(out BallisticFrame snapshot,out BallisticReadStatus status)
    {
        snapshot=null;
        bool reserved=false;
        try
        {
            if(!TryBallisticContext(out WorldRecordContext world,out int frame,out status)
                ||!ReserveBallisticRead(world,frame,out status))
                return false;
            _ballisticReading=reserved=true;
            if(!CaptureBallisticFrame(world,frame,out BallisticFrame captured,out Ballistics.BulletHandler _,out Ballistics.BallisticSettings _,out status))
                return false;
            snapshot=captured;
            return true;
        }
        catch(Exception error)
        {
            status=BallisticReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
        finally
        {
            if(reserved)
                _ballisticReading=false;
        }
    }

    /// <summary>
    /// True only when the context passes again and both the world record object and Time.frameCount
    /// equal those captured. A frame captured at frameCount 100 is stale at 101.
    /// </summary>
    public static bool IsCurrentBallisticFrame(BallisticFrame snapshot)
    {
        if(snapshot==null)
            return false;
        try
        {
            return TryBallisticContext(out WorldRecordContext world,out int frame,out BallisticReadStatus _)
                &&ReferenceEquals(world,snapshot.World)&&frame==snapshot.Frame;
        }
        catch(Exception error)
        {
            // An exception during the check is reported and treated as not current.
            ReportFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Also requires the frame and the launch snapshot to share the same world record object, so a
    /// launch from a previous world cannot be paired with the current environment.
    /// </summary>
    public static bool IsCurrentBallisticFrame(BallisticFrame snapshot,BallisticSnapshot launch)=>
        snapshot!=null&&launch!=null&&ReferenceEquals(snapshot.World,launch.World)&&IsCurrentBallisticFrame(snapshot);

    /// <summary>
    /// The caller must already hold the ballistic reservation. Status starts at
    /// SettingsUnavailable, so a missing handler or settings object reports that code.
    /// </summary>
    private static bool CaptureBallisticFrame(
        WorldRecordContext world,
        int frame,
        out BallisticFrame snapshot,
        out Ballistics.BulletHandler handler,
        out Ballistics.BallisticSettings settings,
        out BallisticReadStatus status)
    {
        snapshot=null;
        settings=null;
        status=BallisticReadStatus.SettingsUnavailable;
        handler=Ballistics.BulletHandler._instance;
        if(!LiveBallisticObject(handler))
            return false;
        settings=handler.ballisticSettings;
        if(!LiveBallisticObject(settings))
            return false;
        // UseGlobal is resolved here. Any enum value outside the three known cases makes the
        // profile invalid.
        if(!TryBallisticTriggers(settings.TriggerInteraction,out CollisionTriggers triggers))
        {
            status=BallisticReadStatus.InvalidProfile;
            return false;
        }
        var built=new BallisticFrame(world,frame,settings,triggers);
        if(!ValidBallisticFrame(built))
        {
            status=BallisticReadStatus.InvalidProfile;
            return false;
        }
        // The handler and its settings are read again after validation, so that a handler replaced
        // during capture is reported as ContextChanged.
        if(!SameBallisticObject(handler,Ballistics.BulletHandler._instance)
            ||!SameBallisticObject(settings,handler.ballisticSettings)
            ||!IsCurrentBallisticFrame(built))
        {
            status=BallisticReadStatus.ContextChanged;
            return false;
        }
        snapshot=built;
        status=BallisticReadStatus.Success;
        return true;
    }

    /// <summary>
    /// Counts reads per world and frame pair. The count returns to zero when either the world
    /// record or the frame changes. For example, once the limit is reached in frame 50, the next
    /// read in frame 50 gets LimitReached, but the first read in frame 51 resets the count and
    /// succeeds.
    /// </summary>
    private static bool ReserveBallisticRead(WorldRecordContext world,int frame,out BallisticReadStatus status)
    {
        status=BallisticReadStatus.Busy;
        // A read already in progress, such as a reentrant call, is turned away as Busy before the
        // counter is touched.
        if(_ballisticReading)
            return false;
        if(!ReferenceEquals(world,_ballisticWorld)||frame!=_ballisticFrame)
        {
            _ballisticWorld=world;
            _ballisticFrame=frame;
            _ballisticReads=0;
        }
        status=BallisticReadStatus.LimitReached;
        if(_ballisticReads>=MaximumBallisticReadsPerFrame)
            return false;
        _ballisticReads++;
        return true;
    }

    /// <summary>
    /// Maps CheckContext to ballistic status codes, and fetches the world record only once the
    /// context has passed. The frame is Time.frameCount at the moment of the call.
    /// </summary>
    private static bool TryBallisticContext(out WorldRecordContext world,out int frame,out BallisticReadStatus status)
    {
        world=null;
        frame=0;
        WorldReadStatus context=CheckContext();
        status=context switch
        {
            WorldReadStatus.NotServer=>BallisticReadStatus.NotServer,
            WorldReadStatus.WrongThread=>BallisticReadStatus.WrongThread,
            _=>BallisticReadStatus.Success
        };
        if(context!=WorldReadStatus.Success)
            return false;
        // The detailed record status is discarded, and any failure is reported as
        // WorldUnavailable.
        if(!WorldRecords.TryGetCurrent(out world,out WorldRecordStatus recordStatus))
        {
            status=BallisticReadStatus.WorldUnavailable;
            return false;
        }
        frame=Time.frameCount;
        return true;
    }

    /// <summary>
    /// Converts the settings' trigger mode into CollisionTriggers. Unknown values return false and
    /// leave triggers at Ignore.
    /// </summary>
    private static bool TryBallisticTriggers(QueryTriggerInteraction value,out CollisionTriggers triggers)
    {
        triggers=CollisionTriggers.Ignore;
        switch(value)
        {
            case QueryTriggerInteraction.UseGlobal:
                // UseGlobal is fixed from Physics.queriesHitTriggers at capture time. A later
                // change to that global therefore does not alter this snapshot.
                triggers=Physics.queriesHitTriggers?CollisionTriggers.Collide:CollisionTriggers.Ignore;
                return true;
            case QueryTriggerInteraction.Ignore:
                triggers=CollisionTriggers.Ignore;
                return true;
            case QueryTriggerInteraction.Collide:
                triggers=CollisionTriggers.Collide;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Every float must be finite. Speed, weight, diameter and lifetime must be above zero, while
    /// damage, drag, ricochet and ray distance may be zero. For example, a Diameter of 0 is
    /// rejected and a DragCoefficient of 0 is accepted. The hit mask must be non-zero, and the
    /// environment must pass its own check.
    /// </summary>
    private static bool ValidBallisticSnapshot(BallisticSnapshot value)=>
        ValidBallisticFrame(value.Environment)&&value.HitMask!=0
        &&NonnegativeBallisticValue(value.MuzzleDamage)&&NonnegativeBallisticValue(value.AmmoDamageMultiplier)
        &&NonnegativeBallisticValue(value.RawDamage)&&PositiveBallisticValue(value.MaximumSpeed)
        &&PositiveBallisticValue(value.Weight)&&PositiveBallisticValue(value.Diameter)
        &&NonnegativeBallisticValue(value.DragCoefficient)&&NonnegativeBallisticValue(value.PrecalculatedDrag)
        &&NonnegativeBallisticValue(value.RicochetProbabilityMultiplier)
        &&PositiveBallisticValue(value.LifetimeSeconds)&&NonnegativeBallisticValue(value.InitialRayCheckDistance);

    /// <summary>
    /// DeltaTime may be zero but MaximumDeltaTime must be positive. Wind and gravity must pass
    /// Finite, and air density may be zero.
    /// </summary>
    private static bool ValidBallisticFrame(BallisticFrame value)=>NonnegativeBallisticValue(value.DeltaTime)
        &&PositiveBallisticValue(value.MaximumDeltaTime)&&Finite(value.WindVelocity)&&Finite(value.Gravity)&&NonnegativeBallisticValue(value.AirDensity);

    /// <summary>
    /// A wrapper counts as live when it is non-null, has not been collected by the interop layer,
    /// and converts to true under Unity, meaning its native object is not destroyed. The cast to
    /// object avoids Unity's overloaded equality for the null test.
    /// </summary>
    private static bool LiveBallisticObject(UnityEngine.Object value)=>
        (object)value!=null&&!value.WasCollected&&(bool)value;

    /// <summary>
    /// Identity is the native Pointer. Two dead or null references are never the same, so any lost
    /// object counts as a change.
    /// </summary>
    private static bool SameBallisticObject(UnityEngine.Object left,UnityEngine.Object right)=>
        LiveBallisticObject(left)&&LiveBallisticObject(right)&&left.Pointer==right.Pointer;

    /// <summary>
    /// NaN and the infinities fail both checks through float.IsFinite.
    /// </summary>
    private static bool NonnegativeBallisticValue(float value)=>float.IsFinite(value)&&value>=0;
    private static bool PositiveBallisticValue(float value)=>float.IsFinite(value)&&value>0;

    /// <summary>
    /// Resolves the weapon the same way as the ballistic read, then pairs it with its
    /// RangedWeaponController, and snapshots the fire delay, the magazine size and the ammo type.
    /// Unlike the ballistic read, it accepts ammo that lacks ammo properties.
    /// </summary>
    public static bool TryReadWeaponTiming(int weaponItemId,out WeaponTimingSnapshot snapshot,out BallisticReadStatus status)
    {
        snapshot=null;
        bool reserved=false;
        try
        {
            if(!TryBallisticContext(out WorldRecordContext world,out int frame,out status))
                return false;
            if(weaponItemId<=0)
            {
                status=BallisticReadStatus.InvalidRequest;
                return false;
            }
            if(!ReserveBallisticRead(world,frame,out status))
                return false;
            _ballisticReading=reserved=true;
            status=BallisticReadStatus.ItemUnavailable;
            ItemDatabase database=ItemDatabaseManager._instance;
            var items=ItemDatabaseManager._itemsCache;
            if(!LiveBallisticObject(database)||items==null||items.WasCollected||!items.TryGetValue(weaponItemId,out ItemData item)
                ||!LiveBallisticObject(item)||item._id!=weaponItemId)
                return false;
            status=BallisticReadStatus.PrefabUnavailable;
            Transform prefab=item._heldPrefab;
            if(!LiveBallisticObject(prefab))
                return false;
            Il2CppArrayBase<RangedWeapon> weapons=prefab.GetComponentsInChildren<RangedWeapon>(true);
            // This cap uses MaximumWeaponComponents, and the same cap applies to the controller
            // scan below.
            if(weapons==null||weapons.WasCollected||weapons.Length==0||weapons.Length>MaximumWeaponComponents)
                return false;
            RangedWeapon weapon=null;
            for(int i=0;i<weapons.Length;i++)
            {
                RangedWeapon candidate=weapons[i];
                if(!LiveBallisticObject(candidate)||candidate._weaponItemId!=weaponItemId)
                    continue;
                if(weapon!=null)
                {
                    status=BallisticReadStatus.InvalidProfile;
                    return false;
                }
                weapon=candidate;
            }
            if(weapon==null)
                return false;
            Il2CppArrayBase<RangedWeaponController> controllers=prefab.GetComponentsInChildren<RangedWeaponController>(true);
            if(controllers==null||controllers.WasCollected||controllers.Length==0||controllers.Length>MaximumWeaponComponents)
                return false;
            // A controller whose _rangedWeapon is the chosen weapon is the match. A live
            // controller with no live weapon reference is remembered as the fallback. A second
            // matching controller makes the profile invalid.
            RangedWeaponController controller=null,fallback=null;
            for(int i=0;i<controllers.Length;i++)
            {
                RangedWeaponController candidate=controllers[i];
                if(!LiveBallisticObject(candidate))
                    continue;
                RangedWeapon candidateWeapon=candidate._rangedWeapon;
                if(!LiveBallisticObject(candidateWeapon))
                {
                    fallback=candidate;
                    continue;
                }
                if(candidateWeapon.Pointer!=weapon.Pointer)
                    continue;
                if(controller!=null)
                {
                    status=BallisticReadStatus.InvalidProfile;
                    return false;
                }
                controller=candidate;
            }
            // The fallback is used only when the prefab holds exactly one controller. A lone
            // controller with an unset weapon is accepted, but two controllers with neither
            // pointing at the weapon give InvalidProfile.
            if(controller==null&&controllers.Length==1&&fallback!=null)
                controller=fallback;
            if(controller==null)
            {
                status=BallisticReadStatus.InvalidProfile;
                return false;
            }
            // Records whether the controller was bound to a weapon, so the recheck below expects
            // the same binding state.
            bool controllerBound=LiveBallisticObject(controller._rangedWeapon);
            RangedWeapon.Ammo ammo=weapon._ammo;
            if(ammo==null||ammo.WasCollected)
            {
                status=BallisticReadStatus.InvalidProfile;
                return false;
            }
            // Stores the controller's runtime IL2CPP type name, which tells controller subclasses
            // apart even though they are read through the base type.
            string weaponType=((Il2CppSystem.Object)controller).GetIl2CppType().FullName;
            var built=new WeaponTimingSnapshot(frame,weaponItemId,weaponType,controller,ammo);
            if(!NonnegativeBallisticValue(built.FireDelaySeconds)||built.MagazineCapacity<0)
            {
                status=BallisticReadStatus.InvalidProfile;
                return false;
            }

            status=BallisticReadStatus.ContextChanged;
            // The world and frame are compared here directly, since this snapshot keeps only the
            // frame.
            if(!TryBallisticContext(out WorldRecordContext currentWorld,out int currentFrame,out BallisticReadStatus _)
                ||!ReferenceEquals(world,currentWorld)||frame!=currentFrame
                ||!SameBallisticObject(database,ItemDatabaseManager._instance))
                return false;
            var currentItems=ItemDatabaseManager._itemsCache;
            if(currentItems==null||currentItems.WasCollected||currentItems.Pointer!=items.Pointer
                ||!currentItems.TryGetValue(weaponItemId,out ItemData currentItem)||!SameBallisticObject(item,currentItem)
                ||!SameBallisticObject(prefab,item._heldPrefab)||!LiveBallisticObject(weapon)
                ||weapon._weaponItemId!=weaponItemId||!LiveBallisticObject(controller))
                return false;
            var currentWeapon=controller._rangedWeapon;
            var currentAmmo=weapon._ammo;
            // A bound controller must still point at the same weapon, and an unbound one must
            // still have no live weapon. The ammo must be the same native object and still carry
            // the snapshot's ammo type.
            if((controllerBound?!SameBallisticObject(currentWeapon,weapon):LiveBallisticObject(currentWeapon))
                ||currentAmmo==null||currentAmmo.WasCollected||currentAmmo.Pointer!=ammo.Pointer
                ||currentAmmo._type!=built.AmmoItemId)
                return false;
            snapshot=built;
            status=BallisticReadStatus.Success;
            return true;
        }
        catch(Exception error)
        {
            status=BallisticReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
        finally
        {
            if(reserved)
                _ballisticReading=false;
        }
    }

    /// <summary>
    /// Resolves the ballistic material at a hit. It uses the BallisticObject on the hit transform
    /// if that object is live and has a live material, and otherwise the settings' default
    /// material. The hit must come from the current world and frame, and the launch from the
    /// current world. Launches that ignore their instigator are reported as UnsupportedProfile.
    /// </summary>
    public static bool TryReadBallisticSurface(CollisionHit hit,BallisticSnapshot launch,out BallisticSurface surface,out BallisticMaterial material,out CollisionReadStatus status)
    {
        surface=null;
        material=null;
        status=CollisionReadStatus.Unavailable;
        bool reserved=false;
        try
        {
            if(!TryCollisionContext(out WorldRecordContext world,out int frame,out status))
                return false;
            if(hit==null||launch==null||!ReferenceEquals(world,hit.World)||!ReferenceEquals(world,launch.World)
                ||hit.Frame!=frame)
            {
                status=CollisionReadStatus.StaleHit;
                return false;
            }
            if(launch.IgnoreInstigator)
            {
                status=CollisionReadStatus.UnsupportedProfile;
                return false;
            }
            // Collision reads have their own reservation and flag, separate from the ballistic
            // counters.
            if(!ReserveCollisionRead(world,frame,out status))
                return false;
            _collisionReading=reserved=true;
            // The hit is confirmed before any work, so a hit whose collider changed is not
            // sampled.
            if(!SameCollision(hit))
                return CollisionChanged(out status);
            status=CollisionReadStatus.SurfaceUnavailable;
            Ballistics.BulletHandler handler=Ballistics.BulletHandler._instance;
            if(!LiveBallisticObject(handler))
                return false;
            Ballistics.BallisticSettings settings=handler.ballisticSettings;
            // Fails as SurfaceUnavailable when settings.BallisticMaterials tests false.
            if(!LiveBallisticObject(settings)||!settings.BallisticMaterials)
                return false;
            // Only the hit transform itself is searched, not its parents or children.
            Ballistics.BallisticObject source=hit.SurfaceTransform.GetComponent<Ballistics.BallisticObject>();
            if(!LiveBallisticObject(source))
                source=null;
            Ballistics.BallisticMaterial sampled=(object)source==null?null:source.ballisticMaterial;
            if(!LiveBallisticObject(sampled))
                sampled=settings.DefaultBallisticMaterial;
            if(!LiveBallisticObject(sampled))
                return false;
            var built=new BallisticSurface(hit,source,sampled);
            // The material snapshot is validated before the surface is returned.
            var observedMaterial=new BallisticMaterial(sampled);
            if(!ValidBallisticMaterial(observedMaterial))
            {
                status=CollisionReadStatus.InvalidMaterial;
                return false;
            }
            if(!CollisionContextCurrent(world,frame)||!SameBallisticSurface(built)
                ||!SameBallisticObject(handler,Ballistics.BulletHandler._instance)
                ||!SameBallisticObject(settings,handler.ballisticSettings)||!settings.BallisticMaterials)
                return CollisionChanged(out status);
            Ballistics.BallisticObject currentSource=hit.SurfaceTransform.GetComponent<Ballistics.BallisticObject>();
            // If no source was found at capture, a live one appearing now counts as a change.
            // Otherwise the same native source must still be there.
            if((object)source==null?LiveBallisticObject(currentSource):!SameBallisticObject(source,currentSource))
                return CollisionChanged(out status);
            // Applies the selection rule again and requires it to pick the same native material as
            // before.
            Ballistics.BallisticMaterial currentSample=(object)source==null?null:source.ballisticMaterial;
            if(!LiveBallisticObject(currentSample))currentSample=settings.DefaultBallisticMaterial;
            if(!SameBallisticObject(sampled,currentSample)||!CollisionContextCurrent(world,frame)
                ||!SameBallisticSurface(built))
                return CollisionChanged(out status);
            surface=built;
            material=observedMaterial;
            status=CollisionReadStatus.Success;
            return true;
        }
        catch(Exception error)
        {
            status=CollisionReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
        finally
        {
            if(reserved)
                _collisionReading=false;
        }
    }

    /// <summary>
    /// Rebuilds a material snapshot from an existing surface. Only the world is compared up front,
    /// so surfaces from earlier frames go on to SameBallisticSurface, which decides whether they
    /// are still usable.
    /// </summary>
    public static bool TryReadBallisticMaterial(BallisticSurface surface,out BallisticMaterial material,out CollisionReadStatus status)
    {
        material=null;
        status=CollisionReadStatus.Unavailable;
        bool reserved=false;
        try
        {
            if(!TryCollisionContext(out WorldRecordContext world,out int frame,out status))
                return false;
            if(surface==null||!ReferenceEquals(world,surface.EntryHit.World))
            {
                status=CollisionReadStatus.StaleHit;
                return false;
            }
            if(!ReserveCollisionRead(world,frame,out status))
                return false;
            _collisionReading=reserved=true;
            if(!SameBallisticSurface(surface))
                return CollisionChanged(out status);
            var built=new BallisticMaterial(surface.Material);
            if(!ValidBallisticMaterial(built))
            {
                status=CollisionReadStatus.InvalidMaterial;
                return false;
            }
            if(!CollisionContextCurrent(world,frame)||!SameBallisticSurface(surface))
                return CollisionChanged(out status);
            material=built;
            status=CollisionReadStatus.Success;
            return true;
        }
        catch(Exception error)
        {
            status=CollisionReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
        finally
        {
            if(reserved)
                _collisionReading=false;
        }
    }

    /// <summary>
    /// Confirms that a surface's entry hit landed on the given player binding. The binding is read
    /// before and after the surface recheck, and the second read is the one returned.
    /// </summary>
    public static bool TryMatchBallisticSurfacePlayer(BallisticSurface surface,PlayerHandle binding,out EntitySnapshot player,out CollisionReadStatus status)
    {
        player=null;
        status=CollisionReadStatus.Unavailable;
        bool reserved=false;
        try
        {
            if(!TryCollisionContext(out WorldRecordContext world,out int frame,out status))
                return false;
            if(surface==null||!ReferenceEquals(world,surface.EntryHit.World))
            {
                status=CollisionReadStatus.StaleHit;
                return false;
            }
            if(!ReserveCollisionRead(world,frame,out status))
                return false;
            _collisionReading=reserved=true;
            if(!SameBallisticSurface(surface))
                return CollisionChanged(out status);
            CollisionHit entry=surface.EntryHit;
            // A hit with no candidate entity cannot match any player.
            if(entry.Candidate==null)
            {
                status=CollisionReadStatus.EntityUnavailable;
                return false;
            }
            // Binding read failures are converted to a collision status by CollisionBindingFailed.
            if(!TryReadPlayerBinding(binding,out EntitySnapshot built,out WorldReadStatus read))
                return CollisionBindingFailed(read,out status);
            // Both the attachment check and a direct comparison of attachment pointers must pass,
            // or the result is PlayerMismatch.
            if(!MatchesPlayerAttachment(binding,entry.Candidate)
                ||entry.Attachment.Pointer!=binding.Attachment.Pointer)
            {
                status=CollisionReadStatus.PlayerMismatch;
                return false;
            }
            if(!CollisionContextCurrent(world,frame)||!SameBallisticSurface(surface))
                return CollisionChanged(out status);
            if(!TryReadPlayerBinding(binding,out built,out read))
                return CollisionBindingFailed(read,out status);
            // A context change after the second binding read is reported as StaleHit.
            if(!CollisionContextCurrent(world,frame))
            {
                status=CollisionReadStatus.StaleHit;
                return false;
            }
            player=built;
            status=CollisionReadStatus.Success;
            return true;
        }
        catch(Exception error)
        {
            status=CollisionReadStatus.Failed;
            ReportFailure(error);
            return false;
        }
        finally
        {
            if(reserved)
                _collisionReading=false;
        }
    }
}
