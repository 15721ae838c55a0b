// Stand-in for Assembly-CSharp (SOUND_TYPE): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SOUND_TYPE : global::Il2CppSystem.Object
{
    public SOUND_TYPE(nint pointer) : base(pointer) { }
    public SOUND_TYPE() : base(global::System.IntPtr.Zero) { }
}
