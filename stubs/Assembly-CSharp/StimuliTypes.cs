// Stand-in for Assembly-CSharp (StimuliTypes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StimuliTypes : global::Il2CppSystem.Object
{
    public StimuliTypes(nint pointer) : base(pointer) { }
    public StimuliTypes() : base(global::System.IntPtr.Zero) { }
}
