// Stand-in for Assembly-CSharp (Sons.Gameplay.StatusEffects.ExtrapolationVelocityModes): only the members Dortelio calls; plain fields, no game logic.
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
