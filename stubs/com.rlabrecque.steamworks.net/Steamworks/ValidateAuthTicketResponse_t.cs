// Stand-in for com.rlabrecque.steamworks.net (Steamworks.ValidateAuthTicketResponse_t): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public partial class ValidateAuthTicketResponse_t : global::Il2CppSystem.Object
    {
        public ValidateAuthTicketResponse_t(nint pointer) : base(pointer) { }
        public ValidateAuthTicketResponse_t() : base(global::System.IntPtr.Zero) { }
        public object m_SteamID;
        public object m_OwnerSteamID;
        public object m_eAuthSessionResponse;
    }
}
