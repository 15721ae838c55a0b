// Stand-in for Assembly-CSharp (Sons.Gameplay.MeleeWeapon): only the members Dortelio calls; a trigger it enters hands its impact to the damage node hit; no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class MeleeWeapon : global::UnityEngine.MonoBehaviour
    {
        public MeleeWeapon(nint pointer) : base(pointer) { }
        public MeleeWeapon() : base() { }
        public global::MeleeImpactData _cachedImpactData;
        public global::Sons.Ai.Vail.VailActor _ownerActor;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnTriggerEnter(global::UnityEngine.Collider arg0) { var node = arg0.GetComponent<global::Sons.Weapon.DamageNode>(); if (node != null) node.OnImpact(new global::IImpactSender(Pointer), _cachedImpactData is null ? null : new global::IImpactData(_cachedImpactData.Pointer)); }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEnable() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetDamage(float arg0) {  }
    }
}
