// Stand-in for Assembly-CSharp (PlayerAddItem): the event factory the host's item grants call; no game logic.
#nullable disable
public partial class PlayerAddItem
{
    public static global::PlayerAddItem Create(global::BoltConnection connection, global::Bolt.ReliabilityModes reliability) => new PlayerAddItem();
}
