// Stand-in for Assembly-CSharp (BeamStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BeamStructure : global::Il2CppSystem.Object
{
    public BeamStructure(nint pointer) : base(pointer) { }
    public BeamStructure() : base(global::System.IntPtr.Zero) { }
}
