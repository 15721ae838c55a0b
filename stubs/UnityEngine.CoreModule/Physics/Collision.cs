// Stand-in for UnityEngine.PhysicsModule (UnityEngine.Collision): what a collision message carries.
namespace UnityEngine;

public partial class Collision : Il2CppSystem.Object
{
    public Collision(IntPtr pointer) : base(pointer)
    {
    }

    public Collision()
    {
    }

    public Collider? collider { get; set; }

    public Vector3 relativeVelocity { get; set; }

    public Vector3 impulse { get; set; }

    public ContactPoint[] contacts { get; set; } = System.Array.Empty<ContactPoint>();

    public int contactCount => contacts.Length;

    public Rigidbody? rigidbody => collider?.attachedRigidbody;

    public GameObject? gameObject => collider?.gameObject;

    public Transform? transform => collider?.transform;

    public ContactPoint GetContact(int index) => contacts[index];
}
