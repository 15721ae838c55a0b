using System;

namespace Dortelio.Sons;

/// <summary>Complete authoritative identity needed to resume an original zipline pass; not the emergency fallback.</summary>
public readonly record struct PlayerFlightZiplineIdentity(
    Guid MigrationId,
    ulong Generation,
    ulong NetworkId,
    uint TransitionSequence,
    ulong ControllerNetworkId,
    ulong HookNetworkId,
    bool DestinationIsAnchorA);
