// Stand-in for Assembly-CSharp (Sons.Gameplay.Grabber.GrabberSimplePhysicsTriggers): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Grabber
{
    public partial class GrabberSimplePhysicsTriggers : global::UnityEngine.MonoBehaviour
    {
        public GrabberSimplePhysicsTriggers(nint pointer) : base(pointer) { }
        public GrabberSimplePhysicsTriggers() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Collider _collider;
        public global::UnityEngine.Transform _distanceCheckTransform;
        public int _pickupLayer;
    }
}
