// Stand-in for Assembly-CSharp (TheForest.DebugConsole.Instance): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest
{
    public partial class DebugConsole
    {
        /// <summary>The game's console; the host sets it.</summary>
        public static DebugConsole Instance;
    }
}
