// Stand-in for Assembly-CSharp (Sons.Gameplay.GolfCartPlayerState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class GolfCartPlayerState : global::Il2CppSystem.Object
    {
        public GolfCartPlayerState(nint pointer) : base(pointer) { }
        public GolfCartPlayerState() : base(global::System.IntPtr.Zero) { }
        public bool IsConnected { get; set; }
        public float InitializedTime { get; set; }
        public float DriverStartTime { get; set; }
        public int ConnectedSlotIndex { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase ConnectedGolfCartController { get; set; }
        public float DriverPositionLerpFactor { get; set; }
        public float PassengerAPositionLerpFactor { get; set; }
        public int InitializedFrame { get; set; }
        public global::UnityEngine.Object Definition { get; set; }
        public global::UnityEngine.Vector2 MovementInput { get; set; }
        public bool BoostInput { get; set; }
        public bool HandBrakeInput { get; set; }
    }
}
