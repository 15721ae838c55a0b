// Stand-in for Assembly-CSharp (PathologicalGames.SpawnPool): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace PathologicalGames
{
    public partial class SpawnPool : global::UnityEngine.MonoBehaviour
    {
        public SpawnPool(nint pointer) : base(pointer) { }
        public SpawnPool() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsSpawned(global::UnityEngine.Transform arg0) {  return default!; }
    }
}
