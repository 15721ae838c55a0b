// Stand-in for Assembly-CSharp (TheForest.Utils.LoadSave): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public static partial class LoadSave
    {
        /// <summary>Raised by the game when a loaded world starts.</summary>
        public static global::Il2CppSystem.Action OnGameStart;
    }
}
