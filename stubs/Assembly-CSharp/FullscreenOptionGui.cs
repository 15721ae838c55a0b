// Stand-in for Assembly-CSharp (FullscreenOptionGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FullscreenOptionGui : global::Il2CppSystem.Object
{
    public FullscreenOptionGui(nint pointer) : base(pointer) { }
    public FullscreenOptionGui() : base(global::System.IntPtr.Zero) { }
}
