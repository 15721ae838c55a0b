// Stand-in for bolt (Bolt.ExtrapolationVelocityModes): the velocity source of a transform property's extrapolation.
#nullable disable
namespace Bolt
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
