namespace Dortelio.Sons;

/// <summary>
/// Network identity of a vehicle and whether it was resolved.
/// </summary>
public readonly record struct VehicleReference(ulong NetworkId, bool IsResolved);
