// Stand-in for Assembly-CSharp (Sons.Environment.TimeOfDayHolder): only the members Dortelio calls; the clock the game creates, set as asked; no game logic.
#nullable disable
namespace Sons.Environment
{
    public partial class TimeOfDayHolder : global::Endnight.Types.SingletonBoltBehaviour<global::Sons.Environment.TimeOfDayHolder>
    {
        public TimeOfDayHolder(nint pointer) : base(pointer) { }
        public TimeOfDayHolder() : base() { }
        public static bool _networkManaged;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object GetTimeOfDayDelta() {  return default!; }
        public global::TimeOfDay _timeOfDay;
        public static object _lock;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool MatchesLock(object arg0) => Equals(_lock, arg0);
        /// <summary>Sets the clock to the given day (negative: the current one) and time (negative milliseconds: none).</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool SetDirect(int arg0, int arg1, int arg2, int arg3, int arg4, bool arg5, float arg6, object arg7, bool arg8)
        {
            if (!TryGetInstance(out var holder)) return false;
            int day = arg0 >= 0 ? arg0 : holder._timeOfDay == null ? 0 : new global::System.TimeSpan(holder._timeOfDay.Ticks).Days;
            holder._timeOfDay = new global::TimeOfDay(day, arg1, arg2, arg3, global::System.Math.Max(arg4, 0));
            return true;
        }
        public static global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.MonoBehaviour> _connections;
        public static global::Il2CppSystem.Action OnTimeJumpComplete { get; set; }
        public bool _usingOverrideTime;
        public global::System.TimeSpan? _jumpTime;
        public bool _jumpTimeStarted;
        public float _holdTime;
        public global::TimeOfDay _overrideTimeOfDay;
    }
}
