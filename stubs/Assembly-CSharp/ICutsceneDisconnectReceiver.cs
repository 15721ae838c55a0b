// Stand-in for Assembly-CSharp (ICutsceneDisconnectReceiver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ICutsceneDisconnectReceiver : global::Il2CppSystem.Object
{
    public ICutsceneDisconnectReceiver(nint pointer) : base(pointer) { }
    public ICutsceneDisconnectReceiver() : base(global::System.IntPtr.Zero) { }
}
