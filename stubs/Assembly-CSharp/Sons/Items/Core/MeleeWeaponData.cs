// Stand-in for Assembly-CSharp (Sons.Items.Core.MeleeWeaponData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class MeleeWeaponData : global::Il2CppSystem.Object
    {
        public MeleeWeaponData(nint pointer) : base(pointer) { }
        public MeleeWeaponData() : base(global::System.IntPtr.Zero) { }
        public float Weight { get; set; }
    }
}
