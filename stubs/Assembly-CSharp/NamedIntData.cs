// Stand-in for Assembly-CSharp (NamedIntData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NamedIntData : global::Il2CppSystem.Object
{
    public NamedIntData(nint pointer) : base(pointer) { }
    public NamedIntData() : base(global::System.IntPtr.Zero) { }
}
