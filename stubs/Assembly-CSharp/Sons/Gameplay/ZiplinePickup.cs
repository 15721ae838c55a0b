// Stand-in for Assembly-CSharp (Sons.Gameplay.ZiplinePickup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class ZiplinePickup : global::Il2CppSystem.Object
    {
        public ZiplinePickup(nint pointer) : base(pointer) { }
        public ZiplinePickup() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void Collect() {  }
    }
}
