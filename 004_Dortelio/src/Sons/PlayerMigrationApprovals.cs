/*
 * Delegate shapes for approving a player migration one concern at a time, each taking the
 * ControlPeer first. Armour, held-only and inventory approvals take a baseline snapshot and also
 * pass out an approved fingerprint. Physics and survival approvals judge against the migration
 * plan. Each of these returns a BoltMigrationAdmission with reason and detail strings. The water
 * approval alone returns a bool, takes a configuration and has no out values.
 */
namespace Dortelio.Sons;

public delegate BoltMigrationAdmission PlayerMigrationArmourApproval(
    ControlPeer peer,
    PlayerArmourAuthority.Snapshot baseline,
    out string approvedFingerprint,
    out string reason,
    out string detail);

public delegate BoltMigrationAdmission PlayerMigrationHeldOnlyApproval(
    ControlPeer peer,
    PlayerHeldOnlyAuthority.Snapshot baseline,
    out string approvedFingerprint,
    out string reason,
    out string detail);

public delegate BoltMigrationAdmission PlayerMigrationInventoryApproval(
    ControlPeer peer,
    PlayerInventoryBaseline baseline,
    out string approvedFingerprint,
    out string reason,
    out string detail);

public delegate BoltMigrationAdmission PlayerMigrationPhysicsApproval(
    ControlPeer peer,
    BoltMigrationPlan plan,
    PlayerCarrierProfile profile,
    out string reason,
    out string detail);

public delegate BoltMigrationAdmission PlayerMigrationSurvivalApproval(
    ControlPeer peer,
    BoltMigrationPlan plan,
    PlayerSurvivalSnapshot survival,
    out string reason,
    out string detail);

public delegate bool PlayerMigrationWaterApproval(
    ControlPeer peer,
    BoltMigrationPlan plan,
    PlayerSurvivalSnapshot survival,
    PlayerWaterConfiguration configuration);
