namespace Dortelio.Sons;

/// <summary>
/// One stamina stat's live current value together with the configured bounds used
/// by the native stamina system.
/// </summary>
public readonly record struct PlayerAuthorityStatState(
	float Current,
	float Base,
	float Minimum,
	float Maximum,
	float Default,
	float FadeRate,
	float RegenRate);
