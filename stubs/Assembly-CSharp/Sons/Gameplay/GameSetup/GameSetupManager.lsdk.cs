// Stand-in for Assembly-CSharp (Sons.Gameplay.GameSetup.GameSetupManager: the selected save): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GameSetup
{
    public partial class GameSetupManager
    {
        /// <summary>The save slot the player selected; the host sets it.</summary>
        public static uint? SelectedSaveId;
    }
}
