// Stand-in for Assembly-CSharp (Sons.Inventory.WIState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class WIState : global::Il2CppSystem.Object
    {
        public WIState(nint pointer) : base(pointer) { }
        public WIState() : base(global::System.IntPtr.Zero) { }
        public static int Destroyed { get; set; }
    }
}
