// Stand-in for bolt (the velocity modes of a transform property's extrapolation; the callers import them from Sons.Gameplay.StatusEffects): only the members Dortelio calls.
#nullable disable
namespace Sons.Gameplay.StatusEffects
{
    public enum ExtrapolationVelocityModes
    {
        // 0: an extrapolation that needs no velocity source.
        None,
        RIGIDBODY,
        RIGIDBODY2D,
        CHARACTER_CONTROLLER,
        CalculateFromPosition,
        CopyFromRigidbody,
    }
}
