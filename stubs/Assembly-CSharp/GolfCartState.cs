// Stand-in for Assembly-CSharp (GolfCartState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class GolfCartState : global::Bolt.NetworkState
{
    public GolfCartState(nint pointer) : base(pointer) { }
    public GolfCartState() : base(global::System.IntPtr.Zero) { }
    public global::NetworkArray_Entity ConnectedSlots { get; set; }
    public global::Bolt.NetworkTransform Transform { get; set; }
    public global::Bolt.NetworkTransform FrontLeftWheel { get; set; }
    public global::Bolt.NetworkTransform FrontRightWheel { get; set; }
    public global::Bolt.NetworkTransform BackLeftWheel { get; set; }
    public global::Bolt.NetworkTransform BackRightWheel { get; set; }
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<float> AudioParams { get; set; }
    public global::UnityEngine.Vector3 Velocity { get; set; }
    public float SteeringWheelRotation { get; set; }
    public float Power { get; set; }
    public float FrontLeftWheelRpm { get; set; }
    public float FrontRightWheelRpm { get; set; }
    public float BackLeftWheelRpm { get; set; }
    public float BackRightRpm { get; set; }
}
