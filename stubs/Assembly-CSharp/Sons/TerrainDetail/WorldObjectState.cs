// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldObjectState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.TerrainDetail
{
    public enum WorldObjectState
    {
    }
}
