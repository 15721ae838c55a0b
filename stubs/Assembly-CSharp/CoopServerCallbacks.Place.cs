// Stand-in for Assembly-CSharp (CoopServerCallbacks): the world-placement receivers Dortelio patches; no game logic.
#nullable disable
public partial class CoopServerCallbacks
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.PlaceDryingFood evnt) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEvent(global::Bolt.DropVailActorEvent evnt) {  }
}
