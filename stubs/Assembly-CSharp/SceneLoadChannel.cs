// Stand-in for Assembly-CSharp (SceneLoadChannel): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SceneLoadChannel : global::BoltChannel
{
    public SceneLoadChannel(nint pointer) : base(pointer) { }
    public SceneLoadChannel() : base(global::System.IntPtr.Zero) { }
}
