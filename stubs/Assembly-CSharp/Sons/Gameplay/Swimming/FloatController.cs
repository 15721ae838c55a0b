// Stand-in for Assembly-CSharp (Sons.Gameplay.Swimming.FloatController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Swimming
{
    public partial class FloatController : global::UnityEngine.MonoBehaviour
    {
        public FloatController(nint pointer) : base(pointer) { }
        /// <summary>
        /// Wraps a null pointer here. The Il2CppInterop parameterless constructor allocates a
        /// native object.
        /// </summary>
        public FloatController() : base(global::System.IntPtr.Zero) { }
        public float _activeDrag;
        public float _buoyancyFactor;
        public float _fluidPressure;
        public float _fluidDensity;
        public float _maxWaterForce;
        public global::UnityEngine.Rigidbody _rigidbody;
        public bool _isInWater;
        public bool _appliedRigidbodyDrag;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Vector3> _waterForces;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Vector3> _gizmoForces;
        public float _waterLevel;
        public float _waterDepth;
        public float _pressureFluctuationGoalTimer;
        public float _lastPressureFluctuationGoal;
        public float _pressureFluctuationGoal;
        public float _defaultDrag;
        public float _defaultAngularDrag;
        public float _totalForceMag;
        public float _totalWaterForceFactor;
        public float _waterLoggedFactor;
        public int _frameRandomOffset;
        public global::UnityEngine.Component _waterLevelSensor;
        public int _cachedThreadRunnerInstanceId;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEnable() {  }
        public int Length { get; set; }
    }
}
