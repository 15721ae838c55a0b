// Stand-in for Assembly-CSharp (Sons.Multiplayer.MultiplayerRespawnTimer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class MultiplayerRespawnTimer : global::UnityEngine.MonoBehaviour
    {
        public MultiplayerRespawnTimer(nint pointer) : base(pointer) { }
        public MultiplayerRespawnTimer() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DoRespawn() {  }
    }
}
