// Stand-in for Assembly-CSharp (the type of Sons.GameApplication.Version): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons
{
    public partial class GameVersion
    {
        public string VersionString { get; set; } = "";

        public string GetVersionString() => VersionString;
    }
}
