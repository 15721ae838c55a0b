#nullable disable

namespace Dortelio.Sons;

/// <summary>
/// The player's complete traversal configuration and live stamina state.
/// </summary>
public sealed record PlayerAuthorityDynamicsProfile(
	PlayerNativeGroundDynamics Ground,
	PlayerSwimDynamics Swim,
	PlayerStaminaProfile Stamina,
	float TerrainSlideStartAngle,
	float TerrainSlideEndAngle,
	float MaximumAnimationInputSpeed,
	float OverallSpeedBlend,
	bool AllowJump,
	bool InitialCanRun,
	PlayerAuthorityRuntimeState Runtime);
