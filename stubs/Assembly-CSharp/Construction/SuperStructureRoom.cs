// Stand-in for Assembly-CSharp (a room of a Construction.SuperStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class SuperStructureRoom : global::Il2CppSystem.Object
    {
        public SuperStructureRoom(nint pointer) : base(pointer) { }
        public SuperStructureRoom() : base(global::System.IntPtr.Zero) { }
        public global::Construction.SuperStructure SuperStructure { get; set; }
        public bool ClosedCeiling { get; set; }
        public bool IsSealed { get; set; }
    }
}
