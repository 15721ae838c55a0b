// Stand-in for Assembly-CSharp (BreathingData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BreathingData : global::Il2CppSystem.Object
{
    public BreathingData(nint pointer) : base(pointer) { }
    public BreathingData() : base(global::System.IntPtr.Zero) { }
    public bool RebreatherIsActive { get; set; }
    public float MaxRebreatherAirCapacity { get; set; }
    public float CurrentRebreatherAir { get; set; }
    public float MaxLungAirCapacity { get; set; }
    public float CurrentLungAir { get; set; }
    public float MaxLungAirCapacityFinal { get; set; }
}
