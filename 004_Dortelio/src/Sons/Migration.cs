/*
 * Declares the contracts for moving a Bolt entity onto a replacement. IBoltMigrationAdapter covers
 * the steps its members name: eligibility, quiescing, capturing a byte payload, validating and
 * restoring a snapshot, resuming, and preparing reference repair from the old network id. Further
 * interfaces add admission checks, adapter creation per role and peer, plan participation,
 * replacement identity, replica lifecycle and a player-specific extension. Apart from the two
 * contract properties and SupportsDispatcher, every member reports a detail string through an out
 * parameter.
 */
using System;

namespace Dortelio.Sons;

public interface IBoltMigrationAdapter
{
    Guid ContractId { get; }
    uint ContractVersion { get; }
    bool CanMigrate(BoltEntity entity, out string detail);
    bool TryQuiesce(BoltEntity entity, out string detail);
    bool TryCapture(BoltEntity entity, out byte[] payload, out string detail);
    bool TryValidateSnapshot(BoltMigrationSnapshot snapshot, out string detail);
    bool TryRestore(BoltEntity replacement, BoltMigrationSnapshot snapshot,
        out string detail);
    bool TryResume(BoltEntity entity, out string detail);
    /// <summary>
    /// Reference repair takes two steps: this call yields a repair object from the old network id,
    /// and its TryRepair then takes the replacement entity and returns a mutation result instead of
    /// a bool.
    /// </summary>
    bool TryPrepareReferences(ulong oldNetworkId,
        out IBoltMigrationReferenceRepair references, out string detail);
}

public interface IBoltMigrationAdmission
{
    BoltMigrationAdmission ReadAdmission(BoltEntity original,
        BoltMigrationRole role, BoltMigrationSnapshot snapshot, out string detail);
}

public interface IBoltMigrationCoordinatorFactory
{
    bool SupportsDispatcher(ControlPeer peer, byte prepareSourceVersion);
    bool TryCreateAdapter(BoltMigrationRole role, ControlPeer peer,
        BoltMigrationPlan plan, out IBoltMigrationAdapter adapter, out string detail);
}

public interface IBoltMigrationPlanParticipant
{
    bool TryBeginPreparation(BoltMigrationPlan plan, BoltMigrationRole role,
        ControlPeer peer, out string detail);
}

public interface IBoltMigrationReferenceRepair
{
    BoltMigrationMutationResult TryRepair(BoltEntity replacement, out string detail);
}

public interface IBoltMigrationReplacementAdmission
{
    bool TryQuiesceReplacement(BoltEntity replacement,
        BoltMigrationSnapshot snapshot, out string detail);
    BoltMigrationAdmission ReadReplacementAdmission(BoltEntity replacement,
        BoltMigrationRole role, BoltMigrationSnapshot snapshot, out string detail);
}

public interface IBoltMigrationReplacementIdentity
{
    bool TryAuthorizeReplacementIdentity(ulong networkId, out string detail);
}

public interface IBoltMigrationReplicaLifecycle
{
    bool TryQuiesceReplica(BoltEntity original, BoltMigrationRole role, out string detail);
    bool TryRebindReplica(BoltEntity replacement, BoltMigrationSnapshot snapshot,
        out string detail);
    bool TryResumeReplica(BoltEntity replacement, BoltMigrationSnapshot snapshot,
        out string detail);
    bool TryCancelReplica(BoltEntity original, out string detail);
}

/// <summary>
/// An implementation must supply every base adapter member as well as these three; the last two
/// take both the original rig entity and the replacement.
/// </summary>
public interface IBoltPlayerMigrationAdapter : IBoltMigrationAdapter
{
    bool TryValidatePlayerLifecycle(BoltEntity entity,
        BoltMigrationRole role, out string detail);

    bool TryRebindRetainedPlayer(BoltEntity originalRigEntity,
        BoltEntity replacement, BoltMigrationSnapshot snapshot, out string detail);

    bool TryResumeRetainedPlayer(BoltEntity originalRigEntity,
        BoltEntity replacement, BoltMigrationSnapshot snapshot, out string detail);
}
