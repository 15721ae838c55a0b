// Stand-in for com.rlabrecque.steamworks.net (Steamworks.debugCommand): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public partial class debugCommand : global::Il2CppSystem.Object
    {
        public debugCommand(nint pointer) : base(pointer) { }
        public debugCommand() : base(global::System.IntPtr.Zero) { }
        public string input;
        public string input2;
    }
}
