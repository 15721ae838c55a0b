// Stand-in for Assembly-CSharp (Sons.Gameplay.PlayerHangGliderAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PlayerHangGliderAction : global::UnityEngine.MonoBehaviour
    {
        public PlayerHangGliderAction(nint pointer) : base(pointer) { }
        /// <summary>
        /// Wraps a null pointer here. The Il2CppInterop parameterless constructor allocates a
        /// native object.
        /// </summary>
        public PlayerHangGliderAction() : base(global::System.IntPtr.Zero) { }
        public bool _isGliding;
        public global::UnityEngine.Transform _hangGliderTransform;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void BeginGliding() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StopGliding() {  }
        public global::UnityEngine.Rigidbody _rigidbody;
        public global::UnityEngine.Transform _guideTransform;
        public global::UnityEngine.Collider _obstacleCollider;
        public global::UnityEngine.Behaviour _obstacleTriggerProxy;
        public bool _hasHitObstacle;
        public float _heading;
        public float _forwardMomentum;
        public float _pitch;
        public float _tilt;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TriggerHitObstacle() {  }
        public global::UnityEngine.Vector3 _currentInput;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FixedUpdate() {  }
    }
}
