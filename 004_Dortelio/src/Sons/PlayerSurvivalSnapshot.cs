/*
 * Captures a held Bolt player's survival storage into an immutable snapshot: the runtime stat
 * state, 78 float fields, flag bits, integer counters, the active cooking recipe's id and
 * fingerprint, and the water and settings sub-objects. It encodes that snapshot to a fixed-length
 * little-endian byte form and decodes it back. It writes the snapshot onto a server carrier only
 * after a caller-supplied approval. Capture, restore and water qualification each repeat their
 * identity checks after the work and require Time.frameCount to be unchanged, so each finishes
 * within one frame or is refused. Valid() runs on every newly built or decoded instance and before
 * encoding, restoring and qualifying. The later bindings (life admission, exposure baseline, water
 * contacts) attach once and then accept only identical repeats.
 */
using System;
using System.Buffers.Binary;
using Bolt;
using Endnight.Utilities;
using Dortelio.Loader;
using Sons.Items.Core;
using Sons.Physics;
using Sons.StatSystem;
using TheForest.Items.Inventory;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Canonical, self-validating capture of the complete 78-field native survival
/// observation set, effect state, swim/water-jump configuration and water sensor
/// configuration. Its canonical form is 1,348 bytes. Capture only observes;
/// restoration requires explicit server approval.
/// </summary>
public sealed class PlayerSurvivalSnapshot
{
    /// <summary>
    /// TryDecode reads this value first and rejects the payload before parsing any other field when
    /// it differs; the schema version is the second word checked.
    /// </summary>
    private const uint Magic = 0x34565350; // PSV4
    public const uint SchemaVersion = 4;
    /// <summary>
    /// The header holds magic, version, 8-byte network id, prefab id, state type id, the scalar
    /// count 78 and a zero word: 4+4+8+4+4+4+4 = 32 bytes.
    /// </summary>
    private const int HeaderLength = 32;
    /// <summary>
    /// WriteRuntime's block: nine stats of seven floats (252 bytes), ten floats (40), a flag word
    /// plus dying state (8) and six trailing floats (24), giving 324.
    /// </summary>
    private const int RuntimeLength = 324;
    private const int WaterLength = 168;
    private const int SettingsLength = 472;
    /// <summary>
    /// 32 + 324 + 312 (78 floats) + 40 (two flag words, six ints and the 8-byte fingerprint) + 168
    /// + 472 = 1,348 bytes; TryDecode accepts only this exact length.
    /// </summary>
    public const int EncodedLength = HeaderLength + RuntimeLength + 78 * 4 + 40 + WaterLength + SettingsLength;
    /// <summary>
    /// The encoding has no variable-length part, so the size bound equals the fixed length.
    /// </summary>
    public const int MaximumBytes = EncodedLength;

    public ulong SourceNetworkId { get; }
    public int PrefabId { get; }
    public int StateTypeId { get; }
    public PlayerAuthorityRuntimeState Runtime { get; }
    public PlayerWaterConfiguration Water { get; }
    public PlayerSurvivalSettings Settings { get; }
    public int StrengthLevel { get; }
    public int MaximumStrengthLevel { get; }
    public int LowHealthThreshold { get; }
    public int DeathCount { get; }
    public int MaximumDeathCount { get; }
    public int CookingRecipeId { get; }
    public ulong CookingRecipeFingerprint { get; }
    /// <summary>
    /// Bits 0x100 and 0x200 are set only at capture, from the swim jump timer and the block flag;
    /// RestoreFlags does not write them back and MatchesRestored masks them out.
    /// </summary>
    public bool WaterJumpTimerRunning => (_flags & 0x100) != 0;
    public bool WaterJumpBlocked => (_flags & 0x200) != 0;
    /// <summary>
    /// Bits 1, 2 and 4 all come from the same "supplied" test and bits 8 and 16 from "ungated",
    /// which implies supplied, so a captured value is 0, 7 or 31; a decoded payload may carry any
    /// combination within five bits.
    /// </summary>
    public PlayerAuthorityActionState CapturedActions => new(
        (_actionFlags & 1) != 0, (_actionFlags & 2) != 0, (_actionFlags & 4) != 0,
        (_actionFlags & 8) != 0, (_actionFlags & 16) != 0);
    /// <summary>
    /// Exactly 78 finite floats in CaptureScalars order; ReadScalar indexes them by the
    /// PlayerSurvivalScalar value, so the enum values and the capture order must stay aligned. The
    /// constructor stores the array reference it is given.
    /// </summary>
    private readonly float[] _scalars;
    /// <summary>
    /// Uses bits 0x1 through 0x400; Valid rejects anything outside 0x7FF.
    /// </summary>
    private readonly uint _flags;
    private readonly uint _actionFlags;
    /// <summary>
    /// Reads the 0x40 bit captured from _insideTemperatureModifierVolume.
    /// </summary>
    internal bool TemperatureVolumeBaselineInside => (_flags & 0x40) != 0;

    /// <summary>
    /// Private: instances come only from TryCaptureCore or TryDecode, and both reject the result
    /// unless Valid() passes.
    /// </summary>
    private PlayerSurvivalSnapshot(
        ulong source, int prefab, int state, PlayerAuthorityRuntimeState runtime,
        float[] scalars, uint flags, uint actions, int strengthLevel,
        int maximumStrengthLevel, int lowHealthThreshold, int deathCount,
        int maximumDeathCount, int recipeId, ulong recipeFingerprint,
        PlayerWaterConfiguration water, PlayerSurvivalSettings settings)
    {
        SourceNetworkId = source; PrefabId = prefab; StateTypeId = state;
        Runtime = runtime; _scalars = scalars; _flags = flags; _actionFlags = actions;
        StrengthLevel = strengthLevel; MaximumStrengthLevel = maximumStrengthLevel;
        LowHealthThreshold = lowHealthThreshold; DeathCount = deathCount;
        MaximumDeathCount = maximumDeathCount; CookingRecipeId = recipeId;
        CookingRecipeFingerprint = recipeFingerprint; Water = water; Settings = settings;
    }

    /// <summary>
    /// Captures under an active source lifecycle hold. The method proves the
    /// supplied source is the exact current original before and after capture.
    /// </summary>
    public static bool TryCapture(
        BoltEntity source, PlayerLifecycle lifecycle, out PlayerSurvivalSnapshot snapshot,
        out string detail)
    {
        snapshot = null;
        detail = "The exact original source must remain paused by its lifecycle.";
        // The lifecycle must be paused, and its original entity must be the same native object as
        // source; the same test repeats after capture.
        if (lifecycle == null || !lifecycle.IsPaused || !Same(lifecycle.OriginalEntity, source)) return false;
        PlayerSurvivalSnapshot captured;
        if (!TryCaptureCore(source, lifecycle, out captured, out detail)) return false;
        // If the hold was released or the original replaced while TryCaptureCore ran, the captured
        // result is discarded and snapshot stays null.
        if (!lifecycle.IsPaused || !Same(lifecycle.OriginalEntity, source)) return false;
        snapshot = captured;
        return true;
    }

    /// <summary>
    /// This overload captures without a lifecycle hold. TryCaptureCore then requires the character
    /// and animator components to be disabled and takes the skunk age against Time.time.
    /// </summary>
    public static bool TryCapture(
        BoltEntity source, out PlayerSurvivalSnapshot snapshot, out string detail) =>
        TryCaptureCore(source, lifecycle: null, out snapshot, out detail);

    /// <summary>
    /// Shared by both TryCapture overloads. It checks the entity and its five component types,
    /// reads every value in one pass and builds the snapshot. It then repeats the identity checks
    /// and requires the same frame. lifecycle may be null.
    /// </summary>
    private static bool TryCaptureCore(
        BoltEntity source, PlayerLifecycle lifecycle, out PlayerSurvivalSnapshot snapshot,
        out string detail)
    {
        snapshot = null;
        detail = "An attached, held source with its exact nine registered stats is required.";
        // Refuses before touching any native object when roles are unavailable or the game build
        // is not recognized.
        if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized) return false;
        try
        {
            // Only the owning side of an attached PlayerNetwork entity can be captured.
            if (!Alive(source) || !source.isAttached || !source.isOwner ||
                source.prefabId != BoltPrefabs.PlayerNetwork) return false;
            // The frame number recorded here is compared at the end; a frame change during capture
            // fails it.
            int frame = Time.frameCount;
            // Each of the five component types must appear exactly once under the entity, inactive
            // children included, so every field read comes from one instance of each.
            var stats = ((Component)source).GetComponentsInChildren<PlayerStats>(true);
            var vitalsList = ((Component)source).GetComponentsInChildren<Vitals>(true);
            var character = ((Component)source).GetComponentsInChildren<FirstPersonCharacter>(true);
            var animator = ((Component)source).GetComponentsInChildren<PlayerAnimatorControl>(true);
            var inventory = ((Component)source).GetComponentsInChildren<PlayerInventory>(true);
            bool boundaryClosed;
            // Also requires the stats to reference the same Vitals and animator found on the
            // entity, and the inventory ingress fence to be in place and closed; the fence is
            // checked again at the end.
            if (stats.Length != 1 || vitalsList.Length != 1 || character.Length != 1 ||
                animator.Length != 1 || inventory.Length != 1 || !Alive(stats[0]) ||
                !Alive(vitalsList[0]) || !Alive(character[0]) || !Alive(animator[0]) ||
                (lifecycle == null && (character[0].enabled || animator[0].enabled)) ||
                !Same(stats[0]._vitals, vitalsList[0]) ||
                !Same(stats[0]._animator, animator[0]._animator) ||
                !PlayerLifecycle.IsInventoryIngressFenced(inventory[0], out boundaryClosed) ||
                !boundaryClosed) return false;
            // The serializer's NetworkState supplies the state type id, and its native pointer is
            // kept to confirm later that the same state object is still attached.
            var state = source._entity?.Serializer?.TryCast<NetworkState>();
            global::Sons.StatSystem.Stat[] registeredStats;
            // RegisteredStats must succeed now, and its nine stat objects are compared by pointer
            // after capture. The swim jump timer is read for its interval and running flag, so it
            // must exist and be uncollected.
            if (state?.Meta == null || !RegisteredStats(vitalsList[0], out registeredStats) ||
                character[0]._swimmingJumpTimer == null ||
                character[0]._swimmingJumpTimer.WasCollected) return false;
            PlayerAuthorityRuntimeState runtime;
            // Runtime stat values come from PlayerAuthorityDynamics; on failure its detail message
            // is passed through.
            if (!PlayerAuthorityDynamics.TryCaptureRuntimeState(
                    stats[0], lifecycle, out runtime, out detail)) return false;
            var vitals = vitalsList[0];
            var cookingRecipe = vitals._activeCookingBuffRecipe;
            // A recipe reference that is set but destroyed fails capture; a null reference means
            // no active cooking buff.
            if (cookingRecipe != null && !Alive(cookingRecipe)) return false;
            PlayerWaterConfiguration water;
            WaterLevelSensor waterSensor;
            // The sensor seen during capture is passed to IsCurrentSource at the end, to confirm
            // the water configuration still belongs to this source.
            if (!PlayerWaterConfiguration.TryCapture(
                    source, lifecycle, character[0], animator[0], inventory[0], out water,
                    out waterSensor, out detail)) return false;
            PlayerSurvivalSettings settings;
            if (!PlayerSurvivalSettings.TryCapture(stats[0], lifecycle, runtime, out settings, out detail))
            {
                return false;
            }
            // No recipe is stored as id -1 with fingerprint 0, the only pairing Valid() accepts
            // for -1. RecipeFingerprint throws when a live recipe is not a cooking buff, and the
            // catch turns that into a failed capture.
            var defaultRecipe = cookingRecipe == null ? -1 : cookingRecipe.Id;
            var defaultRecipeFingerprint = cookingRecipe == null ? 0UL : RecipeFingerprint(cookingRecipe);
            // The skunk spray scalar is stored relative to the capture time: the paused game time
            // under a lifecycle, else Time.time. Flags combine CaptureFlags' bits with 0x100 for a
            // running swim jump timer and 0x200 for a blocked water jump.
            var captured = new PlayerSurvivalSnapshot(
                source.networkId.PackedValue, source.prefabId.Value, state.Meta.TypeId.Value,
                runtime, CaptureScalars(stats[0], character[0], animator[0], lifecycle?.PausedGameTime ?? Time.time),
                CaptureFlags(stats[0]) | (character[0]._swimmingJumpTimer.IsRunning() ? 0x100U : 0U) |
                (character[0]._blockWaterJump ? 0x200U : 0U),
                CaptureActions(stats[0], animator[0]), vitals._currentStrengthLevel,
                vitals._maxStrengthLevel, vitals._lowHealthThreshold,
                stats[0]._playerDeathCount, stats[0]._maxDeathCount, defaultRecipe,
                defaultRecipeFingerprint, water, settings);
            global::Sons.StatSystem.Stat[] afterStats;
            // Post-capture check: the snapshot must be valid and still in the same frame. The
            // entity, network id, ownership, prefab, serializer state pointer, type id, vitals,
            // nine stat objects, water source and inventory fence must all be unchanged.
            if (!captured.Valid() || frame != Time.frameCount || !source.isAttached ||
                source.networkId.PackedValue != captured.SourceNetworkId || !source.isOwner ||
                source.prefabId.Value != captured.PrefabId ||
                source._entity?.Serializer?.TryCast<NetworkState>()?.Pointer != state.Pointer ||
                state.Meta.TypeId.Value != captured.StateTypeId ||
                !Same(stats[0]._vitals, vitals) ||
                !RegisteredStats(vitals, out afterStats) ||
                !SameStats(registeredStats, afterStats) ||
                !water.IsCurrentSource(source, lifecycle, character[0], animator[0], inventory[0], waterSensor) ||
                !PlayerLifecycle.IsInventoryIngressFenced(inventory[0], out boundaryClosed) || !boundaryClosed)
            {
                return false;
            }
            // The out parameter is set only here, so every earlier failure leaves snapshot null.
            snapshot = captured;
            detail = "Canonical nine-stat storage, native configuration and durations captured under the source hold; approval remains required.";
            return true;
        }
        catch (Exception exception)
        {
            // Exceptions from native access, including RecipeFingerprint, become a false return
            // that names only the exception type.
            detail = "Survival capture failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Runs in a fixed order: preconditions, recipe resolution, the approval callback, a same-frame
    /// recheck, the writes, then a read-back through MatchesRestored. Because the recheck follows
    /// the callback, a callback that changes the carrier or spans a frame is caught before any
    /// write. A supplied resolveCookingRecipe replaces the scan of loaded assets, but its result
    /// must still match the id and fingerprint.
    /// </summary>
    public bool TryRestoreApproved(
        PlayerCarrier carrier,
        Func<PlayerCarrier, PlayerSurvivalSnapshot, bool> approve, out string detail,
        Func<int, StatRecipe> resolveCookingRecipe = null)
    {
        detail = "An exact prepared, held server carrier and explicit survival approval are required.";
        // Refused inside a fixed time step, while the carrier's physics is active, once the
        // carrier is disposed, or when this snapshot fails Valid().
        if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || carrier == null || carrier.IsDisposed ||
            carrier.IsPhysicsActive || Time.inFixedTimeStep || approve == null || !Valid()) return false;
        // Tells the catch block whether native fields may already have been written, which selects
        // the "partial" message.
        bool mutated = false;
        try
        {
            PlayerStats stats;
            global::Sons.StatSystem.Stat[] originalStats;
            // The carrier profile must carry the same network id, prefab and state type id as the
            // capture, and the stat list must pass RegisteredStats before anything else happens.
            if (!Matches(carrier.Profile) || !PlayerRoles.IsCurrentCarrier(carrier.Entity) ||
                !carrier.TryReadServerStats(out stats) || !RegisteredStats(stats._vitals, out originalStats)) return false;
            var frame = Time.frameCount;
            var vitals = stats._vitals;
            StatRecipe resolvedCookingRecipe = null;
            // With id -1 nothing is resolved, and the restore later sets the vitals' active recipe
            // to null, clearing any recipe present.
            if (CookingRecipeId != -1)
            {
                if (resolveCookingRecipe == null)
                {
                    // TryResolveServerCookingRecipe sets its own detail when it fails.
                    if (!TryResolveServerCookingRecipe(out resolvedCookingRecipe, out detail)) return false;
                }
                else resolvedCookingRecipe = resolveCookingRecipe(CookingRecipeId);
                // Both id and fingerprint must match; a recipe with the same id but a different
                // duration or different effects is refused.
                if (!Alive(resolvedCookingRecipe) || resolvedCookingRecipe.Id != CookingRecipeId ||
                    RecipeFingerprint(resolvedCookingRecipe) != CookingRecipeFingerprint)
                {
                    detail = "The active cooking recipe requires an exact server-owned recipe resolver before restoration.";
                    return false;
                }
            }
            // Approval runs before the frame and identity recheck and before any write.
            if (!approve(carrier, this))
            {
                detail = "Server policy did not approve this survival snapshot."; return false;
            }
            PlayerStats currentStats;
            global::Sons.StatSystem.Stat[] finalStats;
            // Recheck after the callback: same frame, carrier inactive and not disposed, the same
            // stats and vitals objects, the same nine stat objects, and the resolved recipe still
            // alive with the captured fingerprint.
            if (frame != Time.frameCount || carrier.IsPhysicsActive || carrier.IsDisposed ||
                !carrier.TryReadServerStats(out currentStats) ||
                !Same(currentStats, stats) || !Same(currentStats._vitals, vitals) ||
                !RegisteredStats(vitals, out finalStats) || !SameStats(originalStats, finalStats) ||
                (CookingRecipeId != -1 && (!Alive(resolvedCookingRecipe) ||
                 RecipeFingerprint(resolvedCookingRecipe) != CookingRecipeFingerprint))) return false;
            // Set before the first write, so any exception from here on is reported as a partial
            // restore. Runtime stats go first, then scalars, flags and the integer counters.
            mutated = true;
            PlayerAuthorityDynamics.RestoreRuntime(stats, Runtime, Time.time);
            RestoreScalars(stats);
            // RestoreScalars rebased the spray time as Time.time minus the stored age, and this
            // reads it back exactly. For example, age 10 restored at Time.time 500 must read 490;
            // any difference throws into the partial-restore path.
            if (stats._skunkSprayTime != Time.time - ReadScalar(PlayerSurvivalScalar.SkunkSprayAge))
            {
                throw new InvalidOperationException("The rebased native smell timestamp did not retain its value.");
            }
            // Writes bits 0x1 to 0x80 and 0x400 only; the two water-jump bits are not restored.
            RestoreFlags(stats);
            vitals._currentStrengthLevel = StrengthLevel;
            vitals._maxStrengthLevel = MaximumStrengthLevel;
            vitals._lowHealthThreshold = LowHealthThreshold;
            stats._playerDeathCount = DeathCount;
            stats._maxDeathCount = MaximumDeathCount;
            // Null when CookingRecipeId is -1.
            vitals._activeCookingBuffRecipe = resolvedCookingRecipe;
            global::Sons.StatSystem.Stat[] restoredStats;
            // Read-back: the carrier still returns the same stats object, the nine stat objects
            // are unchanged and every restored value equals the snapshot. A mismatch throws so the
            // catch reports a partial restore.
            if (frame != Time.frameCount || !carrier.TryReadServerStats(out currentStats) ||
                !Same(currentStats, stats) || !RegisteredStats(vitals, out restoredStats) ||
                !SameStats(originalStats, restoredStats) || !MatchesRestored(stats))
            {
                throw new InvalidOperationException("Survival restoration did not retain the exact actor storage.");
            }
            detail = "Approved survival storage restored once on the held actor; no native lifecycle or host-local effects were executed.";
            return true;
        }
        catch (Exception exception)
        {
            // The message includes the exception text; the "retire" wording appears only when
            // writes may already have happened.
            detail = (mutated ? "Partial survival restore; retire the held carrier. " : "Survival restore refused. ") + exception.GetType().Name + ": " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Identity match used by restore, water qualification and dynamics profile creation; a null
    /// profile never matches.
    /// </summary>
    private bool Matches(PlayerCarrierProfile profile) => profile != null &&
        profile.SourceNetworkId == SourceNetworkId && profile.PrefabId == PrefabId &&
        profile.StateTypeId == StateTypeId;

    /// <summary>
    /// Builds settings from the captured water configuration, then runs the same qualification that
    /// QualifyMovementModeSettings applies to proposed settings. settings stays default unless both
    /// steps succeed.
    /// </summary>
    public bool TryCreateMovementModeSettings(
        PlayerCarrier carrier,
        Func<PlayerCarrier, PlayerSurvivalSnapshot, PlayerMovementModeSettings, bool> approve,
        out PlayerMovementModeSettings settings, out string detail)
    {
        settings = default; detail = "Complete captured water configuration is required.";
        PlayerMovementModeSettings modeSettings;
        if (!Valid() || !Water.TryCreateSettings(out modeSettings, out detail) ||
            !QualifyMovementModeSettings(carrier, modeSettings, approve, out detail)) return false;
        settings = modeSettings;
        return true;
    }

    /// <summary>
    /// Approves proposed movement settings only if they exactly match the captured water
    /// configuration and the callback accepts them. The carrier is checked before and after the
    /// callback within one frame.
    /// </summary>
    public bool QualifyMovementModeSettings(
        PlayerCarrier carrier, PlayerMovementModeSettings settings,
        Func<PlayerCarrier, PlayerSurvivalSnapshot, PlayerMovementModeSettings, bool> approve,
        out string detail)
    {
        detail = "The exact restored, held server carrier and explicit water approval are required.";
        if (approve == null || !Valid() || !PlayerRoles.IsAvailable || !GameBuild.IsRecognized ||
            Time.inFixedTimeStep) return false;
        try
        {
            if (!WaterQualificationCurrent(carrier))
            {
                return false;
            }
            PlayerMovementModeSettings captured;
            // Fails here when the captured water configuration cannot yield settings at all,
            // before the proposed settings are compared.
            if (!Water.TryCreateSettings(out captured, out detail))
            {
                return false;
            }
            if (!Water.Matches(settings))
            {
                detail = "Proposed movement settings do not exactly match the captured native water configuration.";
                return false;
            }
            // The frame is sampled just before the callback, so a callback that spans frames or
            // alters the carrier is caught below.
            var frame = Time.frameCount;
            if (!approve(carrier, this, settings))
            {
                detail = "Server policy did not approve the captured water settings for this actor and scene.";
                return false;
            }
            if (frame != Time.frameCount || Time.inFixedTimeStep || !WaterQualificationCurrent(carrier))
            {
                detail = "The held carrier changed during water qualification.";
                return false;
            }
            detail = "Exact native water settings explicitly approved for the restored server carrier; no motor activated.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Water qualification failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Server only. The carrier must be live, physically inactive, current for the motor and a
    /// current carrier entity, and its RestoredSurvival must be this very instance, not an equal
    /// copy.
    /// </summary>
    private bool WaterQualificationCurrent(PlayerCarrier carrier) => BoltNetwork.isServer &&
        carrier != null && !carrier.IsDisposed && !carrier.IsPhysicsActive &&
        ReferenceEquals(carrier.RestoredSurvival, this) && Matches(carrier.Profile) &&
        carrier.IsCurrentForMotor && PlayerRoles.IsCurrentCarrier(carrier.Entity);

    /// <summary>
    /// Converts the captured native motion/survival observation set into the
    /// dynamics owner's typed profile without defaults. An active exhaustion or
    /// water-jump continuation is refused.
    /// </summary>
    public bool TryCreateDynamicsProfile(
        PlayerCarrierProfile carrier, out PlayerAuthorityDynamicsProfile profile,
        out string detail)
    {
        profile = null;
        detail = "Matching complete native motion/survival captures and settled timers are required.";
        // The carrier profile must match this snapshot's identity and pass its own validation,
        // which supplies detail on failure.
        if (!Valid() || !Matches(carrier) || !PlayerCarrierProfile.ValidateProfile(carrier, out detail))
            return false;
        var motion = carrier.Observations;
        var settings = carrier.Motion;
        // These states are refused rather than dropped. Past this point WaterJumpBlocked and
        // WaterJumpTimerRunning are both false, so the jump and swim dynamics below always receive
        // false for them.
        if (motion.ForceStopRun || WaterJumpTimerRunning || WaterJumpBlocked)
        {
            detail = "An active source exhaustion or water-jump continuation needs its own remaining-time handoff.";
            return false;
        }
        // A non-negative override clamp wins. Override -1 with clamp 0.5 gives 0.5; override 0
        // gives 0.
        var clamp = motion.OverrideClampInput >= 0 ? motion.OverrideClampInput : motion.ClampInput;
        var ground = new PlayerNativeGroundDynamics(
            motion.CurrentSpeed, settings.WalkSpeed, settings.RunSpeed,
            settings.CrouchSpeed, settings.BackwardSpeedMultiplier,
            settings.MaximumVelocityChange, clamp, settings.MaximumVelocity,
            settings.Gravity, settings.JumpHeight, settings.JumpMultiplier,
            motion.GroundStableForce, motion.ExtremeAngleStart,
            motion.ExtremeAngleMaximum, motion.CanJump, motion.CanRun,
            motion.OverallSpeed, motion.WalkToRunThreshold,
            motion.Locked || motion.MovementLocked, motion.OnSlipperySlope,
            motion.DisableGravity);
        var jump = new PlayerSwimJumpDynamics(
            settings.JumpHeight, settings.Gravity,
            ReadScalar(PlayerSurvivalScalar.EdgeWaterJumpMultiplier),
            ReadScalar(PlayerSurvivalScalar.WaterJumpInterval),
            settings.JumpMultiplier, motion.IsJumping, WaterJumpBlocked,
            motion.OnSlipperySlope);
        // The swim run flag needs run permission, positive current stamina from the captured
        // runtime, and overall speed at or above the walk-to-run threshold; speed 0.8 against
        // threshold 0.9 gives false.
        var swim = new PlayerSwimDynamics(
            motion.CurrentSpeed, ReadScalar(PlayerSurvivalScalar.SwimSpeed),
            ReadScalar(PlayerSurvivalScalar.SwimSpeedMultiplier),
            settings.MaximumVelocityChange, clamp, settings.DefaultMass,
            settings.MaximumVelocity,
            ReadScalar(PlayerSurvivalScalar.MaximumDiveVelocity),
            WaterJumpTimerRunning,
            motion.CanRun && Runtime.Stamina.Current > 0 &&
            motion.OverallSpeed >= motion.WalkToRunThreshold, jump);
        // The stamina profile takes the observed run cost, recovery time and remaining recovery,
        // with 0 as its last argument.
        var profile_ = new PlayerAuthorityDynamicsProfile(
            ground, swim, new PlayerStaminaProfile(
                motion.RunCostPerSecond, motion.TimeToRecoverFromRun,
                motion.RecoveryRemaining, 0), motion.TerrainExtremeAngleStart,
            motion.TerrainExtremeAngleMaximum,
            ReadScalar(PlayerSurvivalScalar.MaximumAnimationInputSpeed),
            ReadScalar(PlayerSurvivalScalar.OverallSpeedBlend), motion.AllowJump,
            motion.CanRun, Runtime);
        // Range checks belong to PlayerAuthorityDynamics.ValidProfile; this method only composes
        // and refuses.
        if (!PlayerAuthorityDynamics.ValidProfile(profile_))
        {
            detail = "The captured native configuration does not satisfy the dynamics owner's supported ranges/state.";
            return false;
        }
        profile = profile_;
        detail = "Native dynamics profile composed without defaults; server policy and live action ownership remain required.";
        return true;
    }

    /// <summary>
    /// Throwing wrapper: the detail of the failed attempt becomes the exception message.
    /// </summary>
    public PlayerAuthorityDynamicsProfile ToDynamicsProfile(PlayerCarrierProfile carrier)
    {
        PlayerAuthorityDynamicsProfile profile;
        string detail;
        if (!TryCreateDynamicsProfile(carrier, out profile, out detail)) throw new InvalidOperationException(detail);
        return profile;
    }

    /// <summary>
    /// Scans every loaded StatRecipe for the captured id and returns true with a null recipe when
    /// no cooking buff was captured. It fails when nothing matches, when a same-id recipe has a
    /// different fingerprint, or when two distinct native objects match. Because only pointers are
    /// compared, the same native object seen twice is tolerated.
    /// </summary>
    public bool TryResolveServerCookingRecipe(out StatRecipe recipe, out string detail)
    {
        recipe = null; detail = "The exact captured cooking definition is not loaded on this server.";
        if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized) return false;
        if (CookingRecipeId == -1) { detail = "No active cooking definition."; return true; }
        try
        {
            // FindObjectsOfTypeAll also returns loaded assets and inactive objects, not only scene
            // instances.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<StatRecipe>())
            {
                if (!Alive(candidate) || candidate.Id != CookingRecipeId) continue;
                // RecipeFingerprint throws for a same-id recipe that is not a cooking buff or has
                // unusable effects, and the catch turns that into failure.
                if (RecipeFingerprint(candidate) != CookingRecipeFingerprint)
                {
                    detail = "A loaded cooking definition with this ID differs from the captured effects.";
                    recipe = null; return false;
                }
                if (recipe != null && recipe.Pointer != candidate.Pointer)
                {
                    detail = "Multiple native cooking assets use this ID; explicit server resolution is required.";
                    recipe = null; return false;
                }
                recipe = candidate;
            }
            if (recipe == null) return false;
            detail = "Loaded server cooking asset matches the captured ID and effect definition.";
            return true;
        }
        catch (Exception exception)
        {
            recipe = null;
            detail = "Cooking definition resolution failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// 64-bit FNV-1a over the recipe id, the duration bits and the effect count, then per effect
    /// its type, amount bits, two booleans and tier. Floats are hashed by raw bits, so 0.0 and -0.0
    /// give different fingerprints. An unusable recipe or effect throws instead of producing a
    /// value.
    /// </summary>
    private static ulong RecipeFingerprint(StatRecipe recipe)
    {
        if (!Alive(recipe) || !recipe._isACookingBuff || recipe.Id < 0 ||
            !float.IsFinite(recipe._cookingBuffDuration)) throw new InvalidOperationException("The active cooking definition is unavailable.");
        var effects = recipe._statEffects;
        const int MaximumEffects = 64;
        // More than 64 effects is refused, which bounds the hash loop.
        if (effects == null || effects.WasCollected || effects.Count < 0 || effects.Count > MaximumEffects)
        {
            throw new InvalidOperationException("The active cooking effects are unavailable or exceed the native transfer bound.");
        }
        var hash = 14695981039346656037UL;
        // Feeds the four bytes of value, lowest first: Mix(0x00000102) hashes the bytes 0x02,
        // 0x01, 0x00, 0x00 in that order.
        void Mix(uint value)
        {
            for (var i = 0; i < 4; ++i)
            {
                hash = unchecked((hash ^ (byte)value) * 1099511628211UL);
                value >>= 8;
            }
        }
        // The mixing order is part of the fingerprint; changing it changes every fingerprint and
        // breaks matching against encoded snapshots.
        Mix((uint)recipe.Id); Mix(BitConverter.SingleToUInt32Bits(recipe._cookingBuffDuration));
        Mix((uint)effects.Count);
        for (var index = 0; index < effects.Count; ++index)
        {
            var effect = effects[index];
            if (effect == null || effect.WasCollected || !float.IsFinite(effect._amount))
            {
                throw new InvalidOperationException("A cooking effect is unavailable or nonfinite.");
            }
            Mix((uint)effect._type);
            Mix(BitConverter.SingleToUInt32Bits(effect._amount));
            Mix((uint)(effect._buff ? 1 : 0)); Mix((uint)(effect._linkedToCookingBuff ? 1 : 0));
            Mix((uint)effect._cookingBuffTier);
        }
        return hash;
    }

    /// <summary>
    /// Succeeds only when the manager's list holds exactly nine entries and each named Vitals stat
    /// is present, distinct by native pointer and found exactly once in the list. Together these
    /// force the list to be exactly those nine objects. The returned array follows the fixed named
    /// order, not the list order, so SameStats can compare by position.
    /// </summary>
    private static bool RegisteredStats(Vitals v, out global::Sons.StatSystem.Stat[] stats)
    {
        stats = null;
        if (!Alive(v) || v._statsManager == null || v._statsManager.WasCollected) return false;
        var list = v._statsManager._stats;
        if (list == null || list.WasCollected || list.Count != 9) return false;
        var candidates = new global::Sons.StatSystem.Stat[] { v._health, v._sickness, v._stamina, v._vitality, v._hydration, v._fullness, v._rested, v._strength, v._temperature };
        for (var index = 0; index < candidates.Length; ++index)
        {
            if (candidates[index] == null || candidates[index].WasCollected) return false;
            var matches = 0;
            for (var peer = 0; peer < candidates.Length; ++peer)
            {
                if (index != peer && candidates[peer] != null &&
                    candidates[peer].Pointer == candidates[index].Pointer) return false;
                var item = list[peer];
                if (item != null && !item.WasCollected && item.Pointer == candidates[index].Pointer) ++matches;
            }
            if (matches != 1) return false;
        }
        stats = candidates;
        return true;
    }

    /// <summary>
    /// Assumes equal lengths; both inputs come from RegisteredStats, so each has nine elements.
    /// </summary>
    private static bool SameStats(global::Sons.StatSystem.Stat[] a, global::Sons.StatSystem.Stat[] b)
    {
        for (var index = 0; index < a.Length; ++index)
            if (a[index].Pointer != b[index].Pointer) return false;
        return true;
    }

    /// <summary>
    /// Bit 0x400 skips 0x100 and 0x200, which TryCaptureCore fills from the character. Reads
    /// through _vitals._temperature, so those references must be present.
    /// </summary>
    private static uint CaptureFlags(PlayerStats s) =>
        (uint)((s._healing ? 1 : 0) | (s._isHealing ? 2 : 0) | (s._isSeated ? 4 : 0) |
        (s._isExplode ? 8 : 0) | (s._isOnFire ? 0x10 : 0) | (s._IsBloody_k__BackingField ? 0x20 : 0) |
        (s._insideTemperatureModifierVolume ? 0x40 : 0) | (s._IsFightingBoss_k__BackingField ? 0x80 : 0) |
        (s._vitals._temperature._interiorSpaceWarmth ? 0x400 : 0));
    private void RestoreFlags(PlayerStats s)
    {
        s._healing = (_flags & 1) != 0; s._isHealing = (_flags & 2) != 0;
        s._isSeated = (_flags & 4) != 0; s._isExplode = (_flags & 8) != 0;
        s._isOnFire = (_flags & 0x10) != 0; s._IsBloody_k__BackingField = (_flags & 0x20) != 0;
        s._insideTemperatureModifierVolume = (_flags & 0x40) != 0;
        s._IsFightingBoss_k__BackingField = (_flags & 0x80) != 0;
        s._vitals._temperature._interiorSpaceWarmth = (_flags & 0x400) != 0;
    }

    /// <summary>
    /// "supplied" holds only when no seat, explosion, rope, climb, raft, sled, cave, cutscene, root
    /// motion, full-body action, injury or transition state is set. "ungated" also needs no healing
    /// and no upper-body transition. The value 7 sets bits 1, 2 and 4 and the value 24 sets bits 8
    /// and 16.
    /// </summary>
    private static uint CaptureActions(PlayerStats s, PlayerAnimatorControl a)
    {
        var supplied = !s._isSeated && !s._isExplode && !a.sitting && !a.onRope &&
            !a.cliffClimb && !a.onRaft && !a.standingOnRaft && !a.fullyAttachedToSled &&
            !a._IsSledding_k__BackingField && !a._isConnectedToLogSled && !a.enteringACave &&
            !a.introCutScene && !a.endGameCutScene && !a.useRootMotion &&
            !a.useRootRotation && !a.doingFullBodyAction && !a.injured &&
            !a._settingFullBodyWeightFromTransition && !a._doingGroundChop &&
            !a._doingJumpCrouch;
        var ungated = supplied && !s._healing && !s._isHealing &&
            !a._playerUpperBodyInTransition && !a._playerInventoryUpperBodyInTransition;
        return (uint)((supplied ? 7 : 0) | (ungated ? 24 : 0));
    }

    /// <summary>
    /// Checks nonzero identity, a valid runtime, water and settings, 78 finite scalars and no flag
    /// bits outside the known masks. It also requires 0 &lt;= strength level &lt;= maximum &lt;=
    /// 1,000,000, non-negative threshold and counts, a cooking id of at least -1, and fingerprint 0
    /// whenever the id is -1.
    /// </summary>
    private bool Valid()
    {
        if (SourceNetworkId == 0 || PrefabId <= 0 || StateTypeId <= 0 ||
            !PlayerAuthorityDynamics.ValidRuntimeStorage(Runtime) ||
            Water == null || !Water.IsValid || Settings == null || !Settings.IsValid ||
            _scalars == null || _scalars.Length != 78) return false;
        if ((_flags & ~0x7FFu) != 0 || (_actionFlags & ~31u) != 0 ||
            StrengthLevel < 0 || MaximumStrengthLevel < StrengthLevel ||
            MaximumStrengthLevel > 1000000 || LowHealthThreshold < 0 ||
            DeathCount < 0 || MaximumDeathCount < 0 || CookingRecipeId < -1 ||
            (CookingRecipeId == -1 && CookingRecipeFingerprint != 0)) return false;
        foreach (var value in _scalars) if (!float.IsFinite(value)) return false;
        // Maximum animation input speed must be positive; blend speed and water jump interval may
        // be zero.
        return ReadScalar(PlayerSurvivalScalar.MaximumAnimationInputSpeed) > 0 &&
            ReadScalar(PlayerSurvivalScalar.OverallSpeedBlend) >= 0 && ReadScalar(PlayerSurvivalScalar.WaterJumpInterval) >= 0;
    }

    /// <summary>
    /// Three tests: the reference is not null, the managed wrapper is not collected, and Unity's
    /// bool conversion reports the object as not destroyed.
    /// </summary>
    private static bool Alive(UnityEngine.Object o) => o != null && !o.WasCollected && o;
    /// <summary>
    /// Compares native pointers, so two wrappers for one native object count as the same; a dead
    /// operand never matches, even itself.
    /// </summary>
    private static bool Same(UnityEngine.Object a, UnityEngine.Object b) => Alive(a) && Alive(b) && a.Pointer == b.Pointer;
    /// <summary>
    /// The array order defines the scalar layout that PlayerSurvivalScalar, RestoreScalars,
    /// MatchesRestored and the encoded bytes all depend on. The skunk spray entry is an age,
    /// captureTime minus the spray time. The last eight entries come from the character, the
    /// animator and the temperature stat.
    /// </summary>
    private static float[] CaptureScalars(
        PlayerStats s, FirstPersonCharacter c, PlayerAnimatorControl a, float captureTime)
    {
        var v = s._vitals;
        return new[]
        {
            v._startingHealth, v._maxHealth, v._healthRegenColdModifierSurvivalNormal,
            v._healthRegenColdModifierSurvivalHard, v._healthRegenStatModifierSurvivalNormal,
            v._healthRegenStatModifierSurvivalHard, v._sicknessNotificationThreshold,
            v._hungryNotificationThreshold, v._requiredBaseStrengthPerLevel,
            v._requiredCurrentStrengthPerLevel, v._currentStrength,
            v._increasedMeleeDamageModifierPerStrengthLevel,
            v._increasedTreeDamageModifierPerStrengthLevel,
            v._strengthGainedForLiftingLogs, v._strengthGainedForLiftingStones,
            v._hydrationDrainBuffModifier, v._fullnessDrainBuffModifier,
            v._restedDrainBuffModifier, v._strengthBoostModifier,
            v._remainingCookingBuffTime, s._comfortRating,
            s._hardSurvivalConsumablePositiveMultiplier,
            s._hardSurvivalConsumableNegativeMultiplier,
            s._hardSettingStatsDamageMultiplier, s._starvationDamagePerTick,
            s._dehydrationDamagePerTick, s._gameSecondsBetweenStatDamageTicks,
            s._timeUntilNextStatDamageTick, s._energyLostFromLogs, s._energyLostFromCold,
            s._energyLostFromFreezing, s._energyLostFromHunger,
            s._energyLostFromStarvation, s._energyLostFromThirst,
            s._energyLostFromDehydration, s._stealthRating, s._treeCutDamageMultiplier,
            s.SoundRangeDampFactor, s.Flammable, s.DaySurvived, s._currentEnergyDrain,
            s._tired, s._burnTime, captureTime - s._skunkSprayTime, s._externalWetnessLevel, s._requiredDepthToBeConsideredInSnow,
            s._thermalRating, s._maxTempBoostFromThermalRating, s._bodyTemperature,
            s._bodyTemperatureChangeRate, s._coldAtTemperature, s._freezeAtTemperature,
            s._shiverAnimBlendSpeed, s._blendSpeedOfTemperatureVolumeModifiers,
            s._waterResistRating, s._waterSoakInRate, s._snowSoakInRate,
            s._waterDryOffRate, s._maxTempDropFromWetness, s._maxDryOffTemperature,
            s._wetnessAffectsThermalRatingMultiplier, s._ambientAirTemperature,
            s._airTemperatureFromHeatSource, s._currentTempBoostFromThermalRating,
            s._currentTempDropFromWetness, s._temperatureModifierVolumeTemperature,
            s._currentModifiedTemperatureBlendDelta, s._currentWetness,
            s._shiverAnimBlendDelta, s._thermalRatingAfterWetnessPenalty,
            c._swimSpeed, c._swimSpeedMultiplier, c.maxDiveVelocity, c._edgeWaterJumpMultiplier,
            c._swimmingJumpTimer._interval, a._maxInputSpeed, a._overallBlendSpeed,
            v._temperature._freezingTemperature
        };
    }
    /// <summary>
    /// Writes back only the PlayerStats and Vitals fields plus the temperature freezing threshold.
    /// The swim, dive, jump interval and animator values are read by TryCreateDynamicsProfile
    /// rather than written here, and the spray time is rebased on the current Time.time.
    /// </summary>
    private void RestoreScalars(PlayerStats s)
    {
        var v = s._vitals;
        v._startingHealth = ReadScalar(PlayerSurvivalScalar.StartingHealth);
        v._maxHealth = ReadScalar(PlayerSurvivalScalar.MaximumHealth);
        v._healthRegenColdModifierSurvivalNormal = ReadScalar(PlayerSurvivalScalar.HealthRecoveryColdNormal);
        v._healthRegenColdModifierSurvivalHard = ReadScalar(PlayerSurvivalScalar.HealthRecoveryColdHard);
        v._healthRegenStatModifierSurvivalNormal = ReadScalar(PlayerSurvivalScalar.HealthRecoveryStatNormal);
        v._healthRegenStatModifierSurvivalHard = ReadScalar(PlayerSurvivalScalar.HealthRecoveryStatHard);
        v._sicknessNotificationThreshold = ReadScalar(PlayerSurvivalScalar.SicknessNotificationThreshold);
        v._hungryNotificationThreshold = ReadScalar(PlayerSurvivalScalar.HungerNotificationThreshold);
        v._requiredBaseStrengthPerLevel = ReadScalar(PlayerSurvivalScalar.RequiredBaseStrength);
        v._requiredCurrentStrengthPerLevel = ReadScalar(PlayerSurvivalScalar.RequiredCurrentStrength);
        v._currentStrength = ReadScalar(PlayerSurvivalScalar.CurrentStrength);
        v._increasedMeleeDamageModifierPerStrengthLevel = ReadScalar(PlayerSurvivalScalar.MeleeDamagePerStrengthLevel);
        v._increasedTreeDamageModifierPerStrengthLevel = ReadScalar(PlayerSurvivalScalar.TreeDamagePerStrengthLevel);
        v._strengthGainedForLiftingLogs = ReadScalar(PlayerSurvivalScalar.StrengthFromLogs);
        v._strengthGainedForLiftingStones = ReadScalar(PlayerSurvivalScalar.StrengthFromStones);
        v._hydrationDrainBuffModifier = ReadScalar(PlayerSurvivalScalar.HydrationDrainBuffModifier);
        v._fullnessDrainBuffModifier = ReadScalar(PlayerSurvivalScalar.FullnessDrainBuffModifier);
        v._restedDrainBuffModifier = ReadScalar(PlayerSurvivalScalar.RestedDrainBuffModifier);
        v._strengthBoostModifier = ReadScalar(PlayerSurvivalScalar.StrengthBoostModifier);
        v._remainingCookingBuffTime = ReadScalar(PlayerSurvivalScalar.CookingSecondsRemaining);
        s._comfortRating = ReadScalar(PlayerSurvivalScalar.ComfortRating);
        s._hardSurvivalConsumablePositiveMultiplier = ReadScalar(PlayerSurvivalScalar.HardConsumablePositiveMultiplier);
        s._hardSurvivalConsumableNegativeMultiplier = ReadScalar(PlayerSurvivalScalar.HardConsumableNegativeMultiplier);
        s._hardSettingStatsDamageMultiplier = ReadScalar(PlayerSurvivalScalar.HardStatsDamageMultiplier);
        s._starvationDamagePerTick = ReadScalar(PlayerSurvivalScalar.StarvationDamagePerTick);
        s._dehydrationDamagePerTick = ReadScalar(PlayerSurvivalScalar.DehydrationDamagePerTick);
        s._gameSecondsBetweenStatDamageTicks = ReadScalar(PlayerSurvivalScalar.GameSecondsBetweenDamageTicks);
        s._timeUntilNextStatDamageTick = ReadScalar(PlayerSurvivalScalar.GameSecondsUntilDamageTick);
        s._energyLostFromLogs = ReadScalar(PlayerSurvivalScalar.EnergyLostFromLogs);
        s._energyLostFromCold = ReadScalar(PlayerSurvivalScalar.EnergyLostFromCold);
        s._energyLostFromFreezing = ReadScalar(PlayerSurvivalScalar.EnergyLostFromFreezing);
        s._energyLostFromHunger = ReadScalar(PlayerSurvivalScalar.EnergyLostFromHunger);
        s._energyLostFromStarvation = ReadScalar(PlayerSurvivalScalar.EnergyLostFromStarvation);
        s._energyLostFromThirst = ReadScalar(PlayerSurvivalScalar.EnergyLostFromThirst);
        s._energyLostFromDehydration = ReadScalar(PlayerSurvivalScalar.EnergyLostFromDehydration);
        s._stealthRating = ReadScalar(PlayerSurvivalScalar.StealthRating);
        s._treeCutDamageMultiplier = ReadScalar(PlayerSurvivalScalar.TreeCutDamageMultiplier);
        s.SoundRangeDampFactor = ReadScalar(PlayerSurvivalScalar.SoundRangeDampFactor);
        s.Flammable = ReadScalar(PlayerSurvivalScalar.Flammable);
        s.DaySurvived = ReadScalar(PlayerSurvivalScalar.DaySurvived);
        s._currentEnergyDrain = ReadScalar(PlayerSurvivalScalar.CurrentEnergyDrain);
        s._tired = ReadScalar(PlayerSurvivalScalar.Tired);
        s._burnTime = ReadScalar(PlayerSurvivalScalar.BurnSecondsRemaining);
        s._skunkSprayTime = Time.time - ReadScalar(PlayerSurvivalScalar.SkunkSprayAge);
        s._externalWetnessLevel = ReadScalar(PlayerSurvivalScalar.ExternalWetness);
        s._requiredDepthToBeConsideredInSnow = ReadScalar(PlayerSurvivalScalar.RequiredSnowDepth);
        s._thermalRating = ReadScalar(PlayerSurvivalScalar.ThermalRating);
        s._maxTempBoostFromThermalRating = ReadScalar(PlayerSurvivalScalar.MaximumThermalBoost);
        s._bodyTemperature = ReadScalar(PlayerSurvivalScalar.BodyTemperature);
        s._bodyTemperatureChangeRate = ReadScalar(PlayerSurvivalScalar.BodyTemperatureChangeRate);
        s._coldAtTemperature = ReadScalar(PlayerSurvivalScalar.ColdTemperature);
        s._freezeAtTemperature = ReadScalar(PlayerSurvivalScalar.FreezingTemperature);
        s._shiverAnimBlendSpeed = ReadScalar(PlayerSurvivalScalar.ShiverBlendSpeed);
        s._blendSpeedOfTemperatureVolumeModifiers = ReadScalar(PlayerSurvivalScalar.TemperatureVolumeBlendSpeed);
        s._waterResistRating = ReadScalar(PlayerSurvivalScalar.WaterResistance);
        s._waterSoakInRate = ReadScalar(PlayerSurvivalScalar.WaterSoakRate);
        s._snowSoakInRate = ReadScalar(PlayerSurvivalScalar.SnowSoakRate);
        s._waterDryOffRate = ReadScalar(PlayerSurvivalScalar.DryOffRate);
        s._maxTempDropFromWetness = ReadScalar(PlayerSurvivalScalar.MaximumWetnessTemperatureDrop);
        s._maxDryOffTemperature = ReadScalar(PlayerSurvivalScalar.MaximumDryOffTemperature);
        s._wetnessAffectsThermalRatingMultiplier = ReadScalar(PlayerSurvivalScalar.WetnessThermalMultiplier);
        s._ambientAirTemperature = ReadScalar(PlayerSurvivalScalar.AmbientAirTemperature);
        s._airTemperatureFromHeatSource = ReadScalar(PlayerSurvivalScalar.HeatSourceTemperature);
        s._currentTempBoostFromThermalRating = ReadScalar(PlayerSurvivalScalar.CurrentThermalBoost);
        s._currentTempDropFromWetness = ReadScalar(PlayerSurvivalScalar.CurrentWetnessTemperatureDrop);
        s._temperatureModifierVolumeTemperature = ReadScalar(PlayerSurvivalScalar.TemperatureVolumeTemperature);
        s._currentModifiedTemperatureBlendDelta = ReadScalar(PlayerSurvivalScalar.TemperatureBlendDelta);
        s._currentWetness = ReadScalar(PlayerSurvivalScalar.CurrentWetness);
        s._shiverAnimBlendDelta = ReadScalar(PlayerSurvivalScalar.ShiverBlendDelta);
        s._thermalRatingAfterWetnessPenalty = ReadScalar(PlayerSurvivalScalar.WetThermalRating);
        v._temperature._freezingTemperature = ReadScalar(PlayerSurvivalScalar.TemperatureFreezingThreshold);
    }

    /// <summary>
    /// Runtime must equal the snapshot after its StaminaActionAge is replaced with the captured
    /// one, so that field is excluded. Flags are compared through mask 0x4FF, skipping the two
    /// water-jump bits, and the skunk age is not compared here. Float comparisons are exact. A
    /// present recipe must match id and fingerprint, and an absent one requires id -1.
    /// </summary>
    internal bool MatchesRestored(PlayerStats s)
    {
        var v = s._vitals;
        PlayerAuthorityRuntimeState runtime;
        StatRecipe recipe; string detail;
        return PlayerAuthorityDynamics.TryCaptureRuntimeState(s, out runtime, out detail) &&
            runtime with { StaminaActionAge = Runtime.StaminaActionAge } == Runtime &&
            CaptureFlags(s) == (_flags & 0x4FFu) &&
            v._currentStrengthLevel == StrengthLevel && v._maxStrengthLevel == MaximumStrengthLevel &&
            v._lowHealthThreshold == LowHealthThreshold && s._playerDeathCount == DeathCount &&
            s._maxDeathCount == MaximumDeathCount &&
            v._startingHealth == ReadScalar(PlayerSurvivalScalar.StartingHealth) &&
            v._maxHealth == ReadScalar(PlayerSurvivalScalar.MaximumHealth) &&
            v._healthRegenColdModifierSurvivalNormal == ReadScalar(PlayerSurvivalScalar.HealthRecoveryColdNormal) &&
            v._healthRegenColdModifierSurvivalHard == ReadScalar(PlayerSurvivalScalar.HealthRecoveryColdHard) &&
            v._healthRegenStatModifierSurvivalNormal == ReadScalar(PlayerSurvivalScalar.HealthRecoveryStatNormal) &&
            v._healthRegenStatModifierSurvivalHard == ReadScalar(PlayerSurvivalScalar.HealthRecoveryStatHard) &&
            v._sicknessNotificationThreshold == ReadScalar(PlayerSurvivalScalar.SicknessNotificationThreshold) &&
            v._hungryNotificationThreshold == ReadScalar(PlayerSurvivalScalar.HungerNotificationThreshold) &&
            v._requiredBaseStrengthPerLevel == ReadScalar(PlayerSurvivalScalar.RequiredBaseStrength) &&
            v._requiredCurrentStrengthPerLevel == ReadScalar(PlayerSurvivalScalar.RequiredCurrentStrength) &&
            v._currentStrength == ReadScalar(PlayerSurvivalScalar.CurrentStrength) &&
            v._increasedMeleeDamageModifierPerStrengthLevel == ReadScalar(PlayerSurvivalScalar.MeleeDamagePerStrengthLevel) &&
            v._increasedTreeDamageModifierPerStrengthLevel == ReadScalar(PlayerSurvivalScalar.TreeDamagePerStrengthLevel) &&
            v._strengthGainedForLiftingLogs == ReadScalar(PlayerSurvivalScalar.StrengthFromLogs) &&
            v._strengthGainedForLiftingStones == ReadScalar(PlayerSurvivalScalar.StrengthFromStones) &&
            v._hydrationDrainBuffModifier == ReadScalar(PlayerSurvivalScalar.HydrationDrainBuffModifier) &&
            v._fullnessDrainBuffModifier == ReadScalar(PlayerSurvivalScalar.FullnessDrainBuffModifier) &&
            v._restedDrainBuffModifier == ReadScalar(PlayerSurvivalScalar.RestedDrainBuffModifier) &&
            v._strengthBoostModifier == ReadScalar(PlayerSurvivalScalar.StrengthBoostModifier) &&
            v._remainingCookingBuffTime == ReadScalar(PlayerSurvivalScalar.CookingSecondsRemaining) &&
            s._comfortRating == ReadScalar(PlayerSurvivalScalar.ComfortRating) &&
            s._hardSurvivalConsumablePositiveMultiplier == ReadScalar(PlayerSurvivalScalar.HardConsumablePositiveMultiplier) &&
            s._hardSurvivalConsumableNegativeMultiplier == ReadScalar(PlayerSurvivalScalar.HardConsumableNegativeMultiplier) &&
            s._hardSettingStatsDamageMultiplier == ReadScalar(PlayerSurvivalScalar.HardStatsDamageMultiplier) &&
            s._starvationDamagePerTick == ReadScalar(PlayerSurvivalScalar.StarvationDamagePerTick) &&
            s._dehydrationDamagePerTick == ReadScalar(PlayerSurvivalScalar.DehydrationDamagePerTick) &&
            s._gameSecondsBetweenStatDamageTicks == ReadScalar(PlayerSurvivalScalar.GameSecondsBetweenDamageTicks) &&
            s._timeUntilNextStatDamageTick == ReadScalar(PlayerSurvivalScalar.GameSecondsUntilDamageTick) &&
            s._energyLostFromLogs == ReadScalar(PlayerSurvivalScalar.EnergyLostFromLogs) &&
            s._energyLostFromCold == ReadScalar(PlayerSurvivalScalar.EnergyLostFromCold) &&
            s._energyLostFromFreezing == ReadScalar(PlayerSurvivalScalar.EnergyLostFromFreezing) &&
            s._energyLostFromHunger == ReadScalar(PlayerSurvivalScalar.EnergyLostFromHunger) &&
            s._energyLostFromStarvation == ReadScalar(PlayerSurvivalScalar.EnergyLostFromStarvation) &&
            s._energyLostFromThirst == ReadScalar(PlayerSurvivalScalar.EnergyLostFromThirst) &&
            s._energyLostFromDehydration == ReadScalar(PlayerSurvivalScalar.EnergyLostFromDehydration) &&
            s._stealthRating == ReadScalar(PlayerSurvivalScalar.StealthRating) &&
            s._treeCutDamageMultiplier == ReadScalar(PlayerSurvivalScalar.TreeCutDamageMultiplier) &&
            s.SoundRangeDampFactor == ReadScalar(PlayerSurvivalScalar.SoundRangeDampFactor) &&
            s.Flammable == ReadScalar(PlayerSurvivalScalar.Flammable) &&
            s.DaySurvived == ReadScalar(PlayerSurvivalScalar.DaySurvived) &&
            s._currentEnergyDrain == ReadScalar(PlayerSurvivalScalar.CurrentEnergyDrain) &&
            s._tired == ReadScalar(PlayerSurvivalScalar.Tired) &&
            s._burnTime == ReadScalar(PlayerSurvivalScalar.BurnSecondsRemaining) &&
            s._externalWetnessLevel == ReadScalar(PlayerSurvivalScalar.ExternalWetness) && s._requiredDepthToBeConsideredInSnow == ReadScalar(PlayerSurvivalScalar.RequiredSnowDepth) &&
            s._thermalRating == ReadScalar(PlayerSurvivalScalar.ThermalRating) &&
            s._maxTempBoostFromThermalRating == ReadScalar(PlayerSurvivalScalar.MaximumThermalBoost) &&
            s._bodyTemperature == ReadScalar(PlayerSurvivalScalar.BodyTemperature) &&
            s._bodyTemperatureChangeRate == ReadScalar(PlayerSurvivalScalar.BodyTemperatureChangeRate) &&
            s._coldAtTemperature == ReadScalar(PlayerSurvivalScalar.ColdTemperature) &&
            s._freezeAtTemperature == ReadScalar(PlayerSurvivalScalar.FreezingTemperature) &&
            s._shiverAnimBlendSpeed == ReadScalar(PlayerSurvivalScalar.ShiverBlendSpeed) &&
            s._blendSpeedOfTemperatureVolumeModifiers == ReadScalar(PlayerSurvivalScalar.TemperatureVolumeBlendSpeed) &&
            s._waterResistRating == ReadScalar(PlayerSurvivalScalar.WaterResistance) &&
            s._waterSoakInRate == ReadScalar(PlayerSurvivalScalar.WaterSoakRate) &&
            s._snowSoakInRate == ReadScalar(PlayerSurvivalScalar.SnowSoakRate) &&
            s._waterDryOffRate == ReadScalar(PlayerSurvivalScalar.DryOffRate) &&
            s._maxTempDropFromWetness == ReadScalar(PlayerSurvivalScalar.MaximumWetnessTemperatureDrop) &&
            s._maxDryOffTemperature == ReadScalar(PlayerSurvivalScalar.MaximumDryOffTemperature) &&
            s._wetnessAffectsThermalRatingMultiplier == ReadScalar(PlayerSurvivalScalar.WetnessThermalMultiplier) &&
            s._ambientAirTemperature == ReadScalar(PlayerSurvivalScalar.AmbientAirTemperature) &&
            s._airTemperatureFromHeatSource == ReadScalar(PlayerSurvivalScalar.HeatSourceTemperature) &&
            s._currentTempBoostFromThermalRating == ReadScalar(PlayerSurvivalScalar.CurrentThermalBoost) &&
            s._currentTempDropFromWetness == ReadScalar(PlayerSurvivalScalar.CurrentWetnessTemperatureDrop) &&
            s._temperatureModifierVolumeTemperature == ReadScalar(PlayerSurvivalScalar.TemperatureVolumeTemperature) &&
            s._currentModifiedTemperatureBlendDelta == ReadScalar(PlayerSurvivalScalar.TemperatureBlendDelta) &&
            s._currentWetness == ReadScalar(PlayerSurvivalScalar.CurrentWetness) &&
            s._shiverAnimBlendDelta == ReadScalar(PlayerSurvivalScalar.ShiverBlendDelta) &&
            s._thermalRatingAfterWetnessPenalty == ReadScalar(PlayerSurvivalScalar.WetThermalRating) &&
            v._temperature._freezingTemperature == ReadScalar(PlayerSurvivalScalar.TemperatureFreezingThreshold) &&
            ((recipe = v._activeCookingBuffRecipe) == null
                ? CookingRecipeId == -1
                : CookingRecipeId != -1 && Alive(recipe) && recipe.Id == CookingRecipeId &&
                  RecipeFingerprint(recipe) == CookingRecipeFingerprint);
    }

    /// <summary>
    /// The field order must mirror ReadRuntime exactly; six booleans pack into one word using bits
    /// 0x1 to 0x20.
    /// </summary>
    private static void WriteRuntime(ref Writer w, PlayerAuthorityRuntimeState s)
    {
        WriteStat(ref w, s.Health); WriteStat(ref w, s.Sickness); WriteStat(ref w, s.Stamina);
        WriteStat(ref w, s.Vitality); WriteStat(ref w, s.Hydration); WriteStat(ref w, s.Fullness);
        WriteStat(ref w, s.Rested); WriteStat(ref w, s.Strength); WriteStat(ref w, s.Temperature);
        w.F(s.JumpStaminaCost); w.F(s.StaminaRecoveryRate); w.F(s.StaminaActionAge);
        w.F(s.ColdRecoveryNormal); w.F(s.ColdRecoveryHard); w.F(s.StatRecoveryNormal);
        w.F(s.StatRecoveryHard); w.F(s.TargetHealth); w.F(s.MaximumVitalityLostWhenFreezing);
        w.F(s.ColdFactor); var pairs = (uint)((s.Cold ? 1 : 0) | (s.Freezing ? 2 : 0) | (s.HasDied ? 4 : 0) | (s.Downed ? 8 : 0) | (s.Respawning ? 0x10 : 0) | (s.FinalDeath ? 0x20 : 0)); w.U(pairs); w.I(s.DyingState);
        w.F(s.HydrationBuff); w.F(s.FullnessBuff); w.F(s.RestedBuff);
        w.F(s.LastHydrationFactor); w.F(s.LastFullnessFactor); w.F(s.LastRestedFactor);
    }

    /// <summary>
    /// valid is false when the flag word has bits above 0x20. C# evaluates arguments left to right,
    /// so the six trailing r.F() calls read the three buffs and then the three last factors in
    /// write order, even though DyingState sits between the flag booleans in the constructor.
    /// </summary>
    private static PlayerAuthorityRuntimeState ReadRuntime(ref Reader r, out bool valid)
    {
        var health = ReadStat(ref r); var sick = ReadStat(ref r); var stamina = ReadStat(ref r); var vit = ReadStat(ref r); var hydration = ReadStat(ref r); var full = ReadStat(ref r); var rested = ReadStat(ref r); var strength = ReadStat(ref r); var temperature = ReadStat(ref r);
        var jump = r.F(); var recovery = r.F(); var age = r.F(); var coldN = r.F(); var coldH = r.F(); var statN = r.F(); var statH = r.F(); var target = r.F(); var maxV = r.F(); var factor = r.F(); var flags = r.U(); var dying = r.I(); valid = (flags & ~0x3Fu) == 0;
        return new PlayerAuthorityRuntimeState(health, sick, stamina, vit, hydration, full, rested, strength, temperature,
            jump, recovery, age, coldN, coldH, statN, statH, target, maxV, factor,
            (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0,
            dying, (flags & 16) != 0, (flags & 0x20) != 0, r.F(), r.F(), r.F(), r.F(), r.F(), r.F());
    }

    /// <summary>
    /// Seven floats per stat, 28 bytes; nine stats make the 252-byte stat part of the runtime
    /// block.
    /// </summary>
    private static void WriteStat(ref Writer w, PlayerAuthorityStatState s)
    { w.F(s.Current); w.F(s.Base); w.F(s.Minimum); w.F(s.Maximum); w.F(s.Default); w.F(s.FadeRate); w.F(s.RegenRate); }

    private static PlayerAuthorityStatState ReadStat(ref Reader r) =>
        new(r.F(), r.F(), r.F(), r.F(), r.F(), r.F(), r.F());

        /// <summary>
        /// Allocates exactly EncodedLength bytes and throws when the snapshot fails Valid().
        /// </summary>
        public byte[] Export()
        {
            var bytes = new byte[EncodedLength];
            int written; if (!TryEncode(bytes, out written)) throw new InvalidOperationException("Invalid survival snapshot."); return bytes;
        }
        /// <summary>
        /// Writes only the first 1,348 bytes of a larger destination and returns false without
        /// writing when the span is shorter or the snapshot is invalid. The count 78 and a zero
        /// word complete the 32-byte header, and TryDecode rejects any other values there.
        /// </summary>
        public bool TryEncode(Span<byte> destination, out int written)
        {
            written = 0; if (destination.Length < EncodedLength || !Valid()) return false;
            var w = new Writer(destination.Slice(0, EncodedLength)); w.U(Magic); w.U(SchemaVersion);
            w.UL(SourceNetworkId); w.I(PrefabId); w.I(StateTypeId); w.I(78); w.U(0);
            WriteRuntime(ref w, Runtime); for (var i = 0; i < _scalars.Length; ++i) w.F(_scalars[i]);
            w.U(_flags); w.U(_actionFlags); w.I(StrengthLevel); w.I(MaximumStrengthLevel);
            w.I(LowHealthThreshold); w.I(DeathCount); w.I(MaximumDeathCount); w.I(CookingRecipeId);
            w.UL(CookingRecipeFingerprint);
            // Water and Settings encode into fixed-size slices, and the offset is advanced by hand
            // because the Writer does not see those writes.
            Water.Encode(destination.Slice(w.Offset, WaterLength)); w.Offset += WaterLength;
            Settings.Encode(destination.Slice(w.Offset, SettingsLength)); w.Offset += SettingsLength;
            written = w.Offset;
            return written == EncodedLength;
        }
        /// <summary>
        /// The exact length check keeps every Reader access in bounds. The method then checks
        /// magic, version, scalar count, zero word and runtime flag bits, decodes the water and
        /// settings blocks, and runs Valid() on the rebuilt snapshot. Bindings such as water
        /// contacts are not encoded and start empty.
        /// </summary>
        public static bool TryDecode(ReadOnlySpan<byte> bytes, out PlayerSurvivalSnapshot snapshot, out string detail)
        {
            snapshot = null; detail = "The survival payload must use the complete canonical V4 encoding, including native water and awake/asleep settings.";
            if (bytes.Length != EncodedLength) return false;
            var r = new Reader(bytes); if (r.U() != Magic || r.U() != SchemaVersion) return false;
            var source = r.UL(); var prefab = r.I(); var state = r.I(); if (r.I() != 78 || r.U() != 0) return false;
            bool valid;
            var runtime = ReadRuntime(ref r, out valid);
            if (!valid) return false;
            var scalars = new float[78];
            for (var i = 0; i < scalars.Length; ++i) scalars[i] = r.F();
            var flags = r.U(); var actions = r.U(); var strengthLevel = r.I();
            var maximumStrengthLevel = r.I(); var lowHealthThreshold = r.I();
            var deathCount = r.I(); var maximumDeathCount = r.I(); var recipeId = r.I(); var recipeFingerprint = r.UL();
            PlayerWaterConfiguration water;
            if (!PlayerWaterConfiguration.TryDecode(bytes.Slice(r.Offset, WaterLength), out water)) return false;
            r.Offset += WaterLength;
            PlayerSurvivalSettings settings;
            // The remaining span is exactly SettingsLength, because the total length was fixed at
            // the start.
            if (!PlayerSurvivalSettings.TryDecode(bytes.Slice(r.Offset), out settings)) return false;
            r.Offset += SettingsLength;
            var decoded = new PlayerSurvivalSnapshot(
                source, prefab, state, runtime, scalars, flags, actions, strengthLevel,
                maximumStrengthLevel, lowHealthThreshold, deathCount, maximumDeathCount,
                recipeId, recipeFingerprint, water, settings);
        // The offset check confirms that every block consumed its expected length.
        if (r.Offset != EncodedLength || !decoded.Valid()) return false;
        snapshot = decoded;
        detail = "Canonical survival observations decoded; no authority or policy approval granted.";
        return true;
        }

        /// <summary>
        /// The enum value is the array index, and values outside 0..77 throw; the unsigned cast
        /// also sends negative values past the bound.
        /// </summary>
        public float ReadScalar(PlayerSurvivalScalar field) =>
            (uint)field < (uint)_scalars.Length ? _scalars[(int)field] :
                throw new ArgumentOutOfRangeException("field");

        /// <summary>
        /// Set only through TryBindLifeAdmission.
        /// </summary>
        public PlayerLifeAdmission LifeAdmission { get; private set; }
        /// <summary>
        /// The first matching admission binds; a later one succeeds only if its export is
        /// byte-identical, so the binding is never replaced.
        /// </summary>
        internal bool TryBindLifeAdmission(PlayerLifeAdmission admission)
        {
            if (admission == null || !admission.Matches(this)) return false;
            if (LifeAdmission != null)
                return LifeAdmission.Export().AsSpan().SequenceEqual(admission.Export().AsSpan());
            LifeAdmission = admission;
            return true;
        }

        internal PlayerExposureSnapshot ExposureBaseline { get; private set; }
        /// <summary>
        /// Accepts only a baseline with sequence 0 for the same source whose external wetness
        /// exactly equals the captured scalar. Once bound, a matching observation returns true
        /// without replacing it.
        /// </summary>
        internal bool TryBindExposureBaseline(PlayerExposureSnapshot baseline, out string detail)
        {
            detail = "The exposure baseline must match the same captured survival actor and external wetness.";
            if (baseline == null || baseline.Sequence != 0 || baseline.SourceNetworkId != SourceNetworkId ||
                baseline.ExternalWetness != ReadScalar(PlayerSurvivalScalar.ExternalWetness) ||
                (ExposureBaseline != null && !ExposureBaseline.SameObservation(baseline))) return false;
            if (ExposureBaseline != null) return true;
            ExposureBaseline = baseline;
            detail = "Exact exposure baseline bound; native identities and source authenticity still require aggregate qualification.";
            return true;
        }

        public PlayerWaterContactSnapshot WaterContacts { get; private set; }

        /// <summary>
        /// Captures from the owner and binds the result; contacts returns the bound snapshot, which
        /// is the earlier one when an identical capture was already bound.
        /// </summary>
        public bool TryCaptureWaterContacts(
            PlayerWaterContactAuthority owner, out PlayerWaterContactSnapshot contacts,
            out string detail)
        {
            contacts = null;
            detail = "The survival snapshot and water hold must identify the same original source.";
            PlayerWaterContactSnapshot captured;
            if (owner == null || !owner.TryCapture(out captured, out detail)) return false;
            if (!TryBindWaterContacts(captured, out detail)) return false;
            contacts = WaterContacts;
            return true;
        }

        /// <summary>
        /// Requires the same identity, identical water masks and ocean mode, and the object width
        /// compared bit for bit. At most one tag is allowed, and no tag counts as null when
        /// compared ordinally with the required tag. Once bound, only a byte-identical export is
        /// accepted.
        /// </summary>
        internal bool TryBindWaterContacts(PlayerWaterContactSnapshot candidate, out string detail)
        {
            detail = "Water contacts must identify the same captured survival actor and configuration.";
            if (candidate == null || candidate.SourceNetworkId != SourceNetworkId ||
                candidate.PrefabId != PrefabId || candidate.StateTypeId != StateTypeId ||
                Water == null)
            {
                detail = "Survival and water contact snapshots do not identify the same source.";
                return false;
            }
            var state = candidate.State;
            if (state.WaterMask != Water.WaterLayerMask ||
                state.BlockerMask != Water.BlockerLayerMask ||
                state.CombinedMask != Water.WaterAndBlockerLayerMask ||
                state.OceanMode != (int)Water.NativeOceanMode ||
                BitConverter.SingleToInt32Bits(state.ObjectWidth) != BitConverter.SingleToInt32Bits(Water.ObjectWidth) ||
                (candidate.Tags?.Count ?? 0) > 1 ||
                !string.Equals(
                    candidate.Tags == null || candidate.Tags.Count == 0
                        ? null
                        : candidate.Tags[0],
                    Water.RequiredWaterTag,
                    StringComparison.Ordinal))
            {
                detail = "Survival water configuration differs from the held contact history; recapture under the same hold.";
                return false;
            }
            if (WaterContacts != null)
            {
                if (!WaterContacts.Export().AsSpan().SequenceEqual(candidate.Export())) {
                    detail = "The retained water contact baseline cannot be replaced."; return false; }
                return true;
            }
            WaterContacts = candidate;
            detail = "Exact water contacts bound to the survival observation; server restoration remains separate.";
            return true;
        }

    /// <summary>
    /// Sequential little-endian writer over a span; each call advances Offset by the field size,
    /// and a write past the end throws.
    /// </summary>
    private ref struct Writer
    {
        private readonly Span<byte> _bytes; internal int Offset;
        internal Writer(Span<byte> bytes) { _bytes = bytes; Offset = 0; }
        internal void U(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(_bytes.Slice(Offset), value); Offset += 4; }
        internal void I(int value) { BinaryPrimitives.WriteInt32LittleEndian(_bytes.Slice(Offset), value); Offset += 4; }
        internal void F(float value) { BinaryPrimitives.WriteSingleLittleEndian(_bytes.Slice(Offset), value); Offset += 4; }
        internal void UL(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(_bytes.Slice(Offset), value); Offset += 8; }
    }

    /// <summary>
    /// Mirror of Writer for reading; TryDecode's exact length check keeps its reads in bounds.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _bytes; internal int Offset;
        internal Reader(ReadOnlySpan<byte> bytes) { _bytes = bytes; Offset = 0; }
        internal uint U() { var v = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.Slice(Offset)); Offset += 4; return v; }
        internal int I() { var v = BinaryPrimitives.ReadInt32LittleEndian(_bytes.Slice(Offset)); Offset += 4; return v; }
        internal float F() { var v = BinaryPrimitives.ReadSingleLittleEndian(_bytes.Slice(Offset)); Offset += 4; return v; }
        internal ulong UL() { var v = BinaryPrimitives.ReadUInt64LittleEndian(_bytes.Slice(Offset)); Offset += 8; return v; }
    }
}
