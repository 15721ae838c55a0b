// Stand-in for bolt (Bolt.ExtrapolationVelocityModes): only the members Dortelio calls.
namespace Bolt
{
    /// <summary>None is 0: a transform whose extrapolation needs no velocity source.</summary>
    public enum ExtrapolationVelocityModes
    {
        None,
        RIGIDBODY,
        RIGIDBODY2D,
        CHARACTER_CONTROLLER,
        CalculateFromPosition,
        CopyFromRigidbody,
    }
}
