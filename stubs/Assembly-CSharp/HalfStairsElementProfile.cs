// Stand-in for Assembly-CSharp (HalfStairsElementProfile): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HalfStairsElementProfile : global::Il2CppSystem.Object
{
    public HalfStairsElementProfile(nint pointer) : base(pointer) { }
    public HalfStairsElementProfile() : base(global::System.IntPtr.Zero) { }
    public object _clockwiseBottom;
    public object _clockwiseTop;
    public object _counterClockwiseBottom;
    public object _counterClockwiseTop;
}
