// Stand-in for Assembly-CSharp (Sons.Weapon.HeldControllerBase): the enable callback the combat hooks patch.
#nullable disable
namespace Sons.Weapon
{
    public partial class HeldControllerBase
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEnable() {  }
    }
}
