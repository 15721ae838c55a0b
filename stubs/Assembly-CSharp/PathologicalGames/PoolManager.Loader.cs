// Stand-in for Assembly-CSharp (PathologicalGames.PoolManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace PathologicalGames
{
    public partial class PoolManager
    {
        /// <summary>The spawn pools by name.</summary>
        public static readonly global::System.Collections.Generic.Dictionary<string, SpawnPool> Pools = new();
    }
}
