/*
 * Internal byte-sized message codes for crafting, exposure, inventory, world, zipline and power
 * exchanges. PlayerExposureWriter is the only one that starts at 0; every other enum here starts
 * at 1, leaving 0 unused.
 */
namespace Dortelio.Sons;

internal enum PlayerCraftMessage : byte
{
    Request = 1,
    Reserved,
    Applied,
    Rejected,
    Unconfirmed,
    Settled,
    Ready
}

/// <summary>
/// Capture is 0, so a zeroed byte reads as Capture rather than as no writer.
/// </summary>
internal enum PlayerExposureWriter : byte
{
    Capture,
    Wetness,
    OverrideAdded,
    OverrideRemoved,
    OverrideDisabled,
    RainStarted,
    RainStopped,
    SnowSet,
    RainToSnowChecked
}

/// <summary>
/// Values run from Ready 1 through ConsumeUnconfirmed 39 and then MagazineSpawn 40 to GrantHeld 51.
/// Inserting a member anywhere but the end shifts every later code, which is well within the byte
/// range.
/// </summary>
internal enum PlayerInventoryMessage : byte
{
    Ready = 1,
    Armed,
    Remove,
    Applied,
    Unconfirmed,
    GrantPrepare,
    GrantReady,
    GrantPoll,
    GrantApplied,
    GrantRejected,
    GrantUnconfirmed,
    StowHeld,
    StowApplied,
    StowUnconfirmed,
    StowCommitted,
    StowSettled,
    Perishable,
    PerishableApplied,
    PerishableUnconfirmed,
    StowRequest,
    StowRequestAccepted,
    StowRequestRejected,
    EquipHeld,
    EquipApplied,
    EquipUnconfirmed,
    EquipCommitted,
    EquipSettled,
    EquipRequest,
    EquipRequestAccepted,
    EquipRequestRejected,
    EquipRejected,
    ConsumeRequest,
    ConsumePrepare,
    ConsumeRemoved,
    ConsumeProject,
    ConsumeApplied,
    ConsumeSettled,
    ConsumeRejected,
    ConsumeUnconfirmed,
    // Named by the wires and routes; no use fixes their values, so they follow the members above.
    MagazineSpawn,
    ManualForbearance,
    Unequip,
    ModuleUpdate,
    ModuleDiscard,
    LoggingDebit,
    HarvestOrphan,
    HarvestPickup,
    GrantSeal,
    EquipCommand,
    Stowed,
    GrantHeld
}

/// <summary>
/// The first six codes match PlayerCraftMessage, but code 7 is Closed here and Ready there.
/// </summary>
internal enum PlayerWorldMessage : byte
{
    Request = 1,
    Reserved,
    Applied,
    Rejected,
    Unconfirmed,
    Settled,
    Closed
}

/// <summary>
/// Entry is 1 through ExitMotion 5.
/// </summary>
internal enum PlayerZiplineRecordKind : byte
{
    Entry = 1,
    Exit,
    Terminal,
    EntryRequest,
    ExitMotion
}

internal enum PowerMessage : byte
{
    Project = 1,
    Applied,
    Unconfirmed
}
