// Stand-in for bolt (Bolt.IProtocolToken): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class IProtocolToken : global::Il2CppSystem.Object
    {
        public IProtocolToken(nint pointer) : base(pointer) { }
        public IProtocolToken() : base(global::System.IntPtr.Zero) { }
    }
}
