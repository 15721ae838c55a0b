// Stand-in for Assembly-CSharp (Sons.Crafting.Progression.BeamStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Progression
{
    public partial class BeamStructure : global::Il2CppSystem.Object
    {
        public BeamStructure(nint pointer) : base(pointer) { }
        public BeamStructure() : base(global::System.IntPtr.Zero) { }
    }
}
