// Stand-in for Assembly-CSharp (Sons.Multiplayer.SonsServerSteam): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class SonsServerSteam : global::Il2CppSystem.Object
    {
        public SonsServerSteam(nint pointer) : base(pointer) { }
        public SonsServerSteam() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void ValidateAuthTicketResponse(global::Steamworks.ValidateAuthTicketResponse_t pCallback) {  }
    }
}
