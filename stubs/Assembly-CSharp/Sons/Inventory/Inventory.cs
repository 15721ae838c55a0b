// Stand-in for Assembly-CSharp (Sons.Inventory.Inventory): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Inventory
{
    public partial class Inventory : global::Il2CppSystem.Object
    {
        public Inventory(nint pointer) : base(pointer) { }
        public Inventory() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Initialize() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Refresh() {  }
    }
}
