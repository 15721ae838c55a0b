// Stand-in for UnityEngine.PhysicsModule (UnityEngine.CharacterController): a capsule that moves by Move; the stand-in moves the Transform.
namespace UnityEngine;

public partial class CharacterController : Collider
{
    public CharacterController(IntPtr pointer) : base(pointer)
    {
    }

    public CharacterController()
    {
    }

    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    public float height { get; set; } = 2f;

    public float slopeLimit { get; set; } = 45f;

    public float stepOffset { get; set; } = 0.3f;

    public float skinWidth { get; set; } = 0.08f;

    public float minMoveDistance { get; set; } = 0.001f;

    public bool detectCollisions { get; set; } = true;

    public bool enableOverlapRecovery { get; set; } = true;

    public bool isGrounded { get; set; }

    public Vector3 velocity { get; private set; }

    public CollisionFlags collisionFlags { get; private set; }

    internal override Vector3 LocalCenter => center;

    internal override Vector3 LocalSize => new(radius * 2f, MathF.Max(height, radius * 2f), radius * 2f);

    public CollisionFlags Move(Vector3 motion)
    {
        // Moves by the whole motion with no collision check, unlike Unity, and always reports no
        // contact.
        transform.position += motion;
        velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        collisionFlags = CollisionFlags.None;
        return collisionFlags;
    }

    public bool SimpleMove(Vector3 speed)
    {
        Move(speed * Time.deltaTime);
        return isGrounded;
    }
}
