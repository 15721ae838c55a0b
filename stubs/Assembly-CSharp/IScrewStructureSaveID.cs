// Stand-in for Assembly-CSharp (IScrewStructureSaveID): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IScrewStructureSaveID : global::Il2CppSystem.Object
{
    public IScrewStructureSaveID(nint pointer) : base(pointer) { }
    public IScrewStructureSaveID() : base(global::System.IntPtr.Zero) { }
    public int? SaveId { get; set; }
}
