// Stand-in for Assembly-CSharp (RampStructure): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RampStructure : global::Il2CppSystem.Object
{
    public RampStructure(nint pointer) : base(pointer) { }
    public RampStructure() : base(global::System.IntPtr.Zero) { }
}
