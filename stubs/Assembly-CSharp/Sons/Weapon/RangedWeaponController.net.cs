// Stand-in for Assembly-CSharp (Sons.Weapon.RangedWeaponController): the enable and update callbacks the combat hooks patch; enable runs the base enable.
#nullable disable
namespace Sons.Weapon
{
    public partial class RangedWeaponController
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public new void OnEnable() => base.OnEnable();
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    }
}
