// Stand-in for Assembly-CSharp (Sons.Ai.Vail.global): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class global : global::Il2CppSystem.Object
    {
        public global(nint pointer) : base(pointer) { }
        public global() : base(global::System.IntPtr.Zero) { }
    }
}
