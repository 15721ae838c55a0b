// Stand-in for Assembly-CSharp (ExtrapolationVelocityModes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public enum ExtrapolationVelocityModes
{
    RIGIDBODY,
    RIGIDBODY2D,
    CHARACTER_CONTROLLER,
    CalculateFromPosition,
    CopyFromRigidbody,
}
