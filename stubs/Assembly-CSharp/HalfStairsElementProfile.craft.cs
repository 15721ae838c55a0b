// Stand-in for Assembly-CSharp (HalfStairsElementProfile): the straight and curved preset templates of one stairs turn; plain fields, no game logic.
#nullable disable
public partial class HalfStairsElementProfile
{
    public partial class StairsTemplates : global::Il2CppSystem.Object
    {
        public StairsTemplates(nint pointer) : base(pointer) { }
        public StairsTemplates() : base(global::System.IntPtr.Zero) { }
        public global::PresetElementsTemplate _straight;
        public global::PresetElementsTemplate _curved;
    }
}
