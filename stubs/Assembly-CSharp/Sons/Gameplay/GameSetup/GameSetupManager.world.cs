// Stand-in for Assembly-CSharp (Sons.Gameplay.GameSetup.GameSetupManager: the world's setup): plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GameSetup
{
    public partial class GameSetupManager
    {
        /// <summary>The kind of save the world is played as; the host sets it as it hosts a world.</summary>
        public static global::Sons.Save.SaveGameType WorldSaveGameType;

        /// <summary>Whether the world's multiplayer cheats are on; the host sets it.</summary>
        public static bool WorldMultiplayerCheats;
    }
}
