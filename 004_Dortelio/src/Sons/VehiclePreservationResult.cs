namespace Dortelio.Sons;

/// <summary>
/// Public result of a narrow game-supported vehicle state preservation request.
/// </summary>
/// <param name="MutationAttempted">A supported narrow mutation was attempted.</param>
/// <param name="KnownValuesRestored">The mod's known restored values were applied.</param>
/// <param name="RemainingBlockers">Reasons this vehicle still is not a complete result.</param>
/// <param name="Detail">Safe diagnostic detail for the caller log.</param>
public sealed record VehiclePreservationResult(
    bool MutationAttempted,
    bool KnownValuesRestored,
    VehiclePreservationBlockers RemainingBlockers,
    string Detail);
