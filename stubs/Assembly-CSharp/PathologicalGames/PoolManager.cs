// Stand-in for Assembly-CSharp (PathologicalGames.PoolManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace PathologicalGames
{
    public partial class PoolManager : global::Il2CppSystem.Object
    {
        public PoolManager(nint pointer) : base(pointer) { }
        public PoolManager() : base(global::System.IntPtr.Zero) { }
        public static global::Il2CppSystem.Collections.Generic.Dictionary<string, global::PathologicalGames.SpawnPool> Pools;
    }
}
