// Stand-in for Assembly-CSharp (NamedSaveData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NamedSaveData : global::Il2CppSystem.Object
{
    public NamedSaveData(nint pointer) : base(pointer) { }
    public NamedSaveData() : base(global::System.IntPtr.Zero) { }
    public string Data { get; set; }
    public string Name { get; set; }
}
