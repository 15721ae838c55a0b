// Stand-in for Assembly-CSharp (Sons.Multiplayer.Connection.Udpkit): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer.Connection
{
    public partial class Udpkit : global::Il2CppSystem.Object
    {
        public Udpkit(nint pointer) : base(pointer) { }
        public Udpkit() : base(global::System.IntPtr.Zero) { }
    }
}
