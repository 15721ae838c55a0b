// Stand-in for Assembly-CSharp (Sons.Gameplay.MeleeWeapon): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class MeleeWeapon : global::UnityEngine.MonoBehaviour
    {
        public MeleeWeapon(nint pointer) : base(pointer) { }
        public MeleeWeapon() : base(global::System.IntPtr.Zero) { }
        public global::MeleeImpactData _cachedImpactData;
        public global::Sons.Ai.Vail.VailActor _ownerActor;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnTriggerEnter(global::UnityEngine.Collider arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEnable() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetDamage(float arg0) {  }
    }
}
