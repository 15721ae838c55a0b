// Stand-in for Assembly-CSharp (PathologicalGames.SpawnPool, a live-object test): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace PathologicalGames
{
    public partial class SpawnPool
    {
        /// <summary>True for a pool that exists.</summary>
        public static implicit operator bool(SpawnPool pool) => pool is not null;
    }
}
