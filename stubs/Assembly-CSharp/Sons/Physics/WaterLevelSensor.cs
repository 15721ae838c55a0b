// Stand-in for Assembly-CSharp (Sons.Physics.WaterLevelSensor): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Physics
{
    public partial class WaterLevelSensor : global::UnityEngine.MonoBehaviour
    {
        public WaterLevelSensor(nint pointer) : base(pointer) { }
        public WaterLevelSensor() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Rigidbody _rigidBody;
        public bool _isInWater;
        public bool _isInOcean;
        public global::UnityEngine.Collider _lastWaterCollider;
        public object _overrideCheckInCaveAction;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Collider> _trackedColliders;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Collider> _trackedOceanColliders;
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Collider> _insideColliderResult;
        public float _cachedWaterHeight;
        public float _cachedWaterDepth;
        public float _waterVolumeLevelCache;
        public global::UnityEngine.Vector3 _cachedWaterNormal;
        public global::UnityEngine.Vector3 _cachedWaterSurfaceVelocity;
        public global::UnityEngine.Vector3 _lastManualCheckPosition;
        public bool _inCave;
        public int _cacheFrame;
        public int _lastInCaveCheckFrame;
        public float _triggerStayCheckIntervalOffset;
        public int _cachedThreadRunnerInstanceId;
        public global::Il2CppSystem.Collections.Generic.List<string> _tagFilter;
        public global::UnityEngine.LayerMask _waterLayerMask;
        public global::UnityEngine.LayerMask _blockerLayerMask;
        public global::UnityEngine.LayerMask _waterAndBlockerMask;
        public int _oceanInteraction;
        public float _objectWidth;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool RayCastWaterLevel(global::UnityEngine.Vector3 arg0, global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Collider> arg1, int arg2, int arg3, ref float arg4, ref float arg5, ref global::UnityEngine.Vector3 arg6, ref float arg7, ref global::UnityEngine.Collider arg8) {  return default!; }
        public int Length { get; set; }
    }
}
