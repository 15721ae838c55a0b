// Stand-in for Assembly-CSharp (Sons.Gameplay.ZipLines.ZiplineHook): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.ZipLines
{
    public partial class ZiplineHook : global::Bolt.EntityBehaviour
    {
        public ZiplineHook(nint pointer) : base(pointer) { }
        /// <summary>
        /// Wraps a null pointer here. The Il2CppInterop parameterless constructor allocates a new
        /// native object.
        /// </summary>
        public ZiplineHook() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Rigidbody _rigidbody;
        public global::Il2CppSystem.Action OnDetachRequested { get; set; }
        public global::Il2CppSystem.Delegate OnDetached { get; set; }
        public float _delayImpactCheckTime;
        public global::UnityEngine.RigidbodyInterpolation _originalInterpolation;
        public bool HasReachedDestination { get; set; }
        public global::Sons.Gameplay.ZipLines.ZipLineAnchor DestinationAnchor { get; set; }
        public global::UnityEngine.Transform RiderTransform { get; set; }
        public global::Il2CppSystem.Object _riderColliders;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::UnityEngine.RaycastHit> _raycastHits;
        public float _accelerationForce;
        public float _maxVelocitySqr;
        public float _maxVelocity;
        public float _playerGroundClearance;
        public object _collideMask;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool CanClearGround(global::UnityEngine.Vector3 arg0, object arg1, object arg2, object arg3) {  return default!; }
        public float _playerCollisionRadius;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool ShouldDetachToAvoidImpact(global::UnityEngine.Vector3 arg0, object arg1, object arg2, object arg3, object arg4, object arg5) {  return default!; }
        public float _playerEvacuationDistanceToDestination;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.Vector3 GetVelocity() {  return default!; }
        public bool _riderIsAPlayer;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
    }
}
