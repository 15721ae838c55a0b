// Stand-in for Assembly-CSharp (Sons.GameApplication.Version): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons
{
    public partial class GameApplication
    {
        /// <summary>The running game's version; the host sets it.</summary>
        public static GameVersion Version { get; set; } = new GameVersion();
    }
}
