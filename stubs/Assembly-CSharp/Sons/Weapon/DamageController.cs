// Stand-in for Assembly-CSharp (Sons.Weapon.DamageController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class DamageController : global::Sons.Weapon.DamageCallbackMono
    {
        public DamageController(nint pointer) : base(pointer) { }
        public DamageController() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Weapon.DamageNode> _damageNodes;
        public new global::Il2CppSystem.Delegate _impactReceivers;
    }
}
