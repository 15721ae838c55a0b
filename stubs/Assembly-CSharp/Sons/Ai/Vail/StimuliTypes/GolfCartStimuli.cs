// Stand-in for Assembly-CSharp (Sons.Ai.Vail.StimuliTypes.GolfCartStimuli): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail.StimuliTypes
{
    public partial class GolfCartStimuli : global::Sons.Ai.Vail.MonoBehaviourStimuli
    {
        public GolfCartStimuli(nint pointer) : base(pointer) { }
        public GolfCartStimuli() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Object _golfCart;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<global::Sons.Ai.Vail.StimuliTypes.GolfCartStimuli.SeatInfo> _seats;
        public partial class SeatInfo : global::Il2CppSystem.Object
        {
            public SeatInfo(nint pointer) : base(pointer) { }
            public SeatInfo() : base(global::System.IntPtr.Zero) { }
            public global::UnityEngine.Transform _seatTransform;
            public global::UnityEngine.Transform _enterTransform;
            public float _cooldownStart;
            public global::Sons.Ai.Vail.VailActor _actor;
        }
    }
}
