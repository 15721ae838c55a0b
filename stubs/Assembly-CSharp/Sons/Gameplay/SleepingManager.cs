// Stand-in for Assembly-CSharp (Sons.Gameplay.SleepingManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class SleepingManager : global::UnityEngine.MonoBehaviour
    {
        public SleepingManager(nint pointer) : base(pointer) { }
        public SleepingManager() : base(global::System.IntPtr.Zero) { }
        public static global::Il2CppSystem.Collections.Generic.List<global::ISleepingReceiver> Receivers { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Register(global::ISleepingReceiver arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SnapshotSleepingTimes(global::Il2CppSystem.TimeSpan arg0) {  }
    }
}
