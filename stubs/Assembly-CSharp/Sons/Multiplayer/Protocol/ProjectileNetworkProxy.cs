// Stand-in for Assembly-CSharp (Sons.Multiplayer.Protocol.ProjectileNetworkProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer.Protocol
{
    public partial class ProjectileNetworkProxy : global::Il2CppSystem.Object
    {
        public ProjectileNetworkProxy(nint pointer) : base(pointer) { }
        public ProjectileNetworkProxy() : base(global::System.IntPtr.Zero) { }
    }
}
