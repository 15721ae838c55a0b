// Stand-in for Assembly-CSharp (Sons.Gameplay.ClothingPickUp): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class ClothingPickUp : global::Il2CppSystem.Object
    {
        public ClothingPickUp(nint pointer) : base(pointer) { }
        public ClothingPickUp() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void Collect() {  }
    }
}
