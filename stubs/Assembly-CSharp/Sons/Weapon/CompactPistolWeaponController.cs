// Stand-in for Assembly-CSharp (Sons.Weapon.CompactPistolWeaponController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class CompactPistolWeaponController : global::Il2CppSystem.Object
    {
        public CompactPistolWeaponController(nint pointer) : base(pointer) { }
        public CompactPistolWeaponController() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool HasSuppressor() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PlayFireAnimNetwork() {  }
    }
}
