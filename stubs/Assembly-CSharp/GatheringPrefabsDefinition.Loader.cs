// Stand-in for Assembly-CSharp (GatheringPrefabsDefinition.Prefab): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class GatheringPrefabsDefinition
{
    public enum Prefab
    {
        None = 0,
    }
}
