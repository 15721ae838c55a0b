// Stand-in for Assembly-CSharp (Sons.Environment.TimeOfDayHolder): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Environment
{
    public partial class TimeOfDayHolder : global::UnityEngine.MonoBehaviour
    {
        public TimeOfDayHolder(nint pointer) : base(pointer) { }
        public TimeOfDayHolder() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::Sons.Environment.TimeOfDayHolder arg0) { arg0 = default!; return default!; }
        public static bool _networkManaged;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object GetTimeOfDayDelta() {  return default!; }
        public global::TimeOfDay _timeOfDay;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool MatchesLock(object arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool SetDirect(int arg0, int arg1, int arg2, int arg3, int arg4, bool arg5, float arg6, object arg7, bool arg8) {  return default!; }
        public static global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.MonoBehaviour> _connections;
        public static global::Il2CppSystem.Action OnTimeJumpComplete { get; set; }
        public bool _usingOverrideTime;
        public global::System.TimeSpan? _jumpTime;
        public bool _jumpTimeStarted;
        public float _holdTime;
        public global::TimeOfDay _overrideTimeOfDay;
    }
}
