// Stand-in for Assembly-CSharp (Sons.Input.SonsInputMapping): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input
{
    public partial class SonsInputMapping : global::Il2CppSystem.Object
    {
        public SonsInputMapping(nint pointer) : base(pointer) { }
        public SonsInputMapping() : base(global::System.IntPtr.Zero) { }
    }
}
