// Stand-in for Assembly-CSharp (Sons.StatSystem.RigidBodyCollisionFlags): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.StatSystem
{
    public partial class RigidBodyCollisionFlags : global::UnityEngine.MonoBehaviour
    {
        public RigidBodyCollisionFlags(nint pointer) : base(pointer) { }
        public RigidBodyCollisionFlags() : base(global::System.IntPtr.Zero) { }
        public float GroundAngleVal { get; set; }
        public global::UnityEngine.CapsuleCollider _targetCollider;
        public global::UnityEngine.CapsuleCollider _capsuleCollider;
        public global::UnityEngine.Transform _transform;
        public global::Sons.StatSystem.RigidBodyCollisionFlags.ColliderType _collType;
        public float _heightOffset;
        public float _groundAngleMaxConstruction;
        public global::UnityEngine.LayerMask _smoothedLayerMask;
        public global::UnityEngine.CollisionFlags _collFlags;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FixedUpdate() {  }
        public bool AnyPointBelow { get; set; }
        public global::Bolt.NetworkStorage _collCheck;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.ContactPoint> _contacts;
        public bool _anyPointBelow;
        public bool _testBelow;
        public bool _inContact;
        public int _collisionCount;
        public int _lowStuckPointCount;
        public int _stuckPointCount;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCollisionEnterProxied(global::UnityEngine.Collision arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCollisionStayProxied(global::UnityEngine.Collision arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCollisionExitProxied(global::UnityEngine.Collision arg0) {  }
        public int Length { get; set; }
        public object this[int index] { get => default!; set { } }
        public enum ColliderType
        {
            CAPSULE,
            TriAndHeight,
        }
    }
}
