// Stand-in for Assembly-CSharp (Sons.Areas.CaveSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Areas
{
    public partial class CaveSystem : global::UnityEngine.MonoBehaviour
    {
        public CaveSystem(nint pointer) : base(pointer) { }
        public CaveSystem() : base(global::System.IntPtr.Zero) { }
        public object _areaId;
        public int _requestedCheckLeftExtentsFrame;
        public global::Il2CppSystem.Collections.Generic.List<global::TriggerProxy> _extents;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::TriggerProxy> _activeExtents;
        public global::Il2CppSystem.Collections.Generic.Dictionary<global::TriggerProxy, global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Il2CppSystem.Delegate>> _extentsCallbacks;
        public static int _requestCheckLeftExtentsDelayFrames;
        public global::Il2CppSystem.Delegate _onCaveEnteredEvent;
        public global::Il2CppSystem.Delegate _onCaveExitedEvent;
        public global::Il2CppSystem.Delegate _onDeepCaveEnteredEvent;
        public global::Il2CppSystem.Delegate _onDeepCaveExitedEvent;
        public global::Il2CppSystem.Collections.Generic.List<global::CaveEntrance> _entrances;
        public static int EnterCallbackIndex { get; set; }
        public static int ExitCallbackIndex { get; set; }
        public static int StayCallbackIndex { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdateManaged() {  }
    }
}
