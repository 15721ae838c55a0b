// Stand-in for Assembly-CSharp (PlayerAddItem): the Bolt event factory the inventory grant sends through.
#nullable disable
public partial class PlayerAddItem
{
    public static global::PlayerAddItem Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) => new();
}
