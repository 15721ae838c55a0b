// Stand-in for Assembly-CSharp (Sons.Save.SaveGameType): only the members Dortelio calls; the kind of save a game is.
namespace Sons.Save
{
    public enum SaveGameType
    {
        SinglePlayer,
        Multiplayer,
        MultiplayerClient,
    }
}
