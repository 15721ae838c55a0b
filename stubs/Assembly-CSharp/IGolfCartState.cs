// Stand-in for Assembly-CSharp (IGolfCartState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IGolfCartState : global::Il2CppSystem.Object
{
    public IGolfCartState(nint pointer) : base(pointer) { }
    public IGolfCartState() : base(global::System.IntPtr.Zero) { }
    public global::NetworkArray_Entity ConnectedSlots { get; set; }
    public global::UnityEngine.Vector3 Velocity { get; set; }
    public float SteeringWheelRotation { get; set; }
    public float Power { get; set; }
    public float FrontLeftWheelRpm { get; set; }
    public float FrontRightWheelRpm { get; set; }
    public float BackLeftWheelRpm { get; set; }
    public float BackRightRpm { get; set; }
    public global::UnityEngine.Transform Transform { get; set; }
    public bool RadioIsOn { get; set; }
    public int RadioTrackHash { get; set; }
}
