// Stand-in for Assembly-CSharp (Sons.Gameplay.GatherablePickup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class GatherablePickup : global::Il2CppSystem.Object
    {
        public GatherablePickup(nint pointer) : base(pointer) { }
        public GatherablePickup() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void Collect() {  }
    }
}
