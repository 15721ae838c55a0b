// Stand-in for Assembly-CSharp (Sons.Areas.PlayerType): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Areas
{
    public partial class PlayerType : global::Il2CppSystem.Object
    {
        public PlayerType(nint pointer) : base(pointer) { }
        public PlayerType() : base(global::System.IntPtr.Zero) { }
    }
}
