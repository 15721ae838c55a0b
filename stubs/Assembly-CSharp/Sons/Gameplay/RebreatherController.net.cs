// Stand-in for Assembly-CSharp (Sons.Gameplay.RebreatherController): the per-frame update the combat hooks patch.
#nullable disable
namespace Sons.Gameplay
{
    public partial class RebreatherController
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
    }
}
