using Ballistics;
namespace Dortelio.Sons;

/// <summary>A bounded value snapshot of one native ballistic shot's shooter-side configuration.</summary>
public sealed class BallisticSnapshot
{
    /// <summary>
    /// The global:: prefix is required because inside Dortelio.Sons a bare Sons resolves to this
    /// namespace rather than the game's.
    /// </summary>
    internal BallisticSnapshot(
        BallisticFrame environment,
        int weaponItemId,
        int ammoItemId,
        ProjectileInfo projectile,
        global::Sons.Items.Core.ItemData weaponData,
        global::Sons.Weapon.RangedWeapon weapon)
    {
        // One frame object is shared by reference among all shots of the same update.
        Environment = environment;
        WeaponItemId = weaponItemId;
        AmmoItemId = ammoItemId;
        // The LayerMask is reduced to its int bit mask, one bit per layer.
        HitMask = projectile.hitMask.value;
        MuzzleDamage = projectile.muzzleDamage;
        AmmoDamageMultiplier = weaponData.AmmoDamageMult;
        // Computed once from the two copied values, e.g. muzzle damage 40 × multiplier 1.5 = 60.
        // It does not follow later native changes.
        RawDamage = MuzzleDamage * AmmoDamageMultiplier;
        MaximumSpeed = projectile.maxSpeed;
        Weight = projectile.weight;
        Diameter = projectile.diameter;
        DragCoefficient = projectile.dragCoefficient;
        PrecalculatedDrag = projectile.precalculatedDrag;
        RicochetProbabilityMultiplier = projectile.ricochetProbabilityMultiplier;
        SkipImpactObject = projectile.skipImpactObject;
        FloatsInLiquid = projectile.floatsInLiquid;
        IgnoreInstigator = projectile.ignoreInstigator;
        // Lifetime and initial ray-check distance come from the weapon, not from the projectile
        // info.
        LifetimeSeconds = weapon.lifetime;
        InitialRayCheckDistance = weapon._initialRayCheckDistance;
    }
    internal WorldRecordContext World => Environment.World;
    /// <summary>Per-frame environment information shared by the shots of one update.</summary>
    public BallisticFrame Environment { get; }
    /// <summary>Frame of this native ballistic shot.</summary>
    public int Frame => Environment.Frame;
    /// <summary>Native weapon item identity.</summary>
    public int WeaponItemId { get; }
    /// <summary>Loaded ammunition native item identity.</summary>
    public int AmmoItemId { get; }
    /// <summary>Frame delta time copied by the environment.</summary>
    public float FrameDeltaTime => Environment.DeltaTime;
    /// <summary>Native ballistic cap applied to <see cref="FrameDeltaTime"/>.</summary>
    public float MaximumDeltaTime => Environment.MaximumDeltaTime;
    /// <summary>Whether projectile gravity was enabled for this frame.</summary>
    public bool BulletDrop => Environment.BulletDrop;
    /// <summary>Whether drag was enabled for this frame.</summary>
    public bool BulletDrag => Environment.BulletDrag;
    /// <summary>Copied ballistic wind vector for this frame.</summary>
    public System.Numerics.Vector3 WindVelocity => Environment.WindVelocity;
    /// <summary>Copied Unity Physics.gravity for this frame.</summary>
    public System.Numerics.Vector3 Gravity => Environment.Gravity;
    /// <summary>Copied ballistic air-density value.</summary>
    public float AirDensity => Environment.AirDensity;
    /// <summary>Collision triggers for this frame.</summary>
    public CollisionTriggers Triggers => Environment.Triggers;
    /// <summary>Native projectile hit mask.</summary>
    public int HitMask { get; }
    /// <summary>Muzzle damage before the ammo multiplier.</summary>
    public float MuzzleDamage { get; }
    /// <summary>Ammo damage multiplier of the weapon's item data.</summary>
    public float AmmoDamageMultiplier { get; }
    /// <summary>Muzzle damage multiplied by the ammo damage multiplier.</summary>
    public float RawDamage { get; }
    /// <summary>Projectile speed cap copied by native code.</summary>
    public float MaximumSpeed { get; }
    /// <summary>Projectile weight.</summary>
    public float Weight { get; }
    /// <summary>Projectile diameter.</summary>
    public float Diameter { get; }
    /// <summary>Projectile drag coefficient used by native drag.</summary>
    public float DragCoefficient { get; }
    /// <summary>Native precalculated drag value.</summary>
    public float PrecalculatedDrag { get; }
    /// <summary>Ricochet-probability multiplier copied by native ballistics.</summary>
    public float RicochetProbabilityMultiplier { get; }
    /// <summary>Native skip-impact-object flag.</summary>
    public bool SkipImpactObject { get; }
    /// <summary>Native liquid-floating flag.</summary>
    public bool FloatsInLiquid { get; }
    /// <summary>Native ignore-instigator flag.</summary>
    public bool IgnoreInstigator { get; }
    /// <summary>Projectile lifetime copied from the native weapon.</summary>
    public float LifetimeSeconds { get; }
    /// <summary>Initial ray-check distance copied from the native weapon.</summary>
    public float InitialRayCheckDistance { get; }
}

/// <summary>A bounded config/status snapshot of one native weapon controller's timing and ammunition mechanics.</summary>
public sealed class WeaponTimingSnapshot
{
    internal WeaponTimingSnapshot(
        int frame,
        int weaponItemId,
        string controllerTypeName,
        global::Sons.Weapon.RangedWeaponController controller,
        global::Sons.Weapon.RangedWeapon.Ammo ammo)
    {
        Frame = frame;
        WeaponItemId = weaponItemId;
        ControllerTypeName = controllerTypeName;
        // Every timing and reload flag is read once here and does not track later changes to the
        // controller.
        FireDelaySeconds = controller._fireDelay;
        IsChargedWeapon = controller._isChargedWeapon;
        MustAimToFire = controller._mustAimToFire;
        RequiresTwoHandsToFire = controller._requiresTwoHandsToFire;
        ReloadsSingleRound = controller._reloadSingleRound;
        CanInterruptReload = controller._canInterruptReload;
        AmmoItemId = ammo._type;
        UsesInternalAmmoStorage = ammo._usesInternalAmmoStorage;
        // Capacity is read only for internal storage; otherwise it stays null whatever _maxCount
        // holds.
        MagazineCapacity = UsesInternalAmmoStorage
            ? ammo._maxCount
            : null;
    }
    /// <summary>Native weapon item identity.</summary>
    public int WeaponItemId { get; }
    /// <summary>Concrete native controller type name.</summary>
    public string ControllerTypeName { get; }
    /// <summary>Native seconds between accepted shots.</summary>
    public float FireDelaySeconds { get; }
    /// <summary>Native charged-weapon controller flag.</summary>
    public bool IsChargedWeapon { get; }
    /// <summary>Whether firing requires aiming.</summary>
    public bool MustAimToFire { get; }
    /// <summary>Whether firing requires two hands.</summary>
    public bool RequiresTwoHandsToFire { get; }
    /// <summary>Native loaded ammunition item.</summary>
    public int AmmoItemId { get; }
    /// <summary>Whether the weapon stores its rounds internally.</summary>
    public bool UsesInternalAmmoStorage { get; }
    /// <summary>Magazine capacity, present exactly when internal rounds are used.</summary>
    public int? MagazineCapacity { get; }
    /// <summary>Native per-round reload behavior flag.</summary>
    public bool ReloadsSingleRound { get; }
    /// <summary>Native interruptibility flag.</summary>
    public bool CanInterruptReload { get; }
    /// <summary>Frame this snapshot belongs to.</summary>
    public int Frame { get; }
}

/// <summary>
/// An immutable same-frame environment shared by every native shot processed on one verified server world thread.
/// It neither stores WindVelocity aliases nor extends Unity/native object lifetimes.
/// </summary>
public sealed class BallisticFrame
{
    internal BallisticFrame(
        WorldRecordContext world,
        int frame,
        BallisticSettings settings,
        CollisionTriggers triggers)
    {
        World = world;
        Frame = frame;
        // Read once at construction, so every shot sharing this frame sees the same delta.
        DeltaTime = UnityEngine.Time.deltaTime;
        MaximumDeltaTime = settings.MaximumDeltaTime;
        BulletDrop = settings.BulletDrop;
        BulletDrag = settings.BulletDrag;
        BallisticMaterials = settings.BallisticMaterials;
        // Copied component-wise into a System.Numerics value, so no Unity Vector3 from the
        // settings is held.
        WindVelocity = new(
            settings.WindVelocity.x,
            settings.WindVelocity.y,
            settings.WindVelocity.z);
        // Physics.gravity is read at construction, and later changes to it are not reflected.
        Gravity = new(
            UnityEngine.Physics.gravity.x,
            UnityEngine.Physics.gravity.y,
            UnityEngine.Physics.gravity.z);
        AirDensity = settings.AirDensity;
        Triggers = triggers;
    }
    internal WorldRecordContext World { get; }
    /// <summary>Frame associated with this environment.</summary>
    public int Frame { get; }
    /// <summary>UnityEngine.Time.deltaTime copied once for this environment.</summary>
    public float DeltaTime { get; }
    /// <summary>Native ballistic time-step cap.</summary>
    public float MaximumDeltaTime { get; }
    /// <summary>Global projectile-drop setting.</summary>
    public bool BulletDrop { get; }
    /// <summary>Global projectile-drag setting.</summary>
    public bool BulletDrag { get; }
    /// <summary>Ballistic-materials setting.</summary>
    public bool BallisticMaterials { get; }
    /// <summary>Copied ballistic wind vector; never a shared Unity Vector3 reference.</summary>
    public System.Numerics.Vector3 WindVelocity { get; }
    /// <summary>Copied Unity Physics.gravity.</summary>
    public System.Numerics.Vector3 Gravity { get; }
    /// <summary>Copied air-density value.</summary>
    public float AirDensity { get; }
    /// <summary>Collision triggers for this frame.</summary>
    public CollisionTriggers Triggers { get; }
}

/// <summary>A ballistic impact surface: its entry hit, optional ballistic object, and native material.</summary>
public sealed class BallisticSurface
{
    /// <summary>
    /// The material parameter is fully qualified because the bare name BallisticMaterial resolves
    /// to the copy class in this namespace, which takes precedence over the using Ballistics
    /// directive.
    /// </summary>
    internal BallisticSurface(
        CollisionHit entryHit,
        BallisticObject? ballisticObject,
        Ballistics.BallisticMaterial material)
    {
        EntryHit = entryHit;
        BallisticObject = ballisticObject;
        // A missing ballistic object yields instance ID 0. Test HasBallisticObject rather than the
        // ID.
        BallisticObjectInstanceId = ballisticObject is null
            ? 0
            : ballisticObject.GetInstanceID();
        Material = material;
        // The material is required, since its instance ID is read unconditionally.
        MaterialInstanceId = material.GetInstanceID();
        HasBallisticObject = ballisticObject is not null;
    }
    internal CollisionHit EntryHit { get; }
    internal BallisticObject? BallisticObject { get; }
    internal int BallisticObjectInstanceId { get; }
    internal Ballistics.BallisticMaterial Material { get; }
    internal int MaterialInstanceId { get; }
    /// <summary>Whether the entry collider had an attached native ballistic-object component.</summary>
    public bool HasBallisticObject { get; }
}

/// <summary>A copied scalar profile of a live native BallisticMaterial. No mutation authority is exposed.</summary>
public sealed class BallisticMaterial
{
    /// <summary>
    /// Only scalar fields are copied and no reference to the native material is kept, so later
    /// native edits are not seen.
    /// </summary>
    internal BallisticMaterial(
        Ballistics.BallisticMaterial material)
    {
        EnergyLossPerUnit = material.energyLossPerUnit;
        StopOnImpact = material.stopOnImpact;
        Spread = material.spread;
        SpreadRicochet = material.spreadRicochet;
        RicochetProbabilityMin = material.ricochetProbabilityMin;
        RicochetProbabilityMax = material.ricochetProbabilityMax;
        Bounciness = material.bounciness;
        IsLiquid = material.isLiquid;
        // This is the native doNotTriggerSpawningOfProjectileImpactObjects flag under a shorter
        // name.
        SkipImpactObjects = material.doNotTriggerSpawningOfProjectileImpactObjects;
    }
    /// <summary>Energy lost per travelled unit in this medium.</summary>
    public float EnergyLossPerUnit { get; }
    /// <summary>Whether native processing stops the projectile on impact with this medium.</summary>
    public bool StopOnImpact { get; }
    /// <summary>Native spread value.</summary>
    public float Spread { get; }
    /// <summary>Native ricochet spread value.</summary>
    public float SpreadRicochet { get; }
    /// <summary>Native minimum ricochet probability.</summary>
    public float RicochetProbabilityMin { get; }
    /// <summary>Native maximum ricochet probability.</summary>
    public float RicochetProbabilityMax { get; }
    /// <summary>Native bounciness value.</summary>
    public float Bounciness { get; }
    /// <summary>Whether this material is a liquid.</summary>
    public bool IsLiquid { get; }
    /// <summary>Whether native code skips spawning projectile impact objects for this material.</summary>
    public bool SkipImpactObjects { get; }
}
