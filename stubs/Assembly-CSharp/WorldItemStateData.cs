// Stand-in for Assembly-CSharp (WorldItemStateData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorldItemStateData : global::GolfCartWorldItemStateData
{
    public string Version { get; set; }
}
