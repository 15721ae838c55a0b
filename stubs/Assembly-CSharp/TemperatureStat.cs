// Stand-in for Assembly-CSharp (TemperatureStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TemperatureStat : global::Sons.StatSystem.Stat
{
    public TemperatureStat(nint pointer) : base(pointer) { }
    public TemperatureStat() : base(global::System.IntPtr.Zero) { }
    public bool _interiorSpaceWarmth;
    public new float _baseValue;
    public float _freezingTemperature;
}
