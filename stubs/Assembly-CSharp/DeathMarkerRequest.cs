// Stand-in for Assembly-CSharp (DeathMarkerRequest): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DeathMarkerRequest : global::Il2CppSystem.Object
{
    public DeathMarkerRequest(nint pointer) : base(pointer) { }
    public DeathMarkerRequest() : base(global::System.IntPtr.Zero) { }
}
