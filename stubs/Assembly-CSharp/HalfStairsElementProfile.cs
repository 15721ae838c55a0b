// Stand-in for Assembly-CSharp (HalfStairsElementProfile): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HalfStairsElementProfile : global::Construction.Templates.ElementProfile
{
    public HalfStairsElementProfile(nint pointer) : base(pointer) { }
    public HalfStairsElementProfile() : base(global::System.IntPtr.Zero) { }
    public global::HalfStairsElementProfile.StairsTemplates _clockwiseBottom;
    public global::HalfStairsElementProfile.StairsTemplates _clockwiseTop;
    public global::HalfStairsElementProfile.StairsTemplates _counterClockwiseBottom;
    public global::HalfStairsElementProfile.StairsTemplates _counterClockwiseTop;
}
